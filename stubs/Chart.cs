// Stand-in for a NinjaTrader 8 chart: built from one list of 1-minute bars (a bar's time is its
// close), the primary series' BarsPeriod and the instrument's tick size. It walks its indicator
// through its states, plays every bar of every series in time order (primary first at equal
// times), keeps the drawn objects by tag and the log, and renders each drawn object as a line of
// text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.Gui.Chart
{
    public class Chart
    {
        private readonly BarsPeriod barsPeriod;
        private Indicator indicator;

        public Chart(IEnumerable<Bar> minuteBars, BarsPeriod barsPeriod, double tickSize)
        {
            MinuteBars = minuteBars.ToList();
            this.barsPeriod = barsPeriod;
            TickSize = tickSize;
        }

        internal List<Bar> MinuteBars { get; private set; }
        public double TickSize { get; private set; }
        public Dictionary<string, DrawingTool> DrawObjects { get; } = new Dictionary<string, DrawingTool>();
        public List<(string Message, LogLevel Level)> Log { get; } = new List<(string Message, LogLevel Level)>();

        // The host refuses an indicator whose vendor licence was refused.
        public void AddIndicator(Indicator indicator)
        {
            if (indicator.licenseRefusal != null)
                throw new InvalidOperationException(indicator.licenseRefusal);

            AddLicensedIndicator(indicator);
        }

        // Behind the licence check; visible to the test project only.
        internal void AddLicensedIndicator(Indicator indicator)
        {
            this.indicator = indicator;
            indicator.chart = this;
            indicator.BarsArray = new[] { new Bars(MinuteBars, barsPeriod) };
            SetState(State.SetDefaults);
        }

        public void Play()
        {
            // Stops at Historical; NinjaTrader goes on through Transition and Realtime and ends
            // with Terminated.
            SetState(State.Configure);
            SetState(State.DataLoaded);
            SetState(State.Historical);

            var updates = indicator.BarsArray
                .SelectMany((bars, series) => bars.Data.Select((bar, index) => (bar.Time, Series: series, Index: index)))
                .OrderBy(update => update.Time).ThenBy(update => update.Series).ToList();

            foreach (var update in updates)
            {
                indicator.BarsArray[update.Series].CurrentBar = update.Index;
                indicator.BarsInProgress = update.Series;
                indicator.OnBarUpdate();
            }
        }

        public void Render(TextWriter writer)
        {
            foreach (DrawingTool tool in DrawObjects.Values)
                writer.WriteLine(tool);
        }

        private void SetState(State state)
        {
            indicator.State = state;
            indicator.OnStateChange();
        }
    }
}
