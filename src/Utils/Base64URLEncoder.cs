using System;
using System.Text;

namespace TelveTec.Utils
{
    /// <summary>
    /// Unpadded base64url, as WebAuthn writes credential ids, challenges and client data.
    /// </summary>
    public static class Base64URLEncoder
    {
        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Encode(string text)
        {
            return Encode(Encoding.UTF8.GetBytes(text));
        }

        public static byte[] DecodeBytes(string encoded)
        {
            string base64 = encoded.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
