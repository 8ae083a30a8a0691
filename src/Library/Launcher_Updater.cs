using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace QuateRix.Library
{
    /// <summary>
    /// The launcher's own update: asks the server for the newest launcher and hands the swap to
    /// the separate self-updater, which replaces the exe once this process has ended.
    /// </summary>
    internal static class Launcher_Updater
    {
        private const string UpdaterFileName = "Launcher Selfupdater.exe";
        private static string downloadUrl;

        public static async Task<bool> RequiresUpdate()
        {
            Newton_Main.LauncherVersionResponse latest = await Newton_Peek.LauncherVersionResponse();
            if (latest == null || !Version.TryParse(latest.Version, out Version serverVersion))
            {
                return false;
            }

            downloadUrl = latest.DownloadUrl;
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            Logger.Log("启动器版本: 当前 " + current + "，服务端 " + serverVersion);
            return serverVersion > current;
        }

        /// <summary>
        /// Starts the self-updater with this process's id, exe path and the download URL, then
        /// shuts the launcher down. A missing updater throws.
        /// </summary>
        public static void StartUpdate()
        {
            string launcherPath = Process.GetCurrentProcess().MainModule.FileName;
            string updaterPath = Path.Combine(Path.GetDirectoryName(launcherPath), UpdaterFileName);
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("找不到启动器更新程序", updaterPath);
            }

            string arguments = Process.GetCurrentProcess().Id + " \"" + launcherPath + "\" \"" + downloadUrl + "\"";
            Logger.Log("启动器更新: " + updaterPath + " " + arguments);
            Process.Start(new ProcessStartInfo(updaterPath, arguments) { UseShellExecute = false });
            Application.Current.Shutdown();
        }
    }
}
