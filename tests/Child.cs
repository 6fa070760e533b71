/*
 * Copies the built program and its native libraries into a fresh temp folder and starts it under
 * Mono. Environment variables point the registry, task store, shutdown record and temp files into
 * that folder. Tests seed settings with SetValue, read results with GetValue and Log, and poll
 * with WaitFor. Dispose kills every process whose command line contains the folder, including ones
 * started by the program's tasks, then any directly started process still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ElveRix.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, with its own registry (Mono's file store),
    /// task store and shutdown.exe record, started as a child process the way a user or a task starts it.
    /// </summary>
    sealed class Child : IDisposable
    {
        // as the Task Scheduler stand-in runs a SYSTEM task
        const string System_Account = "--reuid=18 --regid=0 --keep-groups --inh-caps=+setuid,+setgid,+dac_override --ambient-caps=+setuid,+setgid,+dac_override";
        /// <summary>
        /// Written in lower case to match the folder names in Mono's registry store, which SetValue
        /// and GetValue address directly.
        /// </summary>
        public const string Key = @"LocalMachine\software\solmeren-deploy\solmeren-restart";
        public static readonly string Stubs = Find_Stubs();

        /// <summary>
        /// A new GUID per instance keeps fixtures apart, and this path is also the pattern Dispose
        /// hands to pkill.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "solmeren-" + Guid.NewGuid().ToString("N"));
        public string Program => Path.Combine(Folder, "prog");
        public string Tasks => Path.Combine(Folder, "tasks");
        private readonly List<Process> Started = new List<Process>();

        public Child()
        {
            Directory.CreateDirectory(Program);
            // Only these four files are copied. The program's Log writes Log1.Txt beside the
            // copied exe, which is where the Log property reads it.
            foreach (string file in new[] { "SOLMEREN-Restart.exe", "Microsoft.Win32.TaskScheduler.dll", "libuser32.so", "libadvapi32.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Program, file));
        }

        static string Find_Stubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        public Process Start(string args, bool asSystem = false)
        {
            string file = Path.Combine(Program, "SOLMEREN-Restart.exe");
            // With asSystem, Mono runs through setpriv as user id 18 with the capabilities in
            // System_Account; otherwise it runs as the test's own user.
            var info = asSystem
                ? new ProcessStartInfo("setpriv", System_Account + " mono \"" + file + "\" " + args)
                : new ProcessStartInfo("mono", "\"" + file + "\" " + args);
            info.UseShellExecute = false;
            // Each variable confines one store to this folder: Mono's registry, task XML and pid
            // files, the shutdown.exe record, and temp files through TMPDIR.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            info.EnvironmentVariables["TASK_SCHEDULER_PATH"] = Tasks;
            info.EnvironmentVariables["SHUTDOWN_RECORD"] = Path.Combine(Folder, "shutdown.txt");
            info.EnvironmentVariables["TMPDIR"] = Folder;
            Process process = Process.Start(info);
            // Kept so Dispose can kill it if pkill missed it.
            Started.Add(process);
            return process;
        }

        // Runs the program to its end.
        public string Run(string args)
        {
            Process process = Start(args);
            // Fails the test after 60 seconds instead of hanging; the process is then left for
            // Dispose to kill.
            Assert.True(process.WaitForExit(60000), "the program did not end");
            return Log;
        }

        public string Log => File.Exists(Path.Combine(Program, "Log1.Txt")) ? File.ReadAllText(Path.Combine(Program, "Log1.Txt")) : "";

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 250 ms, so 30 seconds allows up to 120 checks. The return value comes
            // from one last check, even when the loop ran out.
            for (int i = 0; i < seconds * 4 && !condition(); i++) Thread.Sleep(250);
            return condition();
        }

        // A value in Mono's registry store: <hive>/<key in lower case>/values.xml
        private string Values(string key) => Path.Combine(Folder, "registry", key.Replace('\\', '/'), "values.xml");

        public void SetValue(string key, string name, object value)
        {
            string file = Values(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Removes any earlier value of that name, so the file holds one entry per name.
            values.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            // Only an int is typed int; any other object is typed string and written in its
            // XElement text form.
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        public string GetValue(string key, string name)
        {
            string file = Values(key);
            // Null when the key's file or the value is missing, because the string cast of a null
            // XElement yields null.
            return File.Exists(file) ? (string)XElement.Load(file).Elements().FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
        }

        public void Dispose()
        {
            // pkill -f matches whole command lines, so it also ends processes started by the
            // tasks, whose mono argument contains this folder's path.
            Process.Start("pkill", "-f " + Folder).WaitForExit();
            foreach (Process process in Started.Where(p => !p.HasExited)) process.Kill();
        }

        // The X window of that name, "" when none is shown.
        public static string Window(string name)
        {
            // The ^ and $ anchor the pattern so that only a window with exactly that title
            // matches. Several matches would come back as several ids.
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^" + name + "$\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string id = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return id;
        }
    }
}
