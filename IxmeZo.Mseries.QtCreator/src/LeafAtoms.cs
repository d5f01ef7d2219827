using System;
using System.Collections.Generic;

namespace IxmeZo.Mseries.QtCreator
{
    //-====================================================================================================-//
    // Leaf atoms of the movie, media information and data reference.

    /// <summary>
    /// File type: QuickTime brand.
    /// </summary>
    public class Ftyp : BaseAtom
    {
        public Ftyp()
        {
            name = "ftyp";
            baseLength = 12;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputString(location, "qt  ");
            OutputLong(location + 4, 0x20050300);
            OutputString(location + 8, "qt  ");
            return (12);
        }
    }

    /// <summary>
    /// Empty atom that leaves room for a 64 bit size of the mdat that follows it.
    /// </summary>
    public class Wide : BaseAtom
    {
        public Wide()
        {
            name = "wide";
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            return (0);
        }
    }

    /// <summary>
    /// Free space of a set length (zero bytes).
    /// </summary>
    public class Free : BaseAtom
    {
        public Free()
        {
            name = "free";
        }

        public void SetLength(uint v)
        {
            baseLength = v;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            Array.Clear(outputBuffer, (int)location, (int)baseLength);
            return (baseLength);
        }
    }

    /// <summary>
    /// Zero terminator after the extensions of an image description (four zero bytes, no header).
    /// </summary>
    public class SpacerAtom : BaseAtom
    {
        public SpacerAtom()
        {
            name = "    ";
        }

        public override Int64 GetLength()
        {
            return (4);
        }

        public override Int64 DoOutput(Int64 location)
        {
            OutputLong(location, 0);
            return (4);
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            return (0);
        }
    }

    /// <summary>
    /// Initial object descriptor: no profile required for any stream.
    /// </summary>
    public class IodsAtom : BaseAtom
    {
        public IodsAtom()
        {
            name = "iods";
            baseLength = 13;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputOne(location + 4, 0x10);                           // MP4_IOD tag
            OutputOne(location + 5, 7);
            OutputTwo(location + 6, 0x004f);                         // object descriptor id 1, no URL
            for (int i = 8; i < 13; i++)
            {
                OutputOne(location + i, 0xff);                       // OD, scene, audio, visual, graphics profiles
            }
            return (13);
        }
    }

