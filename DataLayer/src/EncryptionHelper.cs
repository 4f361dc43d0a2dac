using System;
using System.Security.Cryptography;
using System.Text;

namespace DataLayer
{
	/// <summary>
	/// Helper class for password encryption
	/// </summary>
	public class EncryptionHelper
	{
		/// <summary>
		/// Encrypts a string using Windows DPAPI
		/// </summary>
		/// <remarks>Must be run as LocalSystem in order for the encrypted results to be usable by all components</remarks>
		public static string EncryptData(string data)
		{
			// Null or empty input gives an empty string, as does any failure, since every
			// exception is swallowed.
			string encryptedResult = string.Empty;
			
			if(!string.IsNullOrEmpty(data))
			{
				try
				{
					Byte[] originalBytes = Encoding.UTF8.GetBytes(data);
					Byte[] rgbSalt = null;
					// CurrentUser scope means only the same Windows account can decrypt the
					// result.
					Byte[] encodedBytes = ProtectedData.Protect(originalBytes, rgbSalt, DataProtectionScope.CurrentUser);
					
					//Convert encoded bytes back to a 'readable' string
					encryptedResult = Convert.ToBase64String(encodedBytes);
				}
				catch(CryptographicException )
				{
					//Thrown when the data cannot be protected in the current Data Protection scope
				}
				catch(Exception )
				{
					//Thrown on any other error
				}
			}
			
			return encryptedResult;
		}
		
		/// <summary>
		/// Decrypts the encrypted string using DPAPI
		/// </summary>
		/// <remarks>Must be run under LocalSystem account</remarks>
		public static string DecryptData(string data)
		{
			string decryptedResult = string.Empty;
			
			if(!string.IsNullOrEmpty(data))
			{
				try
				{
					// Invalid base64 or data protected by another account falls through to an
					// empty result.
					Byte[] encryptedBytes = Convert.FromBase64String(data);
					Byte[] salt = null;
					Byte[] originalBytes = ProtectedData.Unprotect(encryptedBytes, salt, DataProtectionScope.CurrentUser);
					
					decryptedResult = Encoding.UTF8.GetString(originalBytes);
				}
				catch(Exception )
				{
				}
			}
			
			return decryptedResult;
		}
	}
}
