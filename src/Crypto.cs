/*
 * Encrypts and decrypts byte data and strings with RSA using PKCS#1 v1.5 padding, and splits input
 * larger than one RSA block into fixed-size chunks. The SecureString overload of Encrypt passes a
 * pinned byte copy to the byte overload, which either encrypts directly or hands off to
 * ChunkedEncrypt. Decrypt mirrors this with ChunkedDecrypt, writing into a buffer the caller
 * allocates. DecryptString and DecryptData open an RSA key held in a named machine-level key
 * container, Base64-decode the input, and read the decrypted bytes back as a UTF-16 string.
 * Plaintext buffers are pinned and cleared after use.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
namespace SecurityLib
{
    [Guid("92F52918-7BC1-4DC6-8BB2-36B626FCD4CE")]
    public class Crypto : ICryptoInterface
    {
        /// <summary>
        /// Upper bound in bytes on plaintext for the byte-array encrypt path and on the result
        /// buffer when decrypting; the SecureString overload applies it to the character count.
        /// </summary>
        private const int MaxDataLength = 8192;
        #region[Encryption methods]
        /// <summary>
        /// Copies the secure string's UTF-16 characters into a pinned managed array, encrypts that
        /// array with the byte overload, and wipes both the managed and unmanaged copies in the
        /// finally block whether encryption succeeds or throws. Null input gives null, and an empty
        /// string gives an empty array.
        /// </summary>
        public static unsafe byte[] Encrypt(RSACryptoServiceProvider rsa, SecureString secureString)
        {
            if (secureString == null)
            {
                return null;
            }
            if (secureString.Length == 0)
            {
                return new byte[0];
            }
            if (secureString.Length > MaxDataLength)
            {
                throw new ArgumentException(string.Format("Cannot encrypt data longer than {0} bytes.", MaxDataLength));
            }
            RuntimeHelpers.PrepareConstrainedRegions();
            IntPtr hglobal = IntPtr.Zero;
            // Two bytes per UTF-16 character, so a 10-character string needs 20 bytes.
            byte[] managedBytes = new byte[secureString.Length * 2];
            // Pinning keeps the garbage collector from relocating the array, so the raw pointer
            // taken below stays valid until the array is cleared.
            GCHandle managedBytesHandle = GCHandle.Alloc(managedBytes, GCHandleType.Pinned);
            try
            {
                // Decrypts the secure string into unmanaged memory as UTF-16; this block must be
                // released with ZeroFreeGlobalAllocUnicode, which zeroes it before freeing.
                hglobal = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                byte* ptrUnmanagedBytes = (byte*)hglobal.ToPointer();
                byte* ptrManagedBytes = (byte*)managedBytesHandle.AddrOfPinnedObject().ToPointer();
                // Copies exactly managedBytes.Length bytes, which leaves out the terminating null
                // character of the unmanaged copy.
                Buffer.MemoryCopy(ptrUnmanagedBytes, ptrManagedBytes, managedBytes.Length, managedBytes.Length);
                return Encrypt(rsa, managedBytes);
            }
            finally
            {
                // Runs even when encryption throws, so the managed plaintext copy is wiped on
                // every exit path.
                Array.Clear(managedBytes, 0, managedBytes.Length);
                if (hglobal != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(hglobal);

                }
                managedBytesHandle.Free();
            }
        }
  
        //https://docs.microsoft.com/en-us/dotnet/standard/security/encrypting-data
        public static byte[] Encrypt(RSACryptoServiceProvider rsa, byte[] data)
        {
            // Null input returns null and empty input returns an empty array without touching the
            // key. Data larger than one RSA block goes through ChunkedEncrypt; anything else is
            // encrypted as a single PKCS#1 block whose length equals the key size in bytes.
            if (data == null)
            {
                return null;
            }
            if (data.Length == 0)
            {
                return new byte[0];
            }
            
            if (data.Length > MaxDataLength)
            {
                throw new ArgumentException($"Cannot encrypt data longer than {MaxDataLength} bytes.");
            }
            // With a 2048-bit key, GetMaxEncryptSize is 245, so 246 bytes or more are chunked.
            if (data.Length > GetMaxEncryptSize(rsa))
            {
                // we need to chunk it                   
                return ChunkedEncrypt(rsa, data);
            }
            return rsa.Encrypt(data, RSAEncryptionPadding.Pkcs1);
        }
        /// <summary>
        /// Splits data into plaintext pieces of at most GetMaxEncryptSize bytes, encrypts each one
        /// separately and concatenates the ciphertexts. Each ciphertext is exactly GetChunkSize
        /// bytes, so the output length is a multiple of the key size in bytes. Example with a
        /// 2048-bit key and 600 bytes: maxEncryptSize 245, chunkSize 256, chunkCount 2,
        /// lastChunkSize 110, giving three blocks and 768 output bytes.
        /// </summary>
        private static byte[] ChunkedEncrypt(RSACryptoServiceProvider rsa, byte[] data)
        {
            //we must chunk data into byte arrays no larger than MaxEncryptSize
            int maxEncryptSize = GetMaxEncryptSize(rsa);
            int chunkSize = GetChunkSize(rsa);
            //determine the number of chunks (leave the last chunk out)
            int chunkCount = data.Length / maxEncryptSize;
            //determine the size of the last chunk
            int lastChunkSize = data.Length % maxEncryptSize;
            // Output space for the full chunks; one more block is added when a remainder exists.
            int finalChunkSize = chunkSize * chunkCount;
            if (lastChunkSize > 0)
            {
                finalChunkSize = chunkSize * (chunkCount + 1);
            }
            //define the final array to hold the bits from each chunks
            byte[] encryptedChunks = new byte[finalChunkSize];
            // Reused for every full chunk, so one buffer holds plaintext during the loop.
            // lastChunk is sized exactly to the remainder because rsa.Encrypt encrypts the whole
            // array it is given.
            byte[] chunk = new byte[maxEncryptSize];
            byte[] lastChunk = new byte[lastChunkSize];
            GCHandle chunkHandle = default(GCHandle);
            GCHandle lastChunkHandle = default(GCHandle);
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                //loop through the data and encrypt chunks
                chunkHandle = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                int iterationSrc = 0;
                int iterationDst = 0;
                // The i-th pass reads from (i-1)*maxEncryptSize and writes at (i-1)*chunkSize.
                // After the loop, both offsets point at where the remainder starts and where its
                // ciphertext goes.
                for (int i = 1; i <= chunkCount; ++i)
                {
                    //copy the chunk of the array to be encrypted                
                    Buffer.BlockCopy(data, iterationSrc, chunk, 0, maxEncryptSize);
                    //encrypt it and append it to the output byte array
                    Buffer.BlockCopy(rsa.Encrypt(chunk, RSAEncryptionPadding.Pkcs1), 0, encryptedChunks, iterationDst, chunkSize);
                    iterationSrc = i * maxEncryptSize;
                    iterationDst = i * chunkSize;
                }
                // Wipes the last full plaintext chunk before the remainder is handled.
                Array.Clear(chunk, 0, maxEncryptSize);
                //encrypt the last chunk if it exists
                if (lastChunkSize > 0)
                {
                    lastChunkHandle = GCHandle.Alloc(lastChunk, GCHandleType.Pinned);
                    Buffer.BlockCopy(data, iterationSrc, lastChunk, 0, lastChunkSize);
                    // The remainder's ciphertext is still a full chunkSize block, because RSA
                    // output length depends only on the key size.
                    Buffer.BlockCopy(rsa.Encrypt(lastChunk, RSAEncryptionPadding.Pkcs1), 0, encryptedChunks, iterationDst, chunkSize);
                }
            }
            finally
            {
                // Clears both plaintext buffers and unpins them on every exit path, including when
                // rsa.Encrypt throws.
                Array.Clear(chunk, 0, maxEncryptSize);
                Array.Clear(lastChunk, 0, lastChunkSize);
                if (chunkHandle.IsAllocated)
                {
                    chunkHandle.Free();
                }
                if (lastChunkHandle.IsAllocated)
                {
                    lastChunkHandle.Free();
                }
            }
            return encryptedChunks;
        }
        #endregion

    #region[Decryption methods]

        /// <summary>
        /// Decrypts into a caller-supplied buffer and reports how many bytes of it hold plaintext,
        /// clearing the arrays returned by rsa.Decrypt as it copies. Checks run in order: a null
        /// result throws; null or empty ciphertext returns with bytesDecrypted 0; then result must
        /// be no longer than MaxDataLength and at least as long as the ciphertext.
        /// </summary>
        public static unsafe void Decrypt(RSACryptoServiceProvider rsa, byte[] encrypted, ref byte[] result, out int bytesDecrypted)
        {
            bytesDecrypted = 0;
            if (result == null)
            {
                throw new ArgumentException("result buffer cannot be null; use AllocateBufferForDecryptedContents to create a buffer for the decrypted bytes.");
            }
            if (encrypted == null || encrypted.Length == 0)
            {
                return;
            }
            if (result.Length > MaxDataLength)
            {
                throw new ArgumentException($"Cannot encrypt data longer than {MaxDataLength} bytes.");
            }
            if (result.Length < encrypted.Length)
            {
                throw new ArgumentException("result buffer should be the same size or larger than encrypted data; use AllocateBufferForDecryptedContents to create a buffer for the decrypted bytes.");
            }
            int chunkSize = GetChunkSize(rsa);
            // Ciphertext longer than one block is treated as chunked; for example, 768 bytes under
            // a 2048-bit key is three 256-byte blocks.
            if (encrypted.Length > chunkSize)
            {
                //we chunk it
                ChunkedDecrypt(rsa, encrypted, ref result, out bytesDecrypted);
                return;
            }
            byte[] rawResult = rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1);
            fixed (byte* ptrRawResult = rawResult)
            {
                // Each byte is zeroed in the array returned by rsa.Decrypt right after it is
                // copied, so that array no longer holds plaintext.
                for (int i = 0; i < rawResult.Length; ++i)
                {
                    result[i] = ptrRawResult[i];
                    ptrRawResult[i] = 0;
                }
            }
            bytesDecrypted = rawResult.Length;
        }
      
        /// <summary>
        /// Sizes the buffer to the ciphertext length, which passes Decrypt's length check and is at
        /// least the plaintext length, since each PKCS#1 block decrypts to fewer bytes than its own
        /// size.
        /// </summary>
        public static byte[] AllocateBufferForDecryptedContents(byte[] encrypted)
        {
            return new byte[encrypted.Length];
        }
        /// <summary>
        /// Decrypts a Base64 string with the key from a fixed machine-level key container and reads
        /// the result as UTF-16, two bytes per character. Invalid Base64 throws from
        /// Convert.FromBase64String.
        /// </summary>
        public unsafe string DecryptString(string cipherString)
        {
            string decryptedData = "";          
            byte[] cipherBytes = Convert.FromBase64String(cipherString);
            // The decoded length must be a whole number of 128-byte blocks; otherwise the method
            // throws before any key container is opened.
            if (cipherBytes.Length % 128 != 0)
            {
                throw new CryptographicException("Invalid length for a Base-64 char array or string.");
            }
            // UseMachineKeyStore reads the named container from the machine key store instead of
            // the current user's store.
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = "StratusMachineKey";
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                GCHandle decryptedDataHandle = default(GCHandle);
                RuntimeHelpers.PrepareConstrainedRegions();
                byte[] decryptedBytes = AllocateBufferForDecryptedContents(cipherBytes);
                int bytesDecrypted = 0;
                try
                {
                    // Pinned so the decrypted bytes can be read through a char pointer below.
                    decryptedDataHandle = GCHandle.Alloc(decryptedBytes, GCHandleType.Pinned);

                    //decrypt;
                    Decrypt(rsa, cipherBytes, ref decryptedBytes, out bytesDecrypted);
                    char* ptrDecryptedChars = (char*)decryptedDataHandle.AddrOfPinnedObject().ToPointer();
                    // Reads bytesDecrypted / 2 characters from the start of the buffer; for
                    // example, 20 decrypted bytes give a 10-character string.
                    decryptedData = new string(ptrDecryptedChars, 0, bytesDecrypted / 2);
                    
                }
                finally
                {
                    // Wipes only the bytes that held plaintext; bytesDecrypted is still 0 if
                    // Decrypt threw.
                    Array.Clear(decryptedBytes, 0, bytesDecrypted);
                    if (decryptedDataHandle.IsAllocated)
                    {
                        decryptedDataHandle.Free();
                    }
                }
            }

            return decryptedData;
        }
        /// <summary>
        /// Static counterpart of DecryptString with the same steps: Base64 decode, 128-byte block
        /// check, machine-level key container, decrypt, then read as UTF-16.
        /// </summary>
        public static unsafe string DecryptData(string data)
        {
            string decryptedData = "";
            
            byte[] cipherBytes = Convert.FromBase64String(data);
            if (cipherBytes.Length % 128 != 0)
            {
                throw new CryptographicException("Invalid length for a Base-64 char array or string.");
            }

            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = "StratusMachineKey";
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                GCHandle decryptedDataHandle = default(GCHandle);
                RuntimeHelpers.PrepareConstrainedRegions();
                byte[] decryptedBytes = AllocateBufferForDecryptedContents(cipherBytes);
                int bytesDecrypted = 0;
                try
                {
                    decryptedDataHandle = GCHandle.Alloc(decryptedBytes, GCHandleType.Pinned);

                    //decrypt;
                    Decrypt(rsa, cipherBytes, ref decryptedBytes, out bytesDecrypted);
                    char* ptrDecryptedChars = (char*)decryptedDataHandle.AddrOfPinnedObject().ToPointer();
                    decryptedData = new string(ptrDecryptedChars, 0, bytesDecrypted / 2);

                }
                finally
                {
                    Array.Clear(decryptedBytes, 0, bytesDecrypted);
                    if (decryptedDataHandle.IsAllocated)
                    {
                        decryptedDataHandle.Free();
                    }
                }
            }

            return decryptedData;
        }
    /// <summary>
    /// Decrypts one chunkSize block at a time and writes the plaintexts back to back into result.
    /// bytesDecrypted is therefore the sum of the plaintext lengths, not the ciphertext length. In
    /// the 768-byte example, the blocks yield 245, 245 and 110 bytes, so bytesDecrypted is 600.
    /// </summary>
    private static unsafe void ChunkedDecrypt(RSACryptoServiceProvider rsa, byte[] encrypted, ref byte[] result, out int bytesDecrypted)
        {
            bytesDecrypted = 0;
            //we must chunk data into byte arrays no larger than KeySize / 8
            int chunkSize = GetChunkSize(rsa);
            byte[] chunk = new byte[chunkSize];
            // Integer division counts whole blocks only; 768 bytes with 256-byte blocks gives 3.
            int chunkCount = encrypted.Length / chunkSize;
            int iteratorSrc = 0;
            int iteratorDst = 0;
            for (int i = 1; i <= chunkCount; ++i)
            {
                //copy the chunk of the array to be decrypted                
                Buffer.BlockCopy(encrypted, iteratorSrc, chunk, 0, chunkSize);

                iteratorSrc = i * chunkSize;

                //decrypt it and append it to the output byte array
                byte[] decrypted = rsa.Decrypt(chunk, RSAEncryptionPadding.Pkcs1);
                fixed (byte* ptrRawResult = decrypted)
                {
                    for (int n = 0; n < decrypted.Length; ++n)
                    {
                        // Clears each byte of the array returned by rsa.Decrypt as it is copied,
                        // as Decrypt does.
                        result[iteratorDst + n] = ptrRawResult[n];
                        ptrRawResult[n] = 0;
                    }
                }
                // Advances by the actual plaintext length, since the last block can decrypt to
                // fewer bytes than the others.
                iteratorDst += decrypted.Length;
            }
            bytesDecrypted = iteratorDst;
        }
    #endregion
        /// <summary>
        /// Size in bytes of one RSA ciphertext block, and so of each encrypted chunk; a 2048-bit
        /// key gives 256.
        /// </summary>
        private static int GetChunkSize(RSACryptoServiceProvider rsa)
        {
            return rsa.KeySize / 8;
        }
        /// <summary>
        /// Largest plaintext one PKCS#1 v1.5 block can carry, which is the block size minus 11
        /// bytes of padding; a 2048-bit key gives 245.
        /// </summary>
        private static int GetMaxEncryptSize(RSACryptoServiceProvider rsa)
        {
            return (rsa.KeySize / 8) - 11;
        }
    }
}
