/*
 * Installs and configures a MariaDB/MySQL server from an embedded Windows Installer UI process.
 * Main reads settings from positional arguments into static fields, joins the parent installer
 * transaction, and, only when the install flag is "1", runs download, extract, configure, user
 * setup and firewall steps in that order. Each step relies on static state written by the one
 * before it: the download sets the archive path, the extraction sets the install directory, and
 * the configuration and user steps use both. Every step except the firewall step logs and rethrows
 * its errors, so a failure ends Main before the later steps and before the transaction is
 * committed.
 */
namespace Altelor.Installer.MySqlComponents
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Text;
    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.VisualBasic.Devices;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// This installer class is used to install the Altelor MySQL database
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// The port
        /// </summary>
        private static string port = string.Empty;

        /// <summary>
        /// Whether MySQL was checked for install ("1")
        /// </summary>
        private static string mySqlChecked = string.Empty;

        /// <summary>
        /// My SQL save file
        /// </summary>
        private static string mySqlSaveFile;

        /// <summary>
        /// The installer transaction
        /// </summary>
        private static Transaction transaction;

        /// <summary>
        /// The install directory that the MySql will install to
        /// </summary>
        private static string mySqlInstallDirectory = string.Empty;

        /// <summary>
        /// Gets or sets the Database Username
        /// </summary>
        /// <value>
        /// The Database username.
        /// </value>
        private static string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        private static string Password { get; set; }

        /// <summary>
        /// Gets or sets the install folder.
        /// </summary>
        /// <value>
        /// The install folder.
        /// </value>
        private static string InstallFolder { get; set; }

        /// <summary>
        /// Dummies the action. 1626 means not executed
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>Not executed</returns>
        [CustomAction]
        public static ActionResult DummyAction(Session session)
        {
            // Returns NotExecuted whatever the session holds, so the installer records the action
            // as having done nothing.
            return ActionResult.NotExecuted;
        }

        /// <summary>
        /// Configures and Installs MySql if Required
        /// </summary>
        /// <param name="args">Console arguments</param>
        /// <remarks>This method runs in a Windows Installer Embedded UI</remarks>
        private static void Main(string[] args)
        {
            // The counter starts at 1, so counter 5 is args[4], which is the value later stored as
            // Password; it is masked in the log.
            int argCounter = 1;
            foreach (string arg in args)
            {
                General.Log(string.Format("Argument {0}: {1}", argCounter, argCounter == 5 ? "********" : arg));
                argCounter++;
            }

            // Indices 3 to 7 are read without a length check, so fewer than eight arguments throws
            // IndexOutOfRangeException here, before any install step runs.
            Username = args[3];
            Password = args[4];
            port = args[5];
            mySqlChecked = args[6];
            InstallFolder = args[7];

            // If directory path ends with \ then user the \ and the " is treated as an escpate sequince hence everything
            // escapes and the combination is incorrect, so remove any ", the command puts back the correct ones needed
            InstallFolder = InstallFolder.TrimEnd('"');

            // Configure Native Interface
            //// If the Console app was to run the Installer, this process is used
            try
            {
                // args[0] is parsed as hexadecimal, so "1A2B" becomes the handle value 6699; a
                // value that is not hex throws and falls through to the catch below.
                IntPtr hwnd = new IntPtr(Convert.ToInt32(args[0], 16));
                // Wrapping the handle lets this process take part in the installer session that
                // launched it; the true argument has the Transaction own the handle.
                transaction = Transaction.FromHandle(hwnd, true);
                transaction.Join(TransactionAttributes.JoinExistingEmbeddedUI);
                Microsoft.Deployment.WindowsInstaller.Installer.SetInternalUI(InstallUIOptions.Silent, ref hwnd);
            }
            catch (Exception)
            {
                // A failure is only logged, so the install still runs as a standalone process and
                // transaction stays null, which is why Commit and Close below use null-conditional
                // calls.
                General.Log("Failed to join to existing UI");
            }

            // Only the exact string "1" runs the install; any other value, including "true", skips
            // straight to committing the transaction.
            if (mySqlChecked == "1")
            {
                // Download MySQL
                DownloadMySql();
                // InstallMySql needs the archive path set by DownloadMySql, and the next two steps
                // need the install directory that InstallMySql sets, so this order must be kept.
                InstallMySql();
                ConfigureMySqlInstance();
                CreateMySqlUser();

                // Ensure firewall exception is removed and recreated to ensure latest port is applied
                RegisterMySqlFirewall();
            }

            // Reached only if every step above returned normally, because each one rethrows its
            // errors.
            transaction?.Commit();
            transaction?.Close();
        }

        /// <summary>
        /// Downloads the MySQL.
        /// </summary>
        private static void DownloadMySql()
        {
            // The download has two stages: a small text file at a fixed address gives the real
            // archive URL, and then that archive is fetched.
            try
            {
                // Read MariaDB download location
                General.Log("MariaDbDownloadLocationPath = " + Constant.MariaDbDownloadLocationPath);
                Uri mariaDbDownloadLocation;
                using (var webClient = new WebClient())
                {
                    // The Uri constructor throws if the downloaded text is not an absolute URI;
                    // the outer catch logs it and rethrows.
                    mariaDbDownloadLocation = new Uri(webClient.DownloadString(Constant.MariaDbDownloadLocationPath));
                }

                General.Log(string.Format("mariaDbDownloadLocation = {0}", mariaDbDownloadLocation));

                using (WebClient webClient = new WebClient())
                {
                    // Takes the last path segment of the URL, so an address ending in
                    // "/files/mariadb-winx64.zip" saves as "mariadb-winx64.zip" in the temp
                    // folder.
                    string fileName = Path.GetFileName(mariaDbDownloadLocation.LocalPath);
                    mySqlSaveFile = Path.Combine(Path.GetTempPath(), fileName);
                    General.Log(string.Format("Downloading '{0}' to '{1}'", fileName, mySqlSaveFile));

                    // An older copy is deleted first so the saved file is always the newly
                    // downloaded one.
                    if (File.Exists(mySqlSaveFile))
                    {
                        File.Delete(mySqlSaveFile);
                    }

                    webClient.DownloadFile(mariaDbDownloadLocation, mySqlSaveFile);
                    General.Log(string.Format("Finished downloading '{0}'", fileName));
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Installs the MySQL.
        /// </summary>
        private static void InstallMySql()
        {
            General.Log(string.Format("{0}()", MethodBase.GetCurrentMethod().Name));
            try
            {
                General.Log("Installing MySQL...");

                // Extract MySQL
                mySqlInstallDirectory = Path.Combine(InstallFolder, "MySQL");
                // Any earlier MySQL folder under the install folder is removed whole before
                // extraction, so nothing from an earlier install stays in it.
                if (Directory.Exists(mySqlInstallDirectory))
                {
                    General.Log("Deleting Old " + mySqlInstallDirectory);
                    Directory.Delete(mySqlInstallDirectory, true);
                }

                General.Log("mySqlInstallDirectory = " + mySqlInstallDirectory);

                string fileName = Path.GetFileName(mySqlSaveFile);
                if (fileName != null)
                {
                    // The archive is expected to hold a single top-level folder named like the
                    // archive, so "mariadb-winx64.zip" extracts to a temp folder "mariadb-winx64";
                    // Replace removes every ".zip" in the name, not only the final one.
                    string mysqlDir = Path.Combine(Path.GetTempPath(), fileName.Replace(".zip", string.Empty));
                    // Deleted first because ZipFile.ExtractToDirectory throws if an extracted file
                    // already exists.
                    if (Directory.Exists(mysqlDir))
                    {
                        Directory.Delete(mysqlDir, true);
                    }

                    // Extracts into the temp root, not into mysqlDir, which is why mysqlDir must
                    // match the archive's top-level folder name.
                    ZipFile.ExtractToDirectory(mySqlSaveFile, Path.GetTempPath());
                    General.Copy(mysqlDir, mySqlInstallDirectory);
                    Directory.Delete(mysqlDir, true);
                }

                // The data directory sits beside the MySQL folder, not inside it, so deleting and
                // replacing the MySQL folder on reinstall leaves the databases untouched.
                string dataDirectory = Path.Combine(InstallFolder, "Data");
                General.Log("dataDirectory = " + dataDirectory);
                // The fresh data folder from the archive is moved out only on a first install;
                // when Data already exists the existing databases are kept.
                if (!Directory.Exists(dataDirectory))
                {
                    General.Log("Moving data directory");
                    Directory.Move(Path.Combine(mySqlInstallDirectory, "data"), dataDirectory);
                }

                General.Log("MySQL installation complete");
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Configures the MySQL instance.
        /// </summary>
        private static void ConfigureMySqlInstance()
        {
            try
            {
                General.Log("Configuring MySQL instance");

                // The my.ini template is read from the folder holding this assembly.
                string myIniTemplatePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (myIniTemplatePath == null)
                {
                    // A null directory leaves without writing my.ini or installing the service,
                    // and without an error, so the later user setup still runs.
                    return;
                }

                string myIniContents = File.ReadAllText(Path.Combine(myIniTemplatePath, "my.ini.template"), Encoding.ASCII);

                // Replace variables
                myIniContents = myIniContents.Replace("<<{:[port]}>>", port);
                myIniContents = myIniContents.Replace("<<{:[basedir]}>>", mySqlInstallDirectory);
                myIniContents = myIniContents.Replace("<<{:[datadir]}>>", Path.Combine(InstallFolder, "Data"));

                // Stays 2 when the memory lookup below throws.
                int bufferPool = 2;

                try
                {
                    ulong physicalMemory = new ComputerInfo().TotalPhysicalMemory;
                    // Thresholds are 6291456*1024 = 6442450944 bytes and 4194304*1024 = 4294967296
                    // bytes; a machine with 5000000000 bytes passes only the second test and gets
                    // 2.
                    if (physicalMemory > 6291456UL * 1024)
                    {
                        General.Log("Physical memory is " + physicalMemory + " setting buffer pool size to 3GB");
                        bufferPool = 3;
                    }
                    else if (physicalMemory > 4194304UL * 1024)
                    {
                        General.Log("Physical memory is " + physicalMemory + " setting buffer pool size to 2GB");
                        bufferPool = 2;
                    }
                    else
                    {
                        General.Log("Physical memory is " + physicalMemory + " setting buffer pool size to 1GB");
                        bufferPool = 1;
                    }
                }
                catch (Exception ex)
                {
                    General.Log("Unable to determine available memory. Defaulting buffer pool to 2GB. " + ex);
                }

                // The template is expected to hold only the number here; the log text above treats
                // it as gigabytes.
                myIniContents = myIniContents.Replace("<<{:[bufferpool]}>>", bufferPool.ToString());

                // Write My.ini
                string myIniFile = Path.Combine(mySqlInstallDirectory, "my.ini");
                // Written into the new install directory so that the service's --defaults-file
                // points to it.
                File.WriteAllText(myIniFile, myIniContents, Encoding.ASCII);

                // Create service
                string installArguments = string.Format("--install AltelorMySQL --defaults-file=\"{0}\"", myIniFile);
                General.Log("Arguments: " + installArguments);
                General.Log("Installing MySQL service...");
                // Runs elevated through the shell, so the output cannot be redirected and is not
                // logged; the call still waits for mysqld to exit.
                General.ExecuteCommand(string.Format("{0}\\bin\\mysqld.exe", mySqlInstallDirectory), installArguments, true);

                // A service that fails to start, or is not running within five minutes, is only
                // logged, so user creation still runs against whatever state the server is in.
                try
                {
                    // Start service
                    General.Log("Starting MySQL service...");
                    ServiceController serviceController = new ServiceController();
                    serviceController.MachineName = ".";
                    serviceController.ServiceName = "AltelorMySQL";
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                }
                catch (Exception ex)
                {
                    General.Log("Unable to start MySQL service. " + ex);
                }

                General.Log("MySQL instance configuration complete");
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Creates the MySQL user.
        /// </summary>
        private static void CreateMySqlUser()
        {
            try
            {
                // Set root password
                General.Log("Configuring 'root' MySQL user");

                // Set first in a call that passes no --password; every later command logs in as
                // root with this value, so the commands must run in this order.
                string rootPassword = "ROOT_PASSWORD_PLACEHOLDER";
                // EscapeString escapes quotes in the value so it stays inside the single-quoted
                // SQL literal; ExecuteCommand also hides these arguments in the log because they
                // contain "IDENTIFIED BY".
                string arguments = string.Format("--user=root --execute=\"ALTER USER 'root'@'localhost' IDENTIFIED BY '{0}'; FLUSH PRIVILEGES;\"", MySqlHelper.EscapeString(rootPassword));
                General.ExecuteCommand(string.Format("{0}\\bin\\mysql.exe", mySqlInstallDirectory), arguments, true);

                // Create user
                General.Log(string.Format("Configuring '{0}' MySQL user", Username));
                // The '%' host lets the new account connect from any host.
                arguments = string.Format("--user=root --password=ROOT_PASSWORD_PLACEHOLDER --execute=\"CREATE USER '{0}'@'%' IDENTIFIED BY '{1}';\"", MySqlHelper.EscapeString(Username), MySqlHelper.EscapeString(Password));
                General.ExecuteCommand(string.Format("{0}\\bin\\mysql.exe", mySqlInstallDirectory), arguments, true);

                // Grant privilegs
                arguments = string.Format("--user=root --password=ROOT_PASSWORD_PLACEHOLDER --execute=\"GRANT ALL PRIVILEGES ON *.* TO '{0}'@'%';\"", MySqlHelper.EscapeString(Username));
                General.ExecuteCommand(string.Format("{0}\\bin\\mysql.exe", mySqlInstallDirectory), arguments, true);

                // Remove anonymous user
                arguments = "--user=root --password=ROOT_PASSWORD_PLACEHOLDER --execute=\"DROP USER ''@'localhost';\"";
                General.ExecuteCommand(string.Format("{0}\\bin\\mysql.exe", mySqlInstallDirectory), arguments, true);

                // Flush privileges
                arguments = "--user=root --password=ROOT_PASSWORD_PLACEHOLDER --execute=\"FLUSH PRIVILEGES;\"";
                General.ExecuteCommand(string.Format("{0}\\bin\\mysql.exe", mySqlInstallDirectory), arguments, true);

                General.Log(string.Format("MySQL user '{0}' created successfully", Username));
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Register a firewall exception.
        /// </summary>
        private static void RegisterMySqlFirewall()
        {
            // If the port text does not parse, portNumber is left at 0 and both netsh rules use
            // localport=0.
            int portNumber;
            int.TryParse(port, out portNumber);

            // Remove existing firewall exception rule
            General.ExecuteCommand(string.Format("netsh advfirewall firewall delete rule name=MySQL protocol=tcp localport={0}", portNumber));

            // Add firewall exception rule
            General.ExecuteCommand(string.Format("netsh advfirewall firewall add rule name=MySQL dir=in action=allow protocol=tcp localport={0}", portNumber));
            // Runs through cmd /c without elevation, so netsh output is logged; deleting first
            // means a rerun with the same name and port does not add a second identical rule.
            General.Log("Created firewall exception for MySQL");
        }
    }
}
