/*
 * Grants the built-in Users group an extra access rule on an existing file or directory, leaving
 * the rest of its ACL in place. Both methods do nothing for a path that does not exist and swallow
 * any failure; the file variant logs it when debug logging is on.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.IO;
using BeldaVo;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ProcessEx;

namespace BeldaVo.Report_Cache
{
    class AppSecurity
    {

        public static void AddFileSecurity(string FileName, FileSystemRights Rights, AccessControlType ControlType)
        {

            try
            {
                if (File.Exists(FileName))
                {
                    // Lists every name the file has, including this one, so more than one entry
                    // means other hard links share the same data and the same ACL; such a file is
                    // left untouched.
                    string[] links = Kernel32Api.GetFileSiblingHardLinks(FileName);
                    if (links != null && links.Length > 1)
                    {
                        if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Find link: " + links[1]); }
                        return;
                    }
                    FileInfo file = new FileInfo(FileName);
                    // BuiltinUsersSid needs no domain, hence the null second argument.
                    SecurityIdentifier uSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    FileSecurity fSecurity = file.GetAccessControl();
                    fSecurity.AddAccessRule(new FileSystemAccessRule(uSid, Rights, ControlType));
                    file.SetAccessControl(fSecurity);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in Add AddFileSecurity: " + e.Message); }
            }
        }

        /// <summary>
        /// Same rule as AddFileSecurity, but with no hard-link check and no logging.
        /// </summary>
        public static void AddDirectorySecurity(string DirectoryName, FileSystemRights Rights, AccessControlType ControlType)
        {

            try
            {
                if (Directory.Exists(DirectoryName))
                {
                    DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);
                    SecurityIdentifier uSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();
                    dSecurity.AddAccessRule(new FileSystemAccessRule(uSid, Rights, ControlType));
                    dInfo.SetAccessControl(dSecurity);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
