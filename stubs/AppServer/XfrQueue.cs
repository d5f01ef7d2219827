// Stand-in for the AppService's transfer queue (part of the AppService stand-in, see Api.cs).
// "Import File" copies a media file (a local path, or over HTTP from another host) into a new clip
// of the media store; "Send to File" writes a clip's media into one file. Each item runs on its
// own thread and reports Pending, Transferring, Done or Error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using IxmeZo.MediaMgr.Model;
using IxmeZo.Mseries.TransferQueue;
using Interop.IndexFileGenerator;

namespace IxmeZo.MediaMgr
{
	public class XfrQueue : IXfrQueue
	{
		/// <summary>The HRESULT of a full queue.</summary>
		public const int E_QUEUEFULL = unchecked((int)0x80044F01);
		static readonly string[] StateNames = { "Pending", "Transferring", "Done", "Error", "Aborted" };

		class Item
		{
			public string Src, Dst, Type;
			public int State, ErrorCode;
			public string Error;
		}

		readonly MediaStore m_store;
		readonly Dictionary<int, Item> m_items = new Dictionary<int, Item>();
		int m_nextToken = 1;
		public int Capacity = 64;

		public XfrQueue(MediaStore store)
		{
			m_store = store;
		}

		public void AddXfrItem(string srcUml, string dstUml, string type, out int token)
		{
			Item item = new Item { Src = srcUml, Dst = dstUml, Type = type };
			lock (m_items)
			{
				int active = 0;
				foreach (Item i in m_items.Values)
					if (i.State < 2) active++;
				if (active >= Capacity)
					throw new COMException("The transfer queue is full", E_QUEUEFULL);
				token = m_nextToken++;
				m_items[token] = item;
			}
			Thread t = new Thread(() => Run(item));
			t.IsBackground = true;
			t.Start();
		}

		public void GetXfrItemProperty(int token, string property, out object value)
		{
			Item item = Get(token);
			switch (property.ToLower())
			{
				case "state": value = item.State; break;
				case "errorcode": value = item.ErrorCode; break;
				case "errormessage": value = item.Error ?? ""; break;
				default: throw new ArgumentException("Unknown transfer item property " + property);
			}
		}

		public void GetXfrItemXml(int token, out string xml)
		{
			Item item = Get(token);
			xml = String.Format("<TransferItems><Data xmlns=\"x-schema:#Schema1\"><TransferItem State=\"{0}\" SourceUml=\"{1}\" DestUml=\"{2}\" Type=\"{3}\" ErrorCode=\"{4}\" /></Data></TransferItems>",
				StateNames[item.State], Esc(item.Src), Esc(item.Dst), Esc(item.Type), item.ErrorCode);
		}

		static string Esc(string s)
		{
			return System.Security.SecurityElement.Escape(s);
		}

		Item Get(int token)
		{
			lock (m_items)
			{
				Item item;
				if (!m_items.TryGetValue(token, out item))
					throw new ArgumentException("No transfer item " + token);
				return item;
			}
		}

		/// <summary>Splits "[scheme:user@]host/&lt;kind&gt;File/path" into host, kind and path.</summary>
		public static void SplitUml(string uml, out string host, out string kind, out string path)
		{
			Match m = Regex.Match(uml, @"^(?:[^/@]*@)?([^/]*)/(\w*)File/(.*)$");
			if (!m.Success)
				throw new ArgumentException("Not a transfer address: " + uml);
			host = m.Groups[1].Value;
			kind = m.Groups[2].Value;
			path = m.Groups[3].Value;
		}

		static bool IsLocal(string host)
		{
			return host == "" || host.ToLower() == "localhost" || host.ToLower() == "local" || host == "127.0.0.1";
		}

		void Run(Item item)
		{
			try
			{
				item.State = 1;
				if (item.Type == "Import File")
					Import(item);
				else if (item.Type == "Send to File")
					Export(item);
				else
					throw new ArgumentException("Unknown transfer type " + item.Type);
				item.State = 2;
			}
			catch (Exception e)
			{
				item.Error = e.Message;
				item.ErrorCode = e is COMException ? ((COMException)e).ErrorCode : unchecked((int)0x80004005);
				item.State = 3;
			}
		}

