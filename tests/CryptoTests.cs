/*
 * Tests Crypto's RSA helpers, mostly with one shared 1024-bit key whose PKCS#1 v1.5 blocks are 128
 * bytes and carry at most 117 data bytes. They check chunk sizes, SecureString handling, round
 * trips and null, empty or oversized input. One test encrypts with the named machine container and
 * decrypts through both DecryptString and DecryptData.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace SecurityLib.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Shared across tests; its 1024-bit size fixes the block arithmetic the expected lengths
        /// rely on.
        /// </summary>
        private static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(1024);

        private static SecureString ToSecureString(string text)
        {
            SecureString secureString = new SecureString();
            foreach (char c in text)
            {
                secureString.AppendChar(c);
            }
            return secureString;
        }

        private static byte[] DecryptBytes(byte[] encrypted)
        {
            byte[] result = Crypto.AllocateBufferForDecryptedContents(encrypted);
            int bytesDecrypted;
            Crypto.Decrypt(Rsa, encrypted, ref result, out bytesDecrypted);
            // The buffer is sized from the ciphertext and padding makes the plaintext shorter, so
            // only the first bytesDecrypted bytes are data.
            return result.Take(bytesDecrypted).ToArray();
        }

        [Theory]
        [InlineData(117, 128)]
        [InlineData(300, 384)]
        public void EncryptBytesUsesOneBlockWhenDataFitsAndChunksOtherwise(int length, int encryptedLength)
        {
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            byte[] encrypted = Crypto.Encrypt(Rsa, data);
            // 117 bytes fit one 128-byte block; 300 bytes need three chunks (117 + 117 + 66),
            // giving 3 × 128 = 384.
            Assert.Equal(encryptedLength, encrypted.Length);
            // Decrypting only the first 128-byte block must yield the first 117 input bytes, which
            // shows where the chunk boundary falls.
            Assert.Equal(data.Take(117), Rsa.Decrypt(encrypted.Take(128).ToArray(), RSAEncryptionPadding.Pkcs1));
        }

        [Fact]
        public void EncryptSecureStringEncryptsItsUtf16Bytes()
        {
            byte[] encrypted = Crypto.Encrypt(Rsa, ToSecureString("secret"));
            Assert.Equal(Encoding.Unicode.GetBytes("secret"), Rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1));
            // A null SecureString yields null, while an empty one yields an empty array rather
            // than a ciphertext.
            Assert.Null(Crypto.Encrypt(Rsa, (SecureString)null));
            Assert.Empty(Crypto.Encrypt(Rsa, new SecureString()));
        }

        [Theory]
        [InlineData(50)]
        [InlineData(234)]
        [InlineData(300)]
        public void DecryptGivesBackTheEncryptedBytes(int length)
        {
            // The lengths cover one chunk (50), exactly two full 117-byte chunks (234) and a
            // partial third (300).
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(data, DecryptBytes(Crypto.Encrypt(Rsa, data)));
        }

        [Fact]
        public void MachineKeySecretDecryptsThroughBothEntries()
        {
            string text = "A text long enough to need more than one RSA block: 0123456789";
            CspParameters cspParams = new CspParameters { KeyContainerName = "StratusMachineKey", Flags = CspProviderFlags.UseMachineKeyStore };
            string secret;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                secret = Convert.ToBase64String(Crypto.Encrypt(rsa, ToSecureString(text)));
            }
            ICryptoInterface crypto = new Crypto();
            // The 62-character text is 124 UTF-16 bytes; the expected 256-byte ciphertext depends
            // on the machine container's key size.
            Assert.Equal(256, Convert.FromBase64String(secret).Length);
            Assert.Equal(text, crypto.DecryptString(secret));
            Assert.Equal(text, Crypto.DecryptData(secret));
        }

        [Fact]
        public void SecretOfWrongLengthIsRefused()
        {
            // Both decrypt entries must throw for this 100-byte secret rather than return text.
            string secret = Convert.ToBase64String(new byte[100]);
            Assert.Throws<CryptographicException>(() => new Crypto().DecryptString(secret));
            Assert.Throws<CryptographicException>(() => Crypto.DecryptData(secret));
        }

        [Fact]
        public void EncryptHandlesNullEmptyAndTooLongData()
        {
            Assert.Null(Crypto.Encrypt(Rsa, (byte[])null));
            Assert.Empty(Crypto.Encrypt(Rsa, new byte[0]));
            // 8193 bytes is refused, so input to Encrypt has an upper size limit.
            Assert.Throws<ArgumentException>(() => Crypto.Encrypt(Rsa, new byte[8193]));
        }

        [Fact]
        public void DecryptRefusesMissingOrShortBufferAndSkipsEmptyData()
        {
            byte[] encrypted = Crypto.Encrypt(Rsa, new byte[10]);
            byte[] nullResult = null;
            byte[] shortResult = new byte[encrypted.Length - 1];
            int bytesDecrypted;
            // Decrypt needs a caller-allocated buffer: null is refused, and so is one a byte
            // shorter than the ciphertext.
            Assert.Throws<ArgumentException>(() => Crypto.Decrypt(Rsa, encrypted, ref nullResult, out bytesDecrypted));
            Assert.Throws<ArgumentException>(() => Crypto.Decrypt(Rsa, encrypted, ref shortResult, out bytesDecrypted));
            byte[] result = new byte[1];
            // Null or empty ciphertext reports zero bytes decrypted instead of throwing.
            Crypto.Decrypt(Rsa, null, ref result, out bytesDecrypted);
            Assert.Equal(0, bytesDecrypted);
            Crypto.Decrypt(Rsa, new byte[0], ref result, out bytesDecrypted);
            Assert.Equal(0, bytesDecrypted);
        }
    }
}
