using QuateRix.Properties;

namespace QuateRix.Library
{
    /// <summary>
    /// The launcher's own options, kept in the user-scoped settings.
    /// </summary>
    internal static class Launcher_Settings
    {
        public static string GamePath
        {
            get { return Settings.Default.GamePath; }
            set { Settings.Default.GamePath = value; }
        }

        public static bool HDTextures
        {
            get { return Settings.Default.HDTextures; }
            set { Settings.Default.HDTextures = value; }
        }

        public static bool CheckFullGame
        {
            get { return Settings.Default.CheckFullGame; }
            set { Settings.Default.CheckFullGame = value; }
        }

        public static bool AutoUpdateAddons
        {
            get { return Settings.Default.AutoUpdateAddons; }
        }

        public static void Save()
        {
            Settings.Default.Save();
        }

        /// <summary>
        /// The launcher updates itself, and each new version starts with empty user settings; the
        /// previous version's values are carried over once.
        /// </summary>
        public static void Initialize()
        {
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }
        }
    }
}
