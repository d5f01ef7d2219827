using System;

namespace IxmeZo.Mseries.Security
{
	/// <summary>
	/// The logon token and its impersonation duplicate, cached per host by UserCredentials.
	/// </summary>
	public class DualToken
	{
		public IntPtr Logon = IntPtr.Zero;
		public IntPtr Duplicate = IntPtr.Zero;
	}
}
