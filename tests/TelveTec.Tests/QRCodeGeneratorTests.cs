/*
 * Checks that the generated QR code carries the token id and the one-time passcode separated by a
 * colon. The passcode is Base64 RSA-OAEP ciphertext made with the phone's public key, so only the
 * phone's private key can recover it. The test decodes the bitmap with ZXing and decrypts with
 * BouncyCastle.
 */
using System;
using System.Drawing;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TelveTec.Utils;
using Xunit;
using ZXing;
using ZXing.Common;

namespace TelveTec.Tests
{
    public class QRCodeGeneratorTests
    {
        [Fact]
        public void QRCodeCarriesTheTokenIdAndThePasscodeOnlyThePhoneCanRead()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair phone = generator.GenerateKeyPair();
            // The public key is given to the generator as a DER-encoded SubjectPublicKeyInfo.
            byte[] publicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(phone.Public).GetDerEncoded();
            string otp = QRCodeGenerator.GenerateOTP();

            Bitmap bitmap = QRCodeGenerator.GenerateQRMessage("token-1", otp, publicKey, new EncodingOptions { Height = 200, Width = 200, Margin = 0 });

            // The passcode must be exactly six digits.
            Assert.Matches("^[0-9]{6}$", otp);
            // Base64 has no colon, so splitting on ':' gives the token id and the ciphertext.
            string[] text = new BarcodeReader().Decode(bitmap).Text.Split(':');
            Assert.Equal("token-1", text[0]);
            // Default OAEP parameters are used here, so decryption works only if the generator
            // encrypted with the same ones.
            var oaep = new OaepEncoding(new RsaEngine());
            oaep.Init(false, phone.Private);
            byte[] ciphertext = Convert.FromBase64String(text[1]);
            Assert.Equal(otp, Encoding.UTF8.GetString(oaep.ProcessBlock(ciphertext, 0, ciphertext.Length)));
        }
    }
}
