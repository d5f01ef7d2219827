// Stand-in for the MXF reference-file generator COM library (Interop.MxfRefFileGenerator), which is
// not here. A plain stand-in: for an asset folder and its clip XML it writes <clip>.mxf in the folder,
// an MXF header partition pack followed by one network locator (URL string, UTF-16) for each media
// file the XML names, so the reference file lists the media it refers to. It writes no essence
// descriptors or packages, so it is not a complete MXF file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Interop.MxfRefFileGenerator
{
	public class MxfRefFileGenObjClass
	{
		static readonly byte[] PartitionKey = { 0x06, 0x0e, 0x2b, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x02, 0x04, 0x00 };
		static readonly byte[] LocatorKey = { 0x06, 0x0e, 0x2b, 0x34, 0x02, 0x53, 0x01, 0x01, 0x0d, 0x01, 0x01, 0x01, 0x01, 0x01, 0x32, 0x00 };
		static readonly byte[] Op1a = { 0x06, 0x0e, 0x2b, 0x34, 0x04, 0x01, 0x01, 0x01, 0x0d, 0x01, 0x02, 0x01, 0x01, 0x01, 0x09, 0x00 };

		/// <summary>The folder of the asset (its path, with '\' or '/') and the asset XML.</summary>
		public void CreateReferenceFile2(ref string assetPath, ref string xml)
		{
			string folder = assetPath.Replace('\\', Path.DirectorySeparatorChar);
			if (!folder.EndsWith(".cmf", StringComparison.OrdinalIgnoreCase))
				folder += ".cmf";
			string name = Path.GetFileNameWithoutExtension(folder);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			List<string> media = new List<string>();
			foreach (XmlAttribute file in doc.SelectNodes("//*[local-name()='MediaFile']/@FileName | //*[local-name()='MediaSegment']/@FileName"))
				media.Add(file.Value);

			MemoryStream body = new MemoryStream();
			foreach (string file in media)
			{
				byte[] url = Encoding.BigEndianUnicode.GetBytes(file.Replace('\\', '/'));
				MemoryStream set = new MemoryStream();
				Two(set, 0x4001);                       // URL string
				Two(set, url.Length);
				set.Write(url, 0, url.Length);
				Klv(body, LocatorKey, set.ToArray());
			}

			MemoryStream pack = new MemoryStream();
			Two(pack, 1); Two(pack, 3);                 // MXF version 1.3
			Four(pack, 1);                              // KAG size
			Eight(pack, 0);                             // this partition
			Eight(pack, 0);                             // previous partition
			Eight(pack, 0);                             // footer partition
			Eight(pack, body.Length);                   // header byte count
			Eight(pack, 0);                             // index byte count
			Four(pack, 0);                              // index SID
			Eight(pack, 0);                             // body offset
			Four(pack, 0);                              // body SID
			pack.Write(Op1a, 0, Op1a.Length);           // operational pattern
			Four(pack, 0); Four(pack, 16);              // no essence containers

			using (FileStream fs = File.Create(Path.Combine(folder, name + ".mxf")))
			{
				Klv(fs, PartitionKey, pack.ToArray());
				body.WriteTo(fs);
			}
		}

		static void Klv(Stream s, byte[] key, byte[] value)
		{
			s.Write(key, 0, key.Length);
			s.WriteByte(0x83);                          // BER length in three bytes
			s.WriteByte((byte)(value.Length >> 16));
			s.WriteByte((byte)(value.Length >> 8));
			s.WriteByte((byte)value.Length);
			s.Write(value, 0, value.Length);
		}

		static void Two(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
		static void Four(Stream s, long v) { Two(s, (int)(v >> 16)); Two(s, (int)v); }
		static void Eight(Stream s, long v) { Four(s, v >> 32); Four(s, v); }
	}
}
