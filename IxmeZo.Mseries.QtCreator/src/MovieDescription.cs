using System;
using System.Collections.Generic;
namespace IxmeZo.Mseries.QtCreator
{
  public class MovieDescription 
  {
    private const uint EXTENDED_MOVIE_SECONDS = 0;

    public string movieName;  // full path of movie file name

    private VideoType formatType;

    public uint markIn;

    public uint markOut;

    public uint frameRate;

    /// <summary>
    /// because we use the actual audio sample rate 48000Hz for the audio track rate,
    /// and we use the MovieFrame rate as the movie rate, dividing the actual audio
    /// duration by 48000 to get the length of audio in seconds, then multiplying by
    /// the movie frame rate to properly scale the audio and timecode,
    /// the resulting durations are too small by this multiplier.
    ///
    ///     for Preview media files: this multiplier is 2.
    ///
    /// This seems a little silly, but it apparently works, so....
    ///
    /// This is set by the associated exe to conform to previous behavior
    /// </summary>
    public uint timeShift = 100;
    /// <summary>
    /// Holds the lengths of each segment - Track and Audio and Timecode
    /// </summary>
    public List<TrackDescription> trackList;
 
    public bool inProgress = true;
    public bool makeRef = true;

    public  DateTime creationTime;
    public  DateTime modificationTime;
    public uint marginFrames;
    public bool needIods;
    /// <summary>
    /// AddTrack copies movie settings into the track at that moment, so setters called later do not
    /// reach tracks already added.
    /// </summary>
    public MovieDescription(string name) {
      movieName = name;
      trackList = new List<TrackDescription>();
    }
    public void AddTrack(TrackDescription t) {
      trackList.Add(t);
      t.frameRate = frameRate;
      t.timeShift = timeShift;
      t.formatType = formatType;
      t.inProgress = inProgress;
      t.marginFrames = marginFrames;
      t.makeRef = makeRef;
      // Must stay last, since the fourCC depends on formatType set just above.
      t.MakeFourCC();  // can't be done until format is set
    }
    public void PostProcess() {
    }
    public void CloseFiles() {
      foreach (TrackDescription t in trackList)
        t.CloseFile();
    }
    /// <summary>
    /// Takes the field count from the first video track, or failing that the first audio track
    /// reporting 1 or 2, and applies it to all tracks that are not video; throws if neither gives 1
    /// or 2.
    /// </summary>
    public void FinalPostProcess() {
      uint fieldsPerFrame = 0;
      bool found = false;
      foreach (TrackDescription trk in trackList) {
        if (trk is VideoTrackDescription) {
          fieldsPerFrame = trk.GetFieldsPerFrame();
          found = true;
          break;
        }
      }
      uint val;
      if (!found) {
        foreach (TrackDescription trk in trackList) {
          if (trk is AudioTrackDescription) {
            val = trk.GetFieldsPerFrame();
            if (val > 0 && val < 3) {
              fieldsPerFrame = val;
              break;
            }
          }
        }
      }
      if (fieldsPerFrame != 1 && fieldsPerFrame != 2) {
        throw new QtErrorException("Bad fields per frame value");
      }
      foreach (TrackDescription trk in trackList) {
        if (!(trk is VideoTrackDescription)) {
          trk.SetFieldsPerFrame(fieldsPerFrame );
        }
      }
        
    }
    public void SetInProgress(bool v){
      inProgress = v;
    }
    public void MakeReference() {
      makeRef = true;
    }
    public void MakeStream() {
      makeRef = false;
    }
    public void SetMarginMovieFrames(uint v) {
      marginFrames = v;
    }
    public void SetTimeScale(uint v1) {
      frameRate = v1;
    }

    public void SetMarkIn(uint v1) {
      // in fields
      markIn = v1;
    }

    public void SetMarkOut(uint v1) {
      // markOut is an exclusive value
      markOut = v1;
    }
    
    /// <summary>
    /// Mark-in is stored in fields when interlaced and in frames when progressive, so progressive
    /// values are doubled into fields.
    /// </summary>
    public uint GetMarkInFields() {
      if (IsInterlaced())
        return markIn;
		return markIn * 2;  // Hope that markIn comes out even when dealing with progressive
    }
    public uint GetMarkInFrames() {
      return GetMarkInFields() >> 1;
    }
    /// <summary>
    /// While recording, mark-out is pulled back by the margin, in fields; it clamps to 0 rather
    /// than underflowing.
    /// </summary>
    public uint GetMarkOutFields() {
      uint mout = IsInterlaced() ? markOut : markOut * 2;
      // avoid locking onto last frame of movie
      if (inProgress)
      {
        if (mout < marginFrames*2) { return 0;}
        mout -= marginFrames*2;
      }
      return mout;
    }
    public uint GetMarkOutFrames() {
      return GetMarkOutFields() >> 1;
    }
    /// <summary>
    /// Unsigned subtraction; callers must ensure mark-out frames are at least mark-in frames, as
    /// BuildMovie checks.
    /// </summary>
    public uint GetDuration() {
      return GetMarkOutFrames() - GetMarkInFrames();
    }
    public uint GetDurationShifted() {
      // time scale shifted
      return TimeScaleShiftedValue(GetDuration());
    }

    private uint TimeScaleShiftedValue(uint v) {
      return v * timeShift;
    }

    /// <summary>
    /// Resets timeShift to 100 and sets frameRate as given, so call SetTimeUnits after this, not
    /// before.
    /// </summary>
    public void SetMovieFormat(bool ntsc, bool progressive, uint movieFrameRate){
      if (ntsc) {
        if (progressive) {
          SetNTSCProgressive();
        }
        else {
          SetNTSC();
        }
      }
      else {
        if (progressive) {
          SetPALProgressive();
        }
        else {
          SetPAL();
        }
      }
      //
      // This is the current level.  See comment where the variable is set.
      //
      timeShift = 100;
      frameRate = movieFrameRate;
    }

    private void SetNTSC() {
      formatType = VideoType.NTSC;
    }
    private void SetPAL() {
      formatType = VideoType.PAL;
    }
    private void SetNTSCProgressive() {
      formatType = VideoType.NTSCProgressive;
    }
    private void SetPALProgressive() {
      formatType = VideoType.PALProgressive;
    }
    public bool IsProgressive() {
      return (formatType == VideoType.NTSCProgressive || formatType == VideoType.PALProgressive);
    }
    public bool IsInterlaced() {
      if (formatType == VideoType.Unknown)
        return false;
      return !IsProgressive();
    }
    public bool IsNTSC() {
      return (formatType == VideoType.NTSCProgressive || formatType == VideoType.NTSC);
    }
    public bool IsPAL() {
      if (formatType == VideoType.Unknown)
        return false;
      return !IsNTSC();
    }
    /// <summary>
    /// This value is used for scaling the segment descriptors, and the frame rate.
    /// For V1 preview, this value is 2
    /// </summary>
    /// <param name="v1"></param>
    public void SetTimeUnits(uint v1) {
      if (v1 == 0)
        return;
      frameRate /= timeShift;
      timeShift = v1;
      frameRate *= timeShift;
    }
    public uint GetTimeUnits() {
      return timeShift;
    }
    public void SetCreationTime(DateTime t) {
      creationTime = t;
    }
    public void SetModificationTime(DateTime t) {
      modificationTime = t;
    }
  }
}
