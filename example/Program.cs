/*
 * Encrypts the first command-line argument, held in a SecureString, with an RSA key from a named
 * machine-level container, prints the Base64 ciphertext, then prints what ICryptoInterface
 * decrypts from that string.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using SecurityLib;
namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            SecureString secureString = new SecureString();
            foreach (char c in args[0])
            {
                secureString.AppendChar(c);
            }
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = "StratusMachineKey";
            // The machine-wide store rather than the current user's holds the named key.
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            string secret;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                secret = Convert.ToBase64String(Crypto.Encrypt(rsa, secureString));
            }
            Console.WriteLine(secret);
            ICryptoInterface crypto = new Crypto();
            Console.WriteLine(crypto.DecryptString(secret));
        }
    }
}
