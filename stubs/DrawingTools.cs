// Stand-in for NinjaTrader 8's drawing tools (NinjaTrader.Custom.dll): a drawn object is its tag,
// its anchors and its colours, kept by the stand-in chart and printed by its renderer as a line.
using System;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class ChartAnchor
    {
        public DateTime Time { get; set; }
        public double Price { get; set; }

        public override string ToString()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm} @ {1}", Time, Price);
        }
    }

    public abstract class DrawingTool
    {
        public string Tag { get; set; }
        public int ZOrder { get; set; }
        public ChartAnchor StartAnchor { get; set; }
        public ChartAnchor EndAnchor { get; set; }
    }

    public class Line : DrawingTool
    {
        public Stroke Stroke { get; set; }

        public override string ToString()
        {
            return string.Format("Line {0}: {1} to {2}, {3}", Tag, StartAnchor, EndAnchor, Stroke.Brush);
        }
    }

    public class Rectangle : DrawingTool
    {
        public Brush AreaBrush { get; set; }
        public int AreaOpacity { get; set; }

        public override string ToString()
        {
            return string.Format("Rectangle {0}: {1} to {2}, {3} at {4}%", Tag, StartAnchor, EndAnchor, AreaBrush, AreaOpacity);
        }
    }

    // A text's anchor is its StartAnchor.
    public class Text : DrawingTool
    {
        public string DisplayText { get; set; }
        public Brush TextBrush { get; set; }

        public override string ToString()
        {
            return string.Format("Text {0}: \"{1}\" at {2}, {3}", Tag, DisplayText.Trim(), StartAnchor, TextBrush);
        }
    }

    public static class Draw
    {
        public static Line Line(Indicator owner, string tag, bool isAutoScale, DateTime startTime, double startY,
            DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        {
            return Put(owner, new Line { Tag = tag, StartAnchor = Anchor(startTime, startY), EndAnchor = Anchor(endTime, endY),
                Stroke = new Stroke(brush, dashStyle, width) });
        }

        /// <summary>
        /// This stub ignores the outline brush and isAutoScale, unlike NinjaTrader, which outlines
        /// the rectangle with brush and counts it in auto-scaling when isAutoScale is set.
        /// </summary>
        public static Rectangle Rectangle(Indicator owner, string tag, bool isAutoScale, DateTime startTime, double startY,
            DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            return Put(owner, new Rectangle { Tag = tag, StartAnchor = Anchor(startTime, startY), EndAnchor = Anchor(endTime, endY),
                AreaBrush = areaBrush, AreaOpacity = areaOpacity });
        }

        /// <summary>
        /// This stub keeps only the tag, text, anchor and text brush; NinjaTrader also applies the
        /// pixel offset, font, alignment, outline and area fill.
        /// </summary>
        public static Text Text(Indicator owner, string tag, bool isAutoScale, string text, DateTime time, double y,
            int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush,
            int areaOpacity)
        {
            return Put(owner, new Text { Tag = tag, DisplayText = text, StartAnchor = Anchor(time, y), TextBrush = textBrush });
        }

        private static ChartAnchor Anchor(DateTime time, double price)
        {
            return new ChartAnchor { Time = time, Price = price };
        }

        private static T Put<T>(Indicator owner, T tool) where T : DrawingTool
        {
            owner.chart.DrawObjects[tool.Tag] = tool;
            return tool;
        }
    }
}
