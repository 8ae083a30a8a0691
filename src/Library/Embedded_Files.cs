/*
 * Extracts files embedded as manifest resources in the executing assembly and loads some libraries
 * straight from those resources. The first Initialize call hooks AssemblyResolve so that
 * Newtonsoft.Json, HtmlAgilityPack and WpfAnimatedGif can come from embedded bytes. It then
 * deletes *.new and *.old leftovers, writes each DiskFiles entry beside the launcher when it is
 * missing or differs, and deletes ObsoleteDiskFiles. EnsureCachedFile does the same extraction for
 * one resource into a caller-chosen folder. Writes go to a ".endnew" temp file and then through
 * ReplaceFile, and failures are logged through Logger instead of being thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace QuateRix.Library
{
    internal static class Embedded_Files
    {
        /// <summary>
        /// Manifest names are this prefix plus the file name, e.g. "background.mp4" becomes
        /// "QuateRix.Embedded.background.mp4".
        /// </summary>
        private const string ResourcePrefix = "QuateRix.Embedded.";

        /// <summary>
        /// Resource name for EnsureCachedFile, which prefixes it with ResourcePrefix to find the
        /// embedded bytes.
        /// </summary>
        public const string BackgroundVideoResource = "background.mp4";

        // Libraries that must exist on disk because processes/loaders reference them by file name.
        private static readonly string[] DiskFiles = new string[]
        {
            "Launcher Selfupdater.exe",
            "Launcher Selfupdater.exe.config",
            "Newtonsoft.Json.dll"
        };

        // Managed libraries that are now embedded directly in the launcher.
        private static readonly string[] ObsoleteDiskFiles = new string[]
        {
            "HtmlAgilityPack.dll",
            "WpfAnimatedGif.dll"
        };

        /// <summary>
        /// Set by the first Initialize call, so later calls neither add a second AssemblyResolve
        /// handler nor repeat the disk work.
        /// </summary>
        private static bool initialized;

        // Libraries already loaded from resources, by simple name, so each is loaded only once.
        private static readonly Dictionary<string, Assembly> loadedAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        // Removes half-written or leftover files from an interrupted self-update so the launcher
        // can start cleanly and re-download the update instead of running a partial binary.
        private static void RemoveStaleUpdateArtifacts(string baseDirectory)
        {
            try
            {
                // Returning here avoids Directory.GetFiles throwing on an empty or missing path.
                if (string.IsNullOrWhiteSpace(baseDirectory) || !Directory.Exists(baseDirectory))
                {
                    return;
                }

                // Only the top level of baseDirectory is searched, and each delete is guarded on
                // its own so one locked file does not stop the rest.
                foreach (string file in Directory.GetFiles(baseDirectory, "*.new"))
                {
                    TryDeleteFile(file);
                }

                foreach (string file in Directory.GetFiles(baseDirectory, "*.old"))
                {
                    TryDeleteFile(file);
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the enumeration itself, such as access being denied to the
                // folder.
                Logger.Log("清理更新残留文件失败: " + ex.Message);
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                // File.Delete fails on a read-only file, so the attribute is cleared first.
                ClearReadOnly(path);
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Log("删除残留文件失败 (" + path + "): " + ex.Message);
            }
        }

        public static void Initialize(string baseDirectory)
        {
            if (initialized)
            {
                return;
            }

            // Set before the steps run, so a step that fails is not retried by a later call.
            initialized = true;

            // The handler is raised only when normal probing fails, so it serves these libraries
            // only when no copy is found on disk.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            // Leftovers are removed before extraction so an interrupted update's files are gone
            // before new copies are written.
            RemoveStaleUpdateArtifacts(baseDirectory);
            EnsureDiskFiles(baseDirectory);
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyName;

                try
                {
                    // Reduces a full display name such as "Newtonsoft.Json, Version=...,
                    // Culture=neutral" to "Newtonsoft.Json"; a malformed name returns null so
                    // resolution falls through.
                    assemblyName = new AssemblyName(args.Name).Name;
                }
                catch
                {
                    return null;
                }

                if (string.IsNullOrEmpty(assemblyName))
                {
                    return null;
                }

                // This is a case-insensitive prefix test, so "Newtonsoft.Json.Bson" also passes
                // and then looks for "Newtonsoft.Json.Bson.dll"; if that resource is absent, null
                // is returned.
                if (assemblyName.StartsWith("Newtonsoft.Json", StringComparison.OrdinalIgnoreCase) || assemblyName.StartsWith("HtmlAgilityPack", StringComparison.OrdinalIgnoreCase) || assemblyName.StartsWith("WpfAnimatedGif", StringComparison.OrdinalIgnoreCase))
                {
                    // The lock and cache keep concurrent requests for one name from loading the
                    // bytes twice, since each Assembly.Load(byte[]) makes a separate copy whose
                    // types are distinct.
                    lock (loadedAssemblies)
                    {
                        if (loadedAssemblies.TryGetValue(assemblyName, out Assembly loaded))
                        {
                            return loaded;
                        }

                        // For example, "HtmlAgilityPack" reads
                        // "QuateRix.Embedded.HtmlAgilityPack.dll". A missing resource is not
                        // cached, so it is looked up again next time.
                        byte[] bytes = ReadResource(assemblyName + ".dll");
                        if (bytes != null)
                        {
                            return loadedAssemblies[assemblyName] = Assembly.Load(bytes);
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Errors from Assembly.Load, such as a bad image, end up here, and returning null
                // lets the load fail normally.
                Logger.Log("内嵌程序集解析失败: " + args.Name + " -> " + ex.Message);
                return null;
            }
        }

        private static void EnsureDiskFiles(string baseDirectory)
        {
            // Each file is handled on its own, so one failure is logged without stopping the rest.
            foreach (string fileName in DiskFiles)
            {
                try
                {
                    byte[] bytes = ReadResource(fileName);
                    if (bytes == null)
                    {
                        // A resource absent from the build is skipped, and any existing disk copy
                        // is left as it is.
                        continue;
                    }

                    string targetPath = Path.Combine(baseDirectory, fileName);

                    // Unchanged files are not rewritten, so a file in use is not touched
                    // needlessly.
                    if (File.Exists(targetPath) && HasSameContent(targetPath, bytes))
                    {
                        continue;
                    }

                    // The bytes are written in full to a temp file first, so a failed write leaves
                    // the old target intact.
                    string tempPath = targetPath + ".endnew";
                    File.WriteAllBytes(tempPath, bytes);
                    ReplaceFile(tempPath, targetPath);
                    Logger.Log("已从内嵌资源释放/更新: " + fileName);
                }
                catch (Exception ex)
                {
                    Logger.Log("释放内嵌文件失败: " + fileName + " -> " + ex.Message);
                }
            }

            // Runs after every DiskFiles entry, whatever their outcome.
            RemoveObsoleteDiskFiles(baseDirectory);
        }

        // Replaces the target with the temp file, retrying briefly if something (e.g. a process that
        // is still exiting) still holds the file.
        private static void ReplaceFile(string tempPath, string targetPath)
        {
            // Retries wait 150, 300 and 450 ms, 900 ms in all. On the fourth failure the exception
            // filters are false, so the exception reaches the caller, which logs it.
            const int MaxAttempts = 4;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // File.Move throws when the destination exists, so the old target is deleted
                    // first.
                    if (File.Exists(targetPath))
                    {
                        ClearReadOnly(targetPath);
                        File.Delete(targetPath);
                    }

                    ClearReadOnly(tempPath);
                    File.Move(tempPath, targetPath);
                    return;
                }
                catch (IOException) when (attempt < MaxAttempts)
                {
                    System.Threading.Thread.Sleep(150 * attempt);
                }
                catch (UnauthorizedAccessException) when (attempt < MaxAttempts)
                {
                    // A read-only target can cause this, so its attribute is cleared again before
                    // the next try. Other exception types are not retried.
                    ClearReadOnly(targetPath);
                    System.Threading.Thread.Sleep(150 * attempt);
                }
            }
        }

        private static void ClearReadOnly(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                // Only the ReadOnly bit is removed; the other attributes are kept.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch
            {
                // Best effort; the following read/write will report the real error if any.
            }
        }

        private static void RemoveObsoleteDiskFiles(string baseDirectory)
        {
            foreach (string fileName in ObsoleteDiskFiles)
            {
                try
                {
                    string targetPath = Path.Combine(baseDirectory, fileName);

                    if (File.Exists(targetPath))
                    {
                        // Unlike ReplaceFile this has no retry, so a locked file is logged and
                        // left for the next launch.
                        File.Delete(targetPath);
                        Logger.Log("已移除旧的依赖库（已改为内嵌加载）: " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("移除旧依赖库失败: " + fileName + " -> " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the path of the embedded file inside the cache directory, extracting it first when needed.
        /// Returns null when the launcher was built without this resource.
        /// </summary>
        public static string EnsureCachedFile(string resourceName, string cacheDirectory)
        {
            try
            {
                // The whole resource is read even when the cached copy is current, because the
                // comparison needs its bytes.
                byte[] bytes = ReadResource(resourceName);
                if (bytes == null)
                {
                    return null;
                }

                string targetPath = Path.Combine(cacheDirectory, resourceName);

                // When the copy already matches, its path is returned without writing.
                if (File.Exists(targetPath) && HasSameContent(targetPath, bytes))
                {
                    return targetPath;
                }

                if (!Directory.Exists(cacheDirectory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(cacheDirectory);
                }

                string tempPath = targetPath + ".endnew";
                File.WriteAllBytes(tempPath, bytes);
                ReplaceFile(tempPath, targetPath);
                Logger.Log("已从内嵌资源释放: " + targetPath);
                return targetPath;
            }
            catch (Exception ex)
            {
                Logger.Log("释放内嵌资源失败: " + resourceName + " -> " + ex.Message);
                return null;
            }
        }

        private static bool HasSameContent(string path, byte[] bytes)
        {
            try
            {
                // A size mismatch settles it without hashing either side.
                if (new FileInfo(path).Length != bytes.Length)
                {
                    return false;
                }

                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] diskHash = md5.ComputeHash(stream);
                    byte[] embeddedHash = md5.ComputeHash(bytes);
                    // The two 16-byte MD5 digests are compared as Base64 strings. Any read error
                    // falls to the catch and returns false, which causes a rewrite.
                    return Convert.ToBase64String(diskHash) == Convert.ToBase64String(embeddedHash);
                }
            }
            catch
            {
                return false;
            }
        }

        private static byte[] ReadResource(string fileName)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + fileName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer sized from stream.Length is full or the stream ends.
                    byte[] bytes = new byte[stream.Length];
                    int totalRead = 0;
                    while (totalRead < bytes.Length)
                    {
                        int read = stream.Read(bytes, totalRead, bytes.Length - totalRead);
                        if (read <= 0)
                        {
                            break;
                        }
                        totalRead += read;
                    }

                    // A short read returns null, which callers treat the same as a missing
                    // resource.
                    return totalRead == bytes.Length ? bytes : null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
