using System;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BeldaVo
{
    internal class CeeProcessor
    {
        /// <summary>
        /// Uploads every ".cee" file in the folder under the Vertica root. A file is deleted only
        /// after its upload succeeds, so failures stay for a later run.
        /// </summary>
        public void UpLoadCeeFiles(string folder)
        {
            try
            {
                foreach (string file in Directory.GetFiles(folder, "*.cee"))
                {
                    if (new UploadUtil(TestMode.Vertica).UploadFile(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Error in UpLoadCeeFiles: " + e.Message); }
            }
        }
    }
}
