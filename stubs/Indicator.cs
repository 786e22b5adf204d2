// Stand-in for NinjaTrader 8's indicator base (NinjaTrader.Core.dll): the settings an indicator
// sets, and the runtime members that the stand-in chart fills while it plays its bars. Runtime
// members are left out of XML, so XmlSerializer saves and restores only an indicator's settings.
using System;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator
    {
        internal Gui.Chart.Chart chart;
        internal string licenseRefusal;

        public string Description { get; set; }
        public string Name { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public Gui.Chart.ScaleJustification ScaleJustification { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }

        [XmlIgnore]
        public State State { get; internal set; }
        [XmlIgnore]
        public Bars[] BarsArray { get; internal set; }
        [XmlIgnore]
        public int BarsInProgress { get; internal set; }

        public Bars Bars
        {
            get { return BarsArray[BarsInProgress]; }
        }

        public double TickSize
        {
            get { return chart.TickSize; }
        }

        public Series<DateTime> Time { get { return new Series<DateTime>(Bars, bar => bar.Time); } }
        public Series<double> Open { get { return new Series<double>(Bars, bar => bar.Open); } }
        public Series<double> High { get { return new Series<double>(Bars, bar => bar.High); } }
        public Series<double> Low { get { return new Series<double>(Bars, bar => bar.Low); } }
        public Series<double> Close { get { return new Series<double>(Bars, bar => bar.Close); } }

        protected internal virtual void OnStateChange()
        {
        }

        protected internal virtual void OnBarUpdate()
        {
        }

        // Every added series is built from the chart's own 1-minute bars ("Default 24 x 7" hours).
        protected void AddDataSeries(string instrumentName, BarsPeriod barsPeriod, string tradingHoursName)
        {
            BarsArray = BarsArray.Append(new Bars(chart.MinuteBars, barsPeriod)).ToArray();
        }

        /// <summary>
        /// Kept in the chart's list here; NinjaTrader writes it to the Control Center's Log tab.
        /// </summary>
        public void Log(string message, LogLevel logLevel)
        {
            chart.Log.Add((message, logLevel));
        }

        public void RemoveDrawObject(string tag)
        {
            chart.DrawObjects.Remove(tag);
        }

        protected void VendorLicense(string vendor, string product, string url, string email)
        {
            if (!VendorLicenseServer.IsLicensed(vendor, product))
                licenseRefusal = string.Format("{0} {1} is not licensed on this machine; contact {2} ({3})", vendor, product, email, url);
        }
    }
}
