/*
 * Enforces a Windows restart policy in one of four modes chosen in Main from the command line and
 * the running account. Get_Parameters runs first every time and fills the shared Declarations
 * state from command-line flags, then from the product's HKLM key under Parameters, with built-in
 * defaults where neither is present. /Install elevates, writes that configuration back, opens the
 * Status subkey to every user and registers the scheduled tasks; /UnInstall stops and removes
 * them. Under SYSTEM the code loops to decide when a restart is due, while in a user session it
 * shows the restart form. The two sides share state only through Status registry values such as
 * the dialog time, the postpone count and the reboot flags.
 */
using System;
using System.Linq;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Diagnostics;
using Microsoft.Win32;
using ElveRix.My;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Security.AccessControl;

using Crypto;

namespace ElveRix
{
    /// <summary>
    /// Static entry point and helper set; all mutable settings live in Declarations, so
    /// Get_Parameters must run before any method that reads them.
    /// </summary>
    internal static class Module1
    {
        /// <summary>
        /// Full registry path for Registry.GetValue/SetValue; SubKey_Restart is the same location
        /// relative to HKLM for RegistryKey calls, so the two must stay in step.
        /// </summary>
        private const string Key_Restart = @"HKEY_LOCAL_MACHINE\Software\SOLMEREN-Deploy\SOLMEREN-Restart";
        private const string SubKey_Restart = @"Software\SOLMEREN-Deploy\SOLMEREN-Restart";
        /// <summary>
        /// A LicenseKey value equal to this text, compared without case, is turned into a stored
        /// BOUGHT record on the next run.
        /// </summary>
        private const string Activation_Code = "YOUR-ACTIVATION-CODE";

        /// <summary>
        /// Raw Win32 root handle and access mask passed to TOOLS.Get_Reg_Handle, which takes
        /// numeric arguments instead of a RegistryKey.
        /// </summary>
        private const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
        private const int KEY_READ = 0x20019;

        /// <summary>
        /// Set when the command line gave /Persist or /AutoUpdate, so the registry values read
        /// later in Get_Parameters do not override the flag.
        /// </summary>
        private static bool Persist_Set = false;
        private static bool AutoUpdate_Set = false;

        [STAThread]
        static void Main()
        {
            // Parameters are loaded before the mode branch because every branch reads
            // Declarations.
            Get_Parameters();

            if (Declarations.Install_Mode)
            {
                // Self_Elevate ends this process once the elevated copy has started, so the steps
                // below run only in a process that is already elevated or in which elevation could
                // not be started.
                if (!IsAdmin()) { Self_Elevate(); }
                Set_Parameters();
                Set_Reg_Permissions();
                // The task calls run in string concatenation order: the system task is defined,
                // then the user task, then the system task is started, and each result goes into
                // the log line.
                Declarations.LogFile.WriteLog("Install: system task " + Dialog_Schedule.TaskSchedule_System_Agent_Define() + ", user task " + Dialog_Schedule.TaskSchedule_User_Agent_Define() + ", started " + Dialog_Schedule.TaskSchedule_System_Agent_Start());
            }
            else if (Declarations.UnInstall_Mode)
            {
                if (!IsAdmin()) { Self_Elevate(); }
                Dialog_Schedule.TaskSchedule_System_Agent_Stop();
                Dialog_Schedule.TaskSchedule_User_Agent_Stop();
                Declarations.LogFile.WriteLog("UnInstall: system task " + Dialog_Schedule.TaskSchedule_System_Agent_Delete() + ", user task " + Dialog_Schedule.TaskSchedule_User_Agent_Delete());
                // Removes the Status values so a later reinstall does not start with old flags or
                // postpone counts.
                Clear_Data();
            }
            else if (Is_LocalSystem())
            {
                // The SYSTEM branch is taken only when neither /Install nor /UnInstall was given,
                // which is how the scheduled system task runs.
                System_Agent();
            }
            else
            {
                // User session: polls every Protected_Seconds while a protected program owns the
                // foreground window, so the form never appears on top of one.
                while (Protected_Foreground_Applications_Running())
                    System.Threading.Thread.Sleep(Declarations.Protected_Seconds * 1000);
                System.Windows.Forms.Application.Run(MyProject.Forms.Form_Restart);
            }
        }

