/*
 * Builds report URLs from a page name and a query and delivers each as a GET request, which counts
 * as sent when the server answers with success or 404; otherwise the URL is stored in an .rpt file
 * in the offline folder, named from a local timestamp and the URL's CRC32. SendCachedReport later
 * checks each stored file against the checksum in its name, switches Send=1 to Send=0, retries and
 * deletes what goes through. Dictionary overloads encode values into a query string and hand it
 * on; async overloads run the synchronous path on a background thread through Parameter. Every
 * synchronous send then makes sure the daily report task exists.
 */
using BeldaVo.Report_Cache;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common;
using System.IO;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BeldaVo
{
    /// <summary>
    /// class ReportEngine provides APIs to send reports.
    /// </summary>
    public class ReportEngine
    {
        /// <summary>
        /// Every report URL is this base followed by the page name and the query, so the
        /// ReportServer setting must include the scheme or CheckURLValid rejects every URL built
        /// from it.
        /// </summary>
        private static readonly string BASEURLHttps = Properties.Settings.Default.ReportServer + "helpandsupport/";
        /// <summary>
        /// Ends with a backslash, so cached file names are appended to it directly.
        /// </summary>
        public static string CacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
             + @"\MellaDor\IXVEVO Support Framework\Data\Offline\";
        /// <summary>
        /// Attached to ServicePointManager only while PingWebServer sends to an https URL.
        /// </summary>
        private static RemoteCertificateValidationCallback _callback;

        /// <summary>
        /// Exceptions are swallowed, so a folder that cannot be created makes later cache writes
        /// fail inside the callers' own catch blocks.
        /// </summary>
        static ReportEngine()
        {
            try
            {
                if (!CommonUtil.IsDebugLogInited)
                {
                    DebugLog.Init("BeldaVo", false, false);
                    CommonUtil.IsDebugLogInited = true;
                }
                CommonUtil.IsDebugLogInited = true;

                if (!Directory.Exists(CacheFolder))
                    Directory.CreateDirectory(CacheFolder);

                // The callback returns true only when the certificate check reports no SSL policy
                // errors.
                _callback = new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => errors == SslPolicyErrors.None);
            }
            catch { }
        }

        #region SendReport

        /// <summary>
        /// Send report synchronously.
        /// </summary>
        /// <param name="htmlName">The HTML file name, for example AboutHPSF.html.</param>
        /// <param name="reportData">A Dictionary list for report data, key is the parameter name, value is the parameter value, must be URL unescaped format.</param>
        public static void SendReport(string htmlName, Dictionary<string, string> reportData)
        {
            // Builds "?k1=v1&k2=v2" in dictionary order, encoding values but not keys, so {a: "x
            // y", b: "1"} becomes "?a=x+y&b=1". An empty dictionary returns without sending and
            // without the scheduled-task check that the other overload performs.
            if (string.IsNullOrEmpty(htmlName) || reportData == null)
                return;

            string stringData = "";
            bool first = true;
            foreach (var r in reportData)
            {
                if (first == true)
                {
                    stringData = stringData + "?" + r.Key + "=" + System.Web.HttpUtility.UrlEncode(r.Value);
                }
                else
                {
                    stringData = stringData + "&" + r.Key + "=" + System.Web.HttpUtility.UrlEncode(r.Value);
                }

                first = false;
            }

            if (string.IsNullOrEmpty(stringData))
                return;

            // The object cast selects the query overload rather than calling this one again.
            SendReport(htmlName, (object)stringData);       
        }
        /// <summary>
        /// Send report synchronously with HTTPS path
        /// </summary>
        /// <param name="htmlName">The HTML file name, for example AboutHPSF.html.</param>
        /// <param name="query">A string that formatted as a=Value&b=Value.</param>
        /// <example>SendReport("FLBBugReport.html", "?category=test&feedback=Test%20feedback%20text Content%20%20&SeverityLevel=9352441%20%20&release_installed_on=&os=Win8&Language=1&Country=33");</example>
        /// <returns>true if send successful, otherwise return false. return false doesn't mean the report was not sent, the report will be cached and resend later if network is not available or the backend was not online.</returns>
        /// 
        public static bool SendReport(string htmlName, object query)
        {
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("API is called: " + htmlName + query.ToString(), DebugLog.IndentType.None);
                // A query that is not a string skips every step and reaches the final
                // "return false".
                if (query is string)
                {
                    // Trace: "a=1&end" becomes "?a=1&end", loses the trailing "&end", gains
                    // "&Send=1" and "&Dt=" with the current UTC day as yyyy-MM-dd, and gets "&end"
                    // back at the very end. A query that already holds "&Send=" or "&Dt=" keeps
                    // its own values.
                    string tempQuery = query as string;

                    if (!tempQuery.StartsWith("?"))
                        tempQuery = "?" + tempQuery;

                    if (tempQuery.EndsWith("&end"))
                        tempQuery = tempQuery.Substring(0, tempQuery.Length - 4);

                    if (!tempQuery.Contains("&Send="))
                        tempQuery = tempQuery + "&Send=1";

                    // Add date to the query if 
                    if (!tempQuery.Contains("&Dt="))
                    {
                        string utcDate = DateTime.UtcNow.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                        tempQuery = tempQuery + "&Dt=" + System.Web.HttpUtility.UrlEncode(utcDate);
                    }

                    string url = BASEURLHttps + htmlName + tempQuery + "&end";
                    if (!CheckURLValid(url))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Invalid URL: " + url, DebugLog.IndentType.None);

                        return false;
                    }
                    // With no network, or with a server answer other than success or 404, the URL
                    // is stored in an .rpt file named from its CRC32 and false is returned.
                    // SendCachedReport recomputes that checksum from the file content, which is
                    // exactly this URL.
                    if (!NetworkInterface.GetIsNetworkAvailable() || !PingWebServer(url))
                    {
                        CRC32Util crc32util = new CRC32Util();
                        string name = GetFileName(crc32util.getCRC32(url));

                        // Cache report
                        File.WriteAllText(CacheFolder + name, url);
                        
                        AppSecurity.AddFileSecurity(CacheFolder + name, FileSystemRights.FullControl, AccessControlType.Allow);

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Generated .rpt file: " + CacheFolder + name, DebugLog.IndentType.None);
                        // When TestMode.SendLogKey is set, the cached file is also handed to
                        // UploadUtil for the TestMode.IIS target.
                        if (TestMode.SendLogKey)
                        {
                            UploadUtil ulpUtil = new UploadUtil(TestMode.IIS);
                            ulpUtil.UploadFile(CacheFolder + name);
                        }
                        return false;
                    }
                    else
                    {  // Post the report directly 
                        
                        // Success here means PingWebServer returned true, which includes a 404
                        // answer; the GET request made there is the delivery itself.
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Send report successful: " + url, DebugLog.IndentType.None);

                        if (TestMode.SendLogKey)
                        {
                            CRC32Util crc32util = new CRC32Util();
                            string name = GetFileName(crc32util.getCRC32(url));

                            UploadUtil ulpUtil = new UploadUtil(TestMode.IIS);
                            ulpUtil.UploadString(url, name);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in SendReport: " + ex.Message, DebugLog.IndentType.None);
            }
            finally
            {

                // Runs on every path, including an invalid URL, a non-string query and an
                // exception, so each call checks the scheduled task; an exception thrown by that
                // check reaches the caller.
                CreateReportTaskIfNeeded();
            }

            // This is reached only after an exception or with a non-string query, so the report
            // may have been neither sent nor cached.
            return false;
        }

        /// <summary>
        /// Names take the form yyyyMMdd-HHmmss_checksum.rpt in local time. When that name exists,
        /// times 10, 20 and so on up to 480 seconds earlier are tried in turn; the name for 490
        /// seconds earlier is returned without a check, and File.WriteAllText then overwrites any
        /// file of that name.
        /// </summary>
        private static string GetFileName(long checkSum)
        {
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + @"_" + checkSum + ".rpt";

            //In case the file exists with same name, try to change the file name. This won't happen normally, but just add protection.
            for (int i = 1; i < 50; i++)
            {
                if (!File.Exists(CacheFolder + name))
                {
                    break;
                }
                else
                    name = DateTime.Now.AddSeconds(10 * -i).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + @"_" + checkSum + ".rpt";
            }

            return name;
        }

        /// <summary>
        /// Send report asynchronously.
        /// </summary>
        /// <param name="htmlName">The HTML file name, for example AboutHPSF.html.</param>
        /// <param name="query">A string that formatted as a=Value&b=Value.</param>
        /// <example>SendReportAsync("FLBBugReport.html", "?category=test&feedback=Test%20feedback%20text Content%20%20&SeverityLevel=9352441%20%20&release_installed_on=&os=Win8&Language=1&Country=33");</example>
        public static void SendReportAsync(string htmlName, object query)
        {
            // A query that is not a string leaves tempQuery null, and StartsWith then throws
            // NullReferenceException on the caller's thread. The URL checked here has no Send, Dt
            // or end parts; the background SendReport rebuilds the URL from the original query.
            string tempQuery = query as string;

            if (!tempQuery.StartsWith("?"))
                tempQuery = "?" + tempQuery;

            string url = BASEURLHttps + htmlName + tempQuery;
            if (!CheckURLValid(url))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Invalid URL: " + url, DebugLog.IndentType.None);

                // Unlike the synchronous overloads, an invalid URL reaches the caller as an
                // exception rather than a false result.
                throw new Exception("Invalid URL");
            }
            // The method group binds to the private SendReport(object) overload, the only one
            // matching ParameterizedThreadStart. As a background thread it does not keep the
            // process alive, so a send still running at exit is cut off.
            Thread th = new Thread(SendReport);
            th.IsBackground = true;
            Parameter para = new Parameter { htmlNanme = htmlName, query = query };
            th.Start(para);
        }

        /// <summary>
        /// Send report asynchronously.
        /// </summary>
        /// <param name="htmlName">The HTML file name, for example AboutHPSF.html.</param>
        /// <param name="reportData">A Dictionary list for report data, key is the parameter name, value is the parameter value, must be URL unescaped format.</param>
        public static void SendReportAsync(string htmlName, Dictionary<string, string> reportData)
        {
            // Builds the query exactly as the synchronous dictionary overload does; an empty
            // dictionary returns without starting a thread.
            if (string.IsNullOrEmpty(htmlName) || reportData == null)
                return;

            string stringData = "";
            bool first = true;
            foreach (var r in reportData)
            {
                if (first == true)
                {
                    stringData = stringData + "?" + r.Key + "=" + System.Web.HttpUtility.UrlEncode(r.Value);
                }
                else
                {
                    stringData = stringData + "&" + r.Key + "=" + System.Web.HttpUtility.UrlEncode(r.Value);
                }

                first = false;
            }

            if (string.IsNullOrEmpty(stringData))
                return;

            SendReportAsync(htmlName, (object)stringData);
        }

        #endregion

        #region Core Methods
        /// <summary>
        /// Carries both arguments to the background thread in one object, since
        /// ParameterizedThreadStart passes only one.
        /// </summary>
        private class Parameter
        {
            public string htmlNanme { get; set; }
            public object query { get; set; }
        }

        /// <summary>
        /// Resends each cached .rpt file once per call, returning at once when no network is
        /// available. A file whose content no longer matches the checksum in its name is deleted, a
        /// delivered file is deleted, and a file whose send fails stays for the next call. An
        /// exception, such as an unreadable file, ends the loop for the remaining files.
        /// </summary>
        internal static void SendCachedReport()
        {

            if (!NetworkInterface.GetIsNetworkAvailable()) return;
            try
            {
                DirectoryInfo di;
                di = new DirectoryInfo(CacheFolder);
                if (!Directory.Exists(CacheFolder))
                    Directory.CreateDirectory(CacheFolder);
                FileSystemInfo[] m_files = di.GetFileSystemInfos();
                foreach (FileSystemInfo f in m_files)
                {
                    FileInfo file = f as FileInfo;
                    if (file != null)
                    {
                        string fileName = file.FullName;

                        if (fileName.EndsWith(".rpt"))
                        {
                            string content = File.ReadAllText(fileName);
                            CRC32Util crc32util = new CRC32Util();
                            if (String.Compare(crc32util.getCRC32(content).ToString(), GetCheckSumFromFileName(fileName)) != 0)   //Verify the file
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Fail to verify the checksum, delete file: " + fileName, DebugLog.IndentType.None);

                                try
                                {
                                    File.Delete(fileName);
                                    continue;
                                }
                                catch
                                {
                                    // Ignore
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Fail to delete file: " + fileName, DebugLog.IndentType.None);

                                    continue;
                                }
                            }

                            // Resent URLs carry Send=0 in place of every Send=1; the checksum
                            // check above used the text as stored.
                            content = content.Replace("Send=1", "Send=0");
                            if (PingWebServer(content))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Send report successfully, delete file: " + fileName, DebugLog.IndentType.None);

                                try
                                {
                                    File.Delete(fileName);
                                }
                                catch
                                {
                                    // Ignore
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Fail to delete file: " + fileName, DebugLog.IndentType.None);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in SendCachedReport: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Takes the text between the first underscore in the given string, which is the full path,
        /// and ".rpt", so a name ending in "_123456.rpt" gives "123456". A string without ".rpt"
        /// makes Remove throw and yields empty, which equals no checksum string.
        /// </summary>
        private static string GetCheckSumFromFileName(string fileName)
        {
            try
            {
                string fileNameWithoutCheckSum = fileName.Substring(fileName.IndexOf('_') + 1);
                return fileNameWithoutCheckSum.Remove(fileNameWithoutCheckSum.IndexOf(".rpt"));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the daily task that runs BeldaVo.exe with "/send", starting six hours from now.
        /// The task is recreated when it is missing or when its definition no longer points at this
        /// executable.
        /// </summary>
        private static void CreateReportTaskIfNeeded()
        {
            // Called from the finally block of both synchronous senders, so every send attempt
            // rechecks the task; nothing here catches exceptions.
            TaskScheduleManager tsch = new TaskScheduleManager();

            if (!tsch.DoesHPSATaskExist("IXVEVO Support Solutions Framework Report") || ReportTaskHasError())
            {

                string exePath = CommonUtil.WorkingDirectory + @"BeldaVo.exe";

                tsch.createTask(true, "IXVEVO Support Solutions Framework Report", "IXVEVO Support Solutions Framework Report", tsch.getLocalizedDateString(tsch.getLocalizedDate().AddHours(6)), tsch.getReportBitmask(), TaskTriggerType.Daily, exePath, "/send");
            }
        }

        /// <summary>
        /// The comparison ignores letter case, so a path differing only in case still counts as a
        /// match; empty definition text counts as an error.
        /// </summary>
        private static bool ReportTaskHasError()
        {
            TaskScheduleManager tsch = new TaskScheduleManager();

            string hpsaTaskXmlText = tsch.GetXmlText("IXVEVO Support Solutions Framework Report");

            string commonTaskExe = CommonUtil.WorkingDirectory + @"BeldaVo.exe";

            if (string.IsNullOrEmpty(hpsaTaskXmlText) ||
                !hpsaTaskXmlText.ToLowerInvariant().Contains(commonTaskExe.ToLowerInvariant()))
            {
                // exe path mistach
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Background thread entry for SendReportAsync; the bool result is discarded, and an
        /// argument that is not a Parameter does nothing.
        /// </summary>
        private static void SendReport(object para)
        {
            Parameter p = para as Parameter;
            if (p != null)
            {
                SendReport(p.htmlNanme, p.query);
            }
        }
        /// <summary>
        /// Sends a GET to the URL, HttpWebRequest's default method, with a 10-second timeout, no
        /// keep-alive and the default proxy. Any response without an exception, or a 404 error
        /// response, counts as delivered; other HTTP errors, timeouts and connection failures
        /// return false.
        /// </summary>
        private static bool PingWebServer(string url, NameValueCollection headers = null)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(url, DebugLog.IndentType.None);

            var request = (HttpWebRequest)WebRequest.Create(url);
            // ServicePointManager's callback is process-wide, so while attached it also applies to
            // other https requests made in the process at the same time.
            if (url.StartsWith("https"))
                ServicePointManager.ServerCertificateValidationCallback += _callback;
            request.KeepAlive = false;
            request.Proxy = WebRequest.DefaultWebProxy;
            request.Timeout = 10000;
            if (headers != null && headers.Count > 0)
            {
                // Each value of a multi-valued header is added as a separate entry.
                for (int i = 0; i < headers.Count; i++)
                {
                    string key = headers.GetKey(i);
                    var values = headers.GetValues(key);
                    foreach (var v in values)
                    {
                        request.Headers.Add(key, v);
                    }
                }
            }
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                return true;
            }
            catch (WebException ex)
            {
                // The error response is closed in finally.
                response = ex.Response;
                // A WebException with any other status falls through to return false without being
                // logged; only exceptions of other types are logged below.
                if (ex.Response != null && ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exeption in PingWebServer: " + ex.Message, DebugLog.IndentType.None);
            }
            finally
            {
                if (response != null)
                    response.Close();
                if (url.StartsWith("https"))
                    ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }
            return false;
        }
        /// <summary>
        /// Accepts only an absolute URI with an http or https scheme; "helpandsupport/a.html?x=1"
        /// fails because it is relative.
        /// </summary>
        public static bool CheckURLValid(string uriName)
        {
            Uri uriResult;
            return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }
        #endregion

        /// <summary>
        /// Send report synchronously with HTTPS path
        /// </summary>
        /// <param name="htmlName">The HTML file name, for example AboutHPSF.html.</param>
        /// <param name="query">A string that formatted as a=Value&b=Value.</param>
        /// <example>SendReportHttps("FLBBugReport.html", "?category=test&feedback=Test%20feedback%20text Content%20%20&SeverityLevel=9352441%20%20&release_installed_on=&os=Win8&Language=1&Country=33",null);</example>
        /// <returns>true if send successful, otherwise return false. return false doesn't mean the report was not sent, the report will be cached and resend later if network is not available or the backend was not online.</returns>
        /// 
        public static bool SendReportHttps(string htmlName, string query, NameValueCollection headers)
        {
            // Follows the same steps as SendReport(string, object), but takes the query as a
            // string and passes the headers to PingWebServer.
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("API is called: " + htmlName + query, DebugLog.IndentType.None);

                string tempQuery = query;

                // A null query throws here. The catch below then returns false without caching
                // anything.
                if (!tempQuery.StartsWith("?"))
                    tempQuery = "?" + tempQuery;

                if (tempQuery.EndsWith("&end"))
                    tempQuery = tempQuery.Substring(0, tempQuery.Length - 4);

                if (!tempQuery.Contains("&Send="))
                    tempQuery = tempQuery + "&Send=1";

                // Add date to the query if 
                if (!tempQuery.Contains("&Dt="))
                {
                    string utcDate = DateTime.UtcNow.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                    tempQuery = tempQuery + "&Dt=" + System.Web.HttpUtility.UrlEncode(utcDate);
                }

                string url = BASEURLHttps + htmlName + tempQuery + "&end";
                if (!CheckURLValid(url))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Invalid URL: " + url, DebugLog.IndentType.None);

                    return false;
                }
                if (!NetworkInterface.GetIsNetworkAvailable() || !PingWebServer(url, headers))
                {

                    CRC32Util crc32util = new CRC32Util();
                    string name = GetFileName(crc32util.getCRC32(url));
                    // The file holds only the URL, so the resend from SendCachedReport goes out
                    // without these headers.
                    File.WriteAllText(CacheFolder + name, url);
                    AppSecurity.AddFileSecurity(CacheFolder + name, FileSystemRights.FullControl, AccessControlType.Allow);

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Generated .rpt file: " + CacheFolder + name, DebugLog.IndentType.None);
                    if (TestMode.SendLogKey)
                    {
                        UploadUtil ulpUtil = new UploadUtil(TestMode.IIS);
                        ulpUtil.UploadFile(CacheFolder + name);
                    }
                    return false;
                }
                else
                {  // Post the report directly 

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Send report successful: " + url, DebugLog.IndentType.None);

                    if (TestMode.SendLogKey)
                    {
                        CRC32Util crc32util = new CRC32Util();
                        string name = GetFileName(crc32util.getCRC32(url));

                        UploadUtil ulpUtil = new UploadUtil(TestMode.IIS);
                        ulpUtil.UploadString(url, name);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in SendReport: " + ex.Message, DebugLog.IndentType.None);
            }
            finally
            {

                CreateReportTaskIfNeeded();
            }

            return false;
        }
    }
}
