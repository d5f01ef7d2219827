/*
 * Reads the hot bin export settings from the fixed path C:\profile\config\HotBinExportConfig.xml:
 * a stream count and an ordered list of export rules, each pairing a source bin, a sub-bin flag
 * and criteria with a destination folder, type and option. ParseConfigFile is called once at
 * startup and is the only path that stores the stream count. Update can then be called again at
 * any time to rebuild the rule list in place. Every parse failure is logged and then rethrown to
 * the caller.
 */
using System;
using System.Collections;
using System.Xml;
using IxmeZo.Mseries.AppServerLog;

namespace HotK2BinObj
{
	/// <summary>
	/// This class represents the hot bin export configuration file.
	/// This class reads configuration file named HotBinExportConfig.xml as
	/// specified below. If the file can't be read or parsed, an exception
	/// is thrown.
    /// <Config>
    ///     <StreamCount>1</StreamCount>
    ///     <ExportRules>
    ///         <ExportRule>
    ///            <Source>
    ///                 <Bin>V:/default</Bin>
    ///                 <IncludeSubBins>1</IncludeSubBins>
    ///                 <Criteria></Criteria>
    ///            </Source>
    ///            <Destination>
    ///                 <Folder>F:\Clips</Folder>
    ///                 <Type>P2</Type>
    ///                 <Option></Option>
    ///            </Destination>
    ///       </ExportRule>
    ///       <ExportRule>
    ///          ....
    ///       </ExportRule>
    ///     </ExportRules>
    /// </Config>
	/// </summary>
	public class ConfigFile
	{
        /// <summary>
        /// Holds ExportRule objects in file order; each Update clears and refills this same
        /// instance rather than replacing it.
        /// </summary>
        ArrayList   m_exportRuleList    = new ArrayList();
        /// <summary>
        /// Stays at 1 until ParseConfigFile succeeds; later Update calls do not change it.
        /// </summary>
        int         m_maxNumXfrs        = 1;
        
        /// <summary>
        /// Specifies the CFC logger.
        /// </summary>
		IAppServerLog m_logger = null;

		/// <summary>
		/// Constructor of the class.
		/// </summary>
		public ConfigFile( IAppServerLog logger )
		{
			m_logger = logger;
		}

        /// <summary>
        /// Parse the configuration file.
        /// </summary>
        public void ParseConfigFile()
        {
 			try
			{
                // An Update failure is logged inside Update and again here before the exception
                // reaches the caller.
                m_maxNumXfrs = Update();
			}
			catch( Exception e )
			{
                m_logger.LogMsg( EntryPtMsgType.Error, 0, "Failed to parse the HotBinExport configuration file." );
				throw e;
			}
        }
        
        /// <summary>
        /// Update the configuration settings from the configuration file.
        /// </summary>
        public int Update()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading does not fetch external resources such as DTDs or
                // external entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load( @"C:\profile\config\HotBinExportConfig.xml" );
                XmlElement root = xmlDoc.DocumentElement;

                // StreamCount must be a direct child of the root, while ExportRules may sit at any
                // depth and ExportRule elements at any depth below it.
                XmlNode maxConcurrentNode   = root.SelectSingleNode("StreamCount");
                XmlNode importRuleListNode    = root.SelectSingleNode("//ExportRules");
                XmlNodeList importRuleNodeList = importRuleListNode.SelectNodes( "descendant::ExportRule" );
 
                IEnumerator enumerator = importRuleNodeList.GetEnumerator();

               // Because the list is cleared first, a rule that throws leaves only the rules
               // parsed before it. A missing StreamCount fails at the return, after the rules have
               // already been replaced.
               m_exportRuleList.RemoveRange( 0, m_exportRuleList.Count );
               while( enumerator.MoveNext() )
               {
                   XmlNode exportRuleNode = (XmlNode) enumerator.Current;
                   ExportRule exportRule  = new ExportRule( exportRuleNode , m_logger );
                   m_exportRuleList.Add( exportRule );   
              }

                // An empty or non-numeric StreamCount throws FormatException; the value is not
                // range-checked here.
                return Convert.ToInt32( maxConcurrentNode.InnerText );
            }
			catch( Exception e )
			{
                m_logger.LogMsg( EntryPtMsgType.Error, 0, "Failed to update the HotBinExport configuration file." );
				throw e;
			}
        }

        /// <summary>
        /// Get export rule list
        /// </summary>
        public ArrayList GetExportRules()
        {
            // Returns the live list, not a copy. Since Update clears and refills it, callers
            // enumerate it while holding a lock on this ConfigFile, as DoLoad does.
            return m_exportRuleList;
        }
        
        /// <summary>
        /// Get max concurrent transfers
        /// </summary>
        public int GetMaxNumXfrs()
        {
            return m_maxNumXfrs;
        }
	}

    class ExportRule
    {
          Source m_source;
          Destination m_destination;
        
        /// <summary>
        /// Specifies the CFC logger.
        /// </summary>
		IAppServerLog m_logger = null;

        /// <summary>
        /// Source, Destination and all six of their child elements must exist, or a
        /// NullReferenceException is logged and rethrown, aborting the whole Update. Empty elements
        /// give empty strings.
        /// </summary>
        public ExportRule( XmlNode exportRuleNode, IAppServerLog logger )
        {
            try
            {
		        m_logger = logger;

                XmlNode source = exportRuleNode.SelectSingleNode("descendant::Source");
                XmlNode destination = exportRuleNode.SelectSingleNode("descendant::Destination");

                XmlNode binNode = source.SelectSingleNode( "descendant::Bin" );
                XmlNode includeSubBinsNode = source.SelectSingleNode( "descendant::IncludeSubBins" );
                XmlNode criteriaNode = source.SelectSingleNode( "descendant::Criteria" );
                
                m_source = new Source();

                m_source.bin =  binNode.InnerText;
                // The flag is parsed as an integer first: "1" or any non-zero number gives true,
                // "0" gives false, and text such as "true" throws FormatException.
                m_source.includeSubBins = Convert.ToBoolean( Convert.ToInt32( includeSubBinsNode.InnerText ) );
                m_source.rule = criteriaNode.InnerText;

                XmlNode folderNode = destination.SelectSingleNode( "descendant::Folder" );
                XmlNode typeNode = destination.SelectSingleNode( "descendant::Type" );
                XmlNode optionNode = destination.SelectSingleNode( "descendant::Option" );

                m_destination = new Destination();
                m_destination.folder = folderNode.InnerText;
                m_destination.type = typeNode.InnerText;
                m_destination.option = optionNode.InnerText;

            }
			catch( Exception e )
			{
                m_logger.LogMsg( EntryPtMsgType.Error, 0, "Failed to parse the export rules." );
				throw e;
			}
            
        }

        public Source GetSource()
        {
            return m_source;
        }

        public Destination GetDestination()
        {
            return m_destination;
        }
    }

    class Source
    {
        public String bin;
        public bool includeSubBins;
        public String rule;
    }

    class Destination
    {
        public String folder;
        public String type;
        public String option;
    }
}
