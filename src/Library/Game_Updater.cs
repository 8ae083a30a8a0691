/*
 * Compares a server file manifest with the local game directory, builds a list of files to fetch,
 * then downloads them on a background engine. Each file is written to a "<target>.part" file,
 * checked, and then swapped in for the target. UpdateList must run first, because it fills
 * DownloadList, ServerClientFiles and TotalSizeToDownload; Start then checks for a running game
 * and hands the list to four queue workers. A file is patched block by block when block hashes
 * allow, fetched in parallel ranges when it is 16 MiB or larger, or fetched over one resumable
 * connection otherwise. All paths share a static connection budget and add to byte counters that
 * ReportProgress turns into events on the UI context. Failures are collected and shown when the
 * run completes, while Stop cancels the run and raises StoppedEvent instead.
 */
using QuateRix.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuateRix.Library
{
    /// <summary>
    /// Per-run state lives in instance fields and passes from UpdateList to Start to the background
    /// engine. The semaphores and the HttpClient are static, so every instance shares one
    /// connection budget and one large-file slot.
    /// </summary>
    internal class Game_Updater
    {
        private DateTime WstartTime;

        // Asynchronously, non-blocking
        public delegate void ProgressChangedEventHandler(object sender, GameUpdateProgressEventArgs e);
        /// <summary>
        /// Raised through PostToUi, so handlers run on the synchronization context captured when
        /// the updater was constructed.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChangedEvent;

        public delegate void CompletedEventHandler(object sender, AsyncCompletedEventArgs e);
        /// <summary>
        /// Raised only when a run ends without Stop or cancellation, after the failed-files dialog
        /// has been shown.
        /// </summary>
        public event CompletedEventHandler CompletedEvent;

        /// <summary>
        /// Raised with Cancelled set to true when the run ended because of Stop or a cancelled
        /// token.
        /// </summary>
        public event CompletedEventHandler StoppedEvent;

        /// <summary>
        /// Filled and ordered by UpdateList. StartDownloadEngine copies it into the worker queue
        /// and clears it, so it stays empty while the engine runs.
        /// </summary>
        List<Newton_Main.GameFilesListResponse> DownloadList = new List<Newton_Main.GameFilesListResponse>();
        /// <summary>
        /// Manifest entries that are root files or have an updateable extension.
        /// BackupExtraGameFiles treats every path in this list as one to keep.
        /// </summary>
        List<Newton_Main.GameFilesListResponse> ServerClientFiles = new List<Newton_Main.GameFilesListResponse>();
        /// <summary>
        /// Local MPQ files found by SyncUserClientPatches. Entries are appended there and cleared
        /// only by UpdateList.
        /// </summary>
        List<Newton_Main.GameFilesListResponse> UserClientFiles = new List<Newton_Main.GameFilesListResponse>();
        /// <summary>
        /// Restarted when the engine starts and reset when it ends; the speed figure itself is
        /// computed in ReportProgress, not from this stopwatch.
        /// </summary>
        public Stopwatch SWSpeed = new Stopwatch();

        // Manual stop control
        public bool StopRequested = false;
        /// <summary>
        /// Sum of Size over the final DownloadList. ReportProgress divides by it, and uses 1
        /// instead when it is zero.
        /// </summary>
        public long TotalSizeToDownload = 0;
        /// <summary>
        /// Manifest sizes of files already swapped into place, added with Interlocked. Bytes of
        /// files still downloading are held in inFlightBytes instead.
        /// </summary>
        public long TotalSizeDownloaded = 0;
        /// <summary>
        /// Makes the running-game prompt appear at most once per UpdateList call; UpdateList resets
        /// it.
        /// </summary>
        private bool GameProcessChecked = false;

        /// <summary>同时下载的文件数。</summary>
        private const int ParallelDownloads = 4;
        /// <summary>单个文件最多尝试次数。</summary>
        private const int MaxDownloadAttempts = 4;
        /// <summary>
        /// 256 KiB, used for network reads, file stream buffering and chunk concatenation.
        /// </summary>
        private const int DownloadBufferSize = 256 * 1024;
        /// <summary>连接建立后这么久没收到任何数据，判定为线路断流。</summary>
        private const int StallTimeoutMs = 90000;
        /// <summary>分块下载的块大小。</summary>
        private const long ChunkSize = 8L * 1024 * 1024;
        /// <summary>单个大文件起始并发的分块数（按实测速度自动升档到 MaxChunkWorkers）。</summary>
        private const int ParallelChunks = 2;
        /// <summary>单文件分块并发上限。</summary>
        private const int MaxChunkWorkers = 10;
        /// <summary>同时在途的 HTTP 连接总数上限（文件级下载 + 分块之和）。</summary>
        private const int MaxConcurrentConnections = 10;
        /// <summary>实测速度低于此值时，临时给大文件补连接。</summary>
        private const double SlowSpeedThreshold = 2.0 * 1024 * 1024;
        /// <summary>只有大文件才走分块下载，小文件单连接更快且更稳。</summary>
        private const long ChunkedDownloadThreshold = 16L * 1024 * 1024;
        /// <summary>只有不小于此值的文件才尝试按块增量更新。</summary>
        private const long DeltaMinimumFileSize = 16L * 1024 * 1024;
        /// <summary>
        /// Case-insensitive set. It is looked up with Path.GetExtension, which returns the
        /// extension with its leading dot, so entries only match in that form.
        /// </summary>
        private static readonly HashSet<string> UpdateableExtensions = new HashSet<string>(Game_Default_Files.UpdateableExtensions, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved once per process. It is empty when the main module cannot be read, and that
        /// turns the self-skip in UpdateList off.
        /// </summary>
        private static readonly string LauncherExecutableName = GetLauncherExecutableName();
        /// <summary>
        /// Shared by every instance, so only one chunked download runs at a time; other large files
        /// wait at DownloadSingleFileAsync.
        /// </summary>
        private static readonly SemaphoreSlim BigFileGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Ten slots in total. Whole-file and chunk requests each hold one slot until their
        /// response body is fully read.
        /// </summary>
        private static readonly SemaphoreSlim ConnectionBudget = new SemaphoreSlim(MaxConcurrentConnections, MaxConcurrentConnections);
        /// <summary>
        /// One client is shared for every download. Its timeout is infinite, so long bodies are not
        /// cut off, and stalls are caught by the per-read cancellation instead.
        /// </summary>
        private static readonly HttpClient DownloadHttpClient = CreateDownloadHttpClient();
        /// <summary>
        /// A new source is created on each engine start; Stop cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource downloadCancelSource;
        /// <summary>
        /// Bytes streamed for files that are not finished yet. DownloadSingleFileAsync subtracts
        /// what each file's download returned, so a finished file moves from this count into
        /// TotalSizeDownloaded.
        /// </summary>
        private long inFlightBytes;
        /// <summary>
        /// Every byte received in this run, including data later thrown away on retry. It is used
        /// only to measure speed.
        /// </summary>
        private long sessionBytes;
        /// <summary>
        /// Value of sessionBytes at the last speed sample; the next sample's rate is the growth
        /// since then.
        /// </summary>
        private long lastSpeedBytes;
        /// <summary>
        /// 0 when idle and 1 while running. It is switched with Interlocked so two Start calls
        /// cannot both launch an engine.
        /// </summary>
        private int engineRunning;
        /// <summary>
        /// Holds file names only, without directories, with no duplicates. The list also serves as
        /// the lock object when DownloadList is changed.
        /// </summary>
        private readonly List<string> FailedFiles = new List<string>();
        /// <summary>
        /// Starts true and is only ever set to false, by the first failure that is not a network
        /// failure. It picks the wording of the final failure dialog.
        /// </summary>
        private bool allFailuresAreNetwork = true;
        /// <summary>
        /// Captured in the constructor. When the object is built on a thread with no context it is
        /// null, and PostToUi then runs actions inline on the worker thread.
        /// </summary>
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;
        /// <summary>
        /// Serializes ReportProgress, which the parallel download loops call all the time, so the
        /// speed sample and throttle timestamps stay consistent.
        /// </summary>
        private readonly object progressLock = new object();
        /// <summary>
        /// DateTime.MinValue means no speed sample has been taken yet in this run.
        /// </summary>
        private DateTime lastSpeedSample = DateTime.MinValue;
        private DateTime lastProgressReport = DateTime.MinValue;

        /// <summary>
        /// Used only by ClearZoneIdentifier to delete an alternate data stream by name. Its result
        /// is not checked, so a file with no such stream is simply left as is.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string lpFileName);

        #region Event Methods

        /// <summary>
        /// These three raisers run on the calling thread; the engine reaches them only through
        /// PostToUi.
        /// </summary>
        private void OnProgressChanged(GameUpdateProgressEventArgs e)
        {
            ProgressChangedEvent?.Invoke(this, e);
        }

        private void OnCompleted(AsyncCompletedEventArgs e)
        {
            CompletedEvent?.Invoke(this, e);
        }

        private void OnStopped(AsyncCompletedEventArgs e)
        {
            StoppedEvent?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// True from StartDownloadEngine until RunDownloadQueueAsync clears the flag, which it does
        /// before the Stopped or Completed event is posted.
        /// </summary>
        public bool IsEngineRunning => Volatile.Read(ref engineRunning) == 1;

        /// <summary>下载引擎仍未领走的文件数。</summary>
        public int PendingDownloadCount => DownloadList != null ? DownloadList.Count : 0;

        /// <summary>只取清单里标记为 root 的文件。</summary>
        public bool RootFilesOnly { get; set; }

        // public Method
        public async Task<bool> UpdateList()
        {
            // All lists, totals and flags are reset, so a second call rebuilds the plan from
            // scratch. It must finish before Start, which only reads DownloadList.
            DownloadList.Clear();
            ServerClientFiles.Clear();
            UserClientFiles.Clear();
            FailedFiles.Clear();
            allFailuresAreNetwork = true;
            GameProcessChecked = false;

            TotalSizeToDownload = 0;
            TotalSizeDownloaded = 0;

            // Works only when the main window is a Launcher; otherwise it falls through and
            // returns false with every list empty.
            Window window = Application.Current.MainWindow;

            if (window is Launcher launcher)
            {
                launcher.checksumFile.Text = "全部文件…";
                // A null manifest means nothing is shown or compared and the method returns false.
                List<Newton_Main.GameFilesListResponse> GameFilesListResponse = await Newton_Peek.GameFilesListResponse();

                if (GameFilesListResponse != null)
                {
                    launcher.spChecksum.Visibility = Visibility.Visible; // Display the checkum progress bar.

                    foreach (Newton_Main.GameFilesListResponse file in GameFilesListResponse)
                    {
                        // Manifest paths use forward slashes. They are turned into backslashes
                        // before prefixing, so the Contains, EndsWith and path checks below
                        // compare Windows separators.
                        file.TargetPath = file.TargetPath.Replace("/", "\\");

                        string gameFilePath;
                        if (file.IsProgramData)
                        {
                            string startupPath = System.Environment.GetEnvironmentVariable("WINDIR");
                            // Trace with WINDIR "C:\Windows": IndexOf("\\") + 1 is 3, Substring(3)
                            // is "Windows", and removing it leaves "C:\", so gameFilePath is
                            // "C:\ProgramData". The entry path is then appended directly, so
                            // "\X\y" becomes "C:\ProgramData\X\y".
                            gameFilePath = startupPath.Replace(startupPath.Substring(startupPath.IndexOf("\\") + 1), string.Empty) + "ProgramData";
                            file.TargetPath = gameFilePath + file.TargetPath;
                        }
                        else
                        {
                            gameFilePath = Launcher_Settings.GamePath;

                            // 没有目录层级的 MPQ 文件放到 Data 目录下。
                            if (IsBareMpqPath(file.TargetPath))
                            {
                                // Example: "\patch-4.MPQ" becomes "\Data\patch-4.MPQ" before the
                                // game path is put in front of it.
                                file.TargetPath = "\\Data" + file.TargetPath;
                            }

                            // The scope check below uses gameFilePath, so ProgramData entries are
                            // bounded by ProgramData and the others by the game directory.
                            file.TargetPath = gameFilePath + file.TargetPath;
                        }

                        // 防御服务端清单路径越出游戏目录（拼出来 ..\ 的路径绝不该下载或删除）
                        if (!Extensions.IsPathInsideDirectory(gameFilePath, file.TargetPath))
                        {
                            Logger.Log("Rejected out-of-scope target path from server: " + file.TargetPath);
                            continue;
                        }

                        // Matching is by file name alone, so an entry with the launcher's
                        // executable name is skipped in any folder.
                        if (IsLauncherExecutable(file.TargetPath))
                        {
                            Logger.Log("Skipped updating the launcher executable itself: " + file.TargetPath);
                            continue;
                        }

                        // 服务端清单标记为已下架的文件，本地若仍残留则清掉
                        if (file.Removed)
                        {
                            // Removed entries are deleted and skipped, so they never reach
                            // ServerClientFiles or DownloadList.
                            await DeleteObsoleteFileAsync(file);
                            continue;
                        }

                        // ServerClientFiles is filled before the HD and base filters, so a file
                        // the user chose not to download still counts as known and is not moved by
                        // BackupExtraGameFiles.
                        if (file.IsRoot || IsUpdateableFile(file.TargetPath))
                        {
                            ServerClientFiles.Add(file);
                        }

                        // HD entries are compared only when HD textures are on. Base entries are
                        // compared only on a full check or when IsFreshGameInstall reports no
                        // existing install, and that is checked again for each entry.
                        if (!file.IsHD || Launcher_Settings.HDTextures)
                        {
                            if (!file.IsBase || Launcher_Settings.CheckFullGame || IsFreshGameInstall()) // Re-add back base-client and base-hd
                            {
                                if (await FileIsDifferentAsync(file))
                                {
                                    // The root-only filter applies after the comparison, so
                                    // hashing still runs for every eligible entry in that mode.
                                    if (!RootFilesOnly || file.IsRoot) DownloadList.Add(file);
                                }
                            }
                        }
                    }

                    // OrderBy and ThenBy are stable, so a base-client URL gets keys (0,1,1,1) and
                    // sorts before a push-updates URL at (1,1,0,1). The GroupBy below keeps groups
                    // in order of first appearance, so this order survives. Within a path the
                    // highest Timestamp wins, and on a tie the entry sorted earlier wins.
                    DownloadList = DownloadList
                      .OrderBy(file => file.Url.Contains("base-client/") ? 0 : 1)
                      .ThenBy(file => file.Url.Contains("base-hd/") ? 0 : 1)
                      .ThenBy(file => file.Url.Contains("push-updates/") ? 0 : 1)
                      .ThenBy(file => file.Url.Contains("root-files/") ? 0 : 1)
                      .ToList();

                    // 同一目标路径只保留时间戳最新的一条。
                    DownloadList = DownloadList
                      .GroupBy(x => x.TargetPath)
                      .SelectMany(g => g.OrderByDescending(x => x.Timestamp).Take(1))
                      .ToList();

                    // Get the total size to download.
                    TotalSizeToDownload = DownloadList.Sum(item => item.Size);

                    // Reached only when a manifest was received; the early false return leaves the
                    // checksum panel untouched.
                    launcher.spChecksum.Visibility = Visibility.Hidden; // Hide the progress bar again.

                    // True tells the caller that Start has files to fetch.
                    return DownloadList.Count > 0;
                }
            }

            // Also returned when the main window is not a Launcher or the manifest request gave
            // null.
            return false;
        }

        public bool Start()
        {
            // Cleared first, so an earlier Stop cannot end the new run's workers as soon as they
            // start.
            StopRequested = false;

            // After a completed Start the engine has already emptied DownloadList, so UpdateList
            // must run again before a second Start can do anything.
            if (DownloadList == null || DownloadList.Count == 0)
            {
                Logger.Log("更新列表为空，没有需要下载的文件");
                return false;
            }

            // Thanks to GameProcessChecked, the check runs only on the first Start after
            // UpdateList; later calls pass without asking.
            if (!EnsureGameProcessIsClosed())
            {
                MessageBox.Show("已取消更新，请关闭游戏后再试。", "游戏正在运行", MessageBoxButton.OK, MessageBoxImage.Information);
                Logger.Log("Game update was aborted because the game process is still running.");
                return false;
            }

            // Returns false without starting anything when an engine run is still in progress.
            return StartDownloadEngine();
        }

        public void Stop()
        {
            // Workers check this flag only between files. Cancel interrupts requests, reads, retry
            // delays and the chunk supervisor that are already under way.
            StopRequested = true;
            downloadCancelSource?.Cancel();
        }
        /// <summary>下载完成的文件带 Zone.Identifier（网络来源）标记时，游戏会弹"外来软件"安全警告。</summary>
        internal static void ClearZoneIdentifier(string path)
        {
            // Failures are logged and never thrown, so a locked file cannot fail a download that
            // already finished.
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    // The ":Zone.Identifier" suffix names the NTFS alternate data stream that
                    // holds the download-origin mark.
                    DeleteFile(path + ":Zone.Identifier");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("清除网络来源标记失败 (" + path + "): " + ex.Message);
            }
        }

        /// <summary>下载先写 <目标>.part，全部通过校验后一次性替换目标文件：断网/崩溃留下的半截文件不会被游戏读到。</summary>
        private static string GetPartialPath(string targetPath)
        {
            // For example "D:\Game\Data\a.mpq" gives "D:\Game\Data\a.mpq.part". Chunked downloads
            // add ".0", ".1", ... and ".size" after that.
            return targetPath + ".part";
        }

        private static void DeletePartialFile(string targetPath)
        {
            try
            {
                string partial = GetPartialPath(targetPath);
                if (File.Exists(partial))
                {
                    // Attributes are reset first so that a read-only file can still be deleted.
                    File.SetAttributes(partial, FileAttributes.Normal);
                    File.Delete(partial);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("删除未完成的下载文件失败 (" + targetPath + ".part): " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the target and then moves the .part into its place, so for a moment no target
        /// exists. Errors are logged and come back as false, which DownloadSingleFileAsync turns
        /// into an IOException.
        /// </summary>
        private static bool ReplaceWithPartialFile(string targetPath)
        {
            try
            {
                string partial = GetPartialPath(targetPath);
                if (!File.Exists(partial))
                {
                    Logger.Log("找不到下载完成的临时文件 (" + partial + ")");
                    return false;
                }

                if (File.Exists(targetPath))
                {
                    // The attribute reset lets a read-only target be deleted.
                    File.SetAttributes(targetPath, FileAttributes.Normal);
                    File.Delete(targetPath);
                }

                File.Move(partial, targetPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("替换下载文件失败 (" + targetPath + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the game path is empty or missing, or when it holds neither ZalbeRen64.exe nor
        /// a Data folder. Any exception gives false, so base files stay skipped on an existing
        /// install.
        /// </summary>
        internal static bool IsFreshGameInstall()
        {
            try
            {
                string gamePath = Launcher_Settings.GamePath;
                if (string.IsNullOrWhiteSpace(gamePath))
                {
                    return true;
                }

                if (!Directory.Exists(gamePath))
                {
                    return true;
                }

                if (File.Exists(Path.Combine(gamePath, "ZalbeRen64.exe")))
                {
                    return false;
                }

                if (Directory.Exists(Path.Combine(gamePath, "Data")))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>清单标记为 Removed 的文件：本地存在就删。</summary>
        private async Task DeleteObsoleteFileAsync(Newton_Main.GameFilesListResponse file)
        {
            // The path is read before Task.Run, so the deletion uses the resolved absolute path.
            string path = file.TargetPath;
            await Task.Run(() =>
            {
                try
                {
                    DeletePartialFile(path);
                    // DeleteChunkFiles is given the .part path, so it removes "<target>.part.*",
                    // which covers leftover chunks and the .size marker.
                    DeleteChunkFiles(GetPartialPath(path));
                    if (File.Exists(path))
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                        Logger.Log("已删除清单标记为废弃的文件：" + path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("删除废弃文件失败（" + path + "）：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns true when the entry should be downloaded. Config.wtf, base and HD files are
        /// compared by size only. Root files are never ignored, while other files in the ignore
        /// list are skipped. After that a full MD5 is checked when present, then the timestamp path
        /// with the installed manifest and the sample hash, and finally a size comparison.
        /// </summary>
        private async Task<bool> FileIsDifferentAsync(Newton_Main.GameFilesListResponse file)
        {
            try
            {
                var fileInfo = new FileInfo(file.TargetPath);
                // A manifest Size of 0 means an existing file of this kind is never called
                // different.
                if (file.TargetPath.ToLower().Contains("config.wtf") || file.IsBase || file.IsHD)
                {
                    if (!fileInfo.Exists) return true;

                    // 这类文件只比较大小
                    return file.Size > 0 && fileInfo.Length != file.Size;
                }

                // The game-path prefix is removed to get a relative path. The ignore test asks
                // whether an ignore entry contains that relative path, case-insensitively, so a
                // short path matches any longer entry that includes it.
                var targetPath = file.TargetPath.Replace(Launcher_Settings.GamePath, string.Empty);
                if (!file.IsRoot && Settings.Default.IgnoreDefaultFiles && Game_Default_Files.IgnoreList.Any(ignoreFile => ignoreFile.ToLower().Contains(targetPath.ToLower())))
                {
                    return false;
                }

                // A missing file always needs downloading, whatever hashes the manifest carries.
                if (!fileInfo.Exists) return true;

                // When a full MD5 is given, the whole local file is hashed and the timestamp logic
                // below is skipped.
                if (!string.IsNullOrWhiteSpace(file.MD5Hash))
                {
                    return !string.Equals(await Extensions.GetLocalFileMD5HashAsync(file.TargetPath), file.MD5Hash,
                      StringComparison.OrdinalIgnoreCase);
                }

                // Order here: an installed-manifest match skips the file; a wrong length downloads
                // it; a sample hash decides when present.
                if (file.Timestamp > 0)
                {
                    // 上次启动器安装、且 mtime 与清单一致的文件视为未变，跳过哈希。
                    if (Installed_Manifest.Matches(file.TargetPath, file.Size, file.Timestamp)) return false;
                    // A size mismatch already proves the file differs, so no hashing is done.
                    if (fileInfo.Length != file.Size) return true;
                    if (!string.IsNullOrWhiteSpace(file.SampleHash))
                    {
                        bool sampleMatches = string.Equals(await Extensions.GetLocalFileSampleHashAsync(file.TargetPath), file.SampleHash, StringComparison.OrdinalIgnoreCase);
                        if (sampleMatches)
                        {
                            // mtime 变了但内容没动：记入清单，下次走上面的快速路径。
                            Installed_Manifest.Record(file.TargetPath, file.Size, file.Timestamp);
                        }
                        return !sampleMatches;
                    }
                    // With no sample hash, a file the installed manifest has never seen is trusted
                    // by size and recorded. A file it has seen, but whose size or timestamp no
                    // longer matches, is downloaded again.
                    if (!Installed_Manifest.Contains(file.TargetPath))
                    {
                        // 清单里还没有记录的文件：先按大小信任，记成已知。
                        Installed_Manifest.Record(file.TargetPath, file.Size, file.Timestamp);
                        return false;
                    }
                    return true;
                }

                // HTML 页面是服务端的错误回显，不当成「需要下载」的真实文件
                if (file.TargetPath.ToLower().EndsWith(".html")) return fileInfo.Length == 0;

                // Reached only when the entry has neither MD5 nor timestamp, so only the length is
                // compared.
                return fileInfo.Length != file.Size;
            }
            catch
            {
                // Any error while reading or hashing the local file counts as different, so the
                // file is downloaded again.
                return true;
            }
        }

        /// <summary>
        /// Only the exact extensions ".mpq" and ".MPQ" are collected, so mixed case such as ".Mpq"
        /// is left out. Each match keeps its absolute path for the comparison in
        /// IsExtraClientPatch.
        /// </summary>
        private void SyncUserClientPatches()
        {
            var mpqExtensions = new[] { ".mpq", ".MPQ" };
            UserClientFiles.AddRange(Directory.GetFiles(Launcher_Settings.GamePath, "*.*", SearchOption.AllDirectories)
              .Where(file => mpqExtensions.Contains(Path.GetExtension(file)))
              .Select(file => new Newton_Main.GameFilesListResponse { Name = Path.GetFileName(file), TargetPath = file })
              .ToArray());
        }

        /// <summary>
        /// Compares whole absolute paths case-insensitively with a linear scan; a local patch is
        /// extra only when no server entry has its path.
        /// </summary>
        private bool IsExtraClientPatch(List<Newton_Main.GameFilesListResponse> serverPatches, Newton_Main.GameFilesListResponse userPatch)
        {
            foreach (var serverPatch in serverPatches)
            {
                if (serverPatch.TargetPath.ToLower() == userPatch.TargetPath.ToLower())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves local MPQ files the manifest does not list into a Backup-&lt;seconds&gt; folder
        /// under the game path, keeping their relative layout.
        /// </summary>
        public void BackupExtraGameFiles()
        {
            try
            {
                // 服务端清单为空时跳过备份：否则本地每个 MPQ patch 都不在清单里，会被误判为「额外文件」挪走
                if (ServerClientFiles == null || ServerClientFiles.Count == 0)
                {
                    Logger.Log("服务端文件清单为空，跳过本地补丁备份（避免误移客户端 MPQ）");
                    return;
                }

                SyncUserClientPatches();

                foreach (var userClientPatch in UserClientFiles)
                {
                    if (IsExtraClientPatch(ServerClientFiles, userClientPatch))
                    {
                        // Example: "D:\Game\Data\patch-x.mpq" goes to
                        // "D:\Game\Backup-<seconds>\Data\patch-x.mpq". The seconds are read for
                        // each file, so a run that crosses a second boundary spreads files over
                        // more than one folder.
                        var targetPath =
                          $"{Launcher_Settings.GamePath}\\Backup-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\\" +
                          $"{userClientPatch.TargetPath.Replace(Launcher_Settings.GamePath + "\\", string.Empty)}";
                        var directoryName = Path.GetDirectoryName(targetPath);

                        if (!Directory.Exists(directoryName)) Directory.CreateDirectory(directoryName);

                        // File.Move throws when the destination exists. Any exception ends the
                        // loop, so the patches after it stay where they are.
                        File.Move(userClientPatch.TargetPath, targetPath);
                    }
                }
            }
            catch (Exception exc)
            {
                Error_Handler.Justify(new StackTrace(), null, null, exc, true);
            }
        }

        /// <summary>
        /// Path.GetExtension returns an empty string for paths with no extension, and an empty
        /// string is never in the set.
        /// </summary>
        private static bool IsUpdateableFile(string filePath)
        {
            return UpdateableExtensions.Contains(Path.GetExtension(filePath) ?? string.Empty);
        }

        /// <summary>目标路径是否为裸 MPQ：无目录层级，且扩展名为 .mpq（不区分大小写）。</summary>
        private static bool IsBareMpqPath(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            if (!targetPath.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "\patch-4.mpq" trims to "patch-4.mpq", which has no backslash, so it is bare.
            // "\Data\patch-4.mpq" keeps one and is not. Forward slashes were already converted in
            // UpdateList.
            return targetPath.TrimStart('\\', '/').IndexOf('\\') < 0;
        }

        /// <summary>正在运行的启动器可执行文件名。主列队绝不能覆盖正在运行的启动器。</summary>
        private static string GetLauncherExecutableName()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    // Reading MainModule can throw, for example when access is denied; the catch
                    // then leaves the name empty.
                    return Path.GetFileName(process.MainModule.FileName);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsLauncherExecutable(string filePath)
        {
            // An empty name disables the check, so no manifest file is skipped on this basis.
            if (string.IsNullOrEmpty(LauncherExecutableName)) return false;
            return string.Equals(Path.GetFileName(filePath), LauncherExecutableName, StringComparison.OrdinalIgnoreCase);
        }

        private bool EnsureGameProcessIsClosed()
        {
            if (GameProcessChecked)
            {
                return true;
            }

            // The flag is set before the check, so if the user declines, a second Start before the
            // next UpdateList returns true without asking again.
            GameProcessChecked = true;

            var processName = Settings.Default.WoWProcessName;
            if (string.IsNullOrWhiteSpace(processName))
            {
                return true;
            }

            // GetProcessesByName matches process names without the ".exe" extension.
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                return true;
            }

            var dialogResult = MessageBox.Show(
              "检测到游戏正在运行，更新需要先关闭游戏。是否立即关闭？",
              "游戏正在运行",
              MessageBoxButton.YesNo,
              MessageBoxImage.Warning);

            if (dialogResult != MessageBoxResult.Yes)
            {
                return false;
            }

            // Returns true right after KillProcess, without waiting to confirm the process has
            // exited.
            Game_Handler.KillProcess(processName);
            Logger.Log($"Game process was closed automatically before updating: {processName}");
            return true;
        }

        /// <summary>
        /// Reads up to the first 512 bytes of the .part. It removes a BOM and leading whitespace
        /// and lower-cases the text. It then looks for an HTML start, so "\n&lt;!DOCTYPE html&gt;"
        /// matches. Files that are HTML themselves are never flagged.
        /// </summary>
        private static bool LooksLikeServerErrorPage(Newton_Main.GameFilesListResponse file)
        {
            try
            {
                string extension = Path.GetExtension(file.TargetPath);
                if (string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string partial = GetPartialPath(file.TargetPath);
                if (!File.Exists(partial))
                {
                    return false;
                }

                byte[] probe = new byte[512];
                using (FileStream stream = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int read = stream.Read(probe, 0, probe.Length);
                    if (read <= 0)
                    {
                        return false;
                    }

                    string head = Encoding.UTF8.GetString(probe, 0, read).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').ToLowerInvariant();
                    return head.StartsWith("<!doctype html") || head.StartsWith("<html");
                }
            }
            catch
            {
                // A read error here returns false, so this check alone never fails a download.
                return false;
            }
        }

        private static bool IsFileWriteFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        /// <summary>网络层失败（WebException、HttpRequestException）才算网络问题；异常可能被包装，
        /// 所以判"网络"必须沿 InnerException 链往下找。</summary>
        private static bool IsNetworkFailure(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }
            // The stall WebException from the streaming loops and the WebException built for error
            // pages both count here, so they lead to the server-side failure message.
            if (ex is WebException || ex is HttpRequestException)
            {
                return true;
            }
            // Wrappers are followed down the InnerException chain. Either type at any depth
            // counts as a network failure.
            return ex.InnerException != null && IsNetworkFailure(ex.InnerException);
        }

        private void RegisterFailedFile(Newton_Main.GameFilesListResponse file, Exception ex)
        {
            // Only the file name is stored, so two failed files with the same name in different
            // folders count once.
            string fileName = Path.GetFileName(file.TargetPath);
            // Parallel workers can fail files at the same time, so both lists change under a lock.
            lock (FailedFiles)
            {
                if (!FailedFiles.Contains(fileName))
                {
                    FailedFiles.Add(fileName);
                }
            }

            // Checked outside the lock; the field can only be set to false, so parallel writes
            // cannot turn it back to true.
            if (!IsNetworkFailure(ex))
            {
                allFailuresAreNetwork = false;
            }

            Logger.Log($"Failed to write file {file.TargetPath}: {ex.Message}");
            // 这些文件下次更新自动重试。
            lock (FailedFiles) { DownloadList.Remove(file); }
        }

        private void ReportFailedFiles()
        {
            if (FailedFiles.Count == 0)
            {
                return;
            }

            // The first five names are joined with an ideographic comma. With seven failures, five
            // names are shown, the "等" suffix is added, and the count still says seven.
            string summary = string.Join("、", FailedFiles.Take(5));
            if (FailedFiles.Count > 5)
            {
                summary = summary + " 等";
            }

            // Network-only failures get a message blaming the server; any write, hash or other
            // failure gets the advice to close the game or run as administrator.
            string message = allFailuresAreNetwork
              ? $"有 {FailedFiles.Count} 个文件下载失败：{summary}。\n\n这是服务器上取不到这些文件（多数是站点不允许该扩展名，或文件没上传），与你的电脑无关；其余文件已更新完成，可以正常进入游戏。"
              : $"有 {FailedFiles.Count} 个文件未能更新：{summary}，请关闭游戏/以管理员身份运行后重试。";

            MessageBox.Show(message, "更新未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
            Logger.Log($"Failed to update {FailedFiles.Count} file(s): {string.Join(", ", FailedFiles)}");
        }

        /// <summary>最近一段时间的平均下载速度（字节/秒）。</summary>
        public double BytesPerSecond { get; private set; }

        private static HttpClient CreateDownloadHttpClient()
        {
            // DefaultConnectionLimit is process-wide. Together with MaxConnectionsPerServer it
            // caps connections to one server at 8, below the 10-slot budget, so extra slot holders
            // queue inside the handler.
            ServicePointManager.DefaultConnectionLimit = 8;
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                MaxConnectionsPerServer = 8,
                UseCookies = false
            };
            // An infinite timeout keeps multi-gigabyte bodies from hitting the default request
            // timeout; each read loop enforces its own stall limit instead.
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Returned by AcquireConnectionSlotAsync and released by a using block. The Interlocked
        /// flag makes a second Dispose release nothing, so the budget cannot grow past its limit.
        /// </summary>
        private sealed class ConnectionSlot : IDisposable
        {
            private int released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) == 0) ConnectionBudget.Release();
            }
        }

        private static async Task<IDisposable> AcquireConnectionSlotAsync(CancellationToken token)
        {
            // If the token is cancelled while waiting, this throws without taking a slot, so
            // nothing has to be released.
            await ConnectionBudget.WaitAsync(token).ConfigureAwait(false);
            return new ConnectionSlot();
        }

        private bool StartDownloadEngine()
        {
            // The atomic swap lets only one caller move the flag from 0 to 1; a concurrent or
            // repeated Start returns false here.
            if (Interlocked.Exchange(ref engineRunning, 1) == 1)
            {
                Logger.Log("下载引擎已经在运行，忽略本次启动请求");
                return false;
            }

            // The previous source is disposed before being replaced; Stop calls after this point
            // cancel the new token.
            downloadCancelSource?.Dispose();
            downloadCancelSource = new CancellationTokenSource();
            CancellationToken token = downloadCancelSource.Token;
            // Worker 从下载列队取文件，下载列表留空。
            var queue = new ConcurrentQueue<Newton_Main.GameFilesListResponse>(DownloadList);
            // The list is cleared once its contents are in the queue, so PendingDownloadCount
            // reads 0 while the engine runs.
            DownloadList.Clear();

            // Per-run counters start again from zero so the speed and in-flight figures do not
            // carry over from the last run.
            inFlightBytes = 0;
            sessionBytes = 0;
            lastSpeedBytes = 0;
            BytesPerSecond = 0;
            lastSpeedSample = DateTime.MinValue;
            lastProgressReport = DateTime.MinValue;

            SWSpeed.Restart();
            Logger.Log($"开始下载：{queue.Count} 个文件，并发 {ParallelDownloads}");

            // Runs in the background; Start returns at once, and the caller learns the outcome
            // only from the events.
            _ = Task.Run(() => RunDownloadQueueAsync(queue, token));
            return true;
        }

        private async Task RunDownloadQueueAsync(ConcurrentQueue<Newton_Main.GameFilesListResponse> queue, CancellationToken token)
        {
            try
            {
                Task[] workers = new Task[ParallelDownloads];
                // Four workers drain one shared queue, and each one ends when the queue is empty
                // or a stop is seen.
                for (int i = 0; i < workers.Length; i++) workers[i] = Task.Run(() => WorkerLoopAsync(queue, token), token);
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* 取消 */ }
            catch (Exception ex) { Logger.Log("下载引擎异常: " + ex); }

            SWSpeed.Reset();
            // The flag is cleared before the events are posted, so a handler of either event can
            // call Start again.
            Interlocked.Exchange(ref engineRunning, 0); // 归还引擎给下一次 Start()

            // Either the flag or the token marks the run as stopped; in that case the failure
            // dialog is not shown.
            if (StopRequested || token.IsCancellationRequested)
            {
                Logger.Log("Updater stopped");
                PostToUi(() => OnStopped(new AsyncCompletedEventArgs(null, true, null)));
            }
            else
            {
                PostToUi(() =>
                {
                    ReportFailedFiles();
                    OnCompleted(new AsyncCompletedEventArgs(null, false, null));
                });
            }
        }

        private async Task WorkerLoopAsync(ConcurrentQueue<Newton_Main.GameFilesListResponse> queue, CancellationToken token)
        {
            while (!token.IsCancellationRequested && !StopRequested)
            {
                // TryDequeue failing means the queue is empty, so the worker is done.
                // DownloadSingleFileAsync catches its own exceptions, so one failed file does not
                // end the loop.
                if (!queue.TryDequeue(out var file)) return;
                await DownloadSingleFileAsync(file, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tries a block-level delta first, then a chunked download when the size is at least 16
        /// MiB, and otherwise one connection. The .part file is then checked for manifest size,
        /// HTML error content and hash. Only after all checks does it replace the target and record
        /// the file in the installed manifest.
        /// </summary>
        private async Task DownloadSingleFileAsync(Newton_Main.GameFilesListResponse file, CancellationToken token) // 整段写 <目标>.part，校验后原子替换
        {
            string partPath = GetPartialPath(file.TargetPath);
            // Adds up what each download step reports as written; the finally block takes this
            // total out of inFlightBytes.
            long addedThisFile = 0;
            try
            {
                string directory = Path.GetDirectoryName(file.TargetPath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Only the bare .part file is removed; chunk files and the .size marker stay, so
                // an interrupted chunked download can reuse them.
                DeletePartialFile(file.TargetPath);

                bool deltaApplied = false;
                if (CanUseDelta(file))
                {
                    // A delta failure other than cancellation deletes the .part and falls through
                    // to a full download, because deltaApplied stays false.
                    try { addedThisFile += await DownloadDeltaAsync(file, partPath, token).ConfigureAwait(false); deltaApplied = true; }
                    catch (Exception deltaEx) when (!(deltaEx is OperationCanceledException))
                    {
                        Logger.Log("增量更新失败（" + deltaEx.Message + "），改为完整下载：" + file.Url);
                        TryDeleteFile(partPath);
                    }
                }

                if (!deltaApplied && file.Size >= ChunkedDownloadThreshold)
                {
                    bool gateTaken = false;
                    // The zero-timeout wait first tries to take the gate without blocking, so the
                    // queued case can be logged before waiting for real.
                    if (await BigFileGate.WaitAsync(0, token).ConfigureAwait(false))
                        gateTaken = true;
                    else
                    {
                        Logger.Log("大文件排队：" + file.Name + "（等前一个大文件下载完再开始）");
                        await BigFileGate.WaitAsync(token).ConfigureAwait(false);
                        gateTaken = true;
                    }
                    try
                    {
                        try { addedThisFile += await DownloadChunkedAsync(file, partPath, token).ConfigureAwait(false); }
                        catch (RangeNotSupportedException rangeEx)
                        {
                            // 镜像不支持 Range：立刻回退单连接完整下载
                            Logger.Log("分块下载不可用（" + rangeEx.Message + "），改为单连接下载：" + file.Url);
                            TryDeleteFile(partPath);
                            // The fallback runs while the gate is still held, so another large
                            // file cannot start until this one is done.
                            addedThisFile += await DownloadWholeFileAsync(file, partPath, token).ConfigureAwait(false);
                        }
                    }
                    finally { if (gateTaken) BigFileGate.Release(); }
                }
                else if (!deltaApplied)
                {
                    // Files under 16 MiB, and large files that failed the delta check, go through
                    // one resumable connection.
                    addedThisFile += await DownloadWholeFileAsync(file, partPath, token).ConfigureAwait(false);
                }

                // 大小与清单不符说明下载被截断
                long partSize = new FileInfo(partPath).Length;
                // A manifest Size of 0 skips this check. If the .part is missing, FileInfo.Length
                // throws FileNotFoundException, which is handled as a failure below.
                if (file.Size > 0 && partSize != file.Size)
                    throw new IOException($"下载大小不符：期望 {file.Size:N0} 字节，实际 {partSize:N0} 字节");
                // Registered as a WebException, so an HTML error page counts as a network failure
                // in the final message.
                if (LooksLikeServerErrorPage(file))
                {
                    DeletePartialFile(file.TargetPath);
                    RegisterFailedFile(file, new WebException("服务器返回的是网页（多半是 404 页面），不是文件本身"));
                    return;
                }
                // 内容须与清单哈希一致才替换目标文件
                if (!await VerifyAssembledFileAsync(file, partPath).ConfigureAwait(false))
                    throw new InvalidDataException("下载内容与清单哈希不一致");
                // The target is touched only after every check has passed, so a rejected download
                // leaves the old file in place.
                if (!ReplaceWithPartialFile(file.TargetPath))
                    throw new IOException("无法用下载好的 .part 文件替换目标文件");
                ClearZoneIdentifier(file.TargetPath); // 下载完的文件带网络来源标记会让游戏弹"外来软件"警告
                // Recording size and timestamp lets FileIsDifferentAsync skip hashing this file
                // next time.
                Installed_Manifest.Record(file.TargetPath, file.Size, file.Timestamp);

                // The full manifest size is added even when a delta downloaded only a few blocks,
                // so progress moves by the file's size.
                Interlocked.Add(ref TotalSizeDownloaded, file.Size);
                Logger.Log($"Successfuly downloaded file: {file.Url}");
            }
            catch (OperationCanceledException)
            {
                // Only the .part is deleted on cancellation; chunk files and the .size marker stay
                // for the next run.
                DeletePartialFile(file.TargetPath);
                // 用户取消不算失败
            }
            catch (Exception ex)
            {
                // Any other failure, including a hash mismatch or an IOException from a write,
                // removes the .part and records the file.
                DeletePartialFile(file.TargetPath);
                RegisterFailedFile(file, ex);
            }
            finally
            {
                // Removes this file's streamed bytes from inFlightBytes whether it succeeded or
                // failed. The forced report then refreshes progress without the 250 ms throttle.
                Interlocked.Add(ref inFlightBytes, -addedThisFile);
                ReportProgress(force: true);
            }
        }

        /// <summary>从 <paramref name="offset"/> 把文件写进 <paramref name="partPath"/>；服务端/镜像不回 206 时回落重下。
        /// 返回本次实际新增写入的字节数。</summary>
        private async Task<long> DownloadToFileAsync(Newton_Main.GameFilesListResponse file, string partPath, long offset, CancellationToken token)
        {
            // The connection slot is held until the response body has been read completely.
            using (await AcquireConnectionSlotAsync(token).ConfigureAwait(false))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, file.Url))
            {
                if (offset > 0)
                {
                    // An open-ended range "bytes=offset-" asks for everything from the resume
                    // point to the end.
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                    // 续传区间直读原始数据，不压缩。
                    request.Headers.AcceptEncoding.Clear(); request.Headers.AcceptEncoding.ParseAdd("identity");
                }

                using (HttpResponseMessage response = await DownloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // On resume, a server that answers with anything other than 206 gets a fresh
                    // request from offset 0 after the .part is deleted. That inner call passes
                    // offset 0, so it never recurses again.
                    if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        Logger.Log($"服务端未按 Range 返回（{(int)response.StatusCode}），整文件重下：{file.Url}");
                        TryDeleteFile(partPath);
                        return await DownloadToFileAsync(file, partPath, 0, token).ConfigureAwait(false);
                    }

                    // Reached for first attempts; a non-success status throws
                    // HttpRequestException, which counts as a network failure.
                    response.EnsureSuccessStatusCode();
                    // Resumed attempts append to the existing .part, and first attempts create or
                    // truncate it.
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(partPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, FileOptions.Asynchronous))
                    using (CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        byte[] buffer = new byte[DownloadBufferSize];
                        long written = 0;
                        int chunks = 0;
                        // The 90-second timer starts before the first read and restarts after
                        // every 16 reads, so each group of 16 reads must finish within 90 seconds.
                        readCts.CancelAfter(StallTimeoutMs);
                        while (true)
                        {
                            int read;
                            // The when filter tells a stall apart from a user cancel. Only when
                            // the outer token is not cancelled does the timeout become a
                            // WebException with Timeout status, which callers retry as a network
                            // error.
                            try { read = await source.ReadAsync(buffer, 0, buffer.Length, readCts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested)
                            { throw new WebException($"连接 {StallTimeoutMs / 1000} 秒没有数据，判定为断流", WebExceptionStatus.Timeout); }
                            if (read <= 0) break;
                            await target.WriteAsync(buffer, 0, read, readCts.Token).ConfigureAwait(false);
                            written += read;
                            // Bytes count as in flight for progress and as session bytes for
                            // speed. ReportProgress is throttled, so calling it on every read is
                            // cheap.
                            Interlocked.Add(ref inFlightBytes, read);
                            Interlocked.Add(ref sessionBytes, read);
                            ReportProgress(force: false);
                            // With 256 KiB reads, 16 reads add up to at most 4 MiB between timer
                            // restarts.
                            if (++chunks >= 16) { chunks = 0; readCts.CancelAfter(StallTimeoutMs); }
                        }
                        // Returns only the bytes written by this call, which lets callers add the
                        // return values of several attempts together.
                        return written;
                    }
                }
            }
        }

        // ---- 分块下载（≥16MB 文件多连接并行拉取）

        /// <summary>删除某文件的所有分块临时文件（<partPath>.N）。</summary>
        private static void DeleteChunkFiles(string partPath)
        {
            // The pattern "<name>.part.*" matches the chunks ".0", ".1", ... and ".size" next to
            // the .part; any error is logged and ignored.
            try
            {
                string dir = Path.GetDirectoryName(partPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (string chunk in Directory.GetFiles(dir, Path.GetFileName(partPath) + ".*"))
                    TryDeleteFile(chunk);
            }
            catch (Exception ex)
            {
                Logger.Log("清理分块临时文件失败: " + ex.Message);
            }
        }

        /// <summary>单连接下载；失败重试时保留已下载部分，用 HTTP Range 只拿剩余部分。</summary>
        private async Task<long> DownloadWholeFileAsync(Newton_Main.GameFilesListResponse file, string partPath, CancellationToken token)
        {
            // Returns the total bytes added across all attempts that stayed on disk, so
            // DownloadSingleFileAsync can remove exactly that much from inFlightBytes.
            long added = 0;
            for (int attempt = 1; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // 续传先看磁盘上已有的 .part 长度。
                long offset = 0;
                // The first attempt always starts at 0. Retries resume from however long the .part
                // already is.
                if (attempt > 1 && File.Exists(partPath))
                {
                    offset = new FileInfo(partPath).Length;
                    // A .part that is already as long as the manifest size or longer cannot be
                    // resumed, so it is deleted and the download starts over.
                    if (file.Size > 0 && offset >= file.Size)
                    {
                        DeletePartialFile(file.TargetPath);
                        offset = 0;
                    }
                }
                // A successful attempt returns at once with what it added plus whatever earlier
                // failed attempts left on disk.
                try { added += await DownloadToFileAsync(file, partPath, offset, token).ConfigureAwait(false); return added; }
                catch (OperationCanceledException) // 用户取消不是失败，也不重试
                {
                    throw;
                }
                catch (Exception ex) when (attempt < MaxDownloadAttempts)
                {
                    // 已下到的部分留给下一轮用 Range 续传。
                    Logger.Log($"下载失败（第 {attempt} 次）{file.Url}：{ex.Message}；已下 {offset:N0} 字节，稍后续传");
                    // The bytes this attempt kept in the .part were counted in flight, so they
                    // join the return value that DownloadSingleFileAsync takes back out.
                    added += (File.Exists(partPath) ? new FileInfo(partPath).Length : 0) - offset;
                    // Waits 2, 4 and 6 seconds after attempts 1 to 3. The fourth failure is not
                    // caught by the filter and goes up to DownloadSingleFileAsync.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>按 ChunkSize 分块并行下载，.size 标记与清单总长一致时复用已下好的分块；拼好后返回写入的字节数。</summary>
        private async Task<long> DownloadChunkedAsync(Newton_Main.GameFilesListResponse file, string partPath, CancellationToken token)
        {
            long total = file.Size;
            // Rounds up. A 20 MiB file gives (20 + 8 - 1) / 8 = 3 chunks of 8, 8 and 4 MiB.
            int chunkCount = (int)((total + ChunkSize - 1) / ChunkSize);

            // "<target>.part.size" stores the total length as invariant-culture digits. A matching
            // value shows the chunk files on disk were cut from a file of the same size.
            string sizeMarker = partPath + ".size";
            bool markerExists = File.Exists(sizeMarker);
            bool sizeMatches = false;
            if (markerExists)
            {
                try
                {
                    sizeMatches = File.ReadAllText(sizeMarker).Trim() == total.ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                    sizeMatches = false;
                }
            }
            // 没有 .size 标记却有 .0 分块：旧版本遗留的分块
            bool legacyChunks = !markerExists && HasChunkFile(partPath, 0);

            // A marker with a different size means the chunks belong to another file length, so
            // they and the marker are deleted before downloading.
            if (markerExists && !sizeMatches)
            {
                DeleteChunkFiles(partPath);
                TryDeleteFile(sizeMarker);
            }

            // A missing or outdated marker is rewritten. If writing fails the download continues,
            // but chunks from this run cannot be reused on a later resume.
            if (!sizeMatches)
            {
                try
                {
                    File.WriteAllText(sizeMarker, total.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    Logger.Log("写分块续传标记失败（不影响本次下载）：" + ex.Message);
                }
            }

            // Chunks are reused when the marker matched, or when legacy chunks exist with no
            // marker; legacy chunks are verified after assembly.
            bool canReuse = sizeMatches | legacyChunks;
            if (legacyChunks)
            {
                Logger.Log("发现旧版本遗留的分块文件（无 .size 标记），先按长度复用：" + file.Name);
            }

            ConcurrentQueue<int> pendingChunks = new ConcurrentQueue<int>();
            long reusedBytes = 0;
            int reusedChunks = 0;
            for (int i = 0; i < chunkCount; i++)
            {
                long start = i * ChunkSize;
                long length = Math.Min(ChunkSize, total - start);
                string chunkPath = partPath + "." + i.ToString(CultureInfo.InvariantCulture);
                // A chunk is reused only if its length is exact, so a half-written chunk is
                // downloaded again in full.
                if (canReuse && IsChunkComplete(chunkPath, length))
                {
                    reusedBytes += length;
                    reusedChunks++;
                }
                else
                {
                    // Legacy chunks of the wrong length are deleted so their stale bytes cannot be
                    // mixed into the new file.
                    if (legacyChunks) TryDeleteFile(chunkPath);
                    pendingChunks.Enqueue(i);
                }
            }
            if (reusedChunks > 0)
            {
                Logger.Log($"续传：{file.Name} 复用上次已下好的 {reusedChunks}/{chunkCount} 块（{reusedBytes:N0} 字节），还需下载 {pendingChunks.Count} 块");
            }

            // Only chunks downloaded in this call count toward the return value. Reused chunks
            // never pass through the streaming loop, so inFlightBytes never held their bytes.
            long added = 0;
            ConcurrentQueue<Exception> errors = new ConcurrentQueue<Exception>();
            List<Task> workers = new List<Task>();
            // 起步 ParallelChunks 个 worker，实测速度过低就补到 MaxChunkWorkers。
            Func<Task> workerLoop = async () =>
            {
                // Each worker pulls chunk indexes from the shared queue until it is empty or the
                // run is cancelled.
                while (!token.IsCancellationRequested && pendingChunks.TryDequeue(out int chunkIndex))
                {
                    long start = chunkIndex * ChunkSize;
                    long length = Math.Min(ChunkSize, total - start);
                    string chunkPath = partPath + "." + chunkIndex.ToString(CultureInfo.InvariantCulture);
                    try
                    {
                        // DownloadChunkWithRetryAsync already retries, so an exception that
                        // reaches here is final for the chunk. The worker stores it and returns,
                        // while the other workers keep going.
                        long writtenChunk = await DownloadChunkWithRetryAsync(file, chunkPath, start, length, token).ConfigureAwait(false);
                        Interlocked.Add(ref added, writtenChunk);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { errors.Enqueue(ex); return; }
                }
            };
            // Workers are only added by this method's own flow, here and in the supervisor loop,
            // so the list is never changed by two threads at once.
            Action addWorker = () => workers.Add(Task.Run(workerLoop, token));
            // Both limits are capped by the chunk count. A 3-chunk file starts with 2 workers and
            // can grow to 3.
            int chunkWorkers = Math.Min(ParallelChunks, chunkCount);
            int maxChunkWorkers = Math.Min(MaxChunkWorkers, chunkCount);
            Logger.Log($"大文件分块下载：{file.Name} {total:N0} 字节，{chunkCount} 块，每块 {ChunkSize >> 20}MB，起始并发 {chunkWorkers}，上限 {maxChunkWorkers}");
            for (int i = 0; i < chunkWorkers; i++) addWorker();

            try
            {
                // The supervisor wakes every 6 seconds to decide whether to add workers, and
                // leaves once the exit condition below is met.
                while (!token.IsCancellationRequested)
                {
                    // Stop supervising once every worker has finished and either no chunk is
                    // queued or a chunk has failed. A worker that failed returns early and leaves
                    // its errors behind, so queued chunks may then have no worker left.
                    if ((pendingChunks.IsEmpty || errors.Count > 0) && !workers.Any(worker => !worker.IsCompleted)) break;

                    // The delay uses the run's token, so Stop interrupts it right away and the
                    // catch below waits for the workers.
                    await Task.Delay(TimeSpan.FromSeconds(6), token).ConfigureAwait(false);
                    // No workers are added once the queue is empty, after an error, or at the cap.
                    if (pendingChunks.IsEmpty || errors.Count > 0 || workers.Count >= maxChunkWorkers) continue;
                    // BytesPerSecond is the speed of the whole run, so data from other files'
                    // workers also counts toward the threshold.
                    double speed = BytesPerSecond;
                    if (speed >= SlowSpeedThreshold) continue;
                    // Adds up to two workers per round. With 9 workers and a cap of 10, only one
                    // more is added.
                    int toAdd = Math.Min(ParallelChunks, maxChunkWorkers - workers.Count);
                    Logger.Log($"当前 {speed / 1024 / 1024:0.00} MB/s 偏低，临时把分块并发从 {workers.Count} 提到 {workers.Count + toAdd}");
                    for (int i = 0; i < toAdd; i++) addWorker();
                }
            }
            catch (OperationCanceledException)
            {
                // Workers are awaited before rethrowing so that none is still writing a chunk when
                // the caller deletes the .part.
                try { await Task.WhenAll(workers.ToArray()).ConfigureAwait(false); } catch { /* 取消时等 worker 收尾 */ }
                throw;
            }

            // A worker's cancellation is rethrown as the token's own exception when the token is
            // cancelled, and as is otherwise.
            try { await Task.WhenAll(workers.ToArray()).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                token.ThrowIfCancellationRequested();
                throw;
            }
            // Only the first stored error is thrown. A RangeNotSupportedException thrown here lets
            // DownloadSingleFileAsync fall back to one connection.
            if (errors.TryDequeue(out Exception chunkError)) throw chunkError;
            token.ThrowIfCancellationRequested();

            // 按序拼接所有分块。
            using (FileStream output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, FileOptions.None))
            {
                // Chunks are copied in index order into a freshly created .part. Each chunk is
                // deleted once copied, so disk use stays near one copy of the file.
                for (int i = 0; i < chunkCount; i++)
                {
                    string chunkPath = partPath + "." + i.ToString(CultureInfo.InvariantCulture);
                    using (FileStream input = new FileStream(chunkPath, FileMode.Open, FileAccess.Read, FileShare.Read, DownloadBufferSize, FileOptions.SequentialScan))
                        await input.CopyToAsync(output, DownloadBufferSize, token).ConfigureAwait(false);
                    TryDeleteFile(chunkPath); // 拼好一块删一块，避免磁盘双倍占用
                }
            }
            // The marker is removed only after every chunk has been merged; a cancelled merge
            // leaves it, together with the chunks not yet copied, for a later resume.
            TryDeleteFile(partPath + ".size");

            // 旧版本遗留的分块可能属于另一个版本（大小一样但内容不同），必须校验。
            if (legacyChunks)
            {
                // Same-length legacy chunks can still hold another version's bytes, so the merged
                // file must pass the manifest hash check.
                if (await VerifyAssembledFileAsync(file, partPath).ConfigureAwait(false))
                {
                    Logger.Log("旧版本遗留的分块复用成功：" + file.Name);
                }
                else
                {
                    Logger.Log($"遗留分块拼接后与清单不一致，整批丢弃重新下载：{file.Name}");
                    TryDeleteFile(partPath);
                    DeleteChunkFiles(partPath);
                    TryDeleteFile(partPath + ".size");
                    // The retry runs with no marker and no chunk files left, so legacyChunks is
                    // false and it cannot recurse a second time.
                    return added + await DownloadChunkedAsync(file, partPath, token).ConfigureAwait(false);
                }
            }
            // Covers only chunks fetched in this call; reused chunks add nothing.
            return added;
        }

        private static bool HasChunkFile(string partPath, int index)
        {
            try
            {
                // A file named ".0" next to the .part is the sign of chunks left with no size
                // marker.
                return File.Exists(partPath + "." + index.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>证明拼好的文件确实属于当前清单；有 MD5 用 MD5，没有时退到 SampleHash。</summary>
        private static async Task<bool> VerifyAssembledFileAsync(Newton_Main.GameFilesListResponse file, string partPath)
        {
            // With an MD5 the whole file must match. Without one, a sample hash is checked if
            // present. With neither, the file passes.
            try
            {
                if (!string.IsNullOrWhiteSpace(file.MD5Hash))
                {
                    string checksum = await Extensions.GetLocalFileMD5HashAsync(partPath).ConfigureAwait(false);
                    return string.Equals(checksum, file.MD5Hash, StringComparison.OrdinalIgnoreCase);
                }

                return string.IsNullOrWhiteSpace(file.SampleHash)
                  || string.Equals(await Extensions.GetLocalFileSampleHashAsync(partPath).ConfigureAwait(false), file.SampleHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Log("校验遗留分块失败（按未通过处理）：" + ex.Message);
                // Any hashing error counts as a mismatch.
                return false;
            }
        }


        private static bool IsChunkComplete(string chunkPath, long expectedLength)
        {
            try
            {
                FileInfo info = new FileInfo(chunkPath);
                // The exact expected length is required; for example, the last 4 MiB chunk of a 20
                // MiB file must be exactly 4 MiB.
                return info.Exists && info.Length == expectedLength;
            }
            catch { return false; }
        }

        /// <summary>
        /// Retries one chunk up to four times. RangeNotSupportedException and cancellation go
        /// straight up without retrying.
        /// </summary>
        private async Task<long> DownloadChunkWithRetryAsync(Newton_Main.GameFilesListResponse file, string chunkPath, long start, long length, CancellationToken token)
        {
            for (int attempt = 1; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try { return await DownloadRangeToFileAsync(file.Url, chunkPath, start, length, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (RangeNotSupportedException)
                {
                    throw; // Range 不支持不是瞬时故障；上层会回退单连接整文件下载
                }
                catch (Exception ex) when (attempt < MaxDownloadAttempts)
                {
                    Logger.Log($"分块下载失败（第 {attempt} 次）{file.Name} @{start:N0}：{ex.Message}；重试该块");
                    // The half chunk is thrown away, so its bytes leave the in-flight count too.
                    Interlocked.Add(ref inFlightBytes, -(File.Exists(chunkPath) ? new FileInfo(chunkPath).Length : 0));
                    TryDeleteFile(chunkPath); // 分块是整体覆盖写，半截文件没有价值
                    // Waits 1, 2 and 3 seconds after attempts 1 to 3; the fourth failure
                    // propagates to the chunk worker.
                    await Task.Delay(TimeSpan.FromSeconds(attempt), token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>下载单个 [start, start+length) 区间到 chunkPath。</summary>
        private async Task<long> DownloadRangeToFileAsync(string url, string chunkPath, long start, long length, CancellationToken token)
        {
            // For chunk 1 of 8 MiB the closed range is bytes=8388608-16777215, because the end is
            // start + length - 1.
            using (await AcquireConnectionSlotAsync(token).ConfigureAwait(false))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Range = new RangeHeaderValue(start, start + length - 1);
                // Asks for the connection to be closed after this response instead of kept for
                // reuse.
                request.Headers.ConnectionClose = true;
                // 分块 Range 正文直读原始数据，不压缩。
                request.Headers.AcceptEncoding.Clear(); request.Headers.AcceptEncoding.ParseAdd("identity");

                using (HttpResponseMessage response = await DownloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // Any status other than 206, including a 200 with the full body or an error
                    // page, raises RangeNotSupportedException, which leads to a single-connection
                    // download.
                    if (response.StatusCode != HttpStatusCode.PartialContent) throw new RangeNotSupportedException($"服务端未按 Range 返回（{(int)response.StatusCode}）");

                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(chunkPath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, FileOptions.Asynchronous))
                    using (CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        byte[] buffer = new byte[DownloadBufferSize];
                        long written = 0;
                        int chunksSinceReset = 0;
                        readCts.CancelAfter(StallTimeoutMs);
                        while (true)
                        {
                            int read;
                            try { read = await source.ReadAsync(buffer, 0, buffer.Length, readCts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested)
                            { throw new WebException($"连接 {StallTimeoutMs / 1000} 秒没有数据，判定为断流", WebExceptionStatus.Timeout); }
                            if (read <= 0) break;
                            await target.WriteAsync(buffer, 0, read, readCts.Token).ConfigureAwait(false);
                            written += read;
                            Interlocked.Add(ref inFlightBytes, read);
                            Interlocked.Add(ref sessionBytes, read);
                            ReportProgress(force: false);
                            if (++chunksSinceReset >= 16) { chunksSinceReset = 0; readCts.CancelAfter(StallTimeoutMs); }
                        }
                        // A short body raises an IOException, which DownloadChunkWithRetryAsync
                        // retries after deleting the chunk.
                        if (written != length) throw new IOException($"分块大小不符：期望 {length:N0} 字节，实际 {written:N0}");
                        return written;
                    }
                }
            }
        }

        /// <summary>
        /// Unforced calls are dropped if the last report was under 250 ms ago. Speed is sampled at
        /// least 0.2 s apart and smoothed as 0.6 of the old value plus 0.4 of the new rate, so
        /// 1,000,000 B/s followed by a 2,000,000 B/s sample gives 1,400,000 B/s.
        /// </summary>
        private void ReportProgress(bool force)
        {
            lock (progressLock)
            {
                DateTime now = DateTime.UtcNow;
                if (!force && (now - lastProgressReport).TotalMilliseconds < 250) return;
                lastProgressReport = now;

                long partial = Interlocked.Read(ref inFlightBytes);
                long session = Interlocked.Read(ref sessionBytes);
                if (lastSpeedSample == DateTime.MinValue) { lastSpeedSample = now; lastSpeedBytes = session; }
                else
                {
                    double elapsed = (now - lastSpeedSample).TotalSeconds;
                    if (elapsed >= 0.2)
                    {
                        double instant = (session - lastSpeedBytes) / elapsed;
                        // The first sample of a run, when speed is still zero, is taken as is,
                        // with no smoothing.
                        BytesPerSecond = BytesPerSecond <= 0 ? instant : BytesPerSecond * 0.6 + instant * 0.4;
                        lastSpeedBytes = session; lastSpeedSample = now;
                    }
                }
                // Using 1 avoids dividing by zero when nothing was planned. Example: 50 MB
                // finished plus 10 MB in flight out of 200 MB gives 30 percent, capped at 100.
                long total = TotalSizeToDownload > 0 ? TotalSizeToDownload : 1;
                long done = Interlocked.Read(ref TotalSizeDownloaded) + partial;
                int percentage = (int)Math.Min(100, done * 100 / total);
                // The event carries the percentage, the in-flight bytes only, and the total.
                GameUpdateProgressEventArgs args = new GameUpdateProgressEventArgs(percentage, partial, total);
                // The arguments are built inside the lock, so the posted delegate shows values
                // from this moment even if it runs later.
                PostToUi(() => OnProgressChanged(args));
            }
        }

        private void PostToUi(Action action)
        {
            // Post is asynchronous, so the downloading thread never waits on the UI thread.
            if (uiContext != null) uiContext.Post(_ => action(), null);
            else action();
        }

        private static void TryDeleteFile(string path)
        {
            // Swallows every error and does not reset read-only attributes, unlike
            // DeletePartialFile.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ---- 增量更新（本地文件与清单大小一致且带块哈希时，只下载哈希不符的块）

        private static bool CanUseDelta(Newton_Main.GameFilesListResponse file)
        {
            // A delta needs block hashes, a positive block size and a file of at least 16 MiB.
            if (file == null || file.Blocks == null || file.Blocks.Length == 0)
            {
                return false;
            }

            if (file.BlockSize <= 0 || file.Size < DeltaMinimumFileSize)
            {
                return false;
            }

            // The hash count must equal the rounded-up block count; a 40 MiB file with 1 MiB
            // blocks needs exactly 40 hashes.
            if ((file.Size + file.BlockSize - 1) / file.BlockSize != file.Blocks.Length)
            {
                return false;
            }

            try
            {
                FileInfo info = new FileInfo(file.TargetPath);
                // The local file must already have the new size exactly; a file whose length
                // changed gets a full download instead.
                return info.Exists && info.Length == file.Size;
            }
            catch (Exception ex)
            {
                Logger.Log("检查本地文件是否可增量失败：" + file.TargetPath + " - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Seeks to the block, reads until length bytes are in the buffer, and throws if the file
        /// ends early. Returns the Base64 MD5, which callers compare to the manifest text with
        /// ordinal equality.
        /// </summary>
        private static string ReadBlockHash(FileStream stream, byte[] buffer, long offset, int length)
        {
            stream.Position = offset;
            int total = 0;
            while (total < length)
            {
                int read = stream.Read(buffer, total, length - total);
                if (read <= 0)
                {
                    throw new IOException($"读取本地文件失败（偏移 {offset:N0}，已读 {total:N0}/{length:N0}）");
                }
                total += read;
            }

            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(buffer, 0, length));
            }
        }

        /// <summary>把相邻的脏块合并成 [起点, 长度] 区间。</summary>
        private static List<long[]> BuildDeltaRanges(IList<string> blockHashes, long fileSize, int blockSize, IList<int> dirtyBlocks)
        {
            // Expects dirty indexes in ascending order, as DownloadDeltaAsync builds them. With 1
            // MiB blocks, dirty blocks [2, 3, 7] become [2 MiB, 2 MiB] and [7 MiB, 1 MiB].
            List<long[]> ranges = new List<long[]>();
            foreach (int block in dirtyBlocks)
            {
                long start = (long)block * blockSize;
                // The last block can be shorter than blockSize, so its length is capped at what is
                // left of the file.
                long length = Math.Min(blockSize, fileSize - start);
                if (ranges.Count > 0)
                {
                    long[] last = ranges[ranges.Count - 1];
                    // Merges into the previous range only when it ends exactly where this block
                    // starts, so gaps always begin a new range.
                    if (last[0] + last[1] == start)
                    {
                        last[1] += length;
                        continue;
                    }
                }
                ranges.Add(new long[] { start, length });
            }
            return ranges;
        }

        private async Task<long> DownloadDeltaAsync(Newton_Main.GameFilesListResponse file, string partPath, CancellationToken token)
        {
            int blockSize = file.BlockSize;
            // The local file is copied to the .part and patched there, so the target stays
            // untouched until DownloadSingleFileAsync swaps it in.
            File.Copy(file.TargetPath, partPath, true);
            // One block-sized buffer is reused for every block hash, here and in
            // VerifyDeltaBlocks.
            byte[] buffer = new byte[blockSize];
            List<int> dirty = new List<int>();
            using (FileStream stream = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, DownloadBufferSize))
            {
                for (int i = 0; i < file.Blocks.Length; i++)
                {
                    long offset = (long)i * blockSize;
                    int length = (int)Math.Min(blockSize, file.Size - offset);
                    if (!string.Equals(ReadBlockHash(stream, buffer, offset, length), file.Blocks[i], StringComparison.Ordinal))
                    {
                        dirty.Add(i);
                    }
                }
            }

            // If no block differs, the .part is an exact copy. Zero bytes are reported, and the
            // caller still runs its size and hash checks.
            if (dirty.Count == 0)
            {
                Logger.Log("增量比对：" + file.Name + " 逐块一致，无需下载");
                return 0;
            }

            List<long[]> ranges = BuildDeltaRanges(file.Blocks, file.Size, blockSize, dirty);
            long downloaded = 0;
            foreach (long[] range in ranges)
            {
                token.ThrowIfCancellationRequested();
                // Ranges are fetched one after another, each with its own request, and written
                // into the .part at their offsets.
                downloaded += await DownloadRangeIntoAsync(file.Url, partPath, range[0], range[1], token).ConfigureAwait(false);
            }

            // Every block is hashed again after patching; any mismatch throws
            // InvalidDataException, which makes DownloadSingleFileAsync fall back to a full
            // download.
            VerifyDeltaBlocks(file, partPath, buffer, blockSize);
            // Example: 3 MiB downloaded of a 40 MiB file logs 7.5%.
            double percent = file.Size > 0 ? 100d * downloaded / file.Size : 0d;
            Logger.Log($"增量更新：{file.Name} 变动 {dirty.Count}/{file.Blocks.Length} 块，" + $"{ranges.Count} 个区间，下载 {downloaded:N0} / {file.Size:N0} 字节（{percent:0.0}%）");
            // The returned count matches what the range reads added to inFlightBytes, so
            // DownloadSingleFileAsync removes exactly that much.
            return downloaded;
        }

        private static void VerifyDeltaBlocks(Newton_Main.GameFilesListResponse file, string partPath, byte[] buffer, int blockSize)
        {
            using (FileStream stream = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read, DownloadBufferSize))
            {
                for (int i = 0; i < file.Blocks.Length; i++)
                {
                    long offset = (long)i * blockSize;
                    int length = (int)Math.Min(blockSize, file.Size - offset);
                    if (!string.Equals(ReadBlockHash(stream, buffer, offset, length), file.Blocks[i], StringComparison.Ordinal))
                    {
                        throw new InvalidDataException($"增量块校验失败（第 {i + 1}/{file.Blocks.Length} 块）");
                    }
                }
            }
        }

        /// <summary>把 [offset, offset+length) 区间直接写进已有文件的对应位置。</summary>
        private async Task<long> DownloadRangeIntoAsync(string url, string path, long offset, long length, CancellationToken token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
                request.Headers.ConnectionClose = true;
                request.Headers.AcceptEncoding.Clear(); request.Headers.AcceptEncoding.ParseAdd("identity");

                using (HttpResponseMessage response = await DownloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // A non-206 answer raises a plain IOException, not RangeNotSupportedException,
                    // so the failure ends the delta and the full-download path runs.
                    if (response.StatusCode != HttpStatusCode.PartialContent) throw new IOException($"服务端未按 Range 返回（{(int)response.StatusCode}）");

                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read, DownloadBufferSize, FileOptions.Asynchronous))
                    using (CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // The existing file is opened without truncation and the position is moved
                        // to the range start, so only this range's bytes are overwritten.
                        target.Position = offset;
                        byte[] buffer = new byte[DownloadBufferSize];
                        long written = 0;
                        int chunksSinceReset = 0;
                        readCts.CancelAfter(StallTimeoutMs);
                        // The loop reads at most the remaining length, so extra bytes from the
                        // server are never written past the range.
                        while (written < length)
                        {
                            int toRead = (int)Math.Min(buffer.Length, length - written);
                            int read;
                            try { read = await source.ReadAsync(buffer, 0, toRead, readCts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested)
                            { throw new WebException($"连接 {StallTimeoutMs / 1000} 秒没有数据，判定为断流", WebExceptionStatus.Timeout); }
                            if (read <= 0) break;
                            await target.WriteAsync(buffer, 0, read, readCts.Token).ConfigureAwait(false);
                            written += read;
                            Interlocked.Add(ref inFlightBytes, read);
                            Interlocked.Add(ref sessionBytes, read);
                            ReportProgress(force: false);
                            if (++chunksSinceReset >= 16) { chunksSinceReset = 0; readCts.CancelAfter(StallTimeoutMs); }
                        }
                        // A body that ends early leaves the range incomplete and throws, so the
                        // delta fails before its block verification.
                        if (written != length) throw new IOException($"区间大小不符：期望 {length:N0} 字节，实际 {written:N0}");
                        return written;
                    }
                }
            }
        }
    }
}
