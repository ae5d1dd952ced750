/*
 * Calls the scheduler's non-public Main by reflection, with TASKSCHEDULER_FOLDER pointing at a
 * temp folder where each task is a .task text file. Main must remove the SigmaUpdater task and
 * write one daily NextUpdate task. That task runs NextUpdate.exe with /silent from the given
 * folder, at the given time, or at 17:30 when no time is passed.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PelteMex.Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void MainRegistersTheDailyTaskAndRemovesTheOldOne()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tasks" + Guid.NewGuid().ToString("N"));
            // The variable is cleared at the end so that later tests do not see this folder.
            Environment.SetEnvironmentVariable("TASKSCHEDULER_FOLDER", folder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SigmaUpdater.task"), "Name=SigmaUpdater\n");

            MethodInfo main = Assembly.Load("SigmaUpdaterScheduler").GetType("SigmaUpdaterScheduler.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            main.Invoke(null, new object[] { new[] { "/opt/nextupdate", "06:45" } });

            Assert.Equal(new[] { Path.Combine(folder, "NextUpdate.task") }, Directory.GetFiles(folder));
            string task = File.ReadAllText(Path.Combine(folder, "NextUpdate.task"));
            // StartBoundary is today at the requested time, so the expected text is built from
            // DateTime.Today.
            Assert.Contains("Trigger=Daily\nDaysInterval=1\nStartBoundary=" + DateTime.Today.ToString("yyyy-MM-dd") + "T06:45:00\n", task);
            Assert.Contains("Path=/opt/nextupdate/NextUpdate.exe\nWorkingDirectory=/opt/nextupdate\nArguments=/silent\n", task);

            main.Invoke(null, new object[] { new[] { "/opt/nextupdate" } });
            Assert.Contains("T17:30:00", File.ReadAllText(Path.Combine(folder, "NextUpdate.task")));
            Environment.SetEnvironmentVariable("TASKSCHEDULER_FOLDER", null);
            Directory.Delete(folder, true);
        }
    }
}
