/*
 * Keeps a list of disk labels, each a string array of name, path and offset, read from and written
 * back to a tab-separated file. Either constructor fixes the path that WriteToFile overwrites, but
 * only the path constructor reads the existing file.
 */
using System;
using System.Collections;
using System.IO;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class LabelFile
	{
		private ArrayList m_labelsList = null;	// Each element of m_labelsList is a string array with 3
												// elements.  Element 0 is the disk name, element 1 is the
												// disk path, element 2 is the offset (or empty string)
		private string	m_filePath = null;

		public LabelFile()
		{
			// The path is the install directory from CvfsUtils with "\config\cvlabels" appended.
			// The list starts empty, so writing before adding labels leaves an empty file.
			m_filePath = CvfsUtils.GetSnfsInstallDir() + "\\config\\cvlabels";
			m_labelsList = new ArrayList();
		}

		public LabelFile(string filePath)
		{
			m_filePath = filePath;
			m_labelsList = new ArrayList();
			StreamReader sr = null; 
				
			try
			{
				sr = new StreamReader(filePath);
				string str = sr.ReadLine();
				// Only the first line has its trailing spaces trimmed. Reading stops at the end of
				// the file or at the first empty line, and lines are not checked for three fields
				// here.
				if(str != null)
					str = str.TrimEnd(" ".ToCharArray());
				while((str != null) && (str.Length > 0))
				{
					string[] labelToken = Utils.Split(str, "\t");
					m_labelsList.Add(labelToken);
					str = sr.ReadLine();
				}
			}
			catch(Exception e)
			{
				throw(e);
			}
			finally
			{
				if(sr != null)
					sr.Close();
			}
			
		}

		/// <summary>
		/// Throws for a label with fewer than three elements. A label whose name in element 0
		/// already exists is ignored, so the first one added wins.
		/// </summary>
		public void AddLabel(string[] newLabel)
		{
			if(newLabel.Length < 3)
				throw(new Exception("Invalid disk label."));
			
			foreach(string[] str in m_labelsList)
			{
				if(str[0].Equals(newLabel[0]))
					return;
			}

			m_labelsList.Add(newLabel);
		}

		public ArrayList GetLabels()
		{
			return m_labelsList;
		}

		public int GetNumOfLabels()
		{
			return m_labelsList.Count;
		}

		public void WriteToFile()
		{
			StreamWriter	sw = null;

			try
			{
				// Opening with append set to false replaces the file. A short label throws after
				// earlier labels were written, and the finally block still closes the writer.
				sw = new StreamWriter(m_filePath, false);
				foreach(string[] str in m_labelsList)
				{
					if(str.Length < 3)
						throw(new Exception("Invalid label found when update the cvlabels file."));
					
					sw.WriteLine(str[0] + "\t" + str[1] + "\t" + str[2] );
				}
			}
			catch(Exception e)
			{
				throw(e);
			}
			finally
			{
				if(sw != null)
					sw.Close();
			}
		}

		public override string ToString()
		{
			string str = "";
			foreach(string[] li in m_labelsList)
			{
				if(li.Length < 3)
					throw(new Exception("Invalid label found when update the cvlabels file."));

				str = str + li[0] + "\t" + li[1] + "\t" + li[2] + "\r\n";
			}
			return str;
		}
	}
}
