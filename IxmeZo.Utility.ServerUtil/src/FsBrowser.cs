using System;
using System.Collections;
using System.IO;

namespace IxmeZo.Utility.ServerUtil
{
	/// <summary>
	/// Lists a folder of this machine for a remote file picker.
	/// </summary>
	public class FsBrowser
	{
		/// <summary>
		/// Fills the lists with the files and the subfolders of the folder, each as the folder's
		/// path, a backslash and the entry's name.
		/// </summary>
		public static void OpenFolder(string folderToOpen, out ArrayList fileNameList, out ArrayList folderNameList)
		{
			DirectoryInfo folder = new DirectoryInfo(folderToOpen);
			string prefix = folderToOpen.TrimEnd('\\') + "\\";
			fileNameList = new ArrayList();
			folderNameList = new ArrayList();
			foreach (FileInfo file in folder.GetFiles())
				fileNameList.Add(prefix + file.Name);
			foreach (DirectoryInfo dir in folder.GetDirectories())
				folderNameList.Add(prefix + dir.Name);
		}
	}
}
