using System;
using System.Collections.Generic;
using BeldaVo;

namespace SendReport
{
    /// <summary>
    /// Sends one report: SendReport.exe page.html key=value ...
    /// </summary>
    internal static class Program
    {
        static void Main(string[] args)
        {
            Dictionary<string, string> reportData = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                reportData[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }
            ReportEngine.SendReport(args[0], reportData);
        }
    }
}
