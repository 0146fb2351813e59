namespace Altelor.Installer.MySqlComponents
{
    /// <summary>
    /// Static Constant Values
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// The mariadb download location path
        /// </summary>
        public const string MariaDbDownloadLocationPath = "https://downloads.example/public/MariaDbDownloadLocation.txt";
    }
}
