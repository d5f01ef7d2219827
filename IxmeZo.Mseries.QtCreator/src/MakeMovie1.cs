/*
 * Builds a QuickTime movie's atom tree in memory, then writes it to the movie file, either alone
 * or followed by the tracks' media. BuildMovie must run first. It assembles ftyp and moov and adds
 * one trak per track description through CreateTrak. It places timecode samples in a small Mdat
 * whose chunk offsets are fixed up once the header length is known. It then buffers either the
 * bare header (reference mode) or a header padded to a 524288-byte boundary (stream mode). DoOut
 * then opens the file; in stream mode it interleaves every track's frames from that boundary and
 * records the end offset in the last Mdat, and in both modes it writes the header from offset 0.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading;
namespace IxmeZo.Mseries.QtCreator
{
  public class MakeMovie1
  {
    /// <summary>
    /// Count of traks created so far. CreateTrak increments it before use, so track ids start at 1,
    /// and GetTrackCount makes DoOutputTrackMedia visit only the first numTraks entries of
    /// trackList.
    /// </summary>
    private uint numTraks = 0;
    /// <summary>
    /// This atom starts the actual output of the movie.  It includes all the other
    /// movie atoms
    /// </summary>
    /// 
    protected MovieAtom movieHeader;
    /// <summary>
    /// Receives mvhd, the optional iods and each trak; TkhdFinalize looks mvhd up in it by name.
    /// </summary>
    protected Moov moov;
    /// <summary>
    /// Holds timecode samples stored in the header area; timecode tracks register their co64 table
    /// here so FixUpOffsets can fill in file positions once the header length is known.
    /// </summary>
    protected Mdat mdatForChunkOffsets;
    protected MovieDescription md;
    protected string movieName;
    protected long lengthOfAllAtoms;
    protected long headerFilePosition;
    /// <summary>
    /// File offset where streamed media starts; set by CreateStreamMedia and used as the first
    /// write position in DoOutputTrackMedia.
    /// </summary>
    protected long dataFilePosition;
    /// <summary>
    /// The media-data atom written last in stream mode; DoOut sets its baseLength from the offset
    /// reached after all frames.
    /// </summary>
    protected Mdat finalMdat;
    protected Wide finalWide;
	private FileStream movieStream;
    public MakeMovie1(MovieDescription mvd)
    {
      md = mvd;
      movieName = md.movieName;
    }	
    /// <summary>
    /// This method is called once per movie by the export function.
    /// This does everything in memory and calculate the results
    /// </summary>
    /// 
    public void BuildMovie()
    {
      try {
        // Atom order matters: ftyp is added before moov, so the header length measured before the
        // chunk-offset Mdat is appended covers both.
        movieHeader = new MovieAtom();
        Ftyp ftyp;
        Mvhd mvhd;
        ftyp = new Ftyp();
        movieHeader.AddAtom(ftyp);

        moov = new Moov();
        mdatForChunkOffsets = new Mdat();
        movieHeader.AddAtom(moov);

        mvhd = new Mvhd();
        // Compares whole frames after MovieDescription's field conversion and margin trimming;
        // e.g. markIn and markOut both at frame 100 give a zero-length movie and throw. While the
        // movie is in progress a QtLogException is used, otherwise a QtDebugException.
        if (md.GetMarkOutFrames() <= md.GetMarkInFrames())
        {
          if (md.inProgress)
            throw new QtLogException("MarkOut is not up to MarkIn yet");
          throw new QtDebugException("MarkOut is not up to MarkIn yet");
        }
        // Duration is the frame count times timeShift, against a time scale of frameRate; e.g. 250
        // frames with timeShift 100 give 25000.
        mvhd.SetDuration(md.GetDurationShifted());
        mvhd.SetTimeScale(md.frameRate);
        
        mvhd.SetCreationTime(md.creationTime);
        mvhd.SetModificationTime(md.modificationTime);
        moov.AddAtom(mvhd);
        
        IodsAtom iods;		        
        if(md.needIods){
        	iods = new IodsAtom();
			moov.AddAtom(iods);
        }
        // Each call appends a trak to moov and may add data to mdatForChunkOffsets, so all tracks
        // must exist before offsets are fixed up below.
        foreach (TrackDescription trk in md.trackList)
        {
          CreateTrak(trk);
        }
        long start,extra;
        {
          if (mdatForChunkOffsets.HasData())
          {
            // The chunk-offset Mdat is appended right after moov, so its first data byte sits at
            // the current header length plus the Mdat's own header length; FixUpOffsets writes
            // that sum into the registered co64 tables.
            start = movieHeader.GetLength();
            extra = mdatForChunkOffsets.AtomHeaderLength();
            mdatForChunkOffsets.FixUpOffsets((long)start + extra);
            movieHeader.AddAtom(mdatForChunkOffsets);
          }
          // Reference mode buffers just the atoms; stream mode goes through CreateStreamMedia,
          // which also appends padding and the final media atoms.
          if (md.makeRef) {
            movieHeader.CreateBuffer(movieHeader.GetLength());
          } else {
            CreateStreamMedia();
          }
        }
      }
      catch (QtException) {
        throw;
      }
      catch (Exception e)
      {
        throw new QtErrorException("MakeMovie1 caught " + e.Message);
      }
    }
    
    private void CreateStreamMedia()
    {
      long startMediaFile;
      
      lengthOfAllAtoms = movieHeader.GetLength();
      // Rounds lengthOfAllAtoms plus 24 bytes up to the next multiple of 524288. E.g. 1000 bytes
      // of atoms give 1024, which rounds up to 524288, so the free atom gets 524288 - 1000 - 24 =
      // 523264 bytes and media starts at 524288. A sum that is already a multiple stays as it is.
      long alignment = 524288;
      startMediaFile = lengthOfAllAtoms + 16L + 8L;
      startMediaFile += alignment - 1;
      startMediaFile /= alignment;
      startMediaFile *= alignment;
      Free free = new Free();
      // The padding is always below 524288, so the cast to uint cannot lose bits.
      uint freeLength = (uint)(startMediaFile - lengthOfAllAtoms - 
                          16L - 8L);
      free.SetLength(freeLength);
      movieHeader.AddAtom(free);
      
      finalWide = new Wide();
      finalMdat = new Mdat();
      movieHeader.AddAtom(finalWide);
      movieHeader.AddAtom(finalMdat);
      // The buffer is sized to the aligned start, so header and padding fill exactly the bytes
      // before the media data.
      movieHeader.CreateBuffer(startMediaFile);
      dataFilePosition = startMediaFile;
      headerFilePosition = 0;

    }
    /// <summary>
    /// Opens for write with read sharing, creating the file if absent and truncating an existing one.
    /// </summary>
    private FileStream MovieOpen(string movieName)
	{
    	  SafeFileHandle movieHandle = null;
          uint  DesiredAccess = (uint)EFileAccess.GenericWrite;
          uint  ShareMode = (uint) EFileShare.Read;
          uint  CreationDisposition = (uint)ECreationDisposition.CreateAlways;
          uint  FlagsAndAttributes =  (uint)EFileAttributes.Normal;
          movieHandle = FileMethods.CreateFileW ( movieName, DesiredAccess,
                 ShareMode, IntPtr.Zero, CreationDisposition, FlagsAndAttributes, IntPtr.Zero);
          if (movieHandle.IsInvalid) 
            throw new QtErrorException("Can't open movFile for writing");
          int BytesReturned=0;
          NativeOverlapped Overlapped = new NativeOverlapped();
          FileMethods.DeviceIoControl(movieHandle, FileMethods.EIoCvfsControlCode.F_ENABLERTIO,
                             IntPtr.Zero, 0, IntPtr.Zero, 0,ref BytesReturned, ref Overlapped);
          
          return new FileStream(movieHandle, System.IO.FileAccess.Write);
			
	}
	/// <summary>
	/// Needs BuildMovie to have run. In stream mode media is written first from dataFilePosition,
	/// then the header is written from offset 0.
	/// </summary>
	public void DoOut() {
	      long outposition = (long)0;
	      try {
			movieStream = MovieOpen(movieName);
   	      } catch (QtException) {
		    throw;
   	      } catch (Exception) {
		    throw new QtErrorException("Can't open filestream for reference movie");
   	      }
	      movieHeader.SetFileHandle(movieStream);
	      if (!md.makeRef) {
	        long waveLength = 4294967289; // meaningless value to begin with
	        // DoOutputTrackMedia returns the file offset just past the last frame written.
	        waveLength = DoOutputTrackMedia();
            // When that end offset exceeds uint.MaxValue - 7, the Wide atom is dropped and the
            // final Mdat is replaced by a fresh one before baseLength is set; below the limit both
            // atoms stay as CreateStreamMedia laid them out.
            if (waveLength > (uint.MaxValue - 7))
            {
              movieHeader.RemoveAtom(finalWide);
              finalWide = null;
              movieHeader.RemoveAtom(finalMdat);
              finalMdat = new Mdat();
              movieHeader.AddAtom(finalMdat);
            }
            finalMdat.baseLength = waveLength;
	      }
	      try{
			// The first four bytes stay locked while the header is written; the finally block
			// releases the lock and closes handle and stream even when writing throws.
			movieStream.Lock(0, 4);
	        movieHeader.DoOutput(outposition);
	        movieHeader.WriteBuffer();
	      } catch (QtException) {
		    throw;
	      } catch (Exception e) {
		    throw new QtErrorException("QT Movie Output Exception: " + e.Message);
	      }finally{
			if(movieStream != null){
				movieStream.Unlock(0,4);
				movieStream.SafeFileHandle.Close();	// Mono's stream doesn't close a handle it was given
				movieStream.Close();
				movieStream = null;
			}
		}

	}
    
	
	/// <summary>
	/// Opens every track's media on the movie stream, then interleaves frames. For each frame index
	/// up to the longest track's actual media duration, each track in list order writes that frame
	/// and advances outposition. With a 3-frame track 0 and a 2-frame track 1 the calls run 0/0,
	/// 1/0, 0/1, 1/1, 0/2, 1/2, so the shorter track is still called for index 2.
	/// </summary>
	private long DoOutputTrackMedia()
    {
      uint numMaxFrames = 0;
      long outposition;

      outposition = dataFilePosition;
      for (int trackCounter = 0; trackCounter < GetTrackCount(); trackCounter++)
      {
        TrackDescription curTrack = md.trackList[trackCounter];
        uint mediaDuration = curTrack.GetActualMediaDuration();
        if (mediaDuration > numMaxFrames)
          numMaxFrames = mediaDuration;
        curTrack.OpenMediaFile(movieStream);
      }
      for (uint loop = 0; loop < numMaxFrames; loop++)
      {
        for (int trackCounter = 0; trackCounter < GetTrackCount(); trackCounter++)
        {
          TrackDescription curTrack = md.trackList[trackCounter];
          curTrack.OutputFrame(loop, ref outposition);
        }
      }
      for (int trackCounter = 0; trackCounter < GetTrackCount(); trackCounter++)
      {
        TrackDescription curTrack = md.trackList[trackCounter];
        curTrack.CloseMediaFile();
      }
	  return outposition;
    }
    public uint GetTrackCount() {
      return numTraks;
    }
    
    
    private void CreateTrak(TrackDescription t)
    {
      Tkhd tkhd;
      Trak trak;
      Edts edts;
      Elst elst;
      Mdia mdia;
      Mdhd mdhd;
      Hdlr hdlr;
      Minf minf;
      Vmhd vmhd;
      Smhd smhd;
      Gmhd gmhd;
      Gmin gmin;
      Tmcd tmcd;
      Tmci tmci;
      Dinf dinf;
      Dref dref;
      Stbl stbl;
      Alis alis = null;

      trak = new Trak();
      numTraks++;
      tkhd = new Tkhd();
      // numTraks was just incremented, so the first trak gets id 1.
      tkhd.trackId = numTraks;
      tkhd.SetCreationTime(t.creationTime);
      tkhd.SetModificationTime(t.modificationTime);
      trak.AddAtom(tkhd);

      trak.AddAtom(t.CreateTapt());
      
      elst = new Elst();
      edts = new Edts();
      edts.AddAtom(elst);
      trak.AddAtom(edts);
      
      // The sample table comes from the track description; its first and last frame numbers set
      // the media duration.
      stbl = t.CreateStbl();	

  	  // Media duration is the frame span times timeShift; e.g. frames 10 to 260 with timeShift 100
  	  // give 25000.
  	  uint computedDuration = (stbl.LastFrameInTrak - stbl.FirstFrameInTrak) * t.timeShift;
      uint durationOfFirstPlayableFrame = stbl.FirstPlayableFrameInTrakShifted;
      mdia = new Mdia();
      mdhd = new Mdhd();
      mdhd.SetDuration(computedDuration);
      mdhd.SetTimeScale(t.timeScale);
      mdhd.SetCreationTime(t.creationTime);
      mdhd.SetModificationTime(t.modificationTime);

      mdia.AddAtom(mdhd);
      hdlr = new Hdlr(HdlrType.Mdia);
      hdlr.SetType(t.trackType);
      mdia.AddAtom(hdlr);

      minf = new Minf();

      // Track header and edit list both take the track's shifted duration, and the edit starts at
      // the sample table's first playable frame.
      tkhd.SetDuration(t.GetDurationShifted());
      // edts duration
      elst.AddValues(t.GetDurationShifted(), stbl.FirstPlayableFrameInTrakShifted, 0x00010000);
      if (t.trackType == TrackType.VideoTrack){
        if(t.fourCC == "dvh6"){
          	hdlr.SetComponentFlags(0x10000000);
          	hdlr.SetComponentFlagsMask(0x000101A8);
        } else { if(t.fourCC.StartsWith("ai")){
          	hdlr.SetComponentFlags(0x10000000);
          	hdlr.SetComponentFlagsMask(0x000101C5);
          }
        }
        // dvh6 and dvh5 force 1920x1080, dvhp and dvhq force 1280x720, and any other code uses the
        // track's own width and height.
        switch (t.fourCC){
        	case "dvh6":
        	case "dvh5":
       		  tkhd.SetWidthHeight(1920, 1080);
       		  break;
        	case "dvhp":
        	case "dvhq":
       		  tkhd.SetWidthHeight(1280, 720);
       		  break;
       	default:
          	tkhd.SetWidthHeight(t.width, t.height);
          	break;
        }
      	  
          vmhd = new Vmhd();
          minf.AddAtom(vmhd);
          // The alias is left empty when the movie is streamed or the track has its own Mdat, and
          // otherwise names the track file and the movie; each track type repeats this rule.
          if (!t.makeRef || t.separateMdat)
            alis = new Alis();
          else
            alis = new Alis(t.trackName, movieName);

      }

      if (t.trackType == TrackType.AudioTrack)
      {
        uint audioDuration;
        
        // Rescales the shifted duration to a 48000 time scale; the ul suffix makes the
        // multiplication 64-bit before the division. E.g. 25000 * 48000 / 2500 = 480000.
        audioDuration = (uint)(t.GetDurationShifted() * 48000ul / t.frameRate);
        mdhd.SetDuration(audioDuration);
        tkhd.SetVolume(1);
        smhd = new Smhd();
        minf.AddAtom(smhd);
          if (!t.makeRef || t.separateMdat)
            alis = new Alis();
          else
            alis = new Alis(t.trackName, movieName);

      }
      if (t.trackType == TrackType.TimecodeTrack)
      {
        // A timecode-typed track must be a TimecodeTrackDescription, or this cast throws.
        TimecodeTrackDescription t2 = (TimecodeTrackDescription)t;
        tkhd.SetWidthHeight(t.width, 20);

        gmhd = new Gmhd();
        gmin = new Gmin();
        gmhd.AddAtom(gmin);

        tmcd = new Tmcd();
        tmci = new Tmci();
        tmcd.AddAtom(tmci);
        gmhd.AddAtom(tmcd);

        minf.AddAtom(gmhd);
        GvTimecode tc = t2.GetTimecodeValue();
        tc.SetFrameRate(t2.frameRate);
        // The timecode value goes into the header-side Mdat, and the track's co64 table is queued
        // there so BuildMovie can write its offset once the header length is known.
        mdatForChunkOffsets.AddData(tc.GetQtTimecodeValue());
        Stco stco = (Stco)stbl.GetAtomByName("co64");
        mdatForChunkOffsets.AddToFixUpList(stco);
        if (!t.makeRef || t.separateMdat)
          alis = new Alis();
        else
          alis = new Alis(t.trackName, movieName);
      }
      // minf has to know level above, and whether it contains video or not
      hdlr = new Hdlr(HdlrType.Minf);
      // This second hdlr is placed one level below minf before being added to it.
      hdlr.baseLevel = minf.baseLevel+1;
      hdlr.SetType(TrackType.Unknown);
      if(t.fourCC == "dvh6"){
      	hdlr.SetComponentFlags(0x10000001);
      	hdlr.SetComponentFlagsMask(0x000101C0);
      } else { if(t.fourCC.StartsWith("ai")){
      	hdlr.SetComponentFlags(0x10000001);
      	hdlr.SetComponentFlagsMask(0x000101DC);
      }}
      // minf ends up holding the type-specific media header, this hdlr, dinf and stbl, in that
      // order.
      minf.AddAtom(hdlr);
      mdia.AddAtom(minf);
      dinf = new Dinf();
      dref = new Dref();
      dref.AddAtom(alis);
      dinf.AddAtom(dref);
      
      minf.AddAtom(dinf);
      minf.AddAtom(stbl);
      trak.AddAtom(mdia);
      moov.AddAtom(trak);
      // Runs after the trak is in moov and needs mvhd already there, which BuildMovie adds before
      // creating any trak.
      TkhdFinalize(tkhd);
    
    }
    /// <summary>
    /// this method sets the number of traks in the mvhd
    /// </summary>
    /// <param name="tkhd"></param>
    private void TkhdFinalize(Tkhd tkhd) 
    {
      uint duration;
      Mvhd mvhd;
      mvhd = (Mvhd)moov.GetAtomByName("mvhd");
      if (mvhd == null)
        throw new QtErrorException("Corrupt QT movie, no mvhd atom found");
      // Each call overwrites the track count with numTraks, so after the last trak it equals the
      // total.
      mvhd.SetTrackCount(numTraks);
      duration = tkhd.GetDuration();
      uint movieDuration = mvhd.GetDuration();
      
    }
  }
}
