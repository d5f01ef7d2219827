using System.Xml;

namespace IxmeZo.Mseries.QtCreator
{
	/// <summary>
	/// Because we have version one XML and version two XML, this is a simple class
	///  to return the appropriate style of XML
	/// </summary>
	public static class XmlStyleCreate
	{
	  private const string V1Key = "/ns:XML/ns:Data";
	  private const string V2Key0 = "/ns:Asset";
      private const string V2Key  = "/xsi:Asset";
	  /// <summary>
	  /// Tries the V1 namespace first; if absent it rebinds ns to the empty namespace and tests for
	  /// a V2 Asset root. Returns null when neither matches. nsMgr is changed in place and must be
	  /// used with the returned style.
	  /// </summary>
	  public static XmlStyle GetStyle(XmlElement xmlRoot, XmlNamespaceManager nsMgr)
	  {
		nsMgr.AddNamespace("ns","PdrDB__1.0");
	    XmlNodeList xnl;
	    xnl = xmlRoot.SelectNodes(V1Key, nsMgr);
	    if (xnl.Count > 0)
	      return new XmlStyleV1();
		nsMgr.RemoveNamespace("ns","PdrDB__1.0");
		nsMgr.AddNamespace("ns","");

	    xnl = xmlRoot.SelectNodes(V2Key0, nsMgr);
	    if (xnl.Count > 0) {
			nsMgr.AddNamespace("xsi","http://www.w3.org/2001/XMLSchema-instance");
	      return new XmlStyleV2();
	    }
	    return null;
	  }
	}
}
