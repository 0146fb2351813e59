/*
 * Runs a Windows Installer custom action that sets up a server service, a print helper, a server
 * updater, an optional desktop client and an optional IIS web site on this machine. InstallAltelor
 * copies session properties into static fields and then calls the other methods in a fixed order.
 * That order is: look up the latest versions, download each 7z archive into the install folder's
 * Upgrade folder, extract it, fetch config files and fill them in, build the production and test
 * MySQL databases, and write company and path settings into them. Last come the service,
 * certificates, firewall rule, network shares, scheduled task and shortcuts. Most helpers read the
 * static fields rather than parameters, so they only work after InstallAltelor has filled them.
 * Some helpers log and swallow their own errors while others rethrow; anything that reaches
 * InstallAltelor fails the whole action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using MySql.Data.MySqlClient;
using Polly;
using Polly.Retry;
using SevenZip;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;
using TaskScheduler = Microsoft.Win32.TaskScheduler;
using Version = System.Version;

namespace Altelor.Installer.Core
{
    /// <summary>
    /// Keeps all install state in static fields, so a second run in the same process sees the
    /// previous run's values until InstallAltelor overwrites them.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Public connection settings copied from the session by InstallAltelor; they stay empty
        /// strings until that method runs, and ServerName has its double backslashes removed there.
        /// </summary>
        public static string DatabaseName = string.Empty;
        public static string MySqlPassword = string.Empty;
        public static string MySqlServerPort = string.Empty;
        public static string MySqlUsername = string.Empty;
        public static string ServerName = string.Empty;
        /// <summary>
        /// Private settings, also copied from the session in InstallAltelor and read by the helpers
        /// below; they stay raw strings until a helper converts them (ports through Convert) or
        /// escapes them for SQL.
        /// </summary>
        private static string abn = string.Empty;
        private static readonly string attachmentUserPassword = string.Empty;

        /// <summary>
        /// Holds the session's client checkbox value; only the exact string "1" turns on the client
        /// copy and shortcut steps and adds 2 to the progress action count.
        /// </summary>
        private static string clientChecked = string.Empty;

        private static string companyName = string.Empty;
        private static string customerCode = string.Empty;
        private static string emailAddress = string.Empty;
        private static string installFolder = string.Empty;
        /// <summary>
        /// Set to the MySQL folder under the install folder; UpdateDatabase runs bin\mysql.exe from
        /// it, and UpdateCompanyDetails stores it as the MYSQL file-path setting.
        /// </summary>
        private static string mySqlInstallDirectory = string.Empty;
        private static string phoneNumber = string.Empty;
        private static string postcode = string.Empty;
        /// <summary>
        /// Assigned only inside CreateAltelorFilesShare, so it is still empty for every step that
        /// runs before CreateNetworkShares.
        /// </summary>
        private static string altelorFilesPath = string.Empty;
        /// <summary>
        /// Service port kept as text. BindCertificate, RegisterServerFirewall and SetConfigFiles
        /// also use the next port up, so a value of 8080 claims both 8080 and 8081.
        /// </summary>
        private static string altelorServerPort = string.Empty;
        private static string altelorServiceName = string.Empty;
        /// <summary>
        /// Filled from Download7ZipDll and handed to SevenZipBase.SetLibraryPath before any archive
        /// is opened.
        /// </summary>
        private static string sevenZipLibraryPath = string.Empty;
        /// <summary>
        /// Share name for the client folder; the same name is written into the client's
        /// NewVersionServer setting as \\ServerName\shareName.
        /// </summary>
        private static string shareName = string.Empty;
        private static string street1 = string.Empty;
        private static string street2 = string.Empty;
        private static string suburb = string.Empty;

        /// <summary>
        /// Only the exact string "1" enables the IIS steps, adds 5 to the progress count and adds
        /// the web port to the firewall rule.
        /// </summary>
        private static string webChecked = string.Empty;

        private static string webInstanceName = string.Empty;
        /// <summary>
        /// Web port as text. netsh binds it to the certificate, InstallWeb uses it for the IIS
        /// binding, and it joins the firewall rule when the web option is on.
        /// </summary>
        private static string webPort = string.Empty;
        private static string webSiteUrl = string.Empty;

        /// <summary>
        /// Custom action entry point. It reads every needed session property first, so all later
        /// helpers can rely on the static fields. It then runs the steps in an order where each
        /// uses files or settings that earlier steps produced. Any exception that reaches the outer
        /// catch, including one that outlives all retries, returns ActionResult.Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallAltelor(Session session)
        {
            General.Log("InstallAltelor()");
            try
            {
                clientChecked = session["ALTELORCLIENTCHECKED"];
                webChecked = session["ALTELORWEBCHECKED"];
                ServerName = session["SERVER_NAME"];
                shareName = session["SHARE_NAME"];
                MySqlUsername = session["USER_NAME"];
                MySqlPassword = session["USER_PWD"];
                installFolder = session["INSTALLLOCATION"];
                MySqlServerPort = session["SERVER_PORT"];
                altelorServerPort = session["SERVER_PORT_NUM"];
                altelorServiceName = session["SERVICE_NAME"];
                DatabaseName = session["DATABASE_NAME"];
                webInstanceName = session["INSTANCE_NAME"];

                webPort = session["ALTELOR_WEB_PORT"];
                customerCode = session["CUSTOMER_CODE"];
                companyName = session["COMPANY_NAME"];
                webSiteUrl = session["URL"];
                abn = session["ABN"];
                street1 = session["STREET1"];
                street2 = session["STREET2"];
                suburb = session["SUBURB"];
                postcode = session["POSTCODE"];
                phoneNumber = session["PHONE_NUMBER"];
                emailAddress = session["EMAIL_ADDRESS"];

                // Fixed MySQL location under the install folder; the database steps expect
                // mysql.exe beneath its bin folder.
                mySqlInstallDirectory = Path.Combine(installFolder, "MySQL");

                // A UNC-style name such as \\SRV becomes SRV. Replace removes every
                // double-backslash pair, not only the leading one, and the null-conditional check
                // stops a null ServerName from throwing here.
                if (ServerName?.StartsWith(@"\\") == true)
                {
                    ServerName = ServerName.Replace(@"\\", string.Empty);
                }

                // Progress budget: 23 base steps, plus 2 for the client and plus 5 for web. With
                // both options selected this gives 30, passed to ResetProgress as 30 * 1000 =
                // 30000.
                var actionCount = 23;
                if (clientChecked == "1")
                {
                    actionCount += 2;
                }

                if (webChecked == "1")
                {
                    actionCount += 5;
                }

                // Polly policy for the network steps. A failing call is retried after waits of 1,
                // 5 and 10 seconds, so it gets at most four attempts. After the last attempt the
                // exception is rethrown to the outer catch.
                var retryPolicy = Policy.Handle<Exception>().WaitAndRetry(new[]
                {
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromSeconds(10)
                });

                // Reused for the server, client and web lookups. Each download must follow
                // straight after the lookup that set it, because the next lookup overwrites the
                // value.
                Version version = null;

                // The second argument is the per-step unit and the third the total, both scaled by
                // 1000 to match actionCount.
                General.ResetProgress(session, 1000, actionCount * 1000);

                // Server
                General.DisplayActionData(session, "Determining latest Altelor Server version...");
                // The lambda assigns the captured variable, so a retried attempt simply overwrites
                // it and only the successful value is kept.
                retryPolicy.Execute(() => { version = GetLatestVersion("Server", "Canary"); });

                General.DisplayActionData(session, "Downloading Altelor Server files...");
                // The server and print helper archives both use the server version just looked up.
                retryPolicy.Execute(() => DownloadServer(version));

                General.DisplayActionData(session, "Downloading Altelor Print Helper files...");
                retryPolicy.Execute(() => DownloadPrintHelper(version));

                General.DisplayActionData(session, "Downloading Altelor Server Updater files...");
                // The updater archive has a fixed remote name and does not depend on the looked-up
                // version.
                retryPolicy.Execute(() => DownloadServerUpdater());

                General.DisplayActionData(session, "Downloading Required files...");
                // The 7z library must be on disk before extraction, since SevenZipExtractor loads
                // it from the path set below.
                retryPolicy.Execute(() => { sevenZipLibraryPath = Download7ZipDll(); });

                General.Log($"7-Zip Library Path set to {sevenZipLibraryPath}");

                // A missing library is only logged; execution still goes on to SetLibraryPath and
                // the extraction steps.
                if (!File.Exists(sevenZipLibraryPath))
                {
                    General.Log($"{sevenZipLibraryPath} does not exist!");
                }

                SevenZipBase.SetLibraryPath(sevenZipLibraryPath);

                // Extraction is not under the retry policy; a corrupt or missing archive throws
                // straight to the outer catch.
                General.DisplayActionData(session, "Extracting Altelor Server files...");
                ExtractServer();

                General.DisplayActionData(session, "Extracting Altelor Print Helper files...");
                ExtractPrintHelper();

                General.DisplayActionData(session, "Extracting Altelor Server Updater files...");
                ExtractServerUpdater();

                // Client
                General.DisplayActionData(session, "Determining latest Altelor client version...");
                // The client archive is downloaded and extracted even when the client option is
                // off. UpdateDatabase runs DbUpdater.exe from a copy of that folder, and
                // CreateNetworkShares shares it.
                retryPolicy.Execute(() => { version = GetLatestVersion("Windows", "Canary"); });

                General.DisplayActionData(session, "Downloading Altelor client files...");
                retryPolicy.Execute(() => DownloadClient(version));

                General.DisplayActionData(session, "Extracting Altelor client files...");
                ExtractClient();

                // Configuration Files
                General.DisplayActionData(session, "Downloading configuration files...");
                // Config files are fetched after extraction, so they replace any copies that came
                // from the archives, and before SetConfigFiles, which fills in their empty values.
                retryPolicy.Execute(() => DownloadConfigFiles());

                General.DisplayActionData(session, "Updating configuration files...");
                SetConfigFiles();

                // Database
                General.DisplayActionData(session, "Setting up database...");
                // Production database first, then test. Both need SetConfigFiles to have written
                // connection strings into the client Database.config, which UpdateDatabase copies.
                UpdateDatabase(false);

                // Test Database
                General.DisplayActionData(session, "Setting up test database...");
                UpdateDatabase(true);

                General.DisplayActionData(session, "Setting company details...");
                // Runs after both databases exist, since it writes into each of them.
                UpdateCompanyDetails();

                // Services
                General.DisplayActionData(session, "Installing Altelor Server service...");
                // The service is registered here but only started later in StartServer, after
                // certificates, web and firewall are in place.
                InstallService();

                General.DisplayActionData(session, "Installing SSL certificates...");
                InstallCertificate();

                // IIS features are enabled before the site is created, because InstallWeb needs
                // IIS configuration through ServerManager.
                if (webChecked == "1")
                {
                    General.DisplayActionData(session, "Enabling IIS...");
                    EnableIis();

                    General.DisplayActionData(session, "Determining latest Altelor Web version...");
                    retryPolicy.Execute(() => { version = GetLatestVersion("Web", "Canary"); });

                    General.DisplayActionData(session, "Downloading Altelor Web files...");
                    retryPolicy.Execute(() => DownloadWeb(version));

                    General.DisplayActionData(session, "Extracting Altelor Web files...");
                    ExtractWeb();

                    General.DisplayActionData(session, "Installing Altelor Web...");
                    InstallWeb();
                }

                General.DisplayActionData(session, "Binding SSL certificates...");
                // Runs whether or not the web option was chosen; see BindCertificate for the three
                // ports involved.
                BindCertificate();

                General.DisplayActionData(session, "Registering Altelor Server with Windows Firewall...");
                RegisterServerFirewall();

                General.DisplayActionData(session, "Starting Readysel Server...");
                StartServer();

                // Shortcuts/Misc
                General.DisplayActionData(session, "Creating network shares...");
                CreateNetworkShares();

                General.DisplayActionData(session, "Installing Print Helper task...");
                CreatePrintHelperTask();

                // Client
                if (clientChecked == "1")
                {
                    General.DisplayActionData(session, "Copying Altelor client files...");
                    CopyClientFiles();

                    General.DisplayActionData(session, "Creating shortcuts...");
                    CreateShortcuts();
                }
                return ActionResult.Success;
            }
            catch
            {
                // The exception is not logged at this level; the download, extract and service
                // helpers log theirs before rethrowing.
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Binds the certificate named by Constant.CertificateHash to three HTTP.sys ports on all
        /// addresses: the web port, the service port and the service port + 1 (8080 gives 8081).
        /// Each existing binding is deleted first, because netsh will not add a binding for an
        /// ip:port that already has one. A non-numeric service port makes Convert.ToInt32 throw,
        /// which fails the whole action.
        /// </summary>
        private static void BindCertificate()
        {
            var serviceListenerPort = altelorServerPort;
            var extPort = Convert.ToInt32(altelorServerPort) + 1;

            General.ExecuteCommand($"netsh http delete sslcert ipport=0.0.0.0:{webPort}");
            // The appid GUID only tags the binding for netsh; the two service ports share one
            // appid and the web port has its own.
            General.ExecuteCommand($"netsh http add sslcert ipport=0.0.0.0:{webPort} certhash={Constant.CertificateHash} appid={{626cf7ab-fe5f-449c-997e-dea17a14104f}}");
            General.ExecuteCommand($"netsh http delete sslcert ipport=0.0.0.0:{serviceListenerPort}");
            General.ExecuteCommand($"netsh http add sslcert ipport=0.0.0.0:{serviceListenerPort} certhash={Constant.CertificateHash} appid={{cced9f7f-0cd5-4f14-bd90-b0a16cbb6b22}}");
            General.ExecuteCommand($"netsh http delete sslcert ipport=0.0.0.0:{extPort}");
            General.ExecuteCommand($"netsh http add sslcert ipport=0.0.0.0:{extPort} certhash={Constant.CertificateHash} appid={{cced9f7f-0cd5-4f14-bd90-b0a16cbb6b22}}");
        }

        /// <summary>
        /// Copies the extracted client folder into a per-user Programs folder under
        /// LocalApplicationData, the same path CreateShortcuts targets. The destination is created
        /// first so General.Copy has somewhere to write.
        /// </summary>
        private static void CopyClientFiles()
        {
            var altelorWinPath = Path.Combine(installFolder, "Altelor.Win");
            var clientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Altelor Computer Solutions\Altelor.Win");
            General.Log($"Copying client files from '{altelorWinPath}' to '{clientPath}'");
            Directory.CreateDirectory(clientPath);
            General.Copy(altelorWinPath, clientPath);
            General.Log("Client files copied successfully");
        }

        /// <summary>
        /// Creates the four shares; each helper deletes any share of the same name first, so a
        /// re-run replaces it. It then makes the Backup folder, whose path UpdateCompanyDetails
        /// already stored in the databases.
        /// </summary>
        private static void CreateNetworkShares()
        {
            CreateAltelorWinShare();
            CreateAltelorFilesShare();
            CreateAltelorAttachmentsShare();
            CreateAltelorSupportShare();

            var backupPath = Path.Combine(installFolder, "Backup");
            Directory.CreateDirectory(backupPath);
            General.Log("Network shares created successfully");
        }

        /// <summary>
        /// Registers a scheduled task that runs the print helper from its install folder. The S4U
        /// logon type lets the task run while the user is not signed in, without a stored password.
        /// Errors are logged and swallowed, so a failed registration does not fail the install.
        /// </summary>
        private static void CreatePrintHelperTask()
        {
            General.Log("Creating Print Helper task");
            try
            {
                using (var service = new TaskScheduler.TaskService())
                {
                    var task = service.NewTask();
                    task.RegistrationInfo.Description = "Runs the Altelor Print Helper to execute the Altelor print queue.";
                    task.RegistrationInfo.Author = WindowsIdentity.GetCurrent().Name;
                    task.Principal.LogonType = TaskScheduler.TaskLogonType.S4U;
                    task.Settings.Compatibility = TaskScheduler.TaskCompatibility.V2_1;

                    // Daily trigger starting at 07:00 today and repeated every minute for 11
                    // hours, so the helper is launched each minute from 07:00 until 18:00.
                    var trigger = new TaskScheduler.DailyTrigger
                                  {
                                      StartBoundary = DateTime.Today.AddHours(7),
                                      DaysInterval = 1
                                  };
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(1);
                    trigger.Repetition.Duration = TimeSpan.FromHours(11);

                    task.Triggers.Add(trigger);

                    var path = Path.Combine(installFolder, "Altelor.PrintHelper");
                    var executablePath = Path.Combine(path, "Altelor.PrintHelper.exe");
                    // The working directory is the helper folder, which also holds the
                    // Settings.config placed there by DownloadConfigFiles.
                    task.Actions.Add(new TaskScheduler.ExecAction(executablePath, null, path));

                    service.RootFolder.RegisterTaskDefinition("Altelor Print Helper", task);
                }

            }
            catch (Exception ex)
            {
                General.Log("Error creating Print Helper task. " + ex);
            }
        }

        /// <summary>
        /// Re-creates the attachments share with full control for Everyone at both the share and
        /// NTFS level. The same share name is written as a UNC path into the ATTACHMENT setting by
        /// UpdateCompanyDetails.
        /// </summary>
        private static void CreateAltelorAttachmentsShare()
        {
            General.Log("Creating 'Altelor.Attachments' network share");
            General.ExecuteAdministratorCommand("net share Altelor.Attachments /DELETE");

            var attachmentsPath = Path.Combine(installFolder, "Altelor.Attachments");
            if (!Directory.Exists(attachmentsPath))
            {
                Directory.CreateDirectory(attachmentsPath);
            }

            General.ExecuteAdministratorCommand($"net share Altelor.Attachments=\"{attachmentsPath}\" /GRANT:Everyone,FULL /UNLIMITED /REMARK:\"Altelor Attachments\"");
            // icacls /grant:r replaces existing explicit grants for Everyone, and (OI)(CI) makes
            // the entry inherit to files and subfolders.
            General.ExecuteAdministratorCommand($"icacls \"{attachmentsPath}\" /grant:r \"Everyone\":(OI)(CI)F");
        }

        /// <summary>
        /// Creates the files folder and its 11 subfolders, which match the FILE-PATH values written
        /// by UpdateCompanyDetails, then shares it with full access and keeps the folder in
        /// altelorFilesPath.
        /// </summary>
        private static void CreateAltelorFilesShare()
        {
            General.Log("Creating 'Altelor.Files' network share");
            General.ExecuteCommand("net share Altelor.Files /DELETE");
            altelorFilesPath = Path.Combine(installFolder, "Altelor.Files");
            if (!Directory.Exists(altelorFilesPath))
            {
                Directory.CreateDirectory(altelorFilesPath);
            }

            // Each subfolder is created only when absent, so existing contents survive a re-run.
            foreach (var folderName in new[] { "ABA", "CardImages", "EmailBatchDefaultImages", "EmailBatchImages", "EmailDefaultImages", "Export", "ExportServer", "NoteImages", "ProductImages", "SignatureImages", "TemporaryFiles" })
            {
                var path = Path.Combine(altelorFilesPath, folderName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }

            General.ExecuteAdministratorCommand($"net share Altelor.Files=\"{altelorFilesPath}\" /GRANT:Everyone,FULL /UNLIMITED /REMARK:\"Altelor Files\"");
            General.ExecuteAdministratorCommand($"icacls \"{altelorFilesPath}\" /grant:r \"Everyone\":(OI)(CI)F");
        }

        /// <summary>
        /// Same pattern as the attachments share, for a support folder; no database setting in this
        /// class refers to it.
        /// </summary>
        private static void CreateAltelorSupportShare()
        {
            General.Log("Creating 'Altelor.Support' network share");
            General.ExecuteAdministratorCommand("net share Altelor.Support /DELETE");

            var path = Path.Combine(installFolder, "Altelor.Support");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            General.ExecuteAdministratorCommand($"net share Altelor.Support=\"{path}\" /GRANT:Everyone,FULL /UNLIMITED /REMARK:\"Altelor Support\"");
            General.ExecuteAdministratorCommand($"icacls \"{path}\" /grant:r \"Everyone\":(OI)(CI)F");
        }

        /// <summary>
        /// Shares the extracted client folder under the session's share name, read-only for
        /// Everyone and for ANONYMOUS LOGON. Unlike the other shares it does not create the folder,
        /// so it depends on the earlier extraction. On NTFS, Everyone gets RD (read data/list) and
        /// anonymous logon gets R, both inherited by children.
        /// </summary>
        private static void CreateAltelorWinShare()
        {
            General.Log($"Creating '{shareName}' network share");
            General.ExecuteAdministratorCommand("net share " + shareName + " /DELETE");
            var altelorWinPath = Path.Combine(installFolder, "Altelor.Win");
            General.ExecuteAdministratorCommand($"net share {shareName}=\"{altelorWinPath}\" /GRANT:Everyone,READ /GRANT:\"ANONYMOUS LOGON\",READ /UNLIMITED /REMARK:\"Altelor for Windows\"");
            General.ExecuteAdministratorCommand($"icacls \"{altelorWinPath}\" /grant:r \"Everyone\":(OI)(CI)RD /grant:r \"ANONYMOUS LOGON\":(OI)(CI)R");
        }

        /// <summary>
        /// Creates two shortcuts on the current user's desktop and two in a Start Menu Programs
        /// subfolder, all pointing at the per-user client copy made by CopyClientFiles. The second
        /// shortcut of each pair passes /Environment Test and uses the Test .ico from the client
        /// folder.
        /// </summary>
        private static void CreateShortcuts()
        {
            General.Log("Creating Altelor shortcuts");

            // Client
            var clientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Altelor Computer Solutions\Altelor.Win");
            var clientExePath = Path.Combine(clientPath, "Altelor.Win.exe");

            // Shortcut directories
            var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var programsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs\Altelor Computer Solutions\Altelor");

            // The normal shortcut takes its icon from the executable itself.
            General.CreateShortcut(clientExePath,
                                   "Altelor",
                                   null,
                                   Path.Combine(clientPath, "Altelor.Win.exe"),
                                   Path.Combine(desktopDirectory, "Altelor.lnk"));

            General.CreateShortcut(clientExePath,
                                   "Altelor (Training and Test)",
                                   "/Environment Test",
                                   Path.Combine(clientPath, "Altelor.Test.ico"),
                                   Path.Combine(desktopDirectory, "Altelor (Training and Test).lnk"));

            General.Log("Desktop shortcuts created successfully");

            General.CreateShortcut(clientExePath,
                                   "Altelor",
                                   null,
                                   Path.Combine(clientPath, "Altelor.Win.exe"),
                                   Path.Combine(programsDirectory, "Altelor.lnk"));

            General.CreateShortcut(clientExePath,
                                   "Altelor (Training and Test)",
                                   "/Environment Test",
                                   Path.Combine(clientPath, "Altelor.Test.ico"),
                                   Path.Combine(programsDirectory, "Altelor (Training and Test).lnk"));

            General.Log("Start Menu shortcuts created successfully");
        }

        private static void DownloadClient(Version version)
        {
            try
            {
                var fileName = $"Altelor.Windows.{version}.7z";
                var url = "https://files.example/public/" + fileName;
                using (var client = new WebClient())
                {
                    var upgradePath = Path.Combine(installFolder, "Upgrade");
                    if (!Directory.Exists(upgradePath))
                    {
                        Directory.CreateDirectory(upgradePath);
                    }

                    var filePath = Path.Combine(upgradePath, "Altelor.7z");
                    General.Log($"Downloading '{fileName}' to '{filePath}'");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    client.DownloadFile(url, filePath);
                    General.Log($"Finished downloading '{fileName}'");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Fetches eight config files, each from a fixed URL to a fixed path under the install
        /// folder; the same Database.config source is written to the client, server and web
        /// folders. A missing target folder, such as the web folder when the web option is off, is
        /// created first. DownloadFile overwrites existing files. Any failure is logged and
        /// rethrown, and the retry policy then restarts the whole list from the first file.
        /// </summary>
        private static void DownloadConfigFiles()
        {
            try
            {
                var downloads = new List<string[]>
                {
                    new[]
                    {
                        "https://files.example/public/Settings.Win.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Win"), "Settings.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Settings.Server.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Server"), "Settings.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Settings.Web.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Web"), "Settings.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Database.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Win"), "Database.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Database.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Server"), "Database.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Database.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Web"), "Database.config")
                    },
                    new[]
                    {
                        "https://files.example/public/DBUpdater.exe.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.Win"), "DBUpdater.exe.config")
                    },
                    new[]
                    {
                        "https://files.example/public/Settings.PrintHelper.config",
                        Path.Combine(Path.Combine(installFolder, "Altelor.PrintHelper"), "Settings.config")
                    },
                };

                foreach (var download in downloads)
                {
                    using (var client = new WebClient())
                    {
                        // GetDirectoryName returns null only for a root path; the check keeps
                        // CreateDirectory from being called with null.
                        var directory = Path.GetDirectoryName(download[1]);
                        if (directory != null && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        General.Log($"Downloading '{download[0]}' to '{download[1]}'");
                        client.DownloadFile(download[0], download[1]);
                        General.Log($"Finished downloading '{download[0]}'");
                    }
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Same steps as DownloadClient for the server archive; its fixed local name is the one
        /// ExtractServer reads.
        /// </summary>
        private static void DownloadServer(Version version)
        {
            try
            {
                var fileName = $"Altelor.Server.{version}.7z";
                var url = "https://files.example/public/" + fileName;
                using (var client = new WebClient())
                {
                    var upgradePath = Path.Combine(installFolder, "Upgrade");
                    if (!Directory.Exists(upgradePath))
                    {
                        Directory.CreateDirectory(upgradePath);
                    }

                    var filePath = Path.Combine(upgradePath, "Altelor.Server.7z");
                    General.Log($"Downloading '{fileName}' to '{filePath}'");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    client.DownloadFile(url, filePath);
                    General.Log($"Finished downloading '{fileName}'");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Same steps as DownloadClient for the print helper archive, which uses the server version
        /// passed in.
        /// </summary>
        private static void DownloadPrintHelper(Version version)
        {
            try
            {
                var fileName = $"Altelor.PrintHelper.{version}.7z";
                var url = "https://files.example/public/" + fileName;
                using (var client = new WebClient())
                {
                    var upgradePath = Path.Combine(installFolder, "Upgrade");
                    if (!Directory.Exists(upgradePath))
                    {
                        Directory.CreateDirectory(upgradePath);
                    }

                    var filePath = Path.Combine(upgradePath, "Altelor.PrintHelper.7z");
                    General.Log($"Downloading '{fileName}' to '{filePath}'");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    client.DownloadFile(url, filePath);
                    General.Log($"Finished downloading '{fileName}'");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Same delete-then-download steps, but both the remote and local names are fixed and carry
        /// no version.
        /// </summary>
        private static void DownloadServerUpdater()
        {
            try
            {
                using (var client = new WebClient())
                {
                    var upgradePath = Path.Combine(installFolder, "Upgrade");
                    if (!Directory.Exists(upgradePath))
                    {
                        Directory.CreateDirectory(upgradePath);
                    }

                    var filePath = Path.Combine(upgradePath, "Altelor.Server.Updater.7z");
                    General.Log($"Downloading 'Altelor.Server.Updater.7z' to '{filePath}'");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    client.DownloadFile("https://files.example/public/Altelor.Server.Updater.7z", filePath);
                    General.Log("Finished downloading 'Altelor.Server.Updater.7z'");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Keeps 7z.dll in the system temp folder and downloads it only when absent, so later runs
        /// reuse the existing file. Unlike the archive downloads, an existing copy is kept rather
        /// than replaced. The path is returned either way and becomes sevenZipLibraryPath.
        /// </summary>
        private static string Download7ZipDll()
        {
            try
            {
                var filePath = Path.Combine(Path.GetTempPath(), "7z.dll");

                using (var client = new WebClient())
                {
                    General.Log($"Downloading '7z.dll' to '{filePath}'");
                    if (!File.Exists(filePath))
                    {
                        client.DownloadFile("https://files.example/public/7z.dll", filePath);
                        General.Log("Finished downloading '7z.dll'");
                    }
                }

                return filePath;
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Same steps as DownloadClient for the web archive; ExtractWeb reads its fixed local name.
        /// </summary>
        private static void DownloadWeb(Version version)
        {
            try
            {
                var fileName = $"Altelor.Web.{version}.7z";
                var url = "https://files.example/public/" + fileName;
                using (var client = new WebClient())
                {
                    var upgradePath = Path.Combine(installFolder, "Upgrade");
                    if (!Directory.Exists(upgradePath))
                    {
                        Directory.CreateDirectory(upgradePath);
                    }

                    var filePath = Path.Combine(upgradePath, "Altelor.Web.7z");
                    General.Log($"Downloading '{fileName}' to '{filePath}'");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    client.DownloadFile(url, filePath);
                    General.Log($"Finished downloading '{fileName}'");
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds a single dism command that enables IIS and related Windows features on the
        /// running system. 'start /w' makes the shell wait until dism exits. Exceptions are logged
        /// and not rethrown, so a failed feature install does not stop the action.
        /// </summary>
        private static void EnableIis()
        {
            try
            {
                var dismSb = new StringBuilder();

                dismSb.Append("start /w dism");
                dismSb.Append(" /Online /Enable-Feature");
                dismSb.Append(" /FeatureName:IIS-ApplicationDevelopment");
                dismSb.Append(" /FeatureName:IIS-ASPNET");
                dismSb.Append(" /FeatureName:IIS-CGI");
                dismSb.Append(" /FeatureName:IIS-ClientCertificateMappingAuthentication");
                dismSb.Append(" /FeatureName:IIS-CommonHttpFeatures");
                dismSb.Append(" /FeatureName:IIS-CustomLogging");
                dismSb.Append(" /FeatureName:IIS-DefaultDocument");
                dismSb.Append(" /FeatureName:IIS-DirectoryBrowsing");
                dismSb.Append(" /FeatureName:IIS-HealthAndDiagnostics");
                dismSb.Append(" /FeatureName:IIS-HostableWebCore");
                dismSb.Append(" /FeatureName:IIS-HttpCompressionDynamic");
                dismSb.Append(" /FeatureName:IIS-HttpCompressionStatic");
                dismSb.Append(" /FeatureName:IIS-HttpErrors");
                dismSb.Append(" /FeatureName:IIS-HttpLogging");
                dismSb.Append(" /FeatureName:IIS-HttpRedirect");
                dismSb.Append(" /FeatureName:IIS-HttpTracing");
                dismSb.Append(" /FeatureName:IIS-IISCertificateMappingAuthentication");
                dismSb.Append(" /FeatureName:IIS-IPSecurity");
                dismSb.Append(" /FeatureName:IIS-ISAPIExtensions");
                dismSb.Append(" /FeatureName:IIS-ISAPIFilter");
                dismSb.Append(" /FeatureName:IIS-LoggingLibraries");
                dismSb.Append(" /FeatureName:IIS-ManagementConsole");
                dismSb.Append(" /FeatureName:IIS-ManagementScriptingTools");
                dismSb.Append(" /FeatureName:IIS-ManagementService");
                dismSb.Append(" /FeatureName:IIS-Metabase");
                dismSb.Append(" /FeatureName:IIS-NetFxExtensibility");
                dismSb.Append(" /FeatureName:IIS-ODBCLogging");
                dismSb.Append(" /FeatureName:IIS-Performance");
                dismSb.Append(" /FeatureName:IIS-RequestFiltering");
                dismSb.Append(" /FeatureName:IIS-RequestMonitor");
                dismSb.Append(" /FeatureName:IIS-Security");
                dismSb.Append(" /FeatureName:IIS-ServerSideIncludes");
                dismSb.Append(" /FeatureName:IIS-StaticContent");
                dismSb.Append(" /FeatureName:IIS-URLAuthorization");
                dismSb.Append(" /FeatureName:IIS-WebServer");
                dismSb.Append(" /FeatureName:IIS-WebServerManagementTools");
                dismSb.Append(" /FeatureName:IIS-WebServerRole");
                dismSb.Append(" /FeatureName:IIS-WMICompatibility");
                dismSb.Append(" /FeatureName:WAS-ConfigurationAPI");
                dismSb.Append(" /FeatureName:WAS-NetFxEnvironment");
                dismSb.Append(" /FeatureName:WAS-ProcessModel");
                dismSb.Append(" /FeatureName:WAS-WindowsActivationService");

                General.ExecuteAdministratorCommand(dismSb.ToString());
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Opens the client archive downloaded into Upgrade and extracts it into the client folder.
        /// An extraction failure logs only the message and is rethrown without retry, so a bad
        /// archive fails the action.
        /// </summary>
        private static void ExtractClient()
        {
            var serverPath = Path.Combine(installFolder, "Altelor.Server");
            if (!Directory.Exists(serverPath))
            {
                Directory.CreateDirectory(serverPath);
            }

            var clientPath = Path.Combine(installFolder, "Altelor.Win");
            var clientFile = Path.Combine(installFolder, @"Upgrade\Altelor.7z");
            General.Log($"Extracting Altelor to '{clientPath}'");
            try
            {
                using (var extractor = new SevenZipExtractor(clientFile))
                {
                    extractor.ExtractArchive(clientPath);
                }

            }
            catch (Exception ex)
            {
                General.Log($"Unable to extract 7-zip archive. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Extracts the server archive into the server folder, creating the folder first;
        /// PreserveDirectoryStructure keeps the archive's subfolders in place.
        /// </summary>
        private static void ExtractServer()
        {
            var serverPath = Path.Combine(installFolder, "Altelor.Server");
            if (!Directory.Exists(serverPath))
            {
                Directory.CreateDirectory(serverPath);
            }

            var serverFile = Path.Combine(installFolder, @"Upgrade\Altelor.Server.7z");
            General.Log($"Extracting Altelor Server to '{serverPath}'");
            try
            {
                using (var extractor = new SevenZipExtractor(serverFile)
                                {
                                    PreserveDirectoryStructure = true
                                })
                {
                    extractor.ExtractArchive(serverPath);
                }

            }
            catch (Exception ex)
            {
                General.Log($"Unable to extract 7-zip archive. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same extraction pattern for the print helper archive and folder, which
        /// CreatePrintHelperTask later points at.
        /// </summary>
        private static void ExtractPrintHelper()
        {
            var printPath = Path.Combine(installFolder, "Altelor.PrintHelper");
            if (!Directory.Exists(printPath))
            {
                Directory.CreateDirectory(printPath);
            }

            var printFile = Path.Combine(installFolder, @"Upgrade\Altelor.PrintHelper.7z");
            General.Log($"Extracting Altelor Print Helper to '{printPath}'");

            try
            {

                using (var extractor = new SevenZipExtractor(printFile)
                                {
                                    PreserveDirectoryStructure = true
                                })
                {
                    extractor.ExtractArchive(printPath);
                }

            }
            catch (Exception ex)
            {
                General.Log($"Unable to extract 7-zip archive. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same extraction pattern for the updater; the archive path uses forward slashes, which
        /// Windows file APIs accept as separators.
        /// </summary>
        private static void ExtractServerUpdater()
        {
            var updaterPath = Path.Combine(installFolder, "Altelor.Server.Updater");
            if (!Directory.Exists(updaterPath))
            {
                Directory.CreateDirectory(updaterPath);
            }

            var updaterFile = $"{installFolder}/Upgrade/Altelor.Server.Updater.7z";
            General.Log($"Extracting Altelor Server Updater to '{updaterPath}'");

            try
            {
                using (var extractor = new SevenZipExtractor(updaterFile)
                                {
                                    PreserveDirectoryStructure = true
                                })
                {
                    extractor.ExtractArchive(updaterPath);
                }

            }
            catch (Exception ex)
            {
                General.Log($"Unable to extract 7-zip archive. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same extraction pattern for the web archive, giving the physical path that InstallWeb
        /// uses for the site.
        /// </summary>
        private static void ExtractWeb()
        {
            var webPath = Path.Combine(installFolder, "Altelor.Web");
            if (!Directory.Exists(webPath))
            {
                Directory.CreateDirectory(webPath);
            }

            var webFile = Path.Combine(installFolder, @"Upgrade\Altelor.Web.7z");
            General.Log($"Extracting Altelor Web to '{webPath}'");
            try
            {
                using (var extractor = new SevenZipExtractor(webFile)
                                {
                                    PreserveDirectoryStructure = true
                                })
                {
                    extractor.ExtractArchive(webPath);
                }
            }
            catch (Exception ex)
            {
                General.Log($"Unable to extract 7-zip archive. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reads a small text file whose name is built from type and channel (such as Server and
        /// Canary) and turns it into a four-part Version. Parts beyond the fourth are ignored.
        /// </summary>
        private static Version GetLatestVersion(string type, string channel)
        {
            Version version;
            using (var wc = new WebClient())
            {
                var url = $"https://files.example/public/Altelor.{type}.{channel}.Version.txt";
                var data = wc.DownloadData(url);
                var strData = Encoding.UTF8.GetString(data);
                var strVersion = Regex.Replace(strData, "[^\\d\\.]", string.Empty);
                var versionData = strVersion.Split('.');

                // Fewer than four parts throws IndexOutOfRangeException and an empty part throws
                // FormatException. The caller's retry policy retries both before failing.
                version = new Version(int.Parse(versionData[0]), int.Parse(versionData[1]), int.Parse(versionData[2]), int.Parse(versionData[3]));
            }
            return version;
        }

        /// <summary>
        /// Imports the PFX file that sits next to this assembly using certutil, with -f forcing
        /// replacement of an existing entry, and logs certutil's output. It returns silently when
        /// the assembly folder cannot be found. BindCertificate and InstallWeb later refer to this
        /// certificate only by Constant.CertificateHash.
        /// </summary>
        private static void InstallCertificate()
        {
            var currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (currentFolder == null)
            {
                return;
            }

            var path = "C:\\Windows\\System32\\certutil.exe";

            var arguments = "-f -p PFX_PASSWORD_PLACEHOLDER -importPFX \"" + Path.Combine(currentFolder, "altelor_self_signed.pfx") + "\"";
            General.Log(General.ExecuteCommand(path, arguments, false));
        }

        /// <summary>
        /// Registers the server executable as a Windows service with sc. The service depends on the
        /// MySQL service named in the command. It restarts after 60000 ms (one minute) on each of
        /// its first three failures, resets the failure count after 86400 seconds (one day), and
        /// starts delayed-automatic after boot.
        /// </summary>
        private static void InstallService()
        {
            try
            {
                var servicePath = Path.Combine(installFolder, Path.Combine("Altelor.Server", "Altelor.Server.exe"));
                // sc syntax needs the space after each 'option=' exactly as written.
                General.ExecuteCommand($"sc create \"{altelorServiceName}\" binPath= \"{servicePath}\"");
                General.ExecuteCommand($"sc config \"{altelorServiceName}\" depend= \"AltelorMySQL\"");
                General.ExecuteCommand($"sc failure \"{altelorServiceName}\" actions= restart/60000/restart/60000/restart/60000 reset= 86400");
                General.ExecuteCommand($"sc config \"{altelorServiceName}\" start= delayed-auto");
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Creates an IIS site named after the session's instance name over the extracted web
        /// folder, bound to webPort on all addresses. The Sites.Add overload that takes a
        /// certificate hash creates an https binding with that certificate. CommitChanges writes
        /// the configuration; any failure is logged and swallowed.
        /// </summary>
        private static void InstallWeb()
        {
            try
            {
                using (var serverManager = new ServerManager())
                {
                    var bindingInformation = $"*:{webPort}";
                    var physicalPath = Path.Combine(installFolder, "Altelor.Web");

                    // SoapHexBinary.Parse turns the hex string of Constant.CertificateHash into
                    // the byte array that Sites.Add expects.
                    var certHash = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(Constant.CertificateHash).Value;

                    var webSite = serverManager.Sites.Add(webInstanceName, bindingInformation, physicalPath, certHash);
                    // ServerAutoStart makes IIS start the site whenever the IIS service starts.
                    webSite.ServerAutoStart = true;

                    serverManager.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }

        private static void Main(string[] args)
        {
        }

        /// <summary>
        /// Replaces the firewall rule named after the service with one that allows inbound TCP.
        /// With the web option on, web port 443 and service port 8080 give localport=443,8080-8081;
        /// with it off, only 8080-8081.
        /// </summary>
        private static void RegisterServerFirewall()
        {
            var extPort = Convert.ToInt32(altelorServerPort) + 1;

            General.ExecuteCommand($"netsh advfirewall firewall delete rule name=\"{altelorServiceName}\"");
            General.ExecuteCommand($"netsh advfirewall firewall add rule name=\"{altelorServiceName}\" dir=in action=allow protocol=tcp localport={(webChecked == "1" ? webPort + "," : string.Empty)}{altelorServerPort}-{extPort}");
            General.Log("Created firewall exception for Altelor Server");
        }

        /// <summary>
        /// Fills empty placeholder entries in the downloaded config files by exact string
        /// replacement. If a file's placeholder text differs at all, Replace leaves it unchanged
        /// without any error. A missing file or other exception is logged and swallowed, so later
        /// steps may then run against unfilled configs.
        /// </summary>
        private static void SetConfigFiles()
        {
            try
            {
                var filePath = Path.Combine(installFolder, Path.Combine("Altelor.Win", "Settings.config"));
                General.Log($"Updating configuration file at '{filePath}'");
                var contents = File.ReadAllText(filePath);

                // NewVersionServer becomes a UNC path to the client share; ServerName SRV and
                // share name Win give \\SRV\Win.
                contents = contents.Replace("<add key=\"NewVersionServer\" value=\"\" />", $"<add key=\"NewVersionServer\" value=\"\\\\{ServerName}\\{shareName}\" />");

                File.WriteAllText(filePath, contents);
                General.Log($"Finished updating '{filePath}'");

                filePath = Path.Combine(installFolder, Path.Combine("Altelor.Win", "Database.config"));
                General.Log($"Updating configuration file at '{filePath}'");
                contents = File.ReadAllText(filePath);

                // SecurityElement.Escape turns &, <, >, " and ' into XML entities, so a connection
                // string that contains them, such as a password with &, stays valid inside the
                // attribute.
                contents = contents.Replace("<add name=\"ConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"ConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Production, false))}\" />");

                contents = contents.Replace("<add name=\"TestConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"TestConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Test, false))}\" />");

                File.WriteAllText(filePath, contents);

                General.Log($"Finished updating '{filePath}'");

                // Server
                filePath = Path.Combine(installFolder, Path.Combine("Altelor.Server", "Settings.config"));
                General.Log($"Updating configuration file at '{filePath}'");
                contents = File.ReadAllText(filePath);

                contents = contents.Replace("<add key=\"ServiceName\" value=\"\" />", $"<add key=\"ServiceName\" value=\"{altelorServiceName}\" />");
                contents = contents.Replace("<add key=\"CustomerCode\" value=\"\" />", $"<add key=\"CustomerCode\" value=\"{customerCode}\" />");
                // The server's port setting is the service port + 1 (8080 gives 8081), the same
                // extra port that BindCertificate and RegisterServerFirewall open. A non-numeric
                // port throws here and is only logged.
                contents = contents.Replace("<add key=\"AltelorServicePort\" value=\"\" />", $"<add key=\"AltelorServicePort\" value=\"{Convert.ToUInt32(altelorServerPort) + 1}\" />");

                File.WriteAllText(filePath, contents);

                General.Log($"Finished updating '{filePath}'");

                filePath = Path.Combine(installFolder, Path.Combine("Altelor.Server", "Database.config"));
                General.Log($"Updating configuration file at '{filePath}'");
                contents = File.ReadAllText(filePath);

                contents = contents.Replace("<add name=\"ConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"ConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Production, false))}\" />");

                contents = contents.Replace("<add name=\"TestConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"TestConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Test, false))}\" />");

                File.WriteAllText(filePath, contents);

                General.Log($"Finished updating '{filePath}'");

                // Web
                filePath = Path.Combine(installFolder, Path.Combine("Altelor.Web", "Database.config"));
                General.Log($"Updating configuration file at '{filePath}'");
                contents = File.ReadAllText(filePath);

                // The web copy calls GetConnectionString with its second argument true, unlike the
                // client and server copies, which pass false.
                contents = contents.Replace("<add name=\"ConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"ConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Production, true))}\" />");

                contents = contents.Replace("<add name=\"TestConnectionString\" connectionString=\"\" />",
                                            $"<add name=\"TestConnectionString\" connectionString=\"{SecurityElement.Escape(General.GetConnectionString(AltelorEnvironment.Test, true))}\" />");

                File.WriteAllText(filePath, contents);

                General.Log($"Finished updating '{filePath}'");
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }

        /// <summary>
        /// If the service is running, it is stopped and the method waits for Stopped and kills any
        /// process left with the server executable's name before starting it again. Reading Status
        /// throws InvalidOperationException when no service has that name; that error and any start
        /// failure are logged only. Start is not awaited, so the method can return while the
        /// service is still starting.
        /// </summary>
        private static void StartServer()
        {
            using (var service = new ServiceController())
            {
                try
                {
                    service.ServiceName = altelorServiceName;
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped);
                        General.KillProcess("Altelor.Server.exe");
                    }

                    service.Start();
                }
                catch (Exception ex)
                {
                    General.Log("Unable to start AltelorServer. " + ex);
                }
            }
        }

        /// <summary>
        /// Writes licence, system, site, mail and path settings into both the production database
        /// and its 'test' twin over a direct MySQL connection. Every value goes through
        /// MySqlHelper.EscapeString inside single quotes. The statements only update existing rows,
        /// so a missing systemreference row or site 'WHS' leaves that setting unchanged. Any
        /// exception stops the loop and is logged without failing the install.
        /// </summary>
        private static void UpdateCompanyDetails()
        {
            try
            {
                General.Log("Updating Customer Code and Company Name");

                // The two names match the databases UpdateDatabase created: DatabaseName and
                // DatabaseName + "test".
                foreach (var database in new[] { DatabaseName, DatabaseName + "test" })
                {
                    // The port goes through Convert.ToUInt32, so a non-numeric MySqlServerPort
                    // throws and ends the loop through the catch.
                    var connectionString = new MySqlConnectionStringBuilder
                                           {
                                               Server = ServerName,
                                               Port = Convert.ToUInt32(MySqlServerPort),
                                               UserID = MySqlUsername,
                                               Password = MySqlPassword,
                                               Database = database
                                           };

                    var conn = new MySqlConnection(connectionString.ConnectionString);
                    conn.Open();

                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(customerCode)}' where systemtype in (select Oid from systemtype where name = 'LICENSING') and Code = 'CUSTOMER-CODE'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(companyName)}' where systemtype in (select Oid from systemtype where name = 'LICENSING') and Code = 'CUSTOMER-NAME'", conn);
                    // RELEASE-CHANNEL is set to the fixed value Stable, independent of the Canary
                    // channel used for the downloads.
                    General.ExecuteMySqlQuery("update systemreference set value = 'Stable' where systemtype in (select Oid from systemtype where name = 'SYSTEM') and Code = 'RELEASE-CHANNEL'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(ServerName)}' where systemtype in (select Oid from systemtype where name = 'SYSTEM') and Code = 'SERVER-HOSTNAME'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(altelorServerPort)}' where systemtype in (select Oid from systemtype where name = 'SYSTEM') and Code = 'SERVER-PORT'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(altelorServiceName)}' where systemtype in (select Oid from systemtype where name = 'SYSTEM') and Code = 'SERVICE-NAME'", conn);

                    General.ExecuteMySqlQuery($"update site set name = '{MySqlHelper.EscapeString(companyName)}', street1 = '{MySqlHelper.EscapeString(street1)}', street2 = '{MySqlHelper.EscapeString(street2)}', phone1 = '{MySqlHelper.EscapeString(phoneNumber)}', emailaddress = '{MySqlHelper.EscapeString(emailAddress)}', abn = '{MySqlHelper.EscapeString(abn)}', website='{MySqlHelper.EscapeString(webSiteUrl)}' where SiteID = 'WHS'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(emailAddress)}' where systemtype in (select Oid from systemtype where name = 'MAIL') and Code = 'DEFAULT-EMAIL-ADDRESS'", conn);
                    // Joins site to suburb by both name and postcode; when no suburb row matches
                    // both, the site's suburb stays as it was.
                    General.ExecuteMySqlQuery($"update site a, suburb b set a.suburb = b.oid where a.SiteID = 'WHS' and b.name = '{MySqlHelper.EscapeString(suburb)}' and b.postcode = '{MySqlHelper.EscapeString(postcode)}'", conn);
                    General.ExecuteMySqlQuery($"update website set url = '{MySqlHelper.EscapeString(webSiteUrl)}' where name = 'Customer Home'", conn);

                    // Attachment Path
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString($"\\\\{ServerName}\\Altelor.Attachments")}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'ATTACHMENT'",
                                              conn);

                    // File Paths
                    var directories = new Dictionary<string, string>
                                      {
                                          { "ABA", "ABA" },
                                          { "CARD-IMAGES", "CardImages" },
                                          { "EMAIL-BATCH-DEFAULT-IMAGES", "EmailBatchDefaultImages" },
                                          { "EMAIL-BATCH-IMAGES", "EmailBatchImages" },
                                          { "EMAIL-DEFAULT-IMAGES", "EmailDefaultImages" },
                                          { "EXPORT", "Export" },
                                          { "EXPORT-SERVER", "ExportServer" },
                                          { "NOTE-IMAGES", "NoteImages" },
                                          { "PRODUCT-IMAGES", "ProductImages" },
                                          { "SIGNATURE-IMAGES", "SignatureImages" },
                                          { "TEMPORARY", "TemporaryFiles" }
                                      };

                    // Keys are FILE-PATH codes and values are the subfolders made by
                    // CreateAltelorFilesShare; ServerName SRV and CardImages become \\SRV\ plus
                    // the files share name plus \CardImages.
                    foreach (var directory in directories)
                    {
                        var value = Path.Combine($"\\\\{ServerName}\\Altelor.Files", directory.Value);

                        General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(value)}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = '{directory.Key}'", conn);
                    }

                    // Unlike the share paths above, the install, server, web, client, MySQL and
                    // backup settings are stored as local folder paths.
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(installFolder)}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'INSTALL'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(Path.Combine(installFolder, "Altelor.Server"))}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'ALTELOR-SERVER'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(Path.Combine(installFolder, "Altelor.Web"))}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'ALTELOR-WEB'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(Path.Combine(installFolder, "Altelor.Win"))}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'ALTELOR-WIN'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(mySqlInstallDirectory)}' where systemtype in (select Oid from systemtype where name = 'FILE-PATH') and Code = 'MYSQL'", conn);
                    General.ExecuteMySqlQuery($"update systemreference set value = '{MySqlHelper.EscapeString(Path.Combine(installFolder, "Backup"))}' where systemtype in (select Oid from systemtype where name = 'BACKUP') and Code = 'PRIMARY-LOCATION'", conn);

                    conn.Close();
                }

                General.Log("Customer Code and Company Name successfully updated");
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Drops and re-creates either the production database or, when test is true, the same name
        /// with 'test' appended. It then runs DbUpdater.exe from a throwaway copy of the client
        /// folder to build the schema. Using a copy in a new GUID-named temp folder keeps the test
        /// edit to Database.config away from the installed client config. That copy's connection
        /// strings come from SetConfigFiles, so SetConfigFiles must run first. A failure to start
        /// the updater throws to the caller.
        /// </summary>
        private static void UpdateDatabase(bool test)
        {

            var updatePath = Path.Combine(installFolder, "Altelor.Win");
            var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDirectory);

            General.Copy(updatePath, tempDirectory);

            var testConfigFile = Path.Combine(tempDirectory, "Database.config");
            var configBackupFile = Path.Combine(tempDirectory, "Database.config.bak");
            // Escaped for use inside backticks: EscapeString handles quotes and backslashes, and
            // doubling each backtick lets a name such as shop`x appear as `shop``x`.
            var escapedDatabaseName = MySqlHelper.EscapeString(DatabaseName).Replace("`", "``");

            if (test)
            {
                General.Log("Creating Altelor test database");

                var dropDbCommand = $"-uroot -pROOT_PASSWORD_PLACEHOLDER -e\"DROP DATABASE `{escapedDatabaseName}test`;\"";
                // DROP runs before CREATE so that a re-run starts from an empty database. The
                // command's outcome is not inspected, so a DROP of a database that does not yet
                // exist does not stop the step.
                General.ExecuteCommand($"{mySqlInstallDirectory}\\bin\\mysql.exe", dropDbCommand, false);

                var createDbCommand = $"-uroot -pROOT_PASSWORD_PLACEHOLDER -e\"CREATE DATABASE `{escapedDatabaseName}test` /*!40100 COLLATE 'utf8mb4_unicode_ci' */;\"";
                General.ExecuteCommand($"{mySqlInstallDirectory}\\bin\\mysql.exe", createDbCommand, false);

                // Copy database schema
                General.Log($"Copying '{testConfigFile}' to '{configBackupFile}'");
                // Saves the production-pointing config so it can be put back after DbUpdater
                // finishes.
                File.Copy(testConfigFile, configBackupFile);

                // Update database schema to point to test database
                using (var sr = new StreamReader(testConfigFile))
                {
                    var fileContents = sr.ReadToEnd();
                    sr.Close();

                    General.Log($"Replacing 'database={DatabaseName};' with 'database={DatabaseName}test;' in '{testConfigFile}'");

                    // Points the copy at the test database, so database=shop; becomes
                    // database=shoptest;. Only that exact text is replaced.
                    fileContents = fileContents.Replace($"database={DatabaseName};", $"database={DatabaseName}test;");

                    var sw = new StreamWriter(testConfigFile);
                    sw.Write(fileContents);
                    sw.Close();
                }
            }
            else
            {
                General.Log("Creating Altelor database");

                var dropDbCommand = $"-uroot -pROOT_PASSWORD_PLACEHOLDER -e\"DROP DATABASE `{escapedDatabaseName}`;\"";
                General.ExecuteCommand($"{mySqlInstallDirectory}\\bin\\mysql.exe", dropDbCommand, false);

                var createDbCommand = $"-uroot -pROOT_PASSWORD_PLACEHOLDER -e\"CREATE DATABASE `{escapedDatabaseName}` /*!40100 COLLATE 'utf8mb4_unicode_ci' */;\"";
                General.ExecuteCommand($"{mySqlInstallDirectory}\\bin\\mysql.exe", createDbCommand, false);
            }

            // DbUpdater.exe runs hidden with -silent and the client exe's config file name as its
            // argument. Its working directory is the temp copy, so relative file names resolve to
            // the copied files.
            var procTask = new Process
                           {
                               StartInfo =
                               {
                                   WindowStyle = ProcessWindowStyle.Hidden,
                                   UseShellExecute = false,
                                   RedirectStandardOutput = true,
                                   FileName = Path.Combine(tempDirectory, "DbUpdater.exe"),
                                   Arguments = "-silent Altelor.Win.exe.config",
                                   WorkingDirectory = tempDirectory,
                                   CreateNoWindow = true
                               }
                           };
            procTask.Start();
            // Output is read to the end before WaitForExit; waiting first could block forever once
            // the child fills the redirected output pipe.
            var output = procTask.StandardOutput.ReadToEnd();

            procTask.WaitForExit();

            // Only exit code 1 counts as failure, and then the captured output is logged. Any
            // other code is reported as success, and nothing is thrown in either case.
            if (procTask.ExitCode == 1)
            {
                General.Log("Error creating database");
                General.Log(output);
            }
            else
            {
                General.Log("Database created successfully");
            }

            if (test)
            {
                // Keeps the test-pointing config as Database.config.test and puts the production
                // version back, all inside the temp copy.
                File.Copy(testConfigFile, testConfigFile + ".test", true);
                File.Copy(configBackupFile, testConfigFile, true);
                File.Delete(configBackupFile);
            }
        }
    }
}
