/*
 * Sends report files or text to a per-machine folder on an FTP server over TLS. When that fails it
 * falls back to an HTTP multipart post, and then to a local queue folder. An instance fixes its
 * target as the FTP host, a root name and a machine id, and a static map shared by all instances
 * remembers which such folders are known to exist. The first upload that reaches the FTP path also
 * flushes the local backlog, once per process, through UploadFailedFiles, which builds new
 * instances and calls UploadFile again. After a WebException an instance retries once with no
 * proxy and keeps using no proxy from then on.
 */
using System;
using System.IO;
using System.Net;
using System.Management;
using System.Security.AccessControl;
using System.Text;
using System.Collections.Generic;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Collections.Specialized;

namespace BeldaVo
{
    internal class UploadUtil
    {
        /// <summary>
        /// Reports go here over FTP with TLS, under "&lt;root&gt;/&lt;UUID&gt;/" as built by the
        /// constructor.
        /// </summary>
        static readonly string HOST = Properties.Settings.Default.FtpServer;
        /// <summary>
        /// Keyed by the full base URL; an entry becomes true once a LIST or MKD on that folder has
        /// worked, and a false entry is retried on the next upload to that folder.
        /// </summary>
        static Dictionary<string, bool> _ServerForderCreated = new Dictionary<string, bool>();
        /// <summary>
        /// Set before the first backlog flush, so the uploads that the flush makes back through
        /// UploadFile do not start it again.
        /// </summary>
        static bool _UploadFailed = false;
        /// <summary>
        /// Guards UploadFailedFiles itself, so its body runs at most once per process whoever calls
        /// it.
        /// </summary>
        static bool _Uploaded = false;
        /// <summary>
        /// Decided once in the static constructor; when false, failed uploads are dropped instead
        /// of being queued.
        /// </summary>
        static bool isUploadFolderReady = false;
        /// <summary>
        /// Per instance; set by the first WebException and never cleared, so later uploads on the
        /// same instance also skip the proxy.
        /// </summary>
        private bool _UseEmptyProxy;
        private string _BaseURL;
        private string _UUID;
        private string _type;

        static UploadUtil()
        {
            isUploadFolderReady = TestMode.InitUploadFolders();
        }

        /// <summary>
        /// Example: root "IIS" with machine id ABC gives &lt;FtpServer&gt;IIS/ABC/. The id comes
        /// from CommonUtil.UUID, then the WMI serial number, and finally the literal "UUID", so
        /// machines without either id share one folder.
        /// </summary>
        public UploadUtil(string root)
        {
            _type = root;
            _BaseURL = HOST + root;
            if (!_BaseURL.EndsWith("/"))
            {
                _BaseURL += "/";
            }
            _UUID = CommonUtil.UUID;
            if (string.IsNullOrEmpty(_UUID))
            {
                _UUID = getSerialNumber();
            }
            if (string.IsNullOrEmpty(_UUID))
            {
                _UUID = "UUID";
            }
            _BaseURL = _BaseURL + _UUID + @"/";
            // Registering the key here lets UploadFile and UploadString index the map without
            // checking for the key first.
            if (!_ServerForderCreated.ContainsKey(_BaseURL))
            {
                _ServerForderCreated.Add(_BaseURL, false);
            }
        }

