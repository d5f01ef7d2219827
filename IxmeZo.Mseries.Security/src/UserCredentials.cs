using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net;
using System.Collections;

namespace IxmeZo.Mseries.Security
{	
	#region UserCredentials

	/// <summary>
	/// Holds user, domain and password as Base64 cipher text. ILogicalThreadAffinative lets an
	/// instance flow in the remoting call context. Logon tokens are cached per host name in
	/// tokenMap.
	/// </summary>
	[Serializable]
	[ClassInterface(ClassInterfaceType.None)]
	[GuidAttribute("C88036C6-A92C-4038-8F6B-90C616FF39D6")]
	public class UserCredentials : ILogicalThreadAffinative
	{
		#region Private Variables

		// encryption
		static private RijndaelManaged symmetricKey = new RijndaelManaged();
		/// <summary>
		/// 16 ASCII characters give 16 bytes, matching the 128-bit Rijndael block size.
		/// </summary>
		static private byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes("initvector123456");
		static private byte[] keyBytes = new Byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
		/// <summary>
		/// The encryptor and decryptor are static and shared by every instance, so Encrypt and
		/// Decrypt lock on the type.
		/// </summary>
		static private ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
		static private ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

		/// <summary>
		/// Not serialized, so it is recreated on first use after deserialization.
		/// </summary>
		[NonSerialized]
		private Random random;
		private System.Text.StringBuilder builder;
		private Hashtable tokenMap;
		private bool encrypted;
		private string user;
		private string password;
		private string domain;

		[DllImport("Advapi32", SetLastError=true, CharSet=CharSet.Unicode)]
		private static extern bool LogonUser (string userName, string domainName, string password, 
			int logonType, int provider, out int token);

		#endregion Private Variables

		#region Constructor

		///<summary>
		///Constructor
		///</summary>
		/// <param name="user">The user name</param>
		/// <param name="password">The user's password</param>
		/// <param name="domain">The domain on which the user resides</param>
		/// <param name="encrypted">Whether the specified credentials are encrypted</param>
		public UserCredentials(string user, string password, string domain, bool encrypted)
		{
			// Must be set before the properties below, because their setters read it.
			this.encrypted = encrypted;
			this.User = user;
			this.Password = password;
			this.Domain = domain;
			symmetricKey.Mode = CipherMode.CBC;
			tokenMap = new Hashtable();
		}

		#endregion Constructor

		#region Properties

		public string User
		{
			get
			{
				// Returns the stored cipher text, never plain text.
				return user;
			}
			set
			{
				// A value marked as already encrypted is stored as given. Otherwise it is
				// encrypted first.
				if (encrypted)
				{
					user = value;
				}
				else
				{
					user = Encrypt(value);
				}
					
			}
		}

		public string Password
		{
			get
			{
				return password;
			}
			set
			{
				if (encrypted)
				{
					password = value;
				}
				else
				{
					password = Encrypt(value);
				}
			}
		}

		public string Domain
		{
			get
			{
				return domain;
			}

			set
			{
				if (encrypted)
				{
					domain = value;
				}
				else
				{
					domain = Encrypt(value);
				}
			}
		}

		#endregion Properties

		#region Private_Methods

		///<summary>
		///RandomAsciiString
		///</summary>
		/// <param name="size">Required size of the generated string</param>
		/// <param name="lowerCase">Wheter the string should be all lowercase (true) or mixed case (false).</param>
		private string RandomAsciiString (int size, bool lowerCase)
		{
			builder = new System.Text.StringBuilder();
			if (random == null)
				random = new Random(DateTime.Now.Millisecond);
			char ch;
			for (int i=0; i<size; i++)
			{
				// NextDouble is in [0, 1), so the result lies in 32 to 126. For example, 0.5 gives
				// 94 * 0.5 + 32 = 79.
				ch = Convert.ToChar(Convert.ToInt32((126 - 32) * random.NextDouble() + 32));
				builder.Append(ch);
			}
			if (lowerCase)
				return builder.ToString().ToLower();
			return builder.ToString();
		}

