// Stand-in for the AppService's MediaMgr (part of the AppService stand-in, see Api.cs): asset,
// bin and volume calls, queries with result sets, properties and change notices, all answered
// from the media store (MediaStore.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using IxmeZo.MediaMgr.Model;
using IxmeZo.Mseries.Editor;
using IxmeZo.Mseries.MediaMgr;

namespace IxmeZo.MediaMgr
{
	public class MediaManager : IMediaMgr, IDisposable
	{
		readonly MediaStore m_store;
		readonly Dictionary<int, List<Dictionary<string, object>>> m_results = new Dictionary<int, List<Dictionary<string, object>>>();
		int m_nextHandle = 1;
		List<AssetRecord> m_snapshot;

		public MediaManager(MediaStore store)
		{
			m_store = store;
			m_snapshot = store.Load();
		}

		public MediaStore Store { get { return m_store; } }

		public bool AssetExists(string asset)
		{
			return m_store.Find(asset) != null;
		}

		public bool BinExists(string bin)
		{
			string volume, rest;
			MediaStore.SplitName(bin, out volume, out rest);
			return Directory.Exists(m_store.BinFolder(volume, rest));
		}

		public void CreateBin(string volume, string bin)
		{
			string v, rest;
			MediaStore.SplitName(volume + "/" + bin, out v, out rest);
			Directory.CreateDirectory(m_store.BinFolder(v, rest));
		}

		public void DeleteAsset(string asset)
		{
			string volume, bin, clip;
			MediaStore.SplitAsset(asset, out volume, out bin, out clip);
			m_store.Update(list =>
			{
				AssetRecord a = MediaStore.Find(list, volume, bin, clip);
				if (a == null)
					throw new ArgumentException("Asset does not exist: " + asset);
				list.Remove(a);
				KeepReferredMedia(a, list);
				if (Directory.Exists(m_store.ClipFolder(a)))
					Directory.Delete(m_store.ClipFolder(a), true);
				return a;
			});
		}

		/// <summary>
		/// The media of a deleted clip that other clips refer to ("id/file") move, with their index
		/// files, into the folder of the first clip naming them, which the others then refer to.
		/// </summary>
		void KeepReferredMedia(AssetRecord deleted, List<AssetRecord> list)
		{
			Dictionary<string, AssetRecord> holders = new Dictionary<string, AssetRecord>();
			foreach (AssetRecord c in list)
			{
				XmlDocument doc = m_store.ReadClip(c);
				if (doc == null)
					continue;
				bool changed = false;
				foreach (XmlElement seg in doc.GetElementsByTagName("MediaSegment", "PdrDB__1.0"))
				{
					string name = seg.GetAttribute("FileName");
					if (!name.StartsWith(deleted.MovieId + "/"))
						continue;
					name = name.Substring(deleted.MovieId.Length + 1);
					if (!holders.ContainsKey(name))
					{
						holders[name] = c;
						foreach (string f in new[] { name, name.Replace('.', '_') + ".idx" })
							if (File.Exists(Path.Combine(m_store.ClipFolder(deleted), f)))
								File.Move(Path.Combine(m_store.ClipFolder(deleted), f), Path.Combine(m_store.ClipFolder(c), f));
					}
					seg.SetAttribute("FileName", holders[name] == c ? name : holders[name].MovieId + "/" + name);
					changed = true;
				}
				if (changed)
					doc.Save(m_store.ClipXmlPath(c));
			}
		}

