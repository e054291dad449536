/*
 * Wraps DPAPI ProtectedData with no extra entropy, so the scope alone decides who can unprotect
 * the bytes.
 */
using System.Security.Cryptography;

namespace MelsaVex.Helper.Utility
{
    public class AmtProvUtility
    {
        public static byte[] ProtectData(byte[] rawData, DataProtectionScope eScope)
        {
            return ProtectedData.Protect(rawData, null, eScope);
        }

        public static byte[] UnprotectData(byte[] rawData, DataProtectionScope eScope)
        {
            return ProtectedData.Unprotect(rawData, null, eScope);
        }
    }
}
