// Stand-in for the Windows Task Scheduler as the IXVEVO Support Framework wraps it: each task is
// one XML definition file in the framework's Tasks folder. Nothing is ever run.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace IXVEVO.SupportFramework.Common
{
    public enum TaskTriggerType { Daily }

    public class TaskScheduleManager
    {
        private static readonly string TaskFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", "IXVEVO Support Framework", "Tasks");

        public bool createTask(bool replace, string name, string description, string startTime, int daysBitmask, TaskTriggerType trigger, string command, string arguments)
        {
            Directory.CreateDirectory(TaskFolder);
            new XElement("Task",
                new XElement("Name", name),
                new XElement("Description", description),
                new XElement("StartTime", startTime),
                new XElement("DaysOfWeek", daysBitmask),
                new XElement("Trigger", trigger),
                new XElement("Command", command),
                new XElement("Arguments", arguments)).Save(TaskFile(name));
            return true;
        }

        public bool DoesHPSATaskExist(string name)
        {
            return File.Exists(TaskFile(name));
        }

        public string GetXmlText(string name)
        {
            return DoesHPSATaskExist(name) ? File.ReadAllText(TaskFile(name)) : "";
        }

        public DateTime getLocalizedDate()
        {
            return DateTime.Now;
        }

        public string getLocalizedDateString(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sunday to Saturday, one bit a day.
        /// </summary>
        public int getReportBitmask()
        {
            return 0x7F;
        }

        private static string TaskFile(string name)
        {
            return Path.Combine(TaskFolder, name + ".xml");
        }
    }
}
