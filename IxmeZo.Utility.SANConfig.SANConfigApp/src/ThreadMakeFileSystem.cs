/*
 * Builds a file system for the SAN in one blocking call and reports the outcome through two
 * events. MakeFsProc asks the bridge server's FileSystemMgr for logical disk information, hands it
 * to the primary server's FileSystemMgr to write configuration files, then has the primary server
 * create the file system from the returned file name. Callers construct the object, subscribe to
 * onMakeFsError and onMakeFsComplete, then run MakeFsProc; handlers run on whichever thread called
 * it.
 */
using System;
using System.Collections.Generic;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using System.Collections;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class ThreadMakeFileSystem
    {
        public delegate void MakeFsErrorHandler(object makeFsThread, MsgEventArgs args);

        public delegate void MakeFsCompleteHandler(object makeFsThread, EventArgs args);

        bool m_winSecurity;
        string m_primaryServerName;
        string m_bridgeSvrName;
        int m_rtios;
        SANDescriptor m_sanDesc;

        /// <summary>
        /// Stores the arguments only; no remote call happens until MakeFsProc.
        /// </summary>
        public ThreadMakeFileSystem(SANDescriptor sanDesc, string primaryServerName, string bridgeSvrName, int rtios, bool winSecurity)
        {
            m_sanDesc = sanDesc;
            m_primaryServerName = primaryServerName;
            m_bridgeSvrName = bridgeSvrName;
            m_rtios = rtios;
            m_winSecurity = winSecurity;
        }

        private MakeFsErrorHandler _MakeFsErrorHandler;

        /// <summary>
        /// Lock-free add and remove: the current delegate list is read, combined with or stripped
        /// of value, and swapped in only if no other thread changed the field in between; otherwise
        /// the loop retries with the fresh value.
        /// </summary>
        public event MakeFsErrorHandler onMakeFsError
        {
            add
            {
                MakeFsErrorHandler handler;
                do
                {
                    handler = _MakeFsErrorHandler;
                    MakeFsErrorHandler newHandler = (MakeFsErrorHandler)
                        Delegate.Combine(handler, value);
                    if (System.Threading.Interlocked.CompareExchange<MakeFsErrorHandler>(
                        ref _MakeFsErrorHandler, newHandler, handler) ==
                        handler)
                        break;
                } while (true);

            }
            remove
            {
                MakeFsErrorHandler handler;

                do
                {
                    handler = _MakeFsErrorHandler;
                    MakeFsErrorHandler newHandler = (MakeFsErrorHandler)
                        Delegate.Remove(handler, value);
                    if (System.Threading.Interlocked.CompareExchange<MakeFsErrorHandler>(
                        ref _MakeFsErrorHandler, newHandler, handler) ==
                        handler)
                        break;
                } while (true);
            }
        }

        private MakeFsCompleteHandler _MakeFsCompleteHandler;

        /// <summary>
        /// Same compare-and-swap scheme as onMakeFsError.
        /// </summary>
        public event MakeFsCompleteHandler onMakeFsComplete
        {
            add
            {
                MakeFsCompleteHandler handler;
                do
                {
                    handler = _MakeFsCompleteHandler;
                    MakeFsCompleteHandler newHandler = (MakeFsCompleteHandler)
                        Delegate.Combine(handler, value);
                    if (System.Threading.Interlocked.CompareExchange<MakeFsCompleteHandler>(
                        ref _MakeFsCompleteHandler, newHandler, handler) ==
                        handler)
                        break;
                } while (true);

            }
            remove
            {
                MakeFsCompleteHandler handler;

                do
                {
                    handler = _MakeFsCompleteHandler;
                    MakeFsCompleteHandler newHandler = (MakeFsCompleteHandler)
                        Delegate.Remove(handler, value);
                    if (System.Threading.Interlocked.CompareExchange<MakeFsCompleteHandler>(
                        ref _MakeFsCompleteHandler, newHandler, handler) ==
                        handler)
                        break;
                } while (true);
            }
        }

        public void MakeFsProc()
        {
            try
            {
                int channelPort;

                // Both remote FileSystemMgr objects are reached on this one TCP port read from the
                // storage utility channel settings.
                ChannelSettings.GetStorageUtilityChannelSettings("IxmeZo K2 Config", out channelPort);

                //Retrieve the IOServer FileSystemMgr Remoting Interface.
                Type ifType = typeof(IFileSystemMgr);
                string url = string.Format("tcp://{0}:{1}/FileSystemMgr",
                    m_bridgeSvrName, channelPort);
                IFileSystemMgr iosrvFileSystemMgr =
                    Activator.GetObject(ifType, url) as IFileSystemMgr;
                // The disk list comes from the bridge server but is passed to the primary server
                // below, so both servers must be reachable.
                ArrayList physicalDiskInfo = iosrvFileSystemMgr.GetLogicalDisksInfo();

                //Retrieve the MediaSrv FileSystemMgr Remoting Interface.
                ifType = typeof(IFileSystemMgr2);
                url = string.Format("tcp://{0}:{1}/FileSystemMgr",
                    m_primaryServerName, channelPort);
                IFileSystemMgr2 msrvFileSystemMgr =
                    Activator.GetObject(ifType, url) as IFileSystemMgr2;
                string filename = "";
                // The two branches differ only in the fifth argument: false when the SAN type
                // string equals the DDN enum name, true for every other type.
                if (m_sanDesc.SANType == SANTypeEnum.DDN.ToString())
                {
                    filename = msrvFileSystemMgr.CreateConfigFilesEx(
                       false, m_winSecurity, m_rtios,
                       physicalDiskInfo, false, "", "");
                }
                else
                {
                    filename = msrvFileSystemMgr.CreateConfigFilesEx(
                       false, m_winSecurity, m_rtios,
                       physicalDiskInfo, true, "", "");
                }
                // An empty file name means no configuration file was written; throwing routes that
                // case to the error event like any remote failure.
                if (filename.Length > 0)
                {
                    msrvFileSystemMgr.CreateFileSystemWithoutLabeling(filename, m_primaryServerName, 0);
                }
                else
                {
                    throw new Exception("Failed to create a configuration file.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from an error handler are swallowed, and return skips the completion
                // event, so at most one of the two events is raised per run.
                try
                {
                    if (_MakeFsErrorHandler != null)
                    {
                        _MakeFsErrorHandler(this,
                            new MsgEventArgs(ex.Message, 0));
                    }
                }
                catch { }
                return;
            }
            try
            {
                if (_MakeFsCompleteHandler != null)
                {
                    _MakeFsCompleteHandler(this, new EventArgs());
                }
            }
            catch { }

        }
    }
}
