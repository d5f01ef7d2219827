/*
 * Declares the COM contracts for a metadata service: a cache interface that maps paths to ids and
 * runs enumerations and selects, a client-facing proxy interface family, and a server interface
 * family. Every interface derives from IUnknown only, so COM callers bind to each interface by its
 * Guid and to each method by its slot in declaration order. The proxy and server families each
 * grow by inheritance, with 3 extending 2 extending the base, while IMetadataCache2 stands alone.
 * Many proxy methods that take an assetId also take a volume that the matching server method
 * lacks.
 */
using System;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace IxmeZo.Mseries.MetadataSrv
{
#region IMetadataCache

    /// <summary>
    /// Member order here is the vtable layout COM callers compiled against, so inserting, removing
    /// or reordering a line shifts every later slot. New members can instead go in a separate
    /// interface with its own Guid, the shape IMetadataCache2 has.
    /// </summary>
    [GuidAttribute("48DF93A0-D5ED-41b5-A3B7-21E09FBFEE63"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataCache
    {
        string CreatePath(string volume, string bin, string name);
        string GetAssetId(string assetPath);
        string GetAssetPath(string volume, string assetId);
        string GetBaseDir(string volume);
        string GetBinId(string binPath);
        string GetBinPath(string volume, string binId);
        void ClientUpdate(string notice);
        void CloseAllResults(string clientId);
        void CloseResults(UInt16 resultCode);
        /// <summary>
        /// The out iterCount and index have the same types that GetChanges takes by ref, so values
        /// from here can seed a GetChanges call.
        /// </summary>
        void Copy(string volume, UInt32 flags, out object snapshot, out UInt32 iterCount, out int index);
        /// <summary>
        /// The UInt16 returned by the Enumerate and Select methods has the same type as the
        /// resultCode taken by GetResultProperty, GetXmlResults and CloseResults. The out count is
        /// filled alongside it.
        /// </summary>
        UInt16 EnumerateAssets(string clientId, string binPath, out int count);
        UInt16 EnumerateBins(string clientId, string parentPath, out int count);
        UInt16 EnumerateVolumes(string clientId, out int count);
        object GetAssetProperty(string assetPath, string propertyQuery, out bool valid);
        object GetBinProperty(string binPath, string propertyQuery, out bool valid);
        /// <summary>
        /// Because iterCount and index are ref, the callee reads the caller's values and can
        /// overwrite them, so a caller can pass the updated values back on its next call. maxCount
        /// and all are input only.
        /// </summary>
        object GetChanges(ref UInt32 iterCount, ref int index, int maxCount, bool all);
        object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid);
        string GetInstanceId(out UInt32 updateCount);
        int GetNumAssets(string binPath);
        object GetResultProperty(UInt16 resultCode, string propertyQuery, int startIndex, int maxCount, out int count);
        object GetXmlResults(UInt16 resultCode, int startIndex, int maxCount, out int count);
        UInt16 Select(string clientId, string volume, string query, out int count);
        UInt16 SelectAssets(string clientId, string volume, string where, out int count);
        UInt16 SelectBins(string clientId, string volume, string where, out int count);
        UInt16 SelectExtension(string clientId, string volume, string where, out int count);
        void RemoveId(string id);
        void RenameId(string id, string newPath);
        bool TryGetAssetId(string assetPath, out string assetId, out string binId);
        bool TryGetBinId(string binPath, out string binId, out string parentId);
    }

    [GuidAttribute("FF22CC46-6D8D-41cd-95D8-88BD5C76A568"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataCache2
    {
        /// <summary>
        /// Object and string forms of the same conversion. The bool return and out destXml let a
        /// caller test the outcome without relying on a COM error.
        /// </summary>
        bool ToVersionXmlObj(object srcXml, int destVersion, out object destXml);
        bool ToVersionXmlStr(string srcXml, int destVersion, out string destXml);
    }
#endregion IMetadataCache

#region IMetadataSrv

    /// <summary>
    /// Values are implicit, so AssetOpenReadOnly is 0 through AssetOpenExclusive at 3; reordering
    /// them changes the numbers callers send.
    /// </summary>
    [Guid("233F188F-108B-46a5-AF91-3EAEEE5803B0")]
    [Serializable]
    public enum AssetAccess
    {
        AssetOpenReadOnly,
        AssetOpenReadWrite,
        AssetOpenMultiple,
        AssetOpenExclusive
    }

    // IMetadataSrvProxy
    [GuidAttribute("C76FB265-2F44-40a8-B05D-DB4A7CDB3492"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrvProxy
    {
        /// <summary>
        /// Connect and Disconnect take the first two slots after the IUnknown methods.
        /// </summary>
        void Connect(bool createCache);
        void Disconnect();
        
        bool AssetExists(string clientId, string assetPath);
        bool BinExists(string clientId, string binPath);
        void AddNotice(string volume, object noticeObj);
        void CloseAsset(string clientId, string volume, string assetId);
        void CreateAsset(string clientId, string assetPath, string xml);
        void CreateBin(string clientId, string binPath);
        void DeleteAsset(string clientId, string assetPath);
        void DeleteAttachment(string clientId, string volume, string assetId, string attachmentId);
        void DeleteBin(string clientId, string binPath);
        void DeleteFiles(string clientId, string volume, string assetId, object fileList);
        object GetVolumes();
        bool IsServerConnected(string volume);
        void ModifyAsset(string clientId, string volume, string assetId, string assetPath, UInt32 openFlags, string xml, object noticeList);
        void MoveAsset(string clientId, string volume, string assetId, string newBinId, string newAssetPath);
        void MoveBin(string clientId, string binPath, string newPath);
        /// <summary>
        /// openFlags is a UInt32, the same type as the OpenReadOnly, OpenReadWrite and
        /// OpenExclusive properties declared last in this interface.
        /// </summary>
        string OpenAsset(string clientId, string assetPath, UInt32 openFlags, out bool readWrite);
        object ReadAttachment(string clientId, string volume, string assetId, string attachmentId, out bool valid);
        object ReadThumbnail(string clientId, string volume, string assetId, string assetPath, out bool valid);
        string RegisterClient(string machine, string name, string password);
        void RenameAsset(string clientId, string volume, string assetId, string newName);
        void RenameBin(string clientId, string binPath, string newName);
        void RevokeClient(string clientId);
        void WriteAttachment(string clientId, string volume, string assetId, string attachmentId, object data);
        void WriteThumbnail(string clientId, string volume, string assetId, object image);
        /// <summary>
        /// Each get-only property occupies one vtable slot for its getter, after WriteThumbnail, in
        /// this order.
        /// </summary>
        UInt32 OpenReadOnly { get; }
        UInt32 OpenReadWrite { get; }
        UInt32 OpenExclusive { get; }
    }

    [GuidAttribute("F2EFA4AF-02CF-4dbd-AFCE-0C420976109F"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrvProxy2 : IMetadataSrvProxy
    {
        /// <summary>
        /// Slots for IMetadataSrvProxy2 follow all of IMetadataSrvProxy's slots, since a derived
        /// IUnknown interface extends its base's vtable.
        /// </summary>
        void ConnectEx(string serverName1, string serverName2, object volumes, bool createCache);
        string GetAccessRules(string clientId, string path);
        /// <summary>
        /// Returns the client id as a string, whereas IMetadataSrv2.RegisterClientEx returns
        /// nothing and takes clientId as its last argument.
        /// </summary>
        string RegisterClientEx(string machine, string name, string password, string domain, bool encrypted);
        void SetAccessRules(string clientId, string path, string rulesXml);
        /// <summary>
        /// Permissions is passed by value and marshals as its underlying int.
        /// </summary>
        bool VerifyPermission(string clientId, string path, Permissions permission);
        void ReregisterClient(string clientId, string machine, string name, string password, string domain, bool encrypted);
    }
    [GuidAttribute("02C524A2-B368-4133-ACBD-AFE27144CEBE"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrvProxy3 : IMetadataSrvProxy2
    {
        string GetAssetState(string clientId, string assetId, string assetPath, uint flags);
    }
    /// <summary>
    /// Values are implicit, from ChangePermissions at 0 to Delete at 4; VerifyPermission on both
    /// the proxy and server interfaces receives these numbers.
    /// </summary>
    public enum Permissions
    {
        ChangePermissions,
        Explore,
        Read,
        Write,
        Delete
    }

    [GuidAttribute("4970C141-84FC-4904-AE7A-6AAB015D9C41"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrv
    {
        /// <summary>
        /// Unlike the proxy's RegisterClient, the caller supplies clientId here instead of
        /// receiving one.
        /// </summary>
        void RegisterClient(string machine, string name, string password, string clientId);
        bool AssetExists(string clientId, string assetPath);
        void AddNotice(object noticeObj);
        bool BinExists(string clientId, string binPath);
        void CreateAsset(string clientId, string assetPath, string xml);
        void CreateBin(string clientId, string binPath);
        void CloseAsset(string clientId, string assetId);
        void DeleteAsset(string clientId, string assetPath);
        void DeleteAttachment(string clientId, string assetId, string extensionId);
        void DeleteBin(string clientId, string binPath);
        void DeleteFiles(string clientId, string assetId, object fileList);
        /// <summary>
        /// Carries the same ref iterCount and index pair as IMetadataCache.GetChanges, but without
        /// maxCount or all.
        /// </summary>
        object GetServerChanges(ref UInt32 iterCount, ref int index);
        object GetVolumes();
        void ModifyAsset(string clientId, string assetId, string assetPath, UInt32 openFlags, string xml, object noticeList);
        void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath);
        void MoveBin(string clientId, string binPath, string newPath);
        string OpenAsset(string clientId, string assetPath, UInt32 openFlags, out bool readWrite);
        object ReadAttachment(string clientId, string assetId, string extensionId, out bool valid);
        object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid);
        void RenameAsset(string clientId, string assetId, string newName);
        void RenameBin(string clientId, string binPath, string newName);
        /// <summary>
        /// These getters sit before RevokeClient, so their slots come ahead of it, unlike in
        /// IMetadataSrvProxy where the properties come last.
        /// </summary>
        UInt32 OpenReadOnly { get; }
        UInt32 OpenReadWrite { get; }
        UInt32 OpenExclusive { get; }
        void RevokeClient(string clientId);
        void WriteAttachment(string clientId, string assetId, string extensionId, object data);
        void WriteThumbnail(string clientId, string assetId, object image);
    }

    /// <summary>
    /// Extends IMetadataSrv, so its four slots follow every slot of the base.
    /// </summary>
    [GuidAttribute("54882313-9FD0-446c-B211-628B14A28864"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrv2 : IMetadataSrv
    {
        string GetAccessRules(string clientId, string path);
        void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId);
        void SetAccessRules(string clientId, string path, string rulesXml);
        bool VerifyPermission(string clientId, string path, Permissions permission);
    }

    [GuidAttribute("FC4AC289-4B14-4a62-A3A5-C85C7E9845B4"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMetadataSrv3 : IMetadataSrv2
    {
        /// <summary>
        /// Same signature as IMetadataSrvProxy3.GetAssetState, with no volume argument on either
        /// side.
        /// </summary>
        string GetAssetState(string clientId, string assetId, string assetPath, uint flags);
    }
#endregion IMetadataSrv
}
#pragma warning restore 1591