        // Runs as SYSTEM: every Wait_Minutes, starts the user task's dialog when a restart is due
        // and nothing protected stands in the way.
        public static void System_Agent()
        {
            Declarations.LogFile.WriteLog("SOLMEREN-Restart system agent started");
            Clear_Data();
            if (Declarations.AutoUpdate) { Update.CheckForUpdates(); }

            while (true)
            {
                // Stopwatch counts from the machine's start and, unlike TickCount, doesn't wrap after 24 days.
                Declarations.UpTime_Minutes = (int)(Stopwatch.GetTimestamp() / Stopwatch.Frequency / 60);
                // Any one trigger makes a restart due: uptime at or over the limit, a pending OS
                // reboot, or either reboot flag in Status.
                bool due = Declarations.UpTime_Minutes >= Declarations.Uptime_Max_Minutes || Pending_Reboot() || Get_Reboot_Now_Flag() || Get_Reboot_Soon_Flag();
                // A missing Dialog Time converts to the default DateTime, so the time test passes
                // at once. Example: dialog shown at 10:00 with Postpone_Minutes 60 gives no start
                // at 10:30 and a start from 11:00 on.
                bool start = due && !Protected_Programs_Running() && !Protected_Users_ON() && Get_Dialog_Time().AddMinutes(Declarations.Postpone_Minutes) <= DateTime.Now;
                Declarations.LogFile.WriteLog("SOLMEREN-Restart system uptime " + Declarations.UpTime_Minutes.ToString() + " minutes, restart due " + due.ToString() + ", dialog " + start.ToString());
                if (start) { Dialog_Schedule.TaskSchedule_User_Agent_Start(); }

                // Wait_Minutes is read once at start; changing it in the registry takes effect
                // only after the agent restarts.
                System.Threading.Thread.Sleep(Declarations.Wait_Minutes * 60000);
            }
        }

