/*
 * Each text goes through both encoders into a PNG that ZXing's BarcodeReader must decode back to
 * the same text. Both encoders must return 0 on success and -1 for empty text.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;
using ZXing;

namespace SynergyBTLibrary.Tests
{
    public class QRTests
    {
        private static void AssertEncodes(Func<String, String, int> encode)
        {
            String file = Path.GetTempFileName() + ".png";
            // The second text checks a longer text that is not a Bluetooth address.
            foreach (String text in new String[] { "BT:00:11:22:33:44:55", "https://example.org/pair?id=42" })
            {
                Assert.Equal(0, encode(text, file));
                using (Bitmap bitmap = new Bitmap(file))
                {
                    Assert.Equal(text, new BarcodeReader().Decode(bitmap).Text);
                }
            }
            Assert.Equal(-1, encode("", file));
            File.Delete(file);
        }

        [Fact]
        public void GenerateWritesQRCodeThatDecodesBack()
        {
            AssertEncodes((text, file) => new QREncoder().Generate(text, file, 300, 300));
        }

        [Fact]
        public void QREncodeWritesQRCodeThatDecodesBack()
        {
            AssertEncodes((text, file) => new BluetoothDiscoverer().QREncode(text, file, 300, 300));
        }
    }
}
