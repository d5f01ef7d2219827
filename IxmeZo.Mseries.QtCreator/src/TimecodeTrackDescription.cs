using System;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// Timecode of a frame as hours, minutes, seconds and frames packed one per byte (first field
    /// highest), with bit 29 marking drop frame.
    /// </summary>
    public class GvTimecode
    {
        private uint value;
        private bool progressive;
        private uint frameRate = 2997;

        public GvTimecode(uint packed)
        {
            value = packed;
        }

        public void SetProgressive(bool v)
        {
            progressive = v;
        }

        /// <summary>
        /// Frame rate in hundredths of frames per second, as the movie keeps it (2997, 2500, 5994, 5000).
        /// </summary>
        public void SetFrameRate(uint v)
        {
            frameRate = v;
        }

        public bool IsDropFrame()
        {
            return (value & 0x20000000) != 0;
        }

        /// <summary>
        /// Whole frames a second the timecode counts; an interlaced timecode counts frames, never fields.
        /// </summary>
        public uint FramesPerSecond()
        {
            uint fps = (frameRate + 50) / 100;
            if (!progressive && fps > 30)
            {
                fps /= 2;
            }
            return fps;
        }

        /// <summary>
        /// The frame number QuickTime keeps in a timecode sample; drop frame skips the first two
        /// frame numbers (four at 60) of each minute not divisible by ten.
        /// </summary>
        public uint GetQtTimecodeValue()
        {
            uint fps = FramesPerSecond();
            uint hours = (value >> 24) & 0x1f;
            uint minutes = (value >> 16) & 0xff;
            uint seconds = (value >> 8) & 0xff;
            uint frames = value & 0xff;
            uint totalMinutes = hours * 60 + minutes;
            uint count = (totalMinutes * 60 + seconds) * fps + frames;
            if (IsDropFrame())
            {
                count -= (fps / 15) * (totalMinutes - totalMinutes / 10);
            }
            return count;
        }
    }

    /// <summary>
    /// Timecode track: one sample holding the timecode of the movie's first frame, kept in the movie's
    /// own mdat.
    /// </summary>
    public class TimecodeTrackDescription : TrackDescription
    {
        private GvTimecode timecode = new GvTimecode(0);
        private bool dropFrame;
        private uint fieldsPerFrame = 2;

        public TimecodeTrackDescription(string name, string indexFile)
            : base(name, indexFile)
        {
            SetTrackAsTimecode();
            fourCC = "tmcd";
            sampleSize = 4;
            separateMdat = true;
        }

        public void SetDropFrame(bool v)
        {
            dropFrame = v;
        }

        public void SetTimecodeValue(GvTimecode tc)
        {
            timecode = tc;
        }

        public GvTimecode GetTimecodeValue()
        {
            return timecode;
        }

        public override void MakeFourCC()
        {
            fourCC = "tmcd";
            timeScale = frameRate;
        }

        public override Tapt CreateTapt()
        {
            return null;
        }

        public override uint GetFieldsPerFrame()
        {
            return fieldsPerFrame;
        }

        public override void SetFieldsPerFrame(uint v)
        {
            fieldsPerFrame = v;
        }

        /// <summary>
        /// The sample covers the track from its first playable frame; its chunk offset is set when the
        /// movie's mdat is placed.
        /// </summary>
        public override Stbl CreateStbl()
        {
            Stbl stbl = new Stbl();
            Stsd stsd = CreateStsd();
            Stts stts = CreateStts();
            stscAtom = CreateStsc();
            stszAtom = CreateStsz();
            stcoAtom = CreateStco();

            stbl.FirstFrameInTrak = 0;
            stbl.LastFrameInTrak = GetDuration();
            stbl.FirstPlayableFrameInTrakShifted = 0;
            stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();

            timecode.SetFrameRate(frameRate);
            stsd.AddAtom(new TimecodeSampleDescription(dropFrame, timeScale, timeShift * ((frameRate + 50) / 100) / timecode.FramesPerSecond(), timecode.FramesPerSecond()));
            stts.SetUnitSize(timeShift);
            stts.AddValues(1, GetDurationShifted());
            stscAtom.AddValues(1, 1, 1);
            stszAtom.sampleSize = 4;
            stszAtom.SetNumberOfEntries(1);
            stcoAtom.AddValues(0, 4);

            stbl.AddAtom(stsd);
            stbl.AddAtom(stts);
            stbl.AddAtom(stscAtom);
            stbl.AddAtom(stszAtom);
            stbl.AddAtom(stcoAtom);
            return stbl;
        }

        /// <summary>
        /// The sample is already in the movie.
        /// </summary>
        public override void OutputFrame(uint frameNumber, ref Int64 location)
        {
        }

        public override void CloseFile()
        {
        }

        /// <summary>
        /// Timecode sample description: flags (drop frame, 24 hour wrap), time scale, frame duration and
        /// frames per second.
        /// </summary>
        private class TimecodeSampleDescription : BaseAtom
        {
            private uint flags;
            private uint scale;
            private uint frameDuration;
            private uint frames;

            public TimecodeSampleDescription(bool drop, uint scale, uint frameDuration, uint frames)
            {
                name = "tmcd";
                baseLength = 26;
                flags = (drop ? 1u : 0u) | 2u;
                this.scale = scale;
                this.frameDuration = frameDuration;
                this.frames = frames;
            }

            public override Int64 DoOutputBasicFixedPart(Int64 location)
            {
                OutputLong(location, 0);
                OutputTwo(location + 4, 0);
                OutputTwo(location + 6, 1);                          // data reference index
                OutputLong(location + 8, 0);
                OutputLong(location + 12, flags);
                OutputLong(location + 16, scale);
                OutputLong(location + 20, frameDuration);
                OutputOne(location + 24, frames);
                OutputOne(location + 25, 0);
                return (26);
            }
        }
    }
}
