using System;
using System.Drawing;
using ZXing.Common;

namespace TelveTec.Utils
{
    public static class QRCodeGenerator
    {
        public static string GenerateOTP()
        {
            throw new NotImplementedException();
        }

        public static Bitmap GenerateQRMessage(string tokenId, string otp, byte[] publicKey, EncodingOptions options)
        {
            throw new NotImplementedException();
        }
    }
}
