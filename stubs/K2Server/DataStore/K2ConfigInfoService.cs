// Stand-in for the K2ConfigInfoService data store of the K2 system's service host (a server that is
// not here). It serves Services.Contracts' IK2ConfigDataStore contract over BasicHttpBinding on
// http://127.0.0.1:8735/K2ConfigInfoService/DataStore and keeps the files in a folder:
//   K2ConfigInfoService.exe [folder]      (default: station/datastore under the working folder)
using System;
using System.IO;
using System.ServiceModel;
using System.Xml;
using Atlas.SoftwareConfiguration.Services.Contracts;

namespace K2ConfigInfoService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class DataStore : IK2ConfigDataStore
    {
        // the SAN list as the last resync sent it (K2Config.xml's Settings/KnownSystems)
        const string SanListFile = "K2Config.xml";
        readonly string folder;

        public DataStore(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        string PathOf(string fileName)
        {
            return Path.Combine(folder, Path.GetFileName(fileName));
        }

        public void SaveK2ConfigData(string fileName, string xmlDataString)
        {
            File.WriteAllText(PathOf(fileName), xmlDataString);
            Console.WriteLine("saved {0}", fileName);
        }

        public string RetrieveK2ConfigData(string fileName)
        {
            string path = PathOf(fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // The SAN's file is found through its name in the SAN list; the list entry goes with it.
        public void RemoveK2ConfigData(string sanId)
        {
            XmlDocument list = LoadSanList();
            if (list == null)
                return;
            XmlElement san = list.SelectSingleNode("/Settings/KnownSystems/System[@UniqueId='" + sanId.Replace("'", "") + "']") as XmlElement;
            if (san == null)
                return;
            File.Delete(PathOf(san.GetAttribute("Name") + ".xml"));
            san.ParentNode.RemoveChild(san);
            list.Save(PathOf(SanListFile));
            Console.WriteLine("removed {0}", sanId);
        }

        // addOnly adds the systems not yet listed; otherwise the sent list replaces the stored one.
        public void ResyncSANList(string xmlData, bool addOnly)
        {
            XmlDocument sent = new XmlDocument();
            sent.LoadXml(xmlData);
            XmlDocument list = addOnly ? LoadSanList() : null;
            if (list == null)
            {
                list = sent;
            }
            else
            {
                XmlNode known = list.SelectSingleNode("/Settings/KnownSystems");
                foreach (XmlElement san in sent.SelectNodes("/Settings/KnownSystems/System"))
                {
                    if (known.SelectSingleNode("System[@UniqueId='" + san.GetAttribute("UniqueId").Replace("'", "") + "']") == null)
                        known.AppendChild(list.ImportNode(san, true));
                }
            }
            list.Save(PathOf(SanListFile));
            Console.WriteLine("resynced the SAN list ({0})", addOnly ? "add only" : "overwrite");
        }

        XmlDocument LoadSanList()
        {
            if (!File.Exists(PathOf(SanListFile)))
                return null;
            XmlDocument list = new XmlDocument();
            list.Load(PathOf(SanListFile));
            return list.SelectSingleNode("/Settings/KnownSystems") == null ? null : list;
        }

        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine("station", "datastore");
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = 5 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 5 * 1024 * 1024;
            ServiceHost host = new ServiceHost(new DataStore(Path.GetFullPath(folder)));
            host.AddServiceEndpoint(typeof(IK2ConfigDataStore), binding, "http://127.0.0.1:8735/K2ConfigInfoService/DataStore");
            host.Open();
            Console.WriteLine("K2ConfigInfoService data store on http://127.0.0.1:8735/K2ConfigInfoService/DataStore, files in {0}", Path.GetFullPath(folder));
            Console.WriteLine("Press Enter to close...");
            // without a console (started in the background) it runs until killed
            if (Console.ReadLine() == null)
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            host.Close();
        }
    }
}
