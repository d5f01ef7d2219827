using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using IxmeZo.K2.ServiceCenter;
using Microsoft.Win32;
using Xunit;

namespace K2Tools.Tests
{
    // K2ServiceCenter: the settings window, driven as a user would, with every dialog it
    // opens answered by the test.
    // CatchServerObj and HotK2BinObj read the same C:\profile\config files in the working folder.
    [Collection("C:\\profile\\config")]
    public class ServiceCenterTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Any).GetValue(o);
        }

        static object Call(object o, string name, params object[] args)
        {
            Type type = o as Type ?? o.GetType();
            return type.GetMethod(name, Any).Invoke(o is Type ? null : o, args.Length == 0 ? null : args);
        }

        // Pages behind a refused licence can't be shown, so their buttons are pressed by calling
        // their click handlers.
        static void Click(object form, string handler)
        {
            Call(form, handler, null, EventArgs.Empty);
        }

        // Runs act while a timer answers each modal dialog: message boxes get reply(text) and
        // their texts are returned; other forms are filled and answered by fill. Forms of other
        // threads (other tests) are left alone.
        static List<string> Answering(Action act, Func<string, DialogResult> reply, Func<Form, DialogResult> fill = null)
        {
            List<string> messages = new List<string>();
            HashSet<Form> seen = new HashSet<Form>();
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form f in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    if (f.InvokeRequired || !f.Modal || !f.Visible || !seen.Add(f))
                        continue;
                    FieldInfo text = f.GetType().GetField("msgbox_text", Any);
                    if (text != null)
                    {
                        messages.Add((string)text.GetValue(f));
                        f.DialogResult = reply((string)text.GetValue(f));
                    }
                    else
                    {
                        f.DialogResult = fill(f);
                    }
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            return messages;
        }

        // C:\profile\config\<name> as the code names it. Under MONO_IOMAP a file opens from the
        // folders C:/profile/config while File.Exists looks for the flat name, so that links to it.
        static string ProfileConfig(string name)
        {
            string path = "C:\\profile\\config\\" + name;
            Directory.CreateDirectory("C:/profile/config");
            System.Diagnostics.Process.Start("ln", "-sfn \"C:/profile/config/" + name + "\" \"" + path + "\"").WaitForExit();
            return path;
        }

        // The write filter stand-in, linked into the working folder where the program looks for
        // FBWFMGR.exe under Mono, with its state (current and next session).
        static string WriteFilter(string current, string next)
        {
            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/Windows/Tools/FBWFMGR");
            System.Diagnostics.Process.Start("ln", "-sfn \"" + Path.GetFullPath(tool) + "\" FBWFMGR.exe").WaitForExit();
            string state = Path.Combine(Environment.GetEnvironmentVariable("K2_STATION") ?? ".", "FBWF/state");
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            File.WriteAllText(state, current + " " + next + "\n");
            return state;
        }

        // The service file of the ServiceController and WMI stand-ins for "IxmeZo Import Service".
        static string ImportService(string lines)
        {
            string station = Environment.GetEnvironmentVariable("K2_STATION") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../station");
            string file = Path.Combine(station, "services/IxmeZo Import Service");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, lines);
            return file;
        }

        static RegistryKey HotBinKey(string source)
        {
            RegistryKey k = Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\HotBin");
            k.SetValue("Enable", 1);
            k.SetValue("SrcBin", source);
            k.SetValue("DstBin", "V:\\IMPORTS");
            k.SetValue("DelInterval", 604800);
            k.SetValue("PollInterval", 10);
            k.SetValue("QTImportDelay", 20);
            return k;
        }

        // Types text into a number box key by key: each key changes the text of its edit box.
        static void Type(MainForm form, string box, string text)
        {
            TextBox edit = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TextBox>(Get<NumericUpDown>(form, box).Controls));
            for (int i = 1; i <= text.Length; i++)
                edit.Text = text.Substring(0, i);
        }

        static MainForm Open()
        {
            Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group").Close();
            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        // Start-up gate: only the current session's filter state counts.
        [Fact]
        public void WriteFilterGateReadsTheCurrentSession()
        {
            WriteFilter("enabled", "disabled");
            Assert.True((bool)Call(typeof(MainForm), "WriteFilterIsEnabled"));
            WriteFilter("disabled", "enabled");
            Assert.False((bool)Call(typeof(MainForm), "WriteFilterIsEnabled"));
        }

        // HotBin: the page loads the key, Apply saves it as typed (days back to seconds), leaves
        // the pages never opened alone, sets the import service to start automatically, restarts
        // it and turns the write filter on for the next session.
        [Fact]
        public void HotBinApplySavesAndRestartsTheImportService()
        {
            string state = WriteFilter("disabled", "disabled");
            string service = ImportService("State=Stopped\nStartMode=Manual\n");
            HotBinKey("V:\\IMPORTS").Close();
            Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\XmlImport").SetValue("Enable", 1);
            MainForm form = Open();
            Get<TabControl>(form, "tabCtrl").SelectedIndex = 1;
            Assert.True(Get<CheckBox>(form, "HotBinCheckBox").Checked);
            Assert.Equal(7m, Get<NumericUpDown>(form, "hotbinCleanFreq").Value);
            Assert.Equal(20m, Get<NumericUpDown>(form, "qtImportDelay").Value);

            Get<TextBox>(form, "dstHotbin").Text = "V:\\Clips";
            Type(form, "hotbinCleanFreq", "12");
            Type(form, "hotbinCheckFreq", "45");
            List<string> said = Answering(() => Get<Button>(form, "ApplyAllChangesButton").PerformClick(), m => DialogResult.Cancel);
            Assert.Single(said);
            Assert.StartsWith("All configuration settings are saved", said[0]);
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\HotBin"))
            {
                Assert.Equal("V:\\Clips", k.GetValue("DstBin"));
                Assert.Equal(1036800, k.GetValue("DelInterval"));
                Assert.Equal(45, k.GetValue("PollInterval"));
                Assert.Equal(1, k.GetValue("Enable"));
            }
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\XmlImport").GetValue("Enable"));
            Assert.Contains("StartMode=Auto", File.ReadAllText(service));
            Assert.Contains("State=Running", File.ReadAllText(service));
            Assert.Equal("disabled enabled", File.ReadAllText(state).Trim());
            form.Close();
        }

        // HotBin with a source on a remote share: Apply asks for the account in UserInfoForm and
        // the import service runs as that account.
        [Fact]
        public void NetworkSourceAsksForTheServiceAccount()
        {
            WriteFilter("disabled", "disabled");
            string service = ImportService("State=Running\nStartName=LocalSystem\n");
            HotBinKey("\\\\nas\\media\\in").Close();
            MainForm form = Open();
            Get<TabControl>(form, "tabCtrl").SelectedIndex = 1;
            Answering(() => Get<Button>(form, "ApplyAllChangesButton").PerformClick(), m => DialogResult.Cancel, f =>
            {
                Assert.IsType<Credentials.UserInfoForm>(f);
                Get<TextBox>(f, "tbxUserName").Text = "ingest";
                Get<TextBox>(f, "tbxPassword").Text = "secret";
                Get<TextBox>(f, "tbxDomain").Text = "NAS";
                return DialogResult.OK;
            });
            Assert.Contains("StartName=NAS\\ingest", File.ReadAllText(service));
            Assert.Equal("\\\\nas\\media\\in", Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\HotBin").GetValue("SrcBin"));
            form.Close();
        }

        [Fact]
        public void LicensedTabsAreRefusedAndDisabled()
        {
            MainForm form = Open();
            TabControl tabs = Get<TabControl>(form, "tabCtrl");
            string[] boxes = { "MelletorCheckBox", "DGCheckBox", "XmlImportCheckBox", "P2ImportCheckBox", "hotK2BinCheckbox" };
            for (int page = 2; page <= 6; page++)
            {
                CheckBox box = Get<CheckBox>(form, boxes[page - 2]);
                box.Checked = true;
                List<string> asked = Answering(() => tabs.SelectedIndex = page, m => DialogResult.No);
                Assert.Single(asked);
                Assert.Contains("is not licensed", asked[0]);
                Assert.False(box.Enabled);
                Assert.False(box.Checked);
            }
            form.Close();
        }

        // Behind the licence check: each registry page loads its key and saves it back as typed,
        // and Melletor's Enable comes back as 1 once the page is enabled again.
        [Theory]
        [InlineData("MelletorBin", "LoadMelleTorConfig", "SaveMelletorSettings", "MelletorCheckBox", "tbxSrcDir", "tbxDstBin", "melletorCheckFreq")]
        [InlineData("XmlImport", "LoadXmlImportConfig", "SaveXmlImportSettings", "XmlImportCheckBox", "tbxXmlSrcDir", "tbxXmlDstBin", "xmlCheckFreq")]
        [InlineData("P2Import", "LoadP2ImportConfig", "SaveP2ImportSettings", "P2ImportCheckBox", "tbxP2SrcDir", "tbxP2DstBin", "p2CheckFreq")]
        public void RegistryPageLoadsAndSaves(string key, string load, string save, string enable, string src, string dst, string poll)
        {
            string source = "V:\\" + key;
            Directory.CreateDirectory(source);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\" + key))
            {
                k.SetValue("Enable", 0);
                k.SetValue("SrcBin", source);
                k.SetValue("DstBin", "V:\\default");
                k.SetValue("PollInterval", 12);
                k.SetValue("DelInterval", 3);
            }
            MainForm form = Open();
            Call(form, load);
            Assert.False(Get<CheckBox>(form, enable).Checked);
            Assert.Equal(source, Get<TextBox>(form, src).Text);
            Assert.Equal(12m, Get<NumericUpDown>(form, poll).Value);

            Get<CheckBox>(form, enable).Checked = true;
            Get<TextBox>(form, dst).Text = "V:\\Imported";
            Type(form, poll, "45");
            Type(form, poll.Replace("Check", "Clean"), "12");
            Assert.Empty(Answering(() => Call(form, save), m => DialogResult.OK));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\" + key))
            {
                Assert.Equal(1, k.GetValue("Enable"));
                Assert.Equal("V:\\Imported", k.GetValue("DstBin"));
                Assert.Equal(45, k.GetValue("PollInterval"));
                Assert.Equal(12, k.GetValue("DelInterval"));
            }
            form.Close();
        }

        // Behind the licence check: the DG page lists the servers of the file CatchServerObj reads,
        // adds one through NewServerForm and writes the list, bins and capacity back.
        [Fact]
        public void DGPageAddsAServerThroughNewServerForm()
        {
            string file = ProfileConfig("CatchServerMonitorConfig.xml");
            File.WriteAllText(file, "<Config><Systems><System><Address>localhost:8080</Address><Type>DG System</Type></System></Systems>" +
                "<K2><CatchServerBin>DG</CatchServerBin><ShallowCopyBin>DG_Tracking</ShallowCopyBin><Capacity>120</Capacity></K2></Config>");
            MainForm form = Open();
            Call(form, "LoadDGConfig");
            ListView servers = Get<ListView>(form, "catchServerList");
            Assert.Single(servers.Items);
            Assert.Equal("V:\\DG", Get<TextBox>(form, "dstBinTxb").Text);

            Answering(() => Click(form, "addBtn_Click"), m => DialogResult.OK, f =>
            {
                Get<TextBox>(f, "tbxAddress").Text = "localhost:8081";
                Get<ComboBox>(f, "cbxType").SelectedItem = "Vyvx System";
                return DialogResult.OK;
            });
            Get<TextBox>(form, "maxHoursTxb").Text = "50";
            Assert.Empty(Answering(() => Call(form, "SaveDGSettings"), m => DialogResult.OK));

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(file);
            Assert.Equal("localhost:8080 DG System|localhost:8081 Vyvx System", string.Join("|",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Xml.XmlNode>(doc.SelectNodes("//System")), n => n["Address"].InnerText + " " + n["Type"].InnerText)));
            Assert.Equal("DG", doc.SelectSingleNode("//K2/CatchServerBin").InnerText);
            Assert.Equal("50", doc.SelectSingleNode("//K2/Capacity").InnerText);

            Get<CheckBox>(form, "DGCheckBox").Checked = false;                 // DG is turned off
            Assert.Empty(Answering(() => Call(form, "SaveDGSettings"), m => DialogResult.OK));
            Assert.Empty(Answering(() => Call(form, "LoadDGConfig"), m => DialogResult.OK));
            Assert.False(Get<CheckBox>(form, "DGCheckBox").Checked);
            form.Close();
        }

        // Behind the licence check: the HotBinExport page lists the rules of the file HotK2BinObj reads,
        // adds one through ExportRuleForm (one rule per bin) and writes them back.
        [Fact]
        public void HotBinExportAddsARuleThroughExportRuleForm()
        {
            string file = ProfileConfig("HotBinExportConfig.xml");
            File.WriteAllText(file, "<Config><ExportRules><ExportRule><Source><Bin>V:/default</Bin><IncludeSubBins>1</IncludeSubBins><Criteria></Criteria></Source>" +
                "<Destination><Folder>F:\\Clips</Folder><Type>MXF</Type><Option></Option></Destination></ExportRule></ExportRules><StreamCount>2</StreamCount></Config>");
            MainForm form = Open();
            Call(form, "LoadHotK2BinConfig");
            ListView rules = Get<ListView>(form, "exportRuleList");
            Assert.Single(rules.Items);
            Assert.Equal(2m, Get<NumericUpDown>(form, "numStreamUD").Value);

            Get<CheckBox>(form, "hotK2BinCheckbox").Checked = true;
            foreach (string bin in new[] { "V:/news", "V:/NEWS" })
            {
                Answering(() => Click(form, "btnAdd_Click"), m => DialogResult.OK, f =>
                {
                    Get<TextBox>(f, "tbxBin").Text = bin;
                    Get<TextBox>(f, "tbxFolder").Text = "F:\\P2";
                    Get<ComboBox>(f, "cbxType").Text = "P2";
                    return DialogResult.OK;
                });
            }
            Assert.Equal(2, rules.Items.Count);
            Assert.Empty(Answering(() => Call(form, "SaveHotK2BinSettings"), m => DialogResult.OK));

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(file);
            Assert.Equal("V:/default F:\\Clips MXF 1|V:/news F:\\P2 P2 0", string.Join("|",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Xml.XmlNode>(doc.SelectNodes("//ExportRule")),
                    n => n["Source"]["Bin"].InnerText + " " + n["Destination"]["Folder"].InnerText + " " + n["Destination"]["Type"].InnerText + " " + n["Source"]["IncludeSubBins"].InnerText)));
            Assert.Equal("2", doc.SelectSingleNode("/Config/StreamCount").InnerText);
            form.Close();
        }

        // Start-up without HKLM\Software\IxmeZo Group: the program says so and exits. Run from Main
        // in a domain of its own whose registry (MONO_REGISTRY_PATH) is an empty folder.
        [Fact]
        public void StartWithoutTheGroupKeySaysSoAndExits()
        {
            Registry.LocalMachine.OpenSubKey("Software");
            AppDomain domain = AppDomain.CreateDomain("EmptyRegistry", null, AppDomain.CurrentDomain.SetupInformation);
            Starter starter;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "k2sc-" + Guid.NewGuid().ToString("N")));
            try
            {
                starter = (Starter)domain.CreateInstanceAndUnwrap(typeof(Starter).Assembly.FullName, typeof(Starter).FullName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
            }
            string[] said = starter.Start();
            AppDomain.Unload(domain);
            Assert.Single(said);
            Assert.StartsWith("You don't have enough priviledge", said[0]);
        }

        public class Starter : MarshalByRefObject
        {
            public Starter()
            {
                Registry.LocalMachine.OpenSubKey("Software");
            }

            public string[] Start()
            {
                return Answering(() => typeof(MainForm).GetMethod("Main", Any).Invoke(null, null),
                    m => m.Contains("write filter") ? DialogResult.Cancel : DialogResult.OK).ToArray();
            }
        }
    }
}
