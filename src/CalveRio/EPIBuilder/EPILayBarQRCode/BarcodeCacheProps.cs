/*
 * Groups the inputs that change a rendered QR bitmap so the plugin can compare the current draw
 * request with the previous one and reuse its cached image when nothing differs. The equality
 * operator compares all eight fields by value. Equals delegates to that operator, and GetHashCode
 * mixes the same fields, so equal instances hash alike.
 */
using System.Drawing;

namespace CalveRio.EPIBuilder.EPILayBarQRCode
{

    /// <summary>
    /// Class containing properties that have an effect on the barcode display. Used to determine whether we need to redraw the cached barcode.
    /// </summary>
    internal class BarcodeCacheProps
    {
        public int Width;
        public int Height;
        public string Text;
        public bool Fill;
        public System.Drawing.Color FillColor;
        public int Rotation;
        public ErrorCorrection ErrorCorrection;
        public int Margin;

        /// <summary>
        /// Both operands must be non-null because every field is read directly; Plugin only reaches
        /// this comparison once a cached bitmap exists, and by then the last props have been
        /// stored.
        /// </summary>
        public static bool operator ==(BarcodeCacheProps props1, BarcodeCacheProps props2)
        {
            return props1.Width == props2.Width
                && props1.Height == props2.Height
                && props1.Text == props2.Text
                && props1.Fill == props2.Fill
                && props1.FillColor == props2.FillColor
                && props1.Rotation == props2.Rotation
                && props1.ErrorCorrection == props2.ErrorCorrection
                && props1.Margin == props2.Margin;
        }
        public static bool operator !=(BarcodeCacheProps props1, BarcodeCacheProps props2)
        {
            return !(props1 == props2);
        }
        public override bool Equals(System.Object obj)
        {
            // If parameter is null return false.
            BarcodeCacheProps p = obj as BarcodeCacheProps;
            // The cast to object forces a reference test, because the overloaded == would read
            // fields of a null operand.
            if ((object)p == null)
            {
                return false;
            }
            // Return true if the fields match:
            return p == this;
        }
        public override int GetHashCode()
        {
            // Multiply-and-add hash seeded with 17 and 23, e.g. Width 100 gives 17*23+100 = 491
            // after the first step; int overflow wraps in the default unchecked context, and Text
            // must be non-null since its GetHashCode is called directly.
            int hash = 17;
            hash = hash * 23 + Width.GetHashCode();
            hash = hash * 23 + Height.GetHashCode();
            hash = hash * 23 + Text.GetHashCode();
            hash = hash * 23 + Fill.GetHashCode();
            hash = hash * 23 + FillColor.GetHashCode();
            hash = hash * 23 + Rotation.GetHashCode();
            hash = hash * 23 + ErrorCorrection.GetHashCode();
            hash = hash * 23 + Margin.GetHashCode();
            return hash;
        }
    }
}