		/// <summary>
		/// A shallow copy: the new clip's XML refers to the source clip's media by its id
		/// ("id/file"), so no media is copied.
		/// </summary>
		public void CopyAsset(string srcAsset, string dstAsset)
		{
			AssetRecord src = m_store.Find(srcAsset);
			if (src == null)
				throw new ArgumentException("Asset does not exist: " + srcAsset);
			if (m_store.Find(dstAsset) != null)
				throw new ArgumentException("Asset already exists: " + dstAsset);
			XmlDocument doc = m_store.ReadClip(src);
			if (doc == null)
				throw new FileNotFoundException("Clip XML missing for " + srcAsset);
			foreach (XmlElement seg in doc.GetElementsByTagName("MediaSegment", "PdrDB__1.0"))
			{
				string f = seg.GetAttribute("FileName");
				if (f.Length > 0 && !f.Contains("/"))
					seg.SetAttribute("FileName", src.MovieId + "/" + Path.GetFileName(f.Replace('\\', '/')));
			}
			string volume, bin, clip;
			MediaStore.SplitAsset(dstAsset, out volume, out bin, out clip);
			XmlElement movie = MediaStore.MovieNode(doc);
			if (movie != null && movie.HasAttribute("MovieName"))
				movie.SetAttribute("MovieName", clip);
			m_store.WriteClip(dstAsset, doc.OuterXml);
		}

		public void CreateAssetFromXml(string asset, string xml)
		{
			if (m_store.Find(asset) != null)
				throw new ArgumentException("Asset already exists: " + asset);
			m_store.WriteClip(asset, xml);
		}

		public ISimpleEditor CreateEditor(string asset)
		{
			return new SimpleEditor(m_store, asset);
		}

		public object GetProperty(string asset, string properties)
		{
			if (asset.StartsWith("bin/"))
			{
				string volume, rest;
				MediaStore.SplitName(asset, out volume, out rest);
				if (!Directory.Exists(m_store.BinFolder(volume, rest)))
					throw new ArgumentException("Bin does not exist: " + asset);
				return MediaStore.BinId(volume, rest);
			}
			AssetRecord a = m_store.Find(asset);
			if (a == null)
				throw new ArgumentException("Asset does not exist: " + asset);
			Dictionary<string, object> row = Row(a);
			string[] names = properties.Split('+');
			if (names.Length == 1)
				return Value(row, names[0]);
			return names.Select(n => Value(row, n)).ToArray();
		}

		/// <summary>The current bin: the first volume's "default" bin.</summary>
		public void GetCurrentBin(ref string location, ref string bin)
		{
			List<string> volumes = m_store.Volumes();
			location = volumes.Count > 0 ? volumes[0] : "V:";
			bin = "default";
		}

		/// <summary>One row a volume; "DatasetName" is the volume's folder path.</summary>
		public int EnumerateVolumes(ref int count)
		{
			List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
			foreach (string v in m_store.Volumes())
			{
				Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				row["DatasetName"] = m_store.VolumeFolder(v);
				row["Name"] = v;
				rows.Add(row);
			}
			count = rows.Count;
			return AddResults(rows);
		}

		public int EnumerateAssets(string volume, string bin, ref int count)
		{
			string v, rest;
			MediaStore.SplitName(volume + "/" + bin, out v, out rest);
			List<Dictionary<string, object>> rows = m_store.Load()
				.Where(a => String.Equals(a.Volume, v, StringComparison.OrdinalIgnoreCase) && String.Equals(a.Bin, rest, StringComparison.OrdinalIgnoreCase))
				.Select(Row).ToList();
			count = rows.Count;
			return AddResults(rows);
		}

