/*
 * Splits text into fixed-size pieces and encrypts a string with the embedded RSA public key,
 * returning Base64.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace pwEpicInterface
{
    public static class Encryption
    {
        // 1024-bit public key; PKCS#1 v1.5 padding leaves room for 117 bytes a block. The private key is not shipped.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>2yRfLit9S09XHNWsfT/SSUMY/rdbsXEpf+KtfM50mYCYxZSTmFfS08n+qAumcLHCRaNjg/bkZqDJhTBhgkpSUnTR0hgq4i/5s4uUavFt3z7Spp0UevxRbmkyhVxNaOrGGgp21trFx4ZMh4MebAstF9Ie9N9E0knoAGRICZTfVh0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Yields consecutive pieces of at most length chars. For example, "abcdefg" with 3 gives
        /// "abc", "def" and "g", and empty text gives nothing.
        /// </summary>
        public static IEnumerable<string> SplitByLength(string text, int length)
        {
            for (int i = 0; i < text.Length; i += length)
            {
                yield return text.Substring(i, Math.Min(length, text.Length - i));
            }
        }

        public static string RsaEncrypt(string text, int n)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKeyXml);
                // false selects PKCS#1 v1.5 padding rather than OAEP; chars outside ASCII are
                // encoded as '?' before encryption.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes(text), false));
            }
        }
    }
}