        /// <summary>
        /// Reads settings in a fixed order: command-line switches, license values, protected lists,
        /// timings and texts, then Persist/AutoUpdate, which fall back to the registry only when no
        /// switch set them. Registry.GetValue returns null when the key itself is missing, which is
        /// why each read also has a ?? fallback to the current value.
        /// </summary>
        public static void Get_Parameters()
        {
            Declarations.Protected_Programs.Clear();
            Declarations.Protected_ForeGround_Programs.Clear();

            foreach (string cmd in ElveRix.My.MyProject.Application.CommandLineArgs)
            {
                // Switches are compared in upper case, so /install and /INSTALL are the same; a
                // later switch of the same kind overwrites an earlier one.
                string arg = cmd.ToUpper();
                if (arg == "/Install".ToUpper())
                {
                    Declarations.Install_Mode = true;
                }
                else if (arg == "/UnInstall".ToUpper())
                {
                    Declarations.UnInstall_Mode = true;
                }
                else if (arg == "/Persist:Y".ToUpper() || arg == "/Persist:Yes".ToUpper())
                {
                    Persist_Set = true;
                    Declarations.Persist = true;
                }
                else if (arg == "/Persist:N".ToUpper() || arg == "/Persist:No".ToUpper())
                {
                    Persist_Set = true;
                    Declarations.Persist = false;
                }
                else if (arg == "/AutoUpdate:N".ToUpper() || arg == "/AutoUpdate:No".ToUpper())
                {
                    AutoUpdate_Set = true;
                    Declarations.AutoUpdate = false;
                }
                else if (arg == "/AutoUpdate:Y".ToUpper() || arg == "/AutoUpdate:Yes".ToUpper())
                {
                    AutoUpdate_Set = true;
                    Declarations.AutoUpdate = true;
                }
                else if (arg == "/?" || arg == "/Help".ToUpper())
                {
                    ElveRix.My.MyProject.Forms.Form_Help.ShowDialog();
                    Environment.Exit(0);
                }
                else
                {
                    // Any switch not listed above, like /?, shows the help form and exits, so a
                    // typo never runs a mode.
                    ElveRix.My.MyProject.Forms.Form_Help.ShowDialog();
                    Environment.Exit(0);
                }
            }

            // Default "Unlicensed" covers a missing value; the original text is kept in
            // License_KeyCode while License is rewritten below into a display status.
            Declarations.License_KeyCode = Conversions.ToString(Registry.GetValue(Key_Restart, "LicenseKey", "Unlicensed") ?? "Unlicensed");
            Declarations.License = Declarations.License_KeyCode;

            Declarations.LicenseCount = Conversions.ToInteger(Registry.GetValue(Key_Restart, "LicenseCount", "1000") ?? "1000");
            Declarations.LicenseTo = Conversions.ToString(Registry.GetValue(Key_Restart, "LicenseTo", "My Company") ?? "My Company");
            Declarations.LogFile.WriteLog("License: " + Declarations.License + " " + Declarations.LicenseCount.ToString() + " " + Declarations.LicenseTo);

            string license = Declarations.License.ToUpper();
            if (license == "Unlicensed".ToUpper())
            {
                Declarations.LogFile.WriteLog("License missing");
            }
            else if (license == "Trial".ToUpper())
            {
                // Trial activation writes a record whose expiry is now plus 30 days, as FILETIME
                // ticks; the write failing is ignored and the status is still shown as licensed.
                Declarations.LogFile.WriteLog("Activating trial license until 30 days from now()");
                try
                {
                    Registry.SetValue(Key_Restart, "LicenseKey", q.EncryptTripleDES("TRIAL#" + Declarations.LicenseTo + "#" + Declarations.LicenseCount.ToString() + "#" + Conversions.ToString(DateTime.Now.AddDays(30d).ToFileTime()), Declarations.License_Key));
                }
                catch (Exception ex)
                {
                }

                Declarations.License = "Licensed until " + DateTime.Now.AddDays(30d).ToShortDateString();
            }
            else if (license == Activation_Code.ToUpper())
            {
                Declarations.LogFile.WriteLog("Activating license");
                // Same record layout as the trial but tagged BOUGHT with an expiry 360 days ahead;
                // unlike the trial branch, a failing write is not caught here.
                Registry.SetValue(Key_Restart, "LicenseKey", q.EncryptTripleDES("BOUGHT#" + Declarations.LicenseTo + "#" + Declarations.LicenseCount.ToString() + "#" + Conversions.ToString(DateTime.Now.AddDays(360d).ToFileTime()), Declarations.License_Key));
                Declarations.License = "Licensed";
            }
            else
            {
                // Any other value is treated as a stored record; a result of "0" is handled as a
                // failed decryption.
                Declarations.License = q.DecryptTripleDES(Declarations.License, Declarations.License_Key);
                if (Declarations.License == "0")
                {
                    Declarations.LogFile.WriteLog("Cannot decrypt license");
                    Declarations.License = "Unlicensed";
                }
                else
                {
                    // The record is split on '#' into tag, LicenseTo, LicenseCount and
                    // LicenseUntil in that order, the layout written by the two activation
                    // branches above.
                    Declarations.LicenseTo = Declarations.License.Split(Conversions.ToChar("#"))[1];
                    Declarations.LicenseCount = Conversions.ToInteger(Declarations.License.Split(Conversions.ToChar("#"))[2]);
                    Declarations.LicenseUntil = Conversions.ToLong(Declarations.License.Split(Conversions.ToChar("#"))[3]);

                    switch (Declarations.License.Split(Conversions.ToChar("#"))[0])
                    {
                        case (string)"TRIAL":
                            // Overdue only once the expiry is more than 30 days in the past.
                            // Example: expiry 40 days ago is at or before now minus 30 days, so
                            // Trial_DaysOverDue becomes true; expiry 10 days ago leaves it false.
                            if (Declarations.LicenseUntil <= DateTime.Now.AddDays(-30d).ToFileTime())
                                Declarations.Trial_DaysOverDue = true;
                            Declarations.License = "Licensed until " + FileTimeToDateTime(Declarations.LicenseUntil).ToShortDateString();
                            break;
                        case (string)"BOUGHT":
                            Declarations.License = "Licensed";
                            break;
                        default:
                            Declarations.License = "Unlicensed";
                            break;
                    }
                }
            }

            Declarations.Protected_Programs.Clear();
            object value = Registry.GetValue(Key_Restart + @"\Parameters", "ProtectedPrograms", null);
            if (value != null)
            {
                // The registry value is a single ';'-separated string, split through late binding
                // into list entries.
                foreach (object Prog in (System.Collections.IEnumerable)NewLateBinding.LateGet(value, null, "split", new object[] { ";" }, null, null, null))
                    Declarations.Protected_Programs.Add(Conversions.ToString(Prog));
            }
            else
            {
                Declarations.Protected_Programs.Clear();
            }

            // The updater process name is always protected, so a restart never begins while it
            // runs.
            if (!Declarations.Protected_Programs.Contains("SOLMEREN-Update".ToUpper())) { Declarations.Protected_Programs.Add("SOLMEREN-Update".ToUpper()); }
            // Entries are upper-cased so that Protected_Programs_Running can compare them with
            // upper-cased process names.
            for (int i = 0; i < Declarations.Protected_Programs.Count; i++)
                Declarations.Protected_Programs[i] = Declarations.Protected_Programs[i].ToUpper();

            Declarations.Protected_ForeGround_Programs.Clear();
            value = Registry.GetValue(Key_Restart + @"\Parameters", "ProtectedForeGroundPrograms", null);
            if (value != null)
            {
                foreach (object Prog in (System.Collections.IEnumerable)NewLateBinding.LateGet(value, null, "split", new object[] { ";" }, null, null, null))
                    Declarations.Protected_ForeGround_Programs.Add(Conversions.ToString(Prog));
            }
            else
            {
                Declarations.Protected_ForeGround_Programs.Clear();
            }
            // Same upper-casing for foreground entries, which
            // Protected_Foreground_Applications_Running matches as substrings.
            for (int i = 0; i < Declarations.Protected_ForeGround_Programs.Count; i++)
                Declarations.Protected_ForeGround_Programs[i] = Declarations.Protected_ForeGround_Programs[i].ToUpper();

            Declarations.Protected_Users.Clear();
            value = Registry.GetValue(Key_Restart + @"\Parameters", "ProtectedUsers", null);
            if (value != null)
            {
                foreach (object User in (System.Collections.IEnumerable)NewLateBinding.LateGet(value, null, "split", new object[] { ";" }, null, null, null))
                    Declarations.Protected_Users.Add(Conversions.ToString(User));
            }
            else
            {
                Declarations.Protected_Users.Clear();
            }
            // Upper-cased because GetLoggedOnUsers returns upper-case names and HasCommonString
            // compares with case.
            for (int i = 0; i < Declarations.Protected_Users.Count; i++)
                Declarations.Protected_Users[i] = Declarations.Protected_Users[i].ToUpper();

            // Each timing passes its current value as the default, so a missing value keeps the
            // compiled-in default.
            Declarations.Wait_Minutes = Conversions.ToInteger(Registry.GetValue(Key_Restart + @"\Parameters", "Wait_Minutes", Declarations.Wait_Minutes) ?? Declarations.Wait_Minutes);
            Declarations.Uptime_Max_Minutes = Conversions.ToInteger(Registry.GetValue(Key_Restart + @"\Parameters", "Uptime_Max_Minutes", Declarations.Uptime_Max_Minutes) ?? Declarations.Uptime_Max_Minutes);
            Declarations.Postpone_Minutes = Conversions.ToInteger(Registry.GetValue(Key_Restart + @"\Parameters", "Postpone_Minutes", Declarations.Postpone_Minutes) ?? Declarations.Postpone_Minutes);
            Declarations.CountDown_Seconds = Conversions.ToInteger(Registry.GetValue(Key_Restart + @"\Parameters", "CountDown_Seconds", Declarations.CountDown_Seconds) ?? Declarations.CountDown_Seconds);
            Declarations.Protected_Seconds = Conversions.ToInteger(Registry.GetValue(Key_Restart + @"\Parameters", "Protected_Seconds", Declarations.Protected_Seconds) ?? Declarations.Protected_Seconds);

            Declarations.Button_Restart_Txt = Conversions.ToString(Registry.GetValue(Key_Restart + @"\Parameters", "Button_Restart_Txt", Declarations.Button_Restart_Txt) ?? Declarations.Button_Restart_Txt);
            Declarations.Button_Postpone_Txt = Conversions.ToString(Registry.GetValue(Key_Restart + @"\Parameters", "Button_Postpone_Txt", Declarations.Button_Postpone_Txt) ?? Declarations.Button_Postpone_Txt);

            // HTTP1 alone passes null as the default; the ?? still falls back to the current
            // value, so the result is the same as for HTTP2 and HTTP3.
            Declarations.HTTP1 = Conversions.ToString(Registry.GetValue(Key_Restart + @"\Parameters", "HTTP1", null) ?? Declarations.HTTP1);
            Declarations.HTTP2 = Conversions.ToString(Registry.GetValue(Key_Restart + @"\Parameters", "HTTP2", Declarations.HTTP2) ?? Declarations.HTTP2);
            Declarations.HTTP3 = Conversions.ToString(Registry.GetValue(Key_Restart + @"\Parameters", "HTTP3", Declarations.HTTP3) ?? Declarations.HTTP3);

            if (!Persist_Set) { Declarations.Persist = Conversions.ToBoolean(Registry.GetValue(Key_Restart + @"\Parameters", "Persist", Declarations.Persist) ?? Declarations.Persist); }
            if (!AutoUpdate_Set) { Declarations.AutoUpdate = Conversions.ToBoolean(Registry.GetValue(Key_Restart + @"\Parameters", "AutoUpdate", Declarations.AutoUpdate) ?? Declarations.AutoUpdate); }

            // Reads the stored count back, giving 1 when none is stored.
            Declarations.Warning_Number = Get_PostPone_Count();
        }

