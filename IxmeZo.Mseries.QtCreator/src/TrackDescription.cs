using System;
using System.Collections.Generic;
using System.IO;

namespace IxmeZo.Mseries.QtCreator
{
    //-====================================================================================================-//

    //-----//
    public abstract class TrackDescription
    {
        public string trackName;     // what's in the track
        public TrackType trackType;  // is this a V, A or TC track?
        public VideoType formatType; // is this a PAL/NTSC track?
        public string mediaType;     // what media codec is this track describing?
        public int sampleSize;       // what's the sample size for the data in this track

        // in, out, and duration points
        public uint mediaIn;
        public uint mediaOut;
        public uint minMediaIn;
        public uint maxMediaOut;

        public uint frameRate;  // what frame rate are we running at (frames per second)
        public string fourCC;   // what is the quicktime four char codeword for the media

        // these are used for video and audio
        public uint timeScale;    // what is the timescale we should use?
        public uint height;       // what is the height of the active picture?
        public uint width;        // what is the width of the active picture?

        public uint elstLength; // how long is the edit that covers this track?
        public string compressorName;  // 'quicktime' reads this

        public DateTime creationTime;       // created date of track
        public DateTime modificationTime;   // modified date of track

        /// <summary>
        /// Frame counts are multiplied by this to get ticks; with 100, frame 25 is tick 2500.
        /// </summary>
        public uint timeShift = 100;       // how many ticks per frame - keep all data in ticks internally

        public Stsc stscAtom;
        public Stco stcoAtom;
        public Stsz stszAtom;

        public bool inProgress = false;
        public uint extensionFrames = 0;
        /// <summary>
        /// Only applied when inProgress is set and no extension is requested; 120 frames becomes
        /// 240 fields trimmed from the out point.
        /// </summary>
        public uint marginFrames = 120; // wait 2 seconds before assuming the ending frame of an in progress recording has been written
        public bool separateMdat;
        public bool makeRef = true;

        //-----//
        public int chunkSizeInBytes;
        public int finalChunkSize;
        public float chunkSizeInFrames;
        public int countFullChunks;

        //-----//
        public float nextFrameOutputPos = 0.0f;
        public int nextOutputChunk = 0;

        //-----//
		public string trackIndexName;
        protected System.IO.FileStream movieStream; // handle to the shared quicktime file
		protected System.IO.FileStream trackStream; // handle to the input media file 

		//-----// 
		protected uint maximumBufferSizeNeeded; // bytes
		protected byte[] buffer;

		// cursor positions in the file reading process
		protected uint firstFrame;
		protected uint lastFrame;

        //-====================================================================================================-//

        public TrackDescription(string name, string indexFile)
        {
            this.trackName = name;

            if (indexFile == null)
            {
                // Create .idx string name if none specified
                string structuredName = name;
                // LastIndexOf returns -1 when the name has no dot, and Remove(-1, 1) then throws,
                // so a name without an extension must come with an explicit index file.
                int index = name.LastIndexOf('.');
                // The last dot becomes an underscore and ".idx" is appended, so "clip.wav" maps to
                // "clip_wav.idx".
                structuredName = name.Remove(index, 1);
                structuredName = structuredName.Insert(index, "_");
                trackIndexName = string.Format("{0}{1}", structuredName, ".idx");
            }
            else
            {
                trackIndexName = indexFile;
            }

            // Both paths are normalised to backslashes before any file is opened, so the index
            // reader and OpenMediaFile see the same form.
            FixupFileNames();
        }

        private void FixupFileNames()
        {
            String s;

            // convert / to \ so file open works
            s = trackIndexName.Replace('/', '\\');
            trackIndexName = s;
            s = trackName.Replace('/', '\\');
            trackName = s;
        }

        // Yeah, you can set these and they will tell you later what
        // they say about themselves, but if you are foolish enough
        // to do that you risk generating an output quickTime file
        // that is not valid.
        public void SetTrackAsVideo()
        {
            this.trackType = TrackType.VideoTrack;
        }

        public void SetTrackAsAudio()
        {
            this.trackType = TrackType.AudioTrack;
        }

        public void SetTrackAsTimecode()
        {
            this.trackType = TrackType.TimecodeTrack;
        }

        public void SetMediaIn(uint v1)
        {
            this.mediaIn = v1;
        }

        public void SetMediaOut(uint v1)
        {
            this.mediaOut = v1;
        }

