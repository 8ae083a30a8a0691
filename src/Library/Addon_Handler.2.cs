/*
 * Manages game add-ons under the AddOns folder of the configured game path, for both locally
 * installed add-ons and the add-on list the server returns. Path helpers turn add-on names and
 * server targets into absolute paths and reject any candidate that IsPathInsideDirectory places
 * outside the add-on root. A JSON install stamp for each add-on, kept in a state folder under that
 * root, records version, archive hash, size and the folders it installed. Install and update
 * checks read those stamps and the files on disk. Backup, restore and delete operations rename or
 * remove those folders and their ".bak" siblings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuateRix.Library
{
    internal class Addon_Handler
    {
        /// <summary>
        /// Labels for the category filter. GetCategory returns one of the last five entries, so the
        /// first entry is never a category of its own.
        /// </summary>
        public static readonly string[] Categories = new string[]
        {
            "全部类别",
            "任务",
            "界面",
            "团队",
            "地图",
            "其他"
        };

        /// <summary>
        /// Appended to a folder path to name its backup, for example "...\AddOns\Foo" becomes
        /// "...\AddOns\Foo.bak". Folders ending in this suffix are left out of counts and scans.
        /// </summary>
        public const string Bak_Suffix = ".bak";

        /// <summary>
        /// Subfolder of the add-on root that holds one "&lt;name&gt;.json" stamp for each add-on.
        /// It has no .toc file and no "Blizzard_" prefix, so ScanInstalledAddons skips it.
        /// </summary>
        public const string State_Folder = ".coa-state";

        /// <summary>
        /// Set only by FetchServerAddons: cleared at the start of each call, and given a message
        /// only when that call returns null. Read it after awaiting the fetch.
        /// </summary>
        public static string LastServerAddonsNote { get; private set; } = string.Empty;

        /// <summary>
        /// Example: GamePath "C:\Game" gives "C:\Game\Interface\AddOns". An empty result means
        /// there is no usable root, and every caller treats it that way.
        /// </summary>
        public static string GetAddonsRoot()
        {
            if (string.IsNullOrWhiteSpace(Launcher_Settings.GamePath))
            {
                return string.Empty;
            }

            try
            {
                return Path.Combine(Launcher_Settings.GamePath, "Interface", "AddOns");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: addonName "Foo" gives "&lt;root&gt;\Foo". An empty string means the name was
        /// blank, the root is unavailable, or the path was rejected.
        /// </summary>
        public static string GetAddonFolder(string addonName)
        {
            string addonsRoot = GetAddonsRoot();
            if (string.IsNullOrEmpty(addonsRoot) || string.IsNullOrWhiteSpace(addonName))
            {
                return string.Empty;
            }

            try
            {
                string candidate = Path.Combine(addonsRoot, addonName);
                // Besides the IsPathInsideDirectory test, a name that resolves to the root itself
                // is rejected, such as "." (after full-path normalisation and trailing-separator
                // trimming). Otherwise an operation on "the add-on folder" would act on the whole
                // AddOns directory.
                if (!addonsRoot.IsPathInsideDirectory(candidate) ||
                    string.Equals(
                        Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        Path.GetFullPath(addonsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("Rejected out-of-scope addon folder: " + candidate);
                    return string.Empty;
                }

                return candidate;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a server target into a path relative to the AddOns root, using forward slashes.
        /// Example: "\Interface\AddOns\Foo\Foo.toc" becomes "Interface/AddOns/Foo/Foo.toc", the
        /// prefix is stripped case-insensitively, and the result is "Foo/Foo.toc". A bare
        /// "Interface/AddOns" yields an empty string.
        /// </summary>
        public static string GetAddonRelativePath(string serverTarget)
        {
            if (string.IsNullOrWhiteSpace(serverTarget))
            {
                return string.Empty;
            }

            string normalized = serverTarget.Replace('\\', '/').TrimStart('/');
            if (normalized.StartsWith("interface/addons/", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("interface/addons/".Length);
            }
            else if (normalized.Equals("interface/addons", StringComparison.OrdinalIgnoreCase))
            {
                normalized = string.Empty;
            }

            // Targets without the AddOns prefix pass through unchanged apart from losing leading
            // slashes.
            return normalized.TrimStart('/');
        }

        /// <summary>
        /// Resolves a server file target to an absolute path inside the add-on's own folder.
        /// Example: addon "Foo" with target "Interface/AddOns/Foo/core.lua" gives the relative path
        /// "Foo/core.lua", the "Foo/" prefix is dropped, and the result is
        /// "&lt;root&gt;\Foo\core.lua". A target such as "Bar/x.lua" keeps its "Bar/" part and
        /// lands at "&lt;root&gt;\Foo\Bar\x.lua".
        /// </summary>
        public static string GetAddonFileTarget(string addonName, string serverTarget)
        {
            string addonFolder = GetAddonFolder(addonName);
            string addonRelative = GetAddonRelativePath(serverTarget);

            if (!string.IsNullOrEmpty(addonFolder) && !string.IsNullOrEmpty(addonRelative))
            {
                string normalized = addonRelative.Replace('\\', '/');
                string addonPrefix = addonName + "/";
                if (normalized.StartsWith(addonPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    addonRelative = normalized.Substring(addonPrefix.Length);
                }
            }

            if (string.IsNullOrEmpty(addonFolder) || string.IsNullOrEmpty(addonRelative))
            {
                return string.Empty;
            }

            try
            {
                // Slashes are converted back to backslashes before combining. The result is
                // checked against the add-on folder, not the root, so a target cannot escape into
                // a sibling add-on.
                string candidate = Path.Combine(addonFolder, addonRelative.Replace('/', '\\'));
                if (!addonFolder.IsPathInsideDirectory(candidate))
                {
                    Logger.Log("Rejected out-of-scope addon target: " + candidate);
                    return string.Empty;
                }

                return candidate;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An add-on counts as installed if its own folder exists, or if any folder listed in its
        /// stamp still exists under the root. This covers add-ons whose archive unpacked into
        /// folders with other names.
        /// </summary>
        public static bool IsAddonInstalled(string addonName)
        {
            string addonFolder = GetAddonFolder(addonName);
            if (!string.IsNullOrEmpty(addonFolder) && Directory.Exists(addonFolder))
            {
                return true;
            }

            Addon_Stamp stamp = ReadStamp(addonName);
            if (stamp?.Folders != null)
            {
                string addonsRoot = GetAddonsRoot();
                if (string.IsNullOrEmpty(addonsRoot))
                {
                    return false;
                }

                foreach (string folder in stamp.Folders)
                {
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        continue;
                    }

                    string path = Path.Combine(addonsRoot, folder);
                    // Stamp folders are combined with the root and checked again, so a stamp entry
                    // like "..\x" cannot make a folder outside the root count.
                    if (addonsRoot.IsPathInsideDirectory(path) && Directory.Exists(path))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the candidate folders for deletion: every in-root folder from the stamp, whether
        /// or not it exists, then the add-on's own folder if it is not already listed. The list is
        /// empty only when the root or the name is unusable.
        /// </summary>
        public static List<string> GetInstalledFolders(string addonName)
        {
            var installedFolders = new List<string>();
            string addonsRoot = GetAddonsRoot();
            if (string.IsNullOrEmpty(addonsRoot))
            {
                return installedFolders;
            }

            Addon_Stamp stamp = ReadStamp(addonName);
            if (stamp?.Folders != null)
            {
                foreach (string folder in stamp.Folders)
                {
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        continue;
                    }

                    string path = Path.Combine(addonsRoot, folder);
                    if (addonsRoot.IsPathInsideDirectory(path))
                    {
                        // 不管存在与否都收下：删除端需要把只剩 .bak 的文件夹也一并处理掉，
                        // 而不是让面板误以为没装。
                        installedFolders.Add(path);
                    }
                }
            }

            string owningFolder = GetAddonFolder(addonName);
            // The duplicate check is a case-insensitive string comparison of the combined paths. A
            // stamp entry written in another form, such as with a trailing separator, is not seen
            // as equal.
            if (!string.IsNullOrEmpty(owningFolder) && !installedFolders.Exists(item =>
                    string.Equals(item, owningFolder, StringComparison.OrdinalIgnoreCase)))
            {
                installedFolders.Add(owningFolder);
            }

            return installedFolders;
        }

        /// <summary>
        /// Counts only top-level folders and ignores ".bak" backups. Returns 0 for a missing root
        /// or on any enumeration error, so zero does not tell an empty folder from a failure.
        /// </summary>
        public static int CountDirectories(string addonsRoot)
        {
            if (string.IsNullOrEmpty(addonsRoot) || !Directory.Exists(addonsRoot))
            {
                return 0;
            }

            try
            {
                return Directory.GetDirectories(addonsRoot, "*", SearchOption.TopDirectoryOnly)
                    .Count(folder => !folder.EndsWith(Bak_Suffix, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.CountDirectories 失败: " + exception.Message);
                return 0;
            }
        }

        /// <summary>
        /// Builds a Local_Addon for each top-level folder that ReadLocalAddon accepts, skipping
        /// backups. An enumeration error is logged and whatever was collected so far is still
        /// sorted and returned.
        /// </summary>
        public static List<Local_Addon> ScanInstalledAddons()
        {
            var addons = new List<Local_Addon>();
            string addonsRoot = GetAddonsRoot();
            if (string.IsNullOrEmpty(addonsRoot) || !Directory.Exists(addonsRoot))
            {
                return addons;
            }

            try
            {
                string[] directories = Directory.GetDirectories(addonsRoot, "*", SearchOption.TopDirectoryOnly);
                foreach (string folder in directories)
                {
                    if (folder.EndsWith(Bak_Suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Local_Addon addon = ReadLocalAddon(folder);
                    if (addon != null)
                    {
                        addons.Add(addon);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.ScanInstalledAddons 失败: " + exception.Message);
            }

            // Sorted by display title, culture-aware and case-insensitive. Title is always filled
            // by ReadLocalAddon, so the FolderName fallback only matters for objects built
            // elsewhere.
            addons.Sort((left, right) =>
                string.Compare(left.Title ?? left.FolderName, right.Title ?? right.FolderName, StringComparison.CurrentCultureIgnoreCase));
            return addons;
        }

        /// <summary>
        /// Returns null for a missing folder, or for a folder with no .toc that is not a
        /// "Blizzard_" folder. Otherwise it returns an entry whose Title starts as the folder name
        /// and Version as empty, and both are overwritten from the .toc when present.
        /// </summary>
        public static Local_Addon ReadLocalAddon(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return null;
            }

            string folderName = Path.GetFileName(folderPath);
            var addon = new Local_Addon
            {
                FolderPath = folderPath,
                FolderName = folderName,
                Title = folderName,
                Version = string.Empty,
                Size = 0L,
                LastWrite = DateTime.MinValue
            };

            try
            {
                var folderInfo = new DirectoryInfo(folderPath);
                addon.LastWrite = folderInfo.LastWriteTime;
                // Size and timestamp are read before the .toc lookup, so a Blizzard folder with no
                // .toc still reports them.
                addon.Size = folderPath.GetFolderSize();

                // The preferred .toc is "<FolderName>.toc". If it is missing, the first "*.toc"
                // the file system lists is used instead, so with several .toc files the choice
                // depends on enumeration order.
                string tocPath = Path.Combine(folderPath, folderName + ".toc");
                if (!File.Exists(tocPath))
                {
                    string firstToc = Directory.GetFiles(folderPath, "*.toc", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    if (firstToc == null)
                    {
                        return IsBlizzardAddon(folderName) ? addon : null;
                    }

                    tocPath = firstToc;
                }

                string[] tocLines = File.ReadAllLines(tocPath);
                // Every line is scanned with no early exit, so when a key appears twice the later
                // non-empty value wins.
                foreach (string line in tocLines)
                {
                    if (TryReadTocValue(line, "Title", out string titleValue))
                    {
                        if (!string.IsNullOrWhiteSpace(titleValue))
                        {
                            addon.Title = StripColorCodes(titleValue);
                        }

                        // A Title line with an empty value is still consumed here and is not
                        // tested as a Version line.
                        continue;
                    }

                    if (TryReadTocValue(line, "Version", out string versionValue) && !string.IsNullOrWhiteSpace(versionValue))
                    {
                        addon.Version = StripColorCodes(versionValue);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"Addon_Handler.ReadLocalAddon 失败 ({folderName}): {exception.Message}");
            }

            return addon;
        }

        public static bool IsBlizzardAddon(string folderName)
        {
            return !string.IsNullOrEmpty(folderName) && folderName.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses .toc metadata lines of the form "## Key: Value". Example: "  ## Title: My Addon:
        /// Extra " gives key "Title" and value "My Addon: Extra", because only the first colon
        /// separates key from value. Lines without the "## " prefix (with its space), or with an
        /// empty key, are rejected.
        /// </summary>
        private static bool TryReadTocValue(string line, string key, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string trimmed = line.Trim();
            if (!trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                return false;
            }

            trimmed = trimmed.Substring(3);
            int separatorIndex = trimmed.IndexOf(':');
            // An index of 0 means an empty key and -1 means no colon, so both are rejected.
            if (separatorIndex <= 0)
            {
                return false;
            }

            string currentKey = trimmed.Substring(0, separatorIndex).Trim();
            if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            value = trimmed.Substring(separatorIndex + 1).Trim();
            return true;
        }

        /// <summary>
        /// Removes colour markup: each "|c" followed by exactly eight hex digits is dropped, as is
        /// each "|r", and the result is trimmed. Example: "|cFFAABBCCMy Addon|r" becomes "My
        /// Addon".
        /// </summary>
        private static string StripColorCodes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return System.Text.RegularExpressions.Regex.Replace(value, "\\|c[0-9a-fA-F]{8}", string.Empty)
                .Replace("|r", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Keyword match on the lower-cased name, where the first matching rule wins. So
        /// "QuestFrame" is a quest add-on, and "RaidFrames" is an interface add-on because "frame"
        /// is tested before "raid". Because "ui" is a bare substring, any name containing those two
        /// letters also falls into the interface category.
        /// </summary>
        public static string GetCategory(string addonName)
        {
            string lower = (addonName ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("quest") || lower.Contains("任务"))
            {
                return "任务";
            }

            if (lower.Contains("ui") || lower.Contains("frame") || lower.Contains("interface") || lower.Contains("界面"))
            {
                return "界面";
            }

            if (lower.Contains("raid") || lower.Contains("团队"))
            {
                return "团队";
            }

            if (lower.Contains("map") || lower.Contains("地图"))
            {
                return "地图";
            }

            return "其他";
        }

        /// <summary>
        /// Not-installed add-ons never report an update. For an add-on with a downloadable archive,
        /// a missing stamp with a server file list falls back to per-file comparison. Otherwise the
        /// stamp is compared with the archive metadata, and a missing stamp then counts as an
        /// update. Add-ons without an archive URL always use the per-file comparison.
        /// </summary>
        public static async Task<bool> IsUpdateAvailable(Newton_Main.AddonsListResponse addon)
        {
            if (addon == null || string.IsNullOrWhiteSpace(addon.Name))
            {
                return false;
            }

            if (!IsAddonInstalled(addon.Name))
            {
                return false;
            }

            Newton_Main.AddonArchive archive = addon.Archive;
            if (archive != null && !string.IsNullOrWhiteSpace(archive.DownloadUrl))
            {
                Addon_Stamp stamp = ReadStamp(addon.Name);
                if (stamp == null && addon.Files != null && addon.Files.Count > 0)
                {
                    return await CompareFilesInstalledAsync(addon);
                }

                return IsArchiveUpdateAvailable(addon, stamp);
            }

            return await CompareFilesInstalledAsync(addon);
        }

        /// <summary>
        /// Returns true at the first listed file that is missing locally, or whose MD5 differs (or
        /// whose size differs when no MD5 is given). Files whose target cannot be resolved are
        /// skipped, and an empty file list means no update.
        /// </summary>
        private static async Task<bool> CompareFilesInstalledAsync(Newton_Main.AddonsListResponse addon)
        {
            if (addon.Files == null || addon.Files.Count == 0)
            {
                return false;
            }

            foreach (Newton_Main.AddonFile file in addon.Files)
            {
                string target = GetAddonFileTarget(addon.Name, file.LocalTarget);
                if (string.IsNullOrEmpty(target))
                {
                    continue;
                }

                if (!File.Exists(target))
                {
                    return true;
                }

                try
                {
                    var fileInfo = new FileInfo(target);
                    if (!string.IsNullOrWhiteSpace(file.MD5Hash))
                    {
                        // When the server gives an MD5, only the hash is compared, and a null
                        // local hash counts as a mismatch. Size is compared only when no hash is
                        // supplied.
                        string actual = await target.GetLocalFileMD5HashAsync();
                        if (actual == null || !string.Equals(actual.Trim(), file.MD5Hash.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    else if (fileInfo.Length != file.Size)
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Log("Addon_Handler.IsUpdateAvailable 比对失败 (" + target + "): " + exception.Message);
                    return false;
                }
            }

            return false;
        }

        public static string GetStateFolder()
        {
            string addonsRoot = GetAddonsRoot();
            return string.IsNullOrEmpty(addonsRoot) ? string.Empty : Path.Combine(addonsRoot, State_Folder);
        }

        /// <summary>
        /// Builds "&lt;root&gt;\.coa-state\&lt;name&gt;.json", with each character invalid in a
        /// file name replaced by '_'. Example: "A/B" maps to "A_B.json", the same stamp file as an
        /// add-on literally named "A_B".
        /// </summary>
        private static string GetStampPath(string addonName)
        {
            string stateFolder = GetStateFolder();
            if (string.IsNullOrEmpty(stateFolder) || string.IsNullOrWhiteSpace(addonName))
            {
                return string.Empty;
            }

            string safeName = addonName;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalid, '_');
            }

            return Path.Combine(stateFolder, safeName + ".json");
        }

        /// <summary>
        /// Returns null when there is no root, no stamp file, or unreadable or malformed JSON.
        /// Callers treat all of these as "no stamp".
        /// </summary>
        public static Addon_Stamp ReadStamp(string addonName)
        {
            string stampPath = GetStampPath(addonName);
            if (string.IsNullOrEmpty(stampPath) || !File.Exists(stampPath))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<Addon_Stamp>(File.ReadAllText(stampPath));
            }
            catch (Exception exception)
            {
                Logger.Log("AddOns: 读安装戳失败 (" + addonName + "): " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes a stamp with an empty folder list.
        /// </summary>
        public static void WriteStamp(string addonName, string version, string archiveMd5, long archiveSize)
        {
            WriteStamp(addonName, version, archiveMd5, archiveSize, null);
        }

        /// <summary>
        /// Creates the state folder when needed and overwrites any earlier stamp. Blank folder
        /// names are dropped, and duplicates are removed case-insensitively. The install time is
        /// stored in round-trip ("o") UTC format. Failures are only logged, so a caller cannot tell
        /// whether the stamp was written.
        /// </summary>
        public static void WriteStamp(string addonName, string version, string archiveMd5, long archiveSize, IEnumerable<string> folders)
        {
            string stampPath = GetStampPath(addonName);
            if (string.IsNullOrEmpty(stampPath))
            {
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(stampPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var stamp = new Addon_Stamp
                {
                    Name = addonName,
                    Version = version ?? string.Empty,
                    ArchiveMD5 = archiveMd5 ?? string.Empty,
                    ArchiveSize = archiveSize,
                    InstalledAtUtc = DateTime.UtcNow.ToString("o"),
                    Folders = folders == null
                        ? new string[0]
                        : folders.Where(item => !string.IsNullOrWhiteSpace(item))
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .ToArray()
                };

                File.WriteAllText(stampPath, JsonConvert.SerializeObject(stamp));
            }
            catch (Exception exception)
            {
                Logger.Log("AddOns: 写安装戳失败 (" + addonName + "): " + exception.Message);
            }
        }

        /// <summary>
        /// Missing stamps and errors are both silent to the caller; errors are only logged.
        /// </summary>
        public static void DeleteStamp(string addonName)
        {
            try
            {
                string stampPath = GetStampPath(addonName);
                if (!string.IsNullOrEmpty(stampPath) && File.Exists(stampPath))
                {
                    File.Delete(stampPath);
                }
            }
            catch (Exception exception)
            {
                Logger.Log("AddOns: 删安装戳失败 (" + addonName + "): " + exception.Message);
            }
        }

        /// <summary>
        /// Decides an archive update by the first server field that is present. A non-empty MD5 is
        /// compared with the stamp's hash. Failing that, a non-empty version is compared with the
        /// stamp's version. Failing both, the size is compared, only when it is positive. Example:
        /// no MD5, server version "1.2" and stamp version "1.1" give true. With no MD5, no version
        /// and size 0, the result is false.
        /// </summary>
        private static bool IsArchiveUpdateAvailable(Newton_Main.AddonsListResponse addon, Addon_Stamp stamp)
        {
            if (stamp == null)
            {
                // 有归档却没戳，就得装。
                return true;
            }

            string serverMd5 = (addon.Archive.MD5Hash ?? string.Empty).Trim();
            if (serverMd5.Length > 0)
            {
                return !string.Equals(serverMd5, (stamp.ArchiveMD5 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            string serverVersion = (addon.Version ?? string.Empty).Trim();
            if (serverVersion.Length > 0)
            {
                return !string.Equals(serverVersion, (stamp.Version ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            return addon.Archive.Size > 0 && stamp.ArchiveSize != addon.Archive.Size;
        }

        /// <summary>
        /// Unknown only for a null add-on or a blank name. Installed add-ons then go through
        /// IsUpdateAvailable, which repeats the install check.
        /// </summary>
        public static async Task<Addon_State> GetStateAsync(Newton_Main.AddonsListResponse addon)
        {
            if (addon == null || string.IsNullOrWhiteSpace(addon.Name))
            {
                return Addon_State.Unknown;
            }

            if (!IsAddonInstalled(addon.Name))
            {
                return Addon_State.NotInstalled;
            }

            return (await IsUpdateAvailable(addon)) ? Addon_State.UpdateAvailable : Addon_State.Installed;
        }

        public static bool BackupExistingAddon(string addonName)
        {
            string addonFolder = GetAddonFolder(addonName);
            if (string.IsNullOrEmpty(addonFolder))
            {
                return false;
            }

            return BackupDirectory(addonFolder);
        }

        /// <summary>
        /// Renames the folder to its ".bak" sibling, so on success the original path no longer
        /// exists. Any earlier backup, whether a directory or a stray file with that name, is
        /// removed first, because Directory.Move fails when the destination exists.
        /// </summary>
        public static bool BackupDirectory(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            try
            {
                // Only the primary separator is trimmed, so "Foo\" becomes "Foo.bak" and not
                // "Foo\.bak".
                string backupFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Bak_Suffix;

                if (Directory.Exists(backupFolder))
                {
                    Directory.Delete(backupFolder, true);
                }
                else if (File.Exists(backupFolder))
                {
                    File.Delete(backupFolder);
                }

                Directory.Move(folder, backupFolder);
                Logger.Log("AddOns: 已把旧目录备份为 " + Path.GetFileName(backupFolder));
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.BackupDirectory 失败 (" + folder + "): " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false when no ".bak" directory exists. Otherwise the current folder is deleted
        /// first, because Directory.Move needs a free destination, and the backup is then renamed
        /// back into place.
        /// </summary>
        public static bool RestoreDirectoryBackup(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            string backupFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Bak_Suffix;
            if (!Directory.Exists(backupFolder))
            {
                return false;
            }

            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Directory.Move(backupFolder, folder);
                Logger.Log("AddOns: 已回滚到旧版本 " + Path.GetFileName(folder));
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.RestoreDirectoryBackup 失败 (" + folder + "): " + exception.Message);
                return false;
            }
        }

        public static bool RestoreAddonBackup(string addonName)
        {
            string addonFolder = GetAddonFolder(addonName);
            if (string.IsNullOrEmpty(addonFolder))
            {
                return false;
            }

            return RestoreDirectoryBackup(addonFolder);
        }

        /// <summary>
        /// Deletes every top-level "*.bak" directory under the given root. Each deletion has its
        /// own try block, so one locked backup does not stop the rest from being removed.
        /// </summary>
        public static void CleanupBackups(string addonsRoot)
        {
            if (string.IsNullOrEmpty(addonsRoot) || !Directory.Exists(addonsRoot))
            {
                return;
            }

            try
            {
                string[] backups = Directory.GetDirectories(addonsRoot, "*.bak", SearchOption.TopDirectoryOnly);
                foreach (string backupFolder in backups)
                {
                    try
                    {
                        Directory.Delete(backupFolder, true);
                        Logger.Log("AddOns: 已清理旧备份 " + Path.GetFileName(backupFolder));
                    }
                    catch (Exception exception)
                    {
                        Logger.Log("AddOns: 清理旧备份失败 (" + backupFolder + "): " + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.CleanupBackups 失败: " + exception.Message);
            }
        }

        /// <summary>
        /// Deletes every existing folder from GetInstalledFolders and the ".bak" sibling of each
        /// listed folder, even folders already gone. The stamp is always removed. Returns true if
        /// at least one folder was actually deleted, and a failed deletion is logged while the loop
        /// continues.
        /// </summary>
        public static bool DeleteAddon(string addonName)
        {
            List<string> folders = GetInstalledFolders(addonName);
            if (folders.Count == 0)
            {
                // With no candidate folders there is nothing on disk to remove, but the stamp is
                // still cleared so the add-on no longer counts as installed through stale stamp
                // entries.
                DeleteStamp(addonName);
                return false;
            }

            bool deleted = false;
            foreach (string folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    try
                    {
                        Directory.Delete(folder, true);
                        deleted = true;
                    }
                    catch (Exception exception)
                    {
                        Logger.Log("Addon_Handler.DeleteAddon 失败 (" + folder + "): " + exception.Message);
                    }
                }

                CleanupBackup(folder);
            }

            DeleteStamp(addonName);
            return deleted;
        }

        public static void DeleteDirectoryBackup(string folder)
        {
            CleanupBackup(folder);
        }

        /// <summary>
        /// Removes "&lt;folder&gt;.bak", whether it is a directory or a file. Errors are logged and
        /// not thrown, so deletion and cleanup callers carry on.
        /// </summary>
        private static void CleanupBackup(string folder)
        {
            try
            {
                string backupFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Bak_Suffix;
                if (Directory.Exists(backupFolder))
                {
                    Directory.Delete(backupFolder, true);
                }
                else if (File.Exists(backupFolder))
                {
                    File.Delete(backupFolder);
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"AddOns: 清理备份失败 ({folder}): {exception.Message}");
            }
        }

        /// <summary>
        /// Returns the parsed server list, or null with LastServerAddonsNote explaining why: an
        /// empty response, a "currently locked" reply (matched as a substring before any JSON
        /// parsing), or any exception while fetching or parsing.
        /// </summary>
        public static async Task<List<Newton_Main.AddonsListResponse>> FetchServerAddons()
        {
            LastServerAddonsNote = string.Empty;
            try
            {
                string addonsJson = await Newton_Main.GetAddonsListResponse();
                if (string.IsNullOrWhiteSpace(addonsJson))
                {
                    LastServerAddonsNote = "服务端没有返回插件清单";
                    return null;
                }

                if (addonsJson.IndexOf("currently locked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LastServerAddonsNote = "服务端插件列表当前未开放";
                    Logger.Log("Addon_Handler.FetchServerAddons: 服务端返回 Feature is currently locked");
                    return null;
                }

                return Newton_Main.AddonsListResponse.FromJson(addonsJson);
            }
            catch (Exception exception)
            {
                Logger.Log("Addon_Handler.FetchServerAddons 失败: " + exception.Message);
                LastServerAddonsNote = "服务端插件清单暂时取不到";
                return null;
            }
        }
    }
}
