/*
 * Checks a remote update service on a separate thread and, when auto-update is on and the reported
 * version differs from the running one, downloads a zip, installs it over the application's
 * startup folder and restarts the process. CheckForUpdates starts a thread that runs
 * Do_CheckForUpdates, which waits five minutes, posts the current version and license key code,
 * and looks for a "LatestVersion=" marker in the reply. The zip is saved in the temp folder held
 * in UpdateDirectory, and ExtractUpdate unpacks it into that same folder. ExtractUpdate then
 * renames the existing program files to ".old" before copying the new ones in, and copies the old
 * files back if any step throws. The installed file version is then written to an uninstall
 * registry entry before the restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ElveRix
{
    internal static class Update
    {
        /// <summary>
        /// Shared by the download and the extraction, so it holds both the zip and its unpacked
        /// files; it is deleted before each download and after a successful install.
        /// </summary>
        private static string UpdateDirectory = Path.Combine(Path.GetTempPath(), "ElveRix_Update_Temp");

        /// <summary>
        /// Installed as the process-wide certificate callback; a connection is accepted only when
        /// the platform reports no SSL policy errors, so any name, chain or availability error
        /// rejects the request.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void CheckForUpdates()
        {
            // The thread is not marked as background, so it keeps the process alive through the
            // five-minute wait and the whole update.
            var thread = new Thread(() => Do_CheckForUpdates());
            thread.Start();
        }

        /// <summary>
        /// Always returns false; a successful update shows only as a restart. Any exception from
        /// the check, download or install is caught and logged.
        /// </summary>
        public static bool Do_CheckForUpdates()
        {
            // Wait 5 minutes for system to boot up before updates
            Declarations.LogFile.WriteLog("Sleep 5 minutes: ");
            Thread.Sleep(300000);   // 5 Minutes

            Declarations.LogFile.WriteLog("Checking for updates: ");

            try
            {
                var client = new WebClient();

                client.UseDefaultCredentials = true;
                // The server receives the running version and license key code as headers on a
                // POST whose body is "Update".
                client.Headers.Add("Version", My.MyProject.Application.Info.Version.ToString());
                client.Headers.Add("KeyCode", Declarations.License_KeyCode);

                // Validate SSL certificates.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                // Both settings are process-wide and affect every later ServicePointManager-based
                // request, not only this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var updateResponse = client.UploadString(
                    "https://updates.example/update/Update.aspx",
                    "Update"
                );

                if (updateResponse.Contains("LatestVersion=") && !updateResponse.Contains($"LatestVersion={My.MyProject.Application.Info.Version.ToString()}"))
                {
                    // Logs the whole response body, not just the version number.
                    Declarations.LogFile.WriteLog($"Latest Version : {updateResponse}");
                    Declarations.LogFile.WriteLog($"Current Version: {My.MyProject.Application.Info.Version.ToString()}");
                    if (!Declarations.AutoUpdate)
                    {
                        Declarations.LogFile.WriteLog("AutoUpdate disabled - Continue at current version");
                    }
                    else
                    {
                        Declarations.LogFile.WriteLog("AutoUpdate enabled - Downloading ");

                        string tempFilePath = Path.Combine(UpdateDirectory, "Update.zip");
                        // A failed update leaves its files here, and extracting over them fails
                        if (Directory.Exists(UpdateDirectory)) { Directory.Delete(UpdateDirectory, true); }
                        if (!Directory.Exists(Path.GetDirectoryName(tempFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(tempFilePath));
                        }

                        using (HttpClient httpClient = new HttpClient())
                        {
                            // .Result blocks this worker thread until the response arrives; a
                            // network failure surfaces as an exception caught by the outer
                            // handler.
                            var response = httpClient.GetAsync("https://updates.example/update/update.zip").Result;
                            if (response.IsSuccessStatusCode)
                            {
                                using (var stream = response.Content.ReadAsStreamAsync().Result)
                                {
                                    using (var fileStream = File.Create(tempFilePath))
                                    {
                                        stream.CopyTo(fileStream);
                                    }
                                }
                                Declarations.LogFile.WriteLog("New version downloaded - Installing");
                                // Restarts only when installation succeeded; on false the old
                                // files have already been copied back and the temp folder is left
                                // for the next run to delete.
                                if (ExtractUpdate(tempFilePath))
                                {
                                    Declarations.LogFile.WriteLog("New version installed - Restarting application.");
                                    RestartApplication();
                                }
                            }
                            else
                            {
                                Declarations.LogFile.WriteLog($"Failed to download update. HTTP Status Code: {response.StatusCode}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Declarations.LogFile.WriteLog($"Check for updates failed: {ex.Message}");
            }

            Declarations.LogFile.WriteLog("Check for updates finished: ");
            return false;
        }
        /// <summary>
        /// Returns true once the new files are in place. On failure, every file recorded in
        /// movedFiles is copied back from its ".old" copy; the ".old" files remain in the folder in
        /// both outcomes.
        /// </summary>
        private static bool ExtractUpdate(string updateFileName)
        {
            var movedFiles = new List<string>();
            try
            {
                // Extract update.zip to update folder
                ZipFile.ExtractToDirectory(updateFileName, UpdateDirectory);

                // Get files and directories in current application folder (SOLMEREN-Restart)
                var existingFiles = Directory.GetFiles(System.Windows.Forms.Application.StartupPath);

                // Only top-level files are handled, so subdirectories are neither backed up nor
                // updated. Files starting with "update." keep their names; every other file is
                // renamed and recorded so the catch block can restore it.
                foreach (var existingFile in existingFiles)
                {
                    // Do not move anything with 'update.' at the beginning of the file name
                    // (Update.exe.config, Update.exe need to stay in the SOLMEREN-Restart directory)
                    if (!Path.GetFileName(existingFile).StartsWith("update.", StringComparison.OrdinalIgnoreCase))
                    {
                        string existingBackupFile = existingFile + ".old";
                        // File.Move throws if the target exists, so a backup left by an earlier
                        // update is removed first.
                        if (File.Exists(existingBackupFile))
                        {
                            // Delete existing file that will received the .old extension name
                            File.Delete(existingBackupFile);
                        }
                        File.Move(existingFile, existingBackupFile);
                        movedFiles.Add(existingFile);
                    }
                }

                // Copy all files but the downloaded zip from temp update folder to SOLMEREN Restart folder
                var updateFiles = Directory.GetFiles(UpdateDirectory);
                for (int i = 0; i < updateFiles.Length; i++)
                {
                    var updateFile = updateFiles[i];
                    // The downloaded zip sits in the same folder as its extracted contents, so it
                    // is skipped by exact path match.
                    if (updateFile == updateFileName) { continue; }
                    var destinationFile = Path.Combine(System.Windows.Forms.Application.StartupPath, Path.GetFileName(updateFile));
                    // Overwrite is needed for files that were not renamed away, such as those
                    // starting with "update.".
                    File.Copy(updateFile, destinationFile, true);
                }

                // Update registry with ElveRix.exe current version number
                try
                {
                    {
                        const string SubKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{3D957121-E0DA-4BD4-ABB4-9AA70E0397B0}";
                        // Opening HKLM for writing needs elevated rights; any failure here is
                        // logged and does not fail the install.
                        using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKeyName, true))
                        {
                            // When the key does not exist, the version update is skipped without a
                            // log entry.
                            if (rk != null)
                            {
                                // Set the version to the new version number
                                rk.SetValue("DisplayVersion", GetFileVersion(Path.Combine(System.Windows.Forms.Application.StartupPath, "SOLMEREN-Restart.Exe")));
                                Declarations.LogFile.WriteLog("Version number set to " + My.MyProject.Application.Info.Version.ToString() + " for product {3D957121-E0DA-4BD4-ABB4-9AA70E0397B0}");
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Declarations.LogFile.WriteLog("Error update version number in registry: " + ex.Message);
                }

                // Cleared so that the next update extracts into an empty folder.
                Directory.Delete(UpdateDirectory, true);
                return true;
            }
            catch (Exception ex)
            {
                // Put the old files back, so that the program folder stays whole
                foreach (var existingFile in movedFiles)
                    File.Copy(existingFile + ".old", existingFile, true);
                Declarations.LogFile.WriteLog("Error extracting update: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Application.Restart starts a new instance and asks the forms to close; Environment.Exit
        /// then ends this process at once with code 0, whatever other threads are still running.
        /// </summary>
        private static void RestartApplication()
        {
            // Restart the current application
            System.Windows.Forms.Application.Restart();

            // Make sure to exit the current process
            Environment.Exit(0);
        }
        /// <summary>
        /// Falls back to the running application's version whenever reading the file's version info
        /// throws, for example when the file is missing.
        /// </summary>
        public static string GetFileVersion(string filePath)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(filePath).FileVersion;
            }
            catch(Exception ex) 
            {
                return My.MyProject.Application.Info.Version.ToString();
            }
        }
    }
}
