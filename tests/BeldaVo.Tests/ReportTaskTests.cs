using System;
using System.IO;
using IXVEVO.SupportFramework.Common;
using Xunit;

namespace BeldaVo.Tests
{
    public class ReportTaskTests : TestBase
    {
        const string TaskName = "IXVEVO Support Solutions Framework Report";

        [Fact]
        public void SendReportKeepsTheDailyTaskOnThisBuild()
        {
            TaskScheduleManager tsch = new TaskScheduleManager();
            string thisExe = Path.Combine(Bin, "BeldaVo.exe");
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", "IXVEVO Support Framework", "Tasks", TaskName + ".xml"));

            Assert.False(ReportEngine.SendReport("Test.html", (object)"a=1"));
            Assert.True(tsch.DoesHPSATaskExist(TaskName));
            Assert.Contains(thisExe, tsch.GetXmlText(TaskName));
            Assert.Contains("/send", tsch.GetXmlText(TaskName));

            tsch.createTask(true, TaskName, TaskName, "", 0, TaskTriggerType.Daily, "/elsewhere/Other.exe", "/send");
            ReportEngine.SendReport("Test.html", (object)"a=1");
            Assert.Contains(thisExe, tsch.GetXmlText(TaskName));
        }
    }
}
