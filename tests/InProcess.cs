using System;
using System.IO;

namespace ElveRix.Tests
{
    /// <summary>
    /// The test process's own registry, task store and shutdown.exe record, for the parts that are
    /// tested in-process; set before the first use of the registry.
    /// </summary>
    static class InProcess
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "solmeren-tests-" + Guid.NewGuid().ToString("N"));
        public static string Record => Path.Combine(Folder, "shutdown.txt");
        public static string Tasks => Path.Combine(Folder, "tasks");

        static InProcess()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_PATH", Tasks);
            Environment.SetEnvironmentVariable("SHUTDOWN_RECORD", Record);
            Environment.SetEnvironmentVariable("PATH", Child.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static void Use() { }
    }
}
