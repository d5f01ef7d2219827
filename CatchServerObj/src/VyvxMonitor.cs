namespace CatchServerObj
{
	/// <summary>
	/// Summary description for VyvxMonitor.
	/// </summary>
	internal class VyvxMonitor : BaseMonitor
	{
		/// <summary>
		/// m_address is never set here, so GetAddress returns whatever BaseMonitor leaves in it.
		/// </summary>
		public VyvxMonitor()
		{
		}

		public override string GetAddress()
		{
			return m_address;
		}

		public override string GetSysType()
		{
			return Utils.VYVX_SYSTEM;
		}

	}//class VyvxMonitor
}
