// STAND-IN for the Windows Task Scheduler library (NuGet "TaskScheduler", namespace
// Microsoft.Win32.TaskScheduler), which cannot connect on Linux. It holds only the members that
// Dialog_Schedule calls. Each registered task's XML is kept in a folder ($TASK_SCHEDULER_PATH, else
// /var/lib/task-scheduler); Run starts the task's Exec command under Mono as the task's principal:
// SYSTEM as the local account "NT AUTHORITY\SYSTEM", with the rights SYSTEM has on Windows to write
// any file and to start a process as another user; any other as the user who registered the task.
// Stop ends what Run started.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
                ? "--reuid=" + File.ReadLines("/etc/passwd").First(l => l.StartsWith("NT AUTHORITY\\SYSTEM:")).Split(':')[2] + " --regid=0 --keep-groups"
                  + " --inh-caps=+setuid,+setgid,+dac_override --ambient-caps=+setuid,+setgid,+dac_override"
                : "--reuid=" + Owner("%u") + " --regid=" + Owner("%g") + " --keep-groups";

            Process process = Process.Start(new ProcessStartInfo("setpriv", account + " mono \"" + file + "\" " + Get("Arguments")) { UseShellExecute = false });
            File.WriteAllText(PidFile, process.Id.ToString());
        }

        // the user or group id of the one who registered the task
        private string Owner(string format)
        {
            Process stat = Process.Start(new ProcessStartInfo("stat", "-c " + format + " \"" + Path.Combine(TaskService.Folder, name + ".xml") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            return stat.StandardOutput.ReadToEnd().Trim();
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
