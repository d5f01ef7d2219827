/*
 * Exposes a remotable storage manager that holds one DiskUtil object for each RAID vendor whose
 * Init call succeeds. It forwards controller, LUN and disk commands to the object whose reported
 * vendor name matches the caller's vendor string. Initialize must run before anything else. It
 * builds the vendor list and the namespaced XML document that PopulateStorageTree fills with
 * Vendor, Controller, Bound/Unbound, Lun and Disk elements and then returns as a string. Most
 * public methods take names such as "Controller2", "LUN3" or "Disk7" and parse the number back out
 * of them. Bind and unbind calls record the affected LUN under a numeric token, and GetStatus
 * polls that token until the work reports completion.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Xml;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using System.ServiceProcess;
using System.IO;
using Interop.SanCom;
using System.Management;

#endregion
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Remoting server object for RAID storage. Public methods resolve the vendor through
    /// GetCurrentDU, turn the controller name into a numeric ID, and pass the call to that vendor's
    /// IDiskUtil. The XML helpers build the tree through the shared m_doc and m_manager, which
    /// Initialize creates.
    /// </summary>
    public class StorageMgr : MarshalByRefObject, IStorageMgr2
    {
        /// <summary>
        /// Vendor objects packed at the front: Initialize fills slots 0 to m_nVendorCount - 1 and
        /// leaves the rest null, so every scan must skip null entries.
        /// </summary>
        IDiskUtil[] m_diskUtils = new DiskUtil[Utils.MAX_NUMBER_VENDORS];
        /// <summary>
        /// Number of filled leading slots in m_diskUtils; PopulateStorageTree walks exactly this
        /// many.
        /// </summary>
        int m_nVendorCount;
        /// <summary>
        /// Storage tree under construction; it stays null until Initialize runs, so
        /// PopulateStorageTree before Initialize fails on the XPath lookup.
        /// </summary>
        XmlDocument m_doc;
        /// <summary>
        /// Maps the "ns" prefix to RAID_XML_NAMESPACE_URI so that the XPath "//ns:Data" can find
        /// the root element.
        /// </summary>
        XmlNamespaceManager m_manager;
        /// <summary>
        /// Maps a long token (from BindLun or Unbind) to the ILun being worked on; GetStatus reads
        /// the entries and removes them once the operation reports completion.
        /// </summary>
        Hashtable m_bindingLuns = new Hashtable();

        /// <summary>
        /// Only zeroes the counter; the vendor list and XML document are created later by
        /// Initialize.
        /// </summary>
        public StorageMgr()
        {
            m_nVendorCount = 0;
        }

        /// <summary>
        /// Returning null from this MarshalByRefObject override gives the remoting lease no expiry,
        /// so the object stays alive as long as the hosting process instead of being collected
        /// after idle time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Loads the RAID library once for each vendor it supports, keeps those whose controllers
        /// are present, and starts an empty storage tree document.
        /// </summary>
        public void Initialize()
        {
            // Rebuilds the document from scratch, which drops any Vendor nodes added by earlier
            // PopulateStorageTree calls.
            m_doc = new XmlDocument();
            // The root declares the same namespace URI that the "ns" prefix maps to below, so
            // CreateNode calls using that URI produce children in the root's namespace.
            m_doc.LoadXml("<ns:Data xmlns:ns=\"" + RAID_XML_NAMESPACE_URI + "\"/>");
            m_manager = new XmlNamespaceManager(m_doc.NameTable);
            m_manager.AddNamespace("ns", RAID_XML_NAMESPACE_URI);
            m_diskUtils = new DiskUtil[Utils.MAX_NUMBER_VENDORS];
            m_nVendorCount = 0;
            // Tries every vendor index from 0 to MAX_NUMBER_VENDORS - 1, for example index 0, 1, 2
            // and so on, each with a fresh DiskUtil.
            for (int n = 0; n < Utils.MAX_NUMBER_VENDORS; n++)
            {
                DiskUtil du = new DiskUtil();
                try
                {
                    // A COMException from Init is taken as "this vendor is not usable"; any other
                    // exception type is not caught and aborts Initialize.
                    du.Init(n);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // The failed DiskUtil is dropped and its slot is not consumed, so later
                    // successful vendors shift down.
                    continue;
                }
                // Packing: if vendors 0 and 2 succeed and 1 fails, they land in slots 0 and 1 and
                // the counter ends at 2.
                m_diskUtils[m_nVendorCount++] = du;
            }
        }

#region IStorageMgr2 Members

        /// <summary>
        /// Asks the vendor to dump the controller's state, making sure the C:\logs folder exists
        /// first.
        /// </summary>
        public void GetControllerDump(string vendorName, string controllerName)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            // TrimStart removes any leading characters from the set {C,o,n,t,r,l,e}, so
            // "Controller2" becomes "2" and Convert gives 2; a name with other leading text makes
            // Convert.ToInt32 throw FormatException.
            int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
            if (!Directory.Exists(@"C:\logs"))
                Directory.CreateDirectory(@"C:\logs");
            du.GetControllerDump(ctrlID);
        }

#endregion

#region IStorageMgr Members

        /// <summary>
        /// Reads three SNMP-related IP values for the given slot of the named controller,
        /// delegating directly to the vendor object.
        /// </summary>
        public void GetSnmpProperties(string strVendorName, string strControllerName, int slotNum, out uint ip1, out uint ip2, out uint ip3)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.GetSnmpProperties(ctrlID, slotNum, out ip1, out ip2, out ip3);
        }

        /// <summary>
        /// Writes the three SNMP-related IP values for a controller slot; the controller number is
        /// parsed from the name the same way as elsewhere.
        /// </summary>
        public void SetSnmpProperties(string strVendorName, string strControllerName, int slotNum, uint ip1, uint ip2, uint ip3)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.SetSnmpProperties(ctrlID, slotNum, ip1, ip2, ip3);
        }

        /// <summary>
        /// Lists files and subfolders of the fixed microcode folder through FsBrowser; the two
        /// lists come back as out parameters.
        /// </summary>
        public void GetMicrocodeFiles(out System.Collections.ArrayList mcFiles, out System.Collections.ArrayList mcFolders)
        {
            FsBrowser.OpenFolder(@"C:\profile\microcode", out mcFiles, out mcFolders);
        }

        /// <summary>
        /// Validates vendor and controller name, then asks the vendor object to check a disk's
        /// settings on that controller; only the K2-RC1 and K2-RC6 vendor strings are accepted.
        /// </summary>
        public void CheckDiskModePages(string strVendorName, string strControllerName, int nDiskNumber)
        {
            // RC1 = RAID Core, RC6 = RAID Core for SSD disks
            if (strVendorName != "K2-RC1" && strVendorName != "K2-RC6")
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            // Unlike the TrimStart parsing used elsewhere, this method requires the literal
            // "Controller" substring and reads everything after its first eight characters.
            if (strControllerName.Contains("Controller") == false)
                throw new Exception("Unexpected controller name: " + strControllerName + ".");
            int ctrlIndex = 0;
            try
            {
                // Substring plus Trim accepts "Controller 3" as well as "Controller3", both giving
                // 3; a non-numeric rest such as "ControllerA" is rethrown with a clearer message.
                ctrlIndex = int.Parse(strControllerName.Substring("Controller".Length).Trim());
            }
            catch (Exception)
            {
                throw new Exception("Unexpected controller name. Could not extract controller index: " + strControllerName + ".");
            }
            IDiskUtil du = GetCurrentDU(strVendorName);
            short numOfSPs = 1;
            du.getNumOfSPs(out numOfSPs);
            int[] SPs = new int[numOfSPs];
            du.getSPMap(SPs);
            int ctrlID = ctrlIndex;
            // The index parsed from the controller name is passed unchanged as the controller ID.
            du.CheckDiskSettings(ctrlID, nDiskNumber);
        }

        /// <summary>
        /// Returns IP, subnet and gateway for a controller slot as unsigned integers, straight from
        /// the vendor object.
        /// </summary>
        public void GetNetworkProperties(string strVendorName, string strControllerName, int slotNum, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.GetNetworkProperties(ctrlID, slotNum, out ipAddress, out subnetAddress, out gatewayAddress);
        }

        /// <summary>
        /// Sets IP, subnet and gateway for a controller slot; the values pass through unchanged.
        /// </summary>
        public void SetNetworkProperties(string strVendorName, string strControllerName, int slotNum, uint ipAddress, uint subnetAddress, uint gatewayAddress)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.SetNetworkProperties(ctrlID, slotNum, ipAddress, subnetAddress, gatewayAddress);
        }

        /// <summary>
        /// Asks a K2-RC1 or K2-RC6 vendor object to load its disk XML; returns true whenever no
        /// exception is thrown.
        /// </summary>
        public bool LoadDiskXml(string strVendorName)
        {
            // RC1 = RAID Core, RC6 = RAID Core for SSD disks
            if (strVendorName != "K2-RC1" && strVendorName != "K2-RC6")
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            IDiskUtil du = GetCurrentDU(strVendorName);
            du.LoadDiskXml();
            return true;
        }

        /// <summary>
        /// Restores a disk's settings on a K2-RC1 or K2-RC6 vendor; the controller name is accepted
        /// but not parsed, since RestoreDiskSettings takes only the disk number.
        /// </summary>
        public void SetDiskModePages(string strVendorName, string strControllerName, int nDiskNumber)
        {
            // RC1 = RAID Core, RC6 = RAID Core for SSD disks
            if (strVendorName != "K2-RC1" && strVendorName != "K2-RC6")
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            IDiskUtil du = GetCurrentDU(strVendorName);
            du.RestoreDiskSettings(nDiskNumber);
        }

        /// <summary>
        /// Authorizes the remote caller from the credentials placed in the remoting call context;
        /// success is signalled by returning normally and failure by an exception.
        /// </summary>
        public void Login()
        {
            // Reads the "UserCredentials" slot of the logical call context, which the client side
            // must have set for this call.
            UserCredentials creds = (UserCredentials)System.Runtime.Remoting.Messaging.CallContext.GetData("UserCredentials");

            if (creds == null)
                throw new AuthenticationException("No user credentials found.");

            // IsInRole's return value is ignored here; the code relies on it throwing
            // NotInRoleException when the caller lacks the role.
            try
            {
                // Check for admin role
                creds.IsInRole(@"BUILTIN\Administrators");
            }
            catch (NotInRoleException)
            {
                // Fallback to the machine-local K2Administrators group; a NotInRoleException from
                // this second check is not caught and reaches the caller.
                string machineName = System.Environment.MachineName;
                // Not an admin check for custom role
                creds.IsInRole(machineName + @"\K2Administrators");
            }
        }

        /// <summary>
        /// Passes through to Utils.IsStandalone.
        /// </summary>
        public bool IsStandalone()
        {
            return Utils.IsStandalone();
        }

        /// <summary>
        /// Passes through to Utils.Reboot.
        /// </summary>
        public void Reboot()
        {
            Utils.Reboot();
        }

        /// <summary>
        /// Lists an arbitrary folder for the client through FsBrowser, returning file and folder
        /// names separately.
        /// </summary>
        public void OpenFolder(string folderToOpen,
                        out ArrayList fileNameList,
                        out ArrayList folderNameList)
        {
            FsBrowser.OpenFolder(folderToOpen, out fileNameList, out folderNameList);
        }

        /// <summary>
        /// Appends one Vendor element per loaded vendor under the root and returns the whole
        /// document as a string.
        /// </summary>
        public string PopulateStorageTree()
        {
            // Nodes are added to whatever the document already holds, so calling this twice
            // without Initialize in between yields each vendor twice.
            XmlNode dataNode = m_doc.SelectSingleNode("//ns:Data", m_manager);

            // Only the packed slots 0 to m_nVendorCount - 1 are visited, so CreateSingleVendorXml
            // never receives a null slot from here.
            for (int cnt = 0; cnt < m_nVendorCount; cnt++)
            {
                CreateSingleVendorXml(cnt, dataNode);
            }

            // InnerXml of the document is the serialized root element, including all vendor
            // subtrees built so far.
            return m_doc.InnerXml;
        }

        /// <summary>
        /// Finds the bound LUN with the given number on the named controller, unbinds it, marks it
        /// unbound, and returns a token for GetStatus; token is -1 when no LUN matches.
        /// </summary>
        public void Unbind(string vendorName, string controllerName, int lunNum, out long token)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
            // The vendor object itself is also the LUN collection; this cast throws
            // InvalidCastException if the vendor object does not implement ILuns.
            ILuns luns = (ILuns)du;

            if (luns.Count < 0)
            {
                throw new Exception("No existing LUNs were found.");
            }

            IEnumerator ie = luns.GetEnumerator();
            while (ie.MoveNext())
            {
                ILun lun = (ILun)ie.Current;

                int SPNum;
                lun.GetSPNum(out SPNum);
                int isBinding;
                lun.IsBinding(out isBinding);
                int isbound;
                lun.IsBound(out isbound);
                int n;
                lun.GetLunNum(out n);
                // A LUN matches only if it belongs to this controller, reports bound (greater than
                // 0) and has the requested number; the first match is used.
                if (SPNum == ctrlID && isbound > 0 && n == lunNum)
                {
                    // Unbind starts the operation and SetBound(0) updates the LUN's own flag so
                    // later scans treat it as unbound.
                    lun.Unbind();
                    lun.SetBound(0);

                    // Ensure unique token.
                    bool done = false;
                    int tries = 0;
                    // The token is current ticks plus a random offset of 0 to 9999; Hashtable.Add
                    // throws on a duplicate key, which is what drives the retry loop.
                    Random rnd = new Random();
                    token = DateTime.Now.Ticks + rnd.Next(10000);
                    while (!done && tries < 100)
                    {
                        tries++;
                        try
                        {
                            // On success the LUN is reachable by GetStatus under this token.
                            m_bindingLuns.Add(token, lun);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine("Created token " + token + " is not unique. Will try again. " + ex.Message);
                            // Each retry draws a new random offset and adds the attempt count, and
                            // at most 100 attempts are made.
                            token = DateTime.Now.Ticks + rnd.Next(10000) + tries;
                            continue;
                        }
                        done = true;
                    }

                    // Returns after the first matching LUN, so at most one LUN is unbound per
                    // call.
                    return;
                }
            }

            // No matching LUN is reported through the token value rather than an exception.
            token = -1;
        }

        /// <summary>
        /// Turns on LED identification for a LUN; any failure, including a bad name, is rethrown
        /// with the LUN name prepended.
        /// </summary>
        public void IdentifyLun(string vendorName, string controllerName, string lunName)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
                // TrimStart with the character set {R,A,N,K,L,U} strips either prefix the tree
                // produces, so "LUN3" and "RANK12" give 3 and 12.
                int lunNum = Convert.ToInt32(lunName.TrimStart("RANKLUN".ToCharArray()));
                // The LED member of IdentLunMethod selects the identify mode; StopIdentifyLun
                // passes 0 instead.
                du.IdentLun(ctrlID, lunNum, ((int)IdentLunMethod.LED));
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to identify the " + lunName + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Mirror of IdentifyLun that passes method 0 to switch identification off.
        /// </summary>
        public void StopIdentifyLun(string vendorName, string controllerName, string lunName)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
                int lunNum = Convert.ToInt32(lunName.TrimStart("RANKLUN".ToCharArray()));
                // Method value 0 turns identification off.
                du.IdentLun(ctrlID, lunNum, 0);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to stop identifying the lun: " + lunName + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Turns on identification for each named disk in order; the first failure stops the loop,
        /// and disks earlier in the list stay identified.
        /// </summary>
        public void IdentifyDisks(string vendorName, string controllerName, ArrayList diskNames)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

                // Each element is cast to string by foreach, so a non-string entry throws
                // InvalidCastException, which is wrapped below.
                foreach (string diskName in diskNames)
                {
                    int diskNum = 0;
                    // For K2-RC3 and K2-RC5 the text after "Disk" is hexadecimal: "Disk1A" becomes
                    // 26 and "Disk10" becomes 16.
                    if (vendorName == "K2-RC3" || vendorName == "K2-RC5")
                    {
                        int pos = diskName.IndexOf("Disk");
                        if (pos != -1)
                        {
                            string diskNumberText = diskName.Remove(pos, "Disk".Length);
                            // Remove drops the first "Disk" occurrence wherever it is; a name
                            // without "Disk" leaves diskNum at 0.
                            diskNum = Convert.ToInt32(diskNumberText, 16);
                        }
                    }
                    else
                    {
                        int pos = diskName.IndexOf("Disk");
                        if (pos != -1)
                        {
                            string diskNumberText = diskName.Remove(pos, "Disk".Length);
                            // Other vendors use decimal, so "Disk10" becomes 10.
                            diskNum = Convert.ToInt32(diskNumberText);
                        }
                    }

                    // The third argument 1 turns identification on; StopIdentifyDisks passes 0.
                    du.IdentDisk(ctrlID, diskNum, 1);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to identify the disk(s). " + ex.Message);
            }
        }

        /// <summary>
        /// Same name parsing as IdentifyDisks, but switches identification off for each disk.
        /// </summary>
        public void StopIdentifyDisks(string vendorName, string controllerName, ArrayList diskNames)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
                foreach (string diskName in diskNames)
                {
                    int diskNum = 0;
                    if (vendorName == "K2-RC3" || vendorName == "K2-RC5")
                    {
                        int pos = diskName.IndexOf("Disk");
                        if (pos != -1)
                        {
                            string diskNumberText = diskName.Remove(pos, "Disk".Length);
                            diskNum = Convert.ToInt32(diskNumberText, 16);
                        }
                    }
                    else
                    {
                        int pos = diskName.IndexOf("Disk");
                        if (pos != -1)
                        {
                            string diskNumberText = diskName.Remove(pos, "Disk".Length);
                            diskNum = Convert.ToInt32(diskNumberText);
                        }
                    }

                    // The third argument 0 turns identification off.
                    du.IdentDisk(ctrlID, diskNum, 0);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to stop identifying the disk." + ex.Message);
            }
        }

        /// <summary>
        /// Derives the number of media rank entries and a common LUNs-per-rank value from all
        /// vendors' type-0 LUNs, throwing if the counts disagree in an unsupported way.
        /// </summary>
        public void GetMediaRanksInfo(bool isRedundantSan, out int numOfRanks, out int lunsPerRank)
        {
            // Defaults returned when no qualifying LUN exists: zero ranks and one LUN per rank.
            numOfRanks = 0;
            lunsPerRank = 1;
            int numLunsPerRank2;
            numLunsPerRank2 = Int32.MaxValue;
            int numLunsPerRankMax = -1;
            ArrayList differentNumLunsPerRank = new ArrayList();
            // Walks all vendor slots, so empty trailing slots must be skipped by the null check.
            foreach (IDiskUtil du in m_diskUtils)
            {
                if (null != du)
                {
                    // A direct cast, unlike the ILuns casts elsewhere; it throws if the vendor
                    // object is not a Luns.
                    Luns luns = (Luns)du;
                    if (null == luns || luns.Count <= 0)
                        continue;
                    IEnumerator ie = luns.GetEnumerator();
                    while (ie.MoveNext())
                    {
                        Lun lun = (Lun)ie.Current;
                        int type;
                        lun.GetType(out type);
                        int nCtrlID;
                        lun.GetSPNum(out nCtrlID);
                        int nLunNum;
                        lun.GetLunNum(out nLunNum);
                        int numLunsPerRanks1;
                        object rankLuns;
                        // Every LUN of every vendor is queried, so each LUN adds its own entry,
                        // and a rank of three LUNs contributes three entries of 3 if each reports
                        // it.
                        du.GetNumLunsPerRank(nCtrlID, nLunNum, out numLunsPerRanks1, out rankLuns);
                        // Only LUNs of type 0 with a positive count enter the list.
                        if (type == 0 && numLunsPerRanks1 > 0)
                        {
                            differentNumLunsPerRank.Add(numLunsPerRanks1);
                        }
                    }
                }
            }
            // Loop body runs once; break jumps to the end and leaves the default or partly
            // computed outputs.
            do // This do-while(false); provides a break from processing logic
            {
                int sumNumLunsPerRank = 0;
                int numRanks = 0;
                int numRedundancyLuns = 0;
                int numLunsPerRankPrevious = -1;
                // Collects the sum, the entry count, the number of 1-valued entries (redundant SAN
                // only), and the minimum and maximum values.
                foreach (int numLunsPerRank1 in differentNumLunsPerRank)
                {
                    sumNumLunsPerRank += numLunsPerRank1;
                    numRanks++;
                    // On a redundant SAN an entry of 1 is counted as a redundancy LUN instead of a
                    // normal rank.
                    if (isRedundantSan && 1 == numLunsPerRank1) // It is possible to have a 1 lun redundancy rank. If so, do not count it.
                    {
                        numRedundancyLuns++;
                    }
                    else if(numLunsPerRankPrevious < 0)
                    {
                        numLunsPerRankPrevious = numLunsPerRank1;
                    }

                    // Max and min are taken over every entry, including 1-valued ones.
                    if (numLunsPerRank1 > numLunsPerRankMax)
                        numLunsPerRankMax = numLunsPerRank1;
                    if (numLunsPerRank1 < numLunsPerRank2)
                        numLunsPerRank2 = numLunsPerRank1;
                }
                // No qualifying entries: the outputs stay 0 and 1.
                if (numRanks <= 0)
                    break;
                // The sum equals the count only when every entry is 1, for example [1,1,1], which
                // yields 3 ranks of 1 LUN without any further checks.
                if (sumNumLunsPerRank != numRanks)
                {
                    // On a redundant SAN, up to two 1-valued entries are removed from both sum and
                    // count; three or more throw.
                    if (isRedundantSan)
                    {
                        // Example [3,3,3,1,1,1]: numRedundancyLuns is 3, so this throws.
                        if (numRedundancyLuns > 2)
                        {
                            throw new Exception("Not all media ranks have the same number of luns. This configuration is not supported.");
                        }
                        // Example [3,3,3,1]: the sum drops from 10 to 9 and the count from 4 to 3.
                        sumNumLunsPerRank -= numRedundancyLuns;
                        numRanks -= numRedundancyLuns;
                    }
                    else if (numLunsPerRank2 != numLunsPerRankMax)
                    {
                        throw new Exception("Not all ranks have the same number of luns. This configuration is not supported.");
                    }

                    // Every entry other than 1 must equal the first one; for non-redundant SANs
                    // the min/max test above has already rejected any mix, including 1 mixed with
                    // larger values.
                    int numLunsPerRankPrevious1 = -1;
                    foreach (int numLunsPerRank1 in differentNumLunsPerRank)
                    {
                        // If this is not a redundancy rank
                        if (numLunsPerRank1 != 1)
                        {
                            // Compare it to the previous rank's number of luns
                            if (numLunsPerRankPrevious1 < 0)
                            {
                                numLunsPerRankPrevious1 = numLunsPerRank1;
                            }
                            else if (numLunsPerRankPrevious1 != numLunsPerRank1)
                            {
                                // Example [3,3,2] on a redundant SAN reaches here and throws,
                                // since redundant SANs skip the min/max test.
                                throw new Exception("Not all the media ranks have the same number of luns. This configuration is not supported.");
                            }
                        }
                    }
                    // it returns a non zero value only if numRanks > 0
                    lunsPerRank = sumNumLunsPerRank / numRanks;
                }
                // Worked case [3,3,3,1] on a redundant SAN: lunsPerRank = 9 / 3 = 3, and
                // numOfRanks is 3.
                numOfRanks = numRanks;
            } while (false);
        }

        #endregion

        #region XML Functions

        /// <summary>
        /// Builds one Vendor element for the vendor in slot nIndex, attaches a Controller subtree
        /// for each valid entry of its controller map, then saves the document to disk.
        /// </summary>
        void CreateSingleVendorXml(int nIndex, XmlNode dataNode)
        {
            IDiskUtil du = m_diskUtils[nIndex];
            // Guards direct calls with an empty slot; PopulateStorageTree only passes filled
            // slots.
            if (null == du)
                throw new NullReferenceException("No DiskUtil pointer.");

            // This is the Name that shows in the SUM 
            string strVendorName;
            // This vendor name is the same string GetCurrentDU later compares against the caller's
            // vendorName.
            du.getVendorName(out strVendorName);

            int vendorId;
            du.getVendorID(out vendorId);

            // Adding the Vendor nodes to the Data node
            XmlNode vendorNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Vendor", RAID_XML_NAMESPACE_URI);
            // The vendor node is attached before its attributes and children are added, so a later
            // exception leaves a partial vendor in the shared document.
            dataNode.AppendChild(vendorNode);
            XmlAttribute newAttribute = m_doc.CreateAttribute("VendorName");
            newAttribute.Value = strVendorName;
            vendorNode.Attributes.Append(newAttribute);
            newAttribute = m_doc.CreateAttribute("VendorID");
            newAttribute.Value = Convert.ToString(vendorId);
            vendorNode.Attributes.Append(newAttribute);

            // The controller count bounds how many map entries are read below.
            short numOfSPs = 0;
            du.getNumOfSPs(out numOfSPs);
            int startSPId;
            du.GetStartSpID(out startSPId);

            // Sized at 1000 and pre-filled with -1 so entries the vendor does not write are
            // recognizable as unused.
            int[] SPs = new int[1000];
            for (int n = 0; n < 1000; n++)
                SPs[n] = -1;
            // getSPMap fills the array with controller IDs in the positions it chooses.
            du.getSPMap(SPs);

            // Reads the first numOfSPs positions; for example, with a count of 2 and a map of [0,
            // -1] only controller 0 is added.
            for (int n = 0; n < numOfSPs; n++)
            {
                int ctrlID = SPs[n];
                // Negative entries are left-over -1 fill values and are skipped.
                if (ctrlID >= 0)
                {
                    CreateSingleControllerXml(ctrlID, vendorNode, du);
                }
            }

            // The whole document so far is written to this fixed path after each vendor,
            // overwriting the previous file.
            this.PrintToFile("C:\\outputxml.xml");
        }

        /// <summary>
        /// Used both for the root's xmlns declaration and for every CreateNode call, keeping all
        /// elements in one namespace that the "ns" prefix resolves.
        /// </summary>
        const string RAID_XML_NAMESPACE_URI = "x-schema:#Schema1";

        /// <summary>
        /// Builds a Controller element with primary and peer details, then Bound and Unbound
        /// children holding this controller's LUNs and disks.
        /// </summary>
        void CreateSingleControllerXml(int nControllerID, XmlNode vendorNode, IDiskUtil du)
        {
            // This "Controller" + ID name is what the public methods later turn back into an ID
            // with TrimStart.
            string ctrlName = "Controller" + nControllerID;

            int primaryId, peerId, peerStatus, primarySlotNum, peerSlotNum;
            string primarySerialNum, microcodeVersion, peerMicrocodeVersion, primaryIp, peerIp, primarySlotNumStrValue, peerSlotNumStrValue;
            // Construct Controller node
            XmlNode ctrlNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Controller", RAID_XML_NAMESPACE_URI);
            vendorNode.AppendChild(ctrlNode);

            // Each later attribute is set in its own try/catch and falls back to an empty string,
            // so every Controller element carries the full attribute set even when the vendor call
            // fails.
            CreateXMLAttribute("ControllerName", ctrlName, ctrlNode);
            // add ID
            try
            {
                // PrimaryID comes from the vendor; PrimarySettings, PeerSettings,
                // PeerMicrocodeVersion and PeerSerialNum are always written empty.
                du.GetControllerPrimaryID(nControllerID, out primaryId);
                CreateXMLAttribute("PrimaryID", Convert.ToString(primaryId), ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryID", "", ctrlNode);
            }

            // Add Settings
            CreateXMLAttribute("PrimarySettings", "", ctrlNode);
            // Add SN
            try
            {
                du.GetMicrocodeVersion(nControllerID, out microcodeVersion);
                CreateXMLAttribute("PrimaryMicrocodeVersion", microcodeVersion, ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryMicrocodeVersion", "", ctrlNode);
            }
            try
            {
                du.GetSerialNumber(nControllerID, out primarySerialNum);
                CreateXMLAttribute("PrimarySerialNum", primarySerialNum, ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PrimarySerialNum", "", ctrlNode);
            }
            try
            {
                du.GetControllerSlot(nControllerID, out primarySlotNum, out primarySlotNumStrValue, (int)PrimaryOrSecondary.Primary);
                CreateXMLAttribute("PrimarySlotNum", primarySlotNumStrValue, ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PrimarySlotNum", "", ctrlNode);
            }

            // The primary and peer variants of the slot and IP lookups differ only in the
            // PrimaryOrSecondary value passed.
            try
            {
                du.GetControllerIPAddress(nControllerID, out primaryIp, (int)PrimaryOrSecondary.Primary);
                CreateXMLAttribute("PrimaryIP", Convert.ToString(primaryIp), ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryIP", "", ctrlNode);
            }

            // peer
            try
            {
                // PeerID falls back to an empty string when the vendor call throws.
                du.GetControllerPeerID(nControllerID, out peerId);
                CreateXMLAttribute("PeerID", System.Convert.ToString(peerId), ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PeerID", "", ctrlNode);
            }

            // Add Settings
            CreateXMLAttribute("PeerSettings", "", ctrlNode);
            try
            {
                // The numeric peer status is mapped to text; any value outside the three known
                // states becomes "unknown raid type".
                du.GetPeerControllerStatus(nControllerID, out peerStatus);
                string strPeerStatus;
                switch (peerStatus)
                {
                    case (int)ControllerStates.CTRLSTATUS_ONLINE:
                        strPeerStatus = "Online";
                        break;
                    case (int)ControllerStates.CTRLSTATUS_MISSING:
                        strPeerStatus = "Missing";
                        break;
                    case (int)ControllerStates.CTRLSTATUS_FAILED:
                        strPeerStatus = "Failed";
                        break;
                    default:
                        strPeerStatus = "unknown raid type";
                        break;
                }

                CreateXMLAttribute("PeerStatus", strPeerStatus, ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PeerStatus", "", ctrlNode);
            }

            CreateXMLAttribute("PeerMicrocodeVersion", "", ctrlNode);
            CreateXMLAttribute("PeerSerialNum", "", ctrlNode);
            try
            {
                du.GetControllerSlot(nControllerID, out peerSlotNum, out peerSlotNumStrValue, (int)PrimaryOrSecondary.Secondary);
                CreateXMLAttribute("PeerSlotNum", peerSlotNumStrValue, ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PeerSlotNum", "", ctrlNode);
            }

            try
            {
                du.GetControllerIPAddress(nControllerID, out peerIp, (int)PrimaryOrSecondary.Secondary);
                CreateXMLAttribute("PeerIP", Convert.ToString(peerIp), ctrlNode);
            }
            catch
            {
                CreateXMLAttribute("PeerIP", "", ctrlNode);
            }
            // Bound and Unbound are always created, even when the controller has no LUNs, so a
            // consumer can rely on both being present.
            XmlNode boundNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Bound", RAID_XML_NAMESPACE_URI);
            ctrlNode.AppendChild(boundNode);
            CreateXMLAttribute("BoundName", "Bound", boundNode);

            XmlNode unboundNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Unbound", RAID_XML_NAMESPACE_URI);
            ctrlNode.AppendChild(unboundNode);
            CreateXMLAttribute("UnboundName", "Unbound", unboundNode);

            // Another direct cast of the vendor object to its LUN collection.
            Luns luns = (Luns)du;
            if (luns.Count > 0)
            {
                IEnumerator ie = luns.GetEnumerator();
                while (ie.MoveNext())
                {
                    Lun lun = (Lun)ie.Current;
                    int spNum = -1;
                    lun.GetSPNum(out spNum);
                    // Only LUNs whose controller number equals this controller are passed on;
                    // CreateSingleLunXml checks the LUN's own controller number again.
                    if (spNum == nControllerID)
                    {
                        CreateSingleLunXml(nControllerID, boundNode, unboundNode, du, lun);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one LUN to the controller subtree. A bound LUN becomes a Lun element with its disks
        /// under Bound, and an unbound LUN adds only its disks under Unbound.
        /// </summary>
        void CreateSingleLunXml(int nControllerID, XmlNode boundNode, XmlNode unboundNode, IDiskUtil du, Lun lun)
        {
            // get vendor
            string vendorName;
            du.getVendorName(out vendorName);

            // Get bind info
            int nLunLunNum; int nLunControllerNum, nLunDiskType, nLunNumOfDisks; string nLunRankName; object LunDiskIDs;
            // LunDiskIDs holds the disk numbers as a boxed int array, and nLunNumOfDisks says how
            // many of them are read later.
            lun.GetLunInfo(out nLunLunNum, out nLunControllerNum, out nLunNumOfDisks, out LunDiskIDs);

            // contoller number must match the controller we are querying for
            if (nLunControllerNum != nControllerID)
                return;

            int isBound;
            lun.IsBound(out isBound);

            //  Set the lun name according to the lun property. If it's K2-RC5, set it to "RANKx", other vendor to "LUNx"
            lun.GetName(out nLunRankName);
            // Every LUN except one named "Hotspare Drives" is renamed from its number: LUN 3
            // becomes "RANK3" for K2-RC5 and "LUN3" for other vendors.
            if (!nLunRankName.Equals("Hotspare Drives"))
            {
                if (vendorName.Equals("K2-RC5"))
                {
                    nLunRankName = "RANK" + nLunLunNum;
                }
                else
                {
                    nLunRankName = "LUN" + nLunLunNum;
                }
            }

            // The type value decides which DiskState each disk of a bound LUN receives.
            lun.GetType(out nLunDiskType);

            int nLunStateVendorSpecific = 0;
            int nLunRaidType;
            string strLunRaidType;
            string strLunState;
            // A negative bind status means "no percentage"; both percentage attributes below stay
            // empty unless the vendor supplies a value of 0 or more.
            double dBindStatus = -1.0;
            try
            {
                // One call supplies the RAID level, the vendor state and the progress value used
                // for both the bind and rebuild percentages.
                du.GetLunAttributes(nControllerID, nLunLunNum, out nLunRaidType, out nLunStateVendorSpecific, out dBindStatus);
                switch (nLunStateVendorSpecific)
                {
                    case ((int)LUNSTATUS_Identify.STAT_ONLINE):
                        strLunState = "Online";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_OFFLINE):
                        strLunState = "Offline";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_CRITICAL):
                        strLunState = "Critical";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_MISSING):
                        strLunState = "Missing";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_DEGRADED):
                        strLunState = "Degraded";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_BINDING):
                        strLunState = "Binding";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_REBUILDING):
                        strLunState = "Rebuilding";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_INIT_ING):
                        strLunState = "Initializing";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_CC_ING):
                        strLunState = "Consistancy Checking";
                        break;
                    case ((int)LUNSTATUS_Identify.STAT_RE_INIT):
                        strLunState = "Reinitializing";
                        break;
                    default:
                        strLunState = "Unknown";
                        break;
                }
                // Unknown RAID codes are shown as "Unknown"; RAID 0, 1, 3, 5, 6 and Hotspare are
                // the recognized ones.
                switch (nLunRaidType)
                {
                    case ((int)RaidType.RAID_TYPE_STRIPED):
                        strLunRaidType = "RAID 0";
                        break;
                    case ((int)RaidType.RAID_TYPE_MIRROR):
                        strLunRaidType = "RAID 1";
                        break;
                    case ((int)RaidType.RAID_TYPE_RAID3):
                        strLunRaidType = "RAID 3";
                        break;
                    case ((int)RaidType.RAID_TYPE_RAID5):
                        strLunRaidType = "RAID 5";
                        break;
                    case ((int)RaidType.RAID_TYPE_RAID6):
                        strLunRaidType = "RAID 6";
                        break;
                    case ((int)RaidType.RAID_TYPE_HOTSPARE):
                        strLunRaidType = "Hotspare";
                        break;
                    default:
                        strLunRaidType = "Unknown";
                        break;
                }
            }
            catch
            {
                // When the attribute query fails, the LUN is still shown, with an unknown RAID
                // level and an Online state.
                strLunRaidType = "Unknown";
                strLunState = "Online";
            }

            // Stays 0 for vendors other than K2-RC5, and also when the K2-RC5 query throws, since
            // the exception is swallowed.
            int nLunNumLunsPerRank = 0;
            try
            {
                if (vendorName.Equals("K2-RC5"))
                {
                    object rankLuns;
                    du.GetNumLunsPerRank(nControllerID, nLunLunNum, out nLunNumLunsPerRank, out rankLuns);
                }
            }
            catch (System.Exception)
            {
            }

            // Cast of the boxed disk list; it throws InvalidCastException if the vendor returned
            // anything other than an int[].
            int[] diskArr = (int[])LunDiskIDs;

            // IsBound greater than 0 selects the Bound branch; 0 or less places the disks under
            // Unbound.
            if (isBound > 0)
            {
                XmlNode lunNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Lun", RAID_XML_NAMESPACE_URI);
                boundNode.AppendChild(lunNode);

                // Handle the hotspare
                if (nLunRankName.Equals("Hotspare Drives"))
                {
                    // Hot spare LUNs are relabelled and always shown Online, whatever
                    // GetLunAttributes reported.
                    nLunRankName = "Hotspare";
                    // Numbers above 5000 get the offset appended: LUN 5002 becomes "Hotspare2",
                    // while LUN 5000 or below stays just "Hotspare".
                    if (nLunLunNum > 5000)
                        nLunRankName += (nLunLunNum - 5000);
                    strLunState = "Online";
                }

                CreateXMLAttribute("LunName", nLunRankName, lunNode);
                CreateXMLAttribute("BindingType", strLunRaidType, lunNode);
                CreateXMLAttribute("LunState", strLunState, lunNode);

                string strBindPercent = "";
                // The bind percentage is filled only while the LUN is in the Binding state.
                if (nLunStateVendorSpecific == ((int)LUNSTATUS_Identify.STAT_BINDING) && dBindStatus >= 0)
                {
                    // Format "{0:0.0}%" gives one decimal place, so 42.37 becomes "42.4%".
                    strBindPercent = string.Format("{0:0.0}%", dBindStatus);
                }

                CreateXMLAttribute("BindPercentage", strBindPercent, lunNode);

                string strRebuildPercent = "";
                // Same progress value as the bind percentage, but shown only while the LUN is
                // Rebuilding.
                if (nLunStateVendorSpecific == ((int)LUNSTATUS_Identify.STAT_REBUILDING) && dBindStatus >= 0)
                {
                    strRebuildPercent = string.Format("{0:0.0}%", dBindStatus);
                }

                CreateXMLAttribute("RebuildPercentage", strRebuildPercent, lunNode);
                // LunsPerRank is written only for K2-RC5, so other vendors' Lun elements lack this
                // attribute.
                if (vendorName.Equals("K2-RC5"))
                {
                    CreateXMLAttribute("LunsPerRank", nLunNumLunsPerRank.ToString(), lunNode);
                }
                // Reads the first nLunNumOfDisks entries of diskArr; an array shorter than that
                // count throws IndexOutOfRangeException.
                for (int dIndex = 0; dIndex < nLunNumOfDisks; dIndex++)
                {
                    CreateSingleDiskXmlForLun(nControllerID, nLunDiskType, diskArr[dIndex], lunNode, du);
                }
            }
            else
            {
                // For an unbound LUN there is no Lun element, and its disks are listed directly
                // under the controller's Unbound node.
                for (int dIndex = 0; dIndex < nLunNumOfDisks; dIndex++)
                {
                    CreateSingleDiskXmlForUnbound(nControllerID, diskArr[dIndex], unboundNode, du);
                }
            }
        }

        /// <summary>
        /// Adds a Disk element under Unbound with its state, name, vendor, product, firmware,
        /// capacity and serial number.
        /// </summary>
        void CreateSingleDiskXmlForUnbound(int nControllerID, int nDiskNum, XmlNode unboundNode, IDiskUtil du)
        {
            string diskName;
            string DiskVendor = "";
            string DiskProduct = "";
            string DiskFirmware = "";
            string DiskSN = "";
            int DiskState;
            int DiskCapacity = 0;

            // get disk name
            diskName = "Disk" + nDiskNum;
            // These calls share one try block and run in order, so the first failure leaves that
            // value and every later one at "" or 0, while the ones already read are kept.
            try
            {
                du.GetDiskVendorID(nControllerID, nDiskNum, out DiskVendor);
                du.GetDiskProductID(nControllerID, nDiskNum, out DiskProduct);
                du.GetDiskCapacity(nControllerID, nDiskNum, out DiskCapacity);
                du.GetDiskProductRev(nControllerID, nDiskNum, out DiskFirmware);
                du.GetDiskSerialNum(nControllerID, nDiskNum, out DiskSN);

            }
            catch
            {
            }

            // The disk node is created even if every query above failed, so each unbound disk
            // always appears.
            XmlNode diskNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Disk", RAID_XML_NAMESPACE_URI);
            unboundNode.AppendChild(diskNode);

            // An unreadable or unrecognized state is shown as "Unknown" for unbound disks.
            try
            {
                du.GetDiskState(nControllerID, nDiskNum, out DiskState);
                string strDiskState;
                switch (DiskState)
                {
                    case (int)DriveState.DRIVESTAT_ONLINE:
                        strDiskState = "Online";
                        break;
                    case (int)DriveState.DRIVESTAT_OFFLINE:
                        strDiskState = "Offline";
                        break;
                    case (int)DriveState.DRIVESTAT_MISSING:
                        strDiskState = "Missing";
                        break;
                    case (int)DriveState.DRIVESTAT_SWFAIL:
                        strDiskState = "Fault";
                        break;
                    case (int)DriveState.DRIVESTAT_HOTSPARE:
                        strDiskState = "Hotspare";
                        break;
                    case (int)DriveState.DRIVESTAT_BEFAIL:
                        strDiskState = "Rebuilding";
                        break;
                    case (int)DriveState.DRIVESTAT_INIT_ING:
                        strDiskState = "Initializing";
                        break;
                    default:
                        strDiskState = "Unknown";
                        break;
                }
                CreateXMLAttribute("DiskState", strDiskState, diskNode);
            }
            catch
            {
                CreateXMLAttribute("DiskState", "Unknown", diskNode);
            }
            // The name is "Disk" plus the decimal disk number.
            CreateXMLAttribute("DiskName", diskName, diskNode);
            CreateXMLAttribute("DiskVendor", DiskVendor, diskNode);
            CreateXMLAttribute("DiskProductID", DiskProduct, diskNode);
            CreateXMLAttribute("DiskFirmware", DiskFirmware, diskNode);
            CreateXMLAttribute("DiskCapacity", System.Convert.ToString(DiskCapacity), diskNode);
            CreateXMLAttribute("SerialNumber", DiskSN, diskNode);
        }

        /// <summary>
        /// Adds a Disk element under a bound Lun; unlike the unbound variant, the DiskState
        /// attribute depends on the LUN type.
        /// </summary>
        void CreateSingleDiskXmlForLun(int nControllerID, int nLunType, int nDiskNum, XmlNode lunNode, IDiskUtil du)
        {
            // Disk numbers -1 and 0xFFFF (65535) are shown as "Missing" instead of "Disk" plus the
            // number.
            string diskName;

            // get disk name
            if (nDiskNum == -1 || nDiskNum == 0xFFFF)
            {
                diskName = "Missing";
            }
            else
            {
                diskName = "Disk" + nDiskNum;
            }

            string DiskVendor = "";
            string DiskProduct = "";
            string DiskFirmware = "";
            string DiskSN = "";
            int DiskState;
            int DiskCapacity = 0;
            // Detail queries still run for a "Missing" disk number; if they fail they are
            // swallowed and the values stay "" or 0.
            try
            {
                du.GetDiskVendorID(nControllerID, nDiskNum, out DiskVendor);
                du.GetDiskProductID(nControllerID, nDiskNum, out DiskProduct);
                du.GetDiskCapacity(nControllerID, nDiskNum, out DiskCapacity);
                du.GetDiskProductRev(nControllerID, nDiskNum, out DiskFirmware);
                du.GetDiskSerialNum(nControllerID, nDiskNum, out DiskSN);
            }
            catch
            {
            }

            XmlNode diskNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Disk", RAID_XML_NAMESPACE_URI);
            lunNode.AppendChild(diskNode);

            // Only DISK_TYPE LUNs query the real drive state.
            if (nLunType == ((int)SpareTypes.DISK_TYPE))
            {
                try
                {
                    du.GetDiskState(nControllerID, nDiskNum, out DiskState);
                    string strDiskState;
                    switch (DiskState)
                    {
                        case (int)DriveState.DRIVESTAT_ONLINE:
                            strDiskState = "Online";
                            break;
                        case (int)DriveState.DRIVESTAT_OFFLINE:
                            strDiskState = "Offline";
                            break;
                        case (int)DriveState.DRIVESTAT_MISSING:
                            strDiskState = "Missing";
                            break;
                        case (int)DriveState.DRIVESTAT_SWFAIL:
                            strDiskState = "Fault";
                            break;
                        case (int)DriveState.DRIVESTAT_HOTSPARE:
                            strDiskState = "Hotspare";
                            break;
                        case (int)DriveState.DRIVESTAT_BEFAIL:
                            strDiskState = "Rebuilding";
                            break;
                        case (int)DriveState.DRIVESTAT_INIT_ING:
                            strDiskState = "Initializing";
                            break;
                        default:
                            strDiskState = "Unknown";
                            break;
                    }

                    CreateXMLAttribute("DiskState", strDiskState, diskNode);
                }
                catch
                {
                    // For a member disk whose state cannot be read, the state falls back to Online
                    // rather than the "Unknown" used for unbound disks.
                    CreateXMLAttribute("DiskState", "Online", diskNode);
                }
            }
            else if (nLunType == ((int)SpareTypes.HOT_SPARE))
            {
                // Hot spare LUN disks are shown as Hotspare without a query; any other LUN type
                // gets no DiskState attribute at all.
                CreateXMLAttribute("DiskState", "Hotspare", diskNode);
            }
            // The remaining attributes follow DiskState in the same order as in the unbound
            // variant.
            CreateXMLAttribute("DiskName", diskName, diskNode);
            CreateXMLAttribute("DiskVendor", DiskVendor, diskNode);
            CreateXMLAttribute("DiskProductID", DiskProduct, diskNode);
            CreateXMLAttribute("DiskFirmware", DiskFirmware, diskNode);
            CreateXMLAttribute("DiskCapacity", System.Convert.ToString(DiskCapacity), diskNode);
            CreateXMLAttribute("SerialNumber", DiskSN, diskNode);
        }

        /// <summary>
        /// Creates an attribute with no namespace on m_doc and appends it to node; a second call
        /// with the same name on the same node replaces the earlier attribute's value.
        /// </summary>
        void CreateXMLAttribute(string name, string attrValue, XmlNode node)
        {
            XmlAttribute newAttribute = m_doc.CreateAttribute(name);
            newAttribute.Value = attrValue;
            node.Attributes.Append(newAttribute);
        }

        #endregion

        /// <summary>
        /// Finds the vendor object whose getVendorName result equals strVendorName exactly and
        /// case-sensitively; the first match wins.
        /// </summary>
        IDiskUtil GetCurrentDU(string strVendorName)
        {
            // Scans the whole array rather than only m_nVendorCount entries, relying on the null
            // check for empty slots.
            for (int n = 0; n < Utils.MAX_NUMBER_VENDORS; n++)
            {
                IDiskUtil du = m_diskUtils[n];
                if (du != null)
                {
                    string vendorName;
                    du.getVendorName(out vendorName);
                    // Each lookup asks every vendor object for its name again; nothing is cached.
                    if (strVendorName == vendorName)
                        return du;
                }
            }
            // An unknown or misspelled vendor ends every vendor-routed public method with this
            // ArgumentException.
            throw new ArgumentException("The vendor: " + strVendorName + " is not supported.");
        }

        /// <summary>
        /// Serializes m_doc to the given path, overwriting any existing file.
        /// </summary>
        void PrintToFile(string file)
        {
            m_doc.Save(file);
        }

        /// <summary>
        /// Converts disk names to numbers, binds the first suitable unbound LUN on the controller
        /// to those disks, and returns a token for GetStatus; throws if no LUN qualifies.
        /// </summary>
        public void BindLun(string vendorName, string controllerName, int bindType, ArrayList disksList, int fullBind, int lunsPerRank, int sysType, ref long token)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            // The list keeps the caller's disk order, which VendorStartBindChecking compares
            // against the LUN's own disk list.
            ArrayList diskIDsList = new ArrayList(disksList.Count);

            // Disk name parsing matches IdentifyDisks: hexadecimal after "Disk" for K2-RC3 and
            // K2-RC5, decimal for others, and 0 when "Disk" is absent.
            foreach (string diskName in disksList)
            {
                int diskNum = 0;
                if (vendorName == "K2-RC3" || vendorName == "K2-RC5")
                {
                    int pos = diskName.IndexOf("Disk");
                    if (pos != -1)
                    {
                        string diskNumberText = diskName.Remove(pos, "Disk".Length);
                        diskNum = Convert.ToInt32(diskNumberText, 16);
                    }
                }
                else
                {
                    int pos = diskName.IndexOf("Disk");
                    if (pos != -1)
                    {
                        string diskNumberText = diskName.Remove(pos, "Disk".Length);
                        diskNum = Convert.ToInt32(diskNumberText);
                    }
                }

                diskIDsList.Add(diskNum);
            }

            // A cast to ILuns, which throws InvalidCastException if the vendor object does not
            // implement it.
            ILuns luns = (ILuns)du;

            if (luns.Count <= 0)
            {
                throw new Exception("No available LUNs were found.");
            }

            IEnumerator ie = luns.GetEnumerator();
            while (ie.MoveNext())
            {
                ILun lun = (ILun)ie.Current;

                int SPNum;
                lun.GetSPNum(out SPNum);
                int isBinding;
                lun.IsBinding(out isBinding);
                int bound;
                lun.IsBound(out bound);
                int number;
                lun.GetLunNum(out number);

                // A candidate must belong to this controller, be neither bound nor binding, and
                // pass the vendor-specific disk check.
                if (SPNum == ctrlID && bound <= 0 && isBinding <= 0 && VendorStartBindChecking(vendorName, lun, diskIDsList))
                {
                    // Builds a typed int[] from the boxed list, because the Bind call takes an
                    // Array of int.
                    Array tmpArr = Array.CreateInstance(typeof(int), diskIDsList.Count);
                    diskIDsList.CopyTo(tmpArr);
                    lun.Bind(bindType, tmpArr, fullBind, sysType);
                    // The LUN is flagged bound right away, so a later scan treats it as bound
                    // while binding is still in progress.
                    lun.SetBound(1);

                    // Unlike Unbind, the token is raw ticks with no retry; Hashtable.Add throws
                    // ArgumentException if that key is already present.
                    token = DateTime.Now.Ticks;
                    m_bindingLuns.Add(token, lun);
                    return;
                }
            }

            // The ref parameter is set to -1 before throwing, so a caller that catches the
            // exception still sees -1.
            token = -1;
            throw new Exception("Can not bind the LUN based on the selected disks.");
        }

        /// <summary>
        /// Decides whether a LUN may be bound to the requested disks; only K2-RC2, K2-RC3 and
        /// K2-RC5 are checked, and other vendors always pass.
        /// </summary>
        bool VendorStartBindChecking(string strVendorName, ILun lun, ArrayList disksList)
        {
            // For these vendors the requested disks must be exactly the LUN's own disk list, in
            // the same order.
            if (strVendorName == "K2-RC3" || strVendorName == "K2-RC2" || strVendorName == "K2-RC5")
            {
                int numberlun, numberlun1, numberdim, numdrives;
                object dimarr;

                // The fourth output is the LUN's disk list as a boxed int array; the other outputs
                // are not used here.
                lun.GetLunInfo(out numberlun, out numberlun1, out numberdim, out dimarr);

                int[] arr2 = (int[])dimarr;

                lun.GetNumDrives(out numdrives);

                // A disk list whose length differs from the LUN's drive count is treated as an
                // error, not as a mismatch.
                if (arr2.Length != numdrives)
                {
                    throw new Exception("something wrong.");
                }

                int equalnum = 0;
                int arrnum = 0;
                IEnumerator ie = disksList.GetEnumerator();
                // Counts matching disks position by position and stops at the first difference.
                // With LUN disks [4,5,6], the request [4,5,6] gives 3, [4,5] gives 2, and [5,4]
                // gives 0.
                while (arrnum < arr2.Length && ie.MoveNext())
                {
                    int disknum = (int)ie.Current;
                    if (disknum != arr2[arrnum])
                    {
                        break;
                    }
                    else
                    {
                        ++equalnum;
                        ++arrnum;
                    }
                }

                int bindkstate;
                lun.GetBindingState(out bindkstate);
                // True only when the binding state is 0, at least one disk matched, and every
                // requested disk matched. [4,5] against [4,5,6] passes, while [4,5,6,7] fails
                // because only 3 of 4 match.
                if (bindkstate == 0 && equalnum > 0 && equalnum == disksList.Count)
                {
                    return true;
                }
                return false;
            }

            // Vendors outside the checked set accept any LUN that already met the caller's bound
            // and binding conditions.
            return true;
        }

        /// <summary>
        /// Reports whether the controller responds by calling the vendor's check; any exception
        /// from that check is reported as false.
        /// </summary>
        public bool CheckControllerUp(string vendorName, string controllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            try
            {
                // The 3 and the primary flag are passed through unchanged; only an exception
                // counts as failure.
                du.CheckControllerUp(ctrlID, 3, primary);
            }
            catch (Exception)
            {
                // Every exception type is swallowed here, but vendor lookup and name parsing
                // happen before the try and still throw.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that the microcode file exists and can be opened, then loads it inband onto the
        /// controller with the caller's download type.
        /// </summary>
        public void LoadControllerMicrocodeEx(string strVendorName, string strControllerName, string strFileName, int downloadType)
        {
            // check the file
            try
            {
                // GetFullPath resolves a relative name against the service process's current
                // directory.
                if (!System.IO.File.Exists(Path.GetFullPath(strFileName)))
                {
                    throw new Exception("Cannot access the specified microcode file " + strFileName + ".");
                }

                System.IO.FileStream fs = null;
                // The file is opened only to prove it is readable and is closed at once; its
                // content is not checked here.
                if ((fs = System.IO.File.OpenRead(strFileName)) == null)
                {
                    throw new Exception("Cannot open the specified microcode file " + strFileName + ".");
                }

                fs.Close();
            }
            catch (Exception exception)
            {
                throw exception;
            }

            // The vendor is looked up only after the file check, so a bad file is reported before
            // an unsupported vendor.
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.LoadRaidMicrocodeInband(ctrlID, strFileName, downloadType);
        }

        /// <summary>
        /// Same file check and load as LoadControllerMicrocodeEx, but always uses the NO_VERIFY
        /// download type.
        /// </summary>
        public void LoadControllerMicrocode(string strVendorName, string strControllerName, string strFileName)
        {
            // check the file
            try
            {
                if (!System.IO.File.Exists(Path.GetFullPath(strFileName)))
                {
                    throw new Exception("Cannot access the specified microcode file " + strFileName + ".");
                }

                System.IO.FileStream fs = null;
                if ((fs = System.IO.File.OpenRead(strFileName)) == null)
                {
                    throw new Exception("Cannot open the specified microcode file " + strFileName + ".");
                }

                fs.Close();
            }
            catch (Exception exception)
            {
                throw exception;
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            // NO_VERIFY is fixed here; callers needing another mode use LoadControllerMicrocodeEx.
            du.LoadRaidMicrocodeInband(ctrlID, strFileName, (int)DownloadType.NO_VERIFY);
        }

        /// <summary>
        /// Checks the disk number and firmware file, then asks the vendor to download the firmware
        /// to that disk.
        /// </summary>
        public void LoadDiskFirmware(string strVendorName, string strControllerName, string strFile, int nDiskNum)
        {
            // Negative disk numbers are rejected before any vendor or file access.
            if (nDiskNum < 0)
            {
                throw new Exception("Invalid disk number " + nDiskNum);
            }

            // Here the vendor lookup and name parsing come before the file check, so an unknown
            // vendor is reported first.
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlID = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            try
            {
                if (!File.Exists(Path.GetFullPath(strFile)))
                {
                    throw new Exception("Cannot access the specified firmware file " + strFile + ".");
                }

                FileStream fs = null;
                if ((fs = File.OpenRead(strFile)) == null)
                {
                    throw new Exception("Cannot open the specified firmware file " + strFile + ".");
                }
                fs.Close();
            }
            catch (Exception exception)
            {
                throw exception;
            }

            // The same file path string that passed the existence check is handed to the vendor.
            du.DownloadDiskFirmware(ctrlID, nDiskNum, strFile);
        }

        /// <summary>
        /// Polls the LUN registered under token by BindLun or Unbind; an unknown or already
        /// finished token yields complete 0 and percent -1.
        /// </summary>
        public void GetStatus(long token, out int complete, out int percent)
        {
            // Linear scan of the table, comparing each unboxed key with the token.
            IDictionaryEnumerator ie = m_bindingLuns.GetEnumerator();
            while (ie.MoveNext())
            {
                long n = (long)ie.Key;
                if (n == token)
                {
                    ILun lun = (ILun)ie.Value;
                    // Both values come straight from the LUN's own status check.
                    lun.CheckStatus(out complete, out percent);

                    // Either flag ends tracking: complete greater than 0, or percent of 100 or
                    // more, removes the entry, so the next poll for this token returns 0 and -1.
                    if (complete > 0 || percent >= 100)
                    {
                        // done!
                        m_bindingLuns.Remove(n);
                    }
                    // Returning right after Remove means the enumerator is not advanced after the
                    // table changed.
                    return;
                }
            }

            // -1 percent marks an unknown token, as distinct from a tracked operation at 0%.
            complete = 0;
            percent = -1;
        }

        /// <summary>
        /// Returns the numeric slot of the primary or peer controller; the string form the vendor
        /// also returns is discarded.
        /// </summary>
        public void GetControllerSlot(string vendorName, string controllerName, out int slotNum, int primary)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int ctrlID = Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            string strValue;
            du.GetControllerSlot(ctrlID, out slotNum, out strValue, primary);
        }

        /// <summary>
        /// Forces a rebuild of the given disk through the vendor object.
        /// </summary>
        public void Rebuild(string strVendorName, string strControllerName, int nDiskNumber)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.ForceRebuild(ctrlId, nDiskNumber);
        }

        /// <summary>
        /// Passes the controller and primary flag to the vendor, which performs the reboot and
        /// waits.
        /// </summary>
        public void RebootControllerAndWait(string strVendorName, string strControllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.RebootControllerAndWait(ctrlId, primary);
        }

        /// <summary>
        /// Disables a controller so it can be pulled out, allowed only for K2-RC2, K2-RC3 and
        /// K2-RC5.
        /// </summary>
        public void DisableControllerForExtraction(string strVendorName, string strControllerName, int primary)
        {
            // This vendor check runs before the lookup, so an unsupported but loaded vendor gets
            // this message instead of reaching the vendor object.
            if (strVendorName != "K2-RC2" && strVendorName != "K2-RC3" && strVendorName != "K2-RC5")
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");

            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.DisableControllerForExtraction(ctrlId, primary);
        }

        /// <summary>
        /// Disables a controller without any vendor restriction.
        /// </summary>
        public void DisableController(string strVendorName, string strControllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.DisableController(ctrlId, primary);
        }

        /// <summary>
        /// Disables one drive on the controller through the vendor object.
        /// </summary>
        public void DisableDrive(string strVendorName, string strControllerName, int nDiskNumber)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.DisableDrive(ctrlId, nDiskNumber);
        }

        /// <summary>
        /// Reports progress counters and percentage for the given operation type on a controller,
        /// all taken directly from the vendor.
        /// </summary>
        public void GetProgress(string strVendorName, string strControllerName, int nOperationType, out int nTotalProc, out int nExeProc, out int nNormalEndProc, out int nAbnormalEndProc, out int nPercent)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int ctrlId = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.GetProgress(ctrlId, nOperationType, out nTotalProc, out nExeProc, out nNormalEndProc, out nAbnormalEndProc, out nPercent);
        }

        /// <summary>
        /// Takes a numeric controller number directly, unlike the other methods that parse a
        /// "Controller" name.
        /// </summary>
        public void GetDiskProductID(string vendorName, int nControllerNumber, int nDiskNumber, out string productID)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            // The vendor's product ID string is returned unchanged.
            du.GetDiskProductID(nControllerNumber, nDiskNumber, out productID);
        }
    }
}
