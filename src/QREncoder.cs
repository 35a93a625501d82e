/*
 * Renders text as a QR code and saves it as a PNG file, returning 0 on success and -1 on failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using ZXing;
using ZXing.QrCode;

namespace SynergyBTLibrary
{
    /**
     * Writes a QR code image for the given text.
     */
    public class QREncoder
    {
        private const String TAG = "QREncoder";

        public int Generate(String info, String outFileName, int width, int height)
        {
            System.Drawing.Imaging.ImageFormat imageFormat = System.Drawing.Imaging.ImageFormat.Png;
            BarcodeFormat barcodeFormat = BarcodeFormat.QR_CODE;

            try
            {
                QrCodeEncodingOptions options = new QrCodeEncodingOptions();
                // UTF-8 lets non-ASCII text be encoded. Margin 0 leaves no quiet-zone border
                // around the code, and width and height give the requested pixel size.
                options.CharacterSet = "UTF-8";
                options.Margin = 0;
                options.Height = height;
                options.Width = width;

                BarcodeWriter barcodeWriter = new BarcodeWriter
                {
                    Format = barcodeFormat
                };
                barcodeWriter.Options = options;

                if (barcodeWriter == null)
                {
                    return -1;
                }
                // A null bitmap or any exception from encoding or saving yields -1; exceptions are
                // traced, not rethrown.
                Bitmap bitmap = barcodeWriter.Write(info);
                if (bitmap == null)
                {
                    return -1;
                }

                // The bitmap is disposed after saving.
                using (bitmap)
                {
                    bitmap.Save(outFileName, imageFormat);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("QREncoder QREncode Exception " + e.Message);
                Trace.Write(e);
                return -1;
            }
            return 0;
        }
    }
}
