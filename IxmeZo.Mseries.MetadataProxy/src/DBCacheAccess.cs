/*
 * Holds each attached volume as a map from id to entry inside a Store, and answers path, id,
 * property and query lookups by scanning those maps. Attach replaces a whole volume from a
 * snapshot string. ClientUpdate applies one change row and appends it to the store's change list.
 * Copy and GetChanges hand out snapshots and change rows together with an index into that list, so
 * a reader can carry on from where it stopped. Enumerate and Select calls sort their matches by
 * path into a numbered result set tied to a client id; GetResultProperty and GetXmlResults page
 * through it until CloseResults or CloseAllResults drops it. Reads and writes of a Store's maps,
 * result sets and change list lock that Store, so instances sharing the process-wide store
 * serialize on one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The clip database of one or more volumes: bins and assets with their ids, paths and asset XML,
    /// and the result sets that Select and Enumerate hand out. A volume is attached from a snapshot
    /// ("&lt;Snapshot Volume=''&gt;" holding Bin and Asset rows) and kept current with change rows (Bin,
    /// Asset, Remove). DBCacheAccess(true) opens the store shared by the whole process (the client
    /// cache); DBCacheAccess(false) a store of its own.
    /// </summary>
    public class DBCacheAccess : IMetadataCache, IMetadataCache2
    {
        /// <summary>
        /// One bin or asset. Path is normalized, Id is its key in the volume's map, and Xml is the
        /// row's inner XML. EnumerateAssets and EnumerateBins treat a ParentId of "" as the volume
        /// root.
        /// </summary>
        private class Entry
        {
            public bool IsBin;
            public string Volume;
            public string Path;
            public string Id;
            public string ParentId;
            public string Name;
            public string Xml;
        }

        /// <summary>
        /// A sorted list of entries plus the client id that CloseAllResults matches on.
        /// </summary>
        private class Result
        {
            public string ClientId;
            public List<Entry> Entries;
        }

        private class Store
        {
            public string InstanceId = Guid.NewGuid().ToString();
            /// <summary>
            /// Maps a volume name to that volume's entries keyed by id. Both maps ignore case, so
            /// "v:" and "V:" are the same volume.
            /// </summary>
            public Dictionary<string, Dictionary<string, Entry>> Volumes = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<ushort, Result> Results = new Dictionary<ushort, Result>();
            /// <summary>
            /// Every recorded change row in arrival order. An index into this list is the cursor
            /// that Copy and GetChanges hand out.
            /// </summary>
            public List<string> Changes = new List<string>();
            /// <summary>
            /// NewResult skips 0 when this wraps, so 0 is never handed out as a code.
            /// </summary>
            public ushort NextResult = 1;
        }

        /// <summary>
        /// Static, so every DBCacheAccess(true) works on this one Store and sees the same volumes,
        /// results and changes.
        /// </summary>
        private static Store _shared = new Store();
        private Store _store;

        public DBCacheAccess(bool shared)
        {
            _store = shared ? _shared : new Store();
        }

        #region Paths and ids

        /// <summary>
        /// Paths are kept with '\' after the volume (all up to the first ':', which may be a folder
        /// path itself) and without the asset folder's .cmf.
        /// </summary>
        public static string NormalizePath(string path)
        {
            string p = path ?? "";
            int colon = p.IndexOf(':');
            // Example: "V:/default/clip.cmf/" has its colon at 1. Swapping slashes and trimming
            // gives "V:\default\clip.cmf", and dropping the suffix gives "V:\default\clip". With
            // no colon, colon is -1 and every slash is swapped. Null gives "".
            p = (p.Substring(0, colon + 1) + p.Substring(colon + 1).Replace('/', '\\')).TrimEnd('\\');
            if (p.EndsWith(".cmf", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(0, p.Length - 4);
            return p;
        }

        /// <summary>
        /// The volume of a path: all up to and with the first ':'.
        /// </summary>
        public static string VolumeOf(string path)
        {
            int colon = (path ?? "").IndexOf(':');
            // Example: "V:\default\clip" gives "V:". A path with no colon is returned whole, and
            // null gives "".
            return colon < 0 ? (path ?? "") : path.Substring(0, colon + 1);
        }

        public static string ParentOf(string path)
        {
            string p = NormalizePath(path);
            int slash = p.LastIndexOf('\\');
            // Example: "V:\default\clip" gives "V:\default", and "V:\default" gives "V:". A path
            // with no '\', such as "V:", gives "".
            return slash < 0 ? "" : p.Substring(0, slash);
        }

        private Entry ByPath(string path)
        {
            string p = NormalizePath(path);
            lock (_store)
            {
                Dictionary<string, Entry> vol;
                if (!_store.Volumes.TryGetValue(VolumeOf(p), out vol))
                    return null;
                // Entries are keyed by id, so a path lookup scans the whole volume. A volume that
                // is not attached gives null.
                return vol.Values.FirstOrDefault(e => string.Equals(e.Path, p, StringComparison.OrdinalIgnoreCase));
            }
        }

        private Entry ById(string volume, string id)
        {
            lock (_store)
            {
                // A null or empty volume searches every volume and returns the first id match in
                // dictionary order. A null id matches nothing.
                foreach (KeyValuePair<string, Dictionary<string, Entry>> vol in _store.Volumes)
                {
                    Entry e;
                    if ((string.IsNullOrEmpty(volume) || string.Equals(vol.Key, volume, StringComparison.OrdinalIgnoreCase)) &&
                        id != null && vol.Value.TryGetValue(id, out e))
                        return e;
                }
            }
            return null;
        }

        /// <summary>
        /// The id of a bin (or volume root): "" for the root of a volume.
        /// </summary>
        private string BinIdOf(string binPath)
        {
            string p = NormalizePath(binPath);
            // Gives "" for an empty path or a bare volume such as "V:", and null when the path is
            // not a bin entry. Callers can therefore tell the root from a missing bin.
            if (p.Length == 0 || string.Equals(p, VolumeOf(p), StringComparison.OrdinalIgnoreCase))
                return "";
            Entry e = ByPath(p);
            return (e != null && e.IsBin) ? e.Id : null;
        }

        #endregion

        #region Attach, detach, update

        public void Attach(string volume, uint flags, object snapshot)
        {
            XmlDocument doc = new XmlDocument();
            // The snapshot must be a string of XML. Each child element of its root becomes an
            // entry, and when an Id repeats, the last row wins.
            doc.LoadXml((string)snapshot);
            Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement row in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Entry e = FromRow(row);
                entries[e.Id] = e;
            }
            // The map is built before the lock is taken and then swapped in whole, replacing the
            // volume's earlier entries. ClientUpdate finds volumes by the volume part of each
            // row's path. Change rows only land here when that part equals this key, ignoring
            // case.
            lock (_store)
            {
                _store.Volumes[volume] = entries;
            }
        }

        public void Detach(string volume, uint flags)
        {
            lock (_store)
            {
                _store.Volumes.Remove(volume);
            }
        }

        public bool Verify(string volume)
        {
            lock (_store)
            {
                return _store.Volumes.ContainsKey(volume);
            }
        }

        /// <summary>
        /// Applies change rows (a string or string[]) in order.
        /// </summary>
        public void Update(object changes)
        {
            // A single string becomes a one-row array. Any other type, including null, applies
            // nothing.
            string[] rows = changes as string[] ?? (changes is string ? new string[] { (string)changes } : new string[0]);
            foreach (string row in rows)
            {
                // ClientUpdate both applies the row and records it in the change list.
                ClientUpdate(row);
            }
        }

        private static Entry FromRow(XmlElement row)
        {
            Entry e = new Entry();
            // Any element not named "Bin" is read as an asset.
            e.IsBin = row.Name == "Bin";
            e.Path = NormalizePath(row.GetAttribute("Path"));
            e.Volume = VolumeOf(e.Path);
            e.Id = row.GetAttribute("Id");
            // A missing attribute reads as "", so a row without ParentId sits at the volume root.
            e.ParentId = row.GetAttribute("ParentId");
            // The name is the last path segment; a path with no '\' is its own name.
            e.Name = e.Path.Substring(e.Path.LastIndexOf('\\') + 1);
            // The asset XML is the row's child element, the way ToRow nests it, so the two
            // round-trip.
            e.Xml = row.InnerXml;
            return e;
        }

        /// <summary>
        /// A row as Attach and Update take it.
        /// </summary>
        public static string ToRow(bool isBin, string path, string id, string parentId, string xml)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement row = doc.CreateElement(isBin ? "Bin" : "Asset");
            // The path is normalized here, so FromRow reads back the same form.
            row.SetAttribute("Path", NormalizePath(path));
            row.SetAttribute("Id", id);
            row.SetAttribute("ParentId", parentId);
            // A non-empty xml must be a well-formed document. Its root element is copied in as the
            // row's child.
            if (!string.IsNullOrEmpty(xml))
            {
                XmlDocument asset = new XmlDocument();
                asset.LoadXml(xml);
                row.AppendChild(doc.ImportNode(asset.DocumentElement, true));
            }
            return row.OuterXml;
        }

        /// <summary>
        /// A change row: Bin or Asset (added or changed), or Remove with the id to drop.
        /// </summary>
        public void ClientUpdate(string notice)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(notice);
            XmlElement row = doc.DocumentElement;
            lock (_store)
            {
                // Remove drops the id from every attached volume and, for a bin, everything under
                // its path.
                if (row.Name == "Remove")
                {
                    RemoveId(row.GetAttribute("Id"));
                }
                else if (row.Name == "Bin" || row.Name == "Asset")
                {
                    Entry e = FromRow(row);
                    Dictionary<string, Entry> vol;
                    if (!_store.Volumes.TryGetValue(e.Volume, out vol))
                        return;                                     // volume not cached here
                    vol[e.Id] = e;
                }
                // Removes and rows with any other element name are recorded too. A Bin or Asset
                // row for an unattached volume returns above and is not recorded.
                _store.Changes.Add(notice);
            }
        }

        #endregion

        #region IMetadataCache

        public string CreatePath(string volume, string bin, string name)
        {
            // Example: ("V:/", "default/news", "clip") trims the volume to "V:", then builds
            // "V:\default\news" and then "V:\default\news\clip". Null or empty parts are skipped,
            // and the store is not consulted.
            string path = volume.TrimEnd('\\', '/');
            foreach (string part in new string[] { bin, name })
            {
                string p = (part ?? "").Replace('/', '\\').Trim('\\');
                if (p.Length > 0)
                    path += "\\" + p;
            }
            return path;
        }

        public string GetAssetId(string assetPath)
        {
            Entry e = ByPath(assetPath);
            // A bin path or an unknown path gives "", not null.
            return (e != null && !e.IsBin) ? e.Id : "";
        }

        public string GetAssetPath(string volume, string assetId)
        {
            Entry e = ById(volume, assetId);
            return (e != null && !e.IsBin) ? e.Path : "";
        }

        public string GetBaseDir(string volume)
        {
            // Example: "V:/" and "V:" both give "V:\".
            return volume.TrimEnd('\\', '/') + "\\";
        }

        public string GetBinId(string binPath)
        {
            // An unknown bin and a volume root both give "" here.
            return BinIdOf(binPath) ?? "";
        }

        public string GetBinPath(string volume, string binId)
        {
            // An empty id means the volume root, so the volume itself is returned as the path.
            if (string.IsNullOrEmpty(binId))
                return volume;
            Entry e = ById(volume, binId);
            return (e != null && e.IsBin) ? e.Path : "";
        }

        public void CloseAllResults(string clientId)
        {
            lock (_store)
            {
                // The matching codes are copied to a list first, because the dictionary cannot
                // change while it is being enumerated.
                foreach (ushort code in _store.Results.Where(r => r.Value.ClientId == clientId).Select(r => r.Key).ToList())
                    _store.Results.Remove(code);
            }
        }

        public void CloseResults(ushort resultCode)
        {
            lock (_store)
            {
                _store.Results.Remove(resultCode);
            }
        }

        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index)
        {
            lock (_store)
            {
                Dictionary<string, Entry> vol;
                // A volume that is not attached yields an empty snapshot, not an error.
                _store.Volumes.TryGetValue(volume, out vol);
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Snapshot");
                root.SetAttribute("Volume", volume);
                doc.AppendChild(root);
                // Each entry is written back through ToRow, in the form Attach reads.
                string rows = string.Concat((vol ?? new Dictionary<string, Entry>()).Values.Select(e => ToRow(e.IsBin, e.Path, e.Id, e.ParentId, e.Xml)));
                root.InnerXml = rows;
                snapshot = doc.OuterXml;
                iterCount = (uint)_store.Changes.Count;
                // Both outputs are set to the change count under the same lock as the snapshot.
                // GetChanges from this index therefore returns only changes made after the
                // snapshot.
                index = _store.Changes.Count;
            }
        }

        private ushort NewResult(string clientId, IEnumerable<Entry> entries, out int count)
        {
            lock (_store)
            {
                Result r = new Result();
                r.ClientId = clientId;
                // Sorting and copying into a list fixes the rows, so later store changes add or
                // drop none. The Entry objects themselves are still shared with the store.
                r.Entries = entries.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
                ushort code = _store.NextResult++;
                // Example: with NextResult at 65535, that code is handed out, the counter wraps to
                // 0 and is reset to 1. A code still open from before the wrap is overwritten by
                // the new set.
                if (_store.NextResult == 0)
                    _store.NextResult = 1;
                _store.Results[code] = r;
                count = r.Entries.Count;
                return code;
            }
        }

        private List<Entry> All(string volume)
        {
            lock (_store)
            {
                // A null or empty volume takes the entries of every volume. The list is copied
                // under the lock so callers can filter it outside.
                return _store.Volumes.Where(v => string.IsNullOrEmpty(volume) || string.Equals(v.Key, volume, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(v => v.Value.Values).ToList();
            }
        }

        public ushort EnumerateAssets(string clientId, string binPath, out int count)
        {
            string binId = BinIdOf(binPath);
            string volume = VolumeOf(NormalizePath(binPath));
            // An unknown bin has a null id and gives an empty set. The root's "" id matches assets
            // whose ParentId is empty.
            return NewResult(clientId, All(volume).Where(e => !e.IsBin && binId != null && e.ParentId == binId), out count);
        }

        public ushort EnumerateBins(string clientId, string parentPath, out int count)
        {
            string binId = BinIdOf(parentPath);
            string volume = VolumeOf(NormalizePath(parentPath));
            return NewResult(clientId, All(volume).Where(e => e.IsBin && binId != null && e.ParentId == binId), out count);
        }

        public ushort EnumerateVolumes(string clientId, out int count)
        {
            List<Entry> volumes;
            lock (_store)
            {
                // Volumes have no entries of their own, so each is shown as a bin entry whose path
                // and name are the volume key and whose id is "".
                volumes = _store.Volumes.Keys.Select(v => new Entry { IsBin = true, Volume = v, Path = v, Id = "", ParentId = "", Name = v }).ToList();
            }
            return NewResult(clientId, volumes, out count);
        }

        /// <summary>
        /// A named property (Name, Id, Path, BinId, Bin) or an XPath into the asset XML.
        /// </summary>
        private static string Property(Entry e, string query, out bool valid)
        {
            valid = true;
            // Named properties match ignoring case; for example, "MovieId" gives the id and "Bin"
            // gives the parent path.
            switch ((query ?? "").ToLower())
            {
                case "name": return e.Name;
                case "id": case "assetid": case "movieid": return e.Id;
                case "path": return e.Path;
                case "binid": case "parentid": return e.ParentId;
                case "bin": return ParentOf(e.Path);
            }
            // Any other query runs as XPath on a fresh parse of the entry's XML. valid stays false
            // when there is no XML or nothing matches.
            valid = false;
            if (string.IsNullOrEmpty(e.Xml))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(e.Xml);
            XmlNode n = doc.SelectSingleNode(query);
            if (n == null)
                return null;
            valid = true;
            // An element comes back as its full XML; an attribute or text node comes back as its
            // value.
            return n is XmlElement ? n.OuterXml : n.Value;
        }

        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
        {
            Entry e = ByPath(assetPath);
            valid = false;
            // Bins and unknown paths give null with valid false.
            return (e == null || e.IsBin) ? null : Property(e, propertyQuery, out valid);
        }

        public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
        {
            Entry e = ByPath(binPath);
            valid = false;
            if (e == null || !e.IsBin)
                return null;
            if (string.Equals(propertyQuery, "NumAssets", StringComparison.OrdinalIgnoreCase))
            {
                valid = true;
                // NumAssets is counted from the store, not read from the bin's XML.
                return GetNumAssets(binPath);
            }
            return Property(e, propertyQuery, out valid);
        }

        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all)
        {
            lock (_store)
            {
                // Example: with 10 changes, index 4 and maxCount 3, this returns rows 4 to 6, sets
                // index to 7 and iterCount to 10. An index past the end returns no rows. A
                // maxCount of 0 or less takes all the rest, and all or a negative index starts
                // from 0.
                int from = (all || index < 0) ? 0 : Math.Min(index, _store.Changes.Count);
                int n = Math.Min(maxCount <= 0 ? int.MaxValue : maxCount, _store.Changes.Count - from);
                string[] rows = _store.Changes.GetRange(from, n).ToArray();
                index = from + n;
                iterCount = (uint)_store.Changes.Count;
                return rows;
            }
        }

        /// <summary>
        /// Attachments are kept with each asset on the server, not in this store.
        /// </summary>
        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
        {
            valid = false;
            return null;
        }

        public string GetInstanceId(out uint updateCount)
        {
            lock (_store)
            {
                updateCount = (uint)_store.Changes.Count;
                // Each Store gets its own GUID, so the shared store and every private one report
                // different ids. Change counts from one store do not apply to another.
                return _store.InstanceId;
            }
        }

        public int GetNumAssets(string binPath)
        {
            string binId = BinIdOf(binPath);
            // Uses the same parent match as EnumerateAssets, so an unknown bin has 0 assets.
            return All(VolumeOf(NormalizePath(binPath))).Count(e => !e.IsBin && binId != null && e.ParentId == binId);
        }

        private List<Entry> Rows(ushort resultCode, int startIndex, int maxCount)
        {
            lock (_store)
            {
                Result r;
                if (!_store.Results.TryGetValue(resultCode, out r))
                    throw new MetadataException(string.Format("No result set {0}", resultCode), (int)HRESULT.E_FAIL);
                // A negative start reads from 0, and a maxCount of 0 or less reads to the end.
                return r.Entries.Skip(Math.Max(0, startIndex)).Take(maxCount <= 0 ? int.MaxValue : maxCount).ToList();
            }
        }

        /// <summary>
        /// One value a row; properties joined with '+' give one string[] a row.
        /// </summary>
        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count)
        {
            List<Entry> rows = Rows(resultCode, startIndex, maxCount);
            // Example: "Name+Path" gives each row a two-string array of name and path, while a
            // single name gives a flat array of strings. Missing values come back as null, and
            // validity is not reported.
            string[] names = propertyQuery.Split('+');
            count = rows.Count;
            bool valid;
            if (names.Length == 1)
                return rows.Select(e => Property(e, propertyQuery, out valid)).ToArray();
            return rows.Select(e => (object)names.Select(n => Property(e, n, out valid)).ToArray()).ToArray();
        }

        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count)
        {
            List<Entry> rows = Rows(resultCode, startIndex, maxCount);
            count = rows.Count;
            // Entries without XML, such as volume rows from EnumerateVolumes, come back as a bare
            // Bin or Asset row built by ToRow.
            return rows.Select(e => string.IsNullOrEmpty(e.Xml) ? ToRow(e.IsBin, e.Path, e.Id, e.ParentId, null) : e.Xml).ToArray();
        }

        /// <summary>
        /// A where clause of comparisons joined by AND: Field = 'v', Field &lt;&gt; 'v', Field LIKE 'p%_'.
        /// The fields are those of GetAssetProperty, or attributes of the asset's root element.
        /// </summary>
        private static Func<Entry, bool> Where(string where)
        {
            string w = (where ?? "").Trim();
            // Everything up to and including " where " is dropped, so "select * from assets where
            // Name = 'x'" keeps "Name = 'x'". A select with no where clause, an empty string or
            // "*" matches everything.
            int at = w.IndexOf(" where ", StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
                w = w.Substring(at + 7);
            else if (w.StartsWith("select ", StringComparison.OrdinalIgnoreCase))
                w = "";
            if (w.Length == 0 || w == "*")
                return e => true;
            List<Func<Entry, bool>> tests = new List<Func<Entry, bool>>();
            // Terms are split on AND surrounded by whitespace, ignoring case. Any term that is not
            // a single comparison fails the pattern below.
            foreach (string term in Regex.Split(w, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                // A term is a word field, an operator and a single-quoted value in which '' stands
                // for one quote. For example, Title = 'Joe''s' compares with "Joe's".
                Match m = Regex.Match(term.Trim(), @"^(\w+)\s*(=|<>|like)\s*'((?:[^']|'')*)'$", RegexOptions.IgnoreCase);
                if (!m.Success)
                    throw new MetadataException(string.Format("Unsupported query '{0}'", where), (int)HRESULT.E_FAIL);
                string field = m.Groups[1].Value;
                string op = m.Groups[2].Value.ToLower();
                string value = m.Groups[3].Value.Replace("''", "'");
                // For LIKE, % becomes .* and _ becomes any one character, matched against the
                // whole value ignoring case, so 'clip%' gives ^clip.*$. Regex.Escape leaves % and
                // _ alone, so the replacements still find them.
                Regex like = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                tests.Add(e =>
                {
                    bool valid;
                    string v = Property(e, field, out valid);
                    if (!valid && !e.IsBin && !string.IsNullOrEmpty(e.Xml))
                    {
                        v = Property(e, "/*/@" + field, out valid);
                    }
                    // A value found nowhere compares as "", so it matches both Field = '' and
                    // Field <> 'x'.
                    v = v ?? "";
                    if (op == "like") return like.IsMatch(v);
                    // = and <> compare the whole value, ignoring case.
                    bool eq = string.Equals(v, value, StringComparison.OrdinalIgnoreCase);
                    return op == "=" ? eq : !eq;
                });
            }
            return e => tests.All(t => t(e));
        }

        public ushort Select(string clientId, string volume, string query, out int count)
        {
            // Where parses the query first, so an unsupported query throws before a result code is
            // taken.
            Func<Entry, bool> test = Where(query);
            return NewResult(clientId, All(volume).Where(test), out count);
        }

        public ushort SelectAssets(string clientId, string volume, string where, out int count)
        {
            Func<Entry, bool> test = Where(where);
            return NewResult(clientId, All(volume).Where(e => !e.IsBin && test(e)), out count);
        }

        public ushort SelectBins(string clientId, string volume, string where, out int count)
        {
            Func<Entry, bool> test = Where(where);
            return NewResult(clientId, All(volume).Where(e => e.IsBin && test(e)), out count);
        }

        public ushort SelectExtension(string clientId, string volume, string where, out int count)
        {
            // No extensions are held, so the set is always empty, though it still takes a result
            // code.
            return NewResult(clientId, new Entry[0], out count);
        }

        /// <summary>
        /// Drops an asset, or a bin with all it holds.
        /// </summary>
        public void RemoveId(string id)
        {
            lock (_store)
            {
                foreach (Dictionary<string, Entry> vol in _store.Volumes.Values)
                {
                    Entry e;
                    // The id is looked for in every volume, not just one.
                    if (id == null || !vol.TryGetValue(id, out e))
                        continue;
                    vol.Remove(id);
                    if (e.IsBin)
                    {
                        // The trailing '\' keeps removing "V:\news" from also removing
                        // "V:\newsroom". Matches are listed before removal because the map cannot
                        // change while enumerated. RemoveId itself adds nothing to the change
                        // list; ClientUpdate records Remove rows.
                        foreach (Entry child in vol.Values.Where(c => c.Path.StartsWith(e.Path + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
                            vol.Remove(child.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Gives an asset or bin a new path; a bin's contents move with it.
        /// </summary>
        public void RenameId(string id, string newPath)
        {
            lock (_store)
            {
                // Searches every volume. ById takes the same lock again, which works because C#
                // locks are re-entrant.
                Entry e = ById(null, id);
                if (e == null)
                    return;
                string oldPath = e.Path;
                string path = NormalizePath(newPath);
                e.Path = path;
                e.Name = path.Substring(path.LastIndexOf('\\') + 1);
                // The new parent is looked up by path. A parent that is not a known bin keeps the
                // old ParentId, and a volume root gives "".
                e.ParentId = BinIdOf(ParentOf(path)) ?? e.ParentId;
                if (e.IsBin)
                {
                    // Example: renaming "V:\news" to "V:\archive\news" turns child "V:\news\clip"
                    // into "V:\archive\news\clip". Children keep their ids, parent ids and names.
                    foreach (Entry child in _store.Volumes[e.Volume].Values.Where(c => c.Path.StartsWith(oldPath + "\\", StringComparison.OrdinalIgnoreCase)))
                        child.Path = path + child.Path.Substring(oldPath.Length);
                }
            }
        }

        public bool TryGetAssetId(string assetPath, out string assetId, out string binId)
        {
            Entry e = ByPath(assetPath);
            bool found = e != null && !e.IsBin;
            // The asset's bin id is its ParentId. Both outputs are "" when the path is not an
            // asset.
            assetId = found ? e.Id : "";
            binId = found ? e.ParentId : "";
            return found;
        }

        public bool TryGetBinId(string binPath, out string binId, out string parentId)
        {
            Entry e = ByPath(binPath);
            bool found = e != null && e.IsBin;
            // A miss gives "" for both outputs, so use the return value to tell it apart from a
            // top-level bin.
            binId = found ? e.Id : "";
            parentId = found ? e.ParentId : "";
            return found;
        }

        #endregion

        #region Result bins

        /// <summary>
        /// The bins (ids) the assets of a result set lie in.
        /// </summary>
        public object GetResultBinInfo(ushort resultCode)
        {
            // Reads the whole set. Assets at the volume root contribute "" to the ids.
            return Rows(resultCode, 0, 0).Where(e => !e.IsBin).Select(e => e.ParentId).Distinct().ToArray();
        }

        /// <summary>
        /// Drops from a result set the assets of the given bins; returns the rows left.
        /// </summary>
        public int ExcludeResultBinInfo(ushort resultCode, string[] binIds)
        {
            lock (_store)
            {
                Result r;
                // Unlike the paging calls, an unknown code returns 0 instead of throwing.
                if (!_store.Results.TryGetValue(resultCode, out r))
                    return 0;
                // The set changes in place, so start indexes used with GetResultProperty or
                // GetXmlResults shift afterwards. Bin rows are never removed.
                r.Entries.RemoveAll(e => !e.IsBin && binIds.Contains(e.ParentId));
                return r.Entries.Count;
            }
        }

        #endregion

        #region IMetadataCache2

        /// <summary>
        /// Asset XML of version 2 (the Asset layout) is the only version held here.
        /// </summary>
        public bool ToVersionXmlStr(string srcXml, int destVersion, out string destXml)
        {
            destXml = null;
            // Any target other than 2 returns false with destXml null.
            if (destVersion != 2)
                return false;
            XmlDocument doc = new XmlDocument();
            // Malformed XML throws instead of returning false.
            doc.LoadXml(srcXml);
            if (doc.DocumentElement.Name != "Asset")
                return false;
            // The output is the same document reserialized, not a converted layout.
            destXml = doc.OuterXml;
            return true;
        }

        public bool ToVersionXmlObj(object srcXml, int destVersion, out object destXml)
        {
            string xml;
            // An XmlDocument is serialized first. Any other type must be a string, or the cast
            // throws.
            bool ok = ToVersionXmlStr(srcXml is XmlDocument ? ((XmlDocument)srcXml).OuterXml : (string)srcXml, destVersion, out xml);
            destXml = xml;
            return ok;
        }

        #endregion
    }
}
