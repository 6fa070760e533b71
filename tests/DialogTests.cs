/*
 * Tests the restart dialog and Module1's reboot and pending-reboot helpers inside the test
 * process. They use the registry, task store and shutdown record that InProcess points into a temp
 * folder. The constructor sets Declarations to three postpones and a two-second countdown and
 * builds a fresh Form_Restart for each test. The protected-foreground test instead runs a separate
 * Child. The Display collection keeps these tests from running in parallel with the other classes
 * in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElveRix.Tests
{
    // The restart dialog, the restart, and the pending-reboot check the agent rests on.
    [Collection("Display")]
    public class DialogTests : IDisposable
    {
        const string Status = @"HKEY_LOCAL_MACHINE\Software\SOLMEREN-Deploy\SOLMEREN-Restart\Status";
        readonly Form_Restart form;

        public DialogTests()
        {
            // An empty call whose only effect is to run InProcess's static constructor before the
            // form or Module1 touches the registry.
            InProcess.Use();
            Declarations.Postpone_Count = 3;
            Declarations.CountDown_Seconds = 2;
            Declarations.License = "Licensed";
            Declarations.Persist = true;
            form = new Form_Restart();
        }

        public void Dispose() => form.Dispose();

        static string Record_After(int seconds)
        {
            // DoEvents inside the poll lets the form's timer tick on this thread, which the
            // countdown test needs in order to reach Reboot.
            Child.WaitFor(() => { Application.DoEvents(); return File.Exists(InProcess.Record); }, seconds);
            return File.Exists(InProcess.Record) ? File.ReadAllText(InProcess.Record) : "";
        }

        [Fact]
        public void Postpone_counts_the_notification_and_stores_the_dialog_time()
        {
            // Warning 1 of a limit of 3 leaves postpones, so HTTP1 is used and Postpone is shown.
            Declarations.Warning_Number = 1;
            form.Show();
            Application.DoEvents();

            Assert.Contains("Restart notification 1 of 3", form.Dialog_Text());
            Assert.Equal("Restart NOW", form.Button_Restart.Text);
            // Postpone_Minutes is not set here, so 240 is the value Declarations already holds.
            Assert.StartsWith("Postpone 240 minutes until ", form.Button_Postpone.Text);
            form.Button_Postpone.PerformClick();

            // The click handler calls Close, and closing a form shown with Show disposes it.
            Assert.True(form.IsDisposed);
            // The handler stored Warning_Number + 1, so 1 becomes 2.
            Assert.Equal(2, Module1.Get_PostPone_Count());
            Assert.InRange(Module1.Get_Dialog_Time(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void After_the_last_postpone_the_countdown_ends_in_the_restart()
        {
            File.Delete(InProcess.Record);
            // 4 exceeds Postpone_Count 3, which makes this the last notice with the two-second
            // countdown.
            Declarations.Warning_Number = 4;
            form.Show();
            Application.DoEvents();

            Assert.False(form.Button_Postpone.Visible);
            Assert.Contains("Last restart notification", form.Dialog_Text());
            Assert.Contains("PC restart in 2 seconds", form.Dialog_Text());
            // After two timer ticks the countdown calls Reboot(0), which the shutdown record shows
            // as /t 0.
            Assert.Contains("shutdown.exe /f /r /d P:4:1 /t 0 ", Record_After(10));
        }

        [Fact]
        public void Unlicensed_text_follows_without_a_valid_licence()
        {
            Declarations.Warning_Number = 1;
            form.Show();
            Assert.DoesNotContain(Declarations.HTTP_Unlicensed, form.Dialog_Text());

            // License is read on every Dialog_Text call, so the change takes effect without
            // reloading the form.
            Declarations.License = "Unlicensed";
            Assert.EndsWith(Declarations.HTTP_Unlicensed, form.Dialog_Text());
        }

        [Fact]
        public void Reboot_hands_the_wait_to_shutdown_and_without_Persist_deletes_the_system_task()
        {
            File.Delete(InProcess.Record);
            // The system task is defined first so the test can see Reboot delete it when Persist
            // is false.
            Assert.True(Dialog_Schedule.TaskSchedule_System_Agent_Define());
            Declarations.Persist = false;

            Module1.Reboot(30);

            // Reboot(30) hands the 30 seconds to shutdown's /t instead of waiting itself.
            Assert.Contains("shutdown.exe /f /r /d P:4:1 /t 30 /c Reboot by SOLMEREN-Restart", Record_After(10));
            Assert.False(File.Exists(Path.Combine(InProcess.Tasks, "SOLMEREN-Restart.xml")));
        }

        [Fact]
        public void Pending_reboot_follows_the_Component_Based_Servicing_value()
        {
            const string Servicing = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
            // Starts false because the registry in the temp folder begins without the value.
            Assert.False(Module1.Pending_Reboot());

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Servicing, "RebootPending", "1");
            Assert.True(Module1.Pending_Reboot());

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Servicing, true))
                key.DeleteValue("RebootPending");
            Assert.False(Module1.Pending_Reboot());
        }

        [Fact]
        public void Dialog_waits_while_a_protected_program_is_in_front()
        {
            using (var child = new Child())
            {
                // /Install keeps the list under the name that the next start reads
                child.SetValue(Child.Key + @"\parameters", "ProtectedForeGroundPrograms", "xterm");
                child.SetValue(Child.Key + @"\parameters", "Protected_Seconds", 1);
                child.SetValue(Child.Key + @"\parameters", "AutoUpdate", 0);
                child.Run("/Install");
                // /Install writes the list back in upper case.
                Assert.Equal("XTERM", child.GetValue(Child.Key + @"\parameters", "ProtectedForeGroundPrograms"));

                using (Process xterm = Process.Start("xterm", "-T front"))
                {
                    // The xterm must be visible in front before the program starts, so that it is
                    // the foreground window the program finds.
                    Assert.True(Child.WaitFor(() => Child.Window("front") != ""));
                    child.Start("");
                    Assert.True(Child.WaitFor(() => child.Log.Contains("Protected Foreground program \"xterm\"")), child.Log);
                    // No dialog window appears while the protected program is in front.
                    Assert.Equal("", Child.Window("SOLMEREN-Restart"));
                    xterm.Kill();
                }
                // Once xterm is killed the dialog appears, so the wait ends when the protected
                // program is gone.
                Assert.True(Child.WaitFor(() => Child.Window("SOLMEREN-Restart") != ""), child.Log);
            }
        }
    }
}
