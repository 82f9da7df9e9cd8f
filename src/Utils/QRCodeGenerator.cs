using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using ZXing;
using ZXing.Common;

namespace TelveTec.Utils
{
    /// <summary>
    /// One-time passcodes for offline QR sign-in, and the QR codes that carry them to the phone.
    /// </summary>
    public static class QRCodeGenerator
    {
        private const int OTPLength = 6;

        /// <summary>
        /// A random passcode of OTPLength digits, the only keys the page lets the user type.
        /// </summary>
        public static string GenerateOTP()
        {
            StringBuilder otp = new StringBuilder();
            byte[] randomByte = new byte[1];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                while (otp.Length < OTPLength)
                {
                    rng.GetBytes(randomByte);
                    // Bytes from 250 up are dropped so that every digit is equally likely.
                    if (randomByte[0] < 250)
                    {
                        otp.Append((char)('0' + randomByte[0] % 10));
                    }
                }
            }
            return otp.ToString();
        }

        /// <summary>
        /// A QR code of "tokenId:ciphertext", where the ciphertext is the passcode encrypted with
        /// RSA-OAEP to the token's public key (X.509 SubjectPublicKeyInfo), in base64. Only the
        /// phone holding that token's private key can show the passcode.
        /// </summary>
        public static Bitmap GenerateQRMessage(string tokenId, string otp, byte[] publicKey, EncodingOptions options)
        {
            AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(publicKey);
            OaepEncoding oaep = new OaepEncoding(new RsaEngine());
            oaep.Init(true, new ParametersWithRandom(key, new SecureRandom()));
            byte[] otpBytes = Encoding.UTF8.GetBytes(otp);
            string ciphertext = Convert.ToBase64String(oaep.ProcessBlock(otpBytes, 0, otpBytes.Length));

            BarcodeWriter writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = options
            };
            return writer.Write(tokenId + ":" + ciphertext);
        }
    }
}
