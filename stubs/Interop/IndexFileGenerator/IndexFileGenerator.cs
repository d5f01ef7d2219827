// Stand-in for the index file generator COM library (Interop.IndexFileGenerator), which is not here.
// It writes the index file of a media file in the layout QtCreator's IndexReader reads: a 512-byte header
// of little-endian 32-bit values (0 media type, 4 first field, 8 first record, 12 last field,
// 16 last record, 20 frame rate, 24 lines per frame, 28 fields per frame, 40 bit rate, 44 version,
// 48 record offset), then one record a frame (64-bit offset, 32-bit size, 32-bit picture type:
// 1 I, 2 P, 3 B; intra-only media are all I) from the record offset.
// The frames are found in the media itself: MPEG picture start codes, fixed DV frame sizes, or the
// marks given where the generator gets no media.
using System;
using System.Collections.Generic;
using System.IO;

namespace Interop.IndexFileGenerator
{
	public class IndexFile
	{
		public const int HeaderSize = 512;
		public const uint Video = 1, Audio = 2, AncillaryData = 3;
		public uint MediaType;
		public int Frames;
		public uint FrameRate;		// 0: 29.97 frames a second, 1: 25
		public uint LinesPerFrame;	// 525, 625, 720 or 1080
		public int BitRate;
		public List<long> Offsets = new List<long>();
		public List<int> Sizes = new List<int>();
		public List<uint> Types = new List<uint>();

