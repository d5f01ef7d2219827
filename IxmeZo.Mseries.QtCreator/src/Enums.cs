namespace IxmeZo.Mseries.QtCreator
{
    public enum TrackType { Unknown = 0, VideoTrack, AudioTrack, TimecodeTrack }

    public enum VideoType { Unknown = 0, NTSC, PAL, NTSCProgressive, PALProgressive }

    public enum MovieStyle { UnknownStyle, AuroraStyle, K2Style, SummitStyle }

    /// <summary>
    /// Handler of the media (mhlr) or of the media's data (dhlr).
    /// </summary>
    public enum HdlrType { Mdia, Minf }

    /// <summary>
    /// MPEG picture coding types as the index file holds them.
    /// </summary>
    public enum MpegPixType { IFrame = 1, PFrame = 2, BFrame = 3 }

    /// <summary>
    /// Sample dependency flags (sdtp byte): I frames depend on no other sample; P frames depend on
    /// others and may be shown earlier than later decoded samples; B frames depend on others and no
    /// sample depends on them.
    /// </summary>
    public enum SampleDependency : byte
    {
        ImportantFrame = 0x20,
        EarlierDisplyTimesAllowed = 0x50,
        IsNotDependedOnByOthers = 0x18
    }

    /// <summary>
    /// Kind of media an index file describes (first word of its header).
    /// </summary>
    public enum MediaType : uint { Unknown = 0, Video = 1, Audio = 2 }

    /// <summary>
    /// Frame rate code of an index file header.
    /// </summary>
    public enum VioFrameRate : uint { VIO_RATE_NA = 0 }

    /// <summary>
    /// Lines per frame code of an index file header.
    /// </summary>
    public enum VioLinesPerFrame : uint { VIO_LINES_NA = 0 }

    public enum EFileAccess : uint { GenericWrite = 0x40000000 }

    public enum EFileShare : uint { Read = 0x00000001 }

    public enum ECreationDisposition : uint { CreateAlways = 2 }

    public enum EFileAttributes : uint { Normal = 0x00000080 }
}
