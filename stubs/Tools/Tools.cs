/*
 * Stand-in for the programs inside the served archives, chosen by the name it is copied under:
 * mysql.exe hands its arguments on to Debian's mariadb client; mysqld.exe stands in for the
 * Windows service registration and prints what it registers or removes; DbUpdater.exe stands in
 * for the product's database updater and reports the connection string it was configured with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

public static class Tools
{
    public static int Main(string[] args)
    {
        switch (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location))
        {
            case "mysql":
                var arguments = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
                var process = Process.Start(new ProcessStartInfo("mariadb", arguments) { UseShellExecute = false });
                process.WaitForExit();
                return process.ExitCode;
            case "mysqld":
                Console.WriteLine("Service " + string.Join(" ", args));
                return 0;
            default:
                var match = Regex.Match(File.ReadAllText("Database.config"), "name=\"ConnectionString\" connectionString=\"([^\"]*)\"");
                Console.WriteLine("Connection string: " + match.Groups[1].Value);
                return match.Groups[1].Value.Length == 0 ? 1 : 0;
        }
    }
}
