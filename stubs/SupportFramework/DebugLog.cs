// Stand-in for the IXVEVO Support Framework's debug log: appends time-stamped lines to
// <name>.log in the framework's log folder.
using System;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class DebugLog
    {
        public enum IndentType { None }

        private static readonly object _lock = new object();
        private static string _logFile;

        public static bool IsDebug { get; private set; }

        public static void Init(string name, bool append, bool console)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", "IXVEVO Support Framework", "Logs");
            Directory.CreateDirectory(folder);
            _logFile = Path.Combine(folder, name + ".log");
            IsDebug = true;
        }

        public static void LogDebugMessage(string message)
        {
            LogDebugMessage(message, IndentType.None);
        }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
