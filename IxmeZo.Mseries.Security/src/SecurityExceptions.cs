using System;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.Security
{
	/// <summary>
	/// The user could not be logged on.
	/// </summary>
	[Serializable]
	public class AuthenticationException : Exception
	{
		public AuthenticationException(string message) : base(message) {}
		protected AuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}

	/// <summary>
	/// The logged-on user could not be impersonated.
	/// </summary>
	[Serializable]
	public class ImpersonationException : Exception
	{
		public ImpersonationException(string message) : base(message) {}
		protected ImpersonationException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}

	/// <summary>
	/// The user is not a member of the role asked for.
	/// </summary>
	[Serializable]
	public class NotInRoleException : Exception
	{
		public NotInRoleException(string message) : base(message) {}
		protected NotInRoleException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
