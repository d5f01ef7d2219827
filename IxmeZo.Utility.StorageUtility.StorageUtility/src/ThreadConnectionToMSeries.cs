using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// One session with a controller of an NEC M-Series RAID: a telnet login, the commands of the
	/// firmware, log and disable jobs, and the FTP transfers to and from the controller. Each
	/// public method runs on a thread of its own started by the M-Series forms. The steps whose
	/// outcome the controller prints (upload mode, firmware load, logs, disable) only send their
	/// command here; the form reads the answer through ReadText and decides. The FTP steps and the
	/// connect raise their own complete or error events.
	/// </summary>
	public class ThreadConnectionToMSeries
	{
		#region Settings
		/// <summary>
		/// Telnet and FTP ports of the controllers, from the program's settings.
		/// </summary>
		public static int TelnetPort = GetSetting("MSeriesTelnetPort", 23);
		public static int FtpPort = GetSetting("MSeriesFtpPort", 21);

		/// <summary>
		/// Local folder the downloaded controller logs are saved in, one subfolder per controller.
		/// </summary>
		public static string LogFolder = ConfigurationManager.AppSettings["MSeriesLogFolder"] != null ?
			ConfigurationManager.AppSettings["MSeriesLogFolder"] :
			Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxmeZo"), "MSeriesLogs");

		private const int LOGIN_TIMEOUT = 15000;

		// Commands of the controller's command line.
		private const string CMD_UPLOAD_MODE = "arrayupdate -create";
		private const string CMD_LOAD_FIRMWARE = "arrayupdate -update";
		private const string CMD_SAVE_LOGS = "arraylog -save";
		private const string CMD_DISABLE_CONTROLLER = "arrayctrl -disable ";

		// Folders of the controller's FTP area: the upload area and the saved logs.
		private const string FTP_UPLOAD_FOLDER = "update";
		private const string FTP_LOG_FOLDER = "log";
		#endregion

		private string m_username;
		private string m_password;
		private string m_address;
		private string m_binFilePath;
		private string m_infFilePath;
		private TcpClient m_client;
		private NetworkStream m_stream;

		#region Events
		public delegate void ConnectToHostErrorHandler(object connectionThread, MsgEventArgs args);
		public delegate void ConnectToHostCompleteHandler(object connectionThread, EventArgs args);
		public delegate void UpdateConsoleHandler(object connectionThread, MsgEventArgs args);
		public delegate void UploadModeErrorHandler(object connectionThread, MsgEventArgs args);
		public delegate void UploadModeCompleteHandler(object connectionThread, EventArgs args);
		public delegate void UploadFtpErrorHandler(object connectionThread, MsgEventArgs args);
		public delegate void UploadFtpCompleteHandler(object connectionThread, EventArgs args);
		public delegate void RequestLogsErrorHandler(object connectionThread, MsgEventArgs args);
		public delegate void RequestLogsCompleteHandler(object connectionThread, EventArgs args);
		public delegate void DownloadLogsErrorHandler(object connectionThread, MsgEventArgs args);
		public delegate void DownloadLogsCompleteHandler(object connectionThread, EventArgs args);

		public event ConnectToHostErrorHandler onConnectError;
		public event ConnectToHostCompleteHandler onConnectComplete;
		public event UpdateConsoleHandler onUpdateConsole;
		public event UploadModeErrorHandler onUploadModeError;
		public event UploadModeCompleteHandler onUploadModeComplete;
		public event UploadFtpErrorHandler onUploadFtpError;
		public event UploadFtpCompleteHandler onUploadFtpComplete;
		// Also the events of the disable command, whose answer is read the same way.
		public event RequestLogsErrorHandler onRequestLogsError;
		public event RequestLogsCompleteHandler onRequestLogsComplete;
		public event DownloadLogsErrorHandler onDownloadLogsError;
		public event DownloadLogsCompleteHandler onDownloadLogsComplete;
		#endregion

		public ThreadConnectionToMSeries(string username, string password, string address)
		{
			m_username = username;
			m_password = password;
			m_address = address;
			m_binFilePath = string.Empty;
			m_infFilePath = string.Empty;
		}

		#region Telnet
		/// <summary>
		/// Opens the telnet session and logs in; the text the controller prints goes to the
		/// console.
		/// </summary>
		public void ConnectToHost()
		{
			try
			{
				m_client = new TcpClient();
				m_client.Connect(m_address, TelnetPort);
				m_stream = m_client.GetStream();
				m_client.ReceiveTimeout = LOGIN_TIMEOUT;

				WaitFor("login:");
				Send(m_username);
				WaitFor("Password:");
				Send(m_password);
				if (WaitFor(">").Contains("Login incorrect"))
				{
					throw new Exception("Login incorrect.");
				}
				m_client.ReceiveTimeout = 0;
			}
			catch (Exception e)
			{
				Disconnect();
				if (onConnectError != null)
					onConnectError(this, new MsgEventArgs(e.Message, 0));
				return;
			}
			if (onConnectComplete != null)
				onConnectComplete(this, new EventArgs());
		}

		public void Disconnect()
		{
			try
			{
				if (m_client != null)
					m_client.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads what the controller printed, at most maxLength bytes; blocks until there is
		/// some. Returns the number of bytes read, zero or less once the session is closed.
		/// </summary>
		public int ReadText(ref string text, uint maxLength)
		{
			try
			{
				byte[] buffer = new byte[maxLength];
				int count = m_stream.Read(buffer, 0, (int)maxLength);
				if (count > 0)
					text = Decode(buffer, count);
				return count;
			}
			catch
			{
				return -1;
			}
		}

		public void SendText(string text)
		{
			try
			{
				Send(text);
			}
			catch (Exception e)
			{
				UpdateConsole(Environment.NewLine + "Failed to send '" + text + "': " + e.Message + Environment.NewLine);
			}
		}

		/// <summary>
		/// Answers a "May I execute" question of the controller.
		/// </summary>
		public void SendYes()
		{
			SendText("YES");
		}

		public void SendEnter()
		{
			SendText(string.Empty);
		}

		public bool PingHost()
		{
			try
			{
				return new Ping().Send(m_address, 5000).Status == IPStatus.Success;
			}
			catch
			{
				return false;
			}
		}

		public void EnableUploadMode()
		{
			try
			{
				Send(CMD_UPLOAD_MODE);
			}
			catch (Exception e)
			{
				if (onUploadModeError != null)
					onUploadModeError(this, new MsgEventArgs(e.Message, 0));
			}
		}

		/// <summary>
		/// Starts the update from the uploaded files; the controller then asks its questions,
		/// which the form answers with SendYes and SendEnter.
		/// </summary>
		public void LoadFirmware()
		{
			SendText(CMD_LOAD_FIRMWARE);
		}

		public void RequestLogs()
		{
			SendCommand(CMD_SAVE_LOGS);
		}

		public void DisableController0()
		{
			SendCommand(CMD_DISABLE_CONTROLLER + "0");
		}

		public void DisableController1()
		{
			SendCommand(CMD_DISABLE_CONTROLLER + "1");
		}

		private void SendCommand(string command)
		{
			try
			{
				Send(command);
			}
			catch (Exception e)
			{
				if (onRequestLogsError != null)
					onRequestLogsError(this, new MsgEventArgs(e.Message, 0));
			}
		}

		private void Send(string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
			m_stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Reads during the login until the text ends with the given prompt (trailing blanks
		/// aside), or the host says the login failed.
		/// </summary>
		private string WaitFor(string prompt)
		{
			string received = string.Empty;
			while (!received.TrimEnd().EndsWith(prompt) && !received.Contains("Login incorrect"))
			{
				string text = string.Empty;
				if (ReadText(ref text, 4096) <= 0)
					throw new Exception("The connection was closed by the host.");
				received += text;
				UpdateConsole(text);
			}
			return received;
		}

		/// <summary>
		/// Turns the bytes into text, refusing the telnet options the host offers (IAC DO/WILL
		/// x is answered with WONT/DONT x).
		/// </summary>
		private string Decode(byte[] buffer, int count)
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < count; i++)
			{
				if (buffer[i] == 255 && i + 2 < count && buffer[i + 1] >= 251)
				{
					byte answer = (byte)(buffer[i + 1] == 253 || buffer[i + 1] == 254 ? 252 : 254);
					m_stream.Write(new byte[] { 255, answer, buffer[i + 2] }, 0, 3);
					i += 2;
				}
				else
				{
					text.Append((char)buffer[i]);
				}
			}
			return text.ToString();
		}

		private void UpdateConsole(string text)
		{
			if (onUpdateConsole != null)
				onUpdateConsole(this, new MsgEventArgs(text, 0));
		}
		#endregion

		#region FTP
		public void SetUploadFilePaths(string binFilePath, string infFilePath)
		{
			m_binFilePath = binFilePath;
			m_infFilePath = infFilePath;
		}

		/// <summary>
		/// Puts the firmware image and its description into the controller's upload area.
		/// </summary>
		public void UploadFilesToFtp()
		{
			try
			{
				foreach (string file in new string[] { m_binFilePath, m_infFilePath })
				{
					FtpWebRequest request = CreateFtpRequest(FTP_UPLOAD_FOLDER + "/" + Path.GetFileName(file), WebRequestMethods.Ftp.UploadFile);
					byte[] data = File.ReadAllBytes(file);
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(data, 0, data.Length);
					}
					using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
					{
						UpdateConsole(Path.GetFileName(file) + ": " + response.StatusDescription.Trim() + Environment.NewLine);
					}
				}
			}
			catch (Exception e)
			{
				if (onUploadFtpError != null)
					onUploadFtpError(this, new MsgEventArgs(e.Message, 0));
				return;
			}
			if (onUploadFtpComplete != null)
				onUploadFtpComplete(this, new EventArgs());
		}

		/// <summary>
		/// Copies the logs the controller saved (RequestLogs) into LogFolder.
		/// </summary>
		public void DownloadLogs()
		{
			try
			{
				ArrayList names = new ArrayList();
				FtpWebRequest request = CreateFtpRequest(FTP_LOG_FOLDER + "/", WebRequestMethods.Ftp.ListDirectory);
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Trim().Length > 0)
							names.Add(Path.GetFileName(line.Trim()));
					}
				}
				if (names.Count == 0)
				{
					throw new Exception("The controller has no saved logs.");
				}

				string folder = Path.Combine(LogFolder, m_address);
				Directory.CreateDirectory(folder);
				foreach (string name in names)
				{
					request = CreateFtpRequest(FTP_LOG_FOLDER + "/" + name, WebRequestMethods.Ftp.DownloadFile);
					string localFile = Path.Combine(folder, name);
					using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
					using (Stream stream = response.GetResponseStream())
					using (FileStream file = File.Create(localFile))
					{
						stream.CopyTo(file);
					}
					UpdateConsole("Saved " + localFile + Environment.NewLine);
				}
			}
			catch (Exception e)
			{
				if (onDownloadLogsError != null)
					onDownloadLogsError(this, new MsgEventArgs(e.Message, 0));
				return;
			}
			if (onDownloadLogsComplete != null)
				onDownloadLogsComplete(this, new EventArgs());
		}

		private FtpWebRequest CreateFtpRequest(string path, string method)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + m_address + ":" + FtpPort + "/" + path);
			request.Method = method;
			request.Credentials = new NetworkCredential(m_username, m_password);
			request.UseBinary = true;
			request.UsePassive = true;
			return request;
		}
		#endregion

		private static int GetSetting(string name, int defaultValue)
		{
			string value = ConfigurationManager.AppSettings[name];
			return value != null ? Convert.ToInt32(value) : defaultValue;
		}
	}
}
