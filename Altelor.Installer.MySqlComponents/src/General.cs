namespace Altelor.Installer.MySqlComponents
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// General installer methods
    /// </summary>
    public static class General
    {
        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="command">The command.</param>
        public static void ExecuteCommand(string command)
        {
            General.ExecuteCommand("cmd", "/c " + command, false);
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="arguments">The arguments.</param>
        /// <param name="asAdministrator">if set to <c>true</c> [as administrator].</param>
        public static void ExecuteCommand(string fileName, string arguments, bool asAdministrator)
        {
            try
            {
                bool hideArguments = arguments != null && (arguments.Contains("--password") || arguments.Contains("IDENTIFIED BY"));
                General.Log(fileName + " " + (hideArguments ? "(arguments hidden)" : arguments));
                ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, arguments);
                // The runas verb only applies through the shell, which cannot redirect the output.
                processStartInfo.RedirectStandardOutput = !asAdministrator;
                processStartInfo.UseShellExecute = asAdministrator;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (asAdministrator)
                {
                    processStartInfo.Verb = "runas";
                }

                using (Process process = new Process())
                {
                    process.StartInfo = processStartInfo;
                    process.Start();
                    if (!asAdministrator)
                    {
                        General.Log(process.StandardOutput.ReadToEnd());
                    }

                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                General.Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Logs the specified log.
        /// </summary>
        /// <param name="log">The log.</param>
        public static void Log(string log)
        {
            if (!string.IsNullOrEmpty(log))
            {
                try
                {
                    using (StreamWriter streamWriter = new StreamWriter(Path.Combine(Path.GetTempPath(), "AltelorMySqlInstallerLog.txt"), true))
                    {
                        streamWriter.WriteLine(DateTime.Now.ToString() + " " + log);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the specified source path.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destinationPath">The destination path.</param>
        public static void Copy(string sourcePath, string destinationPath)
        {
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));
            }

            foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(filePath, filePath.Replace(sourcePath, destinationPath), true);
            }
        }
    }
}
