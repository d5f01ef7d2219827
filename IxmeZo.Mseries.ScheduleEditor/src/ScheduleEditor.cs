/*
 * Wraps a COM EventServer schedule editor in a remotable MarshalByRefObject so remoting clients
 * can read and edit a schedule. Each schedule method forwards to the wrapped COM interface,
 * converting bool flags to 1 or 0 and moving afterEventId to the position the COM signature
 * expects. Construction stores the COM reference, creates a lease with a DisposingSponsor
 * registered on it, and increments a shared performance counter when its category exists. Dispose,
 * reached directly, through Detach or from the finalizer, runs its cleanup once and leaves the COM
 * field null, so forwarding methods must not be called after it.
 */
using System;
using IxmeZo.Utility.ServerUtil;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.InteropServices;
using System.Diagnostics;
using IxmeZo.Mseries.ScheduleEditor;
using Interop.EventServerLib;

namespace IxmeZo.Mseries.ScheduleEditor
{
    /// <summary>
    /// This object provides an interface to the EventServer to retrieve events that
    /// will be used to create a schedule for SyncView.
    /// </summary>
    public class ScheduleEditor : MarshalByRefObject, IScheduleEditor, IDisposable
    {
        /// <summary>
        /// Created on the first InitializeLifetimeService call and returned unchanged by every
        /// later call.
        /// </summary>
        private ILease ilease = null;
        private Interop.EventServerLib.IScheduleEditor ischeduleEditor;
        private bool disposed = false;
        private string clientHostName = null;
        /// <summary>
        /// Static, so all instances share one counter; the first constructor that finds the
        /// category creates it.
        /// </summary>
        private static System.Diagnostics.PerformanceCounter _ScheduleEditorInstances;

        public ScheduleEditor(Interop.EventServerLib.IScheduleEditor ischeduleEditor)
        {
            this.ischeduleEditor = ischeduleEditor;
            // Called here so the lease exists and its sponsor is registered before remoting asks
            // for it; the null check in the override keeps later calls from creating a second
            // lease.
            InitializeLifetimeService();
            try
            {
                // When the category is missing, no counter is created or incremented; the empty
                // catch keeps any counter error from failing construction.
                if (PerformanceCounterCategory.Exists("IxmeZo AppService"))
                {
                    if (_ScheduleEditorInstances == null)
                        _ScheduleEditorInstances = new System.Diagnostics.PerformanceCounter("IxmeZo AppService", "ScheduleEditor instances", false);
                    _ScheduleEditorInstances.Increment();
                }
            }
            catch { }
        }

        ~ScheduleEditor()
        {
            Dispose(false);
        }

        /// <summary>
        /// Control the lifetime of our instance based on method calls
        /// See Richter, "CLR via C#", pg. 622
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // The guard means the sponsor is registered once, however many times remoting or the
            // constructor calls this.
            if (ilease == null)
            {
                // Get our existing lifetime lease.
                ilease = (ILease)base.InitializeLifetimeService();
                // The sponsor is built from this instance, so the lease keeps a path back to the
                // object it governs.
                ilease.Register(new IxmeZo.Utility.ServerUtil.DisposingSponsor(this));
            }
            return ilease;
        }

        public string ClientHostName
        {
            get { return clientHostName; }
            set{clientHostName = value;}
        }

        #region IDisposable Members

        // Exposed Dispose method, for deterministic cleanup by clients.
        public void Dispose()
        {
            Dispose(true);
            // The managed cleanup has already run, so the finalizer would only repeat the disposed
            // check.
            GC.SuppressFinalize(this); //remove this object from the finalize queue
        }

