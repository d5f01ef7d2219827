/*
 * Runs storage and file-system jobs on worker threads and reports the outcome through events; it
 * also holds shared constants and an error-text lookup. A caller builds one of the Thread* classes
 * with a remote manager interface and its arguments, runs the matching *Proc method, and
 * subscribes to that class's completion and error events. ThreadUnbindLun also moves one
 * CProgressForm row through start, progress and final states, polling the manager with the job id
 * that Unbind returns. Utils supplies the vendor strings that choice depends on, the disk-number
 * arithmetic, and GetErrMsg, which turns COM error codes into messages.
 */
using System;
using System.IO.Ports;
using System.Threading;//for thread
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
    #region thread
    // The thread run by Unbind Lun in DiskbindForm.
    public class ThreadUnbindLun
    {
        /// <summary>
        /// Remote manager used twice per run, first Unbind and then GetStatus with the id Unbind
        /// produced.
        /// </summary>
        private IStorageMgr m_su;//StorageUtilityRemoteCall object
        /// <summary>
        /// The row for this job is added at the start of UnbindLunProc. Every later update passes
        /// the same controllerName and start-time string as that AddItem call.
        /// </summary>
        private CProgressForm m_progressForm;
        private int m_nLunNum;
        /// <summary>
        /// Compared with the Utils vendor constants to decide on fake progress and on polling. It
        /// is passed unchanged to Unbind.
        /// </summary>
        private string m_strVendorName;
        private string m_strControllerName;

        /// <summary>
        /// Both events are raised on the thread running UnbindLunProc, not on the thread that
        /// subscribed.
        /// </summary>
        public delegate void UnbindingCompleteHandler(object unbindThread,EventArgs args);
        public event UnbindingCompleteHandler onUnbindingComplete;

        public delegate void UnbindingErrorHandler(object unbindThread,EventArgs args);
        public event UnbindingErrorHandler onUnbindingError;

        /// <summary>
        /// Only stores the arguments. Nothing happens until UnbindLunProc is called.
        /// </summary>
        public ThreadUnbindLun(IStorageMgr su,string strVendorName,string strControllerName,int nLunNum,CProgressForm bindProgForm)
        {
            m_su = su;
            m_strVendorName = strVendorName;
            m_strControllerName = strControllerName;
            m_progressForm = bindProgForm;
            m_nLunNum = nLunNum;
        }

        /// <summary>
        /// Runs the unbind in three guarded stages: start the unbind, poll progress, then mark the
        /// row done. A failing stage writes its error into the row, raises onUnbindingError and
        /// returns, so a run raises at most one of the two events. The attribute demands FullTrust
        /// from every caller on the stack before the body runs.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void UnbindLunProc()
        {
            DateTime dt = System.DateTime.Now;
            // The "T" pattern with invariant info gives a 24-hour time such as 14:05:09. It is
            // shown as the start time and repeated in every later update of the row.
            string tstr = dt.ToString("T", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            string controllerName = "Unbinding on " + m_strControllerName;
            // The row starts at 0% with an empty status.
            m_progressForm.AddItem(controllerName, "", tstr, "0%");

            // Stays -1 until Unbind fills it through its out parameter. GetStatus only reads it
            // after Unbind has returned without throwing.
            long identifyId = -1;
            // Stays null for every vendor except STR_MEGARAID, which is why the catch blocks test
            // for null first.
            Thread fakeProg = null;
            try
            {
                // MegaRAID has no unbinding progress, we created a fake progress.
                if (m_strVendorName==Utils.STR_MEGARAID)
                {
                    // Started before the blocking Unbind call so that it runs while the remote
                    // call is in progress.
                    fakeProg = new Thread(new ThreadFakeUnbindProg(m_progressForm, controllerName, tstr, 100).UnbindProgProc);
                    fakeProg.Start();
                }

                // Blocking remote call. A COMException is handled below with its error code; any
                // other exception goes to the general catch.
                m_su.Unbind(m_strVendorName, m_strControllerName, m_nLunNum, out identifyId);

                if (m_strVendorName == Utils.STR_MEGARAID)
                {
                    // The fake thread may already have ended on its own, so Abort is only tried
                    // while it is alive. Any exception from Abort is discarded and the run goes on
                    // to polling.
                    if (fakeProg.IsAlive)
                    {
                        try
                        {
                            fakeProg.Abort();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                try
                {
                    // Stops the fake progress thread first, if one was started and is still
                    // running.
                    if (fakeProg != null && fakeProg.IsAlive)
                    {
                        fakeProg.Abort();
                    }

                    string result;
                    // The hex literal is unsigned, so it is cast unchecked to int to compare with
                    // the signed ErrorCode. This one code gets its own text; every other code goes
                    // through GetErrMsg. {0:x} prints the code in lowercase hex, e.g. 80040202.
                    if (unchecked((((int)(0x80040202))) == ce.ErrorCode))
                        result = String.Format("Error: {0:x}. Invalid LUN number.", ce.ErrorCode);
                    else
                        result = String.Format("Error: {0:x}. {1}", ce.ErrorCode, Utils.GetErrMsg(ce.ErrorCode));

                    // The error text replaces the status and the percentage column is cleared.
                    m_progressForm.UpdateItem(controllerName, result, tstr, "");
                    if (this.onUnbindingError != null)
                    {
                        this.onUnbindingError(this, new EventArgs());
                    }
                }
                catch
                {
                }
                // Returning here keeps polling and the Done update from running after a failed
                // start. Exceptions inside this handler, including those thrown by a subscriber,
                // are discarded.
                return;
            }
            catch (Exception e)
            {
                try
                {
                    if (fakeProg != null && fakeProg.IsAlive)
                    {
                        fakeProg.Abort();
                    }

                    // Exceptions other than COMException show only their Message.
                    m_progressForm.UpdateItem(controllerName, "Error: " + e.Message, tstr, "");
                    if (this.onUnbindingError != null)
                    {
                        this.onUnbindingError(this, new EventArgs());
                    }
                }
                catch
                {
                }
                return;
            }

            try
            {
                // GetStatus gives whether the job is complete, then its percentage; the server
                // forgets the job once it is complete.
                int pending = 0;
                int progress = 0;

                // The three vendors listed here skip polling entirely and go straight to the
                // one-second pause and Done.
                if (m_strVendorName != Utils.STR_MEGARAID
                    && m_strVendorName != Utils.STR_INFORTREND
                    && m_strVendorName != Utils.STR_STORRAID) // These devices have no unbinding progress.
                {
                    // Get the progress of unbinding  
                    do
                    {
                        // Waits 400 ms before each poll, including the first.
                        Thread.Sleep(400);
                        m_su.GetStatus((long)identifyId, out pending, out progress);
                        // A progress of -1 becomes an exception with an empty message, so the row
                        // then reads "Failed to get the unbinding progress: " with nothing after
                        // it.
                        if (progress == -1)
                        {
                            throw new Exception("");
                        }
                        string strProgress = "" + progress + "%";
                        // The loop ends when pending becomes nonzero or progress reaches 100. For
                        // example, readings of 0/40, 0/85 and 0/100 stop after the third poll with
                        // the row at 100%. Any exception from GetStatus also leaves the loop,
                        // through the catch below.
                        m_progressForm.UpdateItem(controllerName, "In Progress", tstr, strProgress);
                    } while (pending == 0 && progress < 100);
                }
            }
            catch (Exception e)
            {
                try
                {
                    m_progressForm.UpdateItem(controllerName, "Failed to get the unbinding progress: " + e.Message, tstr, "");
                    if (this.onUnbindingError != null)
                    {
                        this.onUnbindingError(this, new EventArgs());
                    }
                }
                catch
                {
                }
                return;
            }

            try
            {
                // A one-second pause before Done, taken on every vendor path that gets this far.
                Thread.Sleep(1000);
                m_progressForm.UpdateItem(controllerName, "Done", tstr, "100%");

                // If a completion handler throws, the empty catch discards the exception and no
                // error event follows.
                if (this.onUnbindingComplete != null)
                {
                    this.onUnbindingComplete(this, new EventArgs());
                }
            }
            catch
            {
            }
            return;
        }
    }
    // Class for Thread Delete Unreferenced Files.
    public class ThreadDeleteUnreferencedFiles
    {
        /// <summary>
        /// Remote file-system manager. This class makes only the DeleteUnreferencedFiles call on
        /// it.
        /// </summary>
        private IFileSystemMgr m_snfs;//StorageUtilityRemoteCall object
        /// <summary>
        /// Put into the call context of the worker thread just before the remote call.
        /// </summary>
        private UserCredentials m_userCredentials;

        /// <summary>
        /// On completion the args carry the returned string with a count of 0. On error they carry
        /// "Operation failed! " plus the exception message, also with a count of 0.
        /// </summary>
        public delegate void DeleteFilesCompleteHandler(object deleteFileThread, MsgEventArgs args);
        public event DeleteFilesCompleteHandler onDeleteFilesComplete;

        public delegate void DeleteFilesErrorHandler(object deleteFilesThread, MsgEventArgs args);
        public event DeleteFilesErrorHandler onDeleteFilesError;

        public ThreadDeleteUnreferencedFiles(IFileSystemMgr snfs, UserCredentials userCredentials)
        {
            m_snfs = snfs;
            m_userCredentials = userCredentials;
        }

        /// <summary>
        /// Makes one remote call and raises exactly one of its two events, unless the error handler
        /// itself throws.
        /// </summary>
        public void DeleteUnreferencedFilesProc()
        {
            try
            {
                // CallContext data belongs to the thread that sets it. That is why it is set here,
                // on the thread running this method, and not in the constructor, which may run on
                // another thread.
                System.Runtime.Remoting.Messaging.CallContext.SetData("UserCredentials", m_userCredentials);
                string result = m_snfs.DeleteUnreferencedFiles();
                if (onDeleteFilesComplete != null)
                {
                    // Raised on the worker thread with the server's result text.
                    onDeleteFilesComplete(this, new MsgEventArgs(result, 0));
                }
            }
            catch (Exception e)
            {
                try
                {
                    if (onDeleteFilesError != null)
                    {
                        // A failure raises only this event, never the completion one. An exception
                        // thrown by the handler is discarded.
                        onDeleteFilesError(this, new MsgEventArgs("Operation failed! " + e.Message, 0));
                    }
                }
                catch
                {
                }
                return;
            }
        }
    }

    // Class for Thread Search Unreferenced Files.
    public class ThreadSearchUnreferencedFiles
    {
        /// <summary>
        /// Same remote manager role as in the delete classes. Here only SearchUnreferencedFiles is
        /// called.
        /// </summary>
        private IFileSystemMgr m_snfs;//StorageUtilityRemoteCall object
        private UserCredentials m_userCredentials;

        public delegate void SearchFilesCompleteHandler(object searchFileThread, MsgEventArgs args);
        public event SearchFilesCompleteHandler onSearchFilesComplete;

        public delegate void SearchFilesErrorHandler(object SearchFilesThread, MsgEventArgs args);
        public event SearchFilesErrorHandler onSearchFilesError;

        public ThreadSearchUnreferencedFiles(IFileSystemMgr snfs, UserCredentials userCredentials)
        {
            m_snfs = snfs;
            m_userCredentials = userCredentials;
        }

        /// <summary>
        /// Same shape as DeleteUnreferencedFilesProc, except that the result is a count instead of
        /// text.
        /// </summary>
        public void SearchUnreferencedFilesProc()
        {
            try
            {
                System.Runtime.Remoting.Messaging.CallContext.SetData("UserCredentials", m_userCredentials);
                // The count travels in the numeric field of MsgEventArgs with an empty message.
                int unreferencedFilesCount = m_snfs.SearchUnreferencedFiles();
                if (onSearchFilesComplete != null)
                {
                    // A failure also reports a count of 0, so handlers have to tell success from
                    // failure by which event fired, not by the number.
                    onSearchFilesComplete(this, new MsgEventArgs("", unreferencedFilesCount));
                }
            }
            catch (Exception e)
            {
                try
                {
                    if (onSearchFilesError != null)
                    {
                        // The error text is built the same way as in the delete classes.
                        onSearchFilesError(this, new MsgEventArgs("Operation failed! " + e.Message, 0));
                    }
                }
                catch
                {
                }
                return;
            }
        }
    }

    // Class for Thread Delete Unreferenced Movies.
    public class ThreadDeleteUnreferencedMovies
    {
        /// <summary>
        /// Used only for DeleteUnreferencedMovies.
        /// </summary>
        private IFileSystemMgr m_snfs;//StorageUtilityRemoteCall object
        private UserCredentials m_userCredentials;

        public delegate void DeleteMoviesCompleteHandler(object deleteMovieThread, MsgEventArgs args);
        public event DeleteMoviesCompleteHandler onDeleteMoviesComplete;

        public delegate void DeleteMoviesErrorHandler(object deleteMoviesThread, MsgEventArgs args);
        public event DeleteMoviesErrorHandler onDeleteMoviesError;

        public ThreadDeleteUnreferencedMovies(IFileSystemMgr snfs, UserCredentials userCredentials)
        {
            m_snfs = snfs;
            m_userCredentials = userCredentials;
        }

        /// <summary>
        /// Credentials are set on the running thread before the remote call. The returned text goes
        /// to onDeleteMoviesComplete, and a failure goes to onDeleteMoviesError with a count of 0.
        /// </summary>
        public void DeleteUnreferencedMoviesProc()
        {
            try
            {
                System.Runtime.Remoting.Messaging.CallContext.SetData("UserCredentials", m_userCredentials);
                // Blocks this thread until the remote call returns or throws.
                string result = m_snfs.DeleteUnreferencedMovies();
                if (onDeleteMoviesComplete != null)
                {
                    onDeleteMoviesComplete(this, new MsgEventArgs(result, 0));
                }
            }
            catch (Exception e)
            {
                try
                {
                    if (onDeleteMoviesError != null)
                    {
                        onDeleteMoviesError(this, new MsgEventArgs("Operation failed! " + e.Message, 0));
                    }
                }
                catch
                {
                }
                return;
            }
        }
    }

    // Class for Thread Search Unreferenced Movies.
    public class ThreadSearchUnreferencedMovies
    {
        /// <summary>
        /// Used only for SearchUnreferencedMovies.
        /// </summary>
        private IFileSystemMgr m_snfs;//StorageUtilityRemoteCall object
        private UserCredentials m_userCredentials;

        public delegate void SearchMoviesCompleteHandler(object searchMovieThread, MsgEventArgs args);
        public event SearchMoviesCompleteHandler onSearchMoviesComplete;

        public delegate void SearchMoviesErrorHandler(object SearchMoviesThread, MsgEventArgs args);
        public event SearchMoviesErrorHandler onSearchMoviesError;

        public ThreadSearchUnreferencedMovies(IFileSystemMgr snfs, UserCredentials userCredentials)
        {
            m_snfs = snfs;
            m_userCredentials = userCredentials;
        }

        /// <summary>
        /// Reports the movie count through onSearchMoviesComplete with an empty message, or an
        /// error text with a count of 0 through onSearchMoviesError.
        /// </summary>
        public void SearchUnreferencedMoviesProc()
        {
            try
            {
                System.Runtime.Remoting.Messaging.CallContext.SetData("UserCredentials", m_userCredentials);
                // Any exception from this call, including a remoting failure, ends up in the error
                // event.
                int unreferencedMoviesCount = m_snfs.SearchUnreferencedMovies();
                if (onSearchMoviesComplete != null)
                {
                    onSearchMoviesComplete(this, new MsgEventArgs("", unreferencedMoviesCount));
                }
            }
            catch (Exception e)
            {
                try
                {
                    if (onSearchMoviesError != null)
                    {
                        onSearchMoviesError(this, new MsgEventArgs("Operation failed! " + e.Message, 0));
                    }
                }
                catch
                {
                }
                return;
            }
        }
    }
    #endregion

    /// <summary>
    /// Static helpers and constants. The vendor strings here are what UnbindLunProc compares its
    /// vendor name against.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Consecutive values from 0 to 8.
        /// </summary>
        public const int BMP_STORAGE = 0;
        public const int BMP_VENDOR = 1;
        public const int BMP_CONTROLLER = 2;
        public const int BMP_BIND = 3;
        public const int BMP_UNBIND = 4;
        public const int BMP_LUN = 5;
        public const int BMP_DISK = 6;
        public const int BMP_ABDISK = 7;
        public const int BMP_ABLUN = 8;

        /// <summary>
        /// Values 1 to 8, then UNKNOWN at 10; no constant here has the value 9.
        /// </summary>
        public const int BIND_TYPE_RAID_5 = 1;
        public const int BIND_TYPE_DISK = 2;
        public const int BIND_TYPE_RAID_1 = 3;
        public const int BIND_TYPE_RAID_0 = 4;
        public const int BIND_TYPE_RAID_3 = 5;
        public const int BIND_TYPE_HOT_SPARE = 6;
        public const int BIND_TYPE_RAID_10 = 7;
        public const int BIND_TYPE_RAID_6 = 8;
        public const int BIND_TYPE_RAID_UNKNOWN = 10;

        /// <summary>
        /// GetMegaRaidDiskNum uses this as the step between units.
        /// </summary>
        public const int MEGARAID_MAX_TG = 16;  // the maximum number of disks in a disk group for megaRAID

        /// <summary>
        /// The numeric modes 0 and 1 sit next to the display strings STR_MODE_OFFLINE and
        /// STR_MODE_ONLINE below.
        /// </summary>
        public const int SYSTEM_MODE_OFFLINE = 0;
        public const int SYSTEM_MODE_ONLINE = 1;

        public const int NEC_DOWNLOAD_CONTROLLER = 0;
        public const int NEC_DOWNLOAD_PD = 1;
        public const int NEC_DOWNLOAD_DE = 2;

        public const int ONLINE_NR = 0;
        public const int ONLINE_R = 1;
        public const int NEARLINE = 2;
        public const int WORKGROUP = 3;

        public const int USE_512E = 0x10000000;

        public const string STR_MODE_OFFLINE = "Offline";
        public const string STR_MODE_ONLINE = "Normal";

        public const string STR_CONTROLLER = "Controller";
        public const string STR_LUN = "LUN";
        public const string STR_DISK = "Disk";
        public const string STR_RANK = "RANK";
        public const string STR_HOTSPARE = "Hotspare";

        public const string STR_NEC_MSERIES10 = "K2-M110";
        public const string STR_NEC_MSERIES = "K2-M100";
        public const string STR_NEC4G_2800 = "K2-RC5";
        public const string STR_NEC2G_1400 = "K2-RC3";
        public const string STR_NEC2G_1300 = "K2-RC2";
        /// <summary>
        /// STR_MEGARAID, STR_INFORTREND and STR_STORRAID make UnbindLunProc skip polling. Only
        /// STR_MEGARAID also gets the fake progress thread.
        /// </summary>
        public const string STR_MEGARAID = "K2-RC1";
        public const string STR_INFORTREND = "K2-RC4";
        public const string STR_STORRAID = "K2-RC6";

        /// <summary>
        /// State texts kept as constants so callers compare against one shared spelling.
        /// </summary>
        public const string STR_ONLINE = "Online";
        public const string STR_BINDING = "Binding";
        public const string STR_CRITICAL = "Critical";
        public const string STR_REBUILDING = "Rebuilding";
        public const string STR_INIT = "Initializing";
        public const string STR_REINIT = "Reinitializing";
        public const string STR_CONSISTENCY_CHECKING = "Consistency Checking";
        public const string STR_DONE = "Done";

        public const string STR_TITLE_GVG = "Storage Utility";
        public const string STR_FWFILE_FOLDER = "c:\\profile\\microcode";

        public const int SYS_TYPE_SUMMIT = 0;
        public const int SYS_TYPE_OTHER = 1;

        /// <summary>
        /// Parses "unit_slot" and returns unit * MEGARAID_MAX_TG + slot; for example, "2_5" gives 2
        /// * 16 + 5 = 37. Only the first '_' splits the string, so "1_2_3" makes Convert.ToInt32
        /// throw a FormatException on "2_3". Without any '_', IndexOf returns -1 and Substring(0,
        /// -1) throws ArgumentOutOfRangeException.
        /// </summary>
        public static int GetMegaRaidDiskNum(string diskNumStr)
        {
            int pos = diskNumStr.IndexOf('_');
            int unit = System.Convert.ToInt32(diskNumStr.Substring(0, pos));
            // The slot is everything after the first '_', up to the end of the string.
            int slotId = System.Convert.ToInt32(diskNumStr.Substring(pos + 1, diskNumStr.Length - pos - 1));

            return (unit * MEGARAID_MAX_TG + slotId);
        }

        /// <summary>
        /// Maps a COM error code to a message. The signed code is reinterpreted unchecked as UInt32
        /// so that it can match the case labels, which are unsigned hex values. Order does not
        /// matter because each label is an exact match.
        /// </summary>
        public static string GetErrMsg(int err)
        {
            switch (unchecked((UInt32)err))
            {
                case ((UInt32)(0x80040100)):
                    return "Drive size not supported.";

                case ((UInt32)(0x80040101)):
                    return "Failed to open the firmware file.";

                case ((UInt32)(0x80040102)):
                    return "Failed to get the firmware file size.";

                case ((UInt32)(0x80040103)):
                    return "Failed to read the firmware file.";

                case ((UInt32)(0x80040104)):
                    return "Failed to create file.";

                case ((UInt32)(0x80040105)):
                    return "Failed to write to the file.";

                case ((UInt32)(0x80040106)):
                    return "Failed to load the library.";

                case ((UInt32)(0x80040107)):
                    return "Failed to get function pointer.";

                case ((UInt32)(0x80040108)):
                    return "Failed to initialize.";
                case ((UInt32)(0x80040109)):
                    return "Can not unbind a system drive.";

                // The code that UnbindLunProc turns into its own invalid-LUN text has no case
                // here, so through this method it would get the default text.
                case ((UInt32)(0x80040201)):
                    return "Invalid commmand.";

                case ((UInt32)(0x80040203)):
                    return "The controller has an \"Reconstruction\" operation in progress. Please try to unbind the LUN later.";

                case ((UInt32)(0x80040204)):
                    return "The controller has an \"Rebuild\" operation in progress. Please try to unbind the LUN later.";

                case ((UInt32)(0x80040205)):
                    return "The controller has an \"Check Consistency\" operation in progress. Please try to unbind the LUN later.";

                case ((UInt32)(0x80040206)):
                    return "The controller has an \"Initialize\" operation in progress. Please try to unbind the LUN later.";

                case ((UInt32)(0x8004027B)):
                    return "Reconstruction in progress.";

                case ((UInt32)(0x8004027E)):
                    return "Invalid adapter.";

                case ((UInt32)(0x8004027F)):
                    return "Invalid logical drive No.";

                case ((UInt32)(0x80040280)):
                    return "LD not optimal. Can not be initialized.";

                case ((UInt32)(0x80040282)):
                    return "LD not owned by this node in a cluster.";

                case ((UInt32)(0x80040264)):
                    return "A failed drive can not be used for a new LD.";

                case ((UInt32)(0x80040265)):
                    return "Invalid startBlk or totalBlks fields.";

                case ((UInt32)(0x80040266)):
                    return "The stripe doesn't match with existing LDs.";

                case ((UInt32)(0x80040267)):
                    return "Invalid NoStripes field.";

                // Three different codes share this one message.
                case ((UInt32)(0x80040268)):
                case ((UInt32)(0x80040269)):
                case ((UInt32)(0x8004026B)):
                    return "Invalid DirectIO field.";

                case ((UInt32)(0x8004026A)):
                    return "Invalid WritePolicy field.";

                case ((UInt32)(0x8004026C)):
                    return "Invalid StripeSz field.";

                case ((UInt32)(0x8004026D)):
                    return "Invalid ReadAhead field.";

                case ((UInt32)(0x8004026E)):
                    return "NoStripes for RAID 1 must be 2.";

                case ((UInt32)(0x8004026F)):
                    return "Invalid RAID field.";

                case ((UInt32)(0x80040270)):
                    return "Invalid SpanDepth field.";

                case ((UInt32)(0x80040271)):
                    return "Reached max number of LD.";

                case ((UInt32)(0x80040272)):
                    return "Start Mismatch.";

                // Any code not listed, including success or a non-COM value, returns this text
                // instead of throwing.
                default:
                    return "Unknow error.";
            }
        }
    }
}
