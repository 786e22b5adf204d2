/*
 * Tracks each finished session's high, low, open and close, plus opening gaps, and draws them as
 * lines or shaded rectangles that run forward until price trades through them. A one-minute series
 * at index calcBip drives all calculation. ProcessCalcSeries spots session changes by anchor date
 * and builds session stats from bars inside the session window. When a session ends, its values
 * become LevelState entries, and the first bar of the next session may add GapState entries. Later
 * bars shorten or close those entries. The primary series only reads the three shared lists: it
 * draws each entry once, moves its anchors when Dirty is set, and can add stacked text labels.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Data;
using NinjaTrader.Gui.SuperDom;

namespace NinjaTrader.NinjaScript.Indicators.GalveVan
{
    public class UntestedLevels : Indicator
    {
        /// <summary>
        /// Up means the session opened above the prior reference price, so the unfilled zone lies
        /// below price; Down is the mirror case.
        /// </summary>
        private enum GapDirection
        {
            Up,
            Down
        }

        private enum LevelType
        {
            High,
            Low,
            Open,
            Close
        }

        /// <summary>
        /// One text label, tagged "Label" plus the tag of its line or rectangle, so each redraw
        /// replaces the label in place.
        /// </summary>
        private class Label
        {
            public string Tag { get; set; }
            public string Text { get; set; }
            public double YValue { get; set; }
        }

        /// <summary>
        /// EndTime starts at the forward horizon and is pulled back to the time of the bar that
        /// first touches Price. Dirty marks a change not yet copied to Line, and Created marks that
        /// Line has been drawn.
        /// </summary>
        private class LevelState
        {
            public LevelType Type { get; set; }
            public double Price { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public DateTime OriginSession { get; set; }
            public DrawingTools.Line Line { get; set; }
            public bool Dirty { get; set; }
            public bool Created { get; set; }
        }

        /// <summary>
        /// Top is above Bottom when the gap is created and stays so, since partial fills only move
        /// the near edge inside the zone. Dirty and Created work as in LevelState.
        /// </summary>
        private class GapState
        {
            public GapDirection Direction { get; set; }
            public bool ComparedToClose { get; set; }
            public double Top { get; set; }
            public double Bottom { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public DateTime OriginSession { get; set; }
            public DrawingTools.Rectangle Rectangle { get; set; }
            public bool Dirty { get; set; }
            public bool Created { get; set; }
        }

        /// <summary>
        /// Index of the series that feeds the calculations; 1 is the one-minute series added in
        /// Configure.
        /// </summary>
        private int calcBip = 1;
        private SessionIterator sessionIterator;

        /// <summary>
        /// MinDate means no session seen yet. High starts at MinValue and low at MaxValue so the
        /// first bar replaces both. Open and close at MinValue mean "not set yet".
        /// </summary>
        private DateTime currentSessionAnchor = Globals.MinDate;
        private double currentSessionHigh = double.MinValue;
        private double currentSessionLow = double.MaxValue;
        private double currentSessionOpen = double.MinValue;
        private double currentSessionClose = double.MinValue;
        private DateTime currentSessionHighTime = Globals.MinDate;
        private DateTime currentSessionLowTime = Globals.MinDate;
        private DateTime currentSessionOpenTime = Globals.MinDate;
        private DateTime currentSessionCloseTime = Globals.MinDate;

        /// <summary>
        /// Copied from the current session in FinalizeSession. While they hold their sentinels,
        /// CreateGapsAtOpen adds no gaps.
        /// </summary>
        private double priorSessionHigh = double.MinValue;
        private double priorSessionLow = double.MaxValue;
        private double priorSessionClose = double.MinValue;
        /// <summary>
        /// Bounds of the active session, set by SetSessionWindow from the anchor date.
        /// </summary>
        private DateTime startDateTimeSession;
        private DateTime endDateTimeSession;
        /// <summary>
        /// Recomputed on every read as today plus 30 days. It serves as the open-ended right edge
        /// for anything not yet tested.
        /// </summary>
        private DateTime endDateHorizon => DateTime.Today.AddDays(30);

        /// <summary>
        /// These lists only grow; entries are never removed, only closed by setting EndTime.
        /// </summary>
        private readonly List<LevelState> levelStates = new List<LevelState>();
        private readonly List<GapState> gapRangeStates = new List<GapState>();
        private readonly List<GapState> gapCloseStates = new List<GapState>();

        public UntestedLevels() : base()
        {
            VendorLicense("GalveVan", "UntestedLevels", "www.vendor.example", "support@vendor.example");
        }

        /// <summary>
        /// Maps a time to the calendar date on which its session opened. If the opening time is
        /// after the close time, the session spans midnight. For example, with 18:00–17:00, a 02:00
        /// Tuesday bar belongs to Monday and a 19:00 Tuesday bar to Tuesday. Otherwise the bar's
        /// own date is used, so with 9:30–16:00 an evening bar keeps that day's anchor.
        /// </summary>
        private DateTime GetSessionAnchorDate(DateTime t)
        {
            DateTime date = t.Date;
            TimeSpan open = OpeningTime;
            TimeSpan close = CloseTime;

            if (open > close)
            {
                if (t.TimeOfDay >= open)
                    return date;
                else
                    return date.AddDays(-1);
            }

            return date;
        }

        /// <summary>
        /// With anchor Monday and times 18:00–17:00, the window runs from Monday 18:00 to Tuesday
        /// 17:00. With the defaults it runs from Monday 9:30 to 16:00.
        /// </summary>
        private void SetSessionWindow(DateTime anchor)
        {
            startDateTimeSession = anchor.Date.Add(OpeningTime);
            endDateTimeSession = (OpeningTime > CloseTime)
                ? anchor.Date.AddDays(1).Add(CloseTime)
                : anchor.Date.Add(CloseTime);
        }

        protected override void OnStateChange()
        {
            switch (State)
            {
                case State.SetDefaults:
                    Description = @"Keep track of untested Low of Day, High of Day, Open & Close.";
                    Name = "Gaps & Untested Levels";
                    Calculate = Calculate.OnBarClose;
                    IsOverlay = true;
                    DisplayInDataBox = false;
                    DrawOnPricePanel = true;
                    PaintPriceMarkers = true;
                    ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                    IsSuspendedWhileInactive = true;

                    OpeningTime = new TimeSpan(9, 30, 0);
                    CloseTime = new TimeSpan(16, 0, 0);

                    HighsPlot = new Stroke(Brushes.Green, DashStyleHelper.Solid, 1);
                    LowsPlot = new Stroke(Brushes.Red, DashStyleHelper.Solid, 1);
                    OpenPlot = new Stroke(Brushes.Beige, DashStyleHelper.Solid, 1);
                    ClosePlot = new Stroke(Brushes.Cyan, DashStyleHelper.Solid, 1);

                    GapShade = Brushes.Gray;
                    ShadeOpacity = 25;
                    TrackGaps = true;
                    TrackGapsClose = false;
                    TrackHighs = true;
                    TrackLows = true;
                    TrackOpen = false;
                    TrackClose = true;
                    TestRTHOnly = true;
                    DrawText = false;
                    LabelSpacingFactor = 2;
                    LabelTextColor = Brushes.White;
                    LabelFont = new NinjaTrader.Gui.Tools.SimpleFont("Arial", 10);
                    break;

                case State.Configure:
                    // The brushes and strokes are replaced by frozen copies, because a frozen WPF
                    // brush can be used from threads other than the one that created it.
                    HighsPlot = SafeCloneFreeze(HighsPlot);
                    LowsPlot = SafeCloneFreeze(LowsPlot);
                    OpenPlot = SafeCloneFreeze(OpenPlot);
                    ClosePlot = SafeCloneFreeze(ClosePlot);
                    GapShade = SafeCloneFreeze(GapShade);
                    LabelTextColor = SafeCloneFreeze(LabelTextColor);

                    // A primary-only chart gets a one-minute series on the "Default 24 x 7"
                    // trading hours. This lets out-of-session bars reach ProcessCalcSeries even
                    // when the chart uses a shorter session template.
                    if (BarsArray.Length == 1)
                    {
                        AddDataSeries(null, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 }, "Default 24 x 7");
                        calcBip = 1;
                    }
                    else
                        calcBip = 1;

                    // All session state and stored levels and gaps are cleared, so reconfiguring
                    // or reloading rebuilds them from history.
                    currentSessionAnchor = Globals.MinDate;
                    currentSessionHigh = double.MinValue;
                    currentSessionLow = double.MaxValue;
                    currentSessionOpen = double.MinValue;
                    currentSessionClose = double.MinValue;

                    priorSessionHigh = double.MinValue;
                    priorSessionLow = double.MaxValue;
                    priorSessionClose = double.MinValue;

                    levelStates.Clear();
                    gapRangeStates.Clear();
                    gapCloseStates.Clear();
                    break;

                case State.DataLoaded:
                    // Built on the calc series and used only by DrawTextLabels to turn bar times
                    // into trading days.
                    sessionIterator = new SessionIterator(BarsArray[calcBip]);
                    break;

                case State.Historical:
                    // Only logs a message. ProcessCalcSeries separately skips work when the calc
                    // series is not intraday.
                    if (!Bars.BarsType.IsIntraday)
                        Log("Untested Levels requires intra-day data", LogLevel.Error);
                    break;
            }
        }

        /// <summary>
        /// Bars from the calc series update state, bars from the primary series draw, and any other
        /// series is ignored.
        /// </summary>
        protected override void OnBarUpdate()
        {
            if (BarsInProgress != calcBip && BarsInProgress != 0)
                return;

            if (BarsInProgress == calcBip)
            {
                ProcessCalcSeries();
            }
            else if (BarsInProgress == 0)
            {
                RenderOnPrimary();
                if (DrawText)
                    DrawTextLabels();
            }
        }

        /// <summary>
        /// Time, High and Low here refer to the calc series, because this is called only when
        /// BarsInProgress equals calcBip.
        /// </summary>
        private void ProcessCalcSeries()
        {
            if (!BarsArray[calcBip].BarsType.IsIntraday)
                return;

            DateTime anchor = GetSessionAnchorDate(Time[0]);

            // The first bar seen just sets the anchor and window. Nothing is finalized for the
            // partial session that came before the data starts.
            if (currentSessionAnchor == Globals.MinDate)
            {
                currentSessionAnchor = anchor;
                SetSessionWindow(anchor);
            }

            // FinalizeSession must run before ResetSession: it reads the current stats, and
            // AddLevel stamps currentSessionAnchor, which still names the finished session. With
            // the default times the anchor changes only when the date rolls, so bars from 16:00 to
            // midnight still belong to the same session.
            if (anchor != currentSessionAnchor)
            {
                FinalizeSession();
                ResetSession(anchor);
            }

            // The window excludes its exact start and includes its end. Bars are stamped at their
            // close, so the bar ending 9:31 is the first one counted and the bar ending 16:00 is
            // the last.
            if (Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession)
            {
                UpdateCurrentSessionStats();
                UpdateGaps();
                CheckLevels(Time[0], High[0], Low[0]);
            }
            else
            {
                // Outside the window, only levels can be hit, and only when TestRTHOnly is off.
                // Gaps and session stats are never updated here.
                if (!TestRTHOnly)
                    CheckLevels(Time[0], High[0], Low[0]);
            }
        }

        /// <summary>
        /// Points all state at the new session and clears the current stats back to their
        /// sentinels.
        /// </summary>
        private void ResetSession(DateTime newAnchor)
        {
            currentSessionAnchor = newAnchor;
            SetSessionWindow(newAnchor);

            currentSessionHigh = double.MinValue;
            currentSessionLow = double.MaxValue;
            currentSessionOpen = double.MinValue;
            currentSessionClose = double.MinValue;

            currentSessionHighTime = Globals.MinDate;
            currentSessionLowTime = Globals.MinDate;
            currentSessionOpenTime = Globals.MinDate;
            currentSessionCloseTime = Globals.MinDate;
        }

        /// <summary>
        /// A session with no in-window bars, such as a day that only traded out of hours, adds
        /// nothing. It also leaves the prior values untouched, so the next gap is measured against
        /// the last session that did trade.
        /// </summary>
        private void FinalizeSession()
        {
            if (currentSessionOpen == double.MinValue || currentSessionClose == double.MinValue)
                return;

            if (TrackHighs && currentSessionHigh != double.MinValue)
                AddLevel(LevelType.High, currentSessionHigh, currentSessionHighTime);
            if (TrackLows && currentSessionLow != double.MaxValue)
                AddLevel(LevelType.Low, currentSessionLow, currentSessionLowTime);
            if (TrackOpen && currentSessionOpen != double.MinValue)
                AddLevel(LevelType.Open, currentSessionOpen, currentSessionOpenTime);
            if (TrackClose && currentSessionClose != double.MinValue)
                AddLevel(LevelType.Close, currentSessionClose, currentSessionCloseTime);

            // These feed CreateGapsAtOpen on the first in-window bar of the next session.
            priorSessionHigh = currentSessionHigh;
            priorSessionLow = currentSessionLow;
            priorSessionClose = currentSessionClose;
        }

        /// <summary>
        /// The first in-window bar fixes the open and checks for gaps right away, while High[0] and
        /// Low[0] still describe only that first bar.
        /// </summary>
        private void UpdateCurrentSessionStats()
        {
            if (currentSessionOpen == double.MinValue)
            {
                currentSessionOpen = Open[0];
                currentSessionOpenTime = Time[0];

                CreateGapsAtOpen();
            }

            if (High[0] > currentSessionHigh)
            {
                currentSessionHigh = High[0];
                currentSessionHighTime = Time[0];
            }

            if (Low[0] < currentSessionLow)
            {
                currentSessionLow = Low[0];
                currentSessionLowTime = Time[0];
            }

            // Overwritten on every in-window bar, so at finalize it holds the close of the last
            // in-window bar.
            currentSessionClose = Close[0];
            currentSessionCloseTime = Time[0];
        }

        /// <summary>
        /// A gap needs both the open and the whole first bar beyond the reference. For example,
        /// with prior high 100, an open of 102 and a first-bar low of 101, an Up gap from 102 down
        /// to 100 is added. A low of 99.5 means it is already filled, so none is added. A range gap
        /// and a close gap can both come from the same open.
        /// </summary>
        private void CreateGapsAtOpen()
        {
            if (priorSessionHigh == double.MinValue || priorSessionLow == double.MaxValue)
                return;

            if (TrackGaps)
            {
                if (currentSessionOpen > priorSessionHigh && Low[0] > priorSessionHigh)
                    AddGap(GapDirection.Up, false, currentSessionOpen, priorSessionHigh, currentSessionOpenTime);

                if (currentSessionOpen < priorSessionLow && High[0] < priorSessionLow)
                    AddGap(GapDirection.Down, false, priorSessionLow, currentSessionOpen, currentSessionOpenTime);
            }

            if (TrackGapsClose && priorSessionClose != double.MinValue)
            {
                if (currentSessionOpen > priorSessionClose && Low[0] > priorSessionClose)
                    AddGap(GapDirection.Up, true, currentSessionOpen, priorSessionClose, currentSessionOpenTime);

                if (currentSessionOpen < priorSessionClose && High[0] < priorSessionClose)
                    AddGap(GapDirection.Down, true, priorSessionClose, currentSessionOpen, currentSessionOpenTime);
            }
        }

        /// <summary>
        /// top is always the higher price. The flag chooses the list, and each list later draws
        /// with its own tag prefix.
        /// </summary>
        private void AddGap(GapDirection direction, bool comparedToClose, double top, double bottom, DateTime startTime)
        {
            GapState gap = new GapState
            {
                Direction = direction,
                ComparedToClose = comparedToClose,
                Top = top,
                Bottom = bottom,
                StartTime = startTime,
                EndTime = endDateHorizon,
                OriginSession = currentSessionAnchor,
                Dirty = true,
                Created = false
            };

            if (comparedToClose)
                gapCloseStates.Add(gap);
            else
                gapRangeStates.Add(gap);
        }

        /// <summary>
        /// Called only for in-window bars, so gaps fill only during session hours.
        /// </summary>
        private void UpdateGaps()
        {
            DateTime currentTime = Time[0];
            UpdateGapList(gapRangeStates, High[0], Low[0], currentTime);
            UpdateGapList(gapCloseStates, High[0], Low[0], currentTime);
        }

        private void UpdateGapList(List<GapState> list, double barHigh, double barLow, DateTime currentTime)
        {
            foreach (GapState gap in list)
            {
                // A gap whose EndTime is already at or before this bar is treated as filled and
                // left alone.
                if (currentTime >= gap.EndTime)
                    continue;

                bool changed = false;

                if (gap.Direction == GapDirection.Up)
                {
                    // Partial fill: a low inside the zone moves Top down to it. For example, for
                    // an Up gap from 102 to 100, a bar low of 101 leaves 101 to 100 open.
                    if (barLow < gap.Top && barLow > gap.Bottom)
                    {
                        gap.Top = barLow;
                        changed = true;
                    }

                    // Once the low reaches Bottom, the gap is fully filled and its right edge is
                    // frozen at this bar.
                    if (barLow <= gap.Bottom || (barHigh >= gap.Top && barLow <= gap.Bottom))
                    {
                        gap.EndTime = currentTime;
                        changed = true;
                    }
                }
                else
                {
                    // Mirror case: a high inside a Down gap raises Bottom to that high.
                    if (barHigh > gap.Bottom && barHigh < gap.Top)
                    {
                        gap.Bottom = barHigh;
                        changed = true;
                    }

                    // Once the high reaches Top, the Down gap is filled and frozen at this bar.
                    if (barHigh >= gap.Top || (barHigh >= gap.Top && barLow <= gap.Bottom))
                    {
                        gap.EndTime = currentTime;
                        changed = true;
                    }
                }

                // Dirty makes ApplyGapRendering move the rectangle's anchors on the next primary
                // bar.
                if (changed)
                    gap.Dirty = true;
            }
        }

        /// <summary>
        /// startTime is the bar where the value was set, so the line starts at the extreme itself.
        /// OriginSession is the session being finalized.
        /// </summary>
        private void AddLevel(LevelType type, double price, DateTime startTime)
        {
            LevelState level = new LevelState
            {
                Type = type,
                Price = price,
                StartTime = startTime,
                EndTime = endDateHorizon,
                OriginSession = currentSessionAnchor,
                Dirty = true,
                Created = false
            };

            levelStates.Add(level);
        }

        /// <summary>
        /// A level counts as tested when the bar's range includes its price; a touch is enough. Its
        /// line then ends at that bar.
        /// </summary>
        private void CheckLevels(DateTime currentTime, double barHigh, double barLow)
        {
            foreach (LevelState level in levelStates)
            {
                if (currentTime >= level.EndTime)
                    continue;

                // With TestRTHOnly on, bars whose anchor equals the level's origin session are
                // skipped.
                bool withinOriginSession = (GetSessionAnchorDate(currentTime) == level.OriginSession);
                if (TestRTHOnly && withinOriginSession)
                    continue;

                if (barHigh >= level.Price && barLow <= level.Price)
                {
                    level.EndTime = currentTime;
                    level.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Runs on every primary bar and visits every stored entry. Untouched entries cost only the
        /// flag checks.
        /// </summary>
        private void RenderOnPrimary()
        {
            foreach ( GapState gap in gapRangeStates)
                ApplyGapRendering(gap, "Gap");

            foreach (GapState gap in gapCloseStates)
                ApplyGapRendering(gap, "GapClose");

            foreach (LevelState level in levelStates)
                ApplyLevelRendering(level); 
        }

        private void ApplyGapRendering(GapState gap, string tagPrefix)
        {
            if (!gap.Created)
            {
                // The tag is built from the prefix, the origin session's date and the start time
                // down to milliseconds. This keeps range and close gaps from the same open apart
                // and keeps each tag stable across calls.
                string tag = string.Format("UL-{0}-{1:yyyyMMdd}-{2:HHmmssfff}", tagPrefix, gap.OriginSession, gap.StartTime);
                // The first draw uses the current edges and EndTime, so any changes made before
                // the first primary bar are already included. The outline is transparent and the
                // fill uses GapShade at ShadeOpacity percent.
                gap.Rectangle = Draw.Rectangle(this, tag, false, gap.StartTime, gap.Top, gap.EndTime, gap.Bottom, Brushes.Transparent, GapShade, ShadeOpacity);
                gap.Rectangle.ZOrder = 0;
                gap.Created = true;
                gap.Dirty = false;
            }
            else if (gap.Dirty && gap.Rectangle != null)
            {
                // Moves the existing rectangle instead of redrawing, so its tag and object stay
                // the same.
                gap.Rectangle.StartAnchor.Time = gap.StartTime;
                gap.Rectangle.EndAnchor.Time = gap.EndTime;
                gap.Rectangle.StartAnchor.Price = gap.Top;
                gap.Rectangle.EndAnchor.Price = gap.Bottom;
                gap.Dirty = false;
            }
        }

        private void ApplyLevelRendering(LevelState level)
        {
            Stroke stroke = GetStroke(level.Type);

            if (!level.Created)
            {
                // Type and price are added to the tag so levels starting at the same bar time do
                // not collide, such as a high and a close set on the last bar.
                string tag = string.Format(
                    "UL-{0}-{1:yyyyMMdd}-{2:HHmmssfff}-{3}",
                    level.Type, level.OriginSession, level.StartTime, level.Price);

                // The stroke width is cast to int, so a width of 1.5 is drawn as 1.
                level.Line = Draw.Line(this, tag, false, level.StartTime, level.Price, level.EndTime, level.Price, stroke.Brush, stroke.DashStyleHelper, (int)stroke.Width);
                level.Created = true;
                level.Dirty = false;
            }
            else if (level.Dirty && level.Line != null)
            {
                level.Line.StartAnchor.Time = level.StartTime;
                level.Line.EndAnchor.Time = level.EndTime;
                level.Line.StartAnchor.Price = level.Price;
                level.Line.EndAnchor.Price = level.Price;
                level.Dirty = false;
            }
        }

        /// <summary>
        /// Any type not listed falls through to the Close stroke.
        /// </summary>
        private Stroke GetStroke(LevelType type)
        {
            switch (type)
            {
                case LevelType.High: return HighsPlot;
                case LevelType.Low: return LowsPlot;
                case LevelType.Open: return OpenPlot;
                case LevelType.Close:
                default: return ClosePlot;
            }
        }

        /// <summary>
        /// The threshold is the font size times two ticks. For example, font 12 with tick size 0.25
        /// treats labels less than 6.0 apart as overlapping.
        /// </summary>
        private bool IsOverlappingVertically(double y1, double y2, double fontSize)
        {
            double minDistance = fontSize * 2 * TickSize;
            return Math.Abs(y1 - y2) < minDistance;
        }

        /// <summary>
        /// Labels are placed at the latest primary bar and redrawn on each bar under the same tags,
        /// so they follow the right edge of the chart.
        /// </summary>
        protected void DrawTextLabels()
        {
            List<Label> labels = new List<Label>();
            // Built from the trading day plus the time of day, then compared with each EndTime.
            // Untested entries carry the forward horizon, so they keep their labels.
            DateTime currentTime = sessionIterator.GetTradingDay(Time[0]) + Time[0].TimeOfDay;

            AddLabelsFromLevels(levelStates, labels, currentTime);
            AddLabelsFromGaps(gapRangeStates, "Gap", labels, currentTime);
            AddLabelsFromGaps(gapCloseStates, "Gap (Close)", labels, currentTime);

            // Sorting by price means each label only needs checking against the one just below it.
            // Each adjustment then feeds the next comparison, so crowded labels are pushed upward
            // in turn.
            labels.Sort((a, b) => a.YValue.CompareTo(b.YValue));
            for (int i = 0; i < labels.Count - 1; i++)
            {
                if (IsOverlappingVertically(labels[i].YValue, labels[i + 1].YValue, LabelFont.Size))
                {
                    double originalY = labels[i + 1].YValue;
                    // Moves the upper label to the lower label's price plus font size / 4 ×
                    // LabelSpacingFactor ticks. For example, 12 / 4 × 2 × 0.25 = 1.5 above. This
                    // can be less than the overlap threshold.
                    labels[i + 1].YValue = labels[i].YValue + LabelFont.Size / 4 * LabelSpacingFactor * TickSize;
                    // A label is only ever moved up, never down from its own price.
                    if (originalY > labels[i + 1].YValue)
                        labels[i + 1].YValue = originalY;
                }
            }

            foreach (Label label in labels)
                Draw.Text(this, label.Tag, false, label.Text, Time[0], label.YValue, 0, LabelTextColor, LabelFont,
                    System.Windows.TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
        }

        /// <summary>
        /// Entries not drawn yet have no Line and get no label. Once a level is tested, its label
        /// is removed, while its line stays.
        /// </summary>
        private void AddLabelsFromLevels(List<LevelState> list, List<Label> labels, DateTime currentTime)
        {
            foreach (LevelState level in list)
            {
                if (level.Line == null) continue;

                if (currentTime < level.EndTime)
                {
                    string text = "\t" + level.Type.ToString() + " " + level.StartTime.ToShortDateString() + " " + level.Price.ToString();
                    labels.Add(new Label { Tag = "Label" + level.Line.Tag, Text = text, YValue = level.Price });
                }
                else
                {
                    RemoveDrawObject("Label" + level.Line.Tag);
                }
            }
        }

        /// <summary>
        /// Gap labels sit midway between the current Top and Bottom, so they follow partial fills.
        /// </summary>
        private void AddLabelsFromGaps(List<GapState> list, string label, List<Label> labels, DateTime currentTime)
        {
            foreach (GapState gap in list)
            {
                if (gap.Rectangle == null) continue;

                if (currentTime < gap.EndTime)
                {
                    double y = (gap.Top + gap.Bottom) / 2.0;
                    string text = "\t" + label + " " + gap.StartTime.ToShortDateString();
                    labels.Add(new Label { Tag = "Label" + gap.Rectangle.Tag, Text = text, YValue = y });
                }
                else
                {
                    RemoveDrawObject("Label" + gap.Rectangle.Tag);
                }
            }
        }

        /// <summary>
        /// Returns null for null; otherwise returns a clone, frozen when the brush allows it.
        /// </summary>
        private Brush SafeCloneFreeze(Brush brush)
        {
            if (brush == null) return null;
            var b = brush.Clone();
            if (b.CanFreeze) b.Freeze();
            return b;
        }

        private Stroke SafeCloneFreeze(Stroke s)
        {
            if (s == null) return null;
            // If the clone is not a Stroke, the original comes back unchanged and unfrozen.
            var cloned = s.Clone() as Stroke;
            if (cloned == null)
                return s;

            if (cloned.Brush != null)
            {
                var b = cloned.Brush.Clone();
                if (b != null && b.CanFreeze)
                    b.Freeze();

                cloned.Brush = b;
            }

            return cloned;
        }

        #region Properties

        [NinjaScriptProperty]
        [Display(Name = "Session Start Time", Description = "Session start time", Order = 1, GroupName = "1. Parameters")]
        public TimeSpan OpeningTime { get; set; }

        /// <summary>
        /// String form used to save the TimeSpan. TimeSpan.Parse throws on text it cannot read.
        /// </summary>
        [Browsable(false)]
        public string OpeningTimeSerialize
        {
            get { return OpeningTime.ToString(); }
            set { OpeningTime = TimeSpan.Parse(value); }
        }

        [NinjaScriptProperty]
        [Display(Name = "Session End Time", Description = "Session end time", Order = 2, GroupName = "1. Parameters")]
        public TimeSpan CloseTime { get; set; }

        [Browsable(false)]
        public string CloseTimeSerialize
        {
            get { return CloseTime.ToString(); }
            set { CloseTime = TimeSpan.Parse(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Gaps (Open compared to prior range)", GroupName = "1. Parameters", Order = 8)]
        public bool TrackGaps { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Gaps (Open compared to prior close)", GroupName = "1. Parameters", Order = 9)]
        public bool TrackGapsClose { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Highs", GroupName = "1. Parameters", Order = 10)]
        public bool TrackHighs { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Lows", GroupName = "1. Parameters", Order = 11)]
        public bool TrackLows { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Open", GroupName = "1. Parameters", Order = 12)]
        public bool TrackOpen { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Track Close", GroupName = "1. Parameters", Order = 13)]
        public bool TrackClose { get; set; }

        /// <summary>
        /// Off means bars outside the session window also test levels, and the origin-session skip
        /// in CheckLevels no longer applies.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Test Levels only between Session Start & End Time", GroupName = "1. Parameters", Order = 14)]
        public bool TestRTHOnly { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Draw Text Labels", GroupName = "2. Text Labels", Order = 15)]
        public bool DrawText { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Highs Plot", Order = 20, GroupName = "3. Visualization")]
        public Stroke HighsPlot { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Lows Plot", Order = 21, GroupName = "3. Visualization")]
        public Stroke LowsPlot { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Open Plot", Order = 22, GroupName = "3. Visualization")]
        public Stroke OpenPlot { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Close Plot", Order = 23, GroupName = "3. Visualization")]
        public Stroke ClosePlot { get; set; }

        [Display(Name = "Gap Shade", GroupName = "3. Visualization", Order = 24)]
        [XmlIgnore()]
        public Brush GapShade { get; set; }

        /// <summary>
        /// The brush itself is excluded from XML and saved through this string. Loading it back
        /// clones and freezes it again.
        /// </summary>
        [Browsable(false)]
        public string GapShadeSerialize
        {
            get { return Gui.Serialize.BrushToString(GapShade); }
            set { GapShade = SafeCloneFreeze(Gui.Serialize.StringToBrush(value)); }
        }

        /// <summary>
        /// Passed to Draw.Rectangle as the fill opacity in percent.
        /// </summary>
        [Display(Name = "Gap Opacity (%)", Order = 25, GroupName = "3. Visualization")]
        public int ShadeOpacity { get; set; }

        /// <summary>
        /// Scales how far an overlapping label is pushed above its neighbour.
        /// </summary>
        [Display(Name = "Label Spacing Factor", Order = 83, GroupName = "2. Text Labels")]
        public double LabelSpacingFactor { get; set; }

        [Display(Name = "Label Text Color", GroupName = "2. Text Labels", Order = 85)]
        [XmlIgnore()]
        public Brush LabelTextColor { get; set; }

        /// <summary>
        /// Saves the label colour as a string in place of the brush, and freezes the brush again
        /// when it is loaded.
        /// </summary>
        [Browsable(false)]
        public string LabelTextColorSerialize
        {
            get { return Gui.Serialize.BrushToString(LabelTextColor); }
            set { LabelTextColor = SafeCloneFreeze(Gui.Serialize.StringToBrush(value)); }
        }

        [Display(Name = "Label Font", Order = 86, GroupName = "2. Text Labels")]
        public NinjaTrader.Gui.Tools.SimpleFont LabelFont { get; set; }

        #endregion
    }
}