        /// <summary>
        /// With false, from the finalizer, neither the COM release nor the counter decrement runs;
        /// only the disposed flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!disposed)
            {
                if (disposeManagedResources)
                {
                    // Terminate self.
                    if (this.ischeduleEditor != null)
                    {
                        // Only a COM object is released; an in-process EventServer is dropped.
                        if (Marshal.IsComObject(this.ischeduleEditor))
                            Marshal.ReleaseComObject(this.ischeduleEditor);
                        // After this, every forwarding method dereferences null.
                        this.ischeduleEditor = null;
                    }
                    // The counter may be null when the category never existed, in which case
                    // nothing was incremented.
                    if (_ScheduleEditorInstances != null)
                        _ScheduleEditorInstances.Decrement();
                }

                // Note that disposed has been done (i.e. so we don't repeat it)
                disposed = true;
            }
        }

        #endregion

        public string GetListXml()
        {
            return ischeduleEditor.GetListXml();
        }

        public string CreateEventFromXml(string xml, string afterEventId)
        {
            return ischeduleEditor.CreateEventFromXml(xml, afterEventId);
        }

        ///<summary>
        /// Allows a client to disconnect from the EventServer and release all objects on that server.
        ///This allows for a clean up of the event server runtime application.
        /// </summary>
        public void Detach()
        {
            // Same as Dispose, including removal from the finalization queue.
            Dispose();
        }

        #region IScheduleEditor Members


        public string GetEventXml(string eventId)
        {
            return ischeduleEditor.GetEventXml(eventId);
        }

        /// <summary>
        /// count is passed by reference, so the value the COM call leaves in it reaches the caller.
        /// </summary>
        public String GetXmlChanges(int maxCount, ref int count)
        {
            return ischeduleEditor.GetXmlChanges(maxCount, ref count);
        }

        public void ClearAllEvents()
        {
            ischeduleEditor.ClearAllEvents();
        }

        public string InsertPlayEvent(string uri, int layer, object eventType, object startDate, 
            object startTimecode, object markIn, bool absoluteMarkIn, object tcDuration, string afterEventId)
        {
            // afterEventId moves from last to third argument, and absoluteMarkIn becomes an int,
            // for example true gives 1.
            return ischeduleEditor.InsertPlayEvent(uri, layer, afterEventId, eventType, startDate, 
                startTimecode, markIn, absoluteMarkIn? 1 : 0, tcDuration);
        }

        public void SetAlternateEvent(string eventId, string altUri, object altMarkIn, bool isMarkInAbsolute)
        {
            // isMarkInAbsolute is converted to 1 or 0 for the COM call.
            ischeduleEditor.SetAlternateEvent(eventId, altUri, altMarkIn, isMarkInAbsolute? 1 : 0);
        }

        public string InsertRecordEvent(string uri, object tcDuration, object eventType, object date, object timecode)
        {
            // The caller supplies no value for the COM call's third argument; string.Empty is
            // always passed there.
            return ischeduleEditor.InsertRecordEvent(uri, tcDuration, string.Empty, eventType, date, timecode);
        }

        public string InsertTransferEvent(string sourceUri, string destUri, object eventType, 
            object date, object timecode, string afterEventId)
        {
            // afterEventId moves from last to third argument, ahead of eventType, date and
            // timecode.
            return ischeduleEditor.InsertTransferEvent(sourceUri, destUri, afterEventId, eventType, date, timecode);
        }

        public string InsertDeleteEvent(string uri, object eventType, object date, object timecode, string afterEventId)
        {
            // afterEventId moves from last to second argument.
            return ischeduleEditor.InsertDeleteEvent(uri, afterEventId, eventType, date, timecode);
        }

        public void RemoveEvent(string eventId)
        {
            ischeduleEditor.RemoveEvent(eventId);
        }

        public void MoveEvent(string eventId, int destLayer, string afterEventId)
        {
            ischeduleEditor.MoveEvent(eventId, destLayer, afterEventId);
        }

        public object GetEventProperty(string eventId, string propertyQuery)
        {
            return ischeduleEditor.GetEventProperty(eventId, propertyQuery);
        }

        public void SetEventProperty(string eventId, string propertySpec, object property)
        {
            ischeduleEditor.SetEventProperty(eventId, propertySpec, property);
        }

        public void UpdateEventFromXml(string eventId, string xml, string afterEventId)
        {
            ischeduleEditor.UpdateEventFromXml(eventId, xml, afterEventId);
        }

        public void Take(string eventId, object date, object timecode)
        {
            ischeduleEditor.Take(eventId, date, timecode);
        }

        public void Stop(string eventId)
        {
            ischeduleEditor.Stop(eventId);
        }

        public void SetEventStartTimecode(string eventId, bool absolute, object date, object timecode)
        {
            // absolute becomes 1 or 0 and stays in second position.
            ischeduleEditor.SetEventStartTimecode(eventId, absolute? 1 : 0, date, timecode);
        }

        public void TestCall()
        {
            ischeduleEditor.TestCall();
        }


        public void Cue(string eventId)
        {
            ischeduleEditor.Cue(eventId);
        }

        public void Switch(bool bEtoE)
        {
            // bEtoE is converted to 1 for true and 0 for false.
            ischeduleEditor.Switch(bEtoE ? 1 : 0);
        }

        public string InsertSwitchEvent(object startDate, object startTimecode, bool bEtoE)
        {
            // Same bool to 1 or 0 conversion as Switch, passed after the start date and timecode.
            return ischeduleEditor.InsertSwitchEvent(startDate, startTimecode, bEtoE? 1 : 0);
        }

        #endregion

    }
}
