// Stand-in for the NinjaTrader 8 host's types that UntestedLevels uses (NinjaTrader.Core.dll,
// NinjaTrader.Gui.dll, NinjaTrader.Custom.dll): plain enough for XmlSerializer to save and restore
// an indicator's settings, as NinjaTrader does in workspaces and templates.
// One 1-minute (or aggregated) bar: its close time and prices.
global using Bar = (System.DateTime Time, double Open, double High, double Low, double Close);

using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// Only Error here; NinjaTrader also has Information, Warning and Alert.
    /// </summary>
    public enum LogLevel
    {
        Error
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MinDate = DateTime.MinValue;
    }
}

namespace NinjaTrader.Custom
{
    // The resource type of the Display attributes; their names are plain text here.
    public class Resource
    {
    }
}

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper
    {
        Solid
    }

    public class Stroke
    {
        public Stroke()
        {
        }

        public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width)
        {
            Brush = brush;
            DashStyleHelper = dashStyleHelper;
            Width = width;
        }

        public Brush Brush { get; set; }
        public DashStyleHelper DashStyleHelper { get; set; }
        public float Width { get; set; }

        public object Clone()
        {
            return new Stroke(Brush, DashStyleHelper, Width);
        }
    }

    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return brush.Color;
        }

        public static Brush StringToBrush(string value)
        {
            return new Brush { Color = value };
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class SimpleFont
    {
        public SimpleFont()
        {
        }

        public SimpleFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; set; }
        public double Size { get; set; }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification
    {
        Right
    }
}

namespace NinjaTrader.Gui.SuperDom
{
    // Only named by a using of UntestedLevels; a namespace needs a type to exist.
    internal class SuperDomNamespace
    {
    }
}

namespace NinjaTrader.NinjaScript
{
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Four of NinjaTrader's states; it also has Undefined, Active, Transition, Realtime,
    /// Terminated and Finalized.
    /// </summary>
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical
    }

    public enum Calculate
    {
        OnBarClose
    }

    // A price or time series of a Bars, read as series[barsAgo] from its current bar.
    public class Series<T>
    {
        private readonly Data.Bars bars;
        private readonly Func<Bar, T> value;

        internal Series(Data.Bars bars, Func<Bar, T> value)
        {
            this.bars = bars;
            this.value = value;
        }

        public T this[int barsAgo]
        {
            get { return value(bars.Data[bars.CurrentBar - barsAgo]); }
        }
    }
}

namespace NinjaTrader.Data
{
    public enum BarsPeriodType
    {
        Minute,
        Day
    }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class BarsType
    {
        public bool IsIntraday { get; internal set; }
    }

    // A series of bars built from the chart's 1-minute bars; a bar's time is its close.
    public class Bars
    {
        internal readonly List<Bar> Data = new List<Bar>();
        internal int CurrentBar = -1;

        internal Bars(IEnumerable<Bar> minuteBars, BarsPeriod barsPeriod)
        {
            bool isDay = barsPeriod.BarsPeriodType == BarsPeriodType.Day;
            BarsType = new BarsType { IsIntraday = !isDay };

            foreach (var bar in minuteBars)
            {
                DateTime time = isDay
                    ? bar.Time.Date
                    : bar.Time.Date.AddMinutes(Math.Ceiling(bar.Time.TimeOfDay.TotalMinutes / barsPeriod.Value) * barsPeriod.Value);

                if (Data.Count > 0 && Data[Data.Count - 1].Time == time)
                {
                    var last = Data[Data.Count - 1];
                    Data[Data.Count - 1] = (time, last.Open, Math.Max(last.High, bar.High), Math.Min(last.Low, bar.Low), bar.Close);
                }
                else
                    Data.Add((time, bar.Open, bar.High, bar.Low, bar.Close));
            }
        }

        public BarsType BarsType { get; private set; }
    }

    // Every series here trades the "Default 24 x 7" hours that UntestedLevels asks for: sessions
    // run from midnight to midnight, so a bar's trading day is its date.
    public class SessionIterator
    {
        public SessionIterator(Bars bars)
        {
        }

        public DateTime GetTradingDay(DateTime time)
        {
            return time.Date;
        }
    }
}
