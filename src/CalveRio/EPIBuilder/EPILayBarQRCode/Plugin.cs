/*
 * Implements a COM-registered QR code plugin for a host layout designer. Draw takes the text to
 * encode from the host's field set or from sample text. With no text it draws a crossed
 * placeholder box; otherwise it renders a QR bitmap through ZXing and the custom renderer, and
 * caches the bitmap until a property affecting its pixels changes. The cached image is rotated,
 * positioned in the object rectangle by justification, and drawn onto the host's device context,
 * with page scaling adjusted for printers. PropertiesUI edits the error-correction level and
 * margin in the property field set that Draw reads back with defaults.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using System.Runtime.InteropServices;


using EPIBUILDER;
using Microsoft.Win32;
using ZXing;

namespace CalveRio.EPIBuilder.EPILayBarQRCode
{
    /// <summary>
    /// The GUID is the COM class id and also forms the last segment of the registry key path that
    /// RegisterFunction writes and UnregisterFunction deletes.
    /// </summary>
    [Guid("5C1E4D94-6C5E-4f27-8F16-D5E16D9AD580"),
    ProgId("EPIBUILDER.EPILAYBAR_QRCode"),
    ClassInterface(ClassInterfaceType.None)]
    public class Plugin : IEPILayoutBarcodePI
    {
        #region Constants
        /// <summary>
        /// Returned as BarcodeName and written as the registry Name value at registration.
        /// </summary>
        const string NAME = "QR Code";
        /// <summary>
        /// Used by GetIntProperty whenever the property set lacks the key or holds null for it.
        /// </summary>
        const ErrorCorrection DEFAULTERRORCORRECTION = ErrorCorrection.M;
        const int DEFAULTMARGIN = 1;

        #region Property names
        /// <summary>
        /// Keys in the host's property field set; Draw and PropertiesUI read and write the same
        /// names so that settings round-trip.
        /// </summary>
        const string ERRORCORRECTION = "ErrorCorrection";
        const string MARGIN = "Margin";
        #endregion Property names
        #endregion Constants

        /// <summary>
        /// Last barcode used to render a preview. Used to determine whether we can reuse the cached image, or we need to draw a new one.
        /// </summary>
        BarcodeCacheProps lastBarcodeCacheProps;

        /// <summary>
        /// Cached preview/sample barcode image.
        /// </summary>
        Bitmap CachedBitmap;

        /// <summary>
        /// Writer and renderer are reused across calls; Draw reconfigures both on each cache miss
        /// before rendering.
        /// </summary>
        readonly BarcodeWriter BarcodeWriter = new BarcodeWriter();
        readonly CustomBitmapRenderer BitmapRenderer = new CustomBitmapRenderer();
        EPIExpression EPIExpression = new EPIExpressionClass();

        #region Constructor
        public Plugin()
        {            
            // Sets the current thread's UI culture from the registry, which decides the language
            // of resources, such as PropertyForm's strings, that are loaded later on that thread.
            EPIUtils.SwitchLanguage.SetLanguageFromRegistry();
        }
        #endregion constructor

        #region Private functions -- CalveRio functions

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Index 2 of GetDeviceCaps is TECHNOLOGY, and the value 2 means a raster printer, so this
        /// is true only for printer DCs.
        /// </summary>
        private static bool IsPrinter(IntPtr hDC)
        {
            const int techDevCaps = 2;
            const int techPrinter = 2;
            return GetDeviceCaps(hDC, techDevCaps) == techPrinter;
        }
        /// <summary>
        /// Viewers are drawing with the display DPI, but this should be drawn at print DPI (unless we just want a preview)
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="graphics"></param>
        private static void ScaleGraphicsForPrinter(int hDC, Graphics graphics)
        {
            // With Display units a printer maps one unit to 1/100 inch; scaling by 100/DpiX makes
            // one unit one device dot (600 dpi gives PageScale 0.1667), so coordinates given in
            // device pixels land at the intended size.
            if (IsPrinter(new IntPtr(hDC)) && graphics.PageUnit == GraphicsUnit.Display)
            {
                // On a printer, scale the page by 100 / DpiX.
                graphics.PageScale = 100f/graphics.DpiX;
            }
        }

        /// <summary>
        /// Placeholder when there is no text: the optional fill is painted first so that the black
        /// border and both diagonals drawn afterwards stay visible on top of it.
        /// </summary>
        private static void DrawBigX(int hDC, System.Drawing.Rectangle objectRectangle, bool fFill, Color fillColor)
        {
            using (Graphics graphics = Graphics.FromHdc(new IntPtr(hDC)))
            {
                ScaleGraphicsForPrinter(hDC, graphics);

                if (fFill)
                {
                    using (Brush brush = new SolidBrush(fillColor))
                    {
                        graphics.FillRectangle(brush, objectRectangle);
                    }
                }

                using (Pen pen = new Pen(Color.Black))
                {
                    graphics.DrawRectangle(pen, objectRectangle);
                    graphics.DrawLine(pen, objectRectangle.Left, objectRectangle.Top, objectRectangle.Right, objectRectangle.Bottom);
                    graphics.DrawLine(pen, objectRectangle.Right, objectRectangle.Top, objectRectangle.Left, objectRectangle.Bottom);
                }
            }
        }
        private static byte[] GetGAImageAsByteArray(GAImage gaImage)
        {
            int hData = 0, cbData = 0, type = 0;
            // The host returns a global memory handle, its byte count and a type code through the
            // ref parameters; the type code is not used here.
            gaImage.GetImageData(ref hData, ref cbData, ref type, 0);

            return ByteArrayFromGlobalMemory(new IntPtr(hData), cbData);
        }
        /// <summary>
        /// Rotation codes: 0 leaves the image as is, 1 turns it 90 degrees clockwise, 2 turns it
        /// 180, and any other nonzero value turns it 270.
        /// </summary>
        private static void RotateImageIfNeeded(Image image, int lRotation)
        {
            if (lRotation != 0)
            {
                RotateFlipType rotateFlipType;
                switch (lRotation)
                {
                    case 1:
                        rotateFlipType = RotateFlipType.Rotate90FlipNone;
                        break;
                    case 2:
                        rotateFlipType = RotateFlipType.Rotate180FlipNone;
                        break;
                    default:
                        rotateFlipType = RotateFlipType.Rotate270FlipNone;
                        break;
                }
                // RotateFlip changes the image in place; a square QR bitmap keeps its size.
                image.RotateFlip(rotateFlipType);
            }
        }
        private static byte[] ByteArrayFromGlobalMemory(IntPtr hData, int cbData)
        {
            byte[] arrBuffer = null;
            // Returns null when the handle is zero, the size is not positive, or the lock fails;
            // the handle is unlocked in every case where a lock was tried.
            if (hData != IntPtr.Zero && cbData > 0)
            {
                IntPtr pData = GlobalLock(hData);
                if (pData != IntPtr.Zero)
                {
                    arrBuffer = new Byte[cbData];
                    // Copies cbData bytes out of the locked block into managed memory before the
                    // block is unlocked.
                    System.Runtime.InteropServices.Marshal.Copy(pData, arrBuffer, 0, cbData);
                }
                GlobalUnlock(hData);
            }

            return arrBuffer;
        }
        /// <summary>
        /// Returns the offset of the square code inside the width by height box. Justification
        /// refers to the unrotated frame, so for rotated codes it is remapped to on-page directions
        /// first. Example: width 300, height 100, LEFT/TOP, rotation 1 become TOP/RIGHT, so the
        /// origin is (200, 0).
        /// </summary>
        private static Point CalculateDrawingOrigin(int width, int height, int lRotation, int lJustificationLR, int lJustificationTB)
        {
            int qrCodeSize = Math.Min(width, height);
            // Figure out drawing origin according to QR code size (making it square), rotation and lJustificationLR/lJustificationTB
            Point origin = new Point(0, 0);
            TextJustificationLR textJustificationLR = (TextJustificationLR)lJustificationLR;
            TextJustificationTB textJustificationTB = (TextJustificationTB)lJustificationTB;
            // A 90 degree turn moves the left edge to the top and the top edge to the right, so LR
            // maps onto TB and TB maps onto LR with TOP becoming RIGHT.
            if (lRotation == 1)
            {
                TextJustificationTB temp = textJustificationTB;
                switch (textJustificationLR)
                {
                    case TextJustificationLR.LEFT:
                        textJustificationTB = TextJustificationTB.TOP;
                        break;
                    case TextJustificationLR.CENTER:
                        textJustificationTB = TextJustificationTB.CENTER;
                        break;
                    case TextJustificationLR.RIGHT:
                        textJustificationTB = TextJustificationTB.BOTTOM;
                        break;
                }
                switch (temp)
                {
                    case TextJustificationTB.TOP:
                        textJustificationLR = TextJustificationLR.RIGHT;
                        break;
                    case TextJustificationTB.CENTER:
                        textJustificationLR = TextJustificationLR.CENTER;
                        break;
                    case TextJustificationTB.BOTTOM:
                        textJustificationLR = TextJustificationLR.LEFT;
                        break;
                }
            }
            // A 270 degree turn moves the left edge to the bottom and the top edge to the left.
            if (lRotation == 3)
            {
                TextJustificationTB temp = textJustificationTB;
                switch (textJustificationLR)
                {
                    case TextJustificationLR.LEFT:
                        textJustificationTB = TextJustificationTB.BOTTOM;
                        break;
                    case TextJustificationLR.CENTER:
                        textJustificationTB = TextJustificationTB.CENTER;
                        break;
                    case TextJustificationLR.RIGHT:
                        textJustificationTB = TextJustificationTB.TOP;
                        break;
                }
                switch (temp)
                {
                    case TextJustificationTB.TOP:
                        textJustificationLR = TextJustificationLR.LEFT;
                        break;
                    case TextJustificationTB.CENTER:
                        textJustificationLR = TextJustificationLR.CENTER;
                        break;
                    case TextJustificationTB.BOTTOM:
                        textJustificationLR = TextJustificationLR.RIGHT;
                        break;
                }
            }
            // A 180 degree turn mirrors both axes; CENTER stays CENTER.
            if (lRotation == 2)
            {
                switch (textJustificationLR)
                {
                    case TextJustificationLR.LEFT:
                        textJustificationLR = TextJustificationLR.RIGHT;
                        break;
                    case TextJustificationLR.RIGHT:
                        textJustificationLR = TextJustificationLR.LEFT;
                        break;
                }
                switch (textJustificationTB)
                {
                    case TextJustificationTB.TOP:
                        textJustificationTB = TextJustificationTB.BOTTOM;
                        break;
                    case TextJustificationTB.BOTTOM:
                        textJustificationTB = TextJustificationTB.TOP;
                        break;
                }
            }
            // LEFT and TOP keep the zero offset, and values outside the enum match no case and
            // also keep zero; e.g. width 300, height 100 and CENTER give X = (300-100)/2 = 100.
            switch (textJustificationLR)
            {
                case TextJustificationLR.CENTER:
                    origin.X += (width - qrCodeSize) / 2;
                    break;
                case TextJustificationLR.RIGHT:
                    origin.X = width - qrCodeSize;
                    break;
            }
            switch (textJustificationTB)
            {
                case TextJustificationTB.CENTER:
                    origin.Y += (height - qrCodeSize) / 2;
                    break;
                case TextJustificationTB.BOTTOM:
                    origin.Y = height - qrCodeSize;
                    break;
            }
            return origin;
        }
        /// <summary>
        /// M and any value outside L, Q and H map to ZXing's M level.
        /// </summary>
        private static ZXing.QrCode.Internal.ErrorCorrectionLevel ZXingECFromEC(ErrorCorrection errorCorrection)
        {
            switch (errorCorrection)
            {
                case ErrorCorrection.L: return ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                case ErrorCorrection.Q: return ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                case ErrorCorrection.H: return ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                default: return ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
            }
        }

        /// <summary>
        /// Returns the default when the key is missing or its value is null; a value that is
        /// present but not a boxed int throws InvalidCastException on unboxing.
        /// </summary>
        private static int GetIntProperty(IGAFieldSet fieldSet, string propertyName, int defaultValue)
        {
            int result = defaultValue;
            object value = null;
            if (FieldSetContainsProperty(fieldSet, propertyName))
            {
                value = fieldSet.get_Value(propertyName);
                if (value != null)
                {
                    result = (int)value;
                }
            }
            return result;
        }
        /// <summary>
        /// Updates the value when the key exists and appends it otherwise, so this method never
        /// creates a duplicate key; the value is passed by ref as the field set's interface
        /// requires.
        /// </summary>
        private static void SetProperty(ref IGAFieldSet fieldSet, string propertyName, object value)
        {
            if (FieldSetContainsProperty(fieldSet, propertyName))
            {
                fieldSet.set_Value(propertyName, ref value);
            }
            else
            {
                fieldSet.Add(propertyName, ref value);
            }
        }
        /// <summary>
        /// Linear scan with exact, case-sensitive name matching.
        /// </summary>
        private static bool FieldSetContainsProperty(IGAFieldSet fieldSet, string propertyName)
        {
            for (int i = 0; i < fieldSet.Count; i++)
            {
                IGAField field = fieldSet.Item(i);
                if (field.Name == propertyName)
                {
                    return true;
                }
            }
            return false;
        }
        private static String GetRegistryKey(Type t)
        {
            // Doubled braces in the format produce literal braces, so the key ends in the class
            // GUID in uppercase inside braces, e.g. {5C1E4D94-6C5E-4F27-8F16-D5E16D9AD580}.
            return String.Format(@"{0}\{{{1}}}", @"SOFTWARE\CalveRio Systems\EPIBUILDER\6\BarcodePlugins", t.GUID.ToString().ToUpper());
        }
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            string keypath = @"HKEY_LOCAL_MACHINE\" + GetRegistryKey(t);
            // Registry.SetValue creates any missing subkeys along the path before setting the
            // value.
            Microsoft.Win32.Registry.SetValue(keypath, "Name", NAME);
        }
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Every exception, including a missing key, is swallowed, so unregistration never
            // fails on account of this key.
            try
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(GetRegistryKey(t));
            }
            catch (Exception) { }
        }
        #endregion Private functions

        #region IEPILayoutBarcodePI Members
        #region properties
        public string BarcodeName
        {
            get { return NAME; }
        }
        #endregion properties

        #region functions
        /// <summary>
        /// Renders into the rectangle spanned by the two corners on the host's device context,
        /// reading ecLevel and margin from the property set on every call.
        /// </summary>
        public void Draw(
                Int32 hDC,
                Int32 XTopLeft,
                Int32 YTopLeft,
                Int32 XBottomRight,
                Int32 YBottomRight,
                Boolean fFill,
                Int32 lFillColor,
                Int32 lRotation,
                Int32 lJustificationLR,
                Int32 lJustificationTB,
                String bstrSampleText,
                String bstrFieldName,
                IGAFieldSet pTextData,
                ref IGAFieldSet ppfsProperties
            )
        {
            String text = "";

            ErrorCorrection ecLevel = (ErrorCorrection)GetIntProperty(ppfsProperties, ERRORCORRECTION, (int)DEFAULTERRORCORRECTION);
            int margin = GetIntProperty(ppfsProperties, MARGIN, DEFAULTMARGIN);

            // lFillColor is a Win32 COLORREF, which FromWin32 converts into a Color.
            Color fillColor = ColorTranslator.FromWin32(lFillColor);

            //get dimensions
            int width = XBottomRight - XTopLeft;
            int height = YBottomRight - YTopLeft;
            Rectangle objectRectangle = new Rectangle(XTopLeft, YTopLeft, width, height);

            // Sample text is used when there is no data set or no field name; otherwise the
            // field's value is used only if it is a string, so any other type leaves text empty
            // and the X is drawn.
            if (pTextData == null || String.IsNullOrEmpty(bstrFieldName))
            {
                text = bstrSampleText;
            }
            else
            {
                object textData = pTextData.get_Value(bstrFieldName);
                if (textData != null && textData is string)
                {
                    text = (string)textData;
                }
            }
            // Draw a big X if there's no text getting passed in
            if (String.IsNullOrEmpty(text))
            {
                DrawBigX(hDC, objectRectangle, fFill, fillColor);
            }
            else
            {
                // Draw the barcode
                // Large areas are rendered with their shorter side at 1200px, then scaled by .Net when drawing.
                int renderWidth, renderHeight;
                // Example: width 3000 and height 2000 give ratio 2000/1200 = 1.667, renderHeight
                // 1200 and renderWidth (int)(3000/1.667+0.5) = 1800, so the square render size is
                // 1200; adding 0.5 before the cast rounds positive values to the nearest integer.
                if (width > 1200 || height > 1200)
                {
                    // Preserve aspect ratio when rendering.
                    if (width <= height)
                    {
                        double ratio = width / 1200.0;
                        renderWidth = 1200;
                        renderHeight = (int)((height / ratio) + 0.5);
                    }
                    else
                    {
                        double ratio = height / 1200.0;
                        renderHeight = 1200;
                        renderWidth = (int)((width / ratio) + 0.5);
                    }
                }
                else
                {
                    renderWidth = width;
                    renderHeight = height;
                }

                // QR Codes must be square, so use the smaller of width/height
                // Calculate size to use when rendering. Choose the smaller dimensions to get a square barcode
                int qrCodeSize = Math.Min(width, height);
                // qrCodeSize is the size drawn on the page; renderQRCodeSize is the bitmap size
                // requested from ZXing and is never above 1200.
                int renderQRCodeSize = Math.Min(renderWidth, renderHeight);

                // Justification is not part of the key because it only moves the image and leaves
                // its pixels unchanged; render sizes are omitted because they are derived from
                // Width and Height.
                BarcodeCacheProps barcodeCacheProps = new BarcodeCacheProps
                {
                    Width = width,
                    Height = height,
                    Text = text,
                    Fill = fFill,
                    FillColor = fillColor,
                    Rotation = lRotation,
                    ErrorCorrection = ecLevel,
                    Margin = margin
                };
                // Only render a new bitmap when none is cached or a property affecting it changed.
                if (CachedBitmap == null || barcodeCacheProps != lastBarcodeCacheProps)
                {
                    // On a cache miss the shared writer is reconfigured completely so that no
                    // setting from an earlier render carries over.
                    BarcodeWriter.Format = ZXing.BarcodeFormat.QR_CODE;
                    BitmapRenderer.Fill = fFill;
                    BitmapRenderer.FillColor = fillColor;
                    BarcodeWriter.Renderer = BitmapRenderer;
                    // Margin is passed to ZXing as the quiet-zone setting, and the
                    // error-correction level is translated into ZXing's own type.
                    BarcodeWriter.Options = new ZXing.QrCode.QrCodeEncodingOptions
                    {
                        Width = renderQRCodeSize,
                        Height = renderQRCodeSize,
                        Margin = margin,
                        PureBarcode = false,
                        ErrorCorrection = ZXingECFromEC(ecLevel)
                    };
                    // The old bitmap is disposed before it is replaced so that its GDI+ resources
                    // are released.
                    if (CachedBitmap != null)
                    {
                        CachedBitmap.Dispose();
                    }
                    // The cache holds a new Bitmap built from the writer's output, and the output
                    // itself is disposed when the using block ends.
                    using (Bitmap writtenBitmap = BarcodeWriter.Write(text))
                    {
                        CachedBitmap = new Bitmap(writtenBitmap);
                    }
                    // The image is rotated once, when it is cached; rotation is part of the cache
                    // key, so a change of rotation causes a new render.
                    RotateImageIfNeeded(CachedBitmap, lRotation);
                    // Stored after rendering so that the next call compares against what the cache
                    // now holds.
                    lastBarcodeCacheProps = barcodeCacheProps;
                }
                // A Graphics object is created on the host DC for each draw and disposed
                // afterwards.
                using (Graphics graphics = Graphics.FromHdc(new IntPtr(hDC)))
                {
                    ScaleGraphicsForPrinter(hDC, graphics);

                    // The whole object rectangle is filled because the square code may cover only
                    // part of it; the renderer also paints light modules in the fill color.
                    if (fFill)
                    {
                        using (Brush brush = new SolidBrush(fillColor))
                        {
                            graphics.FillRectangle(brush, XTopLeft, YTopLeft, width, height);
                        }
                    }
                    // The origin is relative to the rectangle's top-left corner, so it is added to
                    // XTopLeft and YTopLeft below.
                    Point drawingOrigin = CalculateDrawingOrigin(width, height, lRotation, lJustificationLR, lJustificationTB);                  
                    // Add one device pixel (in page units) to compensate for slight rounding error in PageScale.
                    int pixelSize = (int)((1440 / graphics.DpiX) + 0.5);
                    // At DpiX 96 the pixel size is (int)(1440/96 + 0.5) = 15, so the drawn square
                    // grows by 15 units.
                    qrCodeSize += pixelSize;
                    // DrawImage scales the cached bitmap, at most 1200 pixels square, to the
                    // on-page size.
                    graphics.DrawImage(CachedBitmap, XTopLeft + drawingOrigin.X, YTopLeft + drawingOrigin.Y, qrCodeSize, qrCodeSize);
                }
            }
        }
        /// <summary>
        /// Shows a modal dialog owned by the host window, filled with the current settings; only OK
        /// writes both values back, and Cancel leaves the field set unchanged.
        /// </summary>
        public void PropertiesUI(
                Int32 hwndParent,
                Int32 lWidthTWIPS,
                Int32 lHeightTWIPS,
                Int32 lRotation,
                ref IGAFieldSet ppfsProperties
            )
        {
            ErrorCorrection errorCorrection = (ErrorCorrection)GetIntProperty(ppfsProperties, ERRORCORRECTION, (int)DEFAULTERRORCORRECTION);
            int margin = GetIntProperty(ppfsProperties, MARGIN, DEFAULTMARGIN);
            // PropertyForm uses both values as combo-box indexes, so error correction must be 0 to
            // 3 and margin 0 to 10, or setting SelectedIndex throws.
            PropertyForm propertyForm = new PropertyForm(errorCorrection, margin);
            DialogResult result = propertyForm.ShowDialog(new WindowWrapper(hwndParent));
            if (result == DialogResult.OK)
            {
                // Stored as int so that GetIntProperty's unboxing to int succeeds on the next
                // read.
                SetProperty(ref ppfsProperties, ERRORCORRECTION, (int)propertyForm.ErrorCorrection);
                SetProperty(ref ppfsProperties, MARGIN, propertyForm.QRCodeMargin);
            }
        }

        public String ResizeToolTipText
        {
            get
            {
                return "";
            }
        }
        #endregion functions
        #endregion
    }
}
