// Stand-in for a DG catch server (a device that receives commercial spots), which is not here.
// It serves, on loopback HTTP, the spot files of a folder:
//   /cgi-bin/nph-wwwbrowse[?...]          inventory of the SD spots: the files in the folder
//   /cgi-bin/nph-wwwbrowse-hd720p[?...]   inventory of the files in its hd720p subfolder
//   /cgi-bin/nph-wwwbrowse-hd1080i[?...]  inventory of the files in its hd1080i subfolder
//   /<path>                               a spot file; "/" answers the ping
// A spot's house id is its file name without extension, its arrival time the file's write time.
//   CatchServer.exe <folder> <port>       runs until Enter is pressed or standard input closes.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace K2Tools.Stubs
{
	static class CatchServer
	{
		static string s_folder;

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: CatchServer.exe <folder> <port>");
				return 1;
			}
			s_folder = Path.GetFullPath(args[0]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
			listener.Start();
			Thread serve = new Thread(() =>
			{
				while (listener.IsListening)
				{
					try { Answer(listener.GetContext()); }
					catch (Exception e) { Console.Error.WriteLine(e.Message); }
				}
			});
			serve.IsBackground = true;
			serve.Start();
			Console.WriteLine("DG catch server for {0} on http://127.0.0.1:{1}/", s_folder, args[1]);
			Console.ReadLine();
			listener.Stop();
			return 0;
		}

		static void Answer(HttpListenerContext context)
		{
			string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
			byte[] body;
			if (path.StartsWith("/cgi-bin/nph-wwwbrowse"))
			{
				string sub = path.Substring("/cgi-bin/nph-wwwbrowse".Length).TrimStart('-');
				body = Encoding.ASCII.GetBytes(Inventory(sub));
			}
			else if (path == "/")
			{
				body = Encoding.ASCII.GetBytes("<html><body>DG catch server</body></html>");
			}
			else
			{
				string file = Path.GetFullPath(Path.Combine(s_folder, path.TrimStart('/')));
				if (!file.StartsWith(s_folder) || !File.Exists(file))
				{
					context.Response.StatusCode = 404;
					context.Response.Close();
					return;
				}
				body = File.ReadAllBytes(file);
			}
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		/// <summary>The inventory of the spot files in the folder (SD) or its hd720p/hd1080i subfolder,
		/// newest first, one element a line.</summary>
		static string Inventory(string sub)
		{
			string dir = sub.Length == 0 ? s_folder : Path.Combine(s_folder, sub);
			FileInfo[] files = Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles() : new FileInfo[0];
			Array.Sort(files, (a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?>\n<inventory>\n<header>");
			sb.AppendFormat("<num_spots>{0}</num_spots><media_path>D:\\{1}</media_path></header>\n", files.Length, sub);
			foreach (FileInfo f in files)
			{
				string id = System.Security.SecurityElement.Escape(Path.GetFileNameWithoutExtension(f.Name));
				sb.AppendFormat("<spot><house_id>{0}</house_id><isci>{0}</isci><file_name>{1}</file_name><arrival_date_time>{2:yyyy-MM-ddTHH:mm:ss}</arrival_date_time></spot>\n",
					id, System.Security.SecurityElement.Escape(f.Name), f.LastWriteTime);
			}
			return sb.Append("</inventory>").ToString();
		}
	}
}
