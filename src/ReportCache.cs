/*
 * Moves incoming .cee report files from a per-user folder into one cache folder per configured
 * application under common application data, merges an application's cached files once its folder
 * is older than a configured number of days, and uploads a sampled share of the merged reports by
 * copying them back into the per-user folder. CacheData sets the order: it creates the cache root,
 * reads the application list into appconfigs, clears appinreportpogress, merges expired folders
 * while recording their application names, and only then moves new files, passing over any
 * application recorded in the same run. Application names are compared case-insensitively, and
 * most failures are swallowed, ending their loop quietly.
 */
using BeldaVo.Report_Cache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Linq;

namespace BeldaVo
{
    class ReportCache
    {
        /// <summary>
        /// Filled by LoadConfigurationFile and read by IsFileCacheNeeded, ProcessPendingReport and
        /// SendReport.
        /// </summary>
        List<AppReportConfig> appconfigs = new List<AppReportConfig>();
        /// <summary>
        /// Lower-cased names of applications whose folder was merged in the current run.
        /// IsFileCacheNeeded skips these, so their new files stay in CeePath until a later run,
        /// including the merged copy that AggregateReports writes there.
        /// </summary>
        List<string> appinreportpogress = new List<string>();
        /// <summary>
        /// Root of the per-application cache folders; ProcessPendingReport treats each subfolder
        /// whose name matches a configured application as that application's cache.
        /// </summary>
        string CacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ @"\MellaDor\IXVEVO Support Framework\Logs\Cache";
        /// <summary>
        /// Per-user roaming folder that incoming .cee files are read from and that sampled merged
        /// reports are copied into.
        /// </summary>
        string CeePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MellaDor\IXVEVO Support Framework\cee";
        /// <summary>
        /// Holds archived copies of sent reports, matched to cached files by file name.
        /// </summary>
        string SendLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ @"\MellaDor\IXVEVO Support Framework\Logs\Send";