    /// <summary>
    /// Video media information header: dither copy graphics mode.
    /// </summary>
    public class Vmhd : BaseAtom
    {
        public Vmhd()
        {
            name = "vmhd";
            baseLength = 12;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 1);                                 // flags: no lean ahead
            OutputTwo(location + 4, 0x40);
            OutputTwo(location + 6, 0x8000);
            OutputTwo(location + 8, 0x8000);
            OutputTwo(location + 10, 0x8000);
            return (12);
        }
    }

    /// <summary>
    /// Sound media information header: centred balance.
    /// </summary>
    public class Smhd : BaseAtom
    {
        public Smhd()
        {
            name = "smhd";
            baseLength = 8;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, 0);
            return (8);
        }
    }

    /// <summary>
    /// Base media information of the timecode track.
    /// </summary>
    public class Gmin : BaseAtom
    {
        public Gmin()
        {
            name = "gmin";
            baseLength = 16;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputTwo(location + 4, 0x40);
            OutputTwo(location + 6, 0x8000);
            OutputTwo(location + 8, 0x8000);
            OutputTwo(location + 10, 0x8000);
            OutputTwo(location + 12, 0);                             // balance
            OutputTwo(location + 14, 0);
            return (16);
        }
    }

    /// <summary>
    /// Timecode media information ('tcmi'): text font, face, size and colours, font name.
    /// </summary>
    public class Tmci : BaseAtom
    {
        private const string FontName = "Helvetica";

        public Tmci()
        {
            name = "tcmi";
            baseLength = 24 + 1 + FontName.Length;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputTwo(location + 4, 0);                              // font
            OutputTwo(location + 6, 0);                              // face
            OutputTwo(location + 8, 12);                             // size
            OutputTwo(location + 10, 0);
            OutputTwo(location + 12, 0);                             // text colour black
            OutputTwo(location + 14, 0);
            OutputTwo(location + 16, 0);
            OutputTwo(location + 18, 0xffff);                        // background white
            OutputTwo(location + 20, 0xffff);
            OutputTwo(location + 22, 0xffff);
            OutputLenString(location + 24, FontName);
            return (baseLength);
        }
    }

    /// <summary>
    /// Media data held in the movie itself (the timecode samples). The chunk offset tables that
    /// point into it get their offsets once the place of the mdat in the file is known.
    /// </summary>
    public class Mdat : BaseAtom
    {
        private List<uint> data = new List<uint>();
        private List<KeyValuePair<Stco, long>> fixUpList = new List<KeyValuePair<Stco, long>>();

        public Mdat()
        {
            name = "mdat";
        }

        public void AddData(uint v)
        {
            data.Add(v);
            baseLength += 4;
        }

        /// <summary>
        /// The table's first chunk is the data added last.
        /// </summary>
        public void AddToFixUpList(Stco stco)
        {
            fixUpList.Add(new KeyValuePair<Stco, long>(stco, baseLength - 4));
        }

        /// <summary>
        /// Points each queued table at its data, given the file offset of the first data byte.
        /// </summary>
        public void FixUpOffsets(long dataStart)
        {
            foreach (KeyValuePair<Stco, long> fix in fixUpList)
            {
                fix.Key.SetOffset(0, dataStart + fix.Value);
            }
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            for (int i = 0; i < data.Count; i++)
            {
                OutputLong(location + i * 4, data[i]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Edit list: one entry per edit (track duration, media time, media rate 16.16).
    /// </summary>
    public class Elst : BaseAtom
    {
        private List<uint[]> entries = new List<uint[]>();

        public Elst()
        {
            name = "elst";
            baseLength = 8;
        }

        public void AddValues(uint dur, uint time, uint rate)
        {
            entries.Add(new uint[] { dur, time, rate });
            baseLength += 12;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                OutputLong(location + 8 + i * 12, entries[i][0]);
                OutputLong(location + 12 + i * 12, entries[i][1]);
                OutputLong(location + 16 + i * 12, entries[i][2]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Handler reference: a media handler (mhlr) in mdia, a data handler (dhlr, alias) in minf.
    /// </summary>
    public class Hdlr : BaseAtom
    {
        private HdlrType hdlrType;
        private string subType;
        private string componentName;
        private uint componentFlags;
        private uint componentFlagsMask;

        public Hdlr(HdlrType t)
        {
            name = "hdlr";
            hdlrType = t;
            SetType(TrackType.Unknown);
        }

        public void SetType(TrackType t)
        {
            switch (t)
            {
                case TrackType.VideoTrack:
                    subType = "vide";
                    componentName = "Video Media Handler";
                    break;
                case TrackType.AudioTrack:
                    subType = "soun";
                    componentName = "Sound Media Handler";
                    break;
                case TrackType.TimecodeTrack:
                    subType = "tmcd";
                    componentName = "Time Code Media Handler";
                    break;
                default:
                    subType = "alis";
                    componentName = "Alias Data Handler";
                    break;
            }
            baseLength = 24 + 1 + componentName.Length;
        }

        public void SetComponentFlags(uint v)
        {
            componentFlags = v;
        }

        public void SetComponentFlagsMask(uint v)
        {
            componentFlagsMask = v;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputString(location + 4, hdlrType == HdlrType.Mdia ? "mhlr" : "dhlr");
            OutputString(location + 8, subType);
            OutputString(location + 12, "appl");
            OutputLong(location + 16, componentFlags);
            OutputLong(location + 20, componentFlagsMask);
            OutputLenString(location + 24, componentName);
            return (baseLength);
        }
    }

    /// <summary>
    /// Alias data reference. Alis() refers to the movie file itself (flag 1); Alis(track, movie)
    /// holds an alias record for the track's media file, with the levels from the movie's folder
    /// to the media file's folder and the absolute path ("Volume:dir:file").
    /// </summary>
    public class Alis : BaseAtom
    {
        private byte[] record;

        public Alis()
        {
            name = "alis";
            baseLength = 4;
        }

        public Alis(string track, string movie)
        {
            name = "alis";
            record = MakeAliasRecord(track, movie);
            baseLength = 4 + record.Length;
        }

        private static byte[] MakeAliasRecord(string track, string movie)
        {
            string[] target = track.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] from = movie.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string fileName = target[target.Length - 1];
            string volume = target[0].EndsWith(":") ? target[0].TrimEnd(':') : "";
            int first = volume.Length > 0 ? 1 : 0;
            string path = volume + ":" + string.Join(":", target, first, target.Length - first);
            string parent = target.Length > 1 ? target[target.Length - 2] : "";

            // levels up from the movie's folder to the common folder, and down to the media's folder
            int common = 0;
            while (common < target.Length - 1 && common < from.Length - 1 &&
                   string.Equals(target[common], from[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }
            int nlvlFrom = from.Length - 1 - common + 1;
            int nlvlTo = target.Length - 1 - common + 1;

            List<byte> r = new List<byte>(new byte[150]);
            byte[] p = System.Text.Encoding.UTF8.GetBytes(parent);
            byte[] a = System.Text.Encoding.UTF8.GetBytes(path);
            AddExtra(r, 0, p);
            AddExtra(r, 2, a);
            AddExtra(r, -1, new byte[0]);
            byte[] b = r.ToArray();

            PutTwo(b, 4, b.Length);                                  // record size
            PutTwo(b, 6, 2);                                         // version
            PutTwo(b, 8, 0);                                         // kind: file
            PutString(b, 10, volume, 27);
            PutTwo(b, 42, 0x482b);                                   // volume signature H+
            PutTwo(b, 44, 0);                                        // fixed disk
            PutString(b, 50, fileName, 63);
            PutTwo(b, 130, nlvlFrom);
            PutTwo(b, 132, nlvlTo);
            return b;
        }

        private static void AddExtra(List<byte> r, int type, byte[] v)
        {
            r.Add((byte)(type >> 8));
            r.Add((byte)type);
            r.Add((byte)(v.Length >> 8));
            r.Add((byte)v.Length);
            r.AddRange(v);
            if ((v.Length & 1) != 0)
            {
                r.Add(0);
            }
        }

        private static void PutTwo(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 8);
            b[at + 1] = (byte)v;
        }

        private static void PutString(byte[] b, int at, string v, int max)
        {
            byte[] s = System.Text.Encoding.UTF8.GetBytes(v);
            int n = Math.Min(s.Length, max);
            b[at] = (byte)n;
            Array.Copy(s, 0, b, at + 1, n);
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, record == null ? 1 : 0);            // flag 1: data in this file
            if (record != null)
            {
                OutputByteArray(location + 4, record);
            }
            return (baseLength);
        }
    }
}
