/*
 * Plays hand-built sets of 1-minute bars through a Chart with UntestedLevels added, then asserts
 * on the lines, rectangles, texts and log entries left behind, found by tag. Play adds the
 * indicator, which runs SetDefaults, then applies the test's settings before Play moves through
 * the later states. The settings therefore land after the defaults and are not overwritten by
 * them. Drawn picks one object by tag prefix, and AssertSpan checks its start time, start price
 * and end time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.GalveVan;
using Xunit;
using Bar = (System.DateTime Time, double Open, double High, double Low, double Close);

namespace GalveVan.Tests
{
    // Every test plays 1-minute bars through the stand-in chart, behind its licence check, with
    // the default session of 09:30 to 16:00 unless it sets another.
    public class UntestedLevelsTests
    {
        // Day 1: high 103 at 10:00, low 98 at 12:00, close 99.75 at 16:00. Day 2 trades through
        // 103 at 11:00 only; day 3 closes day 2.
        private static readonly Bar[] ThreeSessions =
        {
            B("2024-03-04 09:31", 100, 101, 99.5, 100.5),
            B("2024-03-04 10:00", 100.5, 103, 100.25, 102.75),
            B("2024-03-04 12:00", 102.75, 102.75, 98, 98.5),
            B("2024-03-04 16:00", 98.5, 100, 98.25, 99.75),
            B("2024-03-05 09:31", 100.5, 101.5, 100, 101),
            B("2024-03-05 11:00", 101, 103.5, 100.75, 103.25),
            B("2024-03-05 16:00", 103.25, 104, 102.5, 103.5),
            B("2024-03-06 09:31", 103.5, 104.5, 103, 104),
            B("2024-03-06 16:00", 104, 104.5, 103.75, 104.25),
        };

        /// <summary>
        /// The invariant culture makes "yyyy-MM-dd HH:mm" parse the same on any machine.
        /// </summary>
        private static Bar B(string time, double open, double high, double low, double close)
        {
            return (DateTime.Parse(time, CultureInfo.InvariantCulture), open, high, low, close);
        }

        // Day 1 of ThreeSessions, then the given bars.
        private static Bar[] AfterDayOne(params Bar[] bars)
        {
            // Take(4) is exactly the four bars dated 2024-03-04, so the given bars should start on
            // a later date.
            return ThreeSessions.Take(4).Concat(bars).ToArray();
        }

        private static Chart NewChart(Bar[] bars, BarsPeriodType periodType = BarsPeriodType.Minute)
        {
            // A Value of 1 keeps each 1-minute bar as its own primary bar, so asserted times are
            // the input times; with Day, Bars merges each date into one bar stamped at midnight.
            return new Chart(bars, new BarsPeriod { BarsPeriodType = periodType, Value = 1 }, 0.25);
        }

        private static Chart Play(Bar[] bars, Action<UntestedLevels> settings = null, BarsPeriodType periodType = BarsPeriodType.Minute)
        {
            Chart chart = NewChart(bars, periodType);
            UntestedLevels indicator = new UntestedLevels();
            // This skips the licence check, which the stub server refuses for every product.
            chart.AddLicensedIndicator(indicator);
            settings?.Invoke(indicator);
            chart.Play();
            return chart;
        }

        private static T Drawn<T>(Chart chart, string tagStart) where T : DrawingTool
        {
            // Single throws when none or more than one object of type T matches, so a missing or
            // duplicate drawing fails the test too.
            return chart.DrawObjects.Values.OfType<T>().Single(tool => tool.Tag.StartsWith(tagStart));
        }

        private static void AssertSpan(DrawingTool tool, string start, double startPrice, string end)
        {
            Assert.Equal(DateTime.Parse(start, CultureInfo.InvariantCulture), tool.StartAnchor.Time);
            Assert.Equal(startPrice, tool.StartAnchor.Price);
            if (end == null)
                Assert.True(tool.EndAnchor.Time > DateTime.Today, tool.Tag + " should run on");
            else
                Assert.Equal(DateTime.Parse(end, CultureInfo.InvariantCulture), tool.EndAnchor.Time);
        }

        [Fact]
        public void SessionLevelsStartAtTheirBarsAndEndAtTheBarThatTradesThrough()
        {
            // Day 2's 11:00 bar (high 103.5) is the first to reach day 1's 103 high, while no
            // later low goes under 100, so the 98 low and the 99.75 close stay open.
            Chart chart = Play(ThreeSessions);

            AssertSpan(Drawn<Line>(chart, "UL-High-20240304"), "2024-03-04 10:00", 103, "2024-03-05 11:00");
            AssertSpan(Drawn<Line>(chart, "UL-Low-20240304"), "2024-03-04 12:00", 98, null);
            AssertSpan(Drawn<Line>(chart, "UL-Close-20240304"), "2024-03-04 16:00", 99.75, null);
        }

        [Fact]
        public void TrackSettingsChooseWhichLevelsGetLines()
        {
            Chart chart = Play(ThreeSessions, indicator => { indicator.TrackOpen = true; indicator.TrackHighs = false; });

            // Day 2's first bar spans 100 to 101.5, so it reaches day 1's open of 100 at once.
            AssertSpan(Drawn<Line>(chart, "UL-Open-20240304"), "2024-03-04 09:31", 100, "2024-03-05 09:31");
            Assert.DoesNotContain(chart.DrawObjects.Keys, tag => tag.StartsWith("UL-High-"));
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, "2024-03-05 08:00")]
        public void TestRthOnlyDecidesWhetherABarOutsideTheSessionTestsLevels(bool testRthOnly, string highEnd)
        {
            // The 08:00 bar falls before the 09:30 session and is the only one reaching 103, so
            // the high stays open with TestRTHOnly and ends at 08:00 without it.
            Bar[] bars = AfterDayOne(
                B("2024-03-05 08:00", 100, 103.5, 99.5, 100),
                B("2024-03-05 09:31", 100, 100.5, 100, 100.25),
                B("2024-03-05 16:00", 100.25, 100.5, 100, 100.25));

            Chart chart = Play(bars, indicator => indicator.TestRTHOnly = testRthOnly);

            AssertSpan(Drawn<Line>(chart, "UL-High-20240304"), "2024-03-04 10:00", 103, highEnd);
        }

        [Fact]
        public void ASessionThatOpensAfterItClosesRunsAcrossMidnight()
        {
            Bar[] bars =
            {
                B("2024-03-04 18:30", 100, 101, 99.5, 100.5),
                B("2024-03-05 02:00", 100.5, 103, 100, 102.5),
                B("2024-03-05 16:00", 102.5, 102.5, 99, 100),
                B("2024-03-05 18:30", 100, 100.5, 99.75, 100.25),
                B("2024-03-05 19:00", 100.25, 100.5, 100, 100.25),
            };

            // An 18:00 to 17:00 session runs across midnight: the 18:30 bar on March 4 opens it
            // and the 02:00 bar on March 5 still belongs to it, so the 103 high carries the March
            // 4 tag though its bar is dated March 5.
            Chart chart = Play(bars, indicator => { indicator.OpeningTime = new TimeSpan(18, 0, 0); indicator.CloseTime = new TimeSpan(17, 0, 0); });

            AssertSpan(Drawn<Line>(chart, "UL-High-"), "2024-03-05 02:00", 103, null);
            Assert.StartsWith("UL-High-20240304", Drawn<Line>(chart, "UL-High-").Tag);
        }

        // Day 2 opens beyond day 1's range, a bar fills part of the gap, a later one fills it.
        [Theory]
        [InlineData(new[] { 105, 106, 105, 105.5 }, new[] { 105.5, 105.75, 104, 104.5 }, new[] { 104.5, 104.5, 102.75, 103 }, 104, 103)]
        [InlineData(new[] { 96, 96, 95, 95.5 }, new[] { 95.5, 97, 95.25, 96.75 }, new[] { 96.75, 98.25, 96.5, 98 }, 98, 97)]
        public void RangeGapShrinksAsItFillsAndEndsAtTheBarThatFillsIt(double[] open, double[] part, double[] fill, double top, double bottom)
        {
            // In the first row day 2 opens with low 105 above day 1's 103 high, the 10:00 low of
            // 104 leaves 103 to 104 unfilled and the 14:00 low of 102.75 fills it. The second row
            // mirrors this under day 1's 98 low, ending at 97 to 98. In both rows the top is the
            // start anchor's price and the bottom the end anchor's.
            Bar[] bars = AfterDayOne(
                B("2024-03-05 09:31", open[0], open[1], open[2], open[3]),
                B("2024-03-05 10:00", part[0], part[1], part[2], part[3]),
                B("2024-03-05 14:00", fill[0], fill[1], fill[2], fill[3]),
                B("2024-03-05 16:00", fill[3], fill[3], fill[3], fill[3]));

            Rectangle gap = Drawn<Rectangle>(Play(bars), "UL-Gap-20240305");

            AssertSpan(gap, "2024-03-05 09:31", top, "2024-03-05 14:00");
            Assert.Equal(bottom, gap.EndAnchor.Price);
        }

        [Fact]
        public void AnOpenInsideThePriorRangeDrawsNoGap()
        {
            // Day 2 of ThreeSessions opens at 100.5, inside day 1's range of 98 to 103.
            Assert.DoesNotContain(Play(ThreeSessions).DrawObjects.Keys, tag => tag.StartsWith("UL-Gap"));
        }

        [Fact]
        public void CloseGapIsDrawnAgainstThePriorCloseUnderItsOwnTag()
        {
            // Day 2 opens at 100.5, inside day 1's range but above its 99.75 close, and the 11:00
            // low of 99.5 fills that space. The close gap is asserted to run from 100.5 to 99.75
            // and to end at 11:00, with no range gap drawn.
            Bar[] bars = AfterDayOne(
                B("2024-03-05 09:31", 100.5, 101, 100.5, 100.75),
                B("2024-03-05 11:00", 100.75, 101, 99.5, 100),
                B("2024-03-05 16:00", 100, 100.5, 99.75, 100.25));

            Chart chart = Play(bars, indicator => indicator.TrackGapsClose = true);

            Rectangle gap = Drawn<Rectangle>(chart, "UL-GapClose-20240305");
            AssertSpan(gap, "2024-03-05 09:31", 100.5, "2024-03-05 11:00");
            Assert.Equal(99.75, gap.EndAnchor.Price);
            Assert.DoesNotContain(chart.DrawObjects.Keys, tag => tag.StartsWith("UL-Gap-"));
        }

        // Day 1 of ThreeSessions, but closing at 98.5: high 103, low 98. Day 2 gaps up from 103 to
        // 110 and makes high 112, low 110, close 111.5; day 3 trades through 112 and 111.5 at 12:00.
        [Fact]
        public void TextLabelsNameOpenLevelsAndGapsAndLeaveWithTestedOnes()
        {
            // The expected labels use dates such as 3/5/2024, so the current culture is fixed to
            // en-US before playing.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Bar[] bars = ThreeSessions.Take(3).Concat(new[]
            {
                B("2024-03-04 16:00", 98.5, 98.75, 98.25, 98.5),
                B("2024-03-05 09:31", 110, 111, 110, 110.5),
                B("2024-03-05 16:00", 110.5, 112, 110.25, 111.5),
                B("2024-03-06 09:31", 111, 111.25, 110.75, 111),
                B("2024-03-06 12:00", 111, 112.5, 111, 112),
                B("2024-03-06 16:00", 112, 112.25, 111.75, 112),
            }).ToArray();

            // Cut one bar short, the run is still expected to list day 2's high label at 112.75.
            // The full run is expected to list only the five labels below, where the gap label's
            // 106.5 lies midway between 103 and 110.
            Assert.Contains("\tHigh 3/5/2024 112 @ 112.75", Labels(Play(bars.Take(8).ToArray(), indicator => indicator.DrawText = true)));
            Assert.Equal(new[]
            {
                "\tLow 3/4/2024 98 @ 98",
                "\tClose 3/4/2024 98.5 @ 99.25",
                "\tHigh 3/4/2024 103 @ 103",
                "\tGap 3/5/2024 @ 106.5",
                "\tLow 3/5/2024 110 @ 110",
            }, Labels(Play(bars, indicator => indicator.DrawText = true)));
        }

        private static string[] Labels(Chart chart)
        {
            // Ordering by anchor price makes the result independent of the dictionary's order;
            // DisplayText is used untrimmed, so the leading tab stays in each entry.
            return chart.DrawObjects.Values.OfType<Text>().OrderBy(text => text.StartAnchor.Price)
                .Select(text => text.DisplayText + " @ " + text.StartAnchor.Price).ToArray();
        }

        [Fact]
        public void SettingsAreSavedAndRestoredAsXml()
        {
            UntestedLevels saved = new UntestedLevels();
            // Adding the indicator to a chart first runs SetDefaults, so the changed settings are
            // what gets saved.
            NewChart(ThreeSessions).AddLicensedIndicator(saved);
            saved.OpeningTime = new TimeSpan(8, 0, 0);
            saved.CloseTime = new TimeSpan(15, 15, 0);
            saved.GapShade = Brushes.Cyan;
            saved.LabelTextColor = Brushes.Red;
            saved.TrackHighs = false;

            // XmlSerializer writes public read-write properties not marked XmlIgnore. The asserted
            // OpeningTimeSerialize element shows the time is saved through a string property,
            // since a plain TimeSpan is written as an empty element.
            XmlSerializer serializer = new XmlSerializer(typeof(UntestedLevels));
            StringWriter xml = new StringWriter();
            serializer.Serialize(xml, saved);
            UntestedLevels restored = (UntestedLevels)serializer.Deserialize(new StringReader(xml.ToString()));

            Assert.Contains("<OpeningTimeSerialize>08:00:00</OpeningTimeSerialize>", xml.ToString());
            Assert.Equal(new TimeSpan(8, 0, 0), restored.OpeningTime);
            Assert.Equal(new TimeSpan(15, 15, 0), restored.CloseTime);
            Assert.Equal("Cyan", restored.GapShade.Color);
            Assert.Equal("Red", restored.LabelTextColor.Color);
            Assert.False(restored.TrackHighs);
        }

        [Fact]
        public void AChartOfDayBarsLogsThatIntraDayDataIsNeeded()
        {
            // On a day-bar chart Bars marks the series as not intraday, and an error entry is
            // expected; the minute chart must log nothing.
            Assert.Contains(("Untested Levels requires intra-day data", LogLevel.Error), Play(ThreeSessions, null, BarsPeriodType.Day).Log);
            Assert.Empty(Play(ThreeSessions).Log);
        }

        [Fact]
        public void WithoutALicenceTheChartRefusesTheIndicator()
        {
            Chart chart = NewChart(ThreeSessions);

            // AddIndicator asks the stub licence server, which refuses, so it must throw with a
            // message naming the vendor, the product and the contact.
            InvalidOperationException refusal = Assert.Throws<InvalidOperationException>(() => chart.AddIndicator(new UntestedLevels()));

            Assert.Contains("GalveVan UntestedLevels", refusal.Message);
            Assert.Contains("support@vendor.example", refusal.Message);
        }
    }
}