		/// <summary>
		/// Encrypt - AES encryption.
		/// </summary>
		/// <param name="plainText">Text to be encrypted.</param>
		/// <returns>Returns an encrypted string.</returns>
		private string Encrypt(string plainText)
		{
			// Locks on the type because the shared static transforms must not be used by two
			// threads at once.
			System.Threading.Monitor.Enter(typeof(UserCredentials));
			
			try
			{
				string cipherText = "";
				try
				{
					byte[] plainTexts = System.Text.Encoding.UTF8.GetBytes(plainText);
					using(MemoryStream memoryStream = new MemoryStream())
					{
						using(CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
						{
							cryptoStream.Write(plainTexts,0,plainTexts.Length);
							cryptoStream.FlushFinalBlock();
							cryptoStream.Close();
						}

						//Convert the memory stream to a byte array
						byte[] ciphTextB = memoryStream.ToArray();
							
						//Convert the encrypted byte array to a base64 string
						cipherText = Convert.ToBase64String(ciphTextB);
						//Close stream
						memoryStream.Close();
					}
				}
				catch
				{
					// Any failure, such as a null input, yields an empty string instead of an
					// exception.
					cipherText = "";
				}
				return cipherText;
			}
			finally
			{
				System.Threading.Monitor.Exit(typeof(UserCredentials));
			}
		}

		/// <summary>
		/// Decrypt - AES decryption.
		/// </summary>
		/// <param name="cipherText">Encrypted text to be decrypted.</param>
		/// <returns>Returns a decrypted string.</returns>
		private string Decrypt(string cipherText)
		{
			System.Threading.Monitor.Enter(typeof(UserCredentials));
			
			try
			{
				string plainText = "";
				try
				{
					//Convert our base64 string to a byte array
					byte[] cipherTextA = Convert.FromBase64String(cipherText);

					using(MemoryStream memoryStream = new MemoryStream(cipherTextA))
					{
						using(CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
						{
							// Plain text is never longer than its padded cipher text, so this
							// buffer is large enough.
							byte[] plainTextA = new byte[cipherTextA.Length];
							int decryptedByteCount = cryptoStream.Read(plainTextA, 0, plainTextA.Length);
							plainText = System.Text.Encoding.UTF8.GetString(plainTextA, 0, decryptedByteCount);
							cryptoStream.Close();
						}
						memoryStream.Close();
					}
				}
				catch
				{
					// Bad Base64 or bad padding yields an empty string, which is then passed on to
					// the logon.
					plainText = "";
				}
				return plainText;
			}
			finally
			{
				System.Threading.Monitor.Exit(typeof(UserCredentials));
			}
		}

		/// <summary>
		/// Gets a reference to the duplicated and logged on tokens.
		/// </summary>
		private DualToken getDualToken()
		{
			// Returns the same DualToken for a host name every time, so Impersonator can reuse the
			// handles it cached there.
			DualToken returnDualToken = null;
			
			//Get the host name
			string hostName = Dns.GetHostName();

			//Recreate the map
			if(tokenMap == null)
			{
				tokenMap = new Hashtable();
			}
			//If we have a valid map, get the corresponding dualtoken if it exists.
			else if(tokenMap.ContainsKey(hostName))
			{
				returnDualToken = (DualToken)tokenMap[hostName];
			}
			
			//Create a new dual token if needed.
			if(returnDualToken == null)
			{
				returnDualToken = new DualToken();
				tokenMap.Add(hostName, returnDualToken);
			}

			return returnDualToken;
		}

		#endregion Private_Methods

		#region Public_Methods

		///<summary>
		///Authenticate
		///</summary>
		public Impersonator Authenticate()
		{
			//Get the dual token.
			DualToken cachedDualToken = getDualToken();

			// Logs on only. The returned Impersonator does not impersonate.
			return new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref cachedDualToken, true);
		}

		/// <summary>
		/// Impersonate
		/// </summary>
		public Impersonator Impersonate()
		{
			//Get the dual token.
			DualToken cachedDualToken = getDualToken();

			return new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref cachedDualToken, false);
		}

		///<summary>
		///IsInRole
		///</summary>
		/// <param name="role">The role for which to check</param>
		public Impersonator IsInRole(string role)
		{
			//Get the dual token.
			DualToken cachedDualToken = getDualToken();
			
			
			Impersonator imp = new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref cachedDualToken, false);
			// This runs after impersonation has started, so the current identity is the
			// impersonated user.
			WindowsPrincipal principalObj = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			if(!principalObj.IsInRole(role))
			{
				// The impersonation is undone before the exception, so the caller is never left
				// impersonating.
				imp.Dispose();
				throw new NotInRoleException("User is not in role "+role);
			}
			else
				return imp;
		}

		/// <summary>
		/// Gets an authentication token for the user.
		/// </summary>
		/// <returns>Authentication token</returns>
		public int GetUserToken()
		{
			int token = 0;
			// Interactive logon with the default provider, as in Impersonator. This token is not
			// cached in tokenMap, and the caller owns it. Zero means failure.
			if(LogonUser(Decrypt(user), Decrypt(domain), Decrypt(password), 2, 0, out token))
			{
				return token;
			}
			else
			{
				return 0;
			}
		}

		#endregion Public_Methods
	}

	#endregion UserCredentials
}
