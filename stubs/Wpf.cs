// Stand-in for the WPF types (PresentationCore, PresentationFramework) that NinjaTrader 8 hands to
// indicators: a brush here is only its colour's name, which the renderer stand-in prints.
namespace System.Windows
{
    public enum TextAlignment
    {
        Left
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
        private bool frozen;

        public string Color { get; set; }

        public bool CanFreeze
        {
            get { return !frozen; }
        }

        public Brush Clone()
        {
            return new Brush { Color = Color };
        }

        public void Freeze()
        {
            frozen = true;
        }

        /// <summary>
        /// This stub gives the colour's name, where WPF's SolidColorBrush gives its colour as a hex
        /// string.
        /// </summary>
        public override string ToString()
        {
            return Color;
        }
    }

    public static class Brushes
    {
        public static Brush Beige { get { return Named("Beige"); } }
        public static Brush Cyan { get { return Named("Cyan"); } }
        public static Brush Gray { get { return Named("Gray"); } }
        public static Brush Green { get { return Named("Green"); } }
        public static Brush Red { get { return Named("Red"); } }
        public static Brush Transparent { get { return Named("Transparent"); } }
        public static Brush White { get { return Named("White"); } }

        private static Brush Named(string color)
        {
            Brush brush = new Brush { Color = color };
            brush.Freeze();
            return brush;
        }
    }
}
