using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Xunit;

namespace SslCertServiceIISCom.Tests
{
    public class SslCertServiceIISTests : SiteTestBase
    {
        [Fact]
        public void Initialize_NeedsAServerAddress()
        {
            WriteDefaultConfig();
            SslCertServiceIIS service = new SslCertServiceIIS();
            service.Initialize("https://ca.test");
            // One Initialize and UnInitialize cycle succeeds first, so the only cause of the later
            // failure is the empty address.
            service.UnInitialize();

            Assert.Throws<COMException>(() => service.Initialize(""));
            Assert.Equal(StateCode.InvalidParam, service.GetStateMsg());
        }

        [Fact]
        public void GetSitesInfo_ListsHostsOfStartedSitesOnTheTwoPortsOnce()
        {
            WriteConfig(
                Site("A", true, Binding("http", "*:80:a.test"), Binding("https", "*:443:a.test", OldHash), Binding("http", "*:8080:other.test")),
                Site("B", true, Binding("http", "*:80:a.test"), Binding("https", "127.0.0.1:443:b.test", OldHash)),
                Site("C", false, Binding("http", "*:80:c.test")));
            SslCertServiceIIS service = new SslCertServiceIIS();
            service.Initialize("https://ca.test");

            string sitesAddr;
            service.GetSitesInfo(out sitesAddr);

            List<string> hosts;
            DataConvert.JsonToSitesAddr(sitesAddr, out hosts);
            Assert.Equal(new[] { "a.test", "b.test" }, hosts);
        }

        [Fact]
        public void BindCertToSite_BindsOneNewCertificateOnHttpsAndBacksUpTheListing()
        {
            WriteDefaultConfig();
            SslCertServiceIIS service = ListedService();

            service.BindCertToSite("{\"sitesAddr\":[\"localhost\",\"127.0.0.1\"]}", 0);

            Dictionary<string, string> https = HttpsBindings();
            Assert.Equal(new[] { "127.0.0.1", "localhost" }, https.Keys.OrderBy(h => h));
            Assert.Single(https.Values.Distinct());
            // Forty hex characters are a 20-byte hash, and it must differ from OldHash, so a new
            // certificate is bound.
            Assert.Equal(40, https["localhost"].Length);
            Assert.NotEqual(OldHash, https["localhost"]);
            int year, month, day;
            service.GetCertExpireTime(out year, out month, out day);
            // Only the date is compared, so the time of day of the bind does not matter.
            Assert.Equal(DateTime.Now.AddDays(90).Date, new DateTime(year, month, day));
            uint taskStep;
            service.GetTaskStep(out taskStep);
            Assert.Equal(5u, taskStep);
            XElement operate = XDocument.Load(BackupXml).Root.Elements("operate").Single();
            Assert.Equal("localhost", (string)operate.Attribute("siteAddr"));
            // The single operate entry stores OldHash as decimal bytes. Hex 01 23 45 67 89 AB CD
            // EF becomes 1,35,69,103,137,171,205,239, repeated over its 20 bytes.
            Assert.Equal("1,35,69,103,137,171,205,239,1,35,69,103,137,171,205,239,1,35,69,103", (string)operate.Attribute("certHash"));
        }

        [Fact]
        public void RestoreWeb_BringsBackTheOldHttpsBindings()
        {
            WriteDefaultConfig();
            ListedService().BindCertToSite("{\"sitesAddr\":[\"localhost\",\"127.0.0.1\"]}", 0);

            ListedService().RestoreWeb();

            Dictionary<string, string> https = HttpsBindings();
            Assert.Equal(new[] { "localhost" }, https.Keys);
            Assert.Equal(OldHash, https["localhost"]);
        }

