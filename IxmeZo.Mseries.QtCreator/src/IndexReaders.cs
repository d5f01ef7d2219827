using System;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// One frame of a video index: where the frame lies in the media file, its size and picture type.
    /// </summary>
    public struct VideoIndexInfo
    {
        public uint frameSize;
        public long frameOffset;
        public MpegPixType pictureType;
    }

    /// <summary>
    /// Video index file: the header, then from RecordOffset one 16 byte record per frame, records
    /// FirstRecord to LastRecord as far as the file holds them, little-endian: frame offset (8 bytes),
    /// frame size (4), picture type (4). Constant bit rate media (DV, AVC-Intra) needs no records.
    /// </summary>
    public class VideoIndexReader : IndexReader
    {
        private const uint RECORD_SIZE = 16;

        private uint recordCount;
        private bool isCBG;
        private uint firstFrameSize;

        /// <summary>
        /// True when every frame has one size: no records, or a second record as large as the first.
        /// </summary>
        public bool IsCBG
        {
            get { return isCBG; }
        }

        public uint FirstFrameSize
        {
            get { return firstFrameSize; }
        }

        public VideoIndexReader(string fileName)
            : base(fileName)
        {
            long inFile = Math.Max(0, (fh.Length - RecordOffset) / RECORD_SIZE);
            uint records = recordCount = (uint)Math.Min(LastRecord - FirstRecord + 1L, inFile);
            index = 0;
            if (records == 0)
            {
                isCBG = true;
                return;
            }
            VideoIndexInfo first = GetNext();
            firstFrameSize = first.frameSize;
            isCBG = records < 2 || GetNext().frameSize == firstFrameSize;
            index = 0;
        }

        /// <summary>
        /// The next frame's record; past the last record the frame size is 0.
        /// </summary>
        public VideoIndexInfo GetNext()
        {
            VideoIndexInfo info = new VideoIndexInfo();
            if (index >= recordCount || fh == null)
            {
                return info;
            }
            long pos = RecordOffset + (long)index * RECORD_SIZE;
            // the buffer holds READ_SIZE bytes of the file from offset
            if (pos < offset || pos + RECORD_SIZE > offset + READ_SIZE)
            {
                offset = (uint)pos;
                fh.Seek(offset, System.IO.SeekOrigin.Begin);
                Array.Clear(buffer, 0, buffer.Length);
                fh.Read(buffer, 0, (int)READ_SIZE);
            }
            int at = (int)(pos - offset);
            info.frameOffset = BitConverter.ToInt64(buffer, at);
            info.frameSize = BitConverter.ToUInt32(buffer, at + 8);
            info.pictureType = (MpegPixType)BitConverter.ToUInt32(buffer, at + 12);
            index++;
            return info;
        }
    }

    /// <summary>
    /// Audio index file: the header, whose word at byte 32 is the number of the first sample of the
    /// clip within the media file's first block.
    /// </summary>
    public class AudioIndexReader : IndexReader
    {
        private uint firstSampleInBlock;

        public uint FirstSampleInBlock
        {
            get { return firstSampleInBlock; }
        }

        public AudioIndexReader(string fileName)
            : base(fileName)
        {
            firstSampleInBlock = BitConverter.ToUInt32(buffer, 32);
        }
    }
}
