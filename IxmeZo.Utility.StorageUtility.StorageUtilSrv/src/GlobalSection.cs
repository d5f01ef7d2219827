/*
 * Holds the global settings of a file system configuration as strings, each with a built-in
 * default, and moves them between text and code. The parsing constructor sets the defaults, then
 * lets ParseLine overwrite those found as tab-separated key and value lines. GetAttribute and
 * SetAttribute read and write the same fields by key name, and ToString writes them out in a fixed
 * layout. Keys are matched exactly and case-sensitively, and values are kept as given without
 * checks. Only the MaxConnections case of SetAttribute reads any value as a number.
 */
using System;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class GlobalSection
	{
		/// <summary>
		/// These key names are shared by ParseLine, GetAttribute and SetAttribute. ToString spells
		/// its keys out in its own literals, so renaming a constant here does not change the
		/// written text.
		/// </summary>
		private const string GLOBAL_SUPER_USER = "GlobalSuperUser";
		private const string WINDOWS_SECURITY = "WindowsSecurity";
		private const string QUOTAS = "Quotas";
		private const string FILE_LOCKS = "FileLocks";
		private const string INODE_EXPAND_MIN = "InodeExpandMin";
		private const string INODE_EXPAND_INC = "InodeExpandInc";
		private const string INODE_EXPAND_MAX = "InodeExpandMax";
		private const string INODE_DELETE_MAX = "InodeDeleteMax";
		private const string DEBUG = "Debug";
		private const string BUFFER_CACHE_SIZE = "BufferCacheSize";
		private const string JOURNAL_SIZE = "JournalSize";
		private const string FS_BLOCK_SIZE = "FsBlockSize";
		private const string ALLOCATION_STRATEGY = "AllocationStrategy";
		private const string FORCE_PERFECT_FIT = "ForcePerfectFit";
		private const string INODE_CACHE_SIZE = "InodeCacheSize";
		private const string MAX_CONNECTIONS = "MaxConnections";
		private const string MAX_LOG_SIZE = "MaxLogSize";
		private const string THREAD_POOL_SIZE = "ThreadPoolSize";
		private const string ENFORCE_ACLS = "EnforceACLs";
		private const string UNIX_ID_FABRICATION = "UnixIdFabricationOnWindows";
		private const string UNIX_DIRECTORY_MODE = "UnixDirectoryCreationModeOnWindows";
		private const string UNIX_FILE_MODE = "UnixFileCreationModeOnWindows";
		private const string UNIX_NOBODY_GID = "UnixNobodyGidOnWindows";
		private const string UNIX_NOBODY_UID = "UnixNobodyUidOnWindows";
		private const string RESERVED_SPACE = "ReservedSpace";

		/// <summary>
		/// Each value is stored as the text that appears in the file, such as "Yes", "4M" or "0x0".
		/// Nothing converts these except the MaxConnections case of SetAttribute.
		/// </summary>
		private string globalSuperUser;
		private string windowsSecurity;
		private string quotas;
		private string fileLocks;
		private string inodeExpandMin;
		private string inodeExpandInc;
		private string inodeExpandMax;
		private string inodeDeleteMax;
		private string debug;
		private string bufferCacheSize;
		private string journalSize;
		private string fsBlockSize;
		private string allocationStrategy;
		private string forcePerfectFit;
		private string inodeCacheSize;
		private string maxConnections;
		private string maxLogSize;
		private string threadPoolSize;
		private string enforceACLs;
		private string UnixIdFabrication;
		private string UnixDirectoryMode;
		private string UnixFileMode;
		private string UnixNobodyGid;
		private string UnixNobodyUid;

		/// <summary>
		/// Sets every field to its default. The inode and buffer cache sizes depend on
		/// Utils.IsStandalone: 16384 and 16M when it returns true, 32768 and 64M otherwise.
		/// </summary>
		public GlobalSection()
		{
			globalSuperUser = "Yes";
			windowsSecurity = "Yes";
			quotas = "No";
			fileLocks = "No";
			inodeExpandMin = "128";
			inodeExpandInc = "512";
			inodeExpandMax = "17920";
			inodeDeleteMax = "1000";
			debug = "0x0";
			journalSize = "4M";
			fsBlockSize = "4096";
			allocationStrategy = "Round";
			forcePerfectFit = "Yes";
			if(Utils.IsStandalone())
			{
				inodeCacheSize = "16384";
				bufferCacheSize = "16M";
			}
			else
			{
				inodeCacheSize = "32768";
				bufferCacheSize = "64M";
			}
			maxConnections = "48";
			maxLogSize = "1M";
			threadPoolSize = "128";
			enforceACLs = "Yes";
			UnixIdFabrication = "Yes";
			UnixDirectoryMode = "0700";
			UnixFileMode = "0600";
			UnixNobodyGid = "60001";
			UnixNobodyUid = "60001";
		}

		/// <summary>
		/// Sets the same defaults as the parameterless constructor, so any key absent from the text
		/// keeps its default, then parses the section line by line.
		/// </summary>
		public GlobalSection(string strSection)
		{
			globalSuperUser = "Yes";
			windowsSecurity = "Yes";
			quotas = "No";
			fileLocks = "No";
			inodeExpandMin = "128";
			inodeExpandInc = "512";
			inodeExpandMax = "17920";
			inodeDeleteMax = "1000";
			debug = "0x0";
			if(Utils.IsStandalone())
			{
				inodeCacheSize = "16384";
				bufferCacheSize = "16M";
			}
			else
			{
				inodeCacheSize = "32768";
				bufferCacheSize = "64M";
			}
			journalSize = "4M";
			fsBlockSize = "4096";
			allocationStrategy = "Round";
			forcePerfectFit = "Yes";
			maxConnections = "48";
			maxLogSize = "1M";
			threadPoolSize = "128";
			enforceACLs = "Yes";
			UnixIdFabrication = "Yes";
			UnixDirectoryMode = "0700";
			UnixFileMode = "0600";
			UnixNobodyGid = "60001";
			UnixNobodyUid = "60001";

			// Splitting on '\r' and '\n' separately leaves an empty string between each pair.
			// ParseLine skips these because they contain no tab.
			string[] strings = strSection.Split(new char[]{'\r','\n'});
			foreach(string line in strings)
			{
				ParseLine(line);
			}
		}

		/// <summary>
		/// The key is the text before the first tab and the value is the text after the last tab,
		/// so any number of tabs may separate them. For example, "Quotas\t\t\tYes" sets quotas to
		/// "Yes".
		/// </summary>
		private void ParseLine(string line)
		{
			int pos = line.IndexOf("\t");
			// Lines with no tab, including blank ones, change nothing.
			if(pos < 0)
				return;
			int lastPos = line.LastIndexOf("\t");
			// The key is not trimmed, so an indented key or one with spaces before its tab matches
			// no constant. Such lines, like unknown keys, are ignored.
			string property = line.Substring(0, pos);
			// A line that ends in a tab yields an empty value, and that empty string is stored.
			string val = line.Substring(lastPos+1, (line.Length - lastPos - 1));
			// Keys are checked in turn and the first match returns. Because the constants are
			// distinct, each line changes at most one field.
			if(property == GLOBAL_SUPER_USER)
			{
				globalSuperUser = val;
				return;
			}	
			if(property == WINDOWS_SECURITY)
			{
				windowsSecurity = val;
				return;
			}	
			if(property == QUOTAS)
			{
				quotas = val;
				return;
			}	
			if(property == FILE_LOCKS)
			{
				fileLocks = val;
				return;
			}	
			if(property == INODE_EXPAND_MIN)
			{
				inodeExpandMin = val;
				return;
			}	
			if(property == INODE_EXPAND_INC)
			{
				inodeExpandInc = val;
				return;
			}	
			if(property == INODE_EXPAND_MAX)
			{
				inodeExpandMax = val;
				return;
			}	
			if(property == INODE_DELETE_MAX)
			{
				inodeDeleteMax = val;
				return;
			}	
			if(property == DEBUG)
			{
				debug = val;
				return;
			}	
			if(property == BUFFER_CACHE_SIZE)
			{
				bufferCacheSize = val;
				return;
			}	
			if(property == JOURNAL_SIZE)
			{
				journalSize = val;
				return;
			}	
			if(property == FS_BLOCK_SIZE)
			{
				fsBlockSize = val;
				return;
			}	
			if(property == ALLOCATION_STRATEGY)
			{
				allocationStrategy = val;
				return;
			}	
			if(property == FORCE_PERFECT_FIT)
			{
				forcePerfectFit = val;
				return;
			}	
			if(property == INODE_CACHE_SIZE)
			{
				inodeCacheSize = val;
				return;
			}	
			if(property == MAX_CONNECTIONS)
			{
				maxConnections = val;
				return;
			}	
			if(property == MAX_LOG_SIZE)
			{
				maxLogSize = val;
				return;
			}	
			if(property == THREAD_POOL_SIZE)
			{
				threadPoolSize = val;
				return;
			}	
			if(property == ENFORCE_ACLS)
			{
				enforceACLs = val;
				return;
			}	
			if(property == UNIX_ID_FABRICATION)
			{
				UnixIdFabrication = val;
				return;
			}	
			if(property == UNIX_DIRECTORY_MODE)
			{
				UnixDirectoryMode = val;
				return;
			}	
			if(property == UNIX_FILE_MODE)
			{
				UnixFileMode = val;
				return;
			}	
			if(property == UNIX_NOBODY_GID)
			{
				UnixNobodyGid = val;
				return;
			}	
			if(property == UNIX_NOBODY_UID)
			{
				UnixNobodyUid = val;
				return;
			}	
		}

		/// <summary>
		/// Writes the settings back in the key, tabs, value form that ParseLine reads, with blank
		/// lines between some groups.
		/// </summary>
		public override string ToString()
		{
			string strGlobal = string.Empty;

			// WindowsSecurity counts as on when it reads "yes" or "true" in any letter case, so
			// "True" is on and "No" is off. The field must not be null, since ToLower is called on
			// it.
			if(windowsSecurity.ToLower() == "yes" || windowsSecurity.ToLower() == "true")
			{
				// When it is on, WindowsSecurity, EnforceACLs and the five Unix settings are
				// written with their stored values.
				strGlobal = string.Concat(
					"WindowsSecurity\t\t\t", windowsSecurity, "\r\n",
					"EnforceACLs\t\t\t", enforceACLs, "\r\n", 
					"UnixIdFabricationOnWindows\t\t", UnixIdFabrication, "\r\n", 
					"UnixDirectoryCreationModeOnWindows\t", UnixDirectoryMode, "\r\n",
					"UnixFileCreationModeOnWindows\t", UnixFileMode, "\r\n",
					"UnixNobodyGidOnWindows\t\t", UnixNobodyGid ,"\r\n", 
					"UnixNobodyUidOnWindows\t\t", UnixNobodyUid, "\r\n\r\n");
			}
			else
			{
				// When it is off, only WindowsSecurity and the fixed modes 0777 and 0666 are
				// written. The stored directory and file modes, EnforceACLs,
				// UnixIdFabricationOnWindows and both nobody IDs are left out of the text,
				// although the fields keep their values.
				strGlobal = "WindowsSecurity\t\t" + windowsSecurity + 
							"\r\nUnixDirectoryCreationModeOnWindows\t0777" +
							"\r\nUnixFileCreationModeOnWindows\t0666\r\n\r\n";
			}
			// ReservedSpace is always written as No, because no field holds it. The Windows block
			// is placed between Debug and ReservedSpace.
			string strRet = string.Concat(
							"GlobalSuperUser\t\t", globalSuperUser, "\r\n",
							"Quotas\t\t\t", quotas, "\r\n",
							"FileLocks\t\t", fileLocks, "\r\n",
							"InodeExpandMin\t\t", inodeExpandMin, "\r\n",
							"InodeExpandInc\t\t", inodeExpandInc, "\r\n",
							"InodeExpandMax\t\t", inodeExpandMax, "\r\n\r\n",
							"InodeDeleteMax\t\t", inodeDeleteMax, "\r\n\r\n",
							"Debug\t\t\t", debug, "\r\n\r\n",
							strGlobal,
							"ReservedSpace\t\tNo\r\n",
							"BufferCacheSize\t\t", bufferCacheSize,	"\r\n",
							"JournalSize\t\t", journalSize, "\r\n",
							"FsBlockSize\t\t", fsBlockSize, "\r\n",
							"AllocationStrategy\t\t", allocationStrategy, "\r\n",
							"ForcePerfectFit\t\t", forcePerfectFit, "\r\n",
							"InodeCacheSize\t\t", inodeCacheSize, "\r\n",
							"MaxConnections\t\t", maxConnections, "\r\n",
							"MaxLogSize\t\t", maxLogSize, "\r\n",
							"ThreadPoolSize\t\t", threadPoolSize, "\r\n",
							"\r\n\r\n");
			return strRet;
		}

		/// <summary>
		/// Returns true with the stored value for a known key. For any other key, ReservedSpace
		/// included, sets strValue to "" and returns false.
		/// </summary>
		public bool GetAttribute(string strKey, out string strValue)
		{
			if(strKey == GLOBAL_SUPER_USER)
			{
				strValue = globalSuperUser;
				return true;
			}	
			if(strKey == WINDOWS_SECURITY)
			{
				strValue = windowsSecurity;
				return true;
			}	
			if(strKey == QUOTAS)
			{
				strValue = quotas;
				return true;
			}	
			if(strKey == FILE_LOCKS)
			{
				strValue = fileLocks;
				return true;
			}	
			if(strKey == INODE_EXPAND_MIN)
			{
				strValue = inodeExpandMin;
				return true;
			}	
			if(strKey == INODE_EXPAND_INC)
			{
				strValue = inodeExpandInc;
				return true;
			}	
			if(strKey == INODE_EXPAND_MAX)
			{
				strValue = inodeExpandMax;
				return true;
			}	
			if(strKey == INODE_DELETE_MAX)
			{
				strValue = inodeDeleteMax;
				return true;
			}	
			if(strKey == DEBUG)
			{
				strValue = debug;
				return true;
			}	
			if(strKey == BUFFER_CACHE_SIZE)
			{
				strValue = bufferCacheSize;
				return true;
			}	
			if(strKey == JOURNAL_SIZE)
			{
				strValue = journalSize;
				return true;
			}	
			if(strKey == FS_BLOCK_SIZE)
			{
				strValue = fsBlockSize;
				return true;
			}	
			if(strKey == ALLOCATION_STRATEGY)
			{
				strValue = allocationStrategy;
				return true;
			}	
			if(strKey == FORCE_PERFECT_FIT)
			{
				strValue = forcePerfectFit;
				return true;
			}	
			if(strKey == INODE_CACHE_SIZE)
			{
				strValue = inodeCacheSize;
				return true;
			}	
			if(strKey == MAX_CONNECTIONS)
			{
				strValue = maxConnections;
				return true;
			}	
			if(strKey == MAX_LOG_SIZE)
			{
				strValue = maxLogSize;
				return true;
			}	
			if(strKey == THREAD_POOL_SIZE)
			{
				strValue = threadPoolSize;
				return true;
			}	
			if(strKey == ENFORCE_ACLS)
			{
				strValue = enforceACLs;
				return true;
			}	
			if(strKey == UNIX_ID_FABRICATION)
			{
				strValue = UnixIdFabrication;
				return true;
			}	
			if(strKey == UNIX_DIRECTORY_MODE)
			{
				strValue = UnixDirectoryMode;
				return true;
			}	
			if(strKey == UNIX_FILE_MODE)
			{
				strValue = UnixFileMode;
				return true;
			}	
			if(strKey == UNIX_NOBODY_GID)
			{
				strValue = UnixNobodyGid;
				return true;
			}	
			if(strKey == UNIX_NOBODY_UID)
			{
				strValue = UnixNobodyUid;
				return true;
			}	
			strValue = "";
			return false;
		}

		/// <summary>
		/// Stores strValue for a known key and returns true, or returns false without changing
		/// anything for an unknown key. Values, null included, are stored without checks, apart
		/// from the MaxConnections case.
		/// </summary>
		public bool SetAttribute(string strKey, string strValue)
		{
			if(strKey == GLOBAL_SUPER_USER)
			{
				globalSuperUser = strValue;
				return true;
			}	
			if(strKey == WINDOWS_SECURITY)
			{
				windowsSecurity = strValue;
				return true;
			}	
			if(strKey == QUOTAS)
			{
				quotas = strValue;
				return true;
			}	
			if(strKey == FILE_LOCKS)
			{
				fileLocks = strValue;
				return true;
			}	
			if(strKey == INODE_EXPAND_MIN)
			{
				inodeExpandMin = strValue;
				return true;
			}	
			if(strKey == INODE_EXPAND_INC)
			{
				inodeExpandInc = strValue;
				return true;
			}	
			if(strKey == INODE_EXPAND_MAX)
			{
				inodeExpandMax = strValue;
				return true;
			}	
			if(strKey == INODE_DELETE_MAX)
			{
				inodeDeleteMax = strValue;
				return true;
			}	
			if(strKey == DEBUG)
			{
				debug = strValue;
				return true;
			}	
			if(strKey == BUFFER_CACHE_SIZE)
			{
				bufferCacheSize = strValue;
				return true;
			}	
			if(strKey == JOURNAL_SIZE)
			{
				journalSize = strValue;
				return true;
			}	
			if(strKey == FS_BLOCK_SIZE)
			{
				fsBlockSize = strValue;
				return true;
			}	
			if(strKey == ALLOCATION_STRATEGY)
			{
				allocationStrategy = strValue;
				return true;
			}	
			if(strKey == FORCE_PERFECT_FIT)
			{
				forcePerfectFit = strValue;
				return true;
			}	
			if(strKey == INODE_CACHE_SIZE)
			{
				inodeCacheSize = strValue;
				return true;
			}	
			if(strKey == MAX_CONNECTIONS)
			{
				maxConnections = strValue;

				// Changing MaxConnections also sets ThreadPoolSize. If the pool is below twice the
				// connections, it is raised to exactly that; otherwise it is reset to 128, or to twice
				// the connections if that is larger. For
				// example, 80 connections with a pool of 128 gives 160, and 48 connections with a
				// pool of 200 gives 128. Non-numeric text throws here, after maxConnections has
				// already been stored.
				int newMaxConnValue = Convert.ToInt32(strValue);
				// The current pool size is read as a number too, so a non-numeric ThreadPoolSize,
				// whether parsed or set earlier, also throws here.
				int newThreadPoolSize = Convert.ToInt32(threadPoolSize);
				if(newThreadPoolSize < newMaxConnValue * 2)
					newThreadPoolSize = newMaxConnValue * 2;
				else
					newThreadPoolSize = Math.Max(128, newMaxConnValue * 2);

				threadPoolSize = newThreadPoolSize.ToString();
				return true;
			}	
			if(strKey == MAX_LOG_SIZE)
			{
				maxLogSize = strValue;
				return true;
			}	
			// Setting ThreadPoolSize directly does not consider MaxConnections, so a later
			// MaxConnections change may overwrite it.
			if(strKey == THREAD_POOL_SIZE)
			{
				threadPoolSize = strValue;
				return true;
			}	
			if(strKey == ENFORCE_ACLS)
			{
				enforceACLs = strValue;
				return true;
			}	
			if(strKey == UNIX_ID_FABRICATION)
			{
				UnixIdFabrication = strValue;
				return true;
			}	
			if(strKey == UNIX_DIRECTORY_MODE)
			{
				UnixDirectoryMode = strValue;
				return true;
			}	
			if(strKey == UNIX_FILE_MODE)
			{
				UnixFileMode = strValue;
				return true;
			}	
			if(strKey == UNIX_NOBODY_GID)
			{
				UnixNobodyGid = strValue;
				return true;
			}	
			if(strKey == UNIX_NOBODY_UID)
			{
				UnixNobodyUid = strValue;
				return true;
			}	
			return false;
		}
	}
}
