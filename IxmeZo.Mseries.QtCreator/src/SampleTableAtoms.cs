using System;
using System.Collections.Generic;

namespace IxmeZo.Mseries.QtCreator
{
    //-====================================================================================================-//
    // Sample table atoms: each is version/flags, an entry count and its entries.

    /// <summary>
    /// Time to sample: runs of (sample count, sample duration).
    /// </summary>
    public class Stts : BaseAtom
    {
        private uint unitSize = 1;
        private List<uint[]> entries = new List<uint[]>();

        public Stts()
        {
            name = "stts";
            baseLength = 8;
        }

        public void SetUnitSize(uint v)
        {
            unitSize = v;
        }

        public uint GetUnitSize()
        {
            return unitSize;
        }

        public void AddValues(uint count, uint dur)
        {
            entries.Add(new uint[] { count, dur });
            baseLength += 8;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                OutputLong(location + 8 + i * 8, entries[i][0]);
                OutputLong(location + 12 + i * 8, entries[i][1]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Sample to chunk: (first chunk, samples per chunk, sample description id), chunks numbered from 1.
    /// </summary>
    public class Stsc : BaseAtom
    {
        private List<uint[]> entries = new List<uint[]>();

        public Stsc()
        {
            name = "stsc";
            baseLength = 8;
        }

        public void AddValues(uint first, uint n, uint desc)
        {
            entries.Add(new uint[] { first, n, desc });
            baseLength += 12;
        }

        /// <summary>
        /// The chunk, counted from 0 as the chunk offset table counts, that holds sample (from 0).
        /// </summary>
        public uint GetChunkFromSample(uint sample)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                uint perChunk = entries[i][1];
                uint chunk = entries[i][0] - 1;
                if (i + 1 == entries.Count || perChunk == 0)
                {
                    return perChunk == 0 ? chunk : chunk + sample / perChunk;
                }
                ulong samplesInRun = (ulong)(entries[i + 1][0] - entries[i][0]) * perChunk;
                if (sample < samplesInRun)
                {
                    return chunk + sample / perChunk;
                }
                sample -= (uint)samplesInRun;
            }
            return 0;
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
    /// Sample sizes: one size for all samples (sampleSize), or a table when sampleSize is 0.
    /// </summary>
    public class Stsz : BaseAtom
    {
        public uint sampleSize;
        private uint numberOfEntries;
        private List<uint> sizes = new List<uint>();

        public Stsz()
        {
            name = "stsz";
            baseLength = 12;
        }

        public void SetNumberOfEntries(uint n)
        {
            numberOfEntries = n;
        }

        public void AddValues(uint size)
        {
            sizes.Add(size);
            numberOfEntries = (uint)sizes.Count;
            baseLength += 4;
        }

        public uint NumberOfFrames()
        {
            return numberOfEntries;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, sampleSize);
            OutputLong(location + 8, numberOfEntries);
            for (int i = 0; i < sizes.Count; i++)
            {
                OutputLong(location + 12 + i * 4, sizes[i]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Chunk offsets, 64 bit ('co64'), so media files past 4 GB can be referenced. The length of each
    /// chunk is kept for copying and is not written.
    /// </summary>
    public class Stco : BaseAtom
    {
        private List<long> offsets = new List<long>();
        private List<uint> lengths = new List<uint>();

        public Stco()
        {
            name = "co64";
            baseLength = 8;
        }

        public void AddValues(long off, uint len)
        {
            offsets.Add(off);
            lengths.Add(len);
            baseLength += 8;
        }

        public long GetOffset(uint chunk)
        {
            return offsets[(int)chunk];
        }

        public uint GetLength(uint chunk)
        {
            return lengths[(int)chunk];
        }

        public void SetOffset(uint chunk, long off)
        {
            offsets[(int)chunk] = off;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, offsets.Count);
            for (int i = 0; i < offsets.Count; i++)
            {
                OutputLongLong(location + 8 + i * 8, offsets[i]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Sync sample table: sample numbers (from 1).
    /// </summary>
    public class Stss : BaseAtom
    {
        private List<uint> samples = new List<uint>();

        public Stss()
        {
            name = "stss";
            baseLength = 8;
        }

        public void AddValues(uint sample)
        {
            samples.Add(sample);
            baseLength += 4;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, samples.Count);
            for (int i = 0; i < samples.Count; i++)
            {
                OutputLong(location + 8 + i * 4, samples[i]);
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Partial sync samples (open GOP I frames), laid out as the sync sample table.
    /// </summary>
    public class Stps : Stss
    {
        public Stps()
        {
            name = "stps";
        }
    }

    /// <summary>
    /// Sample dependency flags, one byte per sample.
    /// </summary>
    public class Sdtp : BaseAtom
    {
        private List<byte> flags = new List<byte>();

        public Sdtp()
        {
            name = "sdtp";
            baseLength = 4;
        }

        public void AddValues(SampleDependency v)
        {
            flags.Add((byte)v);
            baseLength += 1;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputByteArray(location + 4, flags.ToArray());
            return (baseLength);
        }
    }

    /// <summary>
    /// Composition offsets (version 1, signed) of MPEG samples in decode order: an I or P frame is shown
    /// after the B frames that follow it, each B frame one frame earlier than it is decoded.
    /// </summary>
    public class Ctts : BaseAtom
    {
        /// <summary>
        /// Ticks per frame, the movie's time shift.
        /// </summary>
        public const int FrameTicks = 100;

        public int MaxBCount;
        private List<int> offsets = new List<int>();
        private int anchor = -1;
        private int bRun;

        public Ctts()
        {
            name = "ctts";
            baseLength = 8;
        }

        public void AddIorP()
        {
            AddFlush();
            anchor = offsets.Count;
            offsets.Add(0);
        }

        public void AddB()
        {
            offsets.Add(-1);
            bRun++;
        }

        public void AddFlush()
        {
            if (anchor >= 0)
            {
                offsets[anchor] = bRun;
            }
            MaxBCount = Math.Max(MaxBCount, bRun);
            anchor = -1;
            bRun = 0;
            baseLength = 8 + 8 * Runs().Count;
        }

        private List<int[]> Runs()
        {
            List<int[]> runs = new List<int[]>();
            foreach (int o in offsets)
            {
                if (runs.Count > 0 && runs[runs.Count - 1][1] == o)
                    runs[runs.Count - 1][0]++;
                else
                    runs.Add(new int[] { 1, o });
            }
            return runs;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            List<int[]> runs = Runs();
            OutputLong(location, 0x01000000);
            OutputLong(location + 4, runs.Count);
            for (int i = 0; i < runs.Count; i++)
            {
                OutputLong(location + 8 + i * 8, runs[i][0]);
                OutputLong(location + 12 + i * 8, (uint)(runs[i][1] * FrameTicks));
            }
            return (baseLength);
        }
    }

    /// <summary>
    /// Composition shift least greatest: B frames are shown one frame before they are decoded and an
    /// anchor at most BFrameShift frames after.
    /// </summary>
    public class Cslg : BaseAtom
    {
        protected int bFrameShift = 1;
        private uint displayEndTime;

        public Cslg()
        {
            name = "cslg";
            baseLength = 24;
        }

        public void SetBFrameShift(int v)
        {
            bFrameShift = v;
        }

        public void SetDisplayEndTime(uint v)
        {
            displayEndTime = v;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, Ctts.FrameTicks);                        // composition to decode shift
            OutputLong(location + 8, unchecked((uint)-Ctts.FrameTicks));                // least delta
            OutputLong(location + 12, (uint)(bFrameShift * Ctts.FrameTicks)); // greatest delta
            OutputLong(location + 16, 0);                                     // composition start
            OutputLong(location + 20, displayEndTime);
            return (24);
        }
    }

    /// <summary>
    /// Composition shift of interlaced long-GOP MPEG, two B frames per anchor unless set.
    /// </summary>
    public class CslgInterlaced : Cslg
    {
        public CslgInterlaced()
        {
            bFrameShift = 2;
        }
    }
}
