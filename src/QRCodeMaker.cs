/*
 * Renders text as a QR code with QRCoder, returns the image as JPEG bytes, and reports the image
 * width through size.
 */
using QRCoder;
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.IO;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18232F63282A")]
    [ComVisible(true)]
    public class QRCodeMaker
    {


        public byte[] GetQRCode(string data, short pixelPerModule,ref int size)
        {
            using(var outStream = new MemoryStream())
            {
                using (var qrGenerator = new QRCodeGenerator())
                using (var qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q))
                using (var qrCode = new QRCode(qrCodeData))
                using (var returnBitmap = qrCode.GetGraphic(pixelPerModule))
                {
                    returnBitmap.Save(outStream,ImageFormat.Jpeg);
                    // The image is square, so its width is also its height.
                    size = returnBitmap.Width;

                    return outStream.ToArray();
                }
             

            }
        }


    }
}
