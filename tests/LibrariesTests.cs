/*
 * Checks the logging, registry, channel settings and remoting helper libraries one at a time. Each
 * test instance points MONO_EVENTLOG_TYPE at a log of its own and puts the old value back in
 * Dispose. Tests that check the event log read it through Entries, filtered by a source name made
 * unique with a Guid, so entries from other runs or tests cannot match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.ServerUtil;
using SystemEx;
using Xunit;

namespace K2Tools.Tests
{
    // SystemEx and CommonLib.Logger, ServerUtil
    public class LibrariesTests : IDisposable
    {
        // Stand-in servers of other tests may still be writing to the run's local event log, and
        // Mono numbers its entry files without a lock between processes, so one process's entry can
        // overwrite another's: these tests write to and read a log of their own.
        readonly string log = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

        public LibrariesTests()
        {
            // When the variable is unset, log is null and the value becomes just "-libraries".
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", log + "-libraries");
        }

        public void Dispose()
        {
            // Restores the value seen at construction, including null.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", log);
        }

        // An entry file that a process killed while writing it left empty can't be read: it is skipped.
        internal static EventLogEntry[] Entries(string source)
        {
            EventLogEntryCollection all = new EventLog("Application").Entries;
            List<EventLogEntry> entries = new List<EventLogEntry>();
            // The count is taken once, and each entry is read by index so that one unreadable
            // entry only loses itself.
            for (int i = 0, count = all.Count; i < count; i++)
            {
                try { entries.Add(all[i]); }
                catch (NullReferenceException) { }
            }
            // Matching is by exact source name, so only entries written under this test's unique
            // source are returned.
            return entries.Where(e => e.Source == source).ToArray();
        }

        [Fact]
        public void LoggerWritesToTheEventLog()
        {
            string source = "K2Tests" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Logger log = new Logger();
            log.CreateLog(source);
            log.Write("plain");
            log.Write("warned", Logger.EventSeverity.EventWarning);
            EventLogEntry[] entries = Entries(source);
            // A Write without a severity is expected to be recorded as an Error entry.
            Assert.Contains(entries, e => e.Message == "plain" && e.EntryType == EventLogEntryType.Error);
            Assert.Contains(entries, e => e.Message == "warned" && e.EntryType == EventLogEntryType.Warning);
        }

        [Fact]
        public void EventLogExReportsTrapEvent()
        {
            string source = "K2Trap" + Guid.NewGuid().ToString("N").Substring(0, 8);
            EventLogEx log = new EventLogEx(source);
            // The event id, replacement strings and raw data passed here are each checked as
            // stored on the single entry for the source.
            log.ReportEvent(EventLogEntryType.Information, 0, 0xD000, new string[] { "SAN-1" }, new byte[] { 65, 66 });
            EventLogEntry entry = Entries(source).Single();
            Assert.Equal(0xD000, entry.InstanceId);
            Assert.Equal(new string[] { "SAN-1" }, entry.ReplacementStrings);
            Assert.Equal(new byte[] { 65, 66 }, entry.Data);
        }

        [Fact]
        public void RegistryExReadsDefaultThenWrittenValue()
        {
            // A fresh key path guarantees the first read finds no value and returns the default.
            string path = "Software\\IxmeZo Tests\\" + Guid.NewGuid().ToString("N");
            Assert.Equal("dflt", RegistryEx.ReadMachineSetting(path, "Name", "dflt"));
            RegistryEx.WriteMachineSetting(path, "Name", "set");
            Assert.Equal("set", RegistryEx.ReadMachineSetting(path, "Name", "dflt"));
        }

        static string SettingsFile(string name)
        {
            // Settings files live in an IxmeZo folder under the common application data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxmeZo", name);
        }

        [Fact]
        public void ChannelSettingsCreateAndCorrectTheirFiles()
        {
            int port, timeout;
            string file = SettingsFile("TransferQueue.xml");
            // Deleting the file first checks that a missing file is created with the default port.
            File.Delete(file);
            ChannelSettings.GetTransferQueueChannelSettings("K2Tests", out port, out timeout);
            Assert.True(File.Exists(file));
            Assert.Equal(49170, port);

            // a bad port and an out-of-range timeout are corrected to the defaults and saved
            File.WriteAllText(file, "<Settings><Port>0</Port><Timeout>0</Timeout></Settings>");
            ChannelSettings.GetTransferQueueChannelSettings("K2Tests", out port, out timeout);
            Assert.Equal(49170, port);
            Assert.Equal(60, timeout);
            // A second read returning 60 shows that the corrected timeout was saved to the file,
            // not just returned.
            ChannelSettings.GetTransferQueueChannelSettings("K2Tests", out port, out timeout);
            Assert.Equal(60, timeout);

            // A non-numeric port is rewritten to the default in the file, while a valid timeout of
            // 90 is kept.
            File.WriteAllText(file, "<Settings><Port>abc</Port><Timeout>90</Timeout></Settings>");
            ChannelSettings.GetTransferQueueChannelSettings("K2Tests", out port, out timeout);
            Assert.Equal(90, timeout);
            Assert.Contains("<Port>49170</Port>", File.ReadAllText(file));

            // a file that is not settings is replaced by the defaults
            File.WriteAllText(file, "not xml");
            // Text that is not XML is replaced with a fresh settings document.
            ChannelSettings.GetTransferQueueChannelSettings("K2Tests", out port, out timeout);
            Assert.Contains("<Settings>", File.ReadAllText(file));
        }

        class Disposable : IDisposable
        {
            public bool Disposed;
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void DisposingSponsorEndsTheObjectOnRenewal()
        {
            Disposable obj = new Disposable();
            // Renewal disposes the object and returns TimeSpan.Zero, so the lease is not extended.
            Assert.Equal(TimeSpan.Zero, new DisposingSponsor(obj).Renewal(null));
            Assert.True(obj.Disposed);
        }

        [Fact]
        public void AsyncDelegateHelperRetriesTwiceThenThrows()
        {
            AsyncDelegateHelper helper = new AsyncDelegateHelper("Fetch", 5);
            Exception ex = new InvalidOperationException("down");
            // The first two exceptions are absorbed as retries; the third is rethrown as the same
            // instance.
            helper.GotException(ex);
            helper.GotException(ex);
            Assert.Same(ex, Assert.Throws<InvalidOperationException>(() => helper.GotException(ex)));
            // TimeoutError on a fresh helper throws RemotingTimeoutException.
            Assert.Throws<RemotingTimeoutException>(() => new AsyncDelegateHelper("Fetch", 5).TimeoutError());
        }

        [Fact]
        public void AsyncDelegateHelperWarnsOfASlowCall()
        {
            string name = "Slow" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Disposing the helper after an 800 ms sleep with a limit of 1 is expected to log a
            // warning naming the call under the source "IxmeZo AppService".
            using (new AsyncDelegateHelper(name, 1))
                System.Threading.Thread.Sleep(800);
            Assert.Contains(Entries("IxmeZo AppService"), e => e.EntryType == EventLogEntryType.Warning && e.Message.Contains(name));
        }
    }
}
