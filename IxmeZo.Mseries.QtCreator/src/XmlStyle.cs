/*
 * Holds the XPath expressions used to read a movie description from XML in two layouts. XmlStyle
 * sets the keys both layouts share and leaves the rest null or empty. XmlStyleV1 and XmlStyleV2
 * fill in the layout-specific keys in their constructors, and read-only properties expose each
 * key. Expressions starting with "./" are relative to the node they are evaluated on, while
 * movieKey and sourceClipKey are absolute. Most element steps use the ns prefix, and V2's type
 * keys use xsi, so they only resolve with a namespace manager binding those prefixes, as
 * XmlStyleCreate does.
 */
using System.IO;

namespace IxmeZo.Mseries.QtCreator
{
	/// <summary>
	/// Base class that supplies some common keepers for the different types of XML that
	///  are possible.
	/// </summary>
	public class XmlStyle
	{
	  // this is okay because these keys are identical in both XMLs
	  protected string movieNameKey         = "./@MovieName";
	  /// <summary>
	  /// Like the movie name key, these read attributes of the context node and keep the same value
	  /// in both layouts.
	  /// </summary>
	  protected string movieDatasetNameKey  = "./@DatasetName";
	  protected string movieGroupNameKey    = "./@GroupName";
	  protected string movieLockedKey       = "./@Locked";
	  protected string movieMarkInKey       = "./@MarkIn";
	  protected string movieMarkOutKey      = "./@MarkOut";
	  protected string movieMinMarkInKey    = "./@MinMarkIn";
	  protected string movieMaxMarkOutKey   = "./@MaxMarkOut";
	  protected string movieCreatedKey      = "./@Created";
	  protected string movieModifiedKey     = "./@Modified";

  	  /// <summary>
  	  /// With no initial value these six stay null in a bare XmlStyle; both subclasses assign all
  	  /// of them.
  	  /// </summary>
  	  protected string movieKey;
  	  protected string movieVideoFormatKey;
  	  protected string mediaSegmentKey;
  	  protected string trackFileTypeKey;
  	  protected string trackNameKey;
  	  protected string trackIndexKey;

	  // The key names for either XML
	  protected string movieConstructionKey = "./ns:Attributes/@Construction";
	  /// <summary>
	  /// V1 assigns this same value again, and V2 replaces it with the MarkInStr attribute.
	  /// </summary>
	  protected string movieFirstTimecodeKey = "./@FirstTimecodeMask";

	  /// <summary>
	  /// trackKey and segmentKey select child elements of the context node and are identical in
	  /// both layouts.
	  /// </summary>
	  protected string trackKey        = "./ns:Track";
	  /// <summary>
	  /// Both subclasses replace the empty defaults, except audioTypeKey and videoTypeKey, which
	  /// only V2 sets.
	  /// </summary>
	  protected string trackTypeKey    = "";
	  protected string segmentKey      = "./ns:Segment";
	
	  protected string trackFormatKey  = "";
	  /// <summary>
	  /// Neither subclass reassigns the master id, media in/out, min/max, DV compression, TcIn,
	  /// DropFrame or video compression keys, so both layouts use these values.
	  /// </summary>
	  protected string trackMasterIdKey= "./ns:HiResFormat/ns:MediaFile/@MasterId";
	  protected string trackMediaInKey = "./@MediaIn";
	  protected string trackMediaOutKey= "./@MediaOut";
	  protected string trackSampleSizeKey = "";
	
	  protected string trackMinMediaInKey    = "./@MinMediaIn";
	  protected string trackMaxMediaOutKey   = "./@MaxMediaOut";
	  protected string audioTypeKey        = "";
	  protected string videoTypeKey        = "";
	  
	  /// <summary>
	  /// The ns:* step matches any child element in the ns namespace, so DVParameters may sit under
	  /// whichever child is present.
	  /// </summary>
	  protected string trackDvCompressionTypeKey = "./ns:*/ns:DVParameters/@DVCompressionType";
	  protected string trackMpegCompressionTypeKey = "";
	  protected string trackMpegChromaKey = "";
	  protected string trackMpegGOPEndKey  = "";
	  protected string trackMpegPixTypeKey = "";
	  protected string trackMpegIPixPerGopKey = "";
	  protected string trackMpegPPixPerIPixKey = "";
	  protected string trackMpegBPixPerIPPixKey = "";
	  protected string trackAspectKey = "";
	
	  protected string mediaTimecodeSegmentKey = "";
	  protected string tcInKey = "./@TcIn";
	  protected string timecodeDropFrameKey = "./@DropFrame";

	  protected string sourceClipKey    = "";
	  protected string sourceAssetIdKey = "";
	  protected string sourcePathKey    = "";

	  protected string videoCompressionTypeKey = "./ns:HiResFormat/@VideoCompressionType";

	  public XmlStyle()
	  {
	  }
	/// <summary>
	/// Each property only returns its field and has no setter, so a style's keys are fixed once its
	/// constructor has run.
	/// </summary>
	public string MovieKey {
		get{ return movieKey; }
	}
		
