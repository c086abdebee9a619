/*
 * String decryption contract that Crypto implements, tagged with a COM GUID.
 */
using System.Runtime.InteropServices;
namespace SecurityLib
{
    [Guid("3AF0A714-C34C-48A0-8C67-E0BB6D69F793")]
    public interface ICryptoInterface
    {
         string DecryptString(string cipherString);
    }
}
