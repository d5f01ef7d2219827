/*
 * These are the QuickTime atom types for a movie: one top-level MovieAtom, container atoms, sample
 * descriptions and the movie, media and track headers. MovieAtom adds up the lengths of its
 * children and writes them one after another. Each container below is told apart only by its
 * four-character code. Dref and Stsd write version/flags and an entry count ahead of their
 * sub-atoms. VideoStsd and SoundStsd instead write exactly one description entry, and that entry
 * wraps their sub-atoms as extensions. The header atoms write fields held in HdAtom (version,
 * flags, times, time scale, duration, track id) at fixed offsets from the location they are given.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Mseries.QtCreator
{
    //-====================================================================================================-//
    // Container and header atoms of the QuickTime movie. Each leaf writes its payload after the 8 byte
    // header that BaseAtom.DoOutput writes (size, four-character code); baseLength is the payload size.

    /// <summary>
    /// The whole movie file: the top-level atoms one after another, with no header of its own.
    /// </summary>
    public class MovieAtom : ContainerBaseAtom
    {
        public MovieAtom()
        {
            name = "MOVI";
        }

        /// <summary>
        /// The length is only the sum of the children, with no 8 bytes added, because the movie has
        /// no header of its own. For example, children of 20 and 1000 bytes give 1020.
        /// </summary>
        public override Int64 GetLength()
        {
            Int64 x = 0;
            foreach (BaseAtom atom in atomList)
            {
                x += atom.GetLength();
            }
            return (x);
        }

        /// <summary>
        /// Output goes straight to DoOutputFinal and skips the header-writing path that the other
        /// atoms use.
        /// </summary>
        public override Int64 DoOutput(Int64 location)
        {
            return DoOutputFinal(location);
        }
    }

    /// <summary>
    /// These containers add no fixed payload, so their content and length come only from their
    /// sub-atoms.
    /// </summary>
    public class Moov : ContainerBaseAtom { public Moov() { name = "moov"; } }
    public class Trak : ContainerBaseAtom { public Trak() { name = "trak"; } }
    public class Edts : ContainerBaseAtom { public Edts() { name = "edts"; } }
    public class Mdia : ContainerBaseAtom { public Mdia() { name = "mdia"; } }
    public class Minf : ContainerBaseAtom { public Minf() { name = "minf"; } }
    public class Dinf : ContainerBaseAtom { public Dinf() { name = "dinf"; } }
    public class Gmhd : ContainerBaseAtom { public Gmhd() { name = "gmhd"; } }
    public class Tmcd : ContainerBaseAtom { public Tmcd() { name = "tmcd"; } }
    public class Tapt : ContainerBaseAtom { public Tapt() { name = "tapt"; } }

    /// <summary>
    /// Data reference atom: version/flags, entry count, then one entry (alis) per data reference.
    /// </summary>
    public class Dref : ContainerBaseAtom
    {
        public Dref()
        {
            name = "dref";
            // This matches the two longs written by DoOutputBasicFixedPart below.
            baseLength = 8;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            // The count is read from atomList when output is written, so sub-atoms added after
            // construction are counted. Each sub-atom is one data reference entry.
            OutputLong(location + 4, atomList.Count);
            return (8);
        }
    }

    /// <summary>
    /// Sample table; the frame bounds are kept for the track and media headers.
    /// </summary>
    public class Stbl : ContainerBaseAtom
    {
        public uint FirstFrameInTrak;
        public uint LastFrameInTrak;
        public uint FirstPlayableFrameInTrakShifted;
        public uint LastPlayableFrameInTrakShifted;

        public Stbl()
        {
            name = "stbl";
        }
    }

    /// <summary>
    /// Sample description atom: version/flags and entry count; each sub-atom is one sample description.
    /// </summary>
    public class Stsd : ContainerBaseAtom
    {
        public Stsd()
        {
            name = "stsd";
            // Version/flags and entry count, as in Dref.
            baseLength = 8;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, atomList.Count);
            return (8);
        }

        /// <summary>
        /// Length of the sub-atoms, which the single-entry descriptions below hold inside their entry.
        /// </summary>
        protected Int64 SubAtomsLength()
        {
            // Adds up the full length of each sub-atom. The result is 0 when there are none.
            Int64 x = 0;
            foreach (BaseAtom atom in atomList)
            {
                x += atom.GetLength();
            }
            return (x);
        }
    }

    /// <summary>
    /// Sample description holding one image description; sub-atoms are its extensions (clap, pasp, colr, fiel).
    /// </summary>
    public class VideoStsd : Stsd
    {
        private string format = "raw ";
        private string compressorName = "";
        private uint width;
        private uint height;
        private int subVersion;
        private int subRevision;
        private int temporalQuality;
        private int spatialQuality;
        private int horizontalResolution = 72;
        private int verticalResolution = 72;
        private int dataSize;
        private int frameCount = 1;
        private int colorDepth = 24;
        private int colorTableId = 65535;

        public VideoStsd()
        {
            // 8 bytes for version/flags and the entry count, plus the 86 bytes of the single image
            // description entry.
            baseLength = 8 + 86;
        }

        public void SetFormat(string v) { format = v; }
        public void SetCompressorName(string v) { compressorName = v ?? ""; }
        public void SetWidth(uint v) { width = v; }
        public void SetHeight(uint v) { height = v; }
        public void SetSubVersion(int v) { subVersion = v; }
        public void SetSubRevision(int v) { subRevision = v; }
        public void SetTemporalQuality(int v) { temporalQuality = v; }
        public void SetSpatialQuality(int v) { spatialQuality = v; }
        public void SetHorizontalResolution(int v) { horizontalResolution = v; }
        public void SetVerticalResolution(int v) { verticalResolution = v; }
        public void SetDataSize(int v) { dataSize = v; }
        public void SetFrameCount(int v) { frameCount = v; }
        public void SetColorDepth(int v) { colorDepth = v; }
        public void SetColorTableId(int v) { colorTableId = v; }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            // The entry count is always 1, whatever atomList holds, because the sub-atoms sit
            // inside this one entry rather than forming entries of their own.
            OutputLong(location + 4, 1);
            location += 8;
            // The entry size adds the extensions. For example, sub-atoms of 32 and 16 bytes give
            // 86 + 48 = 134.
            OutputLong(location, 86 + SubAtomsLength());            // entry size, extensions included
            OutputLong(location + 4, ConvertStringToUint32(format));
            OutputLong(location + 8, 0);                             // 6 reserved bytes
            OutputTwo(location + 12, 0);
            OutputTwo(location + 14, 1);                             // data reference index
            OutputTwo(location + 16, subVersion);
            OutputTwo(location + 18, subRevision);
            OutputLong(location + 20, ConvertStringToUint32("appl"));
            OutputLong(location + 24, temporalQuality);
            OutputLong(location + 28, spatialQuality);
            OutputTwo(location + 32, width);
            OutputTwo(location + 34, height);
            // Resolutions are 16.16 fixed point, so the default 72 is written as 72 << 16 =
            // 0x00480000.
            OutputLong(location + 36, (Int64)horizontalResolution << 16);
            OutputLong(location + 40, (Int64)verticalResolution << 16);
            OutputLong(location + 44, dataSize);
            OutputTwo(location + 48, frameCount);
            // The name is cut to 31 characters so that the length byte and the text fit the
            // 32-byte field at offsets 50–81. For example, a 10-character name fills 50–60, and
            // the loop zeroes 61–81.
            string n = compressorName.Length > 31 ? compressorName.Substring(0, 31) : compressorName;
            OutputLenString(location + 50, n);                       // Pascal string in 32 bytes
            for (int i = n.Length + 1; i < 32; i++)
            {
                OutputOne(location + 50 + i, 0);
            }
            // Color depth and color table id end the 86-byte entry at offsets 82–85.
            OutputTwo(location + 82, colorDepth);
            OutputTwo(location + 84, colorTableId);
            return (8 + 86);
        }
    }

    /// <summary>
    /// Sample description holding one sound description (version 0, or version 1 with a 'wave'
    /// extension that marks little-endian samples).
    /// </summary>
    public class SoundStsd : Stsd
    {
        private string format = "sowt";
        private int version;
        private int subVersion;
        private int channelCount = 1;
        private ushort sampleSize = 16;
        private bool littleEndian;
        private int sampleRate = 48000;

        public SoundStsd()
        {
            // The base size fits a version 0 description: 8 bytes of version/flags and count plus
            // a 36-byte entry. SetVersion and SetEndian recompute it.
            baseLength = 8 + 36;
        }

        public void SetFormat(string v) { format = v; }
        /// <summary>
        /// The length is recomputed here so that GetLength and the bytes written by
        /// DoOutputBasicFixedPart stay in step with the version.
        /// </summary>
        public void SetVersion(int v) { version = v; SetBaseLength(); }
        public void SetSubVersion(int v) { subVersion = v; }
        public void SetChannelCount(int v) { channelCount = v; }
        public void SetSampleSize(ushort v) { sampleSize = v; }
        public void SetSampleRate(int v) { sampleRate = v; }

        /// <summary>
        /// Little-endian samples of a big-endian format (in24, in32) need the version 1 description and
        /// its 'wave' extension with an 'enda' atom.
        /// </summary>
        public void SetEndian(bool little)
        {
            littleEndian = little;
            if (little)
            {
                // Little-endian forces version 1. The wave extension is appended after the version
                // 1 fields.
                version = 1;
            }
            SetBaseLength();
        }

        private void SetBaseLength()
        {
            // Worked sizes: version 0 big-endian gives 44, version 1 without wave gives 60, and
            // little-endian (version 1) gives 8 + 36 + 16 + 38 = 98.
            baseLength = 8 + 36 + (version == 1 ? 16 : 0) + (littleEndian ? 38 : 0);
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            // The entry size covers everything after version/flags and count, so the version 1
            // fields and the wave extension are included. Sub-atoms are added on the next write.
            Int64 entry = baseLength - 8;
            // Integer division: 16 bits give 2 bytes and 24 bits give 3.
            int bytesPerSample = sampleSize / 8;

            OutputLong(location, 0);
            OutputLong(location + 4, 1);
            location += 8;
            OutputLong(location, entry + SubAtomsLength());
            OutputLong(location + 4, ConvertStringToUint32(format));
            OutputLong(location + 8, 0);
            OutputTwo(location + 12, 0);
            OutputTwo(location + 14, 1);                             // data reference index
            OutputTwo(location + 16, version);
            OutputTwo(location + 18, subVersion);
            OutputLong(location + 20, 0);                            // vendor
            OutputTwo(location + 24, channelCount);
            OutputTwo(location + 26, sampleSize);
            OutputTwo(location + 28, 0);                             // compression id
            OutputTwo(location + 30, 0);                             // packet size
            // The rate is 16.16 fixed point. The cast comes before the shift because 48000 << 16 =
            // 3,145,728,000 is larger than int can hold.
            OutputLong(location + 32, (Int64)sampleRate << 16);
            location += 36;
            if (version == 1)
            {
                // Version 1 fields. For 24-bit stereo they are written as 1, 3, 6 and 3.
                OutputLong(location, 1);                             // samples per packet
                OutputLong(location + 4, bytesPerSample);            // bytes per packet
                OutputLong(location + 8, bytesPerSample * channelCount);
                OutputLong(location + 12, bytesPerSample);
                location += 16;
            }
            if (littleEndian)
            {
                // The wave atom size is 38: 8 for its header, 12 for frma, 10 for enda and 8 for
                // the zero terminator atom.
                OutputLong(location, 38);
                // frma repeats the sample format, so the original format code is stored inside the
                // extension.
                OutputString(location + 4, "wave");
                OutputLong(location + 8, 12);
                OutputString(location + 12, "frma");
                OutputString(location + 16, format);
                OutputLong(location + 20, 10);
                OutputString(location + 24, "enda");
                // An enda value of 1 is the flag that marks the samples as little-endian.
                OutputTwo(location + 28, 1);
                OutputLong(location + 30, 0);                        // terminator atom
                OutputLong(location + 34, 0);
            }
            // baseLength already includes the optional version 1 fields and the wave extension.
            return (baseLength);
        }
    }

    //-====================================================================================================-//

    /// <summary>
    /// Movie header: version/flags, times, time scale, duration, rate, volume, matrix, next track id.
    /// </summary>
    public class Mvhd : HdAtom
    {
        public Mvhd()
        {
            name = "mvhd";
            // 100 bytes made of 4 version/flags, 4 creation time, 4 modification time, 4 time
            // scale, 4 duration, 4 rate, 2 volume, 10 reserved, 36 matrix, 24 of time fields and 4
            // next track id.
            baseLength = 100;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            // The version goes in the top byte and the flags in the low 24 bits of one long.
            OutputLong(location, (version << 24) | flags);
            OutputLong(location + 4, creationTime);
            OutputLong(location + 8, modificationTime);
            OutputLong(location + 12, timeScale);
            OutputLong(location + 16, duration);
            OutputLong(location + 20, 0x00010000);                   // preferred rate 1.0
            OutputTwo(location + 24, 0x0100);                        // preferred volume 1.0
            // Ten reserved bytes at offsets 26–35.
            for (int i = 26; i < 36; i++)
            {
                OutputOne(location + i, 0);
            }
            // Nine longs of the matrix at offsets 36–71.
            for (int i = 0; i < 9; i++)
            {
                OutputLong(location + 36 + i * 4, Identity[i]);
            }
            // Six zero longs at offsets 72–95.
            for (int i = 72; i < 96; i += 4)
            {
                OutputLong(location + i, 0);                         // preview, poster, selection, current time
            }
            // The next track id is this atom's trackId plus one, so a trackId of 2 writes 3.
            OutputLong(location + 96, trackId + 1);                  // next track id
            return (100);
        }

        /// <summary>
        /// The identity transformation matrix of movie and track headers.
        /// </summary>
        internal static readonly uint[] Identity = { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 };
    }

    /// <summary>
    /// Media header: version/flags, times, time scale, duration, language, quality.
    /// </summary>
    public class Mdhd : HdAtom
    {
        public Mdhd()
        {
            name = "mdhd";
            // 24 bytes: version/flags, two times, time scale, duration, then two-byte language and
            // quality.
            baseLength = 24;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, (version << 24) | flags);
            OutputLong(location + 4, creationTime);
            OutputLong(location + 8, modificationTime);
            OutputLong(location + 12, timeScale);
            OutputLong(location + 16, duration);
            OutputTwo(location + 20, 0);                             // language
            OutputTwo(location + 22, 0);                             // quality
            return (24);
        }
    }

    /// <summary>
    /// Track header: enabled, in movie, in preview and in poster; width and height in 16.16.
    /// </summary>
    public class Tkhd : HdAtom
    {
        private uint width;
        private uint height;
        private int volume;

        public Tkhd()
        {
            name = "tkhd";
            baseLength = 84;
            // The low four flag bits set the four states named in the class summary.
            flags = 0x0f;
        }

        public void SetWidthHeight(uint w, uint h)
        {
            width = w;
            height = h;
        }

        public void SetVolume(int v)
        {
            volume = v;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, (version << 24) | flags);
            OutputLong(location + 4, creationTime);
            OutputLong(location + 8, modificationTime);
            // The track id sits at offset 12 and a reserved long at 16. Unlike the movie and media
            // headers, there is no time scale.
            OutputLong(location + 12, trackId);
            OutputLong(location + 16, 0);
            OutputLong(location + 20, duration);
            // Eight reserved bytes at offsets 24–31.
            OutputLongLong(location + 24, 0);
            OutputTwo(location + 32, 0);                             // layer
            OutputTwo(location + 34, 0);                             // alternate group
            // Volume is 8.8 fixed point, so a volume of 1 is written as 0x0100.
            OutputTwo(location + 36, volume << 8);                   // 8.8 fixed
            OutputTwo(location + 38, 0);
            for (int i = 0; i < 9; i++)
            {
                OutputLong(location + 40 + i * 4, Mvhd.Identity[i]);
            }
            // Width and height are 16.16, so a width of 1920 is written as 0x07800000.
            OutputLong(location + 76, (Int64)width << 16);
            OutputLong(location + 80, (Int64)height << 16);
            return (84);
        }
    }
}
