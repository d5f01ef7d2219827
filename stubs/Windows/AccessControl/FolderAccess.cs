// Stand-in for the Windows pieces of folder security that Mono lacks: the access rules (DACL) of an
// NTFS folder and the accounts they name. On Windows every call goes to the framework's own API.
// Under Mono:
// - a folder's explicit rules are kept as SDDL in the file ".acl" in the folder; the rules it
//   inherits are the inheritable rules of its parent folder, up to the root, where Everyone has full
//   control;
// - accounts are the machine's users and groups (/etc/passwd, /etc/group), named "HOST\name", with
//   the SIDs S-1-5-21-1-1-1-<uid> (users) and S-1-5-21-1-1-2-<gid> (groups); the well-known SIDs
//   keep their names;
// - the current user is the effective user id (the impersonated account), a member of its groups,
//   of Everyone, and of BUILTIN\Administrators when it is root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Stubs.AccessControl
{
	public static class FolderAccess
	{
		const string UserSid = "S-1-5-21-1-1-1-", GroupSid = "S-1-5-21-1-1-2-";
		const string AclFile = ".acl";

		static bool Unix
		{
			get { return Environment.OSVersion.Platform == PlatformID.Unix; }
		}

		[DllImport("libc")]
		static extern uint geteuid();

		/// <summary>The folder's access rules, its own and those it inherits.</summary>
		public static DirectorySecurity Get(DirectoryInfo folder)
		{
			if (!Unix)
				return folder.GetAccessControl(AccessControlSections.Access);
			DirectorySecurity ds = new DirectorySecurity();
			ds.SetSecurityDescriptorSddlForm("D:" + string.Concat(Aces(Native(folder.FullName))), AccessControlSections.Access);
			return ds;
		}

		/// <summary>Keeps the folder's own (not inherited) rules.</summary>
		public static void Set(DirectoryInfo folder, DirectorySecurity security)
		{
			if (!Unix)
			{
				folder.SetAccessControl(security);
				return;
			}
			string own = string.Concat(Split(security.GetSecurityDescriptorSddlForm(AccessControlSections.Access)).Where(a => !Flags(a).Contains("ID")));
			File.WriteAllText(Path.Combine(Native(folder.FullName), AclFile), "D:" + own);
		}

		/// <summary>A path the callers give with backslashes, in this platform's form.</summary>
		static string Native(string path)
		{
			return path.Replace('\\', '/');
		}

		static IEnumerable<string> Split(string sddl)
		{
			return Regex.Matches(sddl, @"\([^)]*\)").Cast<Match>().Select(m => m.Value);
		}

		static string Flags(string ace)
		{
			return ace.Split(';')[1];
		}

		static List<string> Aces(string folder)
		{
			string file = Path.Combine(folder, AclFile);
			List<string> aces = File.Exists(file) ? Split(File.ReadAllText(file)).ToList() : new List<string>();
			string trimmed = folder.TrimEnd('/');
			DirectoryInfo parent = trimmed.Length == 0 ? null : Directory.GetParent(trimmed);
			IEnumerable<string> inherited = parent == null ? new string[] { "(A;OICIID;FA;;;WD)" } :
				Aces(parent.FullName).Where(a => Flags(a).Contains("OI") || Flags(a).Contains("CI"))
					.Select(a => Flags(a).Contains("ID") ? a : a.Replace(";" + Flags(a) + ";", ";" + Flags(a) + "ID;"));
			aces.AddRange(inherited);
			return aces;
		}

		static IEnumerable<string[]> Table(string file)
		{
			return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split(':')).Where(f => f.Length > 3) : new string[0][];
		}

		/// <summary>The account of a SID ("HOST\name").</summary>
		public static NTAccount Account(IdentityReference id)
		{
			string sid = id.Value;
			if (Unix && (sid.StartsWith(UserSid) || sid.StartsWith(GroupSid)))
			{
				string number = sid.Substring(UserSid.Length);
				string[] entry = Table(sid.StartsWith(UserSid) ? "/etc/passwd" : "/etc/group").FirstOrDefault(f => f[2] == number);
				if (entry != null)
					return new NTAccount(Dns.GetHostName(), entry[0]);
			}
			return (NTAccount)id.Translate(typeof(NTAccount));
		}

		/// <summary>The SID of an account, "name" or "DOMAIN\name".</summary>
		public static SecurityIdentifier Sid(string account)
		{
			if (Unix)
			{
				string name = account.Substring(account.LastIndexOf('\\') + 1);
				string[] user = Table("/etc/passwd").FirstOrDefault(f => f[0] == name);
				if (user != null)
					return new SecurityIdentifier(UserSid + user[2]);
				string[] group = Table("/etc/group").FirstOrDefault(f => f[0] == name);
				if (group != null)
					return new SecurityIdentifier(GroupSid + group[2]);
			}
			return (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
		}

		/// <summary>Whether the current (impersonated) user is the account or a member of the group.</summary>
		public static bool IsInRole(SecurityIdentifier sid)
		{
			if (!Unix)
			{
				WindowsIdentity current = WindowsIdentity.GetCurrent();
				return current.User.Equals(sid) || new WindowsPrincipal(current).IsInRole(sid);
			}
			uint uid = geteuid();
			if (sid.Value == UserSid + uid || sid.IsWellKnown(WellKnownSidType.WorldSid))
				return true;
			if (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
				return uid == 0;
			if (!sid.Value.StartsWith(GroupSid))
				return false;
			string gid = sid.Value.Substring(GroupSid.Length);
			string[] user = Table("/etc/passwd").FirstOrDefault(f => f[2] == uid.ToString());
			return user != null && (user[3] == gid || Table("/etc/group").Any(g => g[2] == gid && g[3].Split(',').Contains(user[0])));
		}
	}
}
