using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldaVo.Tests
{
    /// <summary>
    /// Points BeldaVo, in this process and in the programs the tests start, at the report server
    /// stand-in on two ports of 127.0.0.1, which each test starts when it needs it.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected static readonly int HttpPort, FtpPort;
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
        protected static readonly string Data = Path.Combine(Path.GetTempPath(), "beldavo-server");
        protected static readonly string Offline;
        protected static readonly string TestModeKey = @"Software\" + CommonUtil.Set64BitPath() + @"Velvito-Calmelix\HPSATest";
        private static readonly string Certificate = Path.Combine(Path.GetTempPath(), "beldavo-ftps.crt");
        private static readonly string Key = Path.ChangeExtension(Certificate, ".key");
        private Process _server;

        static TestBase()
        {
            HttpPort = FreePort();
            FtpPort = FreePort();
            Properties.Settings.Default["ReportServer"] = "http://127.0.0.1:" + HttpPort + "/";
            Properties.Settings.Default["FtpServer"] = "ftp://127.0.0.1:" + FtpPort + "/";
            foreach (string exe in new[] { "BeldaVo.exe", "SendReport.exe" })
            {
                string config = Path.Combine(Bin, exe + ".config");
                string text = Regex.Replace(File.ReadAllText(config), "<value>http[^<]*</value>", "<value>" + Properties.Settings.Default["ReportServer"] + "</value>");
                File.WriteAllText(config, Regex.Replace(text, "<value>ftp[^<]*</value>", "<value>" + Properties.Settings.Default["FtpServer"] + "</value>"));
            }
            Offline = ReportEngine.CacheFolder.Replace('\\', '/');
            // The stand-in's FTP requires TLS: a certificate for 127.0.0.1 that Mono trusts for
            // this user.
            if (!File.Exists(Certificate))
            {
                Exec("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout \"" + Key + "\" -out \"" + Certificate + "\"");
            }
            Exec("cert-sync", "--user \"" + Certificate + "\"");
        }

        protected TestBase()
        {
            Clear(Offline);
            Registry.LocalMachine.DeleteSubKeyTree(TestModeKey, false);
        }

        public virtual void Dispose()
        {
            StopServer();
            Registry.LocalMachine.DeleteSubKeyTree(TestModeKey, false);
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in with an empty data folder; another port than the configured one
        /// leaves that server down.
        /// </summary>
        protected void StartServer(int httpPort = 0, int ftpPort = 0)
        {
            httpPort = httpPort == 0 ? HttpPort : httpPort;
            ftpPort = ftpPort == 0 ? FtpPort : ftpPort;
            Clear(Data);
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("\"{0}\" {1} {2} \"{3}\" tester secret \"{4}\" \"{5}\"", Path.Combine(Root, "stubs", "report_server.py"), httpPort, ftpPort, Data, Certificate, Key)) { UseShellExecute = false, RedirectStandardError = true });
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginErrorReadLine();
            foreach (int port in new[] { httpPort, ftpPort })
            {
                WaitFor(() =>
                {
                    try
                    {
                        using (TcpClient client = new TcpClient("127.0.0.1", port)) { return true; }
                    }
                    catch (SocketException) { return false; }
                });
            }
        }

        protected void StopServer()
        {
            if (_server != null)
            {
                _server.Kill();
                _server.WaitForExit();
                _server = null;
            }
        }

        /// <summary>
        /// The stand-in's request log, one line a GET.
        /// </summary>
        protected static string[] Requests()
        {
            string log = Path.Combine(Data, "requests.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        protected static string[] Files(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        protected static void Clear(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
        }

        protected static string Today
        {
            get { return DateTime.UtcNow.ToString("yyyy-MM-dd"); }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Runs one of the built programs as its own process, as a user would, and checks it ends well.
        /// </summary>
        protected static void Run(string exe, string arguments)
        {
            Exec("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments);
        }

        private static void Exec(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        protected static void SetTestMode(string sendLog)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestModeKey))
            {
                key.SetValue("SendLog", sendLog);
                key.SetValue("ReportUser", "tester");
                key.SetValue("ReportPassword", "secret");
            }
        }
    }
}