        public void SetMinMediaIn(uint v1)
        {
            this.minMediaIn = v1;
        }

        public void SetMaxMediaOut(uint v1)
        {
            this.maxMediaOut = v1;
        }

        /// <summary>
        /// maxMediaOut is held in fields for interlaced media and in frames otherwise, so only the
        /// interlaced case is halved.
        /// </summary>
        public uint GetMaxMediaOutFrames()
        {
            if (this.IsInterlaced() == true)
                return ((maxMediaOut / 2));
            else
                return ((maxMediaOut));
        }

        // Takes a frame number and adjusts it to the field relative
        // time for interlaced video; progressive stays in frames.
        public void SetMinMediaInWithFrames(uint frames)
        {
            if (this.IsInterlaced() == true)
                SetMinMediaIn(2 * frames);
            else
                SetMinMediaIn(frames);
        }

        // Takes a frame number and adjusts it to the field relative
        // time for interlaced video; progressive stays in frames.
        public void SetMediaOutWithFrames(uint frames)
        {
            if (this.IsInterlaced() == true)
                SetMediaOut(2 * frames);
            else
                SetMediaOut(frames);
        }

        // Converts from mediaIn coordinates into local coordinates in fields
        public uint GetReferentialToStartInFields(uint field)
        {
            // The result is always in fields, so a progressive frame offset is doubled; a field
            // below minMediaIn wraps around as unsigned.
            if (this.IsInterlaced() == true)
                return (field - minMediaIn);
            else
                return ((field - minMediaIn) * 2);
        }

        // Converts from mediaIn coordinates into local coordinates
        public uint GetReferentialToStartInFrames(uint v1)
        {
            // An interlaced track keeps minMediaIn in fields, so it is halved to frames.
            if (this.IsInterlaced() == true)
                return (v1 - minMediaIn / 2);
            else
                return (v1 - minMediaIn);
        }

        public uint GetMediaInFields()
        {
            if (this.IsInterlaced() == true)
                return ((mediaIn - minMediaIn));
            else
                return ((mediaIn - minMediaIn) * 2);
        }

        public uint GetMediaInFrames()
        {
            if (this.IsInterlaced() == true)
                return ((mediaIn - minMediaIn) / 2);
            else
                return ((mediaIn - minMediaIn));
        }

        /// <summary>
        /// Unsigned multiply with no overflow check; large frame counts times the tick factor wrap
        /// silently.
        /// </summary>
        public uint TimeShift(uint v)
        {
            return ((uint)(v * (uint)timeShift));
        }

        public uint GetMediaInFramesShifted()
        {
            return TimeShift(GetMediaInFrames());
        }

        /// <summary>
        /// Out point in fields relative to minMediaIn, with any extension or in-progress margin
        /// applied.
        /// </summary>
        public uint GetMediaOutFields()
        {
            uint t = 0;
            uint extraMarginFields = 0;
            uint extraExtensionFields = 0;

            // Compute out point in track referential, but not yet any margins
            t = mediaOut - minMediaIn;

            // For progressive media each frame counts as two fields
            if (IsInterlaced() == false)
            {
                // field rate is 2 times the number of frames
                t *= 2;                                 // align to fields
            }

            // This handles the margin request for recordings still in progress
            if (inProgress == true)
            {
                extraMarginFields = marginFrames * 2;           // convert to fields
                extraExtensionFields = extensionFrames * 2;     // convert to fields
            }

            // An extension takes priority over the margin: with extensionFrames set the margin is
            // never subtracted, and without inProgress the extension adds zero fields.
            if (extensionFrames > 0)
            {
                // Extend media only when there's a request to do so
                t += extraExtensionFields;                    // trailing edge is beyond what we know
            }
            else if(extraMarginFields > 0)
            {
                // Don't allow earlier-than-0-start
                if (t < extraMarginFields)
                {
                    t = 0;
                }
                else
                {
                    t -= extraMarginFields;
                }
            }
            return t;
        }

        public uint GetMediaOutFrames()
        {
            // Odd field counts round down, so a trailing half frame is dropped.
            return GetMediaOutFields() / 2; 
        }

        public uint GetMediaOutFramesShifted()
        {
            return TimeShift(GetMediaOutFrames());
        }