        /// <summary>
        /// Writes the configuration currently held in Declarations, as merged by Get_Parameters,
        /// back to the registry, so switches given with /Install become the stored defaults.
        /// </summary>
        public static void Set_Parameters()
        {
            // Starts the install with empty Status values.
            Clear_Data();

            try
            {
                // Keys are created up front because the Registry.SetValue calls below write
                // values, and a failure here is only logged.
                Registry.LocalMachine.CreateSubKey(SubKey_Restart).Close();
                Registry.LocalMachine.CreateSubKey(SubKey_Restart + @"\Parameters").Close();
                Registry.LocalMachine.CreateSubKey(SubKey_Restart + @"\Status").Close();
            }
            catch (Exception ex)
            {
                Declarations.LogFile.WriteLog("Reg error create " + ex.Message);
            }

            try
            {
                Registry.SetValue(Key_Restart + @"\Parameters", "ProtectedPrograms", string.Join(";", Declarations.Protected_Programs.Cast<string>()), RegistryValueKind.String);
                Registry.SetValue(Key_Restart + @"\Parameters", "ProtectedForeGroundPrograms", string.Join(";", Declarations.Protected_ForeGround_Programs.Cast<string>()), RegistryValueKind.String);
                Registry.SetValue(Key_Restart + @"\Parameters", "ProtectedUsers", string.Join(";", Declarations.Protected_Users.Cast<string>()), RegistryValueKind.String);

                Registry.SetValue(Key_Restart + @"\Parameters", "Protected_Seconds", Declarations.Protected_Seconds, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "Wait_Minutes", Declarations.Wait_Minutes, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "Uptime_Max_Minutes", Declarations.Uptime_Max_Minutes, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "Postpone_Minutes", Declarations.Postpone_Minutes, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "CountDown_Seconds", Declarations.CountDown_Seconds, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "Button_Restart_Txt", Declarations.Button_Restart_Txt, RegistryValueKind.String);
                Registry.SetValue(Key_Restart + @"\Parameters", "Button_Postpone_Txt", Declarations.Button_Postpone_Txt, RegistryValueKind.String);

                Registry.SetValue(Key_Restart + @"\Parameters", "HTTP1", Declarations.HTTP1, RegistryValueKind.String);
                Registry.SetValue(Key_Restart + @"\Parameters", "HTTP2", Declarations.HTTP2, RegistryValueKind.String);
                Registry.SetValue(Key_Restart + @"\Parameters", "HTTP3", Declarations.HTTP3, RegistryValueKind.String);

                // Booleans stored as DWord become 1 or 0, which Conversions.ToBoolean in
                // Get_Parameters reads back as true or false.
                Registry.SetValue(Key_Restart + @"\Parameters", "AutoUpdate", Declarations.AutoUpdate, RegistryValueKind.DWord);
                Registry.SetValue(Key_Restart + @"\Parameters", "Persist", Declarations.Persist, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Declarations.LogFile.WriteLog("Reg Set " + ex.Message);
            }
        }

        public static bool IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Restarts this executable with the "runas" verb to raise the UAC prompt, passing on every
        /// argument after the executable path, each preceded by a space.
        /// </summary>
        public static void Self_Elevate()
        {
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = Environment.GetCommandLineArgs()[0],
                Verb = "runas"
            };

            int i = -1;
            startInfo.Arguments = "";
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                i += 1;
                if (i > 0)
                    startInfo.Arguments += " " + argument;
            }

