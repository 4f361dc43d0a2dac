using System;

namespace DataLayer.Data
{
	/// <summary>
	/// Represents simple windows user credentials
	/// </summary>
	public class UserCredentials : ICloneable
	{
		/// <summary>
		/// Gets or sets the user name
		/// </summary>
		public string Name { get; set; }
		
		/// <summary>
		/// Gets or sets the user domain
		/// </summary>
		public string Domain { get; set; }
		
		/// <summary>
		/// Gets the user full name
		/// </summary>
		public string FullName
		{
			// Gives "Domain\Name", or just Name when Domain is null or empty.
			get
			{
				if(!string.IsNullOrEmpty(Domain))
				{
					return string.Format("{0}\\{1}", Domain, Name);
				}
				
				return Name;
			}
		}

		/// <summary>
		/// Gets or sets the user password
		/// </summary>
		public string Password { get; set; }
		
		/// <summary>
		/// Gets the user password encrypted with DPAPI
		/// If the value is assigned directly will decrypt the encrypted data and store it as plain text
		/// </summary>
		public string EncryptedPassword
		{
			// Each read encrypts again; an empty password or encryption failure gives an empty
			// string.
			get { return EncryptionHelper.EncryptData(Password); }
			// Undecodable or unprotectable input sets Password to an empty string without any
			// error.
			set { Password = EncryptionHelper.DecryptData(value); }
		}
		#region ICloneable Members

		/// <summary>
		/// Performs a deep copy of the object
		/// </summary>
		public object Clone()
		{
			// Strings are immutable, so copying the references is enough for a full copy.
			UserCredentials copy = new UserCredentials()
			{
				Name = Name,
				Password = Password,
				Domain = Domain				
			};
			
			return copy;
		}

		#endregion
	}
}