        /// <summary>
        /// An exception from any step, including CreateCachefolder, ends the run silently. Files
        /// are moved only when at least one application is configured, since with an empty list
        /// IsFileCacheNeeded could never match.
        /// </summary>
        public void CacheData()
        {
            try
            {
                CreateCachefolder();
                LoadConfigFile();
                // Cleared before ProcessPendingReport, so only applications merged in this run
                // block their moves.
                appinreportpogress.Clear();
                ProcessPendingReport();
                if (appconfigs.Count > 0)
                    ProcessCachegReports();
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// A missing or unparsable configuration file adds nothing to appconfigs.
        /// </summary>
        public void LoadConfigFile()
        {
            try
            {
                string webconfigfile = Program.strProg + @"\MellaDor\IXVEVO Support Framework\Resources\BeldaVoingConfig.xml";
                if (File.Exists(webconfigfile))
                {
                    XDocument xdoc = GetXdocumentFromFile(webconfigfile);
                    if(xdoc!=null)
                    LoadConfigurationFile(xdoc);
                }
            }
            catch (Exception) { }
        }
        private void ProcessCachegReports()
        {
            
                try
                {
                if (Directory.Exists(CeePath))
                {
                    // An exception from any file, such as a failed move, ends the loop for all
                    // remaining files.
                    string[] cecfiles = Directory.GetFiles(CeePath);

                    foreach (string file in cecfiles)
                    {
                        // Empty when the file has no matching configured application or its
                        // application was merged in this run; such files stay where they are.
                        string appname = IsFileCacheNeeded(file);
                        if (!string.IsNullOrEmpty(appname))
                        {
                            // Created with a full-control access rule the first time a file for
                            // that application arrives.
                            if (!Directory.Exists(CacheFolder + @"\" + appname))
                            {
                                string FolderName = CacheFolder + @"\" + appname;
                                Directory.CreateDirectory(FolderName);
                                AppSecurity.AddDirectorySecurity(FolderName, FileSystemRights.FullControl, AccessControlType.Allow);
                            }
                            // The file keeps its name, so CeePath\123.cee becomes 123.cee inside
                            // the application's cache folder.
                            string path = CacheFolder + @"\" + appname + "\\" + Path.GetFileName(file);
                            // A file of the same name already in the cache folder would make the
                            // move throw, so this file stays in the cee folder for a later run.
                            if (File.Exists(path))
                                continue;
                            File.Move(file, path);
                            try
                            {
                                // A send-log file with the same name as the moved file is renamed
                                // with a _cache suffix: Substring drops the last four characters,
                                // so 123.cee becomes 123_cache.cee. Failures here, including a
                                // missing send-log folder, are swallowed so the moved file still
                                // gets its access rule below.
                                string[] archivefiles = Directory.GetFiles(SendLogPath);
                                foreach (string archfile in archivefiles)
                                {
                                    if (Path.GetFileName(path) == Path.GetFileName(archfile))
                                    {
                                        string temppath = archfile.Substring(0, archfile.Length - 4) + "_cache.cee";
                                        File.Move(archfile, temppath);
                                            File.Delete(archfile);
                                        AppSecurity.AddFileSecurity(temppath, FileSystemRights.FullControl, AccessControlType.Allow);
                                    }
                                }
                            }
                            catch { }
                            AppSecurity.AddFileSecurity(path, FileSystemRights.FullControl, AccessControlType.Allow);
                            
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns null both for a missing file and for one that XDocument.Load cannot parse, so
        /// callers need only a null check.
        /// </summary>
        public XDocument GetXdocumentFromFile(string file)
        {
            try
            {
                if (File.Exists(file))
                    return XDocument.Load(file);
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }
        
        #region Configuration File
        /// <summary>
        /// Reads each HPSFApplication child of the root into an AppReportConfig. An element that is
        /// present but holds an empty name, a non-positive day count or a non-positive percentage
        /// makes the method return false at once, keeping configurations from earlier elements in
        /// appconfigs and dropping later ones. An absent element is allowed and its property is
        /// simply not assigned. A document without a root throws and also yields false.
        /// </summary>
        public bool LoadConfigurationFile(XDocument xdoc)
        {
            try
            {
                if (xdoc != null)
                {
                    var configNodesList = from el in xdoc.Root.Elements("HPSFApplication")
                                          select el;

                    List<XElement> childNodesFromConfigNodesList;
                    try
                    {
                         childNodesFromConfigNodesList = new List<XElement>(configNodesList);
                    }
                    catch 
                    {
                        childNodesFromConfigNodesList = new List<XElement>();
                    }
                    foreach (XElement cNodes in childNodesFromConfigNodesList)
                    {
                        AppReportConfig config = new AppReportConfig();

                        XElement appName = cNodes.Element("AppName");
                        if (appName != null)
                        {
                            string value = GetStringXelementValue(appName);
                            if (!string.IsNullOrEmpty(value))
                            {
                                config.AppName = value;
                            }
                            else return false;
                        }

                        XElement cachedays = cNodes.Element("NbDayCache");
                        if (cachedays != null)
                        {
                            int value = GetXelementValue(cachedays);
                            if (value > 0)
                            {
                                config.CacheDays = value;
                            }
                            else return false;
                        }
                        XElement percentage = cNodes.Element("ThrottlePCT");
                        if (percentage != null)
                        {
                            double value = GetDoubleXelementValue(percentage);
                            if (value > 0)
                            {
                                config.Percentage = value;
                            }
                            else return false;
                        }
                        appconfigs.Add(config);
                    }
                    return true;
                }
                else return false;
            }
            catch (Exception )
            {

                return false;
            }
        }
        /// <summary>
        /// The string conversion returns the element's text, so an empty element gives an empty
        /// string that the caller rejects.
        /// </summary>
        private string GetStringXelementValue(XElement element)
        {
            try
            {
                return (string)element;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// The int conversion parses the element's text; text such as "seven" throws and becomes 0,
        /// which the caller treats as invalid.
        /// </summary>
        private int GetXelementValue(XElement element)
        {
            try
            {
                return (int)element;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Parsing does not depend on the current culture, so 12.5 must be written with a dot;
        /// unparsable text becomes 0 and is rejected.
        /// </summary>
        private double GetDoubleXelementValue(XElement element)
        {
            try
            {
                return (double)(double)element;
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region ProcessCachedReport
        /// <summary>
        /// Has no local try, so a failure to create the root or set its access stops CacheData
        /// before the configuration loads.
        /// </summary>
        private void CreateCachefolder()
        {
            if (!Directory.Exists(CacheFolder))
            {
                Directory.CreateDirectory(CacheFolder);
                AppSecurity.AddDirectorySecurity(CacheFolder, FileSystemRights.FullControl, AccessControlType.Allow);
            }
        }
        /// <summary>
        /// Returns the configured spelling of the application name, or empty. The name is the last
        /// attribute of the first "attribute" element in the root's fourth child, or of the second
        /// one when the first holds "0". A file with fewer than four root children or too few
        /// attribute elements throws inside and yields empty.
        /// </summary>
        private string IsFileCacheNeeded(string file)
        {
            try
            {
                XDocument xdoc = GetXdocumentFromFile(file);
                if (xdoc != null)
                {
                    XElement app = xdoc.Root.Elements().ElementAt(3);

                    if (app != null)
                    {
                        string appname = (app.Elements("attribute").ElementAt(0).LastAttribute.Value);
                        if (appname == "0")
                        {
                            appname = (app.Elements("attribute").ElementAt(1).LastAttribute.Value);
                        }

                        foreach (AppReportConfig appconfig in appconfigs)
                        {
                            // A match counts only when the application was not merged in this run.
                            if ((appconfig.AppName).ToLower() == appname.ToLower() && !(appinreportpogress.Contains(appname.ToLower())))
                            {
                                return appconfig.AppName;
                            }
                        }
                        return string.Empty;
                    }
                    return string.Empty;
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Merges an application's cache folder when its age in whole days exceeds CacheDays. With
        /// CacheDays 7, a folder aged 7 days 23 hours gives Days 7 and waits, while one aged 8 days
        /// is merged. The current time comes from getLocalizedDate and the creation time passes
        /// through ConverToEnUSDatetime before subtracting. An exception from one folder ends the
        /// loop for the rest.
        /// </summary>
        private void ProcessPendingReport()
        {

            try
            {
                if (Directory.Exists(CacheFolder))
                {
                    DateTime currenttime = 
                        BeldaVo.Report_Cache.Utilities.getLocalizedDate();
                    string[] allFoldersNames = Directory.GetDirectories(CacheFolder);
                    foreach (string folder in allFoldersNames)
                    {
                        foreach (AppReportConfig appconfig in appconfigs)
                        {
                            if (new DirectoryInfo(folder).Name.ToLower() == appconfig.AppName.ToLower())
                            {
                                DateTime timecreated = 
                                    BeldaVo.Report_Cache.Utilities.ConverToEnUSDatetime(
                                        Directory.GetCreationTime(folder));
                               
                                if ((currenttime.Subtract(timecreated)).Days > appconfig.CacheDays)
                                {
                                    // Recorded before merging so that ProcessCachegReports, which
                                    // runs next, leaves this application's files in CeePath.
                                    appinreportpogress.Add(appconfig.AppName.ToLower());
                                    AggregateReports(folder);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The first file that parses becomes the base document. The fourth root child of each
        /// later file is appended to it, and that child's last attribute is set to a running index.
        /// A file that does not parse or has fewer than four root children is skipped. The folder
        /// is then deleted whether or not the report was sampled for upload.
        /// </summary>
        private void AggregateReports(string folder)
        {
            // The base file sets the counter to 3 and the increment makes it 4, so appended
            // children get indices 4 to 94, at most 91 files; later files only increment it and
            // are not merged. Skipped files do not advance it.
            int filecounter = 0;
            XDocument mainXMlFile = new XDocument();
            bool firstfile = false;
            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {
                if (filecounter == 0)
                {
                    mainXMlFile = GetXdocumentFromFile(file);
                    if (mainXMlFile == null || mainXMlFile.Root.Elements().ElementAtOrDefault(3) == null)
                        continue;
                    firstfile = true;
                    filecounter = 3;
                }
                else if (filecounter < 95)
                {
                    XDocument xdoc = GetXdocumentFromFile(file);
                    XElement app = xdoc == null ? null : xdoc.Root.Elements().ElementAtOrDefault(3);
                    if (app == null)
                        continue;
                    app.LastAttribute.Value = filecounter.ToString();
                    if (mainXMlFile != null)
                        mainXMlFile.Root.Add(app);

                }
                filecounter++;
            }
            // firstfile stays false when no file in the folder parsed with four root children;
            // nothing is saved then, but the folder is still deleted.
            if (firstfile && mainXMlFile != null)
            {
                string appname = new DirectoryInfo(folder).Name;
                string filename = folder + @"\" + appname + ".xml";
                // The CRC32 of the saved bytes names the uploaded copies, so a checksum of 123456
                // gives 123456.cee.
                CRC32Util crc = new CRC32Util();
                mainXMlFile.Save(filename);
                AppSecurity.AddFileSecurity(filename, FileSystemRights.FullControl, AccessControlType.Allow);
                byte[] file = File.ReadAllBytes(filename);
                long chkSum = crc.getCRC32(file);
                if (SendReport(appname))
                {
                    string ceepath = CeePath + @"\" + chkSum.ToString() + ".cee";
                    // A .cee file with this checksum already holds the same merged content, so it
                    // is overwritten.
                    File.Copy(filename, ceepath, true);
                    AppSecurity.AddFileSecurity(ceepath, FileSystemRights.FullControl, AccessControlType.Allow);
                    //To Save the copy in archived folder.
                    try
                    {
                        // Unlike the CeePath copy, this one does not overwrite, and a failure is
                        // swallowed so the folder deletion still runs. If the matching .cee is
                        // later moved into a cache folder, this is the copy that
                        // ProcessCachegReports renames with the _cache suffix.
                        string sendlogpath = SendLogPath + @"\" + chkSum.ToString() + ".cee";
                        File.Copy(filename, sendlogpath);
                        AppSecurity.AddFileSecurity(sendlogpath, FileSystemRights.FullControl, AccessControlType.Allow);
                    }
                    catch { }  
                }
            }

            // The recursive delete also removes the merged .xml, so the next cached file for this
            // application recreates the folder with a fresh creation time, restarting the day
            // count.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sampling decision for uploading a merged report. Next(0, 100) yields 0 to 99, and the
        /// comparison is exclusive. A percentage of 10 therefore accepts 10 of 100 values, and 100
        /// or more always accepts. An unknown application, or a percentage of 0, never uploads.
        /// </summary>
        private bool SendReport(string appname)
        {
            try
            {
                double Perc = 0;
                // If several configurations share the name, the last one's percentage is used.
                foreach (AppReportConfig appconfig in appconfigs)
                {
                    if ((appconfig.AppName).ToLower() == appname.ToLower())
                    {
                        Perc = appconfig.Percentage;
                    }
                }
                if (Perc == 0)
                {
                    return false;
                }
                else
                {
                    Random rndNumber = new Random();
                    int randomnumber = rndNumber.Next(0, 100);
                    if (randomnumber < Perc)
                        return true;
                    else
                        return false;
                }
            }
            catch { return false; }
        }
        #endregion
    }
}
