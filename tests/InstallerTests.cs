/*
 * xUnit tests that drive the MySQL components tool and the Core installer and uninstaller custom
 * actions in-process, then check their effects. The effects are files under one shared install
 * folder, users and databases on the local MariaDB server at port 3306, and the text records the
 * stub libraries write into the temporary folder. NewInstallSession builds the property set a
 * Windows Installer session would carry, and Query opens a fresh connection per call. The tests
 * share InstallFolder and static installer state, so tests that depend on them reset what they
 * read first.
 */
using System;
using System.IO;
using System.Reflection;
using Altelor.Installer.Core;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

namespace Altelor.Installer.Tests
{
    /// <summary>
    /// Runs the jobs against the stand-in download server and the MariaDB server that
    /// stubs/setup.sh starts, with stubs/bin on PATH; the jobs share one install folder.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// All tests share this folder, so the full-install test deletes it before it starts.
        /// </summary>
        private static readonly string InstallFolder = Path.Combine(Path.GetTempPath(), "AltelorTestInstall");
        private static readonly string CommandLog = Path.Combine(Path.GetTempPath(), "AltelorCommands.txt");

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every one. Deleting the
        /// log means a test sees only its own commands, and a missing log means nothing was logged.
        /// </summary>
        public InstallerTests()
        {
            // Unlike the real shortcut, whose Save writes a binary shell link, this one gives a
            // text file that tests can read back.
            Environment.SetEnvironmentVariable("ALTELOR_CMD_LOG", CommandLog);
            File.Delete(CommandLog);
        }

        private static void RunMySqlComponents(string mySqlChecked)
        {
            // Main is not public, so it is reached by reflection, and any exception it throws
            // arrives wrapped in TargetInvocationException.
            var main = typeof(MySqlComponents.Installer).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The folder argument ends in a double quote, yet the first test still expects my.ini
            // under InstallFolder itself. The password carries a single quote.
            main.Invoke(null, new object[] { new[] { "1A", "-", "-", "altelor", "Secret'1", "3306", mySqlChecked, InstallFolder + "\"" } });
        }

