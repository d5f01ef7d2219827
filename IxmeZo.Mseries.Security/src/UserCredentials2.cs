using System;
using System.Reflection;

namespace IxmeZo.Mseries.Security
{
	#region UserCredentials2

	/// <summary>
	/// The newer form of UserCredentials: the same encrypted credentials and logon, with the plain
	/// user name (Name) and an Impersonator2 that undoes the logon when disposed.
	/// </summary>
	public class UserCredentials2 : IDisposable
	{
		private UserCredentials credentials;
		private string name;

		public UserCredentials2(string user, string password, string domain, bool encrypted)
		{
			credentials = new UserCredentials(user, password, domain, encrypted);
			name = encrypted ? Decrypt(user) : user;
		}

		/// <summary>
		/// The user name in plain text.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		public Impersonator2 Authenticate()
		{
			return new Impersonator2(credentials.Authenticate());
		}

		public Impersonator2 Impersonate()
		{
			return new Impersonator2(credentials.Impersonate());
		}

		public void Dispose()
		{
			credentials = null;
		}

		/// <summary>
		/// The plain text of a value encrypted as UserCredentials keeps it, by UserCredentials' own decryption.
		/// </summary>
		private string Decrypt(string cipherText)
		{
			MethodInfo decrypt = typeof(UserCredentials).GetMethod("Decrypt", BindingFlags.NonPublic | BindingFlags.Instance);
			return (string)decrypt.Invoke(credentials, new object[] { cipherText ?? "" });
		}
	}

	#endregion UserCredentials2

	#region Impersonator2

	/// <summary>
	/// A logon or impersonation made by UserCredentials2; Dispose reverts it.
	/// </summary>
	public class Impersonator2 : IDisposable
	{
		private Impersonator impersonator;

		public Impersonator2(Impersonator impersonator)
		{
			this.impersonator = impersonator;
		}

		public void Dispose()
		{
			if (impersonator != null)
			{
				impersonator.Dispose();
				impersonator = null;
			}
		}
	}

	#endregion Impersonator2
}