        /// <summary>
        /// Posts the file to the ReportServer page with type, folder and action in the query.
        /// Success means the reply body contains the success text; any exception counts as failure.
        /// </summary>
        private bool UploadFileWithWebRequest(string sourceFile)
        {
            CookieContainer cookies = new CookieContainer();
            NameValueCollection keyValues = new NameValueCollection();
            keyValues["type"] = _type;
            keyValues["folder"] = _UUID;
            keyValues["action"] = "1";
            try
            {
                return UploadFileEx(sourceFile, Properties.Settings.Default.ReportServer + "BeldaVo/", "FileUpload1", "", keyValues, cookies).Contains("file saved successfully!");
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UploadFileWithWebRequest: " + e.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Same as UploadFileWithWebRequest, but sends the given text under the given file name.
        /// </summary>
        private bool UploadStringWithWebRequest(string fileContent, string fileName)
        {
            CookieContainer cookies = new CookieContainer();
            NameValueCollection keyValues = new NameValueCollection();
            keyValues["type"] = _type;
            keyValues["folder"] = _UUID;
            keyValues["action"] = "1";
            try
            {
                return UploadStringEx(fileContent, fileName, Properties.Settings.Default.ReportServer + "BeldaVo/", "FileUpload1", "", keyValues, cookies).Contains("file saved successfully!");
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UploadFileWithWebRequest: " + e.ToString());
                }
                return false;
            }
        }

		public bool UploadFile(string sourceFile)
		{
            // The folder check runs before any upload; until it succeeds, the FTP path is skipped
            // and only the HTTP post and the local queue are used.
            if (!_ServerForderCreated[_BaseURL])
            {
                _ServerForderCreated[_BaseURL] = CheckAndCreateForder();
            }

            string fileName = Path.GetFileName(sourceFile);
            if (!_ServerForderCreated[_BaseURL])
            {
                if (!UploadFileWithWebRequest(sourceFile))
                {
                    if (!isUploadFolderReady)
                    {
                        return false;
                    }
                    // Files ending in .cee go to the Cee queue and everything else to the IIS
                    // queue; UploadFailedFiles resends only .rpt files from the IIS queue.
                    string folder = fileName.EndsWith(".cee") ? TestMode.CeeFolder : TestMode.IISFolder;
                    // A file of that name is already queued, or is the queued file itself when the
                    // backlog is sent, so there is nothing to copy.
                    if (!File.Exists(folder + fileName))
                        File.Copy(sourceFile, folder + fileName);
                    // Users get full control of the queued copy; the method still returns false
                    // because nothing reached a server.
                    Report_Cache.AppSecurity.AddFileSecurity(folder + fileName, FileSystemRights.FullControl, AccessControlType.Allow);
                    return false;
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", sourceFile));
                    }
                    return true;
                }
            }

            // Only the first call to get this far flushes the backlog, and it does so before its
            // own upload.
            if (!_UploadFailed)
            {
                _UploadFailed = true;
                UploadFailedFiles();
            }

			try
			{
                // A missing source file returns false without queuing anything.
                if (!File.Exists(sourceFile))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage( string.Format("File {0} not exist.", sourceFile) );
                    }
                    return false;
                }
                using (WebClient client = new FtpsWebClient())
				{
                    if (_UseEmptyProxy)
                    {
                        client.Proxy = null;
                    }
					// These credentials are null unless TestMode.SendLogKey has found the switch
					// on; on the first pass, UploadFailedFiles reads it just above.
					client.Credentials = new NetworkCredential(TestMode.ReportUser, TestMode.ReportPassword);
					// STOR stores the file as the base URL followed by its file name.
					client.UploadFile(_BaseURL + fileName, "STOR", sourceFile);
				}
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", sourceFile)); }
				return true;
			}
			catch (WebException we)
            {
                string message = we.ToString();
                // On the first WebException for this instance, the whole upload is retried once
                // with no proxy. The retry cannot recurse further because the flag is now set, and
                // its own failure only logs and returns false, so the HTTP post and queuing happen
                // here.
                if (!_UseEmptyProxy)
                {
                    _UseEmptyProxy = true;
                    if (!UploadFile(sourceFile))
                    {
                        if (!UploadFileWithWebRequest(sourceFile))
                        {
                            if (isUploadFolderReady)
                            {
                                string folder = fileName.EndsWith(".cee") ? TestMode.CeeFolder : TestMode.IISFolder;
                                if (!File.Exists(folder + fileName))
                                    File.Copy(sourceFile, folder + fileName);
                                Report_Cache.AppSecurity.AddFileSecurity(folder + fileName, FileSystemRights.FullControl, AccessControlType.Allow);
                            }
                            return false;
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", sourceFile));
                        }
                        return true;
                    }
                    return true;
                }
                // On an instance already using no proxy, a WebException is only logged and the
                // file is not queued.
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Expected exception when UploadFile: " + sourceFile + "\n" + message); }
            }
			catch (Exception e)
			{
				// Other errors, such as a file that cannot be read, are logged and return false
				// with no queuing.
				if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception when UploadFile: " + sourceFile + "\n" +e.ToString()); }
			}
			return false;
		}

		/// <summary>
		/// Mirrors UploadFile for in-memory text, except that it has no existence check and writes
		/// the queued copy with WriteAllText, replacing any queued file of the same name.
		/// </summary>
		public bool UploadString(string content, string ftpFileName)
		{
            if (!_ServerForderCreated[_BaseURL])
            {
                _ServerForderCreated[_BaseURL] = CheckAndCreateForder();

            }
            if (!_ServerForderCreated[_BaseURL])
            {
                if (!UploadStringWithWebRequest(content, ftpFileName))
                {
                    if (!isUploadFolderReady)
                    {
                        return false;
                    }
                    string folder = ftpFileName.EndsWith(".cee") ? TestMode.CeeFolder : TestMode.IISFolder;
                    File.WriteAllText(folder + ftpFileName, content);
                    Report_Cache.AppSecurity.AddFileSecurity(folder + ftpFileName, FileSystemRights.FullControl, AccessControlType.Allow);
                    return false;
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", ftpFileName));
                    }
                    return true;
                }
            }

            if (!_UploadFailed)
            {
                _UploadFailed = true;
                UploadFailedFiles();
            }

			try
			{
                using (WebClient client = new FtpsWebClient())
                {
                    if (_UseEmptyProxy)
                    {
                        client.Proxy = null;
                    }
                    client.Credentials = new NetworkCredential(TestMode.ReportUser, TestMode.ReportPassword);
                    client.UploadString(_BaseURL + ftpFileName, "STOR", content);
                }
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", ftpFileName)); }
				return true;
			}
			catch (WebException  we)
            {
                string message = we.ToString();
                if (!_UseEmptyProxy)
                {
                    _UseEmptyProxy = true;
                    // As in UploadFile, the order is one retry with no proxy, then the HTTP post,
                    // then the local queue.
                    if (!UploadString(content, ftpFileName))
                    {
                        if (!UploadStringWithWebRequest(content, ftpFileName))
                        {
                            if (isUploadFolderReady)
                            {
                                string folder = ftpFileName.EndsWith(".cee") ? TestMode.CeeFolder : TestMode.IISFolder;
                                File.WriteAllText(folder + ftpFileName, content);
                                Report_Cache.AppSecurity.AddFileSecurity(folder + ftpFileName, FileSystemRights.FullControl, AccessControlType.Allow);
                            }
                            return false;
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Format("UploadFile {0} successfully ", ftpFileName));
                        }
                        return true;
                    }
                    return true;
                }
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Expected exception when UploadString: " + ftpFileName + "\n" + message); }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception when UploadString: " + ftpFileName + "\n" + e.ToString()); }
                
            }
			return false;
		}
        
		/// <summary>
		/// Runs at most once per process. Reading SendLogKey here also loads the FTP credentials,
		/// and the Cee queue is handed to CeeProcessor only when the switch is on.
		/// </summary>
		public static void UploadFailedFiles()
		{
            if (_Uploaded)
                return;
            _Uploaded = true;
            if (TestMode.SendLogKey)
            {
                new CeeProcessor().UpLoadCeeFiles(TestMode.CeeFolder);
            }
            
			try
			{
                DirectoryInfo directory = new DirectoryInfo(TestMode.IISFolder);
                // Each .rpt file in the IIS queue is resent through a fresh UploadUtil and deleted
                // only when that returns true, so failed files stay on disk. An exception, such as
                // a missing queue folder, ends the loop and is logged.
                foreach (FileSystemInfo fsinfo in directory.GetFileSystemInfos())
                {
                    FileInfo fileInfo = fsinfo as FileInfo;
                    if (fileInfo != null)
                    {
                        string fileName = fileInfo.FullName;
                        if (fileName.EndsWith(".rpt"))
                        {
                            // Re-enters UploadFile with _UploadFailed already set, so no nested
                            // flush starts.
                            if (new UploadUtil(TestMode.IIS).UploadFile(fileName))
                            {
                                File.Delete(fileName);
                            }
                        }
                    }
                }
            }
			catch (Exception e)
			{
				if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Error in UploadFailedFiles: " + e.Message); }
			}
		}

        /// <summary>
        /// Returns true when the folder can be listed; otherwise it tries to make the folder and
        /// returns whether that worked. Any WebException from the listing, not only a 550 not-found
        /// reply, leads on to the MKD attempt.
        /// </summary>
        private bool CheckAndCreateForder()
        {         
            try
            {
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(_BaseURL);
                    request.Credentials = new NetworkCredential(TestMode.ReportUser, TestMode.ReportPassword);
                    request.EnableSsl = true;
                    request.Method = WebRequestMethods.Ftp.ListDirectory;
                    using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                    {

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ListDirectory response status code: " + response.StatusCode);
                        }
                        return true;
                    }
                
            }
			catch (WebException we)
			{
                // A failure with no server reply, such as a connection error, is not logged but
                // still falls through to MKD.
                if (we.Response != null)
                {
                    if (((FtpWebResponse)we.Response).StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                    {
                        if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Directory not found: " + _BaseURL); }
                    }
                    else
                    {
                        if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Expected exception when ListDirectory in CheckAndCreateForder: " + we.ToString()); }
                    }
                }
                
			}
		 
			try
			{
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(_BaseURL);
				request.Credentials = new NetworkCredential(TestMode.ReportUser, TestMode.ReportPassword);
				request.EnableSsl = true;
				request.Method = WebRequestMethods.Ftp.MakeDirectory;
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("MakeDirectory response status code: " + response.StatusCode);
                    }
					return true;
				}
			}
			catch (Exception e)
			{
				// Any failure here returns false, so the caller takes the HTTP path and the check
				// runs again on its next upload.
				if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Expected exception when MakeDirectory in CheckAndCreateForder: " + e.ToString()); }
			}
			return false;
        }

        /// <summary>
        /// Posts one file as multipart/form-data and returns the whole reply body; exceptions reach
        /// the caller. The querystring pairs become "?k=v&amp;" with no encoding, so type=IIS,
        /// folder=ABC, action=1 gives ?type=IIS&amp;folder=ABC&amp;action=1&amp;.
        /// </summary>
        internal string UploadFileEx(string uploadfile, string url, string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
        {
            if (fileFormName == null ||
                    fileFormName.Length == 0)
            {
                fileFormName = "file";
            }

            if (contenttype == null ||
                contenttype.Length == 0)
            {
                contenttype = "application/octet-stream";
            }

            string postdata = "?";
            if (querystring != null)
            {
                foreach (string key in querystring.Keys)
                {
                    postdata += key + "=" + querystring.Get(key) + "&";
                }
            }
            var uri = new Uri(url + postdata);
            // The boundary is the current tick count in hex after ten dashes, so it changes with
            // each request.
            var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
            webrequest.CookieContainer = cookies;
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";

            // Build up the post message header
            var sb = new StringBuilder();
            sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(fileFormName);
            sb.Append("\"; filename=\"");
            sb.Append(Path.GetFileName(uploadfile));
            sb.Append("\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: ");
            sb.Append(contenttype);
            sb.Append("\r\n");
            sb.Append("\r\n");

            var postHeader = sb.ToString();
            byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);

            // Build the trailing boundary string as a byte array
            // ensuring the boundary appears on a line by itself
            byte[] boundaryBytes =
                   Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            using (FileStream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read))
            {
                // ContentLength must equal exactly the bytes written below: the header, the raw
                // file bytes and the trailing boundary.
                var length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
                webrequest.ContentLength = length;



                using (Stream requestStream = webrequest.GetRequestStream())
                {
                    // Write out our post header
                    requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

                    // Write out the file contents
                    byte[] buffer = new Byte[checked((uint)Math.Min(4096,
                                     (int)fileStream.Length))];
                    // The buffer is at most 4096 bytes. For an empty file its length is 0, Read
                    // returns 0 at once, and only the header and boundary are sent.
                    int bytesRead = 0;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        requestStream.Write(buffer, 0, bytesRead);

                    // Write out the trailing boundary
                    requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                }
            }
            // Send the POST to the server
            using (WebResponse response = webrequest.GetResponse())
            {
                // The reply is decoded as UTF-8 by default and read to the end; the caller checks
                // it for the success text.
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }

        }

        /// <summary>
        /// Same multipart post as UploadFileEx, with the text UTF-8 encoded as the file body and
        /// the given name as its file name.
        /// </summary>
        internal string UploadStringEx(string uploadData, string fileName, string url, string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
        {
            if (fileFormName == null ||
                    fileFormName.Length == 0)
            {
                fileFormName = "file";
            }

            if (contenttype == null ||
                contenttype.Length == 0)
            {
                contenttype = "application/octet-stream";
            }

            string postdata = "?";
            if (querystring != null)
            {
                foreach (string key in querystring.Keys)
                {
                    postdata += key + "=" + querystring.Get(key) + "&";
                }
            }
            var uri = new Uri(url + postdata);
            var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            var webrequest = (HttpWebRequest)WebRequest.Create(uri);
            webrequest.CookieContainer = cookies;
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";

            // Build up the post message header
            var sb = new StringBuilder();
            sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(fileFormName);
            sb.Append("\"; filename=\"");
            sb.Append(fileName);
            sb.Append("\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: ");
            sb.Append(contenttype);
            sb.Append("\r\n");
            sb.Append("\r\n");

            var postHeaderBytes = Encoding.UTF8.GetBytes(sb.ToString());
            var boundaryBytes =
                  Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            var fileBytes =
                 Encoding.UTF8.GetBytes(uploadData);

            // The length counts encoded bytes, not characters: "héllo" is 5 chars but 6 bytes.
            long length = postHeaderBytes.Length + fileBytes.Length + boundaryBytes.Length;

            webrequest.ContentLength = length;
            using (Stream requestStream = webrequest.GetRequestStream())
            {
                requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                requestStream.Write(fileBytes, 0, fileBytes.Length);
                requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            }
            // Send the POST to the server
            using (WebResponse response = webrequest.GetResponse())
            {
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }
        /// <summary>
        /// Reads Win32_ComputerSystemProduct.IdentifyingNumber through WMI and returns the first
        /// non-empty value. A product entry without one makes it return the first Win32_BIOS
        /// SerialNumber instead; any failure, or no value at all, gives an empty string.
        /// </summary>
        private string getSerialNumber()
        {
            ManagementObjectSearcher cs = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct");
            try
            {
                foreach (ManagementObject o in cs.Get())
                {
                    if (o["IdentifyingNumber"] != null && !string.IsNullOrEmpty(o["IdentifyingNumber"].ToString()))
                    {
                        return o["IdentifyingNumber"].ToString();
                    }
                    else
                    {
                        using (ManagementObjectSearcher bios = new ManagementObjectSearcher("Select * from Win32_BIOS"))
                        {

                            foreach (ManagementObject wmi in bios.Get())
                            {
                                return wmi["SerialNumber"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception when Get basic information from WMI:" + e.ToString()); }
            }
            finally
            {
                if (cs != null) cs.Dispose();
            }
            return string.Empty;
        }

        /// <summary>
        /// A WebClient whose FTP requests log in and transfer over TLS, so the login is not sent
        /// in plain text.
        /// </summary>
        private class FtpsWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                // The cast holds only for ftp addresses, which is what the URLs built from the
                // FtpServer setting give.
                FtpWebRequest request = (FtpWebRequest)base.GetWebRequest(address);
                request.EnableSsl = true;
                return request;
            }
        }
    }
}
