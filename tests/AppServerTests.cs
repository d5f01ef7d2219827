/*
 * Runs the built tools and the remoting host as child processes under Mono against a throwaway
 * station folder, then checks their exit codes, their output and the files they leave behind. Each
 * test instance gets a fresh Station directory from the constructor, with C:/logs already in it,
 * and Dispose removes it. AddClip lays out clip folders and asset table rows before a tool runs,
 * and RunProgram starts a tool from Bin with the station as both working directory and K2_STATION.
 * Several tests run a tool more than once because a later run depends on what the earlier one
 * wrote or removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using IxmeZo.Mseries.ScheduleEditor;
using Xunit;

namespace K2Tools.Tests
{
    // viewmovie, CheckOSAN and ScheduleEditor against the AppService stand-in
    public class AppServerTests : IDisposable
    {
        /// <summary>
        /// Parent of the test assembly's base directory, resolved once per process; ImportTests and
        /// K2ServerFixture also find the tools through it.
        /// </summary>
        internal static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        /// <summary>
        /// The GUID in N format has no dashes, so each test instance gets its own folder and
        /// parallel instances never share one.
        /// </summary>
        internal readonly string Station = Path.Combine(Path.GetTempPath(), "k2station" + Guid.NewGuid().ToString("N"));

        public AppServerTests()
        {
            // Folders named C: and V: are plain directories here. C:/logs is created up front
            // because the CheckOSAN test reads FsErrorReport.log from it.
            Directory.CreateDirectory(Path.Combine(Station, "C:", "logs"));
        }

        public void Dispose()
        {
            // Recursive delete also takes everything the tools wrote, such as the asset table and
            // the log files.
            Directory.Delete(Station, true);
        }

        /// <summary>Writes a clip folder (XML naming the media files, which are written too unless
        /// missing) and, when listed, its asset table row.</summary>
        internal static void AddClip(string station, string bin, string clip, bool listed, bool folder, params string[] media)
        {
            // For example, station "/tmp/k2stationX", bin "default" and clip "Clip1" give
            // /tmp/k2stationX/V:/media/default/Clip1.cmf.
            string dir = Path.Combine(station, "V:", "media", bin, clip + ".cmf");
            Directory.CreateDirectory(Path.Combine(station, "V:", "media", bin));
            // When folder is false, neither the folder nor the XML is written. The database check
            // uses this to make a listed clip with nothing on disk.
            if (folder)
            {
                Directory.CreateDirectory(dir);
                string tracks = "";
                foreach (string m in media)
                {
                    // A leading '!' keeps the file name in the XML but skips writing it, so
                    // "!lost.mpg" gives a track naming lost.mpg and no media file.
                    string name = m.TrimStart('!');
                    tracks += "<Track TrackType=\"PdrMpegStdDefVideoTrack\"><Segment><MediaSegment FileName=\"" + name + "\" /></Segment></Track>";
                    if (!m.StartsWith("!"))
                    {
                        // Each present file is 2048 zero bytes, which viewmovie reports as the
                        // byte total. Its 512-byte index replaces dots with underscores, so
                        // Clip1.mpg gets Clip1_mpg.idx.
                        File.WriteAllBytes(Path.Combine(dir, name), new byte[2048]);
                        File.WriteAllBytes(Path.Combine(dir, name.Replace('.', '_') + ".idx"), new byte[512]);
                    }
                }
                File.WriteAllText(Path.Combine(dir, clip + ".xml"), "<XML xmlns=\"PdrDB__1.0\"><Data><Movie MovieName=\"" + clip
                    + "\" MarkIn=\"0\" MarkOut=\"50\" VideoFormat=\"NTSC\">" + tracks + "</Movie></Data></XML>");
            }
            if (listed)
            {
                string table = Path.Combine(station, "AssetTable.txt");
                // The header row is written only when the table is first made. Each later call
                // appends one tab-separated row keyed by a new GUID, with V: as the volume.
                if (!File.Exists(table))
                    File.WriteAllText(table, "MovieId\tVolume\tBin\tName\tCreated\tLastChanged\n");
                File.AppendAllText(table, Guid.NewGuid() + "\tV:\t" + bin + "\t" + clip + "\t2026-01-01T00:00:00\t2026-01-01T00:00:00\n");
            }
        }

        /// <summary>Runs a program of bin/ from the station folder; returns its exit code and output.</summary>
        internal static int RunProgram(string station, string exe, string args, out string output)
        {
            // The tool itself is loaded from Bin, while its working directory is the station, so
            // relative paths resolve inside the temp folder.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = station };
            psi.EnvironmentVariables["K2_STATION"] = station;
            // MONO_IOMAP=all lets Windows-style paths, with backslashes and mixed case, resolve on
            // a case-sensitive file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Closing stdin at once means any prompt in the tool reads end of stream instead
                // of waiting.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child while the parent waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ViewmoviePrintsTheClipSummaryOrFailsOnAMissingClip()
        {
            AddClip(Station, "default", "Clip1", true, true, "Clip1.mpg");
            string output;
            // A bare clip name is looked up in the current bin, as the "Using current bin" line
            // shows.
            Assert.Equal(0, RunProgram(Station, "viewmovie.exe", "-h localhost Clip1", out output));
            Assert.Contains("Using current bin", output);
            Assert.Contains("Name:          Clip1", output);
            Assert.Contains("Media files:   1, 0 missing, 2048 bytes", output);

            // A missing clip exits with 255, and the message shows the name expanded to its
            // edl/cmf path on the host.
            Assert.Equal(255, RunProgram(Station, "viewmovie.exe", "-h localhost V:/default/Nope", out output));
            Assert.Contains("\"edl/cmf//local/V:/default/Nope\" does not exist on host localhost", output);
        }

        [Fact]
        public void CheckOSANFilesystemCheckReportsOrphanFoldersThenDeletesThem()
        {
            AddClip(Station, "default", "Known", true, true, "k.mpg");
            AddClip(Station, "news", "Orphan", false, true, "o.mpg");
            string output;
            // The run with -r only writes FsErrorReport.log and FSValidFiles.log. News/Orphan has
            // a folder but no table row, so it is reported; Known is listed as valid.
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-f -n -r localhost", out output));
            Assert.Contains("*** DB entry not found for news/Orphan", output);
            string report = File.ReadAllText(Path.Combine(Station, "C:", "logs", "FsErrorReport.log"));
            Assert.Contains("Orphan.cmf", report);
            Assert.DoesNotContain("Known.cmf", report);
            Assert.Contains("Known.cmf", File.ReadAllText(Path.Combine(Station, "FSValidFiles.log")));

            // Without -r the saved report is acted on. One folder is deleted and the listed clip
            // stays.
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-f -n localhost", out output));
            Assert.Contains("deleted 1 files out of 1", output);
            Assert.False(Directory.Exists(Path.Combine(Station, "V:", "media", "news", "Orphan.cmf")));
            Assert.True(Directory.Exists(Path.Combine(Station, "V:", "media", "default", "Known.cmf")));
            // The report was used up by the previous run, so this run starts a new scan.
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-f -n localhost", out output));
            Assert.Contains("not found, performing new scan", output);         // the report was used up
        }

        [Fact]
        public void CheckOSANDatabaseCheckReportsBrokenClipsThenDeletesThem()
        {
            AddClip(Station, "default", "Good", true, true, "g.mpg");
            // NoFolder has a row but no folder, and NoMedia names a file that was never written.
            // These two are the broken entries the check must find.
            AddClip(Station, "default", "NoFolder", true, false);
            AddClip(Station, "default", "NoMedia", true, true, "!lost.mpg");
            AddClip(Station, "default", "Timed", true, true, "t.mpg");                   // with a timecode segment, which names no file
            string timed = Path.Combine(Station, "V:", "media", "default", "Timed.cmf", "Timed.xml");
            // Adds a timecode track whose segment has no FileName. The asserts below expect Timed
            // to count as sound, not broken.
            File.WriteAllText(timed, File.ReadAllText(timed).Replace("</Movie>", "<Track TrackType=\"PdrTimeCodeTrack\"><Segment><MediaSegment MediaIn=\"0\" /></Segment></Track></Movie>"));
            string output;
            // The first -d run reports two entries, the second deletes those two rows, and the
            // third scans again and finds none.
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-d -n localhost", out output));
            Assert.Contains("2 orphaned database entries found", output);
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-d -n localhost", out output));
            Assert.Contains("deleted 2 movies out of 2", output);
            string table = File.ReadAllText(Path.Combine(Station, "AssetTable.txt"));
            Assert.Contains("\tGood\t", table);
            Assert.Contains("\tTimed\t", table);
            Assert.DoesNotContain("NoMedia", table);
            Assert.DoesNotContain("NoFolder", table);
            Assert.Equal(0, RunProgram(Station, "CheckOSAN.exe", "-d -n localhost", out output));
            Assert.Contains("0 orphaned database entries found", output);      // a new scan, not the old report
        }

        [Fact]
        public void CheckOSANOptionValueIsNotTakenFromTheHostName()
        {
            string output;
            // -l needs a value after it. Here the host name follows it, and the run must fail with
            // exit code 1 instead of writing a log file named localhost.
            Assert.Equal(1, RunProgram(Station, "CheckOSAN.exe", "-f -l localhost", out output));
            Assert.Contains("Must specify log filename", output);
            Assert.False(File.Exists(Path.Combine(Station, "localhost")));
        }

        [Fact]
        public void ScheduleEditorServesEventsOverRemoting()
        {
            // The host run with a lease of a second, set in its own config; its assemblies stay in bin/.
            File.Copy(Path.Combine(Bin, "AppService.exe"), Path.Combine(Station, "AppService.exe"));
            // The copy sits beside this config, so Mono reads it for the host and gives remoted
            // objects a one-second lease, renewed by each call.
            File.WriteAllText(Path.Combine(Station, "AppService.exe.config"), "<configuration><system.runtime.remoting><application>"
                + "<lifetime leaseTime=\"1S\" renewOnCallTime=\"1S\" leaseManagerPollTime=\"1S\" /></application></system.runtime.remoting></configuration>");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Station, "AppService.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            // MONO_PATH lets the copied exe load its dependent assemblies from Bin.
            psi.EnvironmentVariables["MONO_PATH"] = Bin;
            using (Process host = Process.Start(psi))
            {
                // The host's first output line is "ScheduleEditor: " followed by the object URL,
                // which is kept here.
                string url = host.StandardOutput.ReadLine().Substring("ScheduleEditor: ".Length);
                // Registering a second channel named tcp would throw, so the client channel is
                // added only when none is there.
                if (ChannelServices.GetChannel("tcp") == null)
                    ChannelServices.RegisterChannel(new TcpClientChannel(), false);
                IScheduleEditor editor = (IScheduleEditor)Activator.GetObject(typeof(IScheduleEditor), url);
                string play = editor.InsertPlayEvent("V:/default/Clip1", 0, "Play", null, "01:00:00:00", 0, true, "00:00:10:00", "");
                string record = editor.InsertRecordEvent("V:/default/Rec", "00:01:00:00", "Record", null, null);
                // The record event is moved to layer 2, which the list XML must show after the
                // play event is removed.
                editor.MoveEvent(record, 2, "");
                editor.SetEventProperty(play, "Title", "Opening");
                editor.Take(play, null, null);
                Assert.Equal("Opening", editor.GetEventProperty(play, "Title"));
                Assert.Contains("State=\"Playing\"", editor.GetEventXml(play));
                Assert.Contains("AbsoluteMarkIn=\"1\"", editor.GetEventXml(play));
                editor.RemoveEvent(play);
                string list = editor.GetListXml();
                Assert.DoesNotContain(play, list);
                Assert.Contains("Layer=\"2\"", list);
                int count = 0;
                editor.GetXmlChanges(100, ref count);
                // Six changes were made: two inserts, one move, one property set, one take and one
                // remove.
                Assert.Equal(6, count);

                // The client edits again past the lease; a second client goes on after its Detach.
                Thread.Sleep(3000);
                // Three seconds is past the one-second lease, yet this call must still reach a
                // working editor.
                editor.RemoveEvent(record);
                editor.Detach();
                // A fresh proxy to the same URL must see the list without the removed record
                // event.
                IScheduleEditor second = (IScheduleEditor)Activator.GetObject(typeof(IScheduleEditor), url);
                Assert.DoesNotContain(record, second.GetListXml());
                // A line on the host's stdin makes it end; the wait is capped at ten seconds.
                host.StandardInput.WriteLine();
                host.WaitForExit(10000);
            }
        }
    }
}