		/// <summary>A path the callers join with backslashes, in this platform's form.</summary>
		public static string Native(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		public void Write(string path)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create(Native(path))))
			{
				uint[] head = { MediaType, 0, 0, (uint)(Frames * 2), (uint)Math.Max(0, Offsets.Count - 1), FrameRate, LinesPerFrame, 2, 0, 0, (uint)BitRate, 1, HeaderSize };
				foreach (uint v in head)
					w.Write(v);
				w.Write(new byte[HeaderSize - head.Length * 4]);
				for (int i = 0; i < Offsets.Count; i++)
				{
					w.Write(Offsets[i]);
					w.Write(Sizes[i]);
					w.Write(i < Types.Count ? Types[i] : 1u);
				}
			}
		}

		public static IndexFile ReadHeader(string path)
		{
			using (BinaryReader r = new BinaryReader(File.OpenRead(Native(path))))
			{
				IndexFile f = new IndexFile();
				f.MediaType = r.ReadUInt32();
				r.ReadUInt32(); r.ReadUInt32();
				f.Frames = (int)(r.ReadUInt32() / 2);
				r.ReadUInt32();
				f.FrameRate = r.ReadUInt32();
				f.LinesPerFrame = r.ReadUInt32();
				r.ReadBytes(12);
				f.BitRate = r.ReadInt32();
				return f;
			}
		}

		/// <summary>The video format name of the header's lines and rate, as the clip XML carries it.</summary>
		public string VideoFormat
		{
			get
			{
				if (LinesPerFrame > 625)
					return String.Format("{0}{1}_{2}", LinesPerFrame, LinesPerFrame == 720 ? "p" : "i", FrameRate == 1 ? "25" : "29.97");
				return FrameRate == 1 ? "PAL" : "NTSC";
			}
		}
	}

	public class IndexFileGenObjClass
	{
		/// <summary>Frame rate code of a video format name: 1 for 25/50 Hz formats, else 0.</summary>
		static uint RateOf(string videoFormat)
		{
			string f = (videoFormat ?? "").ToUpper();
			return f.Contains("PAL") || f.Contains("625") || f.Contains("_25") || f.Contains("_50") || f.EndsWith("50") || f.EndsWith("25") ? 1u : 0u;
		}

		static uint LinesOf(string videoFormat, uint rate)
		{
			string f = videoFormat ?? "";
			return f.Contains("1080") ? 1080u : f.Contains("720") ? 720u : rate == 1 ? 625u : 525u;
		}

		static int Fps(uint rate)
		{
			return rate == 1 ? 25 : 30;
		}

		/// <summary>The frame count the marks give: out - in, or out alone when it is a length below in.</summary>
		static int FramesOf(int markIn, int markOut)
		{
			return markOut >= markIn ? markOut - markIn : markOut;
		}

		/// <summary>Writes an index of frames of equal size over the whole file.</summary>
		static IndexFile Even(string src, uint type, uint rate, uint lines, int frames)
		{
			long length = new FileInfo(IndexFile.Native(src)).Length;
			IndexFile idx = new IndexFile { MediaType = type, FrameRate = rate, LinesPerFrame = lines, Frames = frames };
			int size = frames > 0 ? (int)(length / frames) : 0;
			for (int i = 0; i < frames; i++)
			{
				idx.Offsets.Add((long)i * size);
				idx.Sizes.Add(size);
			}
			idx.BitRate = (int)Math.Min(int.MaxValue, (long)size * 8 * Fps(rate));
			return idx;
		}

		public void GenerateAudioIndexFile(string idxFile, string videoFormat, string audioFormat, int sampleSize, int markIn, int markOut)
		{
			uint rate = RateOf(videoFormat);
			int frames = FramesOf(markIn, markOut);
			int frameBytes = 48000 / Fps(rate) * Math.Max(1, sampleSize / 8);
			IndexFile idx = new IndexFile { MediaType = IndexFile.Audio, FrameRate = rate, LinesPerFrame = LinesOf(videoFormat, rate), Frames = frames, BitRate = 48000 * sampleSize };
			for (int i = 0; i < frames; i++)
			{
				idx.Offsets.Add((long)i * frameBytes);
				idx.Sizes.Add(frameBytes);
			}
			idx.Write(idxFile);
		}

		/// <summary>DV frames have a fixed size: 120000 bytes a 525/60 frame and 144000 a 625/50 frame
		/// for DV25, twice that for DV50 and four times for DV100; the DSF bit of the first block
		/// tells the two apart.</summary>
		public void GenerateDvVideoIndexFile(string idxFile, string src, string videoFormat, int markIn, int markOut, out string aspectRatio, out int dvType, out int sampleRate)
		{
			byte[] head = new byte[80];
			using (FileStream fs = File.OpenRead(IndexFile.Native(src)))
				fs.Read(head, 0, head.Length);
			uint rate = (head[3] & 0x80) != 0 ? 1u : RateOf(videoFormat);
			string f = (videoFormat ?? "").ToUpper();
			int factor = LinesOf(videoFormat, rate) > 625 ? 4 : f.Contains("50") && !f.Contains("_50") ? 2 : 1;
			int frameSize = (rate == 1 ? 144000 : 120000) * factor;
			long length = new FileInfo(IndexFile.Native(src)).Length;
			IndexFile idx = Even(src, IndexFile.Video, rate, LinesOf(videoFormat, rate), (int)(length / frameSize));
			idx.Write(idxFile);
			aspectRatio = "4:3";
			dvType = factor == 1 ? 0 : factor;
			sampleRate = Fps(rate);
		}

		public void GenerateAvcIntraVideoIndexFile(string idxFile, string src, string videoFormat, int markIn, int markOut, out string aspectRatio, out int sampleRate, out int sampleSize)
		{
			uint rate = RateOf(videoFormat);
			IndexFile idx = Even(src, IndexFile.Video, rate, LinesOf(videoFormat, rate), FramesOf(markIn, markOut));
			idx.Write(idxFile);
			aspectRatio = "16:9";
			sampleRate = Fps(rate);
			sampleSize = idx.BitRate;
		}

		public void GenerateAncDataIndexFile(string idxFile, string src, int markIn, int markOut, out int sampleRate, out int sampleSize)
		{
			IndexFile idx = Even(src, IndexFile.AncillaryData, 0, 525, FramesOf(markIn, markOut));
			idx.Write(idxFile);
			sampleRate = Fps(0);
			sampleSize = idx.Sizes.Count > 0 ? idx.Sizes[0] : 0;
		}

		/// <summary>Indexes an MPEG video elementary or program stream: one record a picture start
		/// code; the sequence header gives the size, aspect ratio and frame rate.</summary>
		public void CreateMpegVideoIndexFile(string idxFile, string src, string videoFormat, int markIn, int markOut, int isD10, out string aspectRatio, out int sampleRate, out int sampleSize, out string segmentXml)
		{
			byte[] data = File.ReadAllBytes(IndexFile.Native(src));
			IndexFile idx = new IndexFile { MediaType = IndexFile.Video, FrameRate = RateOf(videoFormat), LinesPerFrame = LinesOf(videoFormat, RateOf(videoFormat)) };
			aspectRatio = "4:3";
			int height = 0;
			for (int i = 0; i + 7 < data.Length; i++)
			{
				if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
					continue;
				if (data[i + 3] == 0xB3 && height == 0)
				{
					height = ((data[i + 5] & 0x0F) << 8) | data[i + 6];
					int aspect = data[i + 7] >> 4, rateCode = data[i + 7] & 0x0F;
					aspectRatio = aspect == 3 ? "16:9" : aspect == 4 ? "2.21:1" : "4:3";
					idx.FrameRate = rateCode == 3 || rateCode == 6 ? 1u : 0u;
					idx.LinesPerFrame = height > 720 ? 1080u : height > 576 ? 720u : height > 480 ? 625u : 525u;
				}
				else if (data[i + 3] == 0x00)
				{
					idx.Offsets.Add(i);
					idx.Types.Add((uint)(data[i + 5] >> 3) & 7);
				}
			}
			for (int i = 0; i < idx.Offsets.Count; i++)
				idx.Sizes.Add((int)((i + 1 < idx.Offsets.Count ? idx.Offsets[i + 1] : data.Length) - idx.Offsets[i]));
			idx.Frames = idx.Offsets.Count;
			idx.BitRate = idx.Frames > 0 ? (int)Math.Min(int.MaxValue, (long)data.Length * 8 * Fps(idx.FrameRate) / idx.Frames) : 0;
			idx.Write(idxFile);
			sampleRate = Fps(idx.FrameRate);
			sampleSize = idx.BitRate;
			segmentXml = String.Format("<MpegParameters Lines=\"{0}\" Pictures=\"{1}\" D10=\"{2}\" />", height, idx.Frames, isD10);
		}

		public void GenerateAvcVideoIndexFile(string idxFile, string src, string videoFormat, int markIn, int markOut, out string aspectRatio, out int sampleRate, out int sampleSize, out string segmentXml)
		{
			GenerateAvcIntraVideoIndexFile(idxFile, src, videoFormat, markIn, markOut, out aspectRatio, out sampleRate, out sampleSize);
			segmentXml = "";
		}

		public void GenerateDnxHdVideoIndexFile(string idxFile, string src, string videoFormat, int markIn, int markOut, out string aspectRatio, out int sampleRate, out int sampleSize, out string segmentXml)
		{
			GenerateAvcIntraVideoIndexFile(idxFile, src, videoFormat, markIn, markOut, out aspectRatio, out sampleRate, out sampleSize);
			segmentXml = "";
		}
	}
}
