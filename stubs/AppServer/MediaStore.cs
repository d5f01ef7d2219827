// Stand-in for the K2 AppService media store (part of the AppService stand-in, see Api.cs).
// Layout under the root folder (the station folder: $K2_STATION, else station/ beside bin/):
//   <root>/<V:>/media/<bin>[/<sub bin>...]/<clip>.cmf/<clip>.xml   volumes, bins and clip folders
//   <root>/AssetTable.txt                                         the asset table, one clip a line
// A clip is in the store when the asset table lists it; its folder may be missing, and a folder
// may exist that the table does not list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IxmeZo.MediaMgr.Model;

namespace IxmeZo.MediaMgr.Model
{
	/// <summary>One row of the asset table.</summary>
	public class AssetRecord
	{
		public string MovieId;
		public string Volume;	// volume name, e.g. "V:"
		public string Bin;		// bin path under the volume, e.g. "default" or "news/local"
		public string Name;
		public DateTime Created;
		public DateTime LastChanged;

		public string BinPath { get { return Volume + "/" + Bin; } }
	}
}

namespace IxmeZo.MediaMgr
{
	public class MediaStore
	{
		public readonly string Root;
		public string TablePath { get { return Path.Combine(Root, "AssetTable.txt"); } }
		static readonly object s_lock = new object();

		public MediaStore(string root)
		{
			Root = Path.GetFullPath(root);
		}

		/// <summary>
		/// Splits an asset or bin name ("edl/cmf//local/V:/bin/clip", "bin/cmf//localhost/V:/bin",
		/// "V:/bin/clip", or with the volume given as its absolute folder path) into the volume name
		/// and the rest.
		/// </summary>
		public static void SplitName(string name, out string volume, out string rest)
		{
			string s = name.Replace('\\', '/');
			Match m = Regex.Match(s, @"^[A-Za-z]+/[A-Za-z]+//[^/]*/(.*)$");
			if (m.Success)
				s = m.Groups[1].Value;
			int colon = s.IndexOf(':');
			int end = colon >= 0 ? colon + 1 : s.IndexOf('/');
			if (end < 0)
				end = s.Length;
			volume = s.Substring(0, end);
			volume = volume.Substring(volume.LastIndexOf('/') + 1);
			rest = s.Substring(end).Trim('/');
		}

		public static void SplitAsset(string asset, out string volume, out string bin, out string clip)
		{
			string rest;
			SplitName(asset, out volume, out rest);
			int slash = rest.LastIndexOf('/');
			if (slash < 0)
				throw new ArgumentException("Not an asset name: " + asset);
			bin = rest.Substring(0, slash);
			clip = rest.Substring(slash + 1);
		}

		public string VolumeFolder(string volume)
		{
			return Path.Combine(Root, volume);
		}

		public string BinFolder(string volume, string bin)
		{
			return Path.Combine(VolumeFolder(volume), "media", bin);
		}

		public string ClipFolder(string volume, string bin, string clip)
		{
			return Path.Combine(BinFolder(volume, bin), clip + ".cmf");
		}

		public string ClipFolder(AssetRecord a)
		{
			return ClipFolder(a.Volume, a.Bin, a.Name);
		}

		public string ClipXmlPath(AssetRecord a)
		{
			return Path.Combine(ClipFolder(a), a.Name + ".xml");
		}

		/// <summary>The volumes: folders of the root named like "V:" with a media folder.</summary>
		public List<string> Volumes()
		{
			List<string> vols = new List<string>();
			foreach (string d in Directory.GetDirectories(Root))
			{
				if (d.EndsWith(":") && Directory.Exists(Path.Combine(d, "media")))
					vols.Add(Path.GetFileName(d));
			}
			vols.Sort(StringComparer.OrdinalIgnoreCase);
			return vols;
		}

