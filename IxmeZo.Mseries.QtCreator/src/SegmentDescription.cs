namespace IxmeZo.Mseries.QtCreator
{
	/// <summary>
	/// Holds the pertinent info for each of the Segments that go into
	///  a track.  If there are more than one Segment in a track, all the attributes
	///  are the same except for the track name.
	/// </summary>
	public class SegmentDescription
	{
	  public SegmentDescription()
	  {
	  }
	  public string trackName;
	  public uint mediaIn;
	  public uint mediaOut;
	  public uint elstLength;
	  public int finalChunkSize;
	}
}
