// The host's part, as NinjaTrader 8 would play it: reads a CSV of 1-minute bars
// (yyyy-MM-dd HH:mm,open,high,low,close; a bar's time is its close), builds a 5-minute chart,
// adds UntestedLevels the public way, plays the bars and prints the drawings.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.GalveVan;

// Lines are parsed lazily, when the chart copies them, so a header row or a malformed field throws
// FormatException there, outside the try.
var bars = File.ReadLines(args[0]).Select(line => line.Split(',')).Select(f => (
    DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
    double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture),
    double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture)));
var chart = new Chart(bars, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 5 }, 0.25);

// A refused licence ends the run with exit code 1 before any bar plays.
try
{
    chart.AddIndicator(new UntestedLevels());
}
catch (InvalidOperationException refusal)
{
    Console.Error.WriteLine(refusal.Message);
    return 1;
}

chart.Play();
chart.Render(Console.Out);
foreach (var entry in chart.Log)
    Console.WriteLine("{0}: {1}", entry.Level, entry.Message);
return 0;