		/// <summary>A bin's id: the same for the same volume and bin path.</summary>
		public static string BinId(string volume, string bin)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes((volume + "/" + bin).ToLowerInvariant()));
				return new Guid(h).ToString();
			}
		}

		public List<AssetRecord> Load()
		{
			lock (s_lock)
			{
				List<AssetRecord> list = new List<AssetRecord>();
				if (!File.Exists(TablePath))
					return list;
				foreach (string line in File.ReadAllLines(TablePath))
				{
					string[] f = line.Split('\t');
					if (f.Length < 6 || f[0] == "MovieId")
						continue;
					list.Add(new AssetRecord
					{
						MovieId = f[0], Volume = f[1], Bin = f[2], Name = f[3],
						Created = DateTime.Parse(f[4], null, System.Globalization.DateTimeStyles.RoundtripKind),
						LastChanged = DateTime.Parse(f[5], null, System.Globalization.DateTimeStyles.RoundtripKind)
					});
				}
				return list;
			}
		}

		void Save(List<AssetRecord> list)
		{
			StringBuilder sb = new StringBuilder("MovieId\tVolume\tBin\tName\tCreated\tLastChanged\n");
			foreach (AssetRecord a in list)
				sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4:o}\t{5:o}\n", a.MovieId, a.Volume, a.Bin, a.Name, a.Created, a.LastChanged);
			File.WriteAllText(TablePath, sb.ToString());
		}

		/// <summary>Loads the table, lets the action change it, and saves it, under one lock.</summary>
		public T Update<T>(Func<List<AssetRecord>, T> action)
		{
			lock (s_lock)
			{
				List<AssetRecord> list = Load();
				T result = action(list);
				Save(list);
				return result;
			}
		}

		public static AssetRecord Find(List<AssetRecord> list, string volume, string bin, string clip)
		{
			return list.Find(a => String.Equals(a.Volume, volume, StringComparison.OrdinalIgnoreCase)
				&& String.Equals(a.Bin, bin, StringComparison.OrdinalIgnoreCase)
				&& String.Equals(a.Name, clip, StringComparison.OrdinalIgnoreCase));
		}

		public AssetRecord Find(string asset)
		{
			string volume, bin, clip;
			SplitAsset(asset, out volume, out bin, out clip);
			return Find(Load(), volume, bin, clip);
		}

		public AssetRecord FindById(string movieId)
		{
			return Load().Find(a => a.MovieId == movieId);
		}

		/// <summary>
		/// Writes the clip XML of an asset into its clip folder, adding the asset to the table when
		/// it is new and marking it changed when it is not.
		/// </summary>
		public AssetRecord WriteClip(string asset, string xml)
		{
			string volume, bin, clip;
			SplitAsset(asset, out volume, out bin, out clip);
			if (!Directory.Exists(BinFolder(volume, bin)))
				throw new DirectoryNotFoundException("Bin does not exist: " + volume + "/" + bin);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return Update(list =>
			{
				AssetRecord a = Find(list, volume, bin, clip);
				if (a == null)
				{
					a = new AssetRecord { MovieId = Guid.NewGuid().ToString(), Volume = volume, Bin = bin, Name = clip, Created = DateTime.Now };
					list.Add(a);
				}
				a.LastChanged = DateTime.Now;
				Directory.CreateDirectory(ClipFolder(a));
				doc.Save(ClipXmlPath(a));
				return a;
			});
		}

		public void Touch(AssetRecord asset)
		{
			Update(list =>
			{
				AssetRecord a = list.Find(x => x.MovieId == asset.MovieId);
				if (a != null)
					a.LastChanged = DateTime.Now;
				return a;
			});
		}

		/// <summary>Reads an asset's clip XML, or null when its folder or XML is missing.</summary>
		public XmlDocument ReadClip(AssetRecord a)
		{
			if (!File.Exists(ClipXmlPath(a)))
				return null;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(ClipXmlPath(a));
			return doc;
		}

		/// <summary>The Movie element of a clip XML (namespace PdrDB__1.0, or none).</summary>
		public static XmlElement MovieNode(XmlDocument doc)
		{
			if (doc == null)
				return null;
			XmlNodeList l = doc.GetElementsByTagName("Movie", "PdrDB__1.0");
			if (l.Count == 0)
				l = doc.GetElementsByTagName("Movie");
			return l.Count > 0 ? (XmlElement)l[0] : null;
		}

		/// <summary>
		/// The media files of a clip: its MediaSegment (or HiResFormat/MediaFile) file names as paths
		/// in its own folder, or in the folder of the clip whose id prefixes the name ("id/file").
		/// </summary>
		public List<string> MediaFiles(AssetRecord a)
		{
			List<string> files = new List<string>();
			XmlDocument doc = ReadClip(a);
			if (doc == null)
				return files;
			List<XmlElement> nodes = new List<XmlElement>();
			foreach (XmlElement e in doc.GetElementsByTagName("MediaSegment", "PdrDB__1.0")) nodes.Add(e);
			foreach (XmlElement e in doc.GetElementsByTagName("MediaFile")) nodes.Add(e);
			foreach (XmlElement e in nodes)
			{
				string file = MediaFile(a, e.GetAttribute("FileName"), e.GetAttribute("MasterId"));
				if (file != null)
					files.Add(file);
			}
			return files;
		}

		/// <summary>The full path of a media file a clip names: in its own folder, or in the folder of
		/// the clip whose id is the master id or prefixes the name ("id/file").</summary>
		public string MediaFile(AssetRecord a, string fileName, string master = "")
		{
			string name = fileName.Replace('\\', '/');
			if (name.Length == 0)
				return null;
			string folder = ClipFolder(a);
			if (master.Length == 0 && name.Contains("/"))
			{
				master = name.Substring(0, name.LastIndexOf('/'));
				if (FindById(master) == null)
					master = "";
			}
			if (master.Length > 0)
			{
				AssetRecord src = FindById(master);
				if (src != null)
					folder = ClipFolder(src);
			}
			return Path.Combine(folder, name.Substring(name.LastIndexOf('/') + 1));
		}
	}
}
