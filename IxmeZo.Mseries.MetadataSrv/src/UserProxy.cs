/*
 * Reads and edits a directory's access control list, either as the current process identity or
 * while impersonating a client's account. UserProxy checks the client's credentials once, in its
 * constructor. If they pass, it keeps a UserCredentials2 and wraps ACL reads and writes in that
 * account's impersonation. GetAccessRules merges each ACE into one UserPermissionInfo per identity
 * and writes a Security/Permissions/Entity XML document with allow and deny flags for five right
 * groups. SetAccessRules reads XML of the same shape back, maps each User attribute to a SID and
 * adds only the rights the ACL lacks. VerifyPermission answers whether the impersonated user holds
 * one group of rights.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using IxmeZo.Mseries.Security;
using Stubs.AccessControl;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Gathers, for one identity, the union of rights from every allow ACE and every deny ACE
    /// applied to it. It also keeps the part of each union that came from inherited ACEs, so
    /// several ACEs for one account can be tested as a whole.
    /// </summary>
    public class UserPermissionInfo
    {
        FileSystemRights _allow = 0;
        FileSystemRights _deny = 0;
        /// <summary>
        /// These are subsets of _allow and _deny, because Allow and Deny add inherited rights to
        /// both masks.
        /// </summary>
        FileSystemRights _allowedByParent = 0;
        FileSystemRights _deniedByParent = 0;
        string _user = "";
        string _userPath = "";
        bool _isLocalUser = false;

        public UserPermissionInfo(string user, string userPath)
        {
            _user = user;
            _userPath = userPath;
            // The account is local when its first backslash segment matches this machine's host
            // name, ignoring case. For example, "HOST\alice" on host "host" is local and
            // "CORP\bob" is not; a path without a backslash is compared whole.
            string[] domArr = userPath.Split('\\');
            _isLocalUser = (String.Compare(domArr[0], System.Net.Dns.GetHostName(), true) == 0);
        }

        public void Allow(FileSystemRights rights, bool inherited)
        {
            _allow |= rights;
            if (inherited)
            {
                _allowedByParent |= rights;
            }
        }

        public void Deny(FileSystemRights rights, bool inherited)
        {
            _deny |= rights;
            if (inherited)
            {
                _deniedByParent |= rights;
            }
        }

        /// <summary>
        /// Local accounts are reported by their HOST\name path and others by the identity string,
        /// which GetAccessRules takes from a SID. UserToSid depends on this split when it reads the
        /// name back.
        /// </summary>
        public string UserName { get { return _isLocalUser ? _userPath : _user; } }

        #region Public Readonly Methods

        /// <summary>
        /// True only when every bit of the requested mask is allowed. With _Explore
        /// (ReadData|ExecuteFile) and only ReadData granted, the result is false; an empty mask
        /// returns true.
        /// </summary>
        public bool IsAllowed(FileSystemRights rights)
        {
            return ((_allow & rights) == rights);
        }

        public bool IsDenied(FileSystemRights rights)
        {
            return ((_deny & rights) == rights);
        }

        public bool IsAllowedByParent(FileSystemRights rights)
        {
            return ((_allowedByParent & rights) == rights);
        }

        public bool IsDeniedByParent(FileSystemRights rights)
        {
            return ((_deniedByParent & rights) == rights);
        }

        #endregion
    }

    /// <summary>
    /// Holds one client's connection settings and, when its credentials authenticated, the
    /// UserCredentials2 used for impersonation. Dispose releases that object.
    /// </summary>
    public class UserProxy : IDisposable
    {
        const FileSystemRights _FullControl = FileSystemRights.FullControl;
        const FileSystemRights _ChangePermissions = FileSystemRights.ChangePermissions;
        /// <summary>
        /// Explore means listing and traversing a folder, so both bits must be present together.
        /// </summary>
        const FileSystemRights _Explore = FileSystemRights.ReadData | FileSystemRights.ExecuteFile;
        const FileSystemRights _Read = FileSystemRights.Read;
        const FileSystemRights _Write = FileSystemRights.Write;
        /// <summary>
        /// Covers deleting the folder itself as well as its children.
        /// </summary>
        const FileSystemRights _Delete = FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles;

        string              _id = null;
        string              _machine = null;
        string              _name = null;
        string              _password = null;
        string              _domain = null;
        /// <summary>
        /// True exactly when _uc was set in the constructor; every public method uses it to choose
        /// between impersonated and direct access.
        /// </summary>
        bool                _useSecurity = false;
        UserCredentials2    _uc = null;

        #region ctor
        public UserProxy(string machine, string name, string password, string domain, bool encrypted, string clientId)
        {
            _id = clientId;
            // Null arguments become empty strings, so later comparisons and properties never see
            // null.
            _machine = ((machine == null) ? "" : machine);
            _name = ((name == null) ? "" : name);
            _password = ((password == null) ? "" : password);
            _domain = ((domain == null) ? "" : domain);

            // Only a non-empty name together with a non-empty password leads to authentication;
            // anything else falls back to default, non-impersonated mode.
            if ((_name != "") && (_password != ""))
            {
                UserCredentials2 uc = new UserCredentials2(_name, _password, _domain, encrypted);
                if ((uc.Name != "") && (uc.Name != "<default>"))
                {
                    try
                    {
                        // The handle from Authenticate is disposed at once, since the call only
                        // proves the credentials work. A failure is logged and passed to
                        // MetadataException.ThrowError.
                        using (uc.Authenticate())
                        {
                        }
                    }
                    catch (Exception e)
                    {
                        MetadataException me = new MetadataException(e);
                        me.LogEntryPoint("UserProxy.UserProxy '{0}'", uc.Name);
                        me.ThrowError(-2147200401, e.Message);
                    }
                    _uc = uc;
                }
            }

            if (_uc == null)
            {
                _useSecurity = false;
                // Without credentials, the name is replaced by the "<default>" marker, which both
                // Name and User then return.
                _name = "<default>";
            }
            else
            {
                _useSecurity = true;
            }
        }
        #endregion

        #region Public Readonly Properties (Needed: Changing JOB)

        public string ClientId { get { return _id; } }

        public string Domain { get { return _domain; } }

        public string Machine { get { return _machine; } }

        /// <summary>
        /// With security, the name comes from the credentials object; otherwise it is the
        /// "&lt;default&gt;" marker.
        /// </summary>
        public string Name { get { return (_useSecurity ? _uc.Name : _name); } }

        public string Password { get { return _password; } }

        /// <summary>
        /// Returns the name as passed in, or "&lt;default&gt;" in default mode.
        /// </summary>
        public string User { get { return _name; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the ACL read runs under impersonation; building the XML afterwards runs as the
        /// current identity. Both explicit and inherited rules are read, with identities given as
        /// SIDs.
        /// </summary>
        public string GetAccessRules(string path)
        {
            AuthorizationRuleCollection rules;
            if (_useSecurity)
            {
                using (_uc.Impersonate())
                {
                    DirectoryInfo di = new DirectoryInfo(path);
                    DirectorySecurity sec = FolderAccess.Get(di);
                    rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
                }
	        }
            else
            {
                DirectoryInfo di = new DirectoryInfo(path);
                DirectorySecurity sec = FolderAccess.Get(di);
                rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
            }

            // Keyed by the SID string, so several ACEs for one account merge into a single Entity.
            Dictionary<string, UserPermissionInfo> _userRights = new Dictionary<string, UserPermissionInfo>();
            StringWriter sw = new StringWriter();
            XmlTextWriter x = new XmlTextWriter(sw);
            x.WriteStartDocument();
            x.Formatting = Formatting.Indented;

            x.WriteStartElement("Security");

            x.WriteStartElement("Permissions");

            foreach (FileSystemAccessRule r in rules)
            {
                string user = r.IdentityReference.ToString();
                UserPermissionInfo upi = null;
                if (_userRights.ContainsKey(user))
                {
                    upi = _userRights[user];
                }
                else
                {
                    // The account path from FolderAccess.Account only decides whether UserName
                    // reports the local HOST\name form or the SID string.
                    upi = new UserPermissionInfo(user, FolderAccess.Account(r.IdentityReference).ToString());
                    _userRights.Add(user, upi);
                }

                if (r.AccessControlType.Equals(AccessControlType.Deny))
                {
                    upi.Deny(r.FileSystemRights, r.IsInherited);
                }
                else if (r.AccessControlType.Equals(AccessControlType.Allow))
                {
                    upi.Allow(r.FileSystemRights, r.IsInherited);
                }
            }

            foreach (KeyValuePair<string, UserPermissionInfo> u in _userRights)
            {
                x.WriteStartElement("Entity");
                x.WriteAttributeString("User", u.Value.UserName);

                // A flag is "1" only when the merged rights cover the whole group mask, so a user
                // allowed Read but not Write gets ReadAllow=1 and WriteAllow=0. FullAllow=1
                // implies every other Allow flag, since FullControl contains each group.
                x.WriteAttributeString("FullAllow", u.Value.IsAllowed(_FullControl) ? "1" : "0");
                x.WriteAttributeString("FullDeny", u.Value.IsDenied(_FullControl) ? "1" : "0");
                x.WriteAttributeString("ExploreAllow", u.Value.IsAllowed(_Explore) ? "1" : "0");
                x.WriteAttributeString("ExploreDeny", u.Value.IsDenied(_Explore) ? "1" : "0");
                x.WriteAttributeString("ReadAllow", u.Value.IsAllowed(_Read) ? "1" : "0");
                x.WriteAttributeString("ReadDeny", u.Value.IsDenied(_Read) ? "1" : "0");
                x.WriteAttributeString("WriteAllow", u.Value.IsAllowed(_Write) ? "1" : "0");
                x.WriteAttributeString("WriteDeny", u.Value.IsDenied(_Write) ? "1" : "0");
                x.WriteAttributeString("DeleteAllow", u.Value.IsAllowed(_Delete) ? "1" : "0");
                x.WriteAttributeString("DeleteDeny", u.Value.IsDenied(_Delete) ? "1" : "0");

                x.WriteStartElement("Inherited");

                // The Inherited child carries only the attributes whose group is fully present in
                // the inherited part; a missing attribute means the group was not inherited.
                if (u.Value.IsAllowed(_FullControl) && u.Value.IsAllowedByParent(_FullControl))
                    x.WriteAttributeString("FullAllow", "1");

                if (u.Value.IsDenied(_FullControl) && u.Value.IsDeniedByParent(_FullControl))
                    x.WriteAttributeString("FullDeny", "1");

                if (u.Value.IsAllowed(_Explore) && u.Value.IsAllowedByParent(_Explore))
                    x.WriteAttributeString("ExploreAllow", "1");

                if (u.Value.IsDenied(_Explore) && u.Value.IsDeniedByParent(_Explore))
                    x.WriteAttributeString("ExploreDeny", "1");

                if (u.Value.IsAllowed(_Read) && u.Value.IsAllowedByParent(_Read))
                    x.WriteAttributeString("ReadAllow", "1");

                if (u.Value.IsDenied(_Read) && u.Value.IsDeniedByParent(_Read))
                    x.WriteAttributeString("ReadDeny", "1");

                if (u.Value.IsAllowed(_Write) && u.Value.IsAllowedByParent(_Write))
                    x.WriteAttributeString("WriteAllow", "1");

                if (u.Value.IsDenied(_Write) && u.Value.IsDeniedByParent(_Write))
                    x.WriteAttributeString("WriteDeny", "1");

                if (u.Value.IsAllowed(_Delete) && u.Value.IsAllowedByParent(_Delete))
                    x.WriteAttributeString("DeleteAllow", "1");

                if (u.Value.IsDenied(_Delete) && u.Value.IsDeniedByParent(_Delete))
                    x.WriteAttributeString("DeleteDeny", "1");

                x.WriteEndElement();

                x.WriteEndElement();
            }

            x.WriteEndDocument();
            // Closing the writer completes the document before its text is taken from the
            // StringWriter.
            x.Close();

            return sw.ToString();
        }

        /// <summary>
        /// Returns null in default mode. A using statement accepts null and then does nothing, so
        /// callers can wrap their work the same way in both modes.
        /// </summary>
        public Impersonator2 Impersonate()
        {
            if (_useSecurity)
                return _uc.Impersonate();
            else
                return null;
        }

        public void SetAccessRules(string path, string aclXml)
        {
            if (_useSecurity)
            {
                // The current identity is captured before impersonation starts, so the internal
                // method receives the caller's identity rather than the client's.
                WindowsIdentity cur = WindowsIdentity.GetCurrent();
                using (_uc.Impersonate())
                {
                    SetAccessRulesInternal(path, aclXml, cur);
                }
            }
            else
            {
                SetAccessRulesInternal(path, aclXml, null);
            }
        }

        /// <summary>
        /// Default mode and paths that are not existing directories both pass, so only an existing
        /// directory can be refused.
        /// </summary>
        public bool VerifyPermission(string path, Permissions permission)
        {
            if (!_useSecurity)
                return true;

            bool notallowed = false;
            bool allowed = false;
            if (!Directory.Exists(path))
            {
                return true;
            }
            DirectoryInfo di = new DirectoryInfo(path);
            AuthorizationRuleCollection rules;
            DirectorySecurity sec;
            WindowsIdentity user;
            WindowsPrincipal prin;
            FileSystemRights frs;

            using (_uc.Impersonate())
            {
                sec = FolderAccess.Get(di);
                rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
                frs = PermissionToFileSystemRights(permission);
                foreach (FileSystemAccessRule r in rules)
                {
                    string ruser = FolderAccess.Account(r.IdentityReference).ToString();

                    // Only rules whose SID FolderAccess.IsInRole accepts are counted; rules for
                    // any other account are ignored.
                    if (FolderAccess.IsInRole((SecurityIdentifier)r.IdentityReference))
                    {
                        if (r.AccessControlType.Equals(AccessControlType.Deny))
                        {
                            // A deny of any of the requested rights refuses the request.
                            if ((r.FileSystemRights & frs) == 0)
                                continue;

                            notallowed = true;
                            break;
                        }
                        else if (r.AccessControlType.Equals(AccessControlType.Allow))
                        {
                            // An allow counts only if one rule carries the whole mask, so ReadData
                            // in one rule and ExecuteFile in another never satisfy Explore. Once
                            // allowed is true it stays true, but a later matching deny still wins.
                            if ((r.FileSystemRights & frs) == frs)
                                allowed = true;
                        }
                    }
                }
            }

            // Without a matching allow rule the request is refused, even when no deny rule
            // applies.
            return (allowed && !notallowed);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Setting _uc to null makes a second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_uc != null)
            {
                _uc.Dispose();
                _uc = null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Any Permissions value not listed maps to 0. VerifyPermission then lets any in-role Allow
        /// rule pass and skips every Deny rule.
        /// </summary>
        private FileSystemRights PermissionToFileSystemRights(Permissions permission)
        {
            FileSystemRights retFrs = 0;
            switch (permission)
            {
                case Permissions.ChangePermissions:
                    retFrs = _ChangePermissions;
                    break;
                case Permissions.Explore:
                    retFrs = _Explore;
                    break;
                case Permissions.Read:
                    retFrs = _Read;
                    break;
                case Permissions.Write:
                    retFrs = _Write;
                    break;
                case Permissions.Delete:
                    retFrs = _Delete;
                    break;
            }

            return retFrs;
        }

        /// <summary>
        /// Reverses the naming used by UserPermissionInfo.UserName. A HOST\name form is resolved by
        /// its last segment under this machine's host name, so "X\alice" becomes
        /// "&lt;host&gt;\alice". A string without a backslash is parsed as a SID string, and the
        /// SecurityIdentifier constructor throws if it is not one.
        /// </summary>
        private SecurityIdentifier UserToSid(string value)
        {
            SecurityIdentifier sid = null;
            string[] domArr = value.Split('\\');

            string localUser = domArr[domArr.Length - 1];
            if (domArr.Length > 1)
            {
                sid = FolderAccess.Sid(System.Net.Dns.GetHostName() + "\\" + localUser);
            }
            else
            {
                sid = new SecurityIdentifier(value);
            }

            return sid;
        }

        /// <summary>
        /// Runs under whatever identity the caller has set up. Existing explicit rules are pruned
        /// first. Then each Entity in the XML adds at most one deny rule and one allow rule for its
        /// account.
        /// </summary>
        private void SetAccessRulesInternal(string path, string aclXml, WindowsIdentity wid)
        {
            XmlDocument aclDoc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities referenced in
            // the incoming XML.
            aclDoc.XmlResolver = null;
            aclDoc.LoadXml(aclXml);
            bool bSetSecAccessRules = false;
            AuthorizationRuleCollection rules;
            DirectoryInfo di = new DirectoryInfo(path);
            DirectorySecurity ds = FolderAccess.Get(di);
            rules = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));

            // Remove Access Rules that allow/deny Read, Write, Explore anywhere in the dacl.
            foreach (FileSystemAccessRule r in rules)
            {
                // Only explicit rules can be removed here; inherited rules stay as they are.
                if (!r.IsInherited)
                {
                    FileSystemRights rights = r.FileSystemRights;
                    // Clearing the FullControl bits leaves only rights outside that mask, such as
                    // generic rights. A rule with nothing left, meaning any rule made only of
                    // ordinary file rights, is removed before the XML's rules are added.
                    rights &= ~(rights & _FullControl);
                    if (rights == 0)
                    {
                        ds.RemoveAccessRule(r);
                        bSetSecAccessRules = true;
                    }
                }
            }

            // Add/Modify Access Rules.
            XmlNodeList nodes = aclDoc.SelectNodes("Security/Permissions/Entity");

            foreach (XmlNode n in nodes)
            {
                XmlNodeReader reader = new XmlNodeReader(n);
                reader.MoveToContent();
                reader.MoveToAttribute("User");
                SecurityIdentifier sid = UserToSid(reader.Value);
                FileSystemRights deny = 0;
                FileSystemRights allow = 0;

                // Each flag adds its group only when the attribute exists and is exactly "1"; a
                // missing attribute or any other value adds nothing.
                allow |= reader.MoveToAttribute("FullAllow") ? (reader.Value == "1" ? _FullControl : 0) : 0;
                deny |= reader.MoveToAttribute("FullDeny") ? (reader.Value == "1" ? _FullControl : 0) : 0;
                allow |= reader.MoveToAttribute("ExploreAllow") ? (reader.Value == "1" ? _Explore : 0) : 0;
                deny |= reader.MoveToAttribute("ExploreDeny") ? (reader.Value == "1" ? _Explore : 0) : 0;
                allow |= reader.MoveToAttribute("ReadAllow") ? (reader.Value == "1" ? _Read : 0) : 0;
                deny |= reader.MoveToAttribute("ReadDeny") ? (reader.Value == "1" ? _Read : 0) : 0;
                allow |= reader.MoveToAttribute("WriteAllow") ? (reader.Value == "1" ? _Write : 0) : 0;
                deny |= reader.MoveToAttribute("WriteDeny") ? (reader.Value == "1" ? _Write : 0) : 0;
                allow |= reader.MoveToAttribute("DeleteAllow") ? (reader.Value == "1" ? _Delete : 0) : 0;
                deny |= reader.MoveToAttribute("DeleteDeny") ? (reader.Value == "1" ? _Delete : 0) : 0;
                reader.Close();

                // Rules are read again for each entity, so rules added for earlier entities are
                // counted too.
                rules = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule r in rules)
                {
                    // For existing rules with the same SID and type, bits already granted are
                    // dropped from the request. Asking to allow Read|Write when an Allow rule
                    // already grants Read leaves only Write to add.
                    if (sid.ToString() == r.IdentityReference.ToString())
                    {
                        if (r.AccessControlType.Equals(AccessControlType.Deny))
                        {
                            deny &= ~(r.FileSystemRights & deny);
                        }
                        else if (r.AccessControlType.Equals(AccessControlType.Allow))
                        {
                            allow &= ~(r.FileSystemRights & allow);
                        }
                    }
                }
                if (deny != 0)
                {
                    // The new rule reaches subfolders and files through the inheritance flags, and
                    // with PropagationFlags.None it also applies to the folder itself.
                    FileSystemAccessRule denyrule = new FileSystemAccessRule(sid,
                        deny,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Deny);

                    ds.AddAccessRule(denyrule);
                    bSetSecAccessRules = true;
                }
                if (allow != 0)
                {
                    FileSystemAccessRule allowrule = new FileSystemAccessRule(sid,
                        allow,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);

                    ds.AddAccessRule(allowrule);
                    bSetSecAccessRules = true;
                }
                // The flag is never reset, so once any change has been made the ACL is written
                // back after this entity and after every later one.
                if (bSetSecAccessRules)
                {
                    FolderAccess.Set(di, ds);
                }
            }
        }

        #endregion
    } // end of UserProxy class
}
