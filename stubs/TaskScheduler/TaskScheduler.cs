// Stand-in del pacchetto TaskScheduler (Microsoft.Win32.TaskScheduler), che su Windows comanda il
// servizio Utilita' di pianificazione via COM. Qui, dove quel servizio non c'e', ogni attivita'
// registrata diventa un file di testo nella cartella indicata da TASKSCHEDULER_FOLDER (o, senza,
// ~/.local/share/TaskScheduler). Solo i membri che SigmaUpdaterScheduler chiama.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel { LUA, Highest }

    /// <summary>
    /// Only four logon types exist in this stub; the library's enum also has Group, ServiceAccount
    /// and InteractiveTokenOrPassword.
    /// </summary>
    public enum TaskLogonType { None, Password, S4U, InteractiveToken }

    public class TaskService : IDisposable
    {
        private readonly TaskFolder rootFolder = new TaskFolder();

        public TaskFolder RootFolder
        {
            get { return rootFolder; }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Dispose does nothing here, while the library's TaskService releases its connection to
        /// the Task Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        public static string FolderPath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TASKSCHEDULER_FOLDER");
                if (String.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
                }
                return folder;
            }
        }

        /// <summary>
        /// Registering only writes a text file, named path plus .task, into FolderPath and returns
        /// nothing; the library registers the task with the Task Scheduler service and returns the
        /// registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(FolderPath);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Name={0}\n", path);
            sb.AppendFormat("Description={0}\nAuthor={1}\n", definition.RegistrationInfo.Description, definition.RegistrationInfo.Author);
            sb.AppendFormat("RunLevel={0}\nLogonType={1}\nDisplayName={2}\n", definition.Principal.RunLevel, definition.Principal.LogonType, definition.Principal.DisplayName);
            foreach (Trigger trigger in definition.Triggers)
            {
                sb.Append(trigger.Describe());
            }
            foreach (Action action in definition.Actions)
            {
                sb.Append(action.Describe());
            }
            File.WriteAllText(Path.Combine(FolderPath, path + ".task"), sb.ToString());
        }

        public void DeleteTask(string name)
        {
            string file = Path.Combine(FolderPath, name + ".task");
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Attivita' non trovata", name);
            }
            File.Delete(file);
        }
    }

    public class TaskDefinition
    {
        public TaskDefinition()
        {
            Principal = new TaskPrincipal();
            RegistrationInfo = new TaskRegistrationInfo();
            Triggers = new List<Trigger>();
            Actions = new List<Action>();
        }

        public TaskPrincipal Principal { get; private set; }
        public TaskRegistrationInfo RegistrationInfo { get; private set; }
        public List<Trigger> Triggers { get; private set; }
        public List<Action> Actions { get; private set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
        public string DisplayName { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; }

        internal virtual string Describe()
        {
            return String.Format("StartBoundary={0}\nExecutionTimeLimit={1}\n",
                StartBoundary.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), ExecutionTimeLimit);
        }
    }

    public class DailyTrigger : Trigger
    {
        public short DaysInterval { get; set; }

        internal override string Describe()
        {
            return String.Format("Trigger=Daily\nDaysInterval={0}\n{1}", DaysInterval, base.Describe());
        }
    }

    public abstract class Action
    {
        internal abstract string Describe();
    }

    public class ExecAction : Action
    {
        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }

        internal override string Describe()
        {
            return String.Format("Action=Exec\nPath={0}\nWorkingDirectory={1}\nArguments={2}\n", Path, WorkingDirectory, Arguments);
        }
    }
}
