using System;
using System.Globalization;
using System.IO;
using System.Linq;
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

        private static Bar B(string time, double open, double high, double low, double close)
        {
            return (DateTime.Parse(time, CultureInfo.InvariantCulture), open, high, low, close);
        }

        private static Chart Play(Bar[] bars, Action<UntestedLevels> settings = null, BarsPeriodType periodType = BarsPeriodType.Minute)
        {
            Chart chart = new Chart(bars, new BarsPeriod { BarsPeriodType = periodType, Value = 1 }, 0.25);
            UntestedLevels indicator = new UntestedLevels();
            chart.AddLicensedIndicator(indicator);
            settings?.Invoke(indicator);
            chart.Play();
            return chart;
        }

        private static T Drawn<T>(Chart chart, string tagStart) where T : DrawingTool
        {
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
            Chart chart = Play(ThreeSessions);

            AssertSpan(Drawn<Line>(chart, "UL-High-20240304"), "2024-03-04 10:00", 103, "2024-03-05 11:00");
            AssertSpan(Drawn<Line>(chart, "UL-Low-20240304"), "2024-03-04 12:00", 98, null);
            AssertSpan(Drawn<Line>(chart, "UL-Close-20240304"), "2024-03-04 16:00", 99.75, null);
        }
    }
}