            try
            {
                // If the user declines the prompt, Process.Start throws; the message is shown and
                // this process carries on without exiting.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.Message);
                return;
            }

            Environment.Exit(0);
        }
        /// <summary>
        /// Deletes each per-cycle Status value; a missing Status key does nothing, and DeleteValue
        /// with false does not throw for missing values.
        /// </summary>
        public static void Clear_Data()
        {
            RegistryKey sw = Registry.LocalMachine.OpenSubKey(SubKey_Restart + @"\Status", true);
            if (!Information.IsNothing(sw))
            {
                sw.DeleteValue("RF", false);
                sw.DeleteValue("Reboot Now", false);
                sw.DeleteValue("Reboot Soon", false);
                sw.DeleteValue("Dialog Time", false);
                sw.DeleteValue("Postpone Until", false);
                sw.DeleteValue("PostPone Count", false);
                sw.Close();
            }
        }

        /// <summary>
        /// Returns UTC ticks counted from 1601-01-01 instead of year 1, the FILETIME origin;
        /// FileTimeToDateTime goes the other way through DateTime.FromFileTime and returns local
        /// time.
        /// </summary>
        public static long DateTimeToFileTime(DateTime dateTime)
        {
            DateTime epoch = new DateTime(1601, 1, 1);
            long epochTicks = epoch.Ticks;
            return dateTime.ToUniversalTime().Ticks - epochTicks;
        }
        public static DateTime FileTimeToDateTime(long fileTime)
        {
            return DateTime.FromFileTime(fileTime);
        }
        public static bool Get_Reboot_Now_Flag()
        {
            // A missing value uses the default 0, which converts to false.
            return Conversions.ToBoolean(MyProject.Computer.Registry.GetValue(Key_Restart + @"\Status", "Reboot Now", 0));
        }
        public static bool Get_Reboot_Soon_Flag()
        {
            return Conversions.ToBoolean(MyProject.Computer.Registry.GetValue(Key_Restart + @"\Status", "Reboot Soon", 0));
        }

