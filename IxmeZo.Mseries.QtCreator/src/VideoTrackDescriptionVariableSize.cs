/*
 * Video track whose constant-bit-rate flag comes from its index reader's IsCBG.
 */
namespace IxmeZo.Mseries.QtCreator
{
	public class VideoTrackDescriptionVariableSize : VideoTrackDescription 
	{
		public VideoTrackDescriptionVariableSize (string name, string indexFile): base(name, indexFile)
		{
			constantBitRate = idxReader.IsCBG;
		}
	}
}
