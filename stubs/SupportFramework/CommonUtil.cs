// Stand-in for the IXVEVO Support Framework's CommonUtil: machine values read from the registry.
using System;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class CommonUtil
    {
        public static bool IsDebugLogInited { get; set; }

        public static string UUID
        {
            get { return ReadValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid"); }
        }

        public static string ProductName
        {
            get { return ReadValue(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"); }
        }

        public static string WorkingDirectory
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                return folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? folder : folder + System.IO.Path.DirectorySeparatorChar;
            }
        }

        public static string GetSessionIDFromReg()
        {
            return ReadValue(Registry.CurrentUser, @"Software\MellaDor\IXVEVO Support Framework", "SessionId");
        }

        public static string Set64BitPath()
        {
            return Environment.Is64BitOperatingSystem ? @"Wow6432Node\" : "";
        }

        internal static string ReadValue(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }
    }
}
