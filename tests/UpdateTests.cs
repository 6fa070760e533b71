using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElveRix.Tests
{
    // J9: the update check against the update-server stand-in, which .ci/run starts with a newer
    // version. AutoUpdate stays off: an update would move the test's own files and end the process.
    public class UpdateTests
    {
        [Fact]
        public void Check_sends_version_and_key_code_and_with_AutoUpdate_off_keeps_the_version()
        {
            string requests = Path.Combine(Environment.GetEnvironmentVariable("UPDATE_SERVER_FOLDER") ?? "/tmp/update-server", "requests.log");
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
    }
}
