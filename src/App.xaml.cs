/*
 * Prepares the launcher before any window opens. The constructor registers embedded files against
 * the application's base directory. The Startup handler then clears the zone identifier on the
 * running executable, initializes launcher settings, and sets the thread's culture and UI culture
 * to zh-CN. After that it runs two settings corrections, an executable-name migration and a
 * server-name repair, each catching its own errors.
 */
using QuateRix.Library;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace QuateRix
{
    public partial class App : Application
    {
        private const string LegacyGameExecutableName = "Ascension.exe";

        private const string DefaultServerName = "时光回溯";



        public App()
        {
            Embedded_Files.Initialize(AppDomain.CurrentDomain.BaseDirectory);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Any failure, either reading the module path or clearing the mark, is swallowed so
            // startup continues.
            try { Extensions.ClearZoneIdentifier(Process.GetCurrentProcess().MainModule.FileName); } catch { }

            Launcher_Settings.Initialize();
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            MigrateGameExecutableName();

            RepairCorruptedServerName();
        }

        private static void RepairCorruptedServerName()
        {
            try
            {
                string value = QuateRix.Properties.Settings.Default.ServerName;
                // Blank values are left unchanged; only a value containing one of the listed
                // characters is replaced.
                if (string.IsNullOrWhiteSpace(value) || !LooksLikeMojibake(value))
                    return;

                QuateRix.Properties.Settings.Default["ServerName"] = DefaultServerName;
                Logger.Log($"ServerName 是乱码（{value}），已回退为 {DefaultServerName}");
            }
            catch (Exception ex)
            {
                // showMessage is false, so a bad setting is reported without interrupting startup.
                Error_Handler.Justify(new StackTrace(), "修正 ServerName", null, ex, showMessage: false);
            }
        }

        /// <summary>
        /// A single matching character anywhere in the value is enough to return true.
        /// </summary>
        private static bool LooksLikeMojibake(string value) =>
            value.IndexOfAny(new[] { '�', '鏃', '鍥', '鏈', '鍣', '鐠', '閺' }) >= 0;

        private static void MigrateGameExecutableName()
        {
            try
            {
                QuateRix.Properties.Settings s = QuateRix.Properties.Settings.Default;

                // A null HD path counts as empty; trimming plus case-insensitive comparison makes
                // " ascension.EXE " match, so it is replaced by the SD path and saved.
                if (string.Equals((s.WoWExe_HD ?? string.Empty).Trim(),
                                  LegacyGameExecutableName,
                                  StringComparison.OrdinalIgnoreCase))
                {
                    s.WoWExe_HD = s.WoWExe_SD;
                    s.Save();
                }
            }
            catch (Exception ex)
            {
                Error_Handler.Justify(new StackTrace(), "迁移 WoWExe_HD", null, ex, showMessage: false);
            }
        }
    }
}
