/*
 * Describes one video track of a MOV file whose frames come from a separate index file, and builds
 * that track's sample-table, sample-description and aperture atoms. The constructor opens a
 * VideoIndexReader and takes the bit-rate mode, first frame size and frame range from it. Setters
 * then store the definition, bit rate, chroma, aspect ratio and GOP pattern. MakeFourCC must run
 * after those setters: from the media type and settings it picks the fourCC, frame size, fixed
 * sample size and compressor name, and it throws for combinations it does not handle. CreateStsd
 * and CreateTapt read those results, and CreateStbl builds either evenly sized chunks for constant
 * bit rate or chunks walked frame by frame from the index. OutputFrame then uses the stsc and stco
 * atoms saved by CreateStbl to copy whole chunks into the movie stream and rewrite their offsets.
 */
using System;
using System.IO;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// Video track description
    /// </summary>
    public class VideoTrackDescription : TrackDescription
    {
        /// <summary>
        /// IsHD compares against the exact string "HD". This default, and any other value including
        /// "hd", makes the track count as SD, which sends the variable-bit-rate mpeg path to its
        /// unsupported-SD exception.
        /// </summary>
        private string definition = "StdDef";
        /// <summary>
        /// CreateTapt's DV cases use this default until SetAspectRatio or SetAspectRatioV2 replaces
        /// it. CreateTapt also treats "Default" the same as "3x4".
        /// </summary>
        private string aspectRatio = "3x4";
        /// <summary>
        /// Kept in the underscored form that SetChroma produces, because ChromaIs422 and
        /// ChromaIs420 compare against "4_2_2" and "4_2_0" exactly.
        /// </summary>
        private string chroma = "4_2_2";
        /// <summary>
        /// Only this exact value counts as closed in GopIsClosed; every other string is treated as
        /// open.
        /// </summary>
        private string gopStructure = "GopClosedEnd";
        /// <summary>
        /// Stays null until SetCompressionType is called; SetMpegInfo compares it only on the
        /// constant-bit-rate path.
        /// </summary>
        private string compressionType;

        /// <summary>
        /// Set by SetPictureWidth and used by SetMpegInfo only to choose among HD frame sizes. The
        /// output width is assigned separately in each branch, and a value no branch lists throws.
        /// </summary>
        private int pictureWidth;
        /// <summary>
        /// Parsed from a string by SetPPerIPix. SetMpegInfo matches it against fixed patterns
        /// together with bPerIP, such as 4 and 2 or 3 and 2, and IsIFrameOnly needs it to be 0.
        /// </summary>
        private int pPerI;
        /// <summary>
        /// Also sets the run of consecutive B frames after which CreateStblVariable resets its
        /// B-frame counter. When it is not 2, it is passed as the B-frame shift of the composition
        /// atom.
        /// </summary>
        private int bPerIP;
        /// <summary>
        /// Defaults to 1, so a track whose P and B counts stay 0 reports I-frame only. SetIPerGop
        /// with "0" turns that off.
        /// </summary>
        private int iPerGop = 1;

        /// <summary>
        /// Set true by SetMpegInfo for the 1280-wide 18 Mb/s cases. CreateStblVariable consults it
        /// to decide how the sync and partial-sync tables are filled, and that method assigns false
        /// to it before its loop.
        /// </summary>
        private bool doLargeStss;
        /// <summary>
        /// Taken from the index reader's IsCBG in the constructor. It selects the constant-rate
        /// check in SetMpegInfo, and CreateStblFixed rather than CreateStblVariable in CreateStbl.
        /// </summary>
        protected bool constantBitRate;
        /// <summary>
        /// Holds the value after SetBitRate rounds it to a multiple of 10 bps; format choices use
        /// the whole megabits from GetMbitRate.
        /// </summary>
        protected uint bitRate;
        /// <summary>
        /// The index's first frame size; the constant-bit-rate mpeg path uses it as the fixed
        /// sample size for every frame.
        /// </summary>
        protected uint firstFrameSize;
        /// <summary>
        /// When nonzero, CreateStblFixed uses this as the bytes each frame occupies in the track
        /// file and treats its difference from sampleSize as padding skipped at the front of each
        /// chunk.
        /// </summary>
        protected int actualSampleSize;

        private VioLinesPerFrame videoLinesPerFrame = VioLinesPerFrame.VIO_LINES_NA;

        /// <summary>
        /// Owns the open index file: the constructor opens it, CreateStblVariable reads its entries
        /// one after another with GetNext, and CloseFile closes it.
        /// </summary>
        protected VideoIndexReader idxReader;

        /// <summary>
        /// Static, so setting it stops reference-file creation for every track at once.
        /// CreateStblVariable checks it on every frame and throws a QtWarningException when it is
        /// true.
        /// </summary>
        public static bool AbortIndexFileCreation;

        /// <summary>
        /// Number of the last chunk OutputFrame copied. The starting value of -1 is below any chunk
        /// number, so the first frame always triggers a copy.
        /// </summary>
        private long currentChunk = -1;

        /// <summary>
        /// Video track description
        /// </summary>
        /// <param name="name"></param>
        /// <param name="indexFile"></param>
        public VideoTrackDescription(string name, string indexFile) : base(name, indexFile)
        {
            SetTrackAsVideo();
            // The default of 15 frames per chunk is set before the reader opens; MakeFourCC
            // multiplies it by the sample size, and both table builders cut chunks by it.
            chunkSizeInFrames = 15.0F;
            // The reader opened here supplies the bit-rate mode, first frame size, frame range and
            // lines per frame copied below. SetFieldsPerFrame copies the frame range again if the
            // reader's field count changes.
            idxReader = new VideoIndexReader(trackIndexName);
            constantBitRate = idxReader.IsCBG;
            firstFrameSize = idxReader.FirstFrameSize;
            firstFrame = idxReader.FirstFrame;
            lastFrame = idxReader.LastFrame;
            videoLinesPerFrame = idxReader.LinesPerFrame;
        }

        public override void CloseFile()
        {
            // Closes only the index reader; the null check lets CloseFile run even when no reader
            // was assigned.
            if (idxReader != null)
            {
                idxReader.CloseFile();
            }
        }

        /// <summary>
        /// Set the picture width for this track
        /// </summary>
        /// <param name="v"></param>
        public void SetPictureWidth(int v)
        {
            // Must be set before MakeFourCC for mpeg HD tracks, because SetMpegInfo picks the
            // frame size by comparing this value with 1920, 1440 or 1280.
            this.pictureWidth = v;
        }

        /// <summary>
        /// Make the FourCC string associated with this video
        /// </summary>
        public override void MakeFourCC()
        {
            // Returns without touching any field when the base class reports it is not ready, so
            // fourCC and the sizes keep their previous values.
            if (ReadyToMakeFourCC() == false)
            {
                return;
            }

            // Reset first, so a branch that sets no name, such as a DV track whose format type is
            // neither NTSC nor PAL, ends with "Unknown".
            compressorName = "Unknown";
            timeScale = frameRate;
            // The media type is matched case-sensitively; any name that is not listed reaches the
            // default and throws QtErrorException.
            switch (mediaType)
            {
                // Both 25 Mb/s DV names share the NTSC and PAL frame and sample sizes. For NTSC
                // they differ only in compressor name; for PAL they differ in fourCC and name. A
                // formatType that is neither leaves fourCC, size and sample size unchanged.
                case "dv25":
                case "dvcam":
                    if (this.formatType == VideoType.NTSC)
                    {
                        sampleSize = 120000;
                        fourCC = "dvc ";
                        width = 720;
                        height = 480;
                        if (mediaType == "dv25")
                        {
                            compressorName = "CYNEBEX DVCPro 25 NTSC";
                        }
                        else
                        {
                            compressorName = "CYNEBEX DVCAM 25 NTSC";
                        }
                    }
                    else if (this.formatType == VideoType.PAL)
                    {
                        sampleSize = 144000;
                        width = 720;
                        height = 576;
                        if (mediaType == "dv25")
                        {
                            fourCC = "dvpp";
                            compressorName = "CYNEBEX DVCPro 25 PAL";
                        }
                        else
                        {
                            fourCC = "dvcp";
                            compressorName = "CYNEBEX DVCAM 25 PAL";
                        }
                    }
                    break;
                case "dv50":
                    if (this.formatType == VideoType.NTSC)
                    {
                        fourCC = "dv5n";
                        sampleSize = 240000;
                        width = 720;
                        height = 480;
                        compressorName = "CYNEBEX DVCPro 50 NTSC";
                    }
                    else if (this.formatType == VideoType.PAL)
                    {
                        fourCC = "dv5p";
                        sampleSize = 288000;
                        width = 720;
                        height = 576;
                        compressorName = "CYNEBEX DVCPro 50 PAL";
                    }
                    break;
                // The frame size is assigned before the NTSC/PAL test, so a format type that
                // matches neither still gets 1920x1080 but keeps its previous fourCC and sample
                // size.
                case "dv100-1080i":
                    width = 1920;
                    height = 1080;
                    if (this.formatType == VideoType.NTSC)
                    {
                        sampleSize = 480000;
                        fourCC = "dvh6";
                        compressorName = "CYNEBEX DVCPro 100 1080i60 NTSC";
                    }
                    else if (this.formatType == VideoType.PAL)
                    {
                        sampleSize = 576000;
                        fourCC = "dvh5";
                        compressorName = "CYNEBEX DVCPro 100 1080i50 PAL";
                    }
                    break;
                // Unlike the 1080 case, anything IsNTSC rejects is handled as PAL here.
                case "dv100-720p":
                    width = 1280;
                    height = 720;
                    if (IsNTSC())
                    {
                        sampleSize = 240000;
                        fourCC = "dvhp";
                        compressorName = "CYNEBEX DVCPro 100 720p NTSC";
                    }
                    else
                    {
                        sampleSize = 288000;
                        fourCC = "dvhq";
                        compressorName = "CYNEBEX DVCPro 100 720p PAL";
                    }
                    break;
                // Mpeg and avci tracks get their fourCC, size, sample size and name from the
                // helpers below. Those helpers read the bit rate, chroma, width and GOP fields, so
                // those setters must run first.
                case "mpeg":
                    SetMpegInfo();
                    break;
                case "avci":
                    SetAvciInfo();
                    break;
                default:
                    throw new QtErrorException("Unknown Video type " + mediaType);
            }
            // Computed after every branch, including the helpers. For NTSC 25 Mb/s DV this is 15 ×
            // 120000 = 1800000 bytes. The float frame count is truncated to int before the
            // multiply, and variable-bit-rate mpeg sets sampleSize to 0, which gives 0 here.
            chunkSizeInBytes = (int)chunkSizeInFrames * sampleSize;
        }

        
        /// <summary>
        /// Set MPEG specific information
        /// </summary>
        private void SetMpegInfo()
        {
            // Whole megabits per second, truncated: a stored rate of 17500000 gives 17, so the 17
            // branch below covers every stored rate from 17000000 to 17999990.
            uint mbitRate = GetMbitRate();
            if( constantBitRate )
            {
                // Three compressionType spellings reach the same handling. The first two are exact
                // comparisons and the third is a case-sensitive prefix test.
                if( (compressionType == "D10"/*v1*/) || 
                    (compressionType == "IMX"/*v2*/) ||
                    (compressionType.StartsWith("Imx")/*v3*/) )
                {
                    // IMX-30, IMX-40, IMX-50
                    if( ( mbitRate < 20 ) || ( mbitRate > 50 ) )
                    {
                        // Rates from 20 to 50 Mb/s inclusive pass. Anything outside throws before
                        // fourCC or the size changes; compressorName and timeScale were already
                        // set by MakeFourCC.
                        string err = string.Format( "Illegal Mpeg SD bitrate of {0} Mb/s", mbitRate );
                        throw new QtErrorException( err );
                    }
                    // In this mode every frame gets the index's first frame size, because
                    // CreateStblFixed writes one fixed size for all samples.
                    sampleSize = (int)firstFrameSize;
                    if( IsNTSC()  )
                    {
                        // The rate's tens digit forms the fourCC: 30 Mb/s gives "mx3n" and 50
                        // gives "mx5n", and the PAL branch uses the same digit with "p".
                        fourCC = string.Format("mx{0}n", mbitRate/10);
                        width = 720;
                        height = 486;
                        compressorName = string.Format("CYNEBEX IMX-{0} NTSC", mbitRate);
                    }
                    else
                    {
                        fourCC = string.Format("mx{0}p", mbitRate/10);
                        width = 720;
                        height = 576;
                        compressorName = string.Format("CYNEBEX IMX-{0} PAL", mbitRate);
                    }
                    return;
                }
            }
            else
            {
                //
                // VBR
                //
                if( IsHD() )
                {
                    // Used only in the 720p names. A frame rate above 100 is divided by 100 with
                    // rounding: 5994 gives (5994+50)/100 = 60, and 5000 gives 50. A rate of 100 or
                    // less is used unchanged.
                    uint shifted_frame_rate;
                    if( frameRate > 100 )
                        shifted_frame_rate = (frameRate+50)/100;
                    else
                        shifted_frame_rate = frameRate;

                    sampleSize = 0;    // no sample sizes for variable bit rate, has sample sizes table
                    // The branches below select on the exact whole-megabit rate, then on chroma,
                    // picture width, scan type, the pPerI/bPerIP pattern and NTSC versus PAL.
                    // Every combination not listed throws QtUnsupportedException with those values
                    // in its message.
                    if( mbitRate == 17 )
                    {
                        // XDCAM-HD
                        if( ChromaIs420() )
                        {
                            if (IsInterlaced())
                            {
                                if( pictureWidth == 1440 )
                                {
                                    width = 1440;
                                    height = 1080;
                                    // At 17 Mb/s only two 1440-wide interlaced layouts are
                                    // accepted: pattern 4/2 with NTSC and 3/2 with PAL. A 4/2 PAL
                                    // or 3/2 NTSC track throws.
                                    if( (pPerI == 4) && (bPerIP == 2) && IsNTSC() )
                                    {
                                        fourCC = "xdv2";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i-{0} NTSC",mbitRate);
                                    }
                                    else if( (pPerI == 3) && (bPerIP == 2) && IsPAL() )
                                    {
                                        fourCC = "xdv3";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i-{0} PAL",mbitRate);
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-17.5i, w={3} pix struct B={0} P={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-17.5i, bad picture width w={3} pix struct B={0} P={1}, ntsc={2}",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else
                            {
                                string err = string.Format("Bad HD-17.5i, w={3} pix struct B={0} P={1}, ntsc={2} is progressive",
                                        pPerI, bPerIP, IsNTSC(), pictureWidth );
                                throw new QtUnsupportedException( err );
                            }
                        }
                        else
                        {
                            string err = string.Format("Bad HD-17.5i, not 4:2:0({3}), w={4} pix struct B={0} P={1}, ntsc={2}",
                                        pPerI, bPerIP, IsNTSC(), chroma, pictureWidth );
                            throw new QtUnsupportedException( err );
                        }
                    }
                    else if( mbitRate == 18 )
                    {
                        // At 18 Mb/s the 1440-wide cases must be interlaced and the 1280-wide
                        // cases progressive. For 1440, the GOP pattern then fixes which standard
                        // is allowed.
                        if( ChromaIs420() )
                        {
                            if( pictureWidth == 1440 )
                            {
                                width = 1440;
                                height = 1080;
                                // Pattern 3/2 is accepted only for PAL and 4/2 only for NTSC, the
                                // same pairing as the 17 Mb/s rule.
                                if( (pPerI == 3) && (bPerIP == 2) && IsInterlaced() )
                                {
                                    if( IsNTSC() )
                                    {
                                        string err = string.Format("Bad HD-18 CBR w={3} pix struct P={0} B={1}, ntsc={2} 1440",
                                                    pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                    else
                                    {
                                        fourCC = "xdv3";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i50 CBR-{0}", mbitRate );
                                    }
                                }
                                else if( (pPerI == 4) && (bPerIP == 2) && IsInterlaced()  )
                                {
                                    if( IsNTSC() )
                                    {
                                        fourCC = "xdv2";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i60 CBR-{0}", mbitRate );
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-18 CBR w={3} pix struct P={0} B={1}, ntsc={2} 1440",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-18 CBR w={3} pix struct P={0} B={1}, ntsc={2} 1440",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else if( (pictureWidth == 1280) && IsProgressive()  )
                            {
                                width = 1280;
                                height = 720;
                                // For 720p at this rate, both the 1/2 and 3/2 patterns work with
                                // either standard, giving four fourCCs. Each of them also sets
                                // doLargeStss.
                                if( (pPerI==1) && (bPerIP==2) )
                                {
                                    doLargeStss = true;
                                    if( IsNTSC() )
                                    {
                                        fourCC = "hdv1";
                                        compressorName = string.Format("CYNEBEX HDV 720p{0}-{1} NTSC", shifted_frame_rate, mbitRate );
                                    }
                                    else
                                    {
                                        fourCC = "hdv5";
                                        compressorName = string.Format("CYNEBEX HDV 720p{0}-{1} PAL", shifted_frame_rate, mbitRate );
                                    }
                                }
                                else if( (pPerI==3) && (bPerIP==2) && IsProgressive()  )
                                {
                                    doLargeStss = true;
                                    if( IsNTSC() )
                                    {
                                        fourCC = "hdv9";
                                        compressorName = string.Format("CYNEBEX HDV 720p{0}-{1} NTSC", shifted_frame_rate, mbitRate );
                                    }
                                    else
                                    {
                                        fourCC = "hdva";
                                        compressorName = string.Format("CYNEBEX HDV 720p{0}-{1} PAL", shifted_frame_rate, mbitRate );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-18 CBR w={3} pix struct P={0} B={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else
                            {
                                string err = string.Format("Bad HD-18 CBR bad picture width w={3} pix struct P={0} B={1}, ntsc={2}",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                throw new QtUnsupportedException( err );
                            }
                        }
                        else
                        {
                            string err = string.Format("Bad HD-18 not 4:2:0({3}), w={4} pix struct P={0} B={1}, ntsc={2}",
                                        pPerI, bPerIP, IsNTSC(), chroma, pictureWidth );
                            throw new QtUnsupportedException( err );
                        }
                    }
                    else if( mbitRate == 25 )
                    {
                        // XDCAM-EX
                        if( ChromaIs420() )
                        {
                            // At 25 Mb/s, a 1440-wide 4/2 NTSC track may be interlaced or
                            // progressive, each with its own fourCC, while a 3/2 PAL track must be
                            // interlaced.
                            if( pictureWidth == 1440 )
                            {
                                width = 1440;
                                height = 1080;
                                if( (pPerI==4) && (bPerIP==2) && IsNTSC()  )
                                {
                                    if (IsInterlaced())
                                    {
                                        fourCC = "xdv2";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i60 CBR-{0}", mbitRate );
                                    }
                                    else
                                    {
                                        fourCC = "hdv8";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080p30 CBR-{0}", mbitRate );
                                    }
                                }
                                else if( (pPerI==3) && (bPerIP==2) && IsPAL()  )
                                {
                                    if (IsInterlaced())
                                    {
                                        fourCC = "xdv3";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i50 CBR-{0}", mbitRate );
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-25, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                    pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-25, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else if( pictureWidth == 1280 )
                            {
                                width = 1280;
                                height = 720;
                                // A 1280-wide track at this rate must be progressive with pattern
                                // 3/2; an interlaced one throws for either standard.
                                if( (pPerI==3) && (bPerIP==2) && IsNTSC()  )
                                {
                                    if (IsInterlaced())
                                    {
                                        string err = string.Format("Bad HD-25, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                        pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                    else
                                    {
                                        fourCC = "xdv9";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 720p60-{0} NTSC", mbitRate );
                                    }
                                }
                                else if( (pPerI==3) && (bPerIP==2) && IsPAL()  )
                                {
                                    if (IsInterlaced())
                                    {
                                        string err = string.Format("Bad HD-25, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                    pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                    else
                                    {
                                        fourCC = "xdva";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 720p50-{0} PAL", mbitRate );
                                     }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-25, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else
                            {
                                string err = string.Format("Bad HD-25, bad picture width w={3} pix struct P={0} B={1}, ntsc={2}",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                throw new QtUnsupportedException( err );
                            }
                        }
                        else
                        {
                            string err = string.Format("Bad HD-25, not 4:2:0({3}), w={4} pix struct P={0} B={1}, ntsc={2}",
                                        pPerI, bPerIP, IsNTSC(), chroma, pictureWidth );
                            throw new QtUnsupportedException( err );
                        }
                    }
                    else if( mbitRate == 35 )
                    {
                        // At 35 Mb/s, interlaced tracks may be 1920 or 1440 wide, and progressive
                        // tracks must be 1280 wide with pattern 3/2.
                        if( ChromaIs420() )
                        {
                            if (IsInterlaced())
                            {
                                // For instance, 35 Mb/s with 4:2:0 chroma, interlaced, 1920 wide,
                                // pattern 4/2 and NTSC sets 1920x1080 and fourCC "xdvb".
                                if( pictureWidth == 1920 )
                                {
                                    width = 1920;
                                    height = 1080;
                                    if( (pPerI==4) && (bPerIP==2) && IsNTSC()  )
                                    {
                                        // XDCAM-EX
                                        fourCC = "xdvb";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 1080i-{0} NTSC", mbitRate );
                                    }
                                    else if( (pPerI==3) && (bPerIP==2) && IsPAL()  )
                                    {
                                        // XDCAM-EX
                                        fourCC = "xdvc";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 1080i-{0} PAL", mbitRate );
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-35i, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                        pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else if( pictureWidth == 1440 )
                                {
                                    width = 1440;
                                    height = 1080;
                                    if( (pPerI==4) && (bPerIP==2) && IsNTSC()  )
                                    {
                                        fourCC = "xdv2";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i-{0} NTSC", mbitRate );
                                    }
                                    else if( (pPerI==3) && (bPerIP==2) && IsPAL()  )
                                    {
                                        fourCC = "xdv3";
                                        compressorName = string.Format("CYNEBEX XDCAM HD 1080i-{0} PAL", mbitRate );
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-35i, w={3} pix struct B={0} P={1}, ntsc={2}",
                                                        pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-35i, bad picture width w={3} pix struct B={0} P={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else if( pictureWidth == 1280 )
                            {
                                width = 1280;
                                height = 720;
                                if( (pPerI==3) && (bPerIP==2)  )
                                {
                                    if( IsNTSC()  )
                                    {
                                        fourCC = "xdv9";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 720p60-{0} NTSC", mbitRate );
                                    }
                                    else
                                    {
                                        fourCC = "xdva";
                                        compressorName = string.Format("CYNEBEX XDCAM EX 720p50-{0} PAL", mbitRate );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-35p, w={3} pix struct B={0} P={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else
                            {
                                string err = string.Format("Bad HD-35p, bad picture width w={3} pix struct B={0} P={1}, ntsc={2}",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                throw new QtUnsupportedException( err );
                            }
                        }
                        else
                        {
                            string err = string.Format("Bad HD-35, not 4:2:0({3}), w={4} pix struct P={0} B={1}, ntsc={2}",
                                        pPerI, bPerIP, IsNTSC(), chroma, pictureWidth );
                            throw new QtUnsupportedException( err );
                        }
                    }
                    else if( mbitRate == 50 )
                    {
                        // 50 Mb/s is the only rate here that requires 4:2:2 chroma instead of
                        // 4:2:0. Its interlaced tracks must be 1920 wide and its progressive
                        // tracks 1280 wide.
                        if( ChromaIs422() )
                        {
                            if (IsInterlaced())
                            {
                                if( pictureWidth == 1920 )
                                {
                                    width = 1920;
                                    height = 1080;
                                    if( (pPerI==4) && (bPerIP==2) && IsNTSC()  )
                                    {
                                        fourCC = "xd5b";
                                        compressorName = string.Format("CYNEBEX XDCAM HD422 1080i-{0} NTSC", mbitRate );
                                    }
                                    else if( (pPerI==3) && (bPerIP==2) && IsPAL()  )
                                    {
                                        fourCC = "xd5c";
                                        compressorName = string.Format("CYNEBEX XDCAM HD422 1080i-{0} PAL", mbitRate );
                                    }
                                    else
                                    {
                                        string err = string.Format("Bad HD-50i 422, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                        pPerI, bPerIP, IsNTSC(), pictureWidth );
                                        throw new QtUnsupportedException( err );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-50i bad picture width w={3} pix struct P={0} B={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else if( pictureWidth == 1280 )
                            {
                                width = 1280;
                                height = 720;
                                if( (pPerI==3) && (bPerIP==2)  )
                                {
                                    if( IsNTSC()  )
                                    {
                                        fourCC = "xd59";
                                        compressorName = string.Format("CYNEBEX XDCAM HD422 720p60-{0} NTSC", mbitRate );
                                    }
                                    else
                                    {
                                        fourCC = "xd5a";
                                        compressorName = string.Format("CYNEBEX XDCAM HD422 720p50-{0} PAL", mbitRate );
                                    }
                                }
                                else
                                {
                                    string err = string.Format("Bad HD-50p, w={3} pix struct P={0} B={1}, ntsc={2}",
                                                pPerI, bPerIP, IsNTSC(), pictureWidth );
                                    throw new QtUnsupportedException( err );
                                }
                            }
                            else
                            {
                                string err = string.Format("Bad HD-50p, bad picture width w={3} pix struct P={0} B={1}, ntsc={2}",
                                            pPerI, bPerIP, IsNTSC(), pictureWidth );
                                throw new QtUnsupportedException( err );
                            }
                        }
                        else
                        {
                            string err = string.Format("Bad HD-50, not 4:2:2({3}), w={4} pix struct P={0} B={1}, ntsc={2}",
                                        pPerI, bPerIP, IsNTSC(), chroma, pictureWidth );
                            throw new QtUnsupportedException( err );
                        }
                    }
                    else
                    {
                        // Any whole-megabit rate other than 17, 18, 25, 35 or 50 ends here.
                        string err = string.Format("Bad HD bit rate {3} Mbps, w={4} pix struct P={0} B={1}, ntsc={2}",
                                    pPerI, bPerIP, IsNTSC(), mbitRate, pictureWidth );
                        throw new QtUnsupportedException( err );
                    }
                }   // end of IsHD()
                else
                {
                    // Variable-bit-rate mpeg is built only for HD. An SD track stops here, with
                    // only compressorName and timeScale changed by MakeFourCC.
                    throw new QtUnsupportedException( "MOV generation for SD MPEG is not supported" );
                }
            }
        }

        /// <summary>
        /// Set AVCI specific information
        /// </summary>
        private void SetAvciInfo()
        {
            // This placeholder fourCC is replaced in every accepted branch; it remains only when
            // the rate check at the end throws.
            fourCC = string.Format("avc1");
            // Sets the chunk length to 15 frames again before MakeFourCC computes chunkSizeInBytes
            // from it after this call.
            chunkSizeInFrames = 15.0F;

            // Only 50 and 100 whole Mb/s are accepted. Each splits on interlaced versus
            // progressive and then on NTSC versus PAL, giving a fixed frame size and sample size.
            uint bitRateM = GetMbitRate();
            if( bitRateM == 50 )
            {
                if( IsInterlaced() )
                {
                    width = 1440;
                    height = 1080;
                    if (IsNTSC())
                    {
                        fourCC = string.Format("ai56");
                        sampleSize = 232960;
                        compressorName = "CYNEBEX AVC-I 50 1080i60 NTSC";
                    }
                    else
                    {
                        fourCC = string.Format("ai55");
                        sampleSize = 281088;
                        compressorName = "CYNEBEX AVC-I 50 1080i50 PAL";
                    }
                }
                else
                {
                    // progressive
                    width = 960;
                    // 50 Mb/s progressive uses 960x720, while the 100 Mb/s progressive case below
                    // uses 1280x720.
                    height = 720;
                    if (IsNTSC())
                    {
                        fourCC = string.Format("ai5p");
                        sampleSize = 116736;
                        compressorName = "CYNEBEX AVC-I 50 720p60 NTSC";
                    }
                    else
                    {
                        fourCC = string.Format("ai5q");
                        sampleSize = 140800;
                        compressorName = "CYNEBEX AVC-I 50 720p50 PAL";
                    }
                }
            }
            else if( bitRateM == 100 )
            {
                if( IsInterlaced() )
                {
                    width = 1920;
                    height = 1080;
                    if (IsNTSC())
                    {
                        fourCC = string.Format("ai16");
                        sampleSize = 472576;
                        compressorName = "CYNEBEX AVC-I 100 1080i60 NTSC";
                    }
                    else
                    {
                        fourCC = string.Format("ai15");
                        sampleSize = 568832;
                        compressorName = "CYNEBEX AVC-I 100 1080i50 PAL";
                    }
                }
                else
                {
                    width = 1280;
                    height = 720;
                    if (IsNTSC())
                    {
                        fourCC = string.Format("ai1p");
                        sampleSize = 236544;
                        compressorName = "CYNEBEX AVC-I 100 720p60 NTSC";
                    }
                    else
                    {
                        fourCC = string.Format("ai1q");
                        sampleSize = 284672;
                        compressorName = "CYNEBEX AVC-I 100 720p50 PAL";
                    }
                }
            }
            else
            {
                // Unlike the mpeg path, an unknown rate here raises QtWarningException, with
                // fourCC already set to the placeholder above.
                string err = string.Format("Bad AVC-I bit rate {0}", bitRateM );
                throw new QtWarningException( err );
            }
        }

        /// <summary>Set the video definition ( "HD" or "SD")</summary>
        /// <param name="v1"></param>
        public void SetDefinition(string v1)
        {
            // Must be exactly "HD" for IsHD to return true; the comparison is case-sensitive.
            this.definition = v1;
        }

        /// <summary>IS HD?</summary>
        /// <returns></returns>
        public bool IsHD()
        {
            return this.definition == "HD";
        }

        /// <summary>Is SD?</summary>
        /// <returns></returns>
        public bool IsSD()
        {
            // Every value other than "HD", including null, counts as SD.
            return !IsHD();
        }

        /// <summary>Set compression type</summary>
        /// <param name="v1"></param>
        public void SetCompressionType(string v1)
        {
            // Needed before MakeFourCC for constant-bit-rate mpeg tracks, because SetMpegInfo
            // compares it there.
            this.compressionType = v1;
        }

        /// <summary>
        /// Set bit rate
        /// </summary>
        /// <param name="v1"></param>
        public void SetBitRate(uint v1)
        {
            this.bitRate = v1;

            // The bit rate is rounded to the nearest 10 bps.
            // Also done by test BitrateTest, which calls MovBase.SetBitRateInBps(uint newRate)
            // which uses the same logic; so changes should be coordinated.
            bitRate = bitRate + 5;
            // For 49999996: adding 5 gives 50000001, dividing by 10 gives 5000000, and multiplying
            // by 10 gives 50000000, so GetMbitRate returns 50.
            bitRate = (bitRate / 10) * 10;
        }

        /// <summary>
        /// Get bit rate
        /// </summary>
        /// <returns></returns>
        public uint GetBitRate()
        {
            return this.bitRate;
        }

        /// <summary>
        /// Get bit rate in units of MBits/s
        /// </summary>
        /// <returns></returns>
        public uint GetMbitRate()
        {
            // Integer division drops the remainder: 35000000 gives 35, and 999990 gives 0, which
            // no format branch accepts.
            return GetBitRate()/1000000;
        }

        /// <summary>
        /// Is constant bit rate
        /// </summary>
        /// <returns></returns>
        public bool IsConstantBitRate()
        {
            // Fixed at construction from the index; no method of this class changes it afterwards.
            return this.constantBitRate;
        }

        /// <summary>
        /// Set aspect ratio
        /// </summary>
        /// <param name="aspect"></param>
        public void SetAspectRatio(string aspect)
        {
            // Stored as given. CreateTapt's DV cases accept only "3x4", "Default" and "9x16" and
            // throw QtErrorException for anything else.
            aspectRatio = aspect;
        }

        /// <summary>
        /// Set aspect ratio using "TRUE" or "FALSE" strings
        /// </summary>
        public void SetAspectRatioV2(string aspect)
        {
            // The comparison ignores case. Any other value gives an empty ratio, which makes the
            // DV cases in CreateTapt throw.
            if( string.Equals(aspect, "true", StringComparison.OrdinalIgnoreCase) )
            {
                aspectRatio = "9x16";
            }
            else if( string.Equals(aspect, "false", StringComparison.OrdinalIgnoreCase) )
            {
                aspectRatio = "3x4";
            }
            else
            {
                aspectRatio = "";
            }
        }

        /// <summary>Aspect 3x4</summary>
        /// <returns></returns>
        public bool AspectIs3x4()
        {
            // The comparison is exact and case-sensitive, so "Default" does not count here even
            // though CreateTapt treats it as 3x4.
            if( aspectRatio == "3x4" )
                return true;
            return false;
        }

        /// <summary>Aspect 9x16</summary>
        /// <returns></returns>
        public bool AspectIs9x16()
        {
            // CreateStsd passes this result to the DV SD pixel-aspect atom.
            if (aspectRatio == "9x16")
                return true;
            return false;
        }

        /// <summary>
        /// Set chroma
        /// </summary>
        /// <param name="chromaValue"></param>
        public void SetChroma(string chromaValue)
        {
            // A three-character value such as "422" becomes "4_2_2". Other forms such as "4:2:2"
            // are stored unchanged and then match neither ChromaIs422 nor ChromaIs420. A null
            // value throws NullReferenceException on Length.
            if( chromaValue.Length == 3 )
            {
                // unify chroma representation
                this.chroma = string.Format( "{0}_{1}_{2}", 
                    chromaValue[0], chromaValue[1], chromaValue[2] );
            }
            else
                this.chroma = chromaValue;
        }

        /// <summary>
        /// Chroma is 4_2_2?
        /// </summary>
        /// <returns></returns>
        public bool ChromaIs422()
        {
            // SetMpegInfo requires this only for the 50 Mb/s HD cases.
            if (this.chroma == "4_2_2")
                return true;
            return false;
        }

        /// <summary>
        /// Chroma is 4_2_0?
        /// </summary>
        /// <returns></returns>
        public bool ChromaIs420()
        {
            // SetMpegInfo requires this for the 17, 18, 25 and 35 Mb/s HD cases.
            if (this.chroma == "4_2_0")
                return true;
            return false;
        }

        /// <summary>
        /// Set gop structure (closed or open)
        /// </summary>
        /// <param name="gopStruct"></param>
        public void SetGopStructure(string gopStruct)
        {
            this.gopStructure = gopStruct;
        }

        /// <summary>
        /// Gop is closed?
        /// </summary>
        /// <returns></returns>
        public bool GopIsClosed()
        {
            // Only the exact value matches, so any other string, including null, makes GopIsOpen
            // return true.
            if( this.gopStructure == "GopClosedEnd" )
                return true;
            return false;
        }

        /// <summary>
        /// Gop is open?
        /// </summary>
        /// <returns></returns>
        public bool GopIsOpen()
        {
            return !GopIsClosed();
        }

        /// <summary>
        /// Set IPerGop
        /// </summary>
        /// <param name="iPerGopStr"></param>
        public void SetIPerGop(string iPerGopStr)
        {
            // Convert.ToInt32 returns 0 for a null string and throws FormatException for text that
            // is not an integer. The same holds for the two setters below.
            this.iPerGop = Convert.ToInt32( iPerGopStr );
        }

        /// <summary>
        /// Get IPerGop
        /// </summary>
        /// <returns></returns>
        public int GetIPerGop()
        {
            return this.iPerGop;
        }

        /// <summary>
        /// Set PPerI
        /// </summary>
        /// <param name="pPerIPixStr"></param>
        public void SetPPerIPix(string pPerIPixStr)
        {
            // The value is matched against the GOP patterns in SetMpegInfo and must be 0 for
            // IsIFrameOnly to return true.
            this.pPerI = Convert.ToInt32( pPerIPixStr );
        }

        /// <summary>
        /// Get PPerI
        /// </summary>
        /// <returns></returns>
        public int GetPPerIPix()
        {
            return this.pPerI;
        }

        /// <summary>
        /// Set BPerIP
        /// </summary>
        /// <param name="bPerIPPixStr"></param>
        public void SetBPerIPPix(string bPerIPPixStr)
        {
            // When the parsed value is not 2, CreateStblVariable passes it to the
            // composition-shift atom before its loop.
            this.bPerIP = Convert.ToInt32( bPerIPPixStr );
        }

        /// <summary>
        /// Get BPerIP
        /// </summary>
        /// <returns></returns>
        public int GetBPerIPPix()
        {
            return this.bPerIP;
        }

        /// <summary>
        ///  Create Tapt
        /// </summary>
        /// <returns></returns>
        public override Tapt CreateTapt()
        {
            // Stays null for any fourCC without a case below, and the caller receives that null.
            Tapt rval = null;
            Clef clef = null;
            Prof prof = null;
            Enof enof = null;

            // Selects on fourCC, so MakeFourCC must have run first. Only the DV SD cases consult
            // the aspect ratio; the rest use fixed values with the track's own width and height.
            switch (fourCC)
            {
                case "dvc ":
                case "dv5n":
                    // In both DV SD groups only three aspect strings pass, and "Default" takes the
                    // 3x4 sizes.
                    if (aspectRatio == "3x4" || aspectRatio == "Default")
                    {
                        clef = new Clef(640, height);
                        prof = new Prof(654.545456, height);
                        enof = new Enof(width, height);
                    }
                    else if (aspectRatio == "9x16")
                    {
                        clef = new Clef(853.333328, height);
                        prof = new Prof(872.72728, height);
                        enof = new Enof(width, height);
                    }
                    else
                    {
                        string err = string.Format( "Bad aspect ratio {0}", aspectRatio );
                        throw new QtErrorException( err );
                    }

                    break;
                case "dvpp":
                case "dv5p":
                case "dvcp":
                    if ( aspectRatio == "3x4" || aspectRatio == "Default" )
                    {
                        clef = new Clef(768, height);
                        prof = new Prof(786.666672, height);
                        enof = new Enof(width, height);
                    }
                    else if (aspectRatio == "9x16")
                    {
                        clef = new Clef(1024, height);
                        prof = new Prof(1048.88888, height);
                        enof = new Enof(width, height);
                    }
                    else
                    {
                        string err = string.Format( "Bad aspect ratio {0}", aspectRatio );
                        throw new QtErrorException( err );
                    }

                    break;
                
                // The HD groups use fixed values for the first two atoms and the track's width and
                // height for the third, so aspectRatio has no effect on them.
                case "dvh6":
                case "dvh5":
                case "ai16":
                case "ai15":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "dvhp":
                case "dvhq":
                case "ai1p":
                case "ai1q":
                    clef = new Clef(1248, 702);
                    prof = new Prof(1280, height);
                    enof = new Enof(width, height);
                    break;
                // The constant-bit-rate mpeg fourCCs use the track's width and height for all
                // three atoms.
                case "mx3p":
                case "mx3n":
                case "mx4p":
                case "mx4n":
                case "mx5p":
                case "mx5n":
                    clef = new Clef(width, height);
                    prof = new Prof(width, height);
                    enof = new Enof(width, height);
                    break;
                case "hdv5":
                case "hdv1":
                case "hdva":
                case "hdv9":
                    clef = new Clef(1248, 702);
                    prof = new Prof(width, height);
                    enof = new Enof(width, height);
                    break;
                case "hdv3":
                case "hdv2":
                case "hdv7":
                case "hdv8":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "xdva":
                case "xdv9":
                case "xdv5":
                case "xdv1":
                    clef = new Clef(1248, 702);
                    prof = new Prof(width, height);
                    enof = new Enof(width, height);
                    break;
                case "xdvc":
                case "xdvb":
                case "xdve":
                case "xdvf":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "xdv3":
                case "xdv2":
                case "xdv7":
                case "xdv8":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "xd5a":
                case "xd59":
                    clef = new Clef(1248, 702);
                    prof = new Prof(width, height);
                    enof = new Enof(width, height);
                    break;
                case "xd5c":
                case "xd5b":
                case "xd5e":
                case "xd5f":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "ai56":
                case "ai55":
                    clef = new Clef(1888, 1062);
                    prof = new Prof(1920, height);
                    enof = new Enof(width, height);
                    break;
                case "ai5p":
                case "ai5q":
                    clef = new Clef(1248, 702);
                    prof = new Prof(1280, height);
                    enof = new Enof(width, height);
                    break;
                // Unlisted fourCCs leave all three atoms null.
                default:
                    break;
            }

            // Each case sets all three atoms or none, so this test is true exactly when a case
            // matched. The atoms are added in clef, prof, enof order.
            if (clef != null || prof != null || enof != null)
            {
                rval = new Tapt();

                rval.AddAtom(clef);
                rval.AddAtom(prof);
                rval.AddAtom(enof);
            }

            return rval;
        }

        /// <summary>Is I-frame only?</summary>
        /// <returns></returns>
        public bool IsIFrameOnly()
        {
            // note: some IFrameOnly cases have iPerGop set to 0, so check pPerI & bPerIP too.
            if (iPerGop > 0 && pPerI == 0 && bPerIP == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Create Stbl
        /// </summary>
        /// <returns></returns>
        public override Stbl CreateStbl()
        {
            // Clamps the media out point: if lastFrame+1, converted by
            // GetReferentialToStartInFrames, is below the current out point, the out point is set
            // to lastFrame+1.
            if (GetReferentialToStartInFrames(lastFrame + 1) < GetMediaOutFrames())
            {
               SetMediaOutWithFrames(lastFrame + 1);
            }

            // Constant bit rate gives evenly sized chunks; otherwise every frame size is read from
            // the index.
            if (constantBitRate)
            {
                return CreateStblFixed();
            }
            else
            {
                return CreateStblVariable();
            }
        }

        /// <summary>
        /// Create stsd
        /// </summary>
        /// <returns></returns>
        public override Stsd CreateStsd()
        {
            // Builds the description from fourCC, width, height and compressorName, so this method
            // also depends on MakeFourCC having run.
            VideoStsd stsd = new VideoStsd();
            Colr colr = null;
            Fiel fiel = null;
            Pasp pasp = null;
            Clap clap = null;
            SpacerAtom atom = null;

            // These fields are the same for every format; only the temporal quality is raised, for
            // the hdv and xd fourCCs below.
            stsd.SetFormat(this.fourCC);
            stsd.SetSubVersion(1);
            stsd.SetSubRevision(1);
            stsd.SetTemporalQuality(0);
            stsd.SetSpatialQuality(512);
            stsd.SetWidth(width);
            stsd.SetHeight(height);
            stsd.SetHorizontalResolution(72);
            stsd.SetVerticalResolution(72);
            stsd.SetDataSize(0);
            stsd.SetFrameCount(1);
            stsd.SetCompressorName(compressorName);
            stsd.SetColorDepth(24);
            stsd.SetColorTableId( 65535 );

            // The extension atoms are picked by fourCC in this order. The prefix tests further
            // down cover every hdv*, xd* and ai* code.
            if (fourCC == "dvh6" ||
                fourCC == "dvh5" ||
                fourCC == "dvhp" ||
                fourCC == "dvhq" )
            {
                colr = new ColrHD();
                fiel = new Fiel(IsProgressive());
                if (IsProgressive())
                {
                    pasp = new PaspDV100_720p();
                    clap = new ClapDV100_720p(IsNTSC());
                }
                else
                {
                    pasp = new PaspDV100_1080i();
                    clap = new ClapDV100_1080i(IsNTSC());
                }
                atom = new SpacerAtom();
            }
            else if (fourCC.StartsWith("hdv") || fourCC.StartsWith("xd"))
            {
                // Temporal quality 512 is set only for the hdv and xd fourCCs, overriding the 0
                // set above.
                stsd.SetTemporalQuality(512);
                colr = new ColrHD();
                fiel = new Fiel(IsProgressive());
                pasp = new PaspHd(width, height);
                clap = new ClapHd(width, height);
                atom = new SpacerAtom();
            }
            else if (fourCC.StartsWith("ai"))
            {
                colr = new ColrHD();
                fiel = new Fiel(IsProgressive());
                pasp = new PaspAVCI(width, height);
                // The "ai5" codes are the 50 Mb/s ones from SetAvciInfo; "ai1" codes take the 100
                // Mb/s clean-aperture atom.
                if (fourCC.StartsWith("ai5"))
                {
                    clap = new ClapAVCI50(width, height);
                }
                else
                {
                    clap = new ClapAVCI100(width, height);
                }
                atom = new SpacerAtom();
            }
            else if (fourCC == "dv5n" ||
                     fourCC == "dv5p" ||
                     fourCC == "dvc " ||
                     fourCC == "dvcp" ||
                     fourCC == "dvpp" )
            {
                // The DV SD atoms take the standard, and the pixel-aspect atom also takes whether
                // the ratio is 9x16.
                colr = new ColrDvSD(IsNTSC());
                fiel = new Fiel(IsProgressive());
                pasp = new PaspDvSD(IsNTSC(), AspectIs9x16());
                clap = new ClapDvSD(IsNTSC());
                atom = new SpacerAtom();
            }

            // A fourCC that matches none of the branches, such as "mx5n", leaves all five atoms
            // null when they are added here.
            stsd.AddAtom(clap);
            stsd.AddAtom(pasp);
            stsd.AddAtom(colr);
            stsd.AddAtom(fiel);
            stsd.AddAtom(atom);

            return stsd;
        }

        /// <summary>
        /// Get fields per frame count
        /// </summary>
        /// <returns></returns>
        public override uint GetFieldsPerFrame()
        {
            // Delegates to the index reader, which holds the field count.
            return idxReader.FieldsPerFrame;
        }

        /// <summary>
        /// Set fields per frame
        /// </summary>
        /// <param name="fieldsPerFrame"></param>
        public override void SetFieldsPerFrame(uint fieldsPerFrame)
        {
            // The reader's first and last frame are copied again after the change, so the track's
            // range matches what the reader now reports.
            idxReader.FieldsPerFrame = fieldsPerFrame;
            firstFrame = idxReader.FirstFrame;
            lastFrame = idxReader.LastFrame;
        }

        /// <summary>
        /// No frames to move since this is a reference file.
        /// Create all samples in MoveSamples since not all files will be needed
        /// </summary>
        /// <param name="frameNumber"></param>
        /// <param name="location"></param>
        public override void OutputFrame(uint frameNumber, ref long location)
        {
            // Maps the frame to its chunk through the stsc atom saved by CreateStbl, so
            // OutputFrame must run after CreateStbl.
            uint chunk = stscAtom.GetChunkFromSample(frameNumber);
            // Frames must arrive in non-decreasing chunk order. The first frame seen from a later
            // chunk copies that whole chunk; frames from the same or an earlier chunk do nothing,
            // so a 15-frame chunk is copied once, on its first frame.
            if (currentChunk < chunk)
            {
                // Before the copy, the stco entry still holds the chunk's offset and length in the
                // track's own file.
                long loc = stcoAtom.GetOffset(chunk);
                uint length = stcoAtom.GetLength(chunk);
                trackStream.Seek(loc, SeekOrigin.Begin);
                // buffer must hold length bytes; the table builders track the largest chunk size
                // in maximumBufferSizeNeeded.
                int len = trackStream.Read(buffer, 0, (int)length);

                movieStream.Seek(location, SeekOrigin.Begin);
                movieStream.Write(buffer, 0, len);
                // The entry is rewritten to the chunk's new offset in the movie stream, so the
                // table points into the movie from now on.
                stcoAtom.SetOffset(chunk, location);
                // location is passed by ref, so the caller's write position moves past the chunk
                // just written.
                location = location + stcoAtom.GetLength(chunk);

                currentChunk = chunk;
            }
        }

        /// <summary>
        /// Create values for stco, stsz, and stsc based on constant bit rate values
        /// </summary>
        /// <returns></returns>
        public Stbl CreateStblFixed()
        {
            // Used when constantBitRate is true. Every frame gets sampleSize, and chunks are cut
            // every chunkSizeInFrames frames.
            uint mediaOutFrames;
            uint countOfChunks;
            long offset;
            uint firstPadding = 0;
            int actualSize;

            Stbl stbl = new Stbl();

            Stsd stsd = CreateStsd();
            Stsc stsc;
            Stts stts;
            Stsz stsz;
            Stco stco;

            // A nonzero actualSampleSize sets the on-disk frame stride. For example, actual 120512
            // against sampleSize 120000 gives a firstPadding of 512.
            if (this.actualSampleSize != 0)
            {
                actualSize = this.actualSampleSize;
                firstPadding = (uint)(actualSize - sampleSize);
            }
            else
            {
                actualSize = sampleSize;
            }

            // The trak's frame bounds are recorded on the Stbl; the last frame is the media out
            // point, not the index's last frame.
            stbl.FirstFrameInTrak = 0;
            stbl.FirstPlayableFrameInTrakShifted = GetMediaInFramesShifted();
            stbl.LastFrameInTrak = GetMediaOutFrames();
            stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();

            stts = CreateStts();
            // OutputFrame later reads the saved stsc and stco atoms to find chunks and rewrite
            // their offsets.
            stscAtom = stsc = CreateStsc(); // need to record in parent class (TrackDescription)
            stszAtom = stsz = CreateStsz(); // for CreateStbl to access Movie locations
            stcoAtom = stco = CreateStco(); // in base class

            mediaOutFrames = GetMediaOutFrames();
            // A single stts entry covers the whole track: the shifted duration of mediaOutFrames
            // divided by the unit gives the count, each with a duration of one unit.
            stts.SetUnitSize(timeShift);
            stts.AddValues((TimeShift(mediaOutFrames) / stts.GetUnitSize()), stts.GetUnitSize() );

            // Worked case: 40 frames with 15-frame chunks give n = 2 full chunks and r = 10 frames
            // left over.
            int n = (int)mediaOutFrames / (int)chunkSizeInFrames;
            int r = (int)mediaOutFrames - ( (int)chunkSizeInFrames * n );

            // With fewer frames than one chunk, n is 0 and r equals mediaOutFrames, so 10 frames
            // give the single row (1, 10, 1).
            if ((float)mediaOutFrames < chunkSizeInFrames)
            {
                stsc.AddValues(1, mediaOutFrames, 1);
                countFullChunks = 0;
                finalChunkSize = r * actualSize;
            }
            else
            {
                // The full chunks share one stsc row starting at chunk 1. A remainder adds a row
                // starting at chunk n+1, for example (3, 10, 1) for 40 frames; with no remainder,
                // finalChunkSize is not assigned.
                stsc.AddValues(1, (uint)chunkSizeInFrames, 1);
                countFullChunks = n;
                if (r > 0)
                {
                    stsc.AddValues((uint)(n + 1), (uint)r, 1);
                    finalChunkSize = r * actualSize;
                }
            }

            // The fixed size written to stsz is sampleSize, not the padded actualSize.
            stsz.sampleSize = (uint)sampleSize;
            stsz.SetNumberOfEntries(mediaOutFrames);

            offset = 0;
            // One extra chunk holds the remainder, so 40 frames give 3 chunks.
            countOfChunks = (uint)n;
            if (r > 0)
            {
                countOfChunks += 1;
            }

            // Bytes per full chunk on disk: 120000 × 15 = 1800000, which is also recorded as the
            // buffer size OutputFrame needs.
            uint chunkSize = (uint)(actualSize * chunkSizeInFrames);
            long bytesLeft = mediaOutFrames * actualSize;
            maximumBufferSizeNeeded = chunkSize;

            // Chunks are laid out back to back from offset 0. For 40 frames of 120000 bytes,
            // bytesLeft starts at 4800000, giving the entries (0, 1800000), (1800000, 1800000) and
            // (3600000, 1200000). Each offset is moved forward by firstPadding and each length is
            // reduced by it.
            for (int i = 0; i < countOfChunks; i++)
            {
                if (bytesLeft < chunkSize)
                {
                    stco.AddValues(offset + firstPadding, (uint)bytesLeft - firstPadding);
                }
                else
                {
                    stco.AddValues(offset + firstPadding, chunkSize - firstPadding);
                }

                offset = offset + chunkSize;
                bytesLeft -= chunkSize;
            }

            stbl.AddAtom(stsd);
            stbl.AddAtom(stts);
            stbl.AddAtom(stsc);
            stbl.AddAtom(stsz);
            stbl.AddAtom(stco);
            return stbl;
        }

        /// <summary>
        /// Create values for stco, stsz, and stsc based on the index of variable bit rate video
        /// </summary>
        /// <returns></returns>
        public Stbl CreateStblVariable()
        {
            // Walks the index one entry per frame, in order, from where the reader currently
            // stands. It builds the per-frame sizes and, for GOP-coded video, chunks that each
            // start at an I-frame.
            Stbl stbl = new Stbl();
            Stsc stsc;
            Stts stts;
            Stsz stsz;
            Stco stco;
            Stsd stsd;
            Ctts ctts = null;
            Cslg cslg = null;
            Stss stss = null;
            Stps stps = null;
            Sdtp sdtp = null;
            // I-frame-only tracks get chunks of chunkSizeInFrames frames and none of the ctts,
            // cslg, stss, stps or sdtp atoms. Other tracks get chunks that begin at I-frames.
            bool iFrameOnly = IsIFrameOnly();
            int bframesSeen = 0;

            stsd = CreateStsd();
            stts = CreateStts();
            stscAtom = stsc = CreateStsc(); // need to record in parent class (TrackDescription)
            stszAtom = stsz = CreateStsz(); // for CreateStbl to access Movie locations
            stcoAtom = stco = CreateStco(); // in base class

            // From here on doLargeStss is false, so stss starts with sample 1 and an stps atom is
            // created.
            doLargeStss = false;
            VideoIndexInfo indexEntry;
            long chunkOffset = 0;
            // Threshold for the sparse stss entries: the first chunk-opening I-frame past sample
            // 2000 is added, the threshold then moves to 4000, and so on.
            uint syncSample = 2000;
            uint mediaOutFrames;
            uint movieNileInFrames = firstFrame;


            stts.SetUnitSize(this.timeShift);
            // Passes the index's first frame as the minimum media in point before the duration is
            // read.
            SetMinMediaInWithFrames(movieNileInFrames);
            mediaOutFrames = GetDurationOfMedia();

            // The index's last frame converted to the movie's frame reference; it decides whether
            // the out point reaches the end of the index.
            uint allotmentEndFrame = GetReferentialToStartInFrames(idxReader.LastFrame);

            if (iFrameOnly == false)
            {
                // NTSC: .3 seconds MG overlap is common, which can cause the out point of the clip to be beyond the indexed video.
                // an out point of 0 indicates the movie generator is leaving the out point set to the end of the reference file. 
                // So, +1 for 1-based frame numbers to give mediaOutFrames one frame more.
                if (allotmentEndFrame >= GetMediaOutFrames())
                {
                    mediaOutFrames++;
                }

                // These atoms are built only for GOP-coded video.
                ctts = new Ctts();
                cslg = new CslgInterlaced();
                // A bPerIP other than 2 is passed here; after the loop the shift is set again from
                // ctts.MaxBCount.
                if (bPerIP != 2)
                {
                    cslg.SetBFrameShift(bPerIP);
                }
                // Uses mediaOutFrames after the possible extra frame added above.
                cslg.SetDisplayEndTime(TimeShift(mediaOutFrames));
                stss = new Stss();
                if (doLargeStss == false)
                {
                    stss.AddValues(1);
                    stps = new Stps();
                }
                sdtp = new Sdtp();
                // The stts count includes the extra frame when one was added.
                stts.AddValues( (TimeShift(mediaOutFrames) / stts.GetUnitSize()), stts.GetUnitSize() );
            }
            else
            {
                // I-frame-only tracks take the duration from the shifted media out point instead
                // of mediaOutFrames.
                stts.AddValues( (GetMediaOutFramesShifted() / stts.GetUnitSize()), stts.GetUnitSize() );
            }

            stsz.sampleSize = 0;    // no fixed size, using array

            // Counts frames of any picture type in the current chunk, while bytesOfIFramesInParent
            // sums their sizes and chunkOffset holds where the chunk starts.
            uint countOfIFramesInParent = 0;
            uint bytesOfIFramesInParent = 0;
            long parentOffset = 0;
            // The 1-based chunk number at which the next stsc row starts.
            uint firstChunkCount = 1;
            // Frame count of the last stsc row written in the GOP path, so a row is added only
            // when the per-chunk count changes. The I-frame-only path never updates it.
            uint lastChunkCountWritten = 0;


            // Reads exactly mediaOutFrames entries. Every frame must have an entry with a nonzero
            // size, or the build stops with QtWarningException.
            for (uint i = 0; i < mediaOutFrames; i++)
            {
                if (VideoTrackDescription.AbortIndexFileCreation)
                {
                    throw new QtWarningException("Asset being deleted.  Aborting reference file creation.");
                }
                indexEntry = idxReader.GetNext();
                if (indexEntry.frameSize == 0)
                {
                    string err = string.Format("Index entry has a zero size for frame {0}", i);
                    throw new QtWarningException(err);
                }

                // Here a chunk closes after chunkSizeInFrames frames regardless of picture type.
                // With 40 frames, chunks close at frames 15 and 30 inside the loop and the last 10
                // are written after it, giving the stsc rows (1,15,1), (2,15,1) and (3,10,1).
                if (iFrameOnly)
                {
                    stsz.AddValues(indexEntry.frameSize);
                    bytesOfIFramesInParent += indexEntry.frameSize;
                    countOfIFramesInParent++;
                    if (countOfIFramesInParent >= chunkSizeInFrames)
                    {
                        stsc.AddValues(firstChunkCount, countOfIFramesInParent, 1);
                        stco.AddValues(chunkOffset, bytesOfIFramesInParent);
                        if (bytesOfIFramesInParent > maximumBufferSizeNeeded)
                        {
                            maximumBufferSizeNeeded = bytesOfIFramesInParent;
                        }
                        bytesOfIFramesInParent = 0;
                        firstChunkCount++;
                        countOfIFramesInParent = 0;
                        // The next chunk starts right after this chunk's last frame, according to
                        // the index offsets; the first chunk starts at offset 0.
                        parentOffset = indexEntry.frameOffset + indexEntry.frameSize;
                        chunkOffset = parentOffset;
                    }
                }
                else
                {
                    // check for new parent chunk
                    if (indexEntry.pictureType == MpegPixType.IFrame && countOfIFramesInParent != 0)
                    {
                        // write parent
                        if (countOfIFramesInParent != lastChunkCountWritten)
                        {
                            // This keeps stsc run-length coded. With 15-frame GOPs, the first
                            // I-frame finds an empty chunk and writes nothing, the I-frame at
                            // frame 15 writes (1, 15, 1), and later 15-frame chunks add only stco
                            // entries.
                            stsc.AddValues(firstChunkCount, countOfIFramesInParent, 1);
                            lastChunkCountWritten = countOfIFramesInParent;
                        }
                        // Every closed chunk adds an stco entry, even when stsc gets no new row.
                        stco.AddValues(chunkOffset, bytesOfIFramesInParent);
                        if (bytesOfIFramesInParent > maximumBufferSizeNeeded)
                        {
                            maximumBufferSizeNeeded = bytesOfIFramesInParent;
                        }
                        bytesOfIFramesInParent = 0;
                        firstChunkCount++;
                        countOfIFramesInParent = 0;
                        // The new chunk begins at this I-frame's own offset in the index.
                        parentOffset = indexEntry.frameOffset;
                        chunkOffset = parentOffset;

                        // Each chunk-opening I-frame after the first is recorded as a 1-based
                        // partial sync sample.
                        if ( doLargeStss == false )
                        {
                            stps.AddValues(i + 1);
                        }

                        // Only the first chunk start past each threshold is added. For example, an
                        // I-frame at sample 2011 is added and the next threshold becomes 4000.
                        if ((i + 1) > syncSample)
                        {
                            stss.AddValues(i + 1);
                            syncSample = syncSample + 2000;
                        }
                    }

                    switch (indexEntry.pictureType)
                    {
                        case MpegPixType.IFrame:
                            sdtp.AddValues(SampleDependency.ImportantFrame);
                            if (doLargeStss)
                                stss.AddValues( i + 1 );
                            ctts.AddIorP();
                            if( bframesSeen > 0 )
                                bframesSeen = 0;
                            break;
                        case MpegPixType.PFrame:
                            sdtp.AddValues(SampleDependency.EarlierDisplyTimesAllowed);
                            ctts.AddIorP();
                            if (bframesSeen > 0)
                                bframesSeen = 0;
                            break;
                        case MpegPixType.BFrame:
                            sdtp.AddValues(SampleDependency.IsNotDependedOnByOthers);
                            bframesSeen++;
                            ctts.AddB();
                            // The counter also restarts after bPerIP B frames in a row.
                            if (bframesSeen >= bPerIP)
                                bframesSeen = 0;
                            break;
                        // Any other picture type in the index stops the build.
                        default:
                            string err = string.Format("Bad Mpeg pix type {0} in index file", indexEntry.pictureType);
                            throw new QtWarningException(err);
                    }

                    // The frame's size is added after the chunk check, so an I-frame is counted in
                    // the chunk it opens.
                    stsz.AddValues(indexEntry.frameSize);
                    bytesOfIFramesInParent += indexEntry.frameSize;
                    countOfIFramesInParent++;
                }
            }

            // The trailing partial chunk gets its stco entry here, and its own stsc row when its
            // frame count differs from the last one recorded.
            if (countOfIFramesInParent > 0)
            {
                // In the I-frame-only path lastChunkCountWritten stays 0, so a trailing chunk
                // there always gets its own row.
                if (countOfIFramesInParent != lastChunkCountWritten)
                {
                    stsc.AddValues(firstChunkCount, countOfIFramesInParent, 1);
                }
                stco.AddValues(chunkOffset, bytesOfIFramesInParent);
                if (bytesOfIFramesInParent > maximumBufferSizeNeeded)
                {
                    maximumBufferSizeNeeded = bytesOfIFramesInParent;
                }
            }

            if (ctts != null)
            {
                // AddFlush runs once after the last frame and before MaxBCount is read below.
                ctts.AddFlush();
            }

            if (cslg != null)
            {
                // cslg is non-null only when ctts was created, so ctts is not null here.
                cslg.SetBFrameShift(ctts.MaxBCount);
            }

            stbl.FirstFrameInTrak = 0;
            stbl.FirstPlayableFrameInTrakShifted = GetMediaInFramesShifted();
            // Unlike CreateStblFixed, the last frame recorded here is mediaOutFrames, which may
            // include the extra frame.
            stbl.LastFrameInTrak = mediaOutFrames;
            stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();

            // In the I-frame-only path, the atoms that were never created are passed to AddAtom as
            // null.
            stbl.AddAtom(stsd);
            stbl.AddAtom(stts);
            stbl.AddAtom(ctts);
            stbl.AddAtom(cslg);
            stbl.AddAtom(stss);
            stbl.AddAtom(stps);
            stbl.AddAtom(sdtp);
            stbl.AddAtom(stsc);
            stbl.AddAtom(stsz);
            stbl.AddAtom(stco);
            return stbl;
        }
    }
}
