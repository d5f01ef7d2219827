using System;

namespace IxmeZo.K2.ServiceCenter
{
	/// <summary>
	/// One HotBinExport rule as it is shown in the rule list and written to
	/// HotBinExportConfig.xml: clips recorded in the source bin are exported to the destination.
	/// </summary>
	public class ExportRule
	{
		public Source source;
		public Destination destination;
	}

	/// <summary>
	/// The K2 bin a rule watches ("V:/default"). includeSubBins is "1" or "0", as the export
	/// service reads it; rule is the Criteria text.
	/// </summary>
	public class Source
	{
		public string bin;
		public string rule;
		public string includeSubBins;
	}

	/// <summary>
	/// The folder the clips are written to, the file type ("MXF", "P2") and an option appended
	/// to the file name.
	/// </summary>
	public class Destination
	{
		public string folder;
		public string type;
		public string option;
	}
}
