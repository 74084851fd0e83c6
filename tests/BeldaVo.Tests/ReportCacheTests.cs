using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BeldaVo.Report_Cache;
using Xunit;

namespace BeldaVo.Tests
{
    /// <summary>
    /// The event file cache, through the program's own "/send".
    /// </summary>
    public class ReportCacheTests : TestBase
    {
        static readonly string Common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/MellaDor/IXVEVO Support Framework/";
        static readonly string Cee = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/MellaDor/IXVEVO Support Framework/cee/";
        static readonly string Cache = Common + "Logs/Cache/";
        static readonly string SendLog = Common + "Logs/Send/";
        static readonly string ConfigFile = Program.strProg + "/MellaDor/IXVEVO Support Framework/Resources/BeldaVoingConfig.xml";

        public ReportCacheTests()
        {
            Clear(Cee);
            Clear(Cache);
            Clear(SendLog);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        }

        static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        static string Event(string first, string second = "x")
        {
            return "<Events><A/><B/><C/><App idx=\"1\"><attribute value=\"" + first + "\"/><attribute value=\"" + second + "\"/></App></Events>";
        }

        static void Configure(params string[] apps)
        {
            Write(ConfigFile, "<Config>" + string.Concat(apps.Select(a => "<HPSFApplication>" + a + "</HPSFApplication>")) + "</Config>");
        }

        static string App(string name, int days)
        {
            return "<AppName>" + name + "</AppName><NbDayCache>" + days + "</NbDayCache><ThrottlePCT>100</ThrottlePCT>";
        }

        [Fact]
        public void SendMovesConfiguredEventFilesIntoTheirCache()
        {
            File.Copy(Path.Combine(Root, "src", "Resources", "BeldaVoingConfig.xml"), ConfigFile, true);
            Write(Cee + "one.cee", Event("sampleapp"));
            Write(Cee + "two.cee", Event("0", "OTHERAPP"));
            Write(Cee + "stranger.cee", Event("Stranger"));
            Write(Cee + "plain.cee", "not xml");
            Write(SendLog + "one.cee", Event("sampleapp"));

            Run("BeldaVo.exe", "/send");

            Assert.Equal(new[] { "one.cee" }, Files(Cache + "SampleApp"));
            Assert.Equal(new[] { "two.cee" }, Files(Cache + "OtherApp"));
            Assert.Equal(new[] { "plain.cee", "stranger.cee" }, Files(Cee));
            Assert.Equal(new[] { "one_cache.cee" }, Files(SendLog));
        }

        [Fact]
        public void SendMergesACacheOlderThanItsDays()
        {
            Configure(App("AppOne", 1), App("AppTwo", 5));
            foreach (string name in new[] { "f1.cee", "f2.cee", "f3.cee" })
            {
                Write(Cache + "AppOne/" + name, Event("AppOne"));
            }
            Write(Cache + "AppOne/broken.cee", "not xml");
            Write(Cache + "AppOne/short.cee", "<Events><A/></Events>");
            Write(Cache + "AppTwo/old.cee", Event("AppTwo"));
            Directory.SetLastWriteTime(Cache + "AppOne", DateTime.Now.AddDays(-3));
            Directory.SetLastWriteTime(Cache + "AppTwo", DateTime.Now.AddDays(-2));
            Write(Cee + "late.cee", Event("AppOne"));
            Write(Cee + "new.cee", Event("AppTwo"));

            Run("BeldaVo.exe", "/send");

            Assert.False(Directory.Exists(Cache + "AppOne"));
            Assert.Equal(new[] { "new.cee", "old.cee" }, Files(Cache + "AppTwo"));
            string merged = Files(Cee).Single(n => n != "late.cee");
            byte[] bytes = File.ReadAllBytes(Cee + merged);
            Assert.Equal(new CRC32Util().getCRC32(bytes) + ".cee", merged);
            Assert.Equal(bytes, File.ReadAllBytes(SendLog + merged));
            XElement[] apps = XDocument.Load(Cee + merged).Root.Elements("App").ToArray();
            Assert.Equal(new[] { "1", "4", "5" }, apps.Select(a => a.LastAttribute.Value));
        }

        [Fact]
        public void AnInvalidEntryEndsTheConfiguration()
        {
            foreach (string invalid in new[] { App("Broken", 0), App("", 1) })
            {
                Clear(Cee);
                Configure(App("AppOne", 1), invalid, App("AppTwo", 1));
                Write(Cee + "a.cee", Event("AppOne"));
                Write(Cee + "b.cee", Event("AppTwo"));

                Run("BeldaVo.exe", "/send");

                Assert.Equal(new[] { "a.cee" }, Files(Cache + "AppOne"));
                Assert.Equal(new[] { "b.cee" }, Files(Cee));
                Clear(Cache);
            }
        }
    }
}
