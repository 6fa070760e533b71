/*
 * Registers, removes, runs and stops two Windows Task Scheduler tasks through the TaskScheduler
 * library's TaskService: one system agent and one per-user dialog agent. The define methods read
 * an XML task template embedded in the assembly, fill in its placeholders and register it under a
 * fixed name in the root folder; the other methods find the task by that name. Every method opens
 * and disposes its own TaskService, catches any exception and returns false, so true is the only
 * sign of success. Start and stop only work after the matching define, because a missing task
 * makes the call fail and return false.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ElveRix
{
    static class Dialog_Schedule
    {
        /// <summary>
        /// These fixed names are both the registration names and, with a leading backslash, the
        /// lookup paths used by the start and stop methods.
        /// </summary>
        static string User_TaskName = "SOLMEREN-Restart Dialog";
        static string System_TaskName = "SOLMEREN-Restart";

        // Executable Entry to create a System Agent to start SOLMEREN-Restart at boot time.
        public static bool TaskSchedule_System_Agent_Define()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    TaskDefinition td = service.NewTask();
                    String template = "";

                    // If this resource name is not embedded, the stream is null and the
                    // StreamReader constructor throws; the catch below then logs it and returns
                    // false.
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElveRix.System_Schedule.xml"))
                        template = new System.IO.StreamReader(stream).ReadToEnd();

                    String args = "";

                    // args is empty, so the placeholder is simply removed and the task runs the
                    // executable with no parameters.
                    template = template.Replace("$$Parameters$$", args);
                    // The path is quoted so that spaces in the install directory do not split the
                    // command line. The executable name is fixed here rather than taken from the
                    // running process.
                    template = template.Replace("$$Path$$", "\"" + Application.StartupPath + "\\SOLMEREN-Restart.Exe\"");


                    // Setting XmlText replaces the whole definition with the template, so the
                    // template alone decides triggers, principal and settings. Registering with a
                    // name that already exists updates that task, so defining twice is harmless.
                    td.XmlText = template;
                    service.RootFolder.RegisterTaskDefinition(System_TaskName, td);
                }
            }
            catch (Exception ex)
            {
                // Only the define methods log their failures; the delete, start and stop methods
                // drop the exception and only return false.
                Declarations.LogFile.WriteLog("tasksch " + ex.Message);
                result = false;
            }

            return result;
        }
        // Executable Entry to create a User Agent that brings up a SOLMEREN-Restart dialog box
        public static bool TaskSchedule_User_Agent_Define()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    TaskDefinition td = service.NewTask();
                    String template = "";

                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElveRix.User_Schedule.xml"))
                        template = new System.IO.StreamReader(stream).ReadToEnd();

                    String args = "";

                    template = template.Replace("$$Parameters$$", args);
                    template = template.Replace("$$Path$$", "\"" + Application.StartupPath + "\\SOLMEREN-Restart.Exe\"");

                    td.XmlText = template;
                    service.RootFolder.RegisterTaskDefinition(User_TaskName, td);
                }
            }
            catch (Exception ex)
            {
                Declarations.LogFile.WriteLog("tasksch " + ex.Message);
                result = false;
            }
            return result;
        }

        // Executable Entry to delete a System Agent SOLMEREN-Restart
        public static bool TaskSchedule_System_Agent_Delete()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    // The true argument makes deleting a task that does not exist throw, so this
                    // reports false rather than treating absence as success.
                    service.RootFolder.DeleteTask(System_TaskName, true);
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        // Executable Entry to delete the User Agent that brings up a SOLMEREN-Restart dialog box
        public static bool TaskSchedule_User_Agent_Delete()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    service.RootFolder.DeleteTask(User_TaskName, true);
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }


        public static bool TaskSchedule_System_Agent_Start()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    // This runs one instance immediately, independent of the task's own triggers.
                    service.GetTask("\\" + System_TaskName).Run();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        // Executable Entry to start the User Agent that brings up a SOLMEREN-Restart dialog box
        public static bool TaskSchedule_User_Agent_Start()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    service.GetTask("\\" + User_TaskName).Run();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        public static bool TaskSchedule_System_Agent_Stop()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    // This stops running instances but leaves the task registered, so its triggers
                    // can still start it later.
                    service.GetTask("\\" + System_TaskName).Stop();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        // Executable Entry to stop the User Agent that brings up a SOLMEREN-Restart dialog box
        public static bool TaskSchedule_User_Agent_Stop()
        {
            bool result = true;

            try
            {
                using (TaskService service = new TaskService())
                {
                    service.GetTask("\\" + User_TaskName).Stop();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }
    }
}
