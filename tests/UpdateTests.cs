using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace ElveRix.Tests
{
    // The update check against the update-server stand-in, which .ci/run starts with a newer
    // version. In-process AutoUpdate stays off: an update would move the test's own files and end the process.
    public class UpdateTests
    {
        static readonly string Server_Folder = Environment.GetEnvironmentVariable("UPDATE_SERVER_FOLDER") ?? "/tmp/update-server";

        [Fact]
        public void Check_sends_version_and_key_code_and_with_AutoUpdate_off_keeps_the_version()
        {
            string requests = Path.Combine(Server_Folder, "requests.log");
            int before = File.Exists(requests) ? File.ReadAllLines(requests).Length : 0;
            Declarations.AutoUpdate = false;
            Declarations.License_KeyCode = "Unlicensed";

            Update.Do_CheckForUpdates();

            string request = File.ReadAllLines(requests).Skip(before).Single();
            Assert.Equal("POST /update/Update.aspx Version=" + typeof(Update).Assembly.GetName().Version + " KeyCode=Unlicensed", request);
            string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log1.Txt"));
            Assert.Contains("AutoUpdate disabled - Continue at current version", log);
            Assert.DoesNotContain("Check for updates failed", log);
        }

        // Two agents with AutoUpdate on, a minute apart: the first installs over what a failed update
        // left in its temp folder and starts again; the second downloads a zip that is broken by then.
        [Fact]
        public void AutoUpdate_installs_over_a_failed_update_and_a_broken_download_installs_nothing()
        {
            string zip = Path.Combine(Server_Folder, "update.zip");
            using (var left = new Child())
            using (var broken = new Child())
            {
                File.Delete(zip);
                ZipFile.CreateFromDirectory(left.Program, zip);
                Directory.CreateDirectory(Path.Combine(left.Folder, "ElveRix_Update_Temp"));
                File.WriteAllText(Path.Combine(left.Folder, "ElveRix_Update_Temp", "SOLMEREN-Restart.exe"), "");
                left.Start("", asSystem: true);
                Thread.Sleep(60000);
                broken.Start("", asSystem: true);

                Assert.True(Child.WaitFor(() => left.Log.Contains("New version installed") && left.Log.Contains("system agent started"), 330), left.Log);
                Assert.DoesNotContain("Error extracting update", left.Log);
                File.WriteAllText(zip, "not a zip");

                Assert.True(Child.WaitFor(() => broken.Log.Contains("Check for updates finished") || broken.Log.Contains("New version installed"), 120), broken.Log);
                Assert.Contains("Error extracting update", broken.Log);
                Assert.DoesNotContain("New version installed", broken.Log);
                Assert.True(File.Exists(Path.Combine(broken.Program, "SOLMEREN-Restart.exe")));
            }
        }
    }
}
