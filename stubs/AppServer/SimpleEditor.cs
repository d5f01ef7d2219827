// Stand-in for the AppService's simple editor (part of the AppService stand-in, see Api.cs):
// edits one clip's XML in the media store.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using IxmeZo.MediaMgr.Model;
using IxmeZo.Mseries.Editor;

namespace IxmeZo.MediaMgr
{
	public class SimpleEditor : ISimpleEditor2, IDisposable
	{
		const string Ns = "PdrDB__1.0";
		MediaStore m_store;
		string m_asset;

		public SimpleEditor(MediaStore store, string asset)
		{
			m_store = store;
			m_asset = asset;
		}

		AssetRecord Asset()
		{
			if (m_store == null)
				throw new InvalidOperationException("The editor is detached");
			AssetRecord a = m_store.Find(m_asset);
			if (a == null)
				throw new ArgumentException("Asset does not exist: " + m_asset);
			return a;
		}

		/// <summary>Loads the clip XML, lets the action change its Movie element, and writes it back.</summary>
		void Edit(Action<XmlElement> action)
		{
			AssetRecord a = Asset();
			XmlDocument doc = m_store.ReadClip(a);
			XmlElement movie = MediaStore.MovieNode(doc);
			if (movie == null)
				throw new InvalidOperationException("Clip XML missing for " + m_asset);
			action(movie);
			m_store.WriteClip(m_asset, doc.OuterXml);
		}

		public void FromXml(string xml)
		{
			if (m_store == null)
				throw new InvalidOperationException("The editor is detached");
			m_store.WriteClip(m_asset, xml);
		}

		/// <summary>The clip XML, with its media and index file names as full paths.</summary>
		public void GetXml(string query, ref string xml)
		{
			AssetRecord a = Asset();
			XmlDocument doc = m_store.ReadClip(a);
			if (doc == null)
				throw new FileNotFoundException("Clip XML missing for " + m_asset);
			foreach (XmlElement seg in doc.GetElementsByTagName("MediaSegment", Ns))
			{
				string file = m_store.MediaFile(a, seg.GetAttribute("FileName"));
				if (file != null && seg.HasAttribute("IndexFileName"))
					seg.SetAttribute("IndexFileName", Path.Combine(Path.GetDirectoryName(file), Path.GetFileName(seg.GetAttribute("IndexFileName").Replace('\\', '/'))));
				if (file != null)
					seg.SetAttribute("FileName", file);
			}
			xml = doc.OuterXml;
		}

		/// <summary>"clearconstructionstate" takes the construction state off the clip; other
		/// properties are kept as attributes of its Attributes element.</summary>
		public void SetProperty(string name, object value)
		{
			Edit(movie =>
			{
				XmlElement attrs = (XmlElement)movie.GetElementsByTagName("Attributes", movie.NamespaceURI)[0];
				if (attrs == null)
					attrs = (XmlElement)movie.PrependChild(movie.OwnerDocument.CreateElement("Attributes", movie.NamespaceURI));
				if (name.ToLower() == "clearconstructionstate")
					attrs.RemoveAttribute("Construction");
				else
					attrs.SetAttribute(name, Convert.ToString(value));
			});
		}

		public object GetProperty(string name)
		{
			if (name.ToUpper() == "URI")
				return m_asset;
			XmlElement movie = MediaStore.MovieNode(m_store.ReadClip(Asset()));
			return movie == null ? null : movie.GetAttribute(name);
		}

		public void CreateExtension(string parent, int index, string vendor, string kind, string name, string version, object value)
		{
			Edit(movie =>
			{
				XmlElement ext = movie.OwnerDocument.CreateElement("Extension", movie.NamespaceURI);
				ext.SetAttribute("Vendor", vendor);
				ext.SetAttribute("Kind", kind);
				ext.SetAttribute("Name", name);
				ext.SetAttribute("Version", version);
				ext.InnerText = Convert.ToString(value);
				movie.AppendChild(ext);
			});
		}

		public void StripeTimecode(string timecode)
		{
			Edit(movie => movie.SetAttribute("StartTimecode", timecode));
		}

		/// <summary>Writes Thumb.jpg into the clip folder: a plain frame, as the stand-in decodes no video.</summary>
		public void CreateThumbnail(int frame)
		{
			AssetRecord a = Asset();
			using (Bitmap bmp = new Bitmap(160, 90))
			{
				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(Color.Black);
				bmp.Save(Path.Combine(m_store.ClipFolder(a), "Thumb.jpg"), ImageFormat.Jpeg);
			}
			m_store.Touch(a);
		}

		public void Detach()
		{
			m_store = null;
		}

		public void Dispose()
		{
			Detach();
		}
	}
}