        public uint GetDuration()
        {
            // Assumes the out point is not before the in point; otherwise the unsigned result
            // wraps.
            return (GetMediaOutFrames()) - GetMediaInFrames();
        }

        /// <summary>
        /// Returns the length of the media described by this track description.
        /// </summary>
        public uint GetDurationOfMedia()
        {
            return (this.GetMediaOutFrames());
        }

        /// <summary>
        /// Gets the number of frames that are in the 'physical' media file.
        /// </summary>
        public virtual uint GetActualMediaDuration()
        {
            if (this.stszAtom == null)
            {
                throw new QtErrorException("GetActualMediaDuration can't be called, bad software code");
            }

            return (this.stszAtom.NumberOfFrames());
        }

        public uint GetDurationShifted()
        {
            return TimeShift(GetDuration());
        }

        public void SetExtensionLength(uint v)
        {
            extensionFrames = v;
        }

        public void SetTimeUnits(uint v1)
        {
            this.timeShift = v1;
        }

        public uint GetTimeUnits()
        {
            return this.timeShift;
        }

        public void SetMediaType(string v1)
        {
            // by default, use the textual name from Capture for readibility
            this.mediaType = v1;
        }

        public bool IsProgressive()
        {
            if (this.formatType == VideoType.NTSCProgressive ||
                this.formatType == VideoType.PALProgressive)
                return (true);
            else
                return (false);
        }

        public bool IsInterlaced()
        {
            // A zero format type counts as neither interlaced nor progressive, so the frame/field
            // helpers treat it as progressive.
            if (this.formatType == 0)
                return (false);
            else
                return (!IsProgressive());
        }

        public bool IsNTSC()
        {
            if (this.formatType == VideoType.NTSCProgressive ||
                this.formatType == VideoType.NTSC)
                return (true);
            else
                return (false);
        }

        public bool IsPAL()
        {
            // Like IsInterlaced, a zero format type is excluded before negating IsNTSC.
            if (this.formatType == 0)
                return (false);
            else
                return (!IsNTSC());
        }

        /// <summary>
        /// All of mediaType, formatType and trackType must be set; MakeFourCC silently does nothing
        /// until then.
        /// </summary>
        protected bool ReadyToMakeFourCC()
        {
            // this means all the local values are currently in the class
            if (mediaType == null)
                return (false);

            if (mediaType.Length <= 0)
                return (false);

            if (this.formatType == 0)
                return (false);

            if (this.trackType == 0)
                return (false);

            return (true);
        }

        public void SetCreationTime(DateTime t)
        {
            this.creationTime = t;
        }

        public void SetModificationTime(DateTime t)
        {
            this.modificationTime = t;
        }

		// Turn the readable track information into a Quicktime 4 character codeword
		public abstract void MakeFourCC();

        public virtual void PostProcess()
        {
        }

		public abstract Tapt CreateTapt();

        // Build the sample table atom holding the index information for this track
        public abstract Stbl CreateStbl();

        public abstract uint GetFieldsPerFrame();

        public abstract void SetFieldsPerFrame(uint fieldsPerFrame);

        // Create the sample description atom
        public virtual Stsd CreateStsd()
        {
            return new Stsd();
        }

        /// <summary>
        /// Create the time sample descriptor atom
        /// </summary>
        public virtual Stts CreateStts()
        {
            return new Stts();
        }

        /// <summary>
        /// Create the sample to chunk atom
        /// </summary>
        public virtual Stsc CreateStsc()
        {
            return new Stsc();
        }

        /// <summary>
        /// Create the sample size atom
        /// </summary>
        public virtual Stsz CreateStsz()
        {
            return new Stsz();
        }

        /// <summary>
        /// create the chunk offset atom - the actual offset value is copied in as the 
        /// file is processed - we initially dont know where the media data atom will 
        /// actually reside...
        /// </summary>
        public virtual Stco CreateStco()
        {
            return new Stco();
        }



        //-----------------------//
        
        public void SetFileHandle(System.IO.FileStream fh)
		{
			this.movieStream = fh;
		}


        // Open the local data file and set up the local buffer based on what we've
        // computed so far from the media track - we vend the data for this track from here
        // based on the chunkOffset calculations in the Stco (chunk offset atom) which describe
        // where the media for this track is in the file we are computing...
		public void OpenMediaFile(System.IO.FileStream movieHandle)
		{
			this.movieStream = movieHandle;
			String fileName;

            fileName = trackName;

			try
			{
				trackStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				// The buffer is sized from maximumBufferSizeNeeded, so CreateStbl must have run
				// first or the buffer is zero length.
				buffer = new byte[maximumBufferSizeNeeded];
			}
			catch
			{
				throw new QtWarningException("Can't open media file " + fileName);
			}
		}

