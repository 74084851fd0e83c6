using System;

namespace BeldaVo
{
    internal static class Program
    {
        /// <summary>
        /// The Program Files folder. ReportCache reads its configuration below it.
        /// </summary>
        internal static string strProg = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// "/send" is the argument of the daily task: resend the cached reports, then cache and
        /// merge the event files.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "/send")
            {
                ReportEngine.SendCachedReport();
                new ReportCache().CacheData();
            }
        }
    }
}
