// Stand-in for the serial cable (COM1, 9600 8N1) between the two servers of a redundant metadata
// pair, which a machine here does not have. The bytes one end writes reach the other end as UDP
// datagrams on this machine: the file "<station>/<PortName>" names this end's address and the peer's
// ("127.0.0.1:47001 127.0.0.2:47001"); the station is $K2_STATION, else station/ beside bin/.
// Line settings are kept and have no effect; a read that gets nothing in ReadTimeout ms throws
// TimeoutException, as the serial port does.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Stubs.SerialLink
{
	public class SerialPort
	{
		private UdpClient link;
		private IPEndPoint peer;

		public string PortName { get; set; }
		public int BaudRate { get; set; }
		public Parity Parity { get; set; }
		public int DataBits { get; set; }
		public StopBits StopBits { get; set; }
		public Handshake Handshake { get; set; }
		public int ReadTimeout { get; set; }
		public int WriteTimeout { get; set; }

		public bool IsOpen
		{
			get { return link != null; }
		}

		static IPEndPoint EndPoint(string text)
		{
			string[] parts = text.Split(':');
			return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
		}

		public void Open()
		{
			string station = Environment.GetEnvironmentVariable("K2_STATION") ??
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "station");
			string file = Path.Combine(station, PortName);
			if (!File.Exists(file))
				throw new IOException(string.Format("The port '{0}' does not exist.", PortName));
			string[] ends = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			peer = EndPoint(ends[1]);
			link = new UdpClient(EndPoint(ends[0]));
		}

		public void Close()
		{
			if (link != null)
			{
				link.Close();
				link = null;
			}
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			link.Client.ReceiveTimeout = ReadTimeout;
			try
			{
				IPEndPoint from = null;
				byte[] data = link.Receive(ref from);
				int n = Math.Min(count, data.Length);
				Array.Copy(data, 0, buffer, offset, n);
				return n;
			}
			catch (SocketException e)
			{
				if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
					throw new TimeoutException("The operation has timed out.");
				throw;
			}
		}

		/// <summary>Reads what has arrived and not been read.</summary>
		public string ReadExisting()
		{
			string text = "";
			while (link.Available > 0)
			{
				IPEndPoint from = null;
				text += new string(link.Receive(ref from).Select(b => (char)b).ToArray());
			}
			return text;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			link.Send(buffer.Skip(offset).Take(count).ToArray(), count, peer);
		}
	}
}
