// STAND-IN for the Windows Task Scheduler library (NuGet "TaskScheduler", namespace
// Microsoft.Win32.TaskScheduler), which cannot connect on Linux. It holds only the members that
// Dialog_Schedule calls. Each registered task's XML is kept in a folder ($TASK_SCHEDULER_PATH, else
// /var/lib/task-scheduler); Run starts the task's Exec command under Mono as the task's principal
// (SYSTEM as the local account "NT AUTHORITY\SYSTEM", which may write any file as SYSTEM may on
// Windows; any other as the real user); Stop ends it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        internal static string Folder => Environment.GetEnvironmentVariable("TASK_SCHEDULER_PATH") ?? "/var/lib/task-scheduler";

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        // null when no task has this path
        public Task GetTask(string taskPath)
        {
            string name = taskPath.TrimStart('\\');
            return File.Exists(Path.Combine(Folder, name + ".xml")) ? new Task(name) : null;
        }

        public void Dispose() { }
    }

    public class TaskDefinition
    {
        public string XmlText { get; set; }
    }

    public class TaskFolder
    {
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            XDocument.Parse(definition.XmlText);
            Directory.CreateDirectory(TaskService.Folder);
            File.WriteAllText(Path.Combine(TaskService.Folder, path + ".xml"), definition.XmlText);
            return new Task(path);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            string file = Path.Combine(TaskService.Folder, name + ".xml");
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("The task does not exist", name);
        }
    }

    public class Task
    {
        [DllImport("libc")] static extern uint getuid();
        [DllImport("libc")] static extern uint getgid();

        private readonly string name;
        internal Task(string name) { this.name = name; }
        private string PidFile => Path.Combine(TaskService.Folder, name + ".pid");

        public void Run()
        {
            XDocument xml = XDocument.Load(Path.Combine(TaskService.Folder, name + ".xml"));
            string Get(string element) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Value;

            // The Windows path resolved as Windows would: backslashes, and the file name in any case.
            string command = Get("Command").Trim('"').Replace('\\', '/');
            string file = Directory.GetFiles(Path.GetDirectoryName(command))
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(command), StringComparison.OrdinalIgnoreCase)) ?? command;
            string account = Get("UserId") == "S-1-5-18"
                ? "--euid=" + File.ReadLines("/etc/passwd").First(l => l.StartsWith("NT AUTHORITY\\SYSTEM:")).Split(':')[2] + " --inh-caps=+dac_override --ambient-caps=+dac_override"
                : "--reuid=" + getuid() + " --regid=" + getgid() + " --keep-groups";

            Process process = Process.Start(new ProcessStartInfo("setpriv", account + " mono \"" + file + "\" " + Get("Arguments")) { UseShellExecute = false });
            File.WriteAllText(PidFile, process.Id.ToString());
        }

        public void Stop()
        {
            if (!File.Exists(PidFile)) return;
            try { Process.GetProcessById(int.Parse(File.ReadAllText(PidFile))).Kill(); }
            catch (ArgumentException) { } // it has ended already
            File.Delete(PidFile);
        }
    }
}