        private static Session NewInstallSession()
        {
            var session = new Session();
            foreach (var pair in new[]
            {
                "ALTELORCLIENTCHECKED=1", "ALTELORWEBCHECKED=1", @"SERVER_NAME=\\localhost", "SHARE_NAME=Altelor", "USER_NAME=altelor",
                "USER_PWD=Secret'1", "INSTALLLOCATION=" + InstallFolder, "SERVER_PORT=3306", "SERVER_PORT_NUM=8080", "SERVICE_NAME=AltelorServer",
                "DATABASE_NAME=altelor", "INSTANCE_NAME=AltelorWeb", "ALTELOR_WEB_PORT=8443", "CUSTOMER_CODE=C1", "COMPANY_NAME=Acme"
            })
            {
                // Splits at the first '=' only, so "USER_PWD=Secret'1" gives key USER_PWD and
                // value Secret'1. SERVER_NAME keeps its two leading backslashes, which the
                // Settings.config check relies on.
                session[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }

            return session;
        }

        private static string Query(string sql, string user = "altelor", string password = "Secret'1")
        {
            // No database is chosen, so statements are server-wide. The default credentials are
            // the ones the tool was given.
            using (var connection = new MySqlConnection($"server=127.0.0.1;port=3306;user id={user};password={password}"))
            {
                connection.Open();
                // Convert.ToString turns a missing row (null) or DBNull into an empty string.
                return Convert.ToString(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }

        [Fact]
        public void MySqlComponentsAndInstallAltelorSetUpTheServer()
        {
            // Cleared so that my.ini, the data folder and the extracted programs all come from
            // this run.
            if (Directory.Exists(InstallFolder))
            {
                Directory.Delete(InstallFolder, true);
            }

            try
            {
                // Dropping the user makes the CURRENT_USER check below prove the tool created it
                // again.
                Query("DROP USER IF EXISTS 'altelor'@'%'", "root", "ROOT_PASSWORD_PLACEHOLDER");
            }
            catch (MySqlException)
            {
                // A new server: root has no password yet, and the user is not there.
            }

            RunMySqlComponents("1");

            Assert.Contains("port=3306", File.ReadAllText(Path.Combine(InstallFolder, "MySQL", "my.ini")));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Data", "mysql", "db.opt")));
            // CURRENT_USER() gives user@host; only the part before '@' is compared.
            Assert.Equal("altelor", Query("SELECT CURRENT_USER()").Split('@')[0]);
            Assert.Contains("netsh advfirewall firewall add rule name=MySQL dir=in action=allow protocol=tcp localport=3306", File.ReadAllText(CommandLog));

            // The stubs append to these files, so old lines could otherwise satisfy the checks
            // below.
            File.Delete(Path.Combine(Path.GetTempPath(), "applicationHost.config"));
            File.Delete(Path.Combine(Path.GetTempPath(), "ScheduledTasks.txt"));
            // An archive left from an earlier install is replaced by a fresh download.
            Directory.CreateDirectory(Path.Combine(InstallFolder, "Upgrade"));
            File.WriteAllText(Path.Combine(InstallFolder, "Upgrade", "Altelor.Server.7z"), "stale");
            // Within Altelor.Installer.Tests, a bare Installer names the Altelor.Installer
            // namespace, so the class is qualified as Core.Installer.
            Assert.Equal(ActionResult.Success, Core.Installer.InstallAltelor(NewInstallSession()));

            Assert.True(File.Exists(Path.Combine(InstallFolder, "Altelor.Server", "Resources", "Server.txt")));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Altelor.Web", "bin", "Web.txt")));
            Assert.Contains(@"value=""\\localhost\Altelor""", File.ReadAllText(Path.Combine(InstallFolder, "Altelor.Win", "Settings.config")));
            // LIKE returns the name if the database exists and no row otherwise, which Query turns
            // into an empty string.
            Assert.Equal("altelortest", Query("SHOW DATABASES LIKE 'altelortest'"));
            var commands = File.ReadAllText(CommandLog);
            Assert.Contains("sc create AltelorServer binPath= " + Path.Combine(InstallFolder, "Altelor.Server", "Altelor.Server.exe"), commands);
            Assert.Contains("net share Altelor.Files=" + Path.Combine(InstallFolder, "Altelor.Files"), commands);
            // These are the anonymous-logon grants in net share and icacls syntax. Neither may
            // appear in the logged commands.
            Assert.DoesNotContain("ANONYMOUS LOGON,FULL", commands);
            Assert.DoesNotContain("ANONYMOUS LOGON:(OI)(CI)F", commands);
            var site = File.ReadAllText(Path.Combine(Path.GetTempPath(), "applicationHost.config"));
            Assert.Contains("site name=\"AltelorWeb\" binding=\"*:8443\"", site);
            // The stub writes the hash as lowercase hex without dashes.
            Assert.Contains("certificateHash=\"68cd8409644666d70758e67b72c1cadb02b05c5e\"", site);
            var task = File.ReadAllText(Path.Combine(Path.GetTempPath(), "ScheduledTasks.txt"));
            Assert.Contains("exec=\"" + Path.Combine(InstallFolder, "Altelor.PrintHelper", "Altelor.PrintHelper.exe") + "\"", task);
            // TimeSpan text for a one-minute repetition interval.
            Assert.Contains("interval=\"00:01:00\"", task);
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Altelor (Training and Test).lnk");
            Assert.Contains("Arguments=/Environment Test", File.ReadAllText(shortcut));
        }

        [Fact]
        public void MySqlComponentsLeavesTheDatabaseAloneWhenNotChecked()
        {
            // "0" leaves the database alone. With the log deleted in the constructor, the check
            // below shows that nothing was logged.
            RunMySqlComponents("0");
            // Run on its own, without the installer's handle.
            var tool = System.Diagnostics.Process.Start("mono", $"\"{typeof(MySqlComponents.Installer).Assembly.Location}\" - - - altelor Secret 3306 0 \"{InstallFolder}\"");
            // The first argument is '-' where RunMySqlComponents passes "1A". Waiting lets the
            // exit code and the log be checked only after the process ends.
            tool.WaitForExit();

            Assert.Equal(0, tool.ExitCode);
            Assert.False(File.Exists(CommandLog));
        }

        [Fact]
        public void MySqlComponentsStopsWhenAProgramDoesNotStart()
        {
            // The program does not exist, and ExecuteCommand must throw Win32Exception instead of
            // carrying on.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => MySqlComponents.General.ExecuteCommand(Path.Combine(InstallFolder, "missing.exe"), string.Empty, false));
        }

        [Fact]
        public void InstallAltelorFailsWithoutAnInstallLocation()
        {
            var session = NewInstallSession();
            // The session stores null as given, so the action sees no install location and must
            // return Failure.
            session["INSTALLLOCATION"] = null;

            Assert.Equal(ActionResult.Failure, Core.Installer.InstallAltelor(session));
        }

        [Fact]
        public void UninstallAltelorRemovesServicesAndShortcuts()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Altelor Computer Solutions\Altelor Installer";
            // The quote in the stored name must not reach the command, since the log is expected
            // to hold "sc delete AltelorServer".
            Registry.SetValue(key, "SERVICE_NAME", "Altelor\"Server");
            Registry.SetValue(key, "INSTALLLOCATION", InstallFolder);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // An empty file is enough, because only its removal is checked.
            File.WriteAllText(Path.Combine(desktop, "Altelor.lnk"), string.Empty);

            Assert.Equal(ActionResult.Success, Uninstaller.UninstallAltelor(new Session()));

            Assert.False(File.Exists(Path.Combine(desktop, "Altelor.lnk")));
            var commands = File.ReadAllText(CommandLog);
            Assert.Contains("sc delete AltelorServer", commands);
            Assert.Contains("--remove AltelorMySQL", commands);
        }

        [Fact]
        public void GetConnectionStringPointsTheWebAtTheTestDatabase()
        {
            // These are static and shared with the install test, so they are set here before
            // GetConnectionString reads them.
            Core.Installer.ServerName = "localhost";
            Core.Installer.MySqlUsername = "altelor";
            Core.Installer.MySqlPassword = "Secret'1";
            Core.Installer.MySqlServerPort = "3306";
            Core.Installer.DatabaseName = "altelor";

            // The XpoProvider prefix is cut off so the builder can parse the rest. Database
            // altelor comes back as altelortest, and the quoted password survives parsing.
            var test = new MySqlConnectionStringBuilder(General.GetConnectionString(AltelorEnvironment.Test, true).Substring("XpoProvider=MySql;".Length));
            var production = General.GetConnectionString(AltelorEnvironment.Production, true);

            Assert.Equal("altelortest", test.Database);
            Assert.Equal("Secret'1", test.Password);
            Assert.StartsWith("XpoProvider=MySql;", production);
            Assert.Contains("database=altelor;", production);
        }
    }
}
