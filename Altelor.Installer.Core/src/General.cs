/*
 * Static helpers that an installer's custom actions call to copy folder trees, create shortcuts,
 * run shell commands, stop processes, run MySQL statements and build MySQL connection strings.
 * They also append to a log file in the temp folder and drive the Windows Installer progress bar.
 * Most helpers log through Log, and command and process failures are written there instead of
 * being thrown. For progress, call ResetProgress first so that each later DisplayActionData
 * message moves the bar by the configured number of ticks.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IWshRuntimeLibrary;
using Microsoft.Deployment.WindowsInstaller;
using MySql.Data.MySqlClient;
using File = System.IO.File;

namespace Altelor.Installer.Core
{
    public static class General
    {
        public static void Copy(string sourcePath, string destinationPath)
        {
            // Create every subdirectory first so that each File.Copy below has an existing target
            // folder.
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Replace swaps every occurrence of sourcePath in the path, not only the leading
                // one.
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));
            }

            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                // The true argument overwrites files that already exist at the destination.
                File.Copy(newPath, newPath.Replace(sourcePath, destinationPath), true);
            }
        }

        public static void CreateShortcut(string sourceFile, string description, string arguments, string icon, string shortcutFile)
        {
            var dir = Path.GetDirectoryName(shortcutFile);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var sourceFileInfo = new FileInfo(sourceFile);

            // Uses the Windows Script Host COM object; the .lnk file is written only when Save
            // runs.
            var shell = new WshShell();
            var shortCut = (IWshShortcut) shell.CreateShortcut(shortcutFile);

            shortCut.TargetPath = sourceFile;
            // The shortcut starts in the target executable's own folder.
            shortCut.WorkingDirectory = sourceFileInfo.DirectoryName;
            shortCut.Description = description;

            if (!string.IsNullOrEmpty(arguments))
            {
                shortCut.Arguments = arguments;
            }

            shortCut.IconLocation = icon; // "myapp.exe, 0"
            shortCut.Save();
        }

        public static void DisplayActionData(Session session, string message)
        {
            Log($"Displaying: '{message}'");
            // An ActionData record takes the message in field 1; after ResetProgress it also
            // advances the progress bar.
            var serverRecord = new Record(1);
            serverRecord[1] = message;
            session.Message(InstallMessage.ActionData, serverRecord);
        }

        public static void ExecuteAdministratorCommand(string command)
        {
            ExecuteCommand("cmd", $"/c {command}", true);
        }

        public static void ExecuteCommand(string command)
        {
            ExecuteCommand("cmd", $"/c {command}", false);
        }

        /// <summary>
        /// Returns the captured standard output only for non-elevated runs; elevated runs, and any
        /// run that throws, return an empty string.
        /// </summary>
        public static string ExecuteCommand(string fileName, string arguments, bool asAdministrator)
        {
            if (asAdministrator)
            {
                Log($"Execute Admin Command: '{fileName} {arguments}'");
            }
            else
            {
                Log($"Execute Command: '{fileName} {arguments}'");
            }

            var output = string.Empty;

            try
            {
                // The runas verb only applies through the shell, which cannot redirect the output.
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    RedirectStandardOutput = !asAdministrator,
                    UseShellExecute = asAdministrator,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                if (asAdministrator)
                {
                    startInfo.Verb = "runas";
                }

                using (var p = new Process
                {
                    StartInfo = startInfo
                })
                {
                    p.Start();
                    // The output is read to the end before WaitForExit so that a full output pipe
                    // cannot block the child process.
                    output = asAdministrator ? string.Empty : p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                // Start failures, such as a declined elevation prompt, are logged and swallowed.
                Log(e.ToString());
            }

            return output;
        }

        public static void ExecuteMySqlQuery(string executeQuery, MySqlConnection mysqlConnection)
        {
            var mysqlCommand = new MySqlCommand(executeQuery, mysqlConnection);
            mysqlCommand.ExecuteNonQuery();
        }

        public static void KillProcess(string name)
        {
            // GetProcessesByName expects a name without an extension, so "app.exe" becomes "app".
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)).ToList();
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }

                try
                {
                    // Each process gets up to 30 seconds to exit, even when Kill threw.
                    process.WaitForExit(30000);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }
            }
        }

        public static void Log(string log)
        {
            // Null or empty messages are skipped, and any write failure is ignored so that logging
            // can never break the install.
            if (string.IsNullOrEmpty(log))
            {
                return;
            }

            try
            {
                // Appends a line stamped with the local time to a file in the current user's temp
                // folder.
                using (var writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "AltelorInstallerLog.txt"), true))
                {
                    writer.WriteLine($"{DateTime.Now} {log}");
                    writer.Close();
                }
            }
            catch
            {
                // ignored
            }
        }

        public static void ResetProgress(Session session, int numberOfTicksPerAction, int totalTicks)
        {
            // Field 1 = 0 resets the bar to totalTicks (field 2), moving forward (field 3 = 0).
            var resetRecord = new Record(4);
            resetRecord[1] = "0";
            resetRecord[2] = totalTicks.ToString();
            resetRecord[3] = "0";
            resetRecord[4] = "0";
            session.Message(InstallMessage.Progress, resetRecord);

            var progressRecord = new Record(3);
            // Field 1 = 1 sets action info: field 3 = 1 makes each ActionData message add
            // numberOfTicksPerAction (field 2) to the bar.
            progressRecord[1] = "1";
            progressRecord[2] = numberOfTicksPerAction.ToString();
            progressRecord[3] = "1";
            session.Message(InstallMessage.Progress, progressRecord);
        }

        /// <summary>
        /// Web strings keep the plain password and gain an XpoProvider prefix; other strings carry
        /// the password encrypted by SecurityFunctions.Encrypt. Outside Production the database
        /// name gets a "test" suffix, for example "db" becomes "dbtest". uint.Parse throws when the
        /// port is not numeric.
        /// </summary>
        public static string GetConnectionString(AltelorEnvironment environment, bool isWeb = false)
        {
            var connectionStringPartial = BuildConnectionString(
                Installer.ServerName,
                Installer.MySqlUsername,
                isWeb ? Installer.MySqlPassword : SecurityFunctions.Encrypt(Installer.MySqlPassword),
                uint.Parse(Installer.MySqlServerPort),
                environment == AltelorEnvironment.Production ? Installer.DatabaseName : Installer.DatabaseName + "test");

            if (isWeb)
            {
                return $"XpoProvider=MySql;{connectionStringPartial}";
            }

            return connectionStringPartial;
        }

        private static string BuildConnectionString(string server, string userid, string password, uint port, string database)
        {
            var mysqlConnectionStringBuilder = new MySqlConnectionStringBuilder
            {
                Server = server,
                UserID = userid,
                Password = password,
                Port = port,
                Database = database,
                PersistSecurityInfo = true,
                DefaultCommandTimeout = 3000
            };

            return mysqlConnectionStringBuilder.ToString();
        }
    }
}
