/*
 * Connects over TCP remoting to the ScheduleEditor at the URL given as the only argument. It
 * builds a small schedule, edits it, calls Cue, Take, Stop and Switch, then prints event XML,
 * pending changes and the whole list.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using IxmeZo.Mseries.ScheduleEditor;

namespace K2Tools.Examples
{
    /// <summary>
    /// A SyncView-style client of the project's ScheduleEditor, published by the AppService stand-in
    /// (AppService.exe): ScheduleEditor tcp://127.0.0.1:PORT/ScheduleEditor
    /// </summary>
    public static class ScheduleEditor
    {
        public static void Run(string[] args)
        {
            // A client-only channel is enough because nothing is published, and GetObject needs a
            // registered tcp channel to make its proxy.
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            IScheduleEditor editor = (IScheduleEditor)Activator.GetObject(typeof(IScheduleEditor), args[0]);

            // Clearing first keeps events from earlier runs out of the printed results.
            editor.ClearAllEvents();
            string play = editor.InsertPlayEvent("V:/default/Clip1", 0, "Play", null, "01:00:00:00", 0, false, "00:00:30:00", "");
            string record = editor.InsertRecordEvent("V:/default/Rec1", "00:01:00:00", "Record", null, "01:00:30:00");
            // Each insert returns the new event's id. The transfer and delete events take the
            // previous insert's id as their last argument, and later calls address events only by
            // these ids.
            string transfer = editor.InsertTransferEvent("V:/default/Rec1", "V:/archive/Rec1", "Transfer", null, null, record);
            string delete = editor.InsertDeleteEvent("V:/default/Old", "Delete", null, null, transfer);
            string sw = editor.InsertSwitchEvent(null, "01:02:00:00", true);
            editor.MoveEvent(play, 1, delete);
            editor.SetEventProperty(play, "Title", "Opening");
            editor.SetAlternateEvent(play, "V:/default/Backup", 10, true);
            editor.SetEventStartTimecode(record, true, null, "01:00:40:00");
            Console.WriteLine("Title of the play event: {0}", editor.GetEventProperty(play, "Title"));

            editor.Cue(play);
            editor.Take(play, null, "01:00:00:00");
            editor.Take(record, null, null);
            editor.Stop(record);
            editor.Switch(true);
            editor.RemoveEvent(delete);
            editor.TestCall();

            Console.WriteLine("Play event: {0}", editor.GetEventXml(play));
            Console.WriteLine("Switch event: {0}", editor.GetEventXml(sw));
            int count = 0;
            // count is passed by reference and holds the number of changes when the call returns.
            string changes = editor.GetXmlChanges(100, ref count);
            Console.WriteLine("{0} changes: {1}", count, changes);
            Console.WriteLine("Schedule: {0}", editor.GetListXml());
        }
    }
}