        [Fact]
        public void RestoreWeb_FailsWhenTheCommitFails_EvenForAnEntryWithoutHash()
        {
            WriteDefaultConfig();
            // A hand-written backup with one entry that has an empty siteAddr and an empty
            // certHash replaces the installed Backup.xml.
            File.WriteAllText(BackupXml, "<config><operate type=\"addSite\" site=\"Default\" protocol=\"https\" siteAddr=\"\" ipAddr=\"0.0.0.0\" port=\"443\" certHash=\"\" /></config>");
            SslCertServiceIIS service = ListedService();
            // The listing has read applicationHost.config; a folder in its place makes the commit fail.
            File.Delete("applicationHost.config");
            Directory.CreateDirectory("applicationHost.config");

            Assert.Throws<COMException>(() => service.RestoreWeb());
        }

        [Fact]
        public void GetSitesInfo_RefusesANamedHttpsHostWithoutCertificate()
        {
            // An https binding on 443 with a named host but no certificateHash makes the listing
            // fail with GetCertHashError.
            WriteConfig(Site("A", true, Binding("https", "*:443:a.test")));
            SslCertServiceIIS service = new SslCertServiceIIS();
            service.Initialize("https://ca.test");

            string sitesAddr;
            Assert.Throws<COMException>(() => service.GetSitesInfo(out sitesAddr));
            Assert.Equal(StateCode.GetCertHashError, service.GetStateMsg());
        }

        /// <summary>
        /// Three refusals are checked. The conflict case runs without the catch-all http binding,
        /// 21 addresses are too many, and a single empty address is not a valid domain. The
        /// messages are compared verbatim with the service's text.
        /// </summary>
        [Theory]
        [InlineData(false, "[\"localhost\",\"127.0.0.1\"]", "input site addr confilict.")]
        [InlineData(true, "[\"127.0.0.1\",\"127.0.0.2\",\"127.0.0.3\",\"127.0.0.4\",\"127.0.0.5\",\"127.0.0.6\",\"127.0.0.7\",\"127.0.0.8\",\"127.0.0.9\",\"127.0.0.10\",\"127.0.0.11\",\"127.0.0.12\",\"127.0.0.13\",\"127.0.0.14\",\"127.0.0.15\",\"127.0.0.16\",\"127.0.0.17\",\"127.0.0.18\",\"127.0.0.19\",\"127.0.0.20\",\"127.0.0.21\"]", "Too many domain names")]
        [InlineData(true, "[\"\"]", "no valid domain or no valid input domain.")]
        public void BindCertToSite_RefusesAndLeavesTheBindings(bool withCatchAll, string sitesAddr, string message)
        {
            WriteDefaultConfig(withCatchAll);
            SslCertServiceIIS service = ListedService();

            Assert.Throws<COMException>(() => service.BindCertToSite("{\"sitesAddr\":" + sitesAddr + "}", 0));

            Assert.Equal(message, service.GetStateMsg());
            // After each refusal, localhost still carries OldHash, so nothing was written.
            Assert.Equal(OldHash, HttpsBindings()["localhost"]);
        }
    }

    public class DataConvertTests
    {
        [Fact]
        public void SitesAddrJson_ReadsBackTheSameList()
        {
            // The empty entry checks that blank addresses survive the round trip in place.
            List<string> sitesAddr = new List<string> { "a.test", "", "www.b.test" };

            List<string> readBack;
            DataConvert.JsonToSitesAddr(DataConvert.SitesAddrToJson(sitesAddr), out readBack);

            Assert.Equal(sitesAddr, readBack);
        }
    }

    public class VersionTests
    {
        [Fact]
        public void BuildTimes_GiveTheLibrarysBuildDay_AndRefuseANonPeFile()
        {
            string library = typeof(SslCertServiceIIS).Assembly.Location;
            // The file's last write day stands for the build day, and only dates are compared, so
            // the time of day is ignored.
            DateTime buildDay = File.GetLastWriteTime(library).Date;
            PeParser.Version version = new PeParser.Version();

            Assert.Equal(buildDay, version.GetPe32Time(library).Date);
            Assert.Equal(buildDay, version.GetAssemblyVersionTime(library).Date);

            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a program");
            // Assert.Throws requires exactly Exception, not a subtype. The temporary file is
            // deleted before the message is checked.
            Exception error = Assert.Throws<Exception>(() => version.GetPe32Time(text));
            File.Delete(text);
            Assert.Equal("invalid pe file", error.Message);
        }
    }
}
