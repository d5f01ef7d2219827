namespace IxmeZo.Mseries.QtCreator
{
	/// <summary>
	/// This is the base for fixed sized frames.
	/// </summary>
	public class VideoTrackDescriptionFixedSize : VideoTrackDescription 
	{
		/// <summary>
		/// Fixed-size frames are always treated as constant bit rate, whatever the index file
		/// holds.
		/// </summary>
		public VideoTrackDescriptionFixedSize (string name, string indexFile): base(name, indexFile)
		{
			constantBitRate = true;
		}
	}
}
