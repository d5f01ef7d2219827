/*
 * Checks the QuickTime reference movies that XmlToQt writes into a clip folder. ClipFolder and
 * V2Dv build a temporary clip of index files and clip XML, and SummitCreateQtMovieFromXml writes
 * clip.mov beside them. The tests read the movie back with a small big-endian atom reader: Atoms
 * lists the children of a byte range, Be reads integers and Find walks a slash path of atom types
 * down the tree. Assertions then read fixed offsets inside mvhd, mdhd, stsd, stts, stsc, co64,
 * ctts and alis payloads. AbortQtInProgress is a static switch, so its test turns it off again in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using IxmeZo.Mseries.QtCreator;
using Xunit;

namespace K2Tools.Tests
{
    // QtCreator: QuickTime reference movies from a clip's XML and index files
    public class QtCreatorTests
    {
        /// <summary>
        /// Namespace declaration spliced into the root of the V2 XML so the xsi:type attributes on
        /// tracks and segments parse.
        /// </summary>
        const string Xsi = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";

        // A clip folder with index files (header as IndexReader reads it, then 16 byte frame records)
        static string ClipFolder(int frames, params uint[] pictureTypes)
        {
            // A fresh folder under the temp path, named with eight random hex characters, holding
            // a clip.vid subfolder; each test reads its movie back as clip.mov inside that
            // subfolder.
            string dir = Path.Combine(Path.GetTempPath(), "qt" + Guid.NewGuid().ToString("N").Substring(0, 8), "clip.vid");
            Directory.CreateDirectory(dir);
            foreach (string idx in new[] { "video_dv.idx", "audio1_pcm.idx", "video_m2v.idx" })
            {
                MemoryStream m = new MemoryStream();
                BinaryWriter w = new BinaryWriter(m);
                // Only video_m2v.idx gets frame records, one per picture type; the DV and audio
                // indexes are header only, with a record count of zero.
                uint records = idx == "video_m2v.idx" ? (uint)pictureTypes.Length : 0;
                // Thirteen 32-bit little-endian values, 52 bytes: the first is 2 for the audio
                // index and 1 otherwise, the fourth is frames * 2 to match MarkOut and MediaOut in
                // the clip XML, and the fifth is the record count.
                foreach (uint v in new uint[] { idx.StartsWith("audio") ? 2u : 1u, 0, 0, (uint)frames * 2, records, 0, 0, 2, 0, 0, 25000000, 1, 512 })
                    w.Write(v);
                // Pads the header with zeros to 512 bytes; SetLength leaves the position at 52, so
                // it is moved to 512 before the records are written.
                m.SetLength(512);
                m.Position = 512;
                for (int i = 0; i < records; i++)
                {
                    // Each record is 16 bytes: an 8-byte offset of i * 1000, a 4-byte size (1000
                    // for type 1, 300 + i otherwise), then the picture type; record 7 thus has
                    // offset 7000.
                    w.Write((long)i * 1000);
                    w.Write((uint)(pictureTypes[i] == 1 ? 1000 : 300 + i));
                    w.Write(pictureTypes[i]);
                }
                File.WriteAllBytes(Path.Combine(dir, idx), m.ToArray());
            }
            return dir;
        }

        /// <summary>
        /// V2 asset XML with DV video, 16-bit PCM audio and a drop-frame timecode track, each
        /// segment spanning frames * 2; format sets VideoType, which the rejection test changes.
        /// </summary>
        static XmlDocument V2Dv(int frames, string format = "Format525")
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml($@"<Asset {Xsi} MarkIn='0' MarkOut='{frames * 2}' MarkInStr='01:00:00;00'><Attributes Construction='DoneConstruction'/>
  <Track xsi:type='VideoTrack'><Segment xsi:type='VideoSegment' MediaIn='0' MediaOut='{frames * 2}'>
    <HiResFormat VideoType='{format}' VideoCompressionType='DVCPRO25' Widescreen='false'><MediaFile FileName='video.dv'/></HiResFormat></Segment></Track>
  <Track xsi:type='AudioTrack'><Segment xsi:type='AudioSegment' MediaIn='0' MediaOut='{frames * 2}'>
    <HiResFormat AudioType='Pcm16'><MediaFile FileName='audio1.pcm'/></HiResFormat></Segment></Track>
  <Track xsi:type='TimecodeTrack'><Segment xsi:type='TimecodeSegment' MediaIn='0' MediaOut='{frames * 2}' DropFrame='true'>
    <HiResFormat><MediaFile FileName='clip.tc'/></HiResFormat></Segment></Track></Asset>");
            return doc;
        }

        // Child atoms of b[start, end): (type, payload start, end)
        static List<Tuple<string, int, int>> Atoms(byte[] b, int start, int end)
        {
            List<Tuple<string, int, int>> list = new List<Tuple<string, int, int>>();
            while (start + 8 <= end)
            {
                int size = (int)Be(b, start, 4);
                // A size under 8, such as leftover zero padding, would never move past the header,
                // so the walk stops there.
                if (size < 8) break;
                // Item2 is the payload start just after the 8-byte size and type header; Item3 is
                // the atom's end, start + size.
                list.Add(Tuple.Create(Encoding.ASCII.GetString(b, start + 4, 4), start + 8, start + size));
                start += size;
            }
            return list;
        }

        /// <summary>
        /// Big-endian unsigned read of n bytes, e.g. 00 00 0B B5 gives 2997; four-byte values
        /// always come back non-negative.
        /// </summary>
        static long Be(byte[] b, int at, int n)
        {
            long v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | b[at + i];
            return v;
        }

        // The atom at a path such as "moov/trak#1/mdia/mdhd" (#n: the n-th of that type, from 0)
        static Tuple<string, int, int> Find(byte[] b, string path)
        {
            Tuple<string, int, int> at = Tuple.Create("", 0, b.Length);
            foreach (string part in path.Split('/'))
            {
                string[] p = part.Split('#');
                // The stsd and dref payloads begin with 4 bytes of version and flags and a 4-byte
                // entry count, so those 8 bytes are skipped for the entries to read as child
                // atoms.
                int skip = part == "stsd" || part == "dref" ? 8 : 0;
                // Picks the n-th atom of that type; ElementAt throws when there are fewer, which
                // fails the test.
                at = Atoms(b, at.Item2, at.Item3).Where(a => a.Item1 == p[0]).ElementAt(p.Length > 1 ? int.Parse(p[1]) : 0);
                at = Tuple.Create(at.Item1, at.Item2 + skip, at.Item3);
            }
            return at;
        }

        [Fact]
        public void SummitMovieFromV2XmlReferencesTheClipMedia()
        {
            string dir = ClipFolder(60);
            XmlDocument doc = V2Dv(60);
            ((XmlElement)doc.SelectSingleNode("//HiResFormat[@Widescreen]")).SetAttribute("Widescreen", "FALSE");   // the upper-case form
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, doc);

            byte[] mov = File.ReadAllBytes(Path.Combine(dir, "clip.mov"));
            Assert.Equal("ftyp moov mdat", string.Join(" ", Atoms(mov, 0, mov.Length).Select(a => a.Item1)));
            Tuple<string, int, int> mvhd = Find(mov, "moov/mvhd");
            // Offsets assume a version 0 mvhd: version and flags, creation and modification times,
            // then the time scale at +12 and the duration at +16.
            Assert.Equal(2997, Be(mov, mvhd.Item2 + 12, 4));                       // 29.97 frames a second
            Assert.Equal(6000, Be(mov, mvhd.Item2 + 16, 4));                       // 60 frames of 100 ticks
            // In a version 0 mvhd the next track id lies 96 bytes in; three tracks make it 4.
            Assert.Equal(4, Be(mov, mvhd.Item2 + 96, 4));                          // next track id

            // Within the first sample description the format code is at +4 and the 16-bit width at
            // +32, after the reserved bytes, reference index, version, revision, vendor and
            // quality fields.
            Tuple<string, int, int> video = Find(mov, "moov/trak#0/mdia/minf/stbl/stsd");
            Assert.Equal("dvc ", Encoding.ASCII.GetString(mov, video.Item2 + 4, 4));
            Assert.Equal(720, Be(mov, video.Item2 + 32, 2));
            // stts holds version and flags and an entry count, then the first entry's sample count
            // at +8 and duration at +12.
            Tuple<string, int, int> stts = Find(mov, "moov/trak#0/mdia/minf/stbl/stts");
            Assert.Equal(60, Be(mov, stts.Item2 + 8, 4));
            Assert.Equal(100, Be(mov, stts.Item2 + 12, 4));
            Tuple<string, int, int> alis = Find(mov, "moov/trak#0/mdia/minf/dinf/dref/alis");
            // After the alis version and flags, the alias record keeps its file name length byte
            // 50 bytes in, with the name right after it.
            Assert.Equal("video.dv", Encoding.ASCII.GetString(mov, alis.Item2 + 4 + 51, mov[alis.Item2 + 4 + 50]));

            Assert.Equal("sowt", Encoding.ASCII.GetString(mov, Find(mov, "moov/trak#1/mdia/minf/stbl/stsd").Item2 + 4, 4));
            Tuple<string, int, int> mdhd = Find(mov, "moov/trak#1/mdia/mdhd");
            Assert.Equal(48000, Be(mov, mdhd.Item2 + 12, 4));
            Assert.Equal(96096, Be(mov, mdhd.Item2 + 16, 4));                      // 2.002 s of 48 kHz samples

            // timecode: one sample in the movie's mdat, 01:00:00;00 drop frame is frame 107892
            long offset = Be(mov, Find(mov, "moov/trak#2/mdia/minf/stbl/co64").Item2 + 8, 8);
            // co64 holds version and flags, a count, then 8-byte offsets; the first points into
            // clip.mov's own mdat, where the 4-byte timecode sample is read.
            Assert.Equal(107892, Be(mov, (int)offset, 4));
            // An alis flags value of 1 marks a self-reference: the timecode data lives in the
            // movie file itself.
            Assert.Equal(1, Be(mov, Find(mov, "moov/trak#2/mdia/minf/dinf/dref/alis").Item2, 4));
        }

        [Fact]
        public void V1XmlGivesTheSameTracks()
        {
            string dir = ClipFolder(60);
            XmlDocument doc = new XmlDocument();
            // V1 XML: root XML in the PdrDB__1.0 namespace, tracks chosen by TrackType, media in
            // MediaSegment; MarkOut 50 on Format625 comes out as 25 frames, 2500 ticks at 100 a
            // frame.
            doc.LoadXml(@"<XML xmlns='PdrDB__1.0'><Data><Movie VideoFormat='Format625' MarkIn='0' MarkOut='50' FirstTimecodeMask='167772160'>
  <Attributes Construction='DoneConstruction'/>
  <Track TrackType='PdrDvcpro25Track'><Segment><MediaSegment FileType='Dv' FileName='video.dv' MediaIn='0' MediaOut='50'/></Segment></Track>
  <Track TrackType='PdrAudioTrack'><Segment><MediaSegment FileType='Pcm' FileName='audio1.pcm' MediaIn='0' MediaOut='50' SampleSize='16'/></Segment></Track>
  <Track TrackType='PdrTimeCodeTrack'><Segment><MediaSegment FileType='Tc' FileName='clip.tc' MediaIn='0' MediaOut='50'/></Segment></Track>
</Movie></Data></XML>");
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, doc);

            byte[] mov = File.ReadAllBytes(Path.Combine(dir, "clip.mov"));
            Assert.Equal(2500, Be(mov, Find(mov, "moov/mvhd").Item2 + 12, 4));
            Assert.Equal(2500, Be(mov, Find(mov, "moov/mvhd").Item2 + 16, 4));     // 25 frames
            Assert.Equal("dvpp", Encoding.ASCII.GetString(mov, Find(mov, "moov/trak#0/mdia/minf/stbl/stsd").Item2 + 4, 4));
            Assert.Equal("sowt", Encoding.ASCII.GetString(mov, Find(mov, "moov/trak#1/mdia/minf/stbl/stsd").Item2 + 4, 4));
            long offset = Be(mov, Find(mov, "moov/trak#2/mdia/minf/stbl/co64").Item2 + 8, 8);
            Assert.Equal(10 * 3600 * 25, Be(mov, (int)offset, 4));                 // 10:00:00:00
        }

        [Fact]
        public void ShorterMovieWrittenOverALongerOneKeepsNoOldBytes()
        {
            string dir = ClipFolder(60);
            string mov = Path.Combine(dir, "clip.mov");
            // A longer stale file of zero bytes sits where the movie will be written.
            File.WriteAllBytes(mov, new byte[100000]);
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, V2Dv(60));
            byte[] b = File.ReadAllBytes(mov);
            // Had any old zero bytes stayed after the mdat, Atoms would stop at a zero size and
            // the last end would fall short of the file length.
            Assert.Equal(b.Length, Atoms(b, 0, b.Length).Last().Item3);           // the file ends with the mdat
        }

        [Fact]
        public void RejectedXmlDeletesTheMovie()
        {
            string dir = ClipFolder(60);
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, V2Dv(60));
            Assert.True(File.Exists(Path.Combine(dir, "clip.mov")));
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, V2Dv(60, "FormatMixed"));   // tape: no movie
            Assert.False(File.Exists(Path.Combine(dir, "clip.mov")));
        }

        [Fact]
        public void AbortStopsALongGopMovieAndVariableTablesFollowTheIndex()
        {
            uint[] types = { 1, 2, 3, 3, 2, 3, 3, 1, 3, 3, 2, 3 };                  // I P B B P B B I B B P B
            string dir = ClipFolder(types.Length, types);
            XmlDocument doc = new XmlDocument();
            // MarkOut 24 is twelve frames times two; only an MPEG-2 video track is given.
            doc.LoadXml($@"<Asset {Xsi} MarkIn='0' MarkOut='24'><Attributes Construction='DoneConstruction'/>
  <Track xsi:type='VideoTrack'><Segment xsi:type='VideoSegment' MediaIn='0' MediaOut='24'>
    <HiResFormat VideoType='Format1440x1080i_29_97' VideoCompressionType='Mpeg2' BitRate='25000000' Chroma='420' GopEnd='GopClosedEnd'
      PixType='IBP' Ppix='4' Bpix='2' Widescreen='true'><MediaFile FileName='video.m2v'/></HiResFormat></Segment></Track></Asset>");
            string mov = Path.Combine(dir, "clip.mov");
            // The abort switch is static, so the finally block turns it off even when an assertion
            // fails.
            try
            {
                XmlToQt.AbortQtInProgress(true);
                XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, doc);
                Assert.False(File.Exists(mov));
            }
            finally
            {
                XmlToQt.AbortQtInProgress(false);
            }
            XmlToQt.Instance.SummitCreateQtMovieFromXml(dir, doc);

            byte[] b = File.ReadAllBytes(mov);
            Assert.Equal("xdv2", Encoding.ASCII.GetString(b, Find(b, "moov/trak#0/mdia/minf/stbl/stsd").Item2 + 4, 4));
            Tuple<string, int, int> stsc = Find(b, "moov/trak#0/mdia/minf/stbl/stsc");
            Assert.Equal(new long[] { 2, 1, 7, 2, 5 },                               // GOPs of 7 and 5 frames
                new[] { 4, 8, 12, 20, 24 }.Select(o => Be(b, stsc.Item2 + o, 4)));
            Tuple<string, int, int> co64 = Find(b, "moov/trak#0/mdia/minf/stbl/co64");
            // The second 8-byte chunk offset sits at +16, after version, flags, count and the
            // first offset; 7000 is record 7's offset.
            Assert.Equal(7000, Be(b, co64.Item2 + 16, 8));                          // second GOP at frame 7's offset
            Tuple<string, int, int> ctts = Find(b, "moov/trak#0/mdia/minf/stbl/ctts");
            // ctts entries are (count, offset) pairs from +8; at 100 ticks a frame the P is
            // delayed two frames and the next two B frames each move one frame earlier, and -100
            // is masked because Be returns the raw unsigned value.
            Assert.Equal(new long[] { 1, 0, 1, 200, 2, -100 & 0xffffffffL },        // I shown at once, P after its 2 Bs
                new[] { 8, 12, 16, 20, 24, 28 }.Select(o => Be(b, ctts.Item2 + o, 4)));
        }

        [Fact]
        public void AudioChunkSizeIsCountedInFrames()
        {
            string dir = ClipFolder(60);
            MovieDescription m = new MovieDescription(Path.Combine(dir, "clip.mov"));
            m.SetMovieFormat(true, false, 2997);
            AudioTrackDescription audio = new AudioTrackDescription(Path.Combine(dir, "audio1.pcm"), null);
            audio.SetMediaType("Pcm16");
            m.AddTrack(audio);
            // 48000 / 29.97 is about 1601.6 samples a frame, so 131072 samples make about 81.84
            // frames; the check rounds to one decimal.
            Assert.Equal(131072 / (48000 / 29.97), audio.chunkSizeInFrames, 1);   // 131072 samples a chunk
            audio.CloseFile();
        }
    }
}