		public void CloseMediaFile()
		{
			if( trackStream != null)
			{
				trackStream.Close();
			}
		}

		// This is the little function that does all the hard work - outputs the actual frame
		// data in whatever way is appropriate for making a legal Quicktime file out of the
		// video and audio media data that Xcpt supplied us with and in the file we were
		// just asked to create.
		public abstract void OutputFrame(uint frameNumber, ref Int64 location);

        public abstract void CloseFile();

	}

    //-====================================================================================================-//
    // Audio track description, handles resolving all media back to PCM based audio
    // which is the ONLY media that is supplied to this library from Capture.

    public class AudioTrackDescription : TrackDescription
	{
        /// <summary>
        /// Starts at -1 so the first OutputFrame call, which asks for chunk 0, always copies that
        /// chunk.
        /// </summary>
        private long currentChunk = -1;

        protected AudioIndexReader idxReader;
		private uint offsetIntoAudioChunk;

		public ushort sampleWidth = 16;

		public AudioTrackDescription(string name, string indexFile)
			: base(name, indexFile)
		{
			// sample size must be 1 for audio, and this trak is always PCM
			this.sampleSize = 1;

			// Tell us what kind of track this is
			this.SetTrackAsAudio();
			this.fourCC = "sowt";

			// Set the time scale for this audio track - this is hard-coded to 48kHz PCM
			this.timeScale = 48000;

			// Default chunk size; MakeFourCC replaces it once the sample width is known.
			this.chunkSizeInBytes = 262144;

            idxReader = new AudioIndexReader(trackIndexName);
            // Sample offset of the first sample inside the media file; CreateStbl turns it into
            // the byte start of chunk 0.
            offsetIntoAudioChunk = idxReader.FirstSampleInBlock;

            firstFrame = idxReader.FirstFrame;
            lastFrame = idxReader.LastFrame;

        }

        public override void CloseFile()
		{
			if( idxReader != null)
			{
				idxReader.CloseFile();
			}
		}

        public override void MakeFourCC()
		{
			if( !ReadyToMakeFourCC())
				return;

			compressorName = "CYNEBEX PCM Audio";	// 'quicktime' says to use this string for now
			switch(this.mediaType)
			{
				case "Pcm16":
					fourCC = "sowt";
					sampleWidth = 16;
					break;
				case "Pcm24":
					fourCC = "42ni";		// Most apple thing ever...
					sampleWidth = 24;
					break;
				default:
					throw new QtErrorException("Unknown Video type" + this.mediaType);
			}

			// Holds 131072 samples per chunk whatever the width: 262144 bytes at 16 bits, 393216
			// at 24 bits.
			chunkSizeInBytes = (int)((uint)131072 * sampleWidth / 8);

			// count this chunk size in frames: samples per chunk over samples per frame
			chunkSizeInFrames = (float)chunkSizeInBytes * 8 / sampleWidth * frameRate / ((float)timeScale * timeShift);
		}

        public override Tapt CreateTapt()
        {
            return null;
        }

