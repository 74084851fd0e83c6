using System.IO;
using System.Linq;
using IXVEVO.SupportFramework.Common.Utilities;
using Xunit;

namespace BeldaVo.Tests
{
    /// <summary>
    /// Test mode's uploads, each through a fresh run of the example program, since UploadUtil
    /// keeps its state per process.
    /// </summary>
    public class TestModeTests : TestBase
    {
        static readonly string IISQueue = TestMode.IISFolder.Replace('\\', '/');
        static readonly string CeeQueue = TestMode.CeeFolder.Replace('\\', '/');
        static readonly string Machine = string.IsNullOrEmpty(CommonUtil.UUID) ? "UUID" : CommonUtil.UUID;
        static readonly string IISUploads = Path.Combine(Data, "IIS", Machine);

        public TestModeTests()
        {
            Clear(IISQueue);
            Clear(CeeQueue);
            SetTestMode("1");
        }

        static string Url(string html)
        {
            return Properties.Settings.Default.ReportServer + "helpandsupport/" + html + "?a=1&Send=1&Dt=" + Today + "&end";
        }

        [Fact]
        public void DeliveredReportIsAlsoStoredOverFtp()
        {
            StartServer();
            Run("SendReport.exe", "Delivered.html a=1");
            Assert.Single(Requests());
            string stored = Files(IISUploads).Single();
            Assert.Matches(@"^\d{8}-\d{6}_\d+\.rpt$", stored);
            Assert.Equal(Url("Delivered.html"), File.ReadAllText(Path.Combine(IISUploads, stored)));
        }

        [Fact]
        public void CachedReportIsUploadedOverFtp()
        {
            StartServer(httpPort: FreePort());
            Run("SendReport.exe", "Cached.html a=1");
            string rpt = Files(Offline).Single();
            Assert.Equal(File.ReadAllText(Path.Combine(Offline, rpt)), File.ReadAllText(Path.Combine(IISUploads, rpt)));
        }

        [Fact]
        public void WithoutFtpTheReportIsPostedOverHttp()
        {
            StartServer(ftpPort: FreePort());
            Run("SendReport.exe", "Posted.html a=1");
            Assert.Equal(Url("Posted.html"), File.ReadAllText(Path.Combine(IISUploads, Files(IISUploads).Single())));
        }

        [Fact]
        public void WithNoServerTheReportIsQueued()
        {
            Run("SendReport.exe", "Queued.html a=1");
            Assert.Equal(Files(Offline), Files(IISQueue));
            Assert.Single(Files(IISQueue));
        }

        /// <summary>
        /// A stuck file (a folder stands in its place on the server) fails and stays queued; the
        /// files listed after it are still sent.
        /// </summary>
        [Fact]
        public void FirstUploadOfAProcessSendsTheBacklog()
        {
            string[] stuck = { "stuck1.rpt", "stuck2.rpt" }, later = { "later1.rpt", "later2.rpt" };
            StartServer();
            foreach (string name in stuck)
            {
                Directory.CreateDirectory(Path.Combine(IISUploads, name));
            }
            foreach (string name in stuck.Concat(later))
            {
                File.WriteAllText(IISQueue + name, name);
            }
            File.WriteAllText(CeeQueue + "events.cee", "<Events/>");
            Run("SendReport.exe", "Backlog.html a=1");
            Assert.Equal("<Events/>", File.ReadAllText(Path.Combine(Data, "Vertica", Machine, "events.cee")));
            Assert.Empty(Files(CeeQueue));
            Assert.Equal(stuck, Files(IISQueue));
            Assert.All(later, name => Assert.Equal(name, File.ReadAllText(Path.Combine(IISUploads, name))));

            foreach (string name in stuck)
            {
                Directory.Delete(Path.Combine(IISUploads, name));
            }
            Run("SendReport.exe", "Backlog.html a=1");
            Assert.All(stuck, name => Assert.Equal(name, File.ReadAllText(Path.Combine(IISUploads, name))));
            Assert.Empty(Files(IISQueue));
        }

        [Fact]
        public void WithoutSendLogNothingIsUploaded()
        {
            SetTestMode("0");
            File.WriteAllText(IISQueue + "waiting.rpt", "waiting");
            StartServer();
            Run("SendReport.exe", "Quiet.html a=1");
            Assert.Single(Requests());
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Data, "IIS")));
            Assert.Single(Files(IISQueue));
        }
    }
}
