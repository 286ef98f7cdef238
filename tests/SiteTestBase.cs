using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SslCertServiceIISCom.Tests
{
    /// <summary>
    /// SslCertServiceIIS shares process-wide state: the current directory that the IIS stand-in reads
    /// applicationHost.config from, the process directory's Config/Backup/Backup.xml and the machine
    /// certificate store. Its tests therefore run one at a time.
    /// </summary>
    [CollectionDefinition("SslCertServiceIIS", DisableParallelization = true)]
    public class SslCertServiceIISCollection
    {
    }

    /// <summary>
    /// Each test gets its own applicationHost.config in a temporary current directory, and the
    /// process directory gets what the installer puts there: Backup.xml and the RunLog folder.
    /// </summary>
    [Collection("SslCertServiceIIS")]
    public abstract class SiteTestBase : IDisposable
    {
        protected const string OldHash = "0123456789ABCDEF0123456789ABCDEF01234567";

        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected static readonly string BackupXml = NSPathTool.PathTool.GetCurProcessDir() + "Config\\Backup\\Backup.xml";

        protected SiteTestBase()
        {
            string processDir = NSPathTool.PathTool.GetCurProcessDir();
            Directory.CreateDirectory(processDir + "Config\\Backup");
            Directory.CreateDirectory(processDir + "RunLog");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Backup", "Backup.xml"), BackupXml, true);
            Directory.CreateDirectory(directory);
            Environment.CurrentDirectory = directory;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(directory, true);
        }

        protected static string Site(string name, bool started, params string[] bindings)
        {
            return string.Format(
                "<site name=\"{0}\"{1}><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"/var/www/{0}\" /></application><bindings>{2}</bindings></site>",
                name, started ? "" : " serverAutoStart=\"false\"", string.Concat(bindings));
        }

        protected static string Binding(string protocol, string bindingInformation, string certificateHash = null)
        {
            return string.Format("<binding protocol=\"{0}\" bindingInformation=\"{1}\"{2} />", protocol, bindingInformation,
                certificateHash == null ? "" : " certificateHash=\"" + certificateHash + "\"");
        }

        protected static void WriteConfig(params string[] sites)
        {
            File.WriteAllText("applicationHost.config",
                "<configuration><system.applicationHost><sites>" + string.Concat(sites) + "</sites></system.applicationHost></configuration>");
        }

        /// <summary>
        /// The default site: localhost on http and on https with OldHash, and a catch-all http binding.
        /// </summary>
        protected static void WriteDefaultConfig(bool withCatchAll = true)
        {
            WriteConfig(Site("Default", true,
                Binding("http", "*:80:localhost"),
                Binding("https", "*:443:localhost", OldHash),
                withCatchAll ? Binding("http", "*:80:") : ""));
        }

        /// <summary>
        /// Host and certificateHash of each https binding on 443 in the written configuration.
        /// </summary>
        protected static Dictionary<string, string> HttpsBindings()
        {
            return XDocument.Load("applicationHost.config").Descendants("binding")
                .Where(b => (string)b.Attribute("protocol") == "https" && ((string)b.Attribute("bindingInformation")).Contains(":443:"))
                .ToDictionary(b => ((string)b.Attribute("bindingInformation")).Split(':')[2], b => (string)b.Attribute("certificateHash"));
        }

        protected static SslCertServiceIIS ListedService()
        {
            SslCertServiceIIS service = new SslCertServiceIIS();
            service.Initialize("https://ca.test");
            string sitesAddr;
            service.GetSitesInfo(out sitesAddr);
            return service;
        }
    }
}