        /// <summary>
        /// Build the Stbl atom for this track - this includes the index information for how to
        /// turn the actual media we're outputting into a frame for quicktime.  The resulting
        /// metadata sructures will be used as the quicktime index of the media files that
        /// Capture has for us - and quicktime will use these atoms to build a map from
        /// media frame number to offset in the media file to the data that is computed
        /// when we actually output the media file. 
        /// 
        /// The atomic substructure output of this function are used:
        ///   to number all the frames for this track (stts)
        ///   to describe the sample to Chunk mapping (stsc)
        ///   to relate the samples to counts (stsz)
        ///   to define where the actual media data is (offset) for that sample (stco)
        /// </summary>
        public override Stbl CreateStbl()
        {
            Stbl newAtom = new Stbl();
            Stts sttsAtom;
            Stsd stsdAtom;

            stsdAtom = CreateStsd();

            // make sure we actually have enough defined media to make everything work as expected...
            this.SetMinMediaInWithFrames(idxReader.FirstFrame);
            // Clamps the out point to the last frame the index reports, so the sample tables never
            // point past recorded audio.
            if ((lastFrame + 1 - idxReader.FirstFrame) < GetMediaOutFrames())
            {
                this.SetMediaOutWithFrames(lastFrame + 1);
            }

            newAtom.FirstFrameInTrak = 0;
            // Converts the shifted in point from ticks to 48 kHz samples, rounding to nearest by
            // adding half the frame rate before dividing.
            newAtom.FirstPlayableFrameInTrakShifted = (uint)((GetMediaInFramesShifted() * 48000ul + frameRate / 2) / frameRate);
            newAtom.LastFrameInTrak = GetMediaOutFrames();                                                     // field/frame distinction....
            newAtom.LastPlayableFrameInTrakShifted = GetDurationShifted();

            // Create the atoms we'll use for this track's index information
            sttsAtom = CreateStts();
            stscAtom = CreateStsc();
            stszAtom = CreateStsz();
            stcoAtom = CreateStco();

            // Do the arithmetic that figures out how much to cut into the audio chunks
            // to get the total playback time to agree (and the audio to be 'in sync').
            uint crossCut = (uint)(this.TimeShift(GetMediaOutFrames()) * 48000ul / frameRate);
            int bytesPerSample = this.sampleWidth / 8;
            // Counted in samples; 262144 bytes at 2 bytes per sample is 131072.
            int samplesPerChunk = chunkSizeInBytes / (bytesPerSample);
            int fullChunks = (int)crossCut / samplesPerChunk;
            // Remainder samples for a short final chunk; 300000 samples gives 2 full chunks and
            // 37856 left over.
            int lastChunk = (int)crossCut - (fullChunks * samplesPerChunk);

            sttsAtom.SetUnitSize(1);                                        // 1 Sample per time value.... This is audio
            
            sttsAtom.AddValues(crossCut/sttsAtom.GetUnitSize(), sttsAtom.GetUnitSize());        // units of time ticks

            // A single chunk shorter than the full size; if crossCut is zero this still adds an
            // entry with no samples.
            if (crossCut < samplesPerChunk)
            {
                // here it's one chunk total in the track
                stscAtom.AddValues(1, crossCut, 1);
                countFullChunks = 0;
                finalChunkSize = lastChunk;
            }
            else
            {
                // here we have N full chunks and possibly a shorter last one
                stscAtom.AddValues(1, (uint)samplesPerChunk, 1);
                countFullChunks = fullChunks;
                if (lastChunk > 0)
                {
                    // A second entry starting at the chunk after the full ones covers the shorter
                    // tail.
                    stscAtom.AddValues((uint)(fullChunks + 1), (uint)lastChunk, 1);
                    finalChunkSize = lastChunk;
                }
            }

            // Adjust the total amount of audio we pay attention to (because we're doing this
            // conversion from 100Hz frame based measure to the 48kHz samples that we put out
            // in Qt and don't adjust at this level
            stszAtom.sampleSize = (uint)sampleSize;
            // One entry per sample, because sampleSize is 1 for audio.
            stszAtom.SetNumberOfEntries(crossCut);

            Int64 chunkStart = 0;

            int numberOfChunks = fullChunks;
            if (lastChunk > 0)
                numberOfChunks++;

            // Chunk offsets here point into the source media file; OutputFrame rewrites each to
            // its place in the movie once copied.
            chunkStart = offsetIntoAudioChunk * bytesPerSample;

            maximumBufferSizeNeeded = (uint)chunkSizeInBytes;

            Int64 bytesLeft = crossCut * bytesPerSample;
            for (Int32 i = 0; i < numberOfChunks;i++ )
            {
                // The final chunk records only the bytes that remain, so the last read never runs
                // past the needed audio.
                if (bytesLeft < chunkSizeInBytes)    // Not really needed at this time, but it's better to have this check
                    stcoAtom.AddValues(chunkStart, (uint)bytesLeft);
                else 
                    stcoAtom.AddValues(chunkStart, (uint)chunkSizeInBytes);

                chunkStart += chunkSizeInBytes;
                bytesLeft -= chunkSizeInBytes;
            }

            // add them all together
            newAtom.AddAtom(stsdAtom);
            newAtom.AddAtom(sttsAtom);
            newAtom.AddAtom(stscAtom);
            newAtom.AddAtom(stszAtom);
            newAtom.AddAtom(stcoAtom);
            return (newAtom);
        }

