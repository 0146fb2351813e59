/*
 * Holds the shared setup constants: folder, config and executable names, install subfolders,
 * dependency and certificate file names, and an environment enum. As compile-time constants, their
 * values are built into each referencing assembly.
 */
namespace Altelor.Installer.Core
{
    public static class Constant
    {
        public const string RijndaelManagedEncodedKey = "<ENCODED_KEY_PLACEHOLDER>";
        /// <summary>
        /// The key size in bits, so 256 means a 32-byte key.
        /// </summary>
        public const int RijndaelManagedKeySize = 256;

        public const string AzureBlob = "https://downloads.example/public/";

        public const string ClientFolder = "Altelor.Win";
        public const string PrintHelperFolder = "Altelor.PrintHelper";
        public const string ServerFolder = "Altelor.Server";
        public const string WebFolder = "Altelor.Web";
        public const string ServerUpdaterFolder = "Altelor.Server.Updater";

        public const string SettingsConfigName = "Settings.config";
        public const string DatabaseConfigName = "Database.config";
        public const string ClientSettingsConfigName = "Settings.Win.config";
        public const string ServerSettingsConfigName = "Settings.Server.config";
        public const string WebSettingsConfigName = "Settings.Web.config";
        public const string PrintHelperSettingsConfigName = "Settings.PrintHelper.config";
        public const string ClientConfigName = "Altelor.Win.exe.config";
        public const string UpdaterConfigName = "DBUpdater.exe.config";

        /// <summary>
        /// The uninstaller passes these process names to the kill helper before it deletes files or
        /// services.
        /// </summary>
        public const string ClientExeName = "Altelor.Win.exe";
        public const string ServerExeName = "Altelor.Server.exe";

        public const string ServerUpdaterZip = "Altelor.Server.Updater.7z";

        // Installation Locations
        public const string AppDataSubfolder = @"Programs\Altelor Computer Solutions\Altelor.Win";
        /// <summary>
        /// This value is combined with the user's Start Menu folder to find the shortcuts; the line
        /// above is combined with the local application data folder to find the client files that
        /// are deleted on removal.
        /// </summary>
        public const string StartSubfolder = @"Programs\Altelor Computer Solutions\Altelor";

        // Dependencies
        public const string SevenZipDll = "7z.dll";

        // Certificate
        public const string CertificateHash = "68cd8409644666d70758e67b72c1cadb02b05c5e";
        public const string PfxName = "altelor_self_signed.pfx";
        public const string PfxPassword = "<PFX_PASSWORD_PLACEHOLDER>";
    }

    /// <summary>
    /// Production is declared first, so it is the default (zero) value.
    /// </summary>
    public enum AltelorEnvironment
    {
        Production,
        Test
    }
}
