namespace CatchServerObj
{
	/// <summary>
	/// Summary description for BaseEngine.
	/// </summary>
	public class BaseEngine
	{
		/// <summary>
		/// Address of the remote server; RemoveServerFromList and AddServerToList match engines by
		/// this value with case-sensitive Equals.
		/// </summary>
		protected string m_address;

		public BaseEngine()
		{
		}

		public string GetAddress()
		{
			return m_address;
		}
	}
}
