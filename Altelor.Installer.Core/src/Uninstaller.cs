/*
 * Runs the package removal as one installer custom action and shows a progress message before each
 * step. The steps run in a fixed order: delete the server service, stop and unregister the
 * database service, delete the shortcuts, delete the per-user client files, then revoke the
 * service account's certificate access. Every step except the certificate one catches and logs its
 * own exceptions, so one failure does not stop the later steps. When the action completes, it
 * returns Success whatever the steps did.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Altelor.Installer.Core
{
    public static class Uninstaller
    {
        /// <summary>
        /// The session is used only to show the progress text; results from the steps never reach
        /// it.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallAltelor(Session session)
        {
            General.DisplayActionData(session, "Removing Altelor Service...");
            UninstallAltelorService();

            General.DisplayActionData(session, "Removing MySQL Service...");
            UninstallMySqlService();
            
            General.DisplayActionData(session, "Deleting shortcuts files...");
            DeleteShortcuts();

            General.DisplayActionData(session, "Deleting files...");
            DeleteFiles();
            
            General.DisplayActionData(session, "Removing certificate...");
            UninstallCertificate();

            return ActionResult.Success;
        }

        private static void DeleteFiles()
        {
            try
            {
                // The client is killed first so that files it holds open do not make the recursive
                // delete fail.
                General.KillProcess(Constant.ClientExeName);
                var installLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constant.AppDataSubfolder);
                if (Directory.Exists(installLocation))
                {
                    // The recursive delete removes the whole per-user client folder, including its
                    // subfolders; any exception is caught and logged below.
                    Directory.Delete(installLocation, true);
                }
                else
                {
                    General.Log("Unable to delete files, could not determine INSTALLLOCATION");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }

        private static void DeleteShortcuts()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), Constant.StartSubfolder);

            // Each delete has its own try so that one locked shortcut does not skip the others;
            // File.Delete does nothing when the file is absent.
            try { File.Delete(Path.Combine(desktop, "Altelor.lnk")); } catch (Exception ex) { General.Log(ex.ToString()); }
            try { File.Delete(Path.Combine(desktop, "Altelor (Training and Test).lnk")); } catch (Exception ex) { General.Log(ex.ToString()); }
            try { File.Delete(Path.Combine(startMenu, "Altelor.lnk")); } catch (Exception ex) { General.Log(ex.ToString()); }
            try { File.Delete(Path.Combine(startMenu, "Altelor (Training and Test).lnk")); } catch (Exception ex) { General.Log(ex.ToString()); }
        }

        private static void UninstallCertificate()
        {
            // The certificate tool is looked for beside the running assembly; if no directory can
            // be resolved, the step is skipped without a log entry.
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (location != null)
            {
                // Runs the tool against the machine personal store for the Network Service account
                // and that subject, and logs the tool's output.
                General.Log(General.ExecuteCommand(Path.Combine(location, "winhttpcertcfg.exe"), "-g -r -c LOCAL_MACHINE\\My -a \"Network Service\" -s *.retail-pos.example", false));
            }
        }

        private static void UninstallMySqlService()
        {
            try
            {
                General.Log("Stopping MySQL service...");
                try
                {
                    var service = new System.ServiceProcess.ServiceController {MachineName = ".", ServiceName = "AltelorMySQL"};
                    service.Stop();
                    // Stop only sends the request, so this waits up to five minutes for Stopped; a
                    // service that is already stopped or a timeout is logged, and the kill and the
                    // unregister step still run.
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                }
                catch (Exception ex)
                {
                    General.Log(ex.ToString());
                }

                // Kills any database process that is still running after the service has stopped.
                General.KillProcess("mysqld.exe");

                // A missing key or a missing value yields null, and the else branch logs that
                // case.
                var installLocation = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Altelor Computer Solutions\Altelor Installer", "INSTALLLOCATION", null) as string;
                if (installLocation != null)
                {
                    var path = Path.Combine(installLocation, "MySQL");
                    path = Path.Combine(path, "bin\\mysqld.exe");
                    // Unregisters the service through its own binary. For example, the root C:\App
                    // gives "C:\App\MySQL\bin\mysqld.exe" --remove AltelorMySQL, and the quotes
                    // keep any spaces in the path intact.
                    General.ExecuteCommand(string.Format("\"{0}\" --remove AltelorMySQL", path));
                }
                else
                {
                    General.Log("Unable to uninstall MySQL service, could not determine INSTALLLOCATION");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }
        private static void UninstallAltelorService()
        {
            try
            {
                // The server process is killed before its service entry is deleted.
                General.KillProcess(Constant.ServerExeName);
                var serviceName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Altelor Computer Solutions\Altelor Installer", "SERVICE_NAME", null) as string;
                if (serviceName != null)
                {
                    // Quotes are stripped so the name stays a single quoted argument; for example,
                    // the value a"b becomes "ab".
                    General.ExecuteCommand(string.Format("sc delete \"{0}\"", serviceName.Replace("\"", string.Empty)));
                }
                else
                {
                    General.Log("Unable to uninstall Altelor service, could not determine SERVICE_NAME");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }
    }
}
