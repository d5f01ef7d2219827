/*
 * Declares the calls a client makes on a schedule editor. It covers reading the event list and
 * single events as XML, and inserting play, record, transfer, delete and switch events. It also
 * covers editing, moving and removing events, and cueing, taking and stopping them. Most inserts
 * and moves take an afterEventId, so callers place an event relative to an existing one.
 */
using System;

namespace IxmeZo.Mseries.ScheduleEditor
{
    /// <summary>
    /// The remoting interface of the schedule editor: what a SyncView client calls on the
    /// ScheduleEditor object the AppService publishes.
    /// </summary>
    public interface IScheduleEditor
    {
        string GetListXml();
        string CreateEventFromXml(string xml, string afterEventId);
        void Detach();
        string GetEventXml(string eventId);
        /// <summary>
        /// count is passed by reference, so the call can read a caller's value and also hand one
        /// back beside the returned string.
        /// </summary>
        String GetXmlChanges(int maxCount, ref int count);
        void ClearAllEvents();
        /// <summary>
        /// Dates, timecodes, mark-in and duration travel as object, so their runtime types are left
        /// to the implementation; only the ids, layer and absolute flag are typed.
        /// </summary>
        string InsertPlayEvent(string uri, int layer, object eventType, object startDate,
            object startTimecode, object markIn, bool absoluteMarkIn, object tcDuration, string afterEventId);
        void SetAlternateEvent(string eventId, string altUri, object altMarkIn, bool isMarkInAbsolute);
        string InsertRecordEvent(string uri, object tcDuration, object eventType, object date, object timecode);
        string InsertTransferEvent(string sourceUri, string destUri, object eventType,
            object date, object timecode, string afterEventId);
        string InsertDeleteEvent(string uri, object eventType, object date, object timecode, string afterEventId);
        void RemoveEvent(string eventId);
        void MoveEvent(string eventId, int destLayer, string afterEventId);
        /// <summary>
        /// Properties are addressed by a query or spec string, and their values pass as object.
        /// </summary>
        object GetEventProperty(string eventId, string propertyQuery);
        void SetEventProperty(string eventId, string propertySpec, object property);
        void UpdateEventFromXml(string eventId, string xml, string afterEventId);
        void Take(string eventId, object date, object timecode);
        void Stop(string eventId);
        void SetEventStartTimecode(string eventId, bool absolute, object date, object timecode);
        void TestCall();
        void Cue(string eventId);
        void Switch(bool bEtoE);
        string InsertSwitchEvent(object startDate, object startTimecode, bool bEtoE);
    }
}
