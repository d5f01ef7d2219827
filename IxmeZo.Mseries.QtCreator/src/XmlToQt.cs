using System;
using System.Xml;
using System.Xml.Xsl;
using System.Runtime.InteropServices;
using System.IO;


namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// The fixed GUID keeps the COM class id the same across builds. With ClassInterfaceType.None,
    /// COM clients reach the class only through IXmlToQt.
    /// </summary>
    [GuidAttribute("83B415EA-FEAC-4b9a-AA9B-C819791C3036"),
    ClassInterface(ClassInterfaceType.None)]

    public class XmlToQt : IXmlToQt
    {
        

        // Class variables
        const UInt32 MARGIN_MOVIE_SECONDS = 20;
        /// <summary>
        /// These fields are overwritten by each conversion, so one instance carries the style and
        /// namespaces of its last call.
        /// </summary>
        XmlNamespaceManager _nsmgr;
        XmlStyle xmlStyle;
        static XmlToQt instance = null;
        MovieStyle movieStyle = MovieStyle.UnknownStyle;

        public XmlToQt()
        {
        }

        /// <summary>
        /// This is created on first use and shared. Objects made through the public constructor, as
        /// COM does, are separate from it.
        /// </summary>
        static public XmlToQt Instance
        {
            get
            {
                if(instance == null)
                {
                    instance = new XmlToQt();
                }
                return instance;
            }

        }

        /// <summary>
        /// This uses whatever style was set last. On a fresh instance that is UnknownStyle, which
        /// IsPathGood rejects.
        /// </summary>
        public void CreateQtMovieFromXmlString(string folderName, string xml)
        {
            
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops external DTDs and entities from being fetched while the XML is
            // parsed.
            xmlDoc.XmlResolver = null;

            xmlDoc.LoadXml(xml);
            this.CreateQtMovieFromXml(folderName, xmlDoc);
        }
        /// <summary>
        /// CreateQtMovieFromXmlString -entry from services
        /// </summary>
       
        public void AuroraCreateQtMovieFromXmlString(string folderName, string xml)
        {
            // The style must be set before parsing, because it drives the path check, the movie
            // file name and asset mapping. It stays set for later calls on this instance.
            movieStyle = MovieStyle.AuroraStyle;
            CreateQtMovieFromXmlString(folderName, xml);
        }


        /// <summary>
        /// K2CreateQtMovieFromXmlString -entry from K2 services
        /// </summary>
        public void K2CreateQtMovieFromXmlString(string folderName, string xml)
        {
            movieStyle = MovieStyle.K2Style;
            CreateQtMovieFromXmlString(folderName, xml);
        }


        /// <summary>
        /// SummitCreateQtMovieFromXmlString - entry from Summit attach app
        /// </summary>
        public void SummitCreateQtMovieFromXmlString(string folderName, string xml)
        {
            movieStyle = MovieStyle.SummitStyle;
            CreateQtMovieFromXmlString(folderName, xml);
        }

        /// <summary>
        /// AuroraCreateQtMovieFromXml - entry from Summit attach app
        /// </summary>
        public void AuroraCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.AuroraStyle;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }

        /// <summary>
        /// K2CreateQtMovieFromXml - entry for Transfer entry
        /// </summary>
        public void K2CreateQtMovieFromXml(string folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.K2Style;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }
        /// <summary>
        /// SummitCreateQtMovieFromXml - entry for Transfer entry
        /// </summary>
        public void SummitCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.SummitStyle;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }

        public void FakeQt()
        {
            LogAccess.LogMsg("FakeQt called");
        }


        /// <summary>
        /// This sets a static flag, so it reaches every conversion in the process, not only this
        /// instance.
        /// </summary>
        public static void AbortQtInProgress(bool abort)
        {
            VideoTrackDescription.AbortIndexFileCreation = abort;
        }

        /// <summary>
        /// IsAssetIdPresent
        /// </summary>
        bool IsAssetIdPresent(string track)
        {
            // Either slash direction counts as an asset-relative name.
            if (track.Contains("/") || track.Contains("\\"))
                return true;
            else 
                return false;
        }

        /// <summary>
        /// BuildTrackName
        /// </summary>
        string BuildTrackName(XmlNodeList assetIdList, string track)
        {
            string[] pieces = null;
            char[] SLASH = { '/' };
            string newName = null;
            string val;

            // Aurora names are used exactly as given, and no asset lookup is done.
            if(movieStyle == MovieStyle.AuroraStyle)
            {
                newName = track;
                return newName;
            }
            
            if(!IsAssetIdPresent(track))
            {
                throw new QtErrorException("XML Media name is bad, no slash.");
            }
            // should be the same slash as used at trackName
            pieces = track.Split(SLASH);
            // Only '/' splits here, so a name holding only backslashes passes IsAssetIdPresent but
            // yields one piece and is rejected.
            if(pieces.Length > 2)
            {
                throw new QtErrorException("XML Media name has more than two items");
            }
            if(pieces.Length < 2)
            {
                throw new QtErrorException("XML Media name has less than two items");
            }

            for(int j = 0; j < assetIdList.Count; j++)
            {
                XmlNodeList assetId = assetIdList[j].SelectNodes(this.xmlStyle.SourceAssetIdKey, this._nsmgr);
                XmlNodeList sourcePath = assetIdList[j].SelectNodes(this.xmlStyle.SourcePathKey, this._nsmgr);
                val = assetId[0].InnerText;

                if( val == pieces[0] )
                {
                    // The first asset id that matches wins. "42/clip.vid" with asset 42 at
                    // "V:\\media" gives "V:\\media\\clip.vid".
                    newName = sourcePath[0].InnerText + "\\" + pieces[1];
                    return newName;
                }
            }
            throw new QtErrorException("XML Media AssetId is not found");
        }

        /// <summary>
        /// CreateQtMovieFromXml
        /// </summary>
        public void CreateQtMovieFromXml(string folderName, XmlDocument xmlDoc)
        {
            // just make reference
            CreateQTMovieFromXMLRef(folderName, xmlDoc);
        }

        /// <summary>
        /// CreateQtMovieFromXmlRef
        /// This makes a Qt Reference Movie
        /// </summary>
        void CreateQTMovieFromXMLRef(string folderName, XmlDocument xmlDoc)
        {
            CreateQTMovieFromXMLhelper(folderName, xmlDoc, true);
        }

        void CreateQTMovieFromXMLStrm(string folderName, XmlDocument xmlDoc)
        {
        }
        /// <summary>
        /// CreateQtMovieFromXml
        /// This makes both kinds
        /// will live here, so it can run in MovieApp, QtCreatorApp, or the services
        /// </summary>
        void CreateQTMovieFromXMLhelper(string folderName, XmlDocument xmlDoc, bool makeRefMovie)
        {

            MovieDescription m=null;
         
            XmlElement movieClipElement = null;
            
            XmlNodeList clipList = null; // either main or alt
            string movFileName = null;
            bool deleteMovie = false;


            try // the whole thing to make sure quicktime libs are free
            {
                _nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                movieClipElement = xmlDoc.DocumentElement;
                // discover the style of XML for parsing later
                if ((xmlStyle = XmlStyleCreate.GetStyle(movieClipElement, this._nsmgr)) == null)
                {
                    // An unknown XML layout is rejected before any movie file name exists.
                    LogAccess.LogMsg("Bad XML style for " + folderName);
                    throw new QtBadReturnException();
                }
                // first pick up altClipNames, and if present, use for all source file names, in Prod and Post
                XmlNodeList altClipName = movieClipElement.SelectNodes(xmlStyle.SourceClipKey, this._nsmgr);
                // changed for new naming from pdr module via Summit attach
                if (altClipName.Count > 0)
                {
                    // clipList stays null when the XML lists no source clips.
                    clipList = altClipName;
                }

                // now the movie element(s)

                string movieName = null;
                // Only the first movie element is used.
                XmlNodeList movieList = movieClipElement.SelectNodes(xmlStyle.MovieKey, this._nsmgr);
                if (movieList.Count == 0)
                {
                    LogAccess.LogMsg("No MOVIE entry found in XML: {0}", folderName);
                    throw new QtBadReturnException();
                }
                //        pick up movie name, used for dest
                XmlNodeList movieNameList = movieList[0].SelectNodes(xmlStyle.MovieNameKey, this._nsmgr);
                if (movieNameList.Count == 0)
                {
                    // The movie name is used only in log and error messages.
                    movieName = this.GetMovieName(folderName);
                }
                else
                {
                    movieName = movieNameList[0].InnerText;
                }

                XmlNodeList movieGroup = movieList[0].SelectNodes(xmlStyle.MovieGroupNameKey, this._nsmgr);
                XmlNodeList movieDataset = movieList[0].SelectNodes(xmlStyle.MovieDatasetNameKey, this._nsmgr);

                XmlNodeList movieMarkIn = movieList[0].SelectNodes(xmlStyle.MovieMarkInKey, this._nsmgr);
                XmlNodeList movieMarkOut = movieList[0].SelectNodes(xmlStyle.MovieMarkOutKey, this._nsmgr);
                XmlNodeList movieMinMarkIn = movieList[0].SelectNodes(xmlStyle.MovieMinMarkInKey, this._nsmgr);
                XmlNodeList movieMaxMarkOut = movieList[0].SelectNodes(xmlStyle.MovieMaxMarkOutKey, this._nsmgr);
                XmlNodeList movieCreated = movieList[0].SelectNodes(xmlStyle.MovieCreatedKey, this._nsmgr);
                XmlNodeList movieModified = movieList[0].SelectNodes(xmlStyle.MovieModifiedKey, this._nsmgr);
                XmlNodeList movieVideoFormat = movieList[0].SelectNodes(xmlStyle.MovieVideoFormatKey, this._nsmgr);
                XmlNodeList movieFirstTimecode = movieList[0].SelectNodes(xmlStyle.MovieFirstTimecodeKey, this._nsmgr);
                XmlNodeList movieConstruction = movieList[0].SelectNodes(xmlStyle.MovieConstructionKey, this._nsmgr);

                // calc margin and such
                if (!IsPathGood(movieDataset, movieGroup))
                {
                    LogAccess.LogMsg("No name was specified in the movie Xml: {0}", folderName);
                    throw new QtBadReturnException();
                }
                bool isFormat525 = false;
                bool isFormat1To1 = false;

                movFileName = MakeMovName(folderName);

                if (movFileName == null)
                {
                    // Nothing has been created yet: m is still null and deleteMovie false, so the
                    // finally block neither closes nor deletes anything.
                    LogAccess.Trace("Bad Movie Name for {0}", folderName);
                    return; // DANGER Warning: this flows through the finally block also
                }


                m = new MovieDescription( movFileName );

                if (makeRefMovie)
                {
                    m.MakeReference();
                }
                else
                {
                    m.MakeStream();
                }

                // This counts seconds until it is multiplied by the frame count at
                // SetMarginMovieFrames.
                uint marginMovieFrames = MARGIN_MOVIE_SECONDS;
                // Initial MovieType now included in head
                if (movieConstruction.Count > 0 && movieConstruction[0].InnerText == "DoneConstruction") // may not exist
                {
                    // will set index done later
                    m.SetInProgress(false);
                }
                else if (movieConstruction.Count > 0 && movieConstruction[0].InnerText != "CodecConstruction") // may not exist
                {
                    // will set index done later
                    m.SetInProgress(true);
                    // Any construction value other than Done or Codec doubles the margin to 40
                    // seconds.
                    marginMovieFrames += MARGIN_MOVIE_SECONDS; // extra for these
                }
                else
                {
                    m.SetInProgress(true);
                }

                if (movieMarkIn.Count == 0 || movieMarkOut.Count == 0)
                {
                    throw new QtBadReturnException();
                }
                uint frameRate = 0; // will use rather FormatMixed
                // Convert.ToInt64 throws FormatException on non-numeric marks. That is not a
                // rejecting exception, so the movie file is not deleted.
                Int64 markIn = Convert.ToInt64(movieMarkIn[0].InnerText);
                Int64 markOut = Convert.ToInt64(movieMarkOut[0].InnerText);
                Int64 minMarkIn = 0;
                if (movieMinMarkIn.Count > 0)
                {
                    minMarkIn = Convert.ToInt64(movieMinMarkIn[0].InnerText);
                }
                else
                {
                    minMarkIn = markIn;
                }
                Int64 maxMarkOut = 0;
                if (movieMaxMarkOut.Count > 0)
                {
                    maxMarkOut = Convert.ToInt64(movieMaxMarkOut[0].InnerText);
                }
                else
                {
                    maxMarkOut = markOut;
                }
                // Negative limits are clamped to 0 before use.
                if (minMarkIn < 0)
                {
                    minMarkIn = 0;
                }
                if (maxMarkOut < 0)
                {
                    maxMarkOut = 0;
                }

                // Convert to movie relative
                markIn -= minMarkIn;
                // Both marks become offsets from minMarkIn. Min 1000, in 1200 and out 1500 give
                // 200 and 500.
                markOut -= minMarkIn;
                // timebase delayed until makeMovie - set from Format field


                if (movieVideoFormat.Count == 0) // no Format, really old xml, probably stand alone
                {
                    throw new QtBadReturnException();
                }
                // now include "FormatMixed"
                if (movieVideoFormat[0].InnerText.Contains("FormatMixed"))
                {
                    // mixed video format means tape, so this indicates that no clean xml was generated
                    // do not make a movie for the tape
                    throw new QtBadReturnException();
                }

                // These are substring tests, so order decides. Format525 and Format625 win first,
                // then "29_97"/"30", "59_94"/"60", "25" and "50". A text matching none leaves
                // frameRate at 0.
                if (movieVideoFormat[0].InnerText.Contains("Format525"))
                {
                    frameRate = 2997;
                    isFormat525 = true;
                }
                else if (movieVideoFormat[0].InnerText.Contains("Format625"))
                {
                    frameRate = 2500;
                    isFormat525 = false;
                }
                else if (movieVideoFormat[0].InnerText.Contains("29_97") || movieVideoFormat[0].InnerText.Contains("30"))
                {
                    frameRate = 2997;
                    isFormat525 = true;
                }
                else if (movieVideoFormat[0].InnerText.Contains("59_94") || movieVideoFormat[0].InnerText.Contains("60"))
                {
                    frameRate = 5994;
                    isFormat525 = true;
                }
                else if (movieVideoFormat[0].InnerText.Contains("25"))
                {
                    frameRate = 2500;
                    isFormat525 = false;
                }
                else if (movieVideoFormat[0].InnerText.Contains("50"))
                {
                    frameRate = 5000;
                    isFormat525 = false;
                }

                // 1To1 is tested on its own, so it combines with any frame rate above.
                if (movieVideoFormat[0].InnerText.Contains("1To1"))
                {
                    isFormat1To1 = true;
                }
                else
                {
                    isFormat1To1 = false;
                }

                // The format is set before any track is built, because every track copies its time
                // units from the movie.
                m.SetMovieFormat(isFormat525, isFormat1To1, frameRate);

                // The margin uses 30 frames a second for every 525-type format, 59.94 included,
                // and 25 otherwise. A 20 s margin gives 600 frames at 525; a 40 s margin gives
                // 1000 frames at 625.
                m.SetMarginMovieFrames(marginMovieFrames * (uint)(isFormat525 ? 30 : 25));

                m.SetMarkIn((uint)markIn);
                m.SetMarkOut((uint)markOut);
                // A missing created or modified value falls back to a fixed time, so the movie and
                // every track always get both.
                DateTime createTime = movieCreated.Count > 0 ? Convert.ToDateTime(movieCreated[0].InnerText) : Convert.ToDateTime("1999-09-09T09:09:09");
                DateTime modifiedTime = movieModified.Count > 0 ? Convert.ToDateTime(movieModified[0].InnerText) : Convert.ToDateTime("1999-09-09T09:09:09");
                m.SetCreationTime(createTime);
                m.SetModificationTime(modifiedTime);

                XmlNodeList trackList = movieList[0].SelectNodes(xmlStyle.TrackKey, this._nsmgr);
                int trackListCount = trackList.Count;
                if (trackListCount == 0)
                {
                    LogAccess.LogMsg("No movie tracks: {0}", folderName);
                    throw new QtBadReturnException();
                }

                string refFilename;
                try
                {
                    for (int i = 0; i < trackListCount; i++)
                    {
                        refFilename = null;
                        XmlNodeList segmentList = trackList[i].SelectNodes(xmlStyle.MediaSegmentKey, this._nsmgr);

                        // More than one segment rejects the whole movie and deletes the file. No
                        // segment skips just this track.
                        if (segmentList.Count > 1)
                        {
                            // no support for reference file clips
                            throw new QtBadReturnException();
                        }
                        else if (segmentList.Count == 0) // probably no video track reference
                        {
                            // skip this entire track
                            continue;
                        }
                        XmlNodeList mediaNameList = segmentList[0].SelectNodes(xmlStyle.TrackNameKey, this._nsmgr);
                        XmlNodeList mediaAssetIdList = segmentList[0].SelectNodes(xmlStyle.TrackMasterIdKey, this._nsmgr);
                        XmlNodeList mediaIndexList = segmentList[0].SelectNodes(xmlStyle.TrackIndexKey, this._nsmgr);
                        XmlNodeList mediaMediaInList = segmentList[0].SelectNodes(xmlStyle.TrackMediaInKey, this._nsmgr);
                        XmlNodeList mediaMediaOutList = segmentList[0].SelectNodes(xmlStyle.TrackMediaOutKey, this._nsmgr);
                        XmlNodeList mediaMinMediaInList = segmentList[0].SelectNodes(xmlStyle.TrackMinMediaInKey, this._nsmgr);
                        XmlNodeList mediaMaxMediaOutList = segmentList[0].SelectNodes(xmlStyle.TrackMaxMediaOutKey, this._nsmgr);
                        XmlNodeList mediaFileTypeList = segmentList[0].SelectNodes(xmlStyle.TrackFileTypeKey, this._nsmgr);
                        XmlNodeList mediaTrackTypeList = trackList[i].SelectNodes(xmlStyle.TrackTypeKey, this._nsmgr);
                        XmlNodeList mediaDvTypeList = segmentList[0].SelectNodes(xmlStyle.TrackDvCompressionTypeKey, this._nsmgr);
                        XmlNodeList mediaAspectList = segmentList[0].SelectNodes(xmlStyle.TrackAspectKey, this._nsmgr);
                        XmlNodeList mediaMpegCompressionTypeList = segmentList[0].SelectNodes(xmlStyle.TrackMpegCompressionTypeKey, this._nsmgr);
                        XmlNodeList mediaMpegChromaList = segmentList[0].SelectNodes(xmlStyle.TrackMpegChromaKey, this._nsmgr);
                        XmlNodeList mediaMpegGOPEndList = segmentList[0].SelectNodes(xmlStyle.TrackMpegGOPEndKey, this._nsmgr);
                        XmlNodeList mediaMpegPixTypeList = segmentList[0].SelectNodes(xmlStyle.TrackMpegPixTypeKey, this._nsmgr);
                        XmlNodeList mediaMpegIPixPerGopList = segmentList[0].SelectNodes(xmlStyle.TrackMpegIPixPerGopKey, this._nsmgr);
                        XmlNodeList mediaMpegPPixPerIPixList = segmentList[0].SelectNodes(xmlStyle.TrackMpegPPixPerIPixKey, this._nsmgr);
                        XmlNodeList mediaMpegBPixPerIPPixList = segmentList[0].SelectNodes(xmlStyle.TrackMpegBPixPerIPPixKey, this._nsmgr);
                        XmlNodeList mediaMpegVbvSizeList = segmentList[0].SelectNodes(xmlStyle.TrackSampleSizeKey, this._nsmgr);
                        // A track missing in, out, file type or track type is skipped without a
                        // log entry. The file type is checked only for presence.
                        if (mediaMediaInList.Count == 0 ||
                            mediaMediaOutList.Count == 0 ||
                            mediaFileTypeList.Count == 0 ||
                            mediaTrackTypeList.Count == 0)
                        {
                            continue;
                        }

                        XmlNodeList mediaFormatList = segmentList[0].SelectNodes(xmlStyle.TrackFormatKey, this._nsmgr);

                        Int64 mediaIn = Convert.ToInt64(mediaMediaInList[0].InnerText);
                        Int64 mediaOut = Convert.ToInt64(mediaMediaOutList[0].InnerText);
                        Int64 minMediaIn = 0;
                        if (mediaMinMediaInList.Count == 0)
                        {
                            minMediaIn = mediaIn;
                        }
                        else
                        {
                            minMediaIn = Convert.ToInt64(mediaMinMediaInList[0].InnerText);
                        }

                        Int64 maxMediaOut = 0;
                        if (mediaMaxMediaOutList.Count == 0)
                        {
                            maxMediaOut = markOut; // markout is relative to 0
                        }
                        else
                        {
                            maxMediaOut = Convert.ToInt64(mediaMaxMediaOutList[0].InnerText);
                        }
                        if (minMediaIn < 0)
                        {
                            minMediaIn = 0;
                        }
                        if (maxMediaOut < 0)
                        {
                            maxMediaOut = 0;
                        }

                        if (mediaNameList.Count == 0)
                        {
                            LogAccess.LogMsg("No Track Name: {0}", folderName);
                            continue;
                        }
                        string mediaName = mediaNameList[0].InnerText;
                        // An empty or "-1" master id means no asset id. Otherwise the name becomes
                        // "id/name" and goes through the clip list.
                        if (mediaAssetIdList.Count > 0 && mediaAssetIdList[0].InnerText != "" &&
                            mediaAssetIdList[0].InnerText != "-1")
                        {
                            mediaName = mediaAssetIdList[0].InnerText + "/" + mediaName;
                        }
                        // handle relative names
                        if (IsAssetIdPresent(mediaName))
                        {
                            if (movieStyle != MovieStyle.AuroraStyle)
                            {
                                // so get valid path from list
                                if (clipList == null || clipList.Count < 1)
                                {
                                    throw new QtErrorException("QT: AssetId is present, but no assetIdList");
                                }
                            }
                            refFilename = this.BuildTrackName(clipList, mediaName);
                        }
                        else
                        {
                            // A name without any slash is taken as a file in the clip folder.
                            refFilename = string.Format("{0}\\{1}", folderName, mediaName);
                        }
                        string mediaIndexFilename = null;
                        if (mediaIndexList.Count > 0)
                        {
                            mediaIndexFilename = mediaIndexList[0].InnerText;
                        }

                        TrackDescription track;

                        switch (mediaTrackTypeList[0].InnerText)
                        {
                            case "PdrAudioTrack":
                                {

                                    track = new AudioTrackDescription(refFilename, mediaIndexFilename);
                                    if (mediaMpegVbvSizeList.Count == 0)
                                    {
                                        LogAccess.LogMsg("Audio has no SampleSize field: {0}", folderName);
                                        throw new QtBadReturnException();
                                    }
                                    // The audio media type is built from the sample size text: a
                                    // SampleSize of 24 gives "Pcm24".
                                    track.SetMediaType("Pcm" + mediaMpegVbvSizeList[0].InnerText);
                                    break;
                                }
                            case "AudioTrack":
                                {
                                    track = new AudioTrackDescription(refFilename, mediaIndexFilename);
                                    XmlNodeList mediaAudioTypeList = segmentList[0].SelectNodes(xmlStyle.AudioTypeKey, this._nsmgr);
                                    // Attach-style audio must name a Pcm type, or the whole movie
                                    // is rejected.
                                    if (mediaAudioTypeList.Count == 0 || !mediaAudioTypeList[0].InnerText.StartsWith("Pcm"))
                                    {
                                        throw new QtBadReturnException();
                                    }
                                    track.SetMediaType(mediaAudioTypeList[0].InnerText);
                                    break;
                                }
                            case "TimecodeTrack":
                            case "PdrTimeCodeTrack":
                                {
                                    bool timecodeIsDropFrame = false;
                                    XmlNodeList timecodeSegmentList = trackList[i].SelectNodes(xmlStyle.MediaTimecodeSegmentKey, this._nsmgr);
                                    if (timecodeSegmentList.Count > 0)
                                    {
                                        XmlNodeList timecodeDropFrameList = timecodeSegmentList[0].SelectNodes(xmlStyle.TimecodeDropFrameKey, this._nsmgr);
                                        if (timecodeDropFrameList.Count > 0)
                                        {
                                            if (timecodeDropFrameList[0].InnerText != null || timecodeDropFrameList[0].InnerText != "")
                                            {
                                                if (timecodeDropFrameList[0].InnerText == "1" || timecodeDropFrameList[0].InnerText == "true")
                                                {
                                                    timecodeIsDropFrame = true;
                                                }
                                            }
                                        }
                                    }
                                    track = new TimecodeTrackDescription(refFilename, mediaIndexFilename);
                                    TimecodeTrackDescription ttd = (TimecodeTrackDescription)track;
                                    ttd.SetDropFrame(timecodeIsDropFrame);
                                    UInt32 timecodeInitial = 0;
                                    // TimecodeTrack takes the first timecode as separated text.
                                    // PdrTimeCodeTrack takes it as a number used unchanged.
                                    if (mediaTrackTypeList[0].InnerText == "TimecodeTrack")
                                    {
                                        // get media inital Tc
                                        if (movieFirstTimecode.Count != 1 ||
                                                movieFirstTimecode[0].InnerText == null ||
                                                movieFirstTimecode[0].InnerText == "")
                                        {
                                            timecodeInitial = 0;
                                        }
                                        else
                                        {
                                            timecodeInitial = this.ConvertTcString(movieFirstTimecode[0].InnerText, timecodeIsDropFrame);
                                        }
                                    }
                                    else
                                    {
                                        // numeric type (used to be legacy?)
                                        if (movieFirstTimecode.Count != 1 ||
                                                movieFirstTimecode[0].InnerText == null ||
                                                movieFirstTimecode[0].InnerText == "")
                                        {
                                            timecodeInitial = 0;
                                        }
                                        else
                                        {
                                            // get media inital Tc
                                            timecodeInitial = Convert.ToUInt32(movieFirstTimecode[0].InnerText);
                                        }
                                    }
                                    // build timecode object, set progressive, then copy into track

                                    GvTimecode timecodeObj = new GvTimecode(timecodeInitial);
                                    timecodeObj.SetProgressive(isFormat1To1); // 1To1 seems to mean progressive
                                    ttd.SetTimecodeValue(timecodeObj);
                                    track.SetMediaType("tmcd");
                                    break;
                                }
                            case "PdrDvcproHdTrack":
                                track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                VideoTrackDescription vd = (VideoTrackDescription)track;
                                // Hi/Med (DVCPROHD)
                                vd.SetDefinition("HD");
                                vd.SetAspectRatio("9x16");
                                if (mediaFormatList[0].InnerText.Contains("Format720"))
                                {
                                    track.SetMediaType("dv100-720p");
                                }
                                else
                                {
                                    track.SetMediaType("dv100-1080i");
                                }
                                break;
                            case "PdrDvcpro25Track":
                                track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                vd = (VideoTrackDescription)track;
                                // DVCPRO25   (25/50)
                                vd.SetDefinition("StdDef");
                                if (mediaAspectList.Count > 0)
                                {
                                    vd.SetAspectRatio(mediaAspectList[0].InnerText);
                                }
                                vd.SetMediaType("dv25");
                                if (mediaDvTypeList.Count > 0 && mediaDvTypeList[0].InnerText.Contains("DVCAM"))
                                {
                                    vd.SetMediaType("dvcam");
                                }
                                break;
                            case "PdrDvcpro50Track":
                                // DVCPRO50  (50/100)
                                track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                vd = (VideoTrackDescription)track;
                                // SD dv50 has 1280 blanking
                                vd.SetDefinition("StdDef");
                                if (mediaAspectList.Count > 0)
                                {
                                    vd.SetAspectRatio(mediaAspectList[0].InnerText);
                                }
                                vd.SetMediaType("dv50");
                                break;
                            case "PdrMpegStdDefVideoTrack": // fall through
                            case "PdrMpegHiDefVideoTrack":
                                // stream tracks
                                if (mediaMpegCompressionTypeList.Count == 0 ||
                                    mediaMpegChromaList.Count == 0 ||
                                    mediaMpegGOPEndList.Count == 0 ||
                                    mediaMpegPixTypeList.Count == 0 ||
                                    mediaMpegIPixPerGopList.Count == 0 ||
                                    mediaMpegPPixPerIPixList.Count == 0 ||
                                    mediaMpegBPixPerIPPixList.Count == 0 ||
                                    mediaMpegVbvSizeList.Count == 0 ||
                                    mediaFormatList.Count == 0)
                                {
                                    LogAccess.LogMsg("Missing Mpeg Xml field: {0}", folderName);
                                    throw new QtBadReturnException();
                                }
                                track = new VideoTrackDescriptionVariableSize(refFilename, mediaIndexFilename);
                                vd = (VideoTrackDescription)track;
                                // For this style, definition follows the track type, not the
                                // format field.
                                if (mediaTrackTypeList[0].InnerText == "PdrMpegStdDefVideoTrack")
                                {
                                    vd.SetDefinition("StdDef");
                                }
                                else
                                {
                                    vd.SetDefinition("HD");
                                }
                                if (mediaFormatList[0].InnerText.Contains("Format1080"))
                                {
                                    // has to be made up
                                    vd.SetPictureWidth(1920);
                                }
                                else if (mediaFormatList[0].InnerText.Contains("Format1440"))
                                {
                                    vd.SetPictureWidth(1440);
                                }
                                else if (mediaFormatList[0].InnerText.Contains("Format720"))
                                {
                                    vd.SetPictureWidth(1280);
                                }
                                vd.SetMediaType("mpeg");
                                vd.SetAspectRatio(mediaAspectList[0].InnerText);
                                vd.SetCompressionType(mediaMpegCompressionTypeList[0].InnerText);
                                vd.SetChroma(mediaMpegChromaList[0].InnerText);
                                vd.SetGopStructure(mediaMpegGOPEndList[0].InnerText);
                                vd.SetIPerGop(mediaMpegIPixPerGopList[0].InnerText);
                                vd.SetPPerIPix(mediaMpegPPixPerIPixList[0].InnerText);
                                vd.SetBPerIPPix(mediaMpegBPixPerIPPixList[0].InnerText);
                                // The value read through TrackSampleSizeKey is what is passed as
                                // the bit rate.
                                UInt32 bitrate = Convert.ToUInt32(mediaMpegVbvSizeList[0].InnerText);
                                vd.SetBitRate(bitrate);
                                if (vd.GetIPerGop() == 1 && vd.GetPPerIPix() == 0 &&
                                    vd.GetBPerIPPix() == 0 && !vd.IsConstantBitRate())
                                {
                                    // Not allowed to make movie for IMX30 ID-frame, except for D10 streams
                                    throw new QtUnsupportedException("MOV generation for MPEG2 I-frame video is not supported, except for D10 streams");
                                }
                                break;

                            case "PdrAvciVideoTrack":
                                // AVC-I track
                                track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                vd = (VideoTrackDescription)track;
                                bitrate = Convert.ToUInt32(mediaMpegVbvSizeList[0].InnerText);  // Size Calc
                                vd.SetBitRate(bitrate);
                                UInt32 mbitRate = vd.GetMbitRate();
                                // Only 50 and 100 Mbit AVC-I are accepted. Width then follows
                                // format and rate: 1080 gives 1440 or 1920, and 720 gives 960 or
                                // 1280.
                                if (mbitRate == 50 || mbitRate == 100)
                                {
                                    vd.SetDefinition("HD");
                                }
                                else
                                {
                                    throw new QtErrorException("Illegal AVC-I bit-rate");
                                }
                                if (mediaFormatList[0].InnerText.Contains("Format1080"))
                                {
                                    mbitRate = vd.GetMbitRate(); // calced above
                                    // has to be made up
                                    if (mbitRate == 50)
                                    {
                                        vd.SetPictureWidth(1440);
                                    }
                                    else if (mbitRate == 100)
                                    {
                                        vd.SetPictureWidth(1920);
                                    }
                                    else
                                    {
                                        LogAccess.Trace("QTCreator: AVCI, assuming 1920 width for Mbit of {0}", mbitRate);
                                        vd.SetPictureWidth(1920);
                                    }
                                }
                                else if (mediaFormatList[0].InnerText.Contains("Format720"))
                                {
                                    mbitRate = vd.GetMbitRate(); // calced above
                                    // has to be made up
                                    if (mbitRate == 50)
                                    {
                                        vd.SetPictureWidth(960);
                                    }
                                    else if (mbitRate == 100)
                                    {
                                        vd.SetPictureWidth(1280);
                                    }
                                    else
                                    {
                                        LogAccess.Trace("QTCreator: AVCI, assuming 1280 width for Mbit of {0}", mbitRate);
                                        vd.SetPictureWidth(1280);
                                    }
                                }
                                vd.SetMediaType("avci");
                                vd.SetAspectRatio("9x16");
                                break;
                            case "PdrHqVideoTrack":
                                // High Quality
                                // maybe future
                                throw new QtUnsupportedException("MOV generation for HQ video is not supported");
                            case "PdrJ2kVideoTrack":
                                // JPEG2K
                                // future
                                throw new QtUnsupportedException("MOV generation for JPEG2K video is not supported");

                            // first style
                            case "VideoTrack":
                                // The track is built before the compression type is read. A
                                // missing type skips the track. A compression type not listed
                                // below leaves this track with no definition or media type, and it
                                // is still added.
                                track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                vd = (VideoTrackDescription)track;
                                XmlNodeList mediaTrackTypeList2 = segmentList[0].SelectNodes(xmlStyle.VideoCompressionTypeKey, this._nsmgr);
                                if (mediaTrackTypeList2.Count == 0)
                                {
                                    continue; // dont make track, just continue - probably makeup track
                                }
                                switch (mediaTrackTypeList2[0].InnerText)
                                {  // all "attach track" style
                                    case "DVCPRO25":
                                        vd.SetDefinition("StdDef");
                                        if (mediaAspectList.Count > 0)
                                        {
                                            vd.SetAspectRatioV2(mediaAspectList[0].InnerText);
                                        }
                                        vd.SetMediaType("dv25");
                                        if (mediaDvTypeList.Count > 0 && mediaDvTypeList[0].InnerText.Contains("DVCAM"))
                                        {
                                            vd.SetMediaType("dvcam");
                                        }
                                        break;
                                    case "DVCAM": // can appear as VideoCompressionType
                                        // SD dvcam has 1280 blanking
                                        vd.SetDefinition("StdDef");
                                        vd.SetMediaType("dvcam");
                                        if (mediaAspectList.Count > 0)
                                        {
                                            vd.SetAspectRatioV2(mediaAspectList[0].InnerText);
                                        }
                                        break;
                                    case "DVCPRO50":
                                        // SD dv50 has 1280 blanking
                                        vd.SetDefinition("StdDef");
                                        if (mediaAspectList.Count > 0)
                                        {
                                            vd.SetAspectRatioV2(mediaAspectList[0].InnerText);
                                        }
                                        vd.SetMediaType("dv50");
                                        break;
                                    case "DVCPROHD":
                                        vd.SetDefinition("HD");
                                        vd.SetAspectRatio("9x16");
                                        if (mediaFormatList[0].InnerText.Contains("Format720"))
                                        {
                                            track.SetMediaType("dv100-720p");
                                        }
                                        else
                                        {
                                            track.SetMediaType("dv100-1080i");
                                        }
                                        break;
                                    case "Mpeg2": // IMX and MPEG HD
                                    case "Imx30":
                                    case "Imx40":
                                    case "Imx50":
                                        // stream tracks
                                        if (mediaMpegCompressionTypeList.Count == 0 ||
                                            mediaMpegChromaList.Count == 0 ||
                                            mediaMpegGOPEndList.Count == 0 ||
                                            mediaMpegPixTypeList.Count == 0 ||
                                            mediaMpegPPixPerIPixList.Count == 0 ||
                                            mediaMpegBPixPerIPPixList.Count == 0 ||
                                            mediaMpegVbvSizeList.Count == 0 ||
                                            mediaFormatList.Count == 0)
                                        {
                                            LogAccess.LogMsg("Missing Mpeg Xml field: {0}", folderName);
                                            throw new QtBadReturnException();
                                        }
                                        // This replaces the fixed-size track built above with a
                                        // variable-size one for stream formats.
                                        track = new VideoTrackDescriptionVariableSize(refFilename, mediaIndexFilename);
                                        vd = (VideoTrackDescription)track;
                                        // For attach style, definition follows the format field:
                                        // 525 or 625 is StdDef, anything else is HD.
                                        if (mediaFormatList[0].InnerText.Contains("Format525") ||
                                            mediaFormatList[0].InnerText.Contains("Format625"))
                                        {
                                            vd.SetDefinition("StdDef");
                                        }
                                        else
                                        {
                                            vd.SetDefinition("HD");
                                        }
                                        if (mediaFormatList[0].InnerText.Contains("Format1080"))
                                        {
                                            // has to be made up
                                            vd.SetPictureWidth(1920);
                                        }
                                        else if (mediaFormatList[0].InnerText.Contains("Format1440"))
                                        {
                                            vd.SetPictureWidth(1440);
                                        }
                                        else if (mediaFormatList[0].InnerText.Contains("Format720"))
                                        {
                                            vd.SetPictureWidth(1280);
                                        }
                                        vd.SetMediaType("mpeg");
                                        vd.SetAspectRatio(mediaAspectList[0].InnerText);
                                        vd.SetCompressionType(mediaMpegCompressionTypeList[0].InnerText);
                                        vd.SetChroma(mediaMpegChromaList[0].InnerText);
                                        vd.SetGopStructure(mediaMpegGOPEndList[0].InnerText);
                                        if (mediaMpegIPixPerGopList.Count > 0)    // may not be there for MPEG HD
                                        {
                                            vd.SetIPerGop(mediaMpegIPixPerGopList[0].InnerText);
                                        }
                                        else
                                        {
                                            vd.SetIPerGop("1");
                                        }
                                        vd.SetPPerIPix(mediaMpegPPixPerIPixList[0].InnerText);
                                        vd.SetBPerIPPix(mediaMpegBPixPerIPPixList[0].InnerText);
                                        bitrate = Convert.ToUInt32(mediaMpegVbvSizeList[0].InnerText);
                                        vd.SetBitRate(bitrate);
                                        if (vd.GetIPerGop() == 1 && vd.GetPPerIPix() == 0 &&
                                            vd.GetBPerIPPix() == 0 && !vd.IsConstantBitRate())
                                        {
                                            // Not allowed to make movie for IMX30 ID-frame, except for D10 streams
                                            throw new QtUnsupportedException("MOV generation for MPEG2 I-frame video is not supported, except for D10 streams");
                                        }
                                        break;
                                    case "AVCI50":
                                    case "AVCI100":
                                        // AVC-I track
                                        track = new VideoTrackDescriptionFixedSize(refFilename, mediaIndexFilename);
                                        vd = (VideoTrackDescription)track;
                                        bitrate = Convert.ToUInt32(mediaMpegVbvSizeList[0].InnerText);  // Size Calc
                                        vd.SetBitRate(bitrate);
                                        mbitRate = vd.GetMbitRate();
                                        if (mbitRate == 50 || mbitRate == 100)
                                        {
                                            vd.SetDefinition("HD");
                                        }
                                        else
                                        {
                                            throw new QtErrorException("Illegal AVC-I bit-rate");
                                        }
                                        if (mediaFormatList[0].InnerText.Contains("Format1080"))
                                        {
                                            mbitRate = vd.GetMbitRate(); // calced above
                                            // has to be made up
                                            if (mbitRate == 50)
                                            {
                                                vd.SetPictureWidth(1440);
                                            }
                                            else if (mbitRate == 100)
                                            {
                                                vd.SetPictureWidth(1920);
                                            }
                                            else
                                            {
                                                LogAccess.Trace("QTCreator: AVCI, assuming 1920 width for Mbit of {0}", mbitRate);
                                                vd.SetPictureWidth(1920);
                                            }
                                        }
                                        else if (mediaFormatList[0].InnerText.Contains("Format720"))
                                        {
                                            mbitRate = vd.GetMbitRate(); // calced above
                                            // has to be made up
                                            if (mbitRate == 50)
                                            {
                                                vd.SetPictureWidth(960);
                                            }
                                            else if (mbitRate == 100)
                                            {
                                                vd.SetPictureWidth(1280);
                                            }
                                            else
                                            {
                                                LogAccess.Trace("QTCreator: AVCI, assuming 1280 width for Mbit of {0}", mbitRate);
                                                vd.SetPictureWidth(1280);
                                            }
                                        }
                                        vd.SetMediaType("avci");
                                        vd.SetAspectRatio("9x16");
                                        break;

                                }
                                break;

                            default:
                                continue; // out of switch, out ofr loop cotrol variable i, to next track in list
                        }
                        // Only tracks that leave the switch through break reach here; every
                        // continue skips the track.
                        track.SetTimeUnits(m.GetTimeUnits());
                        track.SetMediaIn((uint)mediaIn);
                        track.SetMediaOut((uint)mediaOut);
                        track.SetMinMediaIn((uint)minMediaIn);
                        track.SetMaxMediaOut((uint)maxMediaOut);
                        track.SetCreationTime(createTime);
                        track.SetModificationTime(modifiedTime);
                        // Each track is post-processed before it is added. The movie's own
                        // PostProcess runs once, after the last track.
                        track.PostProcess();
                        m.AddTrack(track);

                        string dbgMsg = string.Format("  QtCreator: Track{0}: {1} MI({2}), MO({3})", i + 1, mediaNameList[0].InnerText, markIn, markOut);
                    }
                    m.PostProcess(); // preparing for upcoming makeref
                    // now call Quicktime


                } // end of try section
                catch (QtException e)
                {
                    // Qt exceptions are logged with the folder and movie name, then rethrown so
                    // the outer handlers decide whether to delete.
                    e.OutputException(e.Message + " for folder " + folderName + "\\" + movieName);
                    throw;
                }
                catch (Exception e)
                {
                    LogAccess.Trace("QtCreator: " + e.Message);
                    throw;
                }

                // need to clean up regardless
                try
                {
                    // The final pass runs before BuildMovie so that path and file names are set
                    // when the movie is built.
                    this.FinalPostProcess(m);

                    MakeMovie1 makeMovie = new MakeMovie1(m);
                    makeMovie.BuildMovie();		// create tracks, open files if needed	
                    makeMovie.DoOut();			// write to disk and cleanup

                }
                catch (QtException e)
                {
                    e.OutputException(e.Message + " for folder " + folderName + "\\" + movieName);
                    throw;
                }
                catch(Exception e)
                {
                    LogAccess.Trace("QtCreator: " + e.Message);
                    throw;
                }
            }
            catch (QtBadReturnException)
            {
                // Only these three exception types delete the movie file. Any other exception is
                // absorbed by the next handler, so the caller sees no error and any file that was
                // written stays.
                deleteMovie = true;
            }
            catch (QtErrorException)
            {
                deleteMovie = true;
            }
            catch (QtUnsupportedException)
            {
                deleteMovie = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Files are closed before the delete below, so the movie file is no longer held
                // open when it is removed.
                if (m != null)
                {
                    m.CloseFiles();
                }
                if (deleteMovie)
                {
                    // movFileName is null when rejection came before a name was made, and
                    // DeleteQtMovie then does nothing.
                    DeleteQtMovie(movFileName);
                }
            }

        } // end of CreateQtMovieFromXmlRef
        
        /// <summary>
        /// Final post processing time to give path info and file names again
        /// </summary>
        void FinalPostProcess(MovieDescription m)
        {
            m.FinalPostProcess();
        }

        bool IsPathGood(XmlNodeList dataSet, XmlNodeList groupName)
        {
            // K2 and Aurora need both dataset and group. Summit XML never carries them. Any other
            // style fails.
            if (movieStyle == MovieStyle.K2Style || movieStyle == MovieStyle.AuroraStyle)
            {
                if (dataSet.Count > 0 && groupName.Count > 0)
                {
                    return true;
                }
                else  // didnt get both
                {
                    return false;
                }
            }

            if (movieStyle == MovieStyle.SummitStyle)
            {
                return true; // didnt include it in this type of xml
            }

            return false;  // unknown style

        }
        string MakeMovName(string folderName)
        {
            string movName = null;
            string stdMovieName = null;
            int submatch = 0;

            // fix the folderName to have the proper slash for the platform
            movName = folderName.Replace('/','\\');

            // For these styles the last path element must contain a dot, or no name is made and
            // the conversion stops without error.
            if (movieStyle == MovieStyle.AuroraStyle || movieStyle == MovieStyle.SummitStyle)
            {
                // name of folder is the name of movie

                // find the final element name as the movie name
                submatch = movName.LastIndexOf('\\');
                if(submatch < 0)
                {
                    return null;
                }
                submatch++;
                // Indexes found in movName fit folderName because Replace swaps one character for
                // one, so both strings keep the same length.
                string clipName = folderName.Substring(submatch);
                // remove the .cli
                submatch = clipName.LastIndexOf(".");
                if(submatch < 0)
                {
                    return null;
                }
                clipName = clipName.Substring(0, submatch);

                // The movie file goes inside the clip folder itself. "V:\\clips\\news.cli" gives
                // "V:\\clips\\news.cli\\news.mov".
                stdMovieName = string.Format("{0}\\{1}.mov", movName, clipName); // was local.

                
            }

            // move out of else to cover any styles, need to convert a /SomeDir/pathname into std path name
            else if (movieStyle == MovieStyle.K2Style)
            {
                // K2 paths need at least two separators. "V:\\Station1\\Clip7" gives
                // "V:\\Assets\\Station1\\Clip7\\Clip7.mov". Everything after the second separator
                // becomes the clip name, separators included.
                int loops = 0;
                string topDir = null;
                string station = null;
                string clipname = null;

                // Each name is delimited by a backslash
                submatch = movName.IndexOf('\\',loops);
                if (submatch < 0)
                {
                    return null;
                }
                // Here loops is 0, so submatch is also the length of the first element.
                topDir = movName.Substring(loops, submatch);
                loops = submatch+1;
                submatch = movName.IndexOf('\\',loops);
                if (submatch < 0)
                {
                    return null;
                }
                station = movName.Substring(loops, submatch - loops);
                loops = submatch+1;
                clipname = movName.Substring(loops);
                // Assemble QuickTime movie filename
                stdMovieName = string.Format("{0}\\Assets\\{1}\\{2}\\{2}.mov",topDir,station, clipname);
            }
            return stdMovieName;
        }
        string GetMovieName(string folderName)
        {
            string userName = null;
            int submatch = 0;

            // Empty input gives a fixed text, a name with no slash is returned whole, and a last
            // element with no dot gives null.
            if(folderName == null || folderName.Length == 0)
            {
                return "Unknown Clip name";
            }
            // change the slash to the standard
            userName = folderName.Replace('/','\\');

            // find the final element name as the movie name
            submatch = userName.LastIndexOf('\\');
            if(submatch < 0)
            {
                return folderName; // give the whole thing
            }
            submatch++;
            string clipName2 = folderName.Substring(submatch);
            // remove the .cli
            submatch = clipName2.LastIndexOf(".");
            if(submatch < 0)
            {
                return null;
            }
            clipName2 = clipName2.Substring(0, submatch);
            return clipName2;
        }

        void DeleteQtMovie(string movName)
        {
            if(movName == null)
            {
                return;
            }
            // Delete errors are absorbed, so a rejected conversion never fails on cleanup.
            try
            {
                if(File.Exists(movName))
                {
                    File.Delete(movName);
                }
            }
            catch(Exception)
            {
            }
        }

        uint ConvertTcString( string tcString, bool dropFrame )
        {
            // The trailing comma makes the last field end at a separator, so it is read by the
            // same loop as the others.
            string tcStringPlus = tcString + ",";
            int startMatch = 0;
            UInt32 tcNumeric = 0;
            UInt32 thisElem = 0;

            while(true)
            {
                int found = tcStringPlus.IndexOfAny( new char[] {';', ':', ',', '.'}, startMatch);
                if(found < 0) // none
                {
                    break;
                }
                string elem = tcStringPlus.Substring(startMatch, found-startMatch );
                // Each field goes into its own byte, first field highest. "01:02:03;04" gives
                // 0x01020304, and "10:00:00:00" gives 0x0A000000. A field above 255 spills into
                // the next byte, and a fifth field shifts the first one out.
                tcNumeric <<= 8;
                // An empty field, as in "01::02", makes Convert.ToUInt32 throw FormatException.
                // That is not a Qt rejection, so the outer handler absorbs it and nothing is
                // deleted.
                thisElem = Convert.ToUInt32(elem);
                tcNumeric += thisElem;
                startMatch = found+1;
            }

            if( dropFrame )
            {
                // Drop frame is marked by bit 29 of the packed value. "01:00:00;00" with drop
                // frame gives 0x21000000.
                tcNumeric |= 0x20000000;
            }
            return tcNumeric;
        }
    }
}
