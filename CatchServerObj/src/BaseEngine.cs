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

		/// <summary>
		/// Set by Stop; the engine's threads end when they see it.
		/// </summary>
		protected bool m_stop;

		public BaseEngine()
		{
		}

		public string GetAddress()
		{
			return m_address;
		}

		public void Stop()
		{
			m_stop = true;
		}
	}
}
