/*
 * Encrypts a string with Windows DPAPI, tied to the current user account, and stores the result as
 * base64; Unprotect reverses both steps.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VELVETO
{
    // DPAPI for the API token (CurrentUser scope), stored as base64.
    public static class Secure
    {
        public static string Protect(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // Nothing is caught here, so a null text or a DPAPI error reaches the caller.
            byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }

        public static string Unprotect(string b64)
        {
            try
            {
                // Bad base64 or data this user cannot decrypt yields null instead of an exception.
                byte[] enc = Convert.FromBase64String(b64);
                byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch { return null; }
        }
    }
}
