/*
 * Tests what the program does on each start, mostly by running a copy through Child. They cover
 * the help window for help or unknown switches, licence handling from the LicenseKey registry
 * value, the write-back of settings by /Install, and the log's size roll-over. /UnInstall serves
 * as a short run that still passes through the start-up licence checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using Crypto;
using Xunit;

namespace ElveRix.Tests
{
    // Help, licence, settings and log: what every start does.
    [Collection("Display")]
    public class StartTests
    {
        [Theory]
        [InlineData("/?")]
        [InlineData("/Bogus")]
        public void Help_window_lists_the_switches_and_runs_nothing_else(string args)
        {
            using (var child = new Child())
            {
                Process process = child.Start(args);
                Assert.True(Child.WaitFor(() => Child.Window("SOLMEREN-Restart Help") != ""), "no help window");
                // The pause checks that the program waits on the help window rather than exiting
                // after showing it.
                System.Threading.Thread.Sleep(1000);
                Assert.False(process.HasExited);
                // An empty log shows that the help path wrote nothing, unlike runs that check the
                // licence.
                Assert.Equal("", child.Log);

                // Return presses the AcceptButton OK, which closes the window and lets the program
                // end.
                Process.Start("xdotool", "key --window " + Child.Window("SOLMEREN-Restart Help") + " Return").WaitForExit();
                Assert.True(process.WaitForExit(20000), "the help window did not end the program");
                Assert.Equal("", child.Log);
            }
        }

        [Fact]
        public void Licence_missing_is_logged()
        {
            using (var child = new Child())
                Assert.Contains("License missing", child.Run("/UnInstall"));
        }

        [Fact]
        public void Trial_is_stored_encrypted_for_30_days_and_read_back()
        {
            using (var child = new Child())
            {
                child.SetValue(Child.Key, "LicenseKey", "Trial");
                Assert.Contains("Activating trial license", child.Run("/UnInstall"));

                // The stored key decrypts with Declarations.License_Key into #-separated fields.
                // TRIAL comes first, and field 3 is the expiry as a file time.
                string[] trial = q.DecryptTripleDES(child.GetValue(Child.Key, "LicenseKey"), Declarations.License_Key).Split('#');
                Assert.Equal("TRIAL", trial[0]);
                // The window allows for the time between the child storing the expiry and this
                // check.
                Assert.InRange(DateTime.FromFileTime(long.Parse(trial[3])), DateTime.Now.AddDays(29.9), DateTime.Now.AddDays(30));

                string log = child.Run("/UnInstall");
                // A second run must read the stored key back without a decrypt failure.
                Assert.DoesNotContain("Cannot decrypt license", log);
            }
        }

        [Fact]
        public void Key_that_cannot_be_decrypted_counts_as_unlicensed()
        {
            using (var child = new Child())
            {
                // Not valid Base64, so DecryptTripleDES returns "0" and the start logs the
                // failure.
                child.SetValue(Child.Key, "LicenseKey", "not-a-key");
                Assert.Contains("Cannot decrypt license", child.Run("/UnInstall"));
            }
        }

        [Fact]
        public void Settings_from_Parameters_and_switches_reach_Declarations()
        {
            using (var child = new Child())
            {
                string parameters = Child.Key + @"\parameters";
                child.SetValue(parameters, "Postpone_Minutes", 30);
                child.SetValue(parameters, "ProtectedUsers", "alice;bob");
                child.SetValue(parameters, "AutoUpdate", 0);
                child.Run("/Install");

                // /Install writes back what the start read
                Assert.Equal("30", child.GetValue(parameters, "Postpone_Minutes"));
                // ProtectedUsers comes back in upper case.
                Assert.Equal("ALICE;BOB", child.GetValue(parameters, "ProtectedUsers"));
                Assert.Equal("0", child.GetValue(parameters, "AutoUpdate"));
            }
        }

        [Fact]
        public void Log_rolls_over_past_its_size()
        {
            string folder = Path.GetDirectoryName(typeof(Log).Assembly.Location);
            // A file of 1048577 bytes is expected to be past Declarations.LogFile's size limit, so
            // WriteLog moves it to Log2.Txt before appending.
            File.WriteAllText(Path.Combine(folder, "Log1.Txt"), new string('x', 1048577));

            // Runs in the test process, so the log sits beside the test assembly rather than in a
            // Child folder.
            Declarations.LogFile.WriteLog("after the roll-over");

            // Log2.Txt now holds the old content, and Log1.Txt starts again with only the new
            // line.
            Assert.True(new FileInfo(Path.Combine(folder, "Log2.Txt")).Length > 1048576);
            Assert.EndsWith(" after the roll-over" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "Log1.Txt")));
        }
    }
}
