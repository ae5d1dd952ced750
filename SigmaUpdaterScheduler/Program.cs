/*
 * Registers a daily Windows scheduled task that runs NextUpdate.exe with /silent from the given
 * directory. Main reads the directory and an optional time, and CreateTask removes tasks under
 * both names before building and registering the new definition.
 */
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
                // Expects "H:MM" or "HH:MM". A part that is missing or not a number keeps its
                // default, so "6" schedules 06:30 and "ab:15" schedules 17:15.
                string[] time = args[1].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                short value;
                if (time.Length > 0 && Int16.TryParse(time[0], out value))
                    hour = value;
                if (time.Length > 1 && Int16.TryParse(time[1], out value))
                    minutes = value;
            }

            // The directory argument is required: with no arguments, args[0] throws.
            CreateTask(args[0], hour, minutes);
        }

        static string OLD_TASK_NAME = "SigmaUpdater";
        static string TASK_NAME = "NextUpdate";

        static void CreateTask(string directory, short hour, short minutes)
        {
            using (TaskService ts = new TaskService())
            {
                // Deleting first lets a rerun replace the task and clears the task left under the
                // earlier name.
                DeleteTask(OLD_TASK_NAME, ts);
                DeleteTask(TASK_NAME, ts);

                TaskDefinition td = ts.NewTask();
                // Failures setting these principal fields are ignored, and registration goes on
                // without them.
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
                // Parts are not range-checked: 17 and 30 give today at 17:30, while minutes 90
                // give 19:00.
                daily.StartBoundary = DateTime.Today + TimeSpan.FromHours(hour) + TimeSpan.FromMinutes(minutes);
                // A run still going after two hours is stopped.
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

        /// <summary>
        /// Errors, such as the task not existing, are swallowed so creation always continues.
        /// </summary>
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