        public override Stsd CreateStsd()
        {
            SoundStsd newAtom = new SoundStsd();

            // The format is set before the switch because some branches replace the fourCC and set
            // it again.
            newAtom.SetFormat(this.fourCC);
            // Set these after we set the base codec because we must know what
            // the codec is to adjust some of these bits properly
            newAtom.SetVersion(0);
            newAtom.SetChannelCount(1);
            newAtom.SetSubVersion(1);

            switch (fourCC)
            {
                case "sowt":
                case "twos":                // Just in case, these are equal but uncommon
                    newAtom.SetSampleSize(sampleWidth);
                    break;

                case "42ni":
                    newAtom.SetEndian(true);
                    newAtom.SetSampleSize(sampleWidth);
                    // Set the format to the LE version and it will suddenly really be a little endian version of this
                    fourCC = "in24";
                    newAtom.SetFormat(this.fourCC);
                    break;

                case "in24":
                    newAtom.SetEndian(false);
                    newAtom.SetSampleSize(sampleWidth);
                    break;

                case "23ni":
                    newAtom.SetEndian(true);
                    newAtom.SetSampleSize(sampleWidth);
                    // Set the format to the LE version and it will suddenly really be a little endian version of this
                    fourCC = "in32";
                    newAtom.SetFormat(this.fourCC);
                    break;

                case "in32":                // Just in case
                    newAtom.SetEndian(false);
                    newAtom.SetSampleSize(sampleWidth);
                    break;
            }

            newAtom.SetSampleRate(48000);
            return (newAtom);
        }



        public override uint GetActualMediaDuration()
        {
            Int64 durationInTimeTicks;

            if (this.stszAtom == null)
            {
                throw new QtErrorException("GetActualMediaDuration can't be called, bad software code");
            }

            // Find out what the duration is in audio samples
            durationInTimeTicks = this.stszAtom.NumberOfFrames();

            // Convert samples to ticks, rounding up
            durationInTimeTicks *= this.frameRate;
            // Adding timeScale - 1 before dividing rounds the tick count up, so a partial tick
            // still counts.
            durationInTimeTicks += this.timeScale - 1;
            durationInTimeTicks /= this.timeScale;

            // Convert ticks to audio frames
            durationInTimeTicks /= this.timeShift;

            return ((uint)durationInTimeTicks);
        }

        public override uint GetFieldsPerFrame()
        {
            return idxReader.FieldsPerFrame;
        }

        public override void SetFieldsPerFrame(uint fieldsPerFrame)
        {
            idxReader.FieldsPerFrame = fieldsPerFrame;

            // The first and last frames derive from FieldsPerFrame, so they are refreshed whenever
            // it changes.
            this.firstFrame = idxReader.FirstFrame;
            this.lastFrame = idxReader.LastFrame;
        }

        // Here we find the chunk that holds the first sample of this frame.  Whenever the
        // frame moves into a new chunk, the whole chunk is copied from the media file to
        // the movie file and the chunk offset table is updated with its new location.
        public override void OutputFrame(uint frameNumber, ref Int64 location)
        {
			uint currentSample;
			uint chunkNum;

            // this is a time tick value converted to a 48kHz sample number
            currentSample = (uint)((ulong)frameNumber * 48000ul * timeShift / frameRate);

			chunkNum = stscAtom.GetChunkFromSample(currentSample);

			// Chunks are copied only once and in increasing order; calling with an earlier frame
			// never copies anything.
			if( currentChunk < chunkNum)
			{
				Int64 chunkStart;
				uint chunkLen;
				int bytesRead;

				chunkStart = stcoAtom.GetOffset(chunkNum);
				chunkLen = stcoAtom.GetLength(chunkNum);
				trackStream.Seek(chunkStart, System.IO.SeekOrigin.Begin);
				// A short read writes only the bytes read, but location still advances by the full
				// table length.
				bytesRead = trackStream.Read(buffer, 0, (int)chunkLen);

				// Seek the output stream to the correct location...
				movieStream.Seek(location, System.IO.SeekOrigin.Begin);
				movieStream.Write(buffer, 0, bytesRead);

				// adjust the bookkeeping...
				stcoAtom.SetOffset(chunkNum, location);
				location += stcoAtom.GetLength(chunkNum);

				currentChunk = chunkNum;
			}
        }
    }
}