	public string MovieNameKey {
	  get {
	    return movieNameKey;
	  }
	}
	public string MovieDatasetNameKey {
	  get {
	    return movieDatasetNameKey;
	  }
	}
	public string MovieGroupNameKey {
	  get {
	    return movieGroupNameKey;
	  }
	}
	public string MovieLockedKey {
	  get {
	    return movieLockedKey;
	  }
	}
	public string MovieMarkInKey {
	  get {
	    return movieMarkInKey;
	  }
	}
	public string MovieMarkOutKey {
	  get {
	    return movieMarkOutKey;
	  }
	}
	public string MovieMinMarkInKey {
	  get {
	    return movieMinMarkInKey;
	  }
	}
	public string MovieMaxMarkOutKey {
	  get {
	    return movieMaxMarkOutKey;
	  }
	}
	public string MovieCreatedKey {
	  get {
	    return movieCreatedKey;
	  }
	}
	public string MovieModifiedKey {
	  get {
	    return movieModifiedKey;
	  }
	}
	public string MovieVideoFormatKey {
	  get {
	    return movieVideoFormatKey;
	  }
	}
	public string MovieFirstTimecodeKey {
	  get {
	    return movieFirstTimecodeKey;
	  }
	}
	public string MovieConstructionKey {
	  get {
	    return movieConstructionKey;
	  }
	}
	public string TrackKey {
	  get {
	    return trackKey;
	  }
	}
	public string TrackTypeKey {
	  get {
	    return trackTypeKey;
	  }
	}
	public string SegmentKey {
	  get {
	    return segmentKey;
	  }
	}
	public string MediaSegmentKey {
	  get {
	    return mediaSegmentKey;
	  }
	}
	public string TrackFileTypeKey {
	  get {
	    return trackFileTypeKey;
	  }
	}
	public string TrackFormatKey {
	  get {
	    return trackFormatKey;
	  }
	}
	public string TrackNameKey {
	  get {
	    return trackNameKey;
	  }
	}
	public string TrackMasterIdKey {
	  get {
	    return trackMasterIdKey;
	  }
	}
	public string TrackIndexKey {
	  get {
	    return trackIndexKey;
	  }
	}
	public string TrackMediaInKey {
	  get {
	    return trackMediaInKey;
	  }
	}
	public string TrackMediaOutKey {
	  get {
	    return trackMediaOutKey;
	  }
	}
	public string TrackSampleSizeKey {
	  get {
	    return trackSampleSizeKey;
	  }
	}
	public string TrackMinMediaInKey {
	  get {
	    return trackMinMediaInKey;
	  }
	}
	public string TrackMaxMediaOutKey {
	  get {
	    return trackMaxMediaOutKey;
	  }
	}
	public string AudioTypeKey {
	  get {
	    return audioTypeKey;
	  }
	}
	public string VideoTypeKey {
	  get {
	    return videoTypeKey;
	  }
	}
	public string TrackDvCompressionTypeKey {
	  get {
	    return trackDvCompressionTypeKey;
	  }
	}
	public string TrackMpegCompressionTypeKey {
	  get {
	    return trackMpegCompressionTypeKey;
	  }
	}

	public string TrackMpegChromaKey
	{
	  get {
	    return trackMpegChromaKey;
	  }
	}
	public string TrackMpegGOPEndKey {
	  get {
	    return trackMpegGOPEndKey;
	  }
	}
	public string TrackMpegPixTypeKey {
	  get {
	    return trackMpegPixTypeKey;
	  }
	}
	public string TrackMpegIPixPerGopKey {
	  get {
	    return trackMpegIPixPerGopKey;
	  }
	}
	public string TrackMpegPPixPerIPixKey {
	  get {
	    return trackMpegPPixPerIPixKey;
	  }
	}
	public string TrackMpegBPixPerIPPixKey {
	  get {
	    return trackMpegBPixPerIPPixKey;
	  }
	}
	public string TrackAspectKey {
	  get {
	    return trackAspectKey;
	  }
	}
	public string MediaTimecodeSegmentKey {
	  get {
	    return mediaTimecodeSegmentKey;
	  }
	}
	public string TcInKey {
	  get {
	    return tcInKey;
	  }
	}
	public string TimecodeDropFrameKey {
	  get {
	    return timecodeDropFrameKey;
	  }
	}
	public string SourceClipKey {
	  get {
	    return sourceClipKey;
	  }
	}
	public string SourceAssetIdKey {
	  get {
	    return sourceAssetIdKey;
	  }
	}
	public string SourcePathKey {
	  get {
	    return sourcePathKey;
	  }
	}
	public string VideoCompressionTypeKey {
	  get {
	    return videoCompressionTypeKey;
	  }
	}
	}

