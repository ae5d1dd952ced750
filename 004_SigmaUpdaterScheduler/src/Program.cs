using System;
using Microsoft.Win32.TaskScheduler;
using System.IO;

namespace SigmaUpdaterScheduler
{
    class Program
    {
        static void Main(string[] args)
        {
            short hour = 17;
            short minutes = 30;
            if (args.Length > 1)
            {
                // Expects "H:MM" or "HH:MM"; a value without a colon leaves one element, so
                // reading time[1] below throws IndexOutOfRangeException.
                string[] time = args[1].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                // A failed parse sets the value to 0, not back to the default, so "ab:15"
                // schedules 00:15.
                Int16.TryParse(time[0], out hour);
                Int16.TryParse(time[1], out minutes);
            }

            // args[0] is the install folder and is required; with no arguments this throws.
            CreateTask(args[0], hour, minutes);
        }

        static string OLD_TASK_NAME = "SigmaUpdater";
        static string TASK_NAME = "NextUpdate";

        static void CreateTask(string directory, short hour, short minutes)
        {
            using (TaskService ts = new TaskService())
            {
                // Both names are removed first so only one updater task remains; deleting a
                // missing task throws, which DeleteTask ignores.
                DeleteTask(OLD_TASK_NAME, ts);
                DeleteTask(TASK_NAME, ts);

                TaskDefinition td = ts.NewTask();
                try
                {
                    td.Principal.RunLevel = TaskRunLevel.LUA;
                    td.Principal.DisplayName = Environment.UserName;
                }
                catch { }
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.RegistrationInfo.Description = TASK_NAME;
                td.RegistrationInfo.Author = Environment.UserName;

                DailyTrigger daily = new DailyTrigger() { DaysInterval = 1 };
                // Today plus the hours and minutes, e.g. 17 and 30 give 17:30 today.
                daily.StartBoundary = DateTime.Today + TimeSpan.FromHours(hour) + TimeSpan.FromMinutes(minutes);
                daily.ExecutionTimeLimit = TimeSpan.FromHours(2);

                ExecAction exec = new ExecAction();
                exec.Path = Path.Combine(directory, "NextUpdate.exe");
                exec.WorkingDirectory = directory;
                exec.Arguments = "/silent";

                td.Triggers.Add(daily);
                td.Actions.Add(exec);

                ts.RootFolder.RegisterTaskDefinition(TASK_NAME, td);
            }                
        }

        private static void DeleteTask(string taskName, TaskService ts)
        {
            try
            {
                ts.RootFolder.DeleteTask(taskName);
            }
            catch (Exception) { }
        }
    }
}
