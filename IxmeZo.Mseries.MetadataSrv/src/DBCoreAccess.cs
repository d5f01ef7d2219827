using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The attachments store of an asset (attachments.db in its folder): named attachments, each any
    /// serializable object, kept as records (id, data) and held in memory while the asset is open.
    /// PostUpdate hands a database notice on to the server's change list.
    /// </summary>
    public static class DBCoreAccess
    {
        private static Dictionary<string, Dictionary<string, byte[]>> _open = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Where notices go; the metadata server sets it.
        /// </summary>
        public static Action<string> NoticeHandler;

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void CreateAttachmentsDB(string path)
        {
            lock (_open)
            {
                File.WriteAllBytes(path, new byte[0]);
                _open[path] = new Dictionary<string, byte[]>();
            }
        }

        public static void Open(string path)
        {
            Dictionary<string, byte[]> records = new Dictionary<string, byte[]>();
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string id = r.ReadString();
                    records[id] = r.ReadBytes(r.ReadInt32());
                }
            }
            lock (_open)
            {
                _open[path] = records;
            }
        }

        /// <summary>
        /// The store is written whole at each change, so there is no open file to put in real-time mode.
        /// </summary>
        public static void RealTimeIO(string path)
        {
        }

        public static void Close(string path)
        {
            lock (_open)
            {
                _open.Remove(path);
            }
        }

        private static Dictionary<string, byte[]> Records(string path)
        {
            Dictionary<string, byte[]> records;
            if (!_open.TryGetValue(path, out records))
                throw new InvalidOperationException(string.Format("Attachments '{0}' are not open", path));
            return records;
        }

        private static void Save(string path, Dictionary<string, byte[]> records)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                foreach (KeyValuePair<string, byte[]> record in records)
                {
                    w.Write(record.Key);
                    w.Write(record.Value.Length);
                    w.Write(record.Value);
                }
            }
        }

        public static void WriteAttachment(string path, string attachmentId, object data)
        {
            MemoryStream m = new MemoryStream();
            new BinaryFormatter().Serialize(m, data);
            lock (_open)
            {
                Dictionary<string, byte[]> records = Records(path);
                records[attachmentId] = m.ToArray();
                Save(path, records);
            }
        }

        /// <summary>
        /// A missing attachment gives null data and size 0.
        /// </summary>
        public static void ReadAttachment(string path, string attachmentId, out object data, out int size)
        {
            byte[] bytes;
            lock (_open)
            {
                Records(path).TryGetValue(attachmentId, out bytes);
            }
            data = bytes == null ? null : new BinaryFormatter().Deserialize(new MemoryStream(bytes));
            size = bytes == null ? 0 : bytes.Length;
        }

        public static void DeleteAttachment(string path, string attachmentId)
        {
            lock (_open)
            {
                Dictionary<string, byte[]> records = Records(path);
                if (records.Remove(attachmentId))
                    Save(path, records);
            }
        }

        public static void PostUpdate(string notice)
        {
            Action<string> handler = NoticeHandler;
            if (handler != null)
                handler(notice);
        }
    }
}
