/*
 * Encrypts and decrypts strings with Windows DPAPI in current-user scope, storing the ciphertext
 * as Base64 of the UTF-16 bytes. A null or empty input, or a CryptographicException, yields false
 * and an empty output.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security;

namespace InterSystems.Security
{
	class PwdMgr
	{
		static internal bool Encrypt(string p_sPlainText, out string p_sCryptText)
		{
			bool bEncrypted = false;
			p_sCryptText = "";

			if ((p_sPlainText != null) && (p_sPlainText.Length > 0))
			{
				byte[] plainPassword = Encoding.Unicode.GetBytes(p_sPlainText);

				try
				{
					// Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
					//  only by the same current user.
					byte[] encPassword = ProtectedData.Protect(plainPassword, null, DataProtectionScope.CurrentUser);

					p_sCryptText = Convert.ToBase64String(encPassword);
					bEncrypted = true;
				}
				catch (CryptographicException)
				{
				}
			}
			return bEncrypted;
		}

		static internal bool Decrypt(string p_sCryptText, out string p_sPlainText)
		{
			bool bDecrypted = false;
			p_sPlainText = "";

			if ((p_sCryptText != null) && (p_sCryptText.Length > 0))
			{
				// This Base64 decode sits outside the try, so malformed text throws instead of
				// returning false.
				byte[] encPassword = Convert.FromBase64String(p_sCryptText);

				try
				{
					byte[] decPassword = ProtectedData.Unprotect(encPassword, null, DataProtectionScope.CurrentUser);
					// Decoded as UTF-16 to match the encoding used in Encrypt.
					p_sPlainText = Encoding.Unicode.GetString(decPassword);
					bDecrypted = true;
				}
				catch (CryptographicException)
				{
				}
			}
			return bDecrypted;
		}
	}
}
