using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace QuateRix.Library
{
    /// <summary>
    /// Prepares the game folder before play and update. Every failure is logged and swallowed.
    /// </summary>
    internal static class Game_Handler
    {
        private const string RealmlistFileName = "realmlist.wtf";

        /// <summary>Locale folders under Data are named like zhCN or enUS.</summary>
        private static readonly Regex LocaleFolderName = new Regex("^[a-z]{2}[A-Z]{2}$");

        /// <summary>Creates realmlist.wtf in each locale folder that has none.</summary>
        public static void EnsureRealmlistFiles()
        {
            // Without overwrite, a realmlist the player has edited is left as it is.
            WriteRealmlistFiles(false);
        }

        /// <summary>Writes the current realmlist address into each locale folder.</summary>
        public static void UpdateRealmlist()
        {
            WriteRealmlistFiles(true);
        }

        private static void WriteRealmlistFiles(bool overwrite)
        {
            try
            {
                string gamePath = Launcher_Settings.GamePath;
                // Nothing is written without both a game path and an address, so a blank address
                // never empties existing files.
                if (string.IsNullOrWhiteSpace(gamePath) || string.IsNullOrWhiteSpace(Cache.RealmListAddress))
                {
                    return;
                }

                // Only locale folders already present under Data are used. None is created here.
                foreach (string localeFolder in GetLocaleFolders(gamePath))
                {
                    string realmlist = Path.Combine(localeFolder, RealmlistFileName);
                    if (overwrite || !File.Exists(realmlist))
                    {
                        // The file is replaced whole with one line, "set realmlist " plus the
                        // address, and has no trailing newline.
                        File.WriteAllText(realmlist, "set realmlist " + Cache.RealmListAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                // One failing folder ends the loop, and the folders after it are left as they
                // were.
                Logger.Log("写入 realmlist.wtf 失败: " + ex.Message);
            }
        }

        private static IEnumerable<string> GetLocaleFolders(string gamePath)
        {
            string dataFolder = Path.Combine(gamePath, "Data");
            if (!Directory.Exists(dataFolder))
            {
                // A missing Data folder means there are no locale folders, not an error.
                return Enumerable.Empty<string>();
            }

            // The match is case-sensitive, so zhCN and enUS pass while zhcn or ZHCN are skipped.
            return Directory.GetDirectories(dataFolder).Where(folder => LocaleFolderName.IsMatch(Path.GetFileName(folder)));
        }

        public static void ClearCache()
        {
            try
            {
                // A null GamePath makes Path.Combine throw. That exception is caught and only
                // logged.
                string cacheFolder = Path.Combine(Launcher_Settings.GamePath, "Cache");
                if (Directory.Exists(cacheFolder))
                {
                    // A recursive delete that fails partway, for example on a file held open,
                    // leaves part of the cache behind.
                    Directory.Delete(cacheFolder, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("清理游戏缓存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts the terms of service and the EULA and starts the game windowed, keeping every
        /// other line of Config.wtf.
        /// </summary>
        public static void SetReadTOSandWindowMode()
        {
            try
            {
                string wtfFolder = Path.Combine(Launcher_Settings.GamePath, "WTF");
                string configPath = Path.Combine(wtfFolder, "Config.wtf");
                // Needed for a game folder without WTF; it does nothing when the folder exists.
                Directory.CreateDirectory(wtfFolder);

                // A missing file starts empty, so a new Config.wtf holds just these three lines.
                List<string> lines = File.Exists(configPath) ? File.ReadAllLines(configPath).ToList() : new List<string>();
                SetConfigValue(lines, "readTOS", "1");
                SetConfigValue(lines, "readEULA", "1");
                SetConfigValue(lines, "gxWindow", "1");
                // Lines are written back in their original order; only the matched lines are
                // changed.
                File.WriteAllLines(configPath, lines);
            }
            catch (Exception ex)
            {
                Logger.Log("写入 Config.wtf 失败: " + ex.Message);
            }
        }

        private static void SetConfigValue(List<string> lines, string name, string value)
        {
            // Example: readTOS with 1 gives SET readTOS "1".
            string line = "SET " + name + " \"" + value + "\"";
            // The trailing \s stops readTOS from matching readTOSX. Case is ignored, so "set
            // readtos" also matches.
            Regex pattern = new Regex("^\\s*SET\\s+" + Regex.Escape(name) + "\\s", RegexOptions.IgnoreCase);
            // Only the first match is replaced; a later line for the same name stays as it was.
            int index = lines.FindIndex(existing => pattern.IsMatch(existing));
            if (index >= 0)
            {
                lines[index] = line;
            }
            else
            {
                lines.Add(line);
            }
        }

        public static void KillProcess(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            // The name is given without .exe, as GetProcessesByName expects, and every matching
            // process is ended.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    // Waits up to 5 seconds per process so its files are released. A timeout is
                    // not reported.
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Logger.Log("结束进程失败 (" + processName + "): " + ex.Message);
                }
                finally
                {
                    // Disposed even when Kill throws, for instance on a process that has already
                    // exited or one that access is denied to.
                    process.Dispose();
                }
            }
        }

        /// <summary>Clears ReadOnly on the folder and on everything below it.</summary>
        public static void RemoveReadOnlyAttribute(string path)
        {
            try
            {
                DirectoryInfo root = new DirectoryInfo(path);
                // The root is handled on its own, because the enumeration yields only what lies
                // below it.
                root.Attributes &= ~FileAttributes.ReadOnly;
                // An entry that cannot be read ends the whole walk through the catch, leaving the
                // remaining entries unchanged.
                foreach (FileSystemInfo entry in root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    if ((entry.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        entry.Attributes &= ~FileAttributes.ReadOnly;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("清除只读属性失败 (" + path + "): " + ex.Message);
            }
        }

        /// <summary>Lets the local Users group modify the folder and everything that inherits from it.</summary>
        public static void SetDirectoryPermissions(string path)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                DirectorySecurity security = directory.GetAccessControl();
                // The rule is added beside the existing entries, and none is removed.
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // Writing the ACL needs rights over the folder; without them this throws and is
                // only logged.
                directory.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Logger.Log("设置目录权限失败 (" + path + "): " + ex.Message);
            }
        }
    }
}
