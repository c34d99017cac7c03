/*
 * Wraps Windows DPAPI in current-user scope with no extra entropy, so data protected here can be
 * unprotected only under the same Windows account.
 */
using System.Security.Cryptography;

namespace Passwords
{
    public static class DpapiHelper
    {
        public static byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
