namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Carries a message and a value with the events of the worker threads: an error text, a
	/// report, or a count (unreferenced files or movies found).
	/// </summary>
	public class MsgEventArgs : System.EventArgs
	{
		public MsgEventArgs(string msg, int val)
		{
			this.Message = msg;
			this.Value = val;
		}

		/// <summary>
		/// The text to show to the user.
		/// </summary>
		public readonly string		Message;
		public readonly int			Value;
	}
}