        /// <summary>
        /// Read in the agent's time test; Set_Dialog_Time stores the time as a local-culture string
        /// that Conversions.ToDate parses back.
        /// </summary>
        public static DateTime Get_Dialog_Time()
        {
            return Conversions.ToDate(MyProject.Computer.Registry.GetValue(Key_Restart + @"\Status", "Dialog Time", null));
        }

        public static void Set_Dialog_Time()
        {
            MyProject.Computer.Registry.SetValue(Key_Restart + @"\Status", "Dialog Time", DateAndTime.Now.ToString(), RegistryValueKind.String);
        }

        /// <summary>
        /// Never returns 0: a missing value, a value that fails conversion and a stored 0 all give
        /// 1. Example: a stored 3 returns 3.
        /// </summary>
        public static int Get_PostPone_Count()
        {
            int PostPone_Count = 1;
            try
            {
                PostPone_Count = Conversions.ToInteger(MyProject.Computer.Registry.GetValue(Key_Restart + @"\Status", "PostPone Count", 1));
            }
            catch (Exception ex)
            {
                PostPone_Count = 1;
            }

            return PostPone_Count == 0 ? 1 : PostPone_Count;
        }

        public static void Set_PostPone_Count(int PostPone_Count)
        {
            MyProject.Computer.Registry.SetValue(Key_Restart + @"\Status", "PostPone Count", PostPone_Count, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Gives Everyone read and write on the Status key so the restart dialog, running in a
        /// non-admin user session, can write dialog time and postpone count under HKLM.
        /// </summary>
        public static void Set_Reg_Permissions()
        {
            string keypath = @"SOFTWARE\SOLMEREN-Deploy\SOLMEREN-Restart\Status";
            try
            {
                var key = Registry.LocalMachine.OpenSubKey(keypath, true);
                if (key == null)
                    key = Registry.LocalMachine.CreateSubKey(keypath);

                var keyAccessRules = key.GetAccessControl();
                // Turns inheritance from the parent key on, keeping the inherited rules alongside
                // the added one.
                keyAccessRules.SetAccessRuleProtection(false, false);

                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var registryRights = RegistryRights.ReadKey | RegistryRights.WriteKey;
                var inheritanceFlags = InheritanceFlags.None;
                // With no inheritance flags the added rule applies to the Status key itself and
                // not to any subkeys.
                var propagationFlags = PropagationFlags.NoPropagateInherit;
                var accessControlType = AccessControlType.Allow;

                var permissions = new RegistryAccessRule(sid, registryRights, inheritanceFlags, propagationFlags, accessControlType);
                keyAccessRules.AddAccessRule(permissions);
                key.SetAccessControl(keyAccessRules);
            }
            catch (Exception ex)
            {
                Declarations.LogFile.WriteLog("Error setting reg permission " + keypath + " " + ex.Message);
            }
        }

        /// <summary>
        /// Checks several known reboot-pending markers in turn, and the first non-empty result ends
        /// the search; any exception makes the result false.
        /// </summary>
        public static bool Pending_Reboot()
        {
            bool pending = false;
            string Reboot = "";
            try
            {
                if (Reboot == "")
                    Reboot = Conversions.ToString(MyProject.Computer.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing", "RebootPending", "") ?? "");

                if (Reboot == "")
                {
                    // RegEnumValue at index 0 returns 0 only when the RebootRequired key holds at
                    // least one value, and in that case the filled buffer counts as a pending
                    // reboot.
                    var hKey = TOOLS.Get_Reg_Handle(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", KEY_READ, false);
                    int buffSize = 65535;
                    string buff = Strings.Space(buffSize);
                    int getValueRet = TOOLS.RegEnumValue(hKey, 0, ref buff, ref buffSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (getValueRet == 0) Reboot = buff;
                }

                if (Reboot == "")
                    Reboot = Conversions.ToString(MyProject.Computer.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Updates", "UpdateExeVolatile", "") ?? "");

                if (Reboot == "")
                    Reboot = Conversions.ToString(MyProject.Computer.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager", "SystemUpdateOnBoot", "") ?? "");

                // Repeats the earlier locations through TOOLS.Get_Reg_Handle with the last
                // argument true, covering the cases the first pass found empty.
                if (Reboot == "")
                    Reboot = TOOLS.Get_Reg_Val(TOOLS.Get_Reg_Handle(HKEY_LOCAL_MACHINE, @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing", KEY_READ, true), "RebootPending");

                if (Reboot == "")
                {
                    var hKey = TOOLS.Get_Reg_Handle(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", KEY_READ, true);
                    int buffSize = 65535;
                    string buff = Strings.Space(buffSize);
                    int getValueRet = TOOLS.RegEnumValue(hKey, 0, ref buff, ref buffSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (getValueRet == 0) Reboot = buff;
                }

                if (Reboot == "")
                    Reboot = TOOLS.Get_Reg_Val(TOOLS.Get_Reg_Handle(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Updates", KEY_READ, true), "UpdateExeVolatile");
            }
            catch (Exception ex)
            {
                Reboot = "";
            }
            pending = (Reboot != "");
            return pending;
        }

        /// <summary>
        /// True only when the account name is NT AUTHORITY\SYSTEM, compared in upper case; this is
        /// what sends Main into the system agent loop.
        /// </summary>
        public static bool Is_LocalSystem()
        {
            bool Ret = false;

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            if (principal.Identity.Name.ToUpper() == @"NT AUTHORITY\SYSTEM")
            {
                Ret = true;
            }
            return Ret;
        }

        public static bool Protected_Programs_Running()
        {
            bool Ret = false;
            foreach (Process process in Process.GetProcesses())
            {
                // ProcessName has no ".exe", so list entries must be bare names; the match is
                // exact after upper-casing, and the first hit is logged and ends the scan.
                if (Declarations.Protected_Programs.Contains(process.ProcessName.ToUpper()))
                {
                    Declarations.LogFile.WriteLog("SOLMEREN-Restart system Protected program \"" + process.ProcessName + "\"");
                    Ret = true;
                    break;
                }
            }
            return Ret;
        }

        /// <summary>
        /// Builds the list of interactive users from profiles loaded under HKEY_USERS, skipping
        /// .DEFAULT and the SYSTEM, LOCAL SERVICE and NETWORK SERVICE SIDs.
        /// </summary>
        public static StringCollection GetLoggedOnUsers()
        {
            StringCollection LoggedOn = new StringCollection();
            LoggedOn.Clear();
            try
            {
                foreach (string subkey in Registry.Users.GetSubKeyNames())
                {
                    if (subkey.StartsWith(".DEFAULT") | subkey.StartsWith("S-1-5-18") | subkey.StartsWith("S-1-5-19") | subkey.StartsWith("S-1-5-20"))
                    {
                        continue;
                    }

                    // A user's Volatile Environment key exists only while that user is logged on;
                    // subkeys without it, such as _Classes hives, give null and are skipped.
                    var val = Conversions.ToString(Registry.GetValue("HKEY_USERS\\" + subkey + "\\Volatile Environment", "USERNAME", null));
                    if (!string.IsNullOrEmpty(val))
                        LoggedOn.Add(val.ToUpper());
                }
            }
            catch (Exception ex)
            {
                // On failure the exception message itself is added to the list, so it is compared
                // against the protected users like a name.
                LoggedOn.Add(ex.Message);
                Declarations.LogFile.WriteLog("Error getting logged on user " + ex.Message);
            }

            return LoggedOn;
        }

        /// <summary>
        /// Returns true on the first string of collection1 found in collection2; the comparison is
        /// case-sensitive, which is why both lists are upper-cased beforehand.
        /// </summary>
        public static bool HasCommonString(StringCollection collection1, StringCollection collection2)
        {
            foreach (string collection1String in collection1)
            {
                if (collection2.Contains(collection1String))
                {
                    return true;
                }
            }
            return false;
        }
        public static bool Protected_Users_ON()
        {
            return HasCommonString(GetLoggedOnUsers(), Declarations.Protected_Users);
        }
        /// <summary>
        /// Finds the process that owns the foreground window and checks its name against the
        /// foreground list.
        /// </summary>
        public static bool Protected_Foreground_Applications_Running()
        {
            bool Ret = false;

            IntPtr p = IntPtr.Zero;
            // GetWindowThreadProcessId writes the owning process id into p; that id then selects
            // the process whose name is logged and matched.
            TOOLS.GetWindowThreadProcessId(TOOLS.GetForegroundWindow(), ref p);
            string pn = System.Diagnostics.Process.GetProcessById((int)p).ProcessName;
            Declarations.LogFile.WriteLog("SOLMEREN-Restart Foreground program \"" + pn + "\"");

            foreach (string program in Declarations.Protected_ForeGround_Programs)
                if (program != "" && pn.ToUpper().Contains(program))
                {
                    Declarations.LogFile.WriteLog("SOLMEREN-Restart system Protected Foreground program \"" + pn + "\"");
                    Ret = true;
                    break;
                }
            return Ret;
        }

        /// <summary>
        /// Removes the system task first unless Persist is set, so with Persist off the agent does
        /// not come back after the restart.
        /// </summary>
        public static void Reboot(int wait)
        {
            if (!Declarations.Persist) { Dialog_Schedule.TaskSchedule_System_Agent_Delete(); }

            new Process
            {
                StartInfo =
                {
                    FileName = "shutdown.exe",
                    Arguments = @"/f /r /d P:4:1 /t " + wait.ToString() + " /c \"Reboot by SOLMEREN-Restart\""
                }
            }.Start();

            Declarations.LogFile.WriteLog("REBOOT " + DateAndTime.Now.ToString());
        }
    }

}
