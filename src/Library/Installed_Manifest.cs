using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace QuateRix.Library
{
    /// <summary>
    /// Remembers, in a JSON file in the game folder, the server size and timestamp of each file the
    /// launcher installed or verified, with the file's own last write time. While all three still
    /// agree, the file need not be hashed again.
    /// </summary>
    internal static class Installed_Manifest
    {
        private const string FileName = "launcher-installed.json";
        private static readonly object Sync = new object();
        private static string loadedFrom;
        private static Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private class Entry
        {
            public long Size;
            public long Timestamp;
            public long LastWriteUtcTicks;
        }

        public static void Record(string path, long size, long timestamp)
        {
            Run(path, () =>
            {
                entries[path] = new Entry { Size = size, Timestamp = timestamp, LastWriteUtcTicks = File.GetLastWriteTimeUtc(path).Ticks };
                File.WriteAllText(loadedFrom, JsonConvert.SerializeObject(entries));
                return true;
            });
        }

        public static bool Matches(string path, long size, long timestamp)
        {
            return Run(path, () => entries.TryGetValue(path, out Entry entry)
                && entry.Size == size
                && entry.Timestamp == timestamp
                && File.Exists(path)
                && File.GetLastWriteTimeUtc(path).Ticks == entry.LastWriteUtcTicks);
        }

        public static bool Contains(string path)
        {
            return Run(path, () => entries.ContainsKey(path));
        }

        /// <summary>Runs one access under the lock; a failure is logged and gives false.</summary>
        private static bool Run(string path, Func<bool> access)
        {
            lock (Sync)
            {
                try
                {
                    Load();
                    return access();
                }
                catch (Exception ex)
                {
                    Logger.Log("安装清单读写失败 (" + path + "): " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>Reads the manifest of the current game folder, again whenever the folder changes.</summary>
        private static void Load()
        {
            string manifestPath = Path.Combine(Launcher_Settings.GamePath, FileName);
            if (string.Equals(manifestPath, loadedFrom, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Dictionary<string, Entry> stored = File.Exists(manifestPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(manifestPath))
                : null;
            entries = new Dictionary<string, Entry>(stored ?? new Dictionary<string, Entry>(), StringComparer.OrdinalIgnoreCase);
            loadedFrom = manifestPath;
        }
    }
}