		/// <summary>Copies the source file into a new clip of the destination bin, with its index file
		/// and a clip XML of one video track of the whole file; marks and lengths count fields.</summary>
		void Import(Item item)
		{
			string host, kind, path, dhost, dkind, asset;
			SplitUml(item.Src, out host, out kind, out path);
			SplitUml(item.Dst, out dhost, out dkind, out asset);
			string volume, bin, clip;
			MediaStore.SplitAsset(asset, out volume, out bin, out clip);
			if (m_store.Find(asset) != null)
				throw new IOException("Clip already exists: " + asset);
			string folder = m_store.ClipFolder(volume, bin, clip);
			if (!Directory.Exists(m_store.BinFolder(volume, bin)))
				throw new DirectoryNotFoundException("Bin does not exist: " + volume + "/" + bin);
			string fileName = Path.GetFileName(path.Replace('\\', '/'));
			string media = Path.Combine(folder, fileName);
			Directory.CreateDirectory(folder);
			try
			{
				if (IsLocal(host))
					File.Copy(IndexFile.Native(path), media);
				else
					using (WebClient wc = new WebClient())
						wc.DownloadFile("http://" + host + "/" + path.TrimStart('/'), media);
				string idx = Path.Combine(folder, fileName.Replace('.', '_') + ".idx");
				string aspect, segXml;
				int rate, size;
				new IndexFileGenObjClass().CreateMpegVideoIndexFile(idx, media, "", 0, -1, 0, out aspect, out rate, out size, out segXml);
				IndexFile header = IndexFile.ReadHeader(idx);
				int fields = header.Frames * 2;
				string xml = String.Format("<XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\" /><Data><Movie MovieName=\"{0}\" MarkIn=\"0\" MarkOut=\"{1}\" VideoFormat=\"{2}\"><Attributes /><TrackCount NumVideo=\"1\" NumAudio=\"0\" />"
					+ "<Track TrackType=\"PdrMpegStdDefVideoTrack\" TrackNumber=\"1\" TrackLength=\"{1}\" NumSegments=\"1\"><Segment Duration=\"{1}\" StartPosition=\"0\" NumExtensions=\"0\">"
					+ "<MediaSegment FileType=\"FileTypeMpegVideo\" MediaIn=\"0\" MediaOut=\"{1}\" FileName=\"{3}\" IndexFileName=\"{4}\" SampleRate=\"{5}\" SampleSize=\"{6}\" VideoFormat=\"{2}\"><MpegSegment AspectRatio=\"{7}\">{8}</MpegSegment></MediaSegment>"
					+ "</Segment></Track></Movie></Data></XML>",
					Esc(clip), fields, header.VideoFormat, Esc(fileName), Esc(Path.GetFileName(idx)), rate, size, aspect, segXml);
				m_store.WriteClip(asset, xml);
			}
			catch
			{
				if (m_store.Find(asset) == null)
					Directory.Delete(folder, true);
				throw;
			}
		}

		/// <summary>Writes the media of the source clip, one file after another, into the destination file.</summary>
		void Export(Item item)
		{
			string host, kind, asset, dhost, dkind, path;
			SplitUml(item.Src, out host, out kind, out asset);
			SplitUml(item.Dst, out dhost, out dkind, out path);
			AssetRecord a = m_store.Find(asset);
			if (a == null)
				throw new FileNotFoundException("Clip does not exist: " + asset);
			List<string> media = m_store.MediaFiles(a);
			if (media.Count == 0)
				throw new FileNotFoundException("Clip has no media: " + asset);
			using (FileStream output = File.Create(IndexFile.Native(path)))
			{
				foreach (string f in media)
					using (FileStream input = File.OpenRead(f))
						input.CopyTo(output);
			}
		}
	}
}
