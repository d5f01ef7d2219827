/*
 * Shared constants: state codes for the services, indexes into the control's four-image status
 * list, and the fragments that make up status label texts.
 */
namespace IxmeZo.Utility.FSMDisplay
{
	/// <summary>
	/// Each label text is a title ending in "is " followed by one of the suffixes, for example
	/// FSSTitleText plus StoppedText.
	/// </summary>
	public class Globals
	{
		// state values
		public const int StatePrimary  = 1;
		public const int StateBackup   = 2;
		public const int StateRunning  = 3;
		public const int StateStopped  = 4;
		public const int StateStarting = 5;
		public const int StateStopping = 6;
		/// <summary>
		/// Also the starting value of every state field and the fallback for codes that match
		/// nothing else.
		/// </summary>
		public const int StateUnknown  = 7;

		// graphic indexes
		public const int GraphicGreen = 0;
		public const int GraphicYellow = 1;
		public const int GraphicRed = 2;
		/// <summary>
		/// The designer gives each status light index 3 at start, so they begin gray.
		/// </summary>
		public const int GraphicGray = 3;

		// messages
		public const string FMTitleText    = "This Failover Monitor is ";
		public const string MDTitleText    = "This Metadata Service is ";
		public const string FSSTitleText   = "This File System Server is ";
		public const string DBTitleText    = "This Database Server is ";
		public const string RepTitleText   = "Database Replication is ";
		public const string PrimaryText    = "primary.";
		public const string BackupText     = "backup.";
		public const string RunningText    = "running.";
		public const string StoppedText    = "stopped.";
		public const string StartingText   = "starting.";
		public const string StoppingText   = "stopping.";
		public const string UnknownText    = "unknown.";
	}
}
