/*
 * Encrypts and decrypts password strings with the Windows Data Protection API in current-user
 * scope, so only the same Windows user account can decrypt them. Text is converted to UTF-16
 * bytes, and the ciphertext is carried as Base64.
 */
using System;
using System.Text;

using System.Security.Cryptography;

namespace InterSystems.Security
{
    class PwdMgr
    {
        internal static Boolean Encrypt(String p_sPlainText, out String p_sCryptText)
        {
            Boolean bRval = false;
            p_sCryptText = "";
            // Null or empty input returns false with an empty output, so callers have to handle
            // empty passwords themselves.
            if ((p_sPlainText != null) &&
                (p_sPlainText.Length > 0))
            {
                Byte[] baPlainText = Encoding.Unicode.GetBytes(p_sPlainText);
                try
                {
                    Byte[] baCryptText = ProtectedData.Protect(baPlainText, null, DataProtectionScope.CurrentUser);
                    p_sCryptText = Convert.ToBase64String(baCryptText);
                    bRval = true;
                }
                catch (CryptographicException)
                {
                    bRval = false;
                }
            }
            return bRval;
        }

        internal static Boolean Decrypt(String p_sCryptText, out String p_sPlainText)
        {
            Boolean bRval = false;
            p_sPlainText = "";
            if ((p_sCryptText != null) &&
                (p_sCryptText.Length > 0))
            {
                // Base64 decoding happens before the try, so only a CryptographicException from
                // Unprotect becomes a false result.
                Byte[] baCryptText = Convert.FromBase64String(p_sCryptText);
                try
                {
                    Byte[] baPlainText = ProtectedData.Unprotect(baCryptText, null, DataProtectionScope.CurrentUser);
                    p_sPlainText = Encoding.Unicode.GetString(baPlainText);
                    bRval = true;
                }
                catch (CryptographicException)
                {
                    bRval = false;
                }
            }
            return bRval;
        }
    }
}
