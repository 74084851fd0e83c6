/*
 * Holds the local queue folders under CommonApplicationData and a registry switch read from HKLM.
 * Reading SendLogKey is what fills ReportUser and ReportPassword, so they stay null until a read
 * finds SendLog set to "1". InitUploadFolders creates the queue folders and reports whether that
 * worked.
 */
using System;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BeldaVo
{
    internal class TestMode
    {
        internal static readonly string IIS = "IIS";
        internal static readonly string Vertica = "Vertica";
        internal static string UploadFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Velvito-Calmelix\\IXVEVO Support Framework\\Logs\\TestUpload\\";
        /// <summary>
        /// The Cee and IIS queues are subfolders of UploadFolder; each path keeps its trailing
        /// backslash so that file names can be appended directly.
        /// </summary>
        internal static string CeeFolder = UploadFolder + "Cee\\";
        internal static string IISFolder = UploadFolder + "IIS\\";
        internal static string ReportUser { get; private set; }
        internal static string ReportPassword { get; private set; }
        internal static bool SendLogKey
        {
            get
            {
                Microsoft.Win32.RegistryKey registry = null;
                try
                {
                    // A missing key gives a null key object, whose GetValue throws and is caught
                    // as false; a non-string value fails the cast and is caught the same way.
                    registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtil.Set64BitPath() + @"Velvito-Calmelix\HPSATest");
					if ((string)registry.GetValue("SendLog", "0") == "1")
					{
						ReportUser = (string)registry.GetValue("ReportUser", "");
						ReportPassword = (string)registry.GetValue("ReportPassword", "");
						return true;
					}
					return false;
				}
				catch
				{
					return false;
				}
				finally
				{
					if (registry != null)
					{
						registry.Close();
					}
				}
            }
        }

        internal static bool InitUploadFolders()
        {
            try
            {
                // CreateDirectory also makes missing parents; any failure returns false, and
                // nothing already created is removed.
                if (!Directory.Exists(UploadFolder))
                {
                    Directory.CreateDirectory(UploadFolder);
                }
                if (!Directory.Exists(CeeFolder))
                {                    
                    Directory.CreateDirectory(CeeFolder);
                }
                if (!Directory.Exists(IISFolder))
                {                    
                    Directory.CreateDirectory(IISFolder);
                }
            }
            catch(Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception when InitUploadFolders: " + e.ToString()); }
                return false;
            }
            return true;
        }
    }
}
