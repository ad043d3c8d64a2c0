using System.Drawing;
using CalveRio.EPIBuilder.EPILayBarQRCode;
using EPIBUILDER;
using Xunit;
using ZXing;

namespace EPILayBarQRCode.Tests
{
    public class DrawTests
    {
        const int Left = 50, Top = 50;
        /// <summary>
        /// A Win32 COLORREF holds 0x00BBGGRR, so 0x0000FF is pure red, which is why the fill test
        /// expects Color.Red.
        /// </summary>
        const int RedColorRef = 0x0000FF;

        /// <summary>
        /// Draws one layout object in a width by height box at (Left, Top) on a yellow card, through
        /// the device-context stand-in, as the host would.
        /// </summary>
        static Bitmap Draw(IEPILayoutBarcodePI plugin, string sampleText, int width = 300, int height = 300, int rotation = 0,
            int justificationLR = 0, int justificationTB = 0, bool fill = false, string fieldName = "", IGAFieldSet textData = null, IGAFieldSet properties = null)
        {
            Bitmap card = new Bitmap(width + 2 * Left, height + 2 * Top);
            using (Graphics graphics = Graphics.FromImage(card))
            {
                graphics.Clear(Color.Yellow);
            }
            // An optional parameter cannot default to a new object, so a fresh empty set is made
            // here for Draw's ref argument.
            properties = properties ?? new GAFieldSet();
            // The context is disposed, which releases the HDC, before the card is returned and
            // read.
            using (DeviceContext deviceContext = new DeviceContext(card))
            {
                plugin.Draw(deviceContext.Handle, Left, Top, Left + width, Top + height, fill, RedColorRef, rotation,
                    justificationLR, justificationTB, sampleText, fieldName, textData, ref properties);
            }
            return card;
        }

        /// <summary>
        /// ZXing gives null when it finds no code, which the fallback test relies on.
        /// </summary>
        static Result Decode(Bitmap card)
        {
            return new BarcodeReader().Decode(card);
        }

        static bool IsDark(Bitmap card, int x, int y)
        {
            Color color = card.GetPixel(x, y);
            // The sum runs from 0 to 765; the yellow card sums to 510 and is not dark, black at 0
            // is.
            return color.R + color.G + color.B < 400;
        }

        /// <summary>
        /// The middle of the dark pixels' columns.
        /// </summary>
        static int DarkCenterX(Bitmap card)
        {
            // A column counts once any pixel in it is dark, hence the break; the result is the
            // midpoint of the first and last such column, ignoring gaps: dark columns 135 to 335
            // give 235, and none at all gives (-1 + -1) / 2 = -1.
            int first = -1, last = -1;
            for (int x = 0; x < card.Width; x++)
            {
                for (int y = 0; y < card.Height; y++)
                {
                    if (IsDark(card, x, y))
                    {
                        if (first < 0) first = x;
                        last = x;
                        break;
                    }
                }
            }
            return (first + last) / 2;
        }

        /// <summary>
        /// Add takes its value by ref, so the parameter itself serves as the variable; an int such
        /// as 42 goes in boxed.
        /// </summary>
        static IGAFieldSet FieldSet(string name, object value)
        {
            IGAFieldSet fieldSet = new GAFieldSet();
            fieldSet.Add(name, ref value);
            return fieldSet;
        }

        [Fact]
        public void DrawsSampleTextAndRedrawsWhenTheTextChanges()
        {
            Plugin plugin = new Plugin();
            // One instance draws twice, so the second decode shows that the first text is not
            // kept.
            Assert.Equal("first sample", Decode(Draw(plugin, "first sample")).Text);
            Assert.Equal("second sample", Decode(Draw(plugin, "second sample")).Text);
        }

        [Fact]
        public void DrawsFieldValueOrBigXWhenThereIsNoText()
        {
            Assert.Equal("field value", Decode(Draw(new Plugin(), "sample", fieldName: "NAME", textData: FieldSet("NAME", "field value"))).Text);

            // A non-string field value, an empty sample and a null sample must each give no
            // readable code, with three points of the 300 pixel box dark and one light, so neither
            // a blank nor a solid box passes.
            foreach (Bitmap card in new[] { Draw(new Plugin(), "sample", fieldName: "NAME", textData: FieldSet("NAME", 42)), Draw(new Plugin(), ""), Draw(new Plugin(), null) })
            {
                Assert.Null(Decode(card));
                Assert.True(IsDark(card, Left + 150, Top) && IsDark(card, Left + 150, Top + 150) && IsDark(card, Left + 100, Top + 200));
                Assert.False(IsDark(card, Left + 150, Top + 100));
            }
        }

        [Fact]
        public void ErrorCorrectionComesFromThePropertySet()
        {
            // Level 3 in the property set reads back as H; with no ErrorCorrection property the
            // code comes out at M.
            Result high = Decode(Draw(new Plugin(), "sample", properties: FieldSet("ErrorCorrection", 3)));
            Assert.Equal("H", high.ResultMetadata[ResultMetadataType.ERROR_CORRECTION_LEVEL].ToString());
            Result medium = Decode(Draw(new Plugin(), "sample"));
            Assert.Equal("M", medium.ResultMetadata[ResultMetadataType.ERROR_CORRECTION_LEVEL].ToString());
        }

        [Fact]
        public void PlacementFollowsJustificationAndRotation()
        {
            // In a 400 by 200 box the 200 pixel code sits left, in the middle or right.
            Assert.InRange(DarkCenterX(Draw(new Plugin(), "sample", 400, 200, 0, 0, 0)), Left + 85, Left + 115);
            // Centred, the code's middle should be at 400 / 2 = 200; right justified, at 400 - 100
            // = 300, each with 15 pixels of slack.
            Assert.InRange(DarkCenterX(Draw(new Plugin(), "sample", 400, 200, 0, 1, 0)), Left + 185, Left + 215);
            Assert.InRange(DarkCenterX(Draw(new Plugin(), "sample", 400, 200, 0, 2, 0)), Left + 285, Left + 315);
            // After a quarter turn, top justification puts the code on the right.
            Bitmap turned = Draw(new Plugin(), "sample", 400, 200, 1, 0, 0);
            Assert.InRange(DarkCenterX(turned), Left + 285, Left + 315);
            Assert.Equal("sample", Decode(turned).Text);
        }

        [Fact]
        public void FillPaintsTheBoxAndLightModules()
        {
            // (300, 100) lies in the box right of the left-justified code, and (4, 4) at the
            // code's top-left corner must be red too, so the fill covers light parts of the code
            // as well as the spare box.
            Bitmap filled = Draw(new Plugin(), "sample", 400, 200, fill: true);
            Assert.Equal(Color.Red.ToArgb(), filled.GetPixel(Left + 300, Top + 100).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), filled.GetPixel(Left + 4, Top + 4).ToArgb());

            // Without fill both points keep the card's yellow, so nothing paints them white.
            Bitmap unfilled = Draw(new Plugin(), "sample", 400, 200);
            Assert.Equal(Color.Yellow.ToArgb(), unfilled.GetPixel(Left + 300, Top + 100).ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), unfilled.GetPixel(Left + 4, Top + 4).ToArgb());
        }
    }
}