	/// <summary>
	/// We have two different styles of xml for a description of the movie.  They are
	///  very similar but the keys to find each one are different.  This supplies the
	///  actual key values for each of the xml styles.
	/// </summary>
	public class XmlStyleV1 : XmlStyle
	{
	  public XmlStyleV1()
	  {
		// V1 finds the movie under XML/Data/Movie and keeps media and timecode segments nested
		// inside a Segment element.
		movieKey = "/ns:XML/ns:Data/ns:Movie";
	    movieVideoFormatKey   = "./@VideoFormat";
	    movieFirstTimecodeKey = "./@FirstTimecodeMask";
		    
	    mediaSegmentKey = "./ns:Segment/ns:MediaSegment";
	
	    trackNameKey = "./@FileName";
	    trackIndexKey = "./@IndexFileName";
		trackTypeKey = "./@TrackType";
		trackFileTypeKey = "./@FileType";
		trackFormatKey = "./@VideoFormat";
		trackSampleSizeKey = "./@SampleSize";
		trackAspectKey = "./ns:*/@AspectRatio";
		// equiv to trackParams/MpegCompressionType
		trackMpegCompressionTypeKey = "./ns:*/ns:MpegParameters/@MpegCompressionType";
		
		// trackParams/GOPEnd
		trackMpegGOPEndKey = "./ns:*/ns:MpegParameters/@GOPEnd";
		// trackParams/PixType
		trackMpegPixTypeKey = "./ns:*/ns:MpegParameters/@PixType";
		// trackParams/IPixPerGop
		trackMpegIPixPerGopKey = "./ns:*/ns:MpegParameters/@IPixPerGop";
		// trackParams/PPixPerIPix
		trackMpegPPixPerIPixKey = "./ns:*/ns:MpegParameters/@PPixPerIPix";
		// trackParams/BPixPerIPPix
		trackMpegBPixPerIPPixKey = "./ns:*/ns:MpegParameters/@BPixPerIPPix";
		trackMpegChromaKey = "./ns:*/ns:MpegParameters/@Chroma";

		mediaTimecodeSegmentKey = "./ns:Segment/ns:MediaSegment/ns:TimecodeSegment";

		// Absolute path, so it matches from the document root whatever the context node is.
		sourceClipKey    = "/ns:XML/ns:Data/ns:Movie/ns:SourceMap/ns:SourceClip";
		sourceAssetIdKey = "./@assetId";
		sourcePathKey    = "./@path";
	  }

	}
	public class XmlStyleV2 : XmlStyle
	{
	  public XmlStyleV2()
	  {
		movieKey = "/ns:Asset";
	    // Unlike its neighbours, this key uses unprefixed element names, which in XPath match only
	    // elements in no namespace. Its xsi:type predicate also needs the xsi prefix bound.
	    movieVideoFormatKey = "./Track[@xsi:type='VideoTrack']/Segment/HiResFormat/@VideoType";
	    movieFirstTimecodeKey = "./@MarkInStr";
	    // V2 uses the plain Segment child for both media and timecode segments, where V1 nests
	    // MediaSegment and TimecodeSegment under Segment.
	    mediaSegmentKey = "./ns:Segment";
	    trackNameKey = "./ns:HiResFormat/ns:MediaFile/@FileName";
		audioTypeKey = "./ns:HiResFormat/@AudioType";
		videoTypeKey = "./ns:HiResFormat/@VideoType";
	    trackIndexKey = "./ns:HiResFormat/ns:MediaFile/@IndexFileName";
	    // In V2 track type and file type read the same xsi:type attribute, while V1 reads separate
	    // TrackType and FileType attributes.
	    trackTypeKey = "./@xsi:type";
	    trackFileTypeKey = "./@xsi:type";
	    trackFormatKey = "./ns:HiResFormat/@VideoType";
	    trackSampleSizeKey = "./ns:*/@BitRate";
	    // V1 reads AspectRatio and V2 reads Widescreen through the same TrackAspectKey property.
	    trackAspectKey = "./ns:*/@Widescreen";
	    // V2 reads MPEG settings straight from attributes on any ns child, with Ppix and Bpix
	    // standing where V1 uses PPixPerIPix and BPixPerIPPix.
	    trackMpegCompressionTypeKey = "./ns:*/@VideoCompressionType";
	    trackMpegGOPEndKey = "./ns:*/@GopEnd";
	    trackMpegPixTypeKey = "./ns:*/@PixType";
	    trackMpegIPixPerGopKey = "./ns:*/@IPixPerGop";
	    trackMpegPPixPerIPixKey = "./ns:*/@Ppix";
	    trackMpegBPixPerIPPixKey = "./ns:*/@Bpix";
	    trackMpegChromaKey = "./ns:*/@Chroma";
	    mediaTimecodeSegmentKey = "./ns:Segment";
	    sourceClipKey    = "/ns:Asset/ns:SourceMap/ns:MasterClip";
	    sourceAssetIdKey = "./@MasterId";
	    sourcePathKey    = "./@Path";
	  }
	}
}
