/*
 * Tests installation, removal and the system agent by running the program through Child and
 * inspecting the task XML and pid files, registry values and /proc. The system task runs as user
 * id 18 with SYSTEM's capabilities, and the dialog task runs as the user that registered it.
 * Uptime_Max_Minutes 0 makes a restart due at once, and AutoUpdate 0 turns off automatic updates.
 * The tests wait for the agent's log line "restart due ..., dialog ...".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ElveRix.Tests
{
    // Install, uninstall and the system agent, each run as the program runs.
    [Collection("Display")]
    public class TaskTests
    {
        const string System_Task = "SOLMEREN-Restart";
        const string User_Task = "SOLMEREN-Restart Dialog";

        /// <summary>
        /// The Uid line of a /proc status file lists the real, effective, saved and filesystem ids,
        /// separated by tabs.
        /// </summary>
        static string Ids(int pid) => File.ReadLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:"));

        [Fact]
        public void Install_registers_both_tasks_and_the_agent_as_SYSTEM_starts_the_dialog_as_the_user()
        {
            using (var child = new Child())
            {
                child.SetValue(Child.Key + @"\parameters", "Uptime_Max_Minutes", 0);
                child.SetValue(Child.Key + @"\parameters", "AutoUpdate", 0);
                // /Persist:N is stored as Persist 0.
                child.Run("/Install /Persist:N");

                foreach (string task in new[] { System_Task, User_Task })
                    Assert.Contains("prog\\SOLMEREN-Restart.Exe\"</Command>", File.ReadAllText(Path.Combine(child.Tasks, task + ".xml")));
                Assert.Equal("0", child.GetValue(Child.Key + @"\parameters", "Persist"));

                Assert.True(Child.WaitFor(() => child.Log.Contains("restart due True, dialog True")), child.Log);
                Assert.Contains("SOLMEREN-Restart system agent started", child.Log);
                // Real and effective uid 18 show that the system task ran as the SYSTEM account.
                Assert.Matches(@"^Uid:\t18\t18\t", Ids(int.Parse(File.ReadAllText(Path.Combine(child.Tasks, System_Task + ".pid")))));
                Assert.True(Child.WaitFor(() => File.Exists(Path.Combine(child.Tasks, User_Task + ".pid"))));
                // Uid 0 is the owner of the task file, the user that ran /Install, so this expects
                // the tests to run as root.
                Assert.Matches(@"^Uid:\t0\t0\t", Ids(int.Parse(File.ReadAllText(Path.Combine(child.Tasks, User_Task + ".pid")))));
            }
        }

        [Fact]
        public void UnInstall_stops_and_removes_both_tasks_and_the_status()
        {
            using (var child = new Child())
            {
                child.SetValue(Child.Key + @"\parameters", "AutoUpdate", 0);
                child.Run("/Install");
                Assert.True(Child.WaitFor(() => child.Log.Contains("system agent started")));
                int agent = int.Parse(File.ReadAllText(Path.Combine(child.Tasks, System_Task + ".pid")));
                // Status values are set by hand so that /UnInstall has something to remove.
                foreach (string name in new[] { "Reboot Now", "Reboot Soon", "PostPone Count", "Dialog Time" })
                    child.SetValue(Child.Key + @"\status", name, name == "Dialog Time" ? DateTime.Now.ToString() : (object)1);

                child.Run("/UnInstall");

                // An empty folder means both task XML files and their pid files are gone.
                Assert.Empty(Directory.GetFiles(child.Tasks));
                // The agent counts as ended once its /proc entry is gone or it shows state Z, a
                // zombie its parent has not yet reaped.
                Assert.True(Child.WaitFor(() => !Directory.Exists("/proc/" + agent) || File.ReadAllText("/proc/" + agent + "/stat").Contains(") Z ")));
                foreach (string name in new[] { "Reboot Now", "Reboot Soon", "PostPone Count", "Dialog Time" })
                    Assert.Null(child.GetValue(Child.Key + @"\status", name));
            }
        }

        [Theory]
        [InlineData("program")]
        [InlineData("user")]
        public void Agent_holds_the_dialog_back_while_something_protected_is_there(string what)
        {
            using (var child = new Child())
            // started by name, as a user starts it: Mono names a process that it can't inspect by its argv[0]
            using (Process sleep = Process.Start("sh", "-c \"exec sleep 60\""))
            {
                child.SetValue(Child.Key + @"\parameters", "Uptime_Max_Minutes", 0);
                child.SetValue(Child.Key + @"\parameters", "AutoUpdate", 0);
                // Either a running protected program or a logged-on protected user must hold the
                // dialog back. The user is seen through USERNAME under a user hive's volatile
                // environment.
                if (what == "program")
                    child.SetValue(Child.Key + @"\parameters", "ProtectedPrograms", "sleep");
                else
                {
                    child.SetValue(Child.Key + @"\parameters", "ProtectedUsers", "alice");
                    child.SetValue(@"Users\s-1-5-21-7\volatile environment", "USERNAME", "alice");
                }

                // Started as SYSTEM with no switch, so it runs as the system agent without going
                // through /Install.
                child.Start("", asSystem: true);

                // dialog False while a restart is due shows that the protection held the dialog
                // back.
                Assert.True(Child.WaitFor(() => child.Log.Contains("restart due True, dialog False")), child.Log);
                sleep.Kill();
            }
        }

        [Fact]
        public void Agent_waits_Postpone_Minutes_after_the_dialog()
        {
            using (var child = new Child())
            {
                child.SetValue(Child.Key + @"\parameters", "Uptime_Max_Minutes", 0);
                child.SetValue(Child.Key + @"\parameters", "Wait_Minutes", 1);
                child.SetValue(Child.Key + @"\parameters", "AutoUpdate", 0);
                child.Start("", asSystem: true);
                Assert.True(Child.WaitFor(() => child.Log.Contains("restart due True, dialog True")), child.Log);

                // the dialog was postponed just now
                child.SetValue(Child.Key + @"\status", "Dialog Time", DateTime.Now.ToString());

                // The 90-second poll leaves room for the agent's next check with Wait_Minutes 1. A
                // dialog time of just now lies within Postpone_Minutes, so the dialog is held
                // back.
                Assert.True(Child.WaitFor(() => child.Log.Contains("restart due True, dialog False"), 90), child.Log);
            }
        }
    }
}