		/// <summary>
		/// Runs a query of the forms the callers pass: conditions joined by "and", each
		/// "[Movie.]field [not] like 'pattern'" or "[Movie.]field = 'value'", then an optional
		/// "ORDER BY [Movie.]field ASC|DESC". The count is the number of assets found.
		/// </summary>
		public int SelectAssets(string query, ref int count)
		{
			string where = query, order = null;
			Match om = Regex.Match(query, @"^(.*?)\s*ORDER\s+BY\s+(?:Movie\.)?(\w+)\s*(ASC|DESC)?\s*$", RegexOptions.IgnoreCase);
			if (om.Success)
			{
				where = om.Groups[1].Value;
				order = om.Groups[2].Value;
			}
			IEnumerable<Dictionary<string, object>> rows = m_store.Load().Select(Row);
			foreach (string cond in Regex.Split(where, @"\s+and\s+", RegexOptions.IgnoreCase))
			{
				if (cond.Trim().Length == 0)
					continue;
				Match m = Regex.Match(cond.Trim(), @"^(?:Movie\.)?(\w+)\s+(not\s+)?(like|=)\s*'(.*)'$", RegexOptions.IgnoreCase);
				if (!m.Success)
					throw new ArgumentException("Query not understood: " + cond);
				string field = m.Groups[1].Value;
				bool not = m.Groups[2].Success;
				bool like = m.Groups[3].Value.ToLower() == "like";
				string pattern = m.Groups[4].Value;
				Regex re = new Regex("^" + (like ? Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") : Regex.Escape(pattern)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				rows = rows.Where(r => re.IsMatch(Convert.ToString(Value(r, field))) != not).ToList();
			}
			if (order != null)
			{
				rows = rows.OrderBy(r => Value(r, order));
				if (om.Groups[3].Value.ToUpper() == "DESC")
					rows = rows.Reverse();
			}
			List<Dictionary<string, object>> list = rows.ToList();
			count = list.Count;
			return AddResults(list);
		}

		/// <summary>
		/// Returns rows start.. start+count-1 of a result set: an array of rows, each an array of the
		/// properties named ("a+b+c"); a single row of a single property comes back bare.
		/// </summary>
		public void GetResultProperty(int handle, string properties, int start, int count, ref int retrieved, ref object values)
		{
			List<Dictionary<string, object>> rows;
			lock (m_results)
			{
				if (!m_results.TryGetValue(handle, out rows))
					throw new ArgumentException("No result set " + handle);
			}
			string[] names = properties.Split('+');
			List<object> result = new List<object>();
			for (int i = start; i < rows.Count && i < start + count; i++)
				result.Add(names.Select(n => Value(rows[i], n)).ToArray());
			retrieved = result.Count;
			if (count == 1 && names.Length == 1 && result.Count == 1)
				values = ((object[])result[0])[0];
			else
				values = result.ToArray();
		}

		public void CloseResults(int handle)
		{
			lock (m_results)
				m_results.Remove(handle);
		}

		/// <summary>
		/// Waits up to timeoutMs for the asset table to change since the last call, and reports the
		/// changes as PdrDB notices (MovieAdded with the clip's marks, MovieModified, MovieRenamed
		/// with the new names, MovieDeleted). A notice names the volume as asset names do ("V:"),
		/// so that DatasetName/GroupName is a bin name such as "V:/default".
		/// </summary>
		public void GetXmlChanges(int timeoutMs, ref int changes, ref string xml)
		{
			DateTime until = DateTime.Now.AddMilliseconds(timeoutMs);
			StringBuilder sb;
			int n;
			while (true)
			{
				List<AssetRecord> now = m_store.Load();
				sb = new StringBuilder();
				n = 0;
				foreach (AssetRecord a in now)
				{
					AssetRecord old = m_snapshot.Find(o => o.MovieId == a.MovieId);
					if (old == null)
					{
						XmlElement movie = MediaStore.MovieNode(m_store.ReadClip(a));
						string markIn = movie != null && movie.HasAttribute("MarkIn") ? movie.GetAttribute("MarkIn") : "0";
						string markOut = movie != null && movie.HasAttribute("MarkOut") ? movie.GetAttribute("MarkOut") : "0";
						sb.Append(Notice("MovieAdded", a, String.Format("<MovieAddedNotice MarkIn=\"{0}\" MarkOut=\"{1}\" />", markIn, markOut)));
						n++;
					}
					else if (old.Name != a.Name || old.Bin != a.Bin || old.Volume != a.Volume)
					{
						sb.Append(Notice("MovieRenamed", old, String.Format("<RenameNotice MovieName=\"{0}\" GroupName=\"{1}\" DatasetName=\"{2}\" />",
							Esc(a.Name), Esc(a.Bin), Esc(a.Volume))));
						n++;
					}
					else if (old.LastChanged != a.LastChanged)
					{
						sb.Append(Notice("MovieModified", a, ""));
						n++;
					}
				}
				foreach (AssetRecord old in m_snapshot)
				{
					if (!now.Exists(a => a.MovieId == old.MovieId))
					{
						sb.Append(Notice("MovieDeleted", old, ""));
						n++;
					}
				}
				m_snapshot = now;
				if (n > 0 || DateTime.Now >= until)
					break;
				Thread.Sleep(200);
			}
			changes = n;
			xml = "<XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\" /><Data>" + sb + "</Data></XML>";
		}

		public void Dispose()
		{
		}

		string Notice(string type, AssetRecord a, string inner)
		{
			return String.Format("<Notice EventType=\"{0}\" MovieName=\"{1}\" GroupName=\"{2}\" DatasetName=\"{3}\">{4}</Notice>",
				type, Esc(a.Name), Esc(a.Bin), Esc(a.Volume), inner);
		}

		static string Esc(string s)
		{
			return System.Security.SecurityElement.Escape(s);
		}

		int AddResults(List<Dictionary<string, object>> rows)
		{
			lock (m_results)
			{
				int h = m_nextHandle++;
				m_results[h] = rows;
				return h;
			}
		}

		static object Value(Dictionary<string, object> row, string name)
		{
			object v;
			if (!row.TryGetValue(name.Trim(), out v))
				throw new ArgumentException("Unknown property " + name);
			return v;
		}

		/// <summary>The properties of an asset, from its table row and its clip XML.</summary>
		Dictionary<string, object> Row(AssetRecord a)
		{
			Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			row["Name"] = a.Name;
			row["MovieId"] = a.MovieId;
			row["Bin"] = a.Bin;
			row["BinId"] = MediaStore.BinId(a.Volume, a.Bin);
			row["DatasetName"] = m_store.VolumeFolder(a.Volume);
			row["createdTime"] = a.Created;
			row["lastChangedTime"] = a.LastChanged;
			XmlDocument doc = m_store.ReadClip(a);
			XmlElement movie = MediaStore.MovieNode(doc);
			string format = movie != null ? movie.GetAttribute("VideoFormat") : "";
			row["videoFormatStr"] = format;
			bool dropFrame = false;
			if (doc != null)
			{
				foreach (XmlElement tc in doc.GetElementsByTagName("TimecodeSegment", "PdrDB__1.0"))
					dropFrame |= tc.GetAttribute("DropFrame") == "1";
			}
			row["dropFrame"] = dropFrame || format.Contains("59") || format.Contains("29");
			int markIn = movie != null && movie.HasAttribute("MarkIn") ? Convert.ToInt32(movie.GetAttribute("MarkIn")) : 0;
			int markOut = movie != null && movie.HasAttribute("MarkOut") ? Convert.ToInt32(movie.GetAttribute("MarkOut")) : 0;
			row["markIn"] = markIn;
			row["markOut"] = markOut;
			StringBuilder s = new StringBuilder();
			s.AppendFormat("Name:          {0}\n", a.Name);
			s.AppendFormat("Bin:           {0}/{1}\n", a.Volume, a.Bin);
			s.AppendFormat("Movie id:      {0}\n", a.MovieId);
			s.AppendFormat("Created:       {0}\n", a.Created);
			s.AppendFormat("Last changed:  {0}\n", a.LastChanged);
			s.AppendFormat("Folder:        {0}{1}\n", m_store.ClipFolder(a), Directory.Exists(m_store.ClipFolder(a)) ? "" : " (missing)");
			if (doc == null)
			{
				s.Append("Clip XML:      missing\n");
			}
			else
			{
				s.AppendFormat("Video format:  {0}\n", format);
				s.AppendFormat("Mark in/out:   {0} / {1} ({2} frames)\n", markIn, markOut, markOut - markIn);
				List<string> tracks = new List<string>();
				foreach (XmlElement t in doc.GetElementsByTagName("Track", "PdrDB__1.0"))
					tracks.Add(t.GetAttribute("TrackType"));
				s.AppendFormat("Tracks:        {0} {1}\n", tracks.Count, tracks.Count > 0 ? "(" + String.Join(", ", tracks.ToArray()) + ")" : "");
				List<string> media = m_store.MediaFiles(a);
				long bytes = media.Where(File.Exists).Sum(f => new FileInfo(f).Length);
				s.AppendFormat("Media files:   {0}, {1} missing, {2} bytes", media.Count, media.Count(f => !File.Exists(f)), bytes);
			}
			row["summary"] = s.ToString();
			return row;
		}
	}
}
