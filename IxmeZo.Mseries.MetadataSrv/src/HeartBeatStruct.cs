using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// Sequential layout must match the file system server's shared-memory heartbeat record, field
	/// for field.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HeartBeatStruct
	{
		// the reserved members are there to make the FSM's heartbeat structure (which is larger)
		// compatible with that of this program. 
		public int			hmon_magic;			/* magic number */
		public int			hmon_version;		/* version */
		public int			hmon_len;			/* length of this structure */
		/// <summary>
		/// Nonzero means this machine is the active file system server.
		/// </summary>
		public int			hmon_active;		/* is this machine active - 1 if so, 0 if not */

		/// <summary>
		/// Read as alive only when its value changes between polls.
		/// </summary>
		public int			hmon_heartbeat;		/* heartbeat counter */
		public int			hmon_reserved2;

		/// <summary>
		/// 64-bit; the layout depends on the writer aligning it the same way as the sequential
		/// marshalling here.
		/// </summary>
		public long			hmon_pingtime_sec;	/* # seconds for the ping to take */
		public long			hmon_pingtime_nsec;	/* # nanoseconds for the pint to take */

		public int			hmon_unitstate;		/* unit state */
		public uint			hmon_tbits;			/* trouble bits */

		public int			hmon_reserved3;
		public long			hmon_logins;		/* number of logins */
    }
}
