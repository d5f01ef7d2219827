/*
 * Shared constants: the system-type strings that select DG or Vyvx monitors and engines, bin and
 * capacity defaults, the clip count handed to MovieHelper, and tag and composition-type names.
 */
namespace CatchServerObj
{
	/// <summary>
	/// Summary description for Utils.
	/// </summary>
	public class Utils
	{
		public Utils()
		{ }

		/// <summary>
		/// These strings must equal the type text in the configuration file exactly, since
		/// CatchServerObj compares them with == and Equals.
		/// </summary>
		public static string DG_SYSTEM = "DG System";
		public static string VYVX_SYSTEM = "Vyvx System";

		public static string CNFG_FILE = "C:\\profile\\config\\CatchServerMonitorConfig.xml";

		public static string DEFAULT_BIN = "CatchServerBin";
		public static int DEFAULT_CAPACITY = 1000;
		public static int CLIPS_TO_REMOVE = 5;

		public static uint EXCEED_QUEUE_CAPACITY_ERR = 0x80044F01;

		public static string ARRIVAL_TIME_TAG = "arrival_date_time";
		public static string ISCI_TAG = "isci";

		public static string COMP_TYPE_SD = "SD";
		public static string COMP_TYPE_720p = "720p";
		public static string COMP_TYPE_1080i = "1080i";

		/// <summary>
		/// Result codes of the media manager calls.
		/// </summary>
		public enum HRESULT
		{
			S_OK = 0
		}
	}
}
