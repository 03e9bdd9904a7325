using System;
using System.Linq;
using System.Security.Cryptography;
using CDDataService.Crypto;
using Xunit;

namespace CDDataService.Tests
{
    public class CryptoTests
    {
        [Theory]
        [InlineData(1)]
        [InlineData(86)] // two full chunks of a 1024-bit key, then an empty one
        public void EncryptsAndDecryptsUtf8Text(int repeat)
        {
            RSACrypt crypt = new RSACrypt(new RSACryptoServiceProvider(1024));
            string text = string.Concat(Enumerable.Repeat("ü", repeat));
            Assert.Equal(text, crypt.Decrypt(crypt.Encrypt(text)));
        }

        [Fact]
        public void ExportsAndImportsAPublicKeyAsDer()
        {
            RSAParameters key = new RSACryptoServiceProvider(2048).ExportParameters(false);
            string encoded = new ASN1EncodedPublicKey(key).ASN1EncodedData;

            byte[] der = Convert.FromBase64String(encoded);
            // SEQUENCE of 266 bytes; INTEGER of 257 bytes, a zero sign byte in front of the modulus.
            Assert.Equal(new byte[] { 0x30, 0x82, 0x01, 0x0A, 0x02, 0x82, 0x01, 0x01, 0x00 }, der.Take(9));
            Assert.Equal(new byte[] { 0x02, 0x03, 0x01, 0x00, 0x01 }, der.Skip(der.Length - 5));

            ASN1EncodedPublicKey imported = new ASN1EncodedPublicKey(encoded);
            Assert.Equal(key.Modulus, ((RSAParameters)imported).Modulus);
            Assert.Equal(key.Exponent, ((RSAParameters)imported).Exponent);
            Assert.Equal(encoded, imported.ASN1EncodedData);
        }

        [Fact]
        public void RejectsKeysThatAreNotASequenceOfTwoIntegers()
        {
            // Not a SEQUENCE; a SEQUENCE length that misses the data; an empty modulus; a
            // three-byte length.
            foreach (string bad in new[] { "AgEB", "MAUCAQE=", "MAQCAAIA", "MIMAAAA=" })
            {
                Assert.Throws<Exception>(() => new ASN1EncodedPublicKey(bad));
            }
        }
    }
}
