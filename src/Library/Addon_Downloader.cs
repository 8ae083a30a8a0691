/*
 * Downloads addons and installs them, either as whole zip packs fetched into a temp folder or file
 * by file straight into the addon folder. Prepare turns addon metadata into a list of download
 * entries and a byte total, and must run before Start. Start copies that list and, on a background
 * task, first runs the archive groups, one download per distinct temp path with at most three at
 * once, then runs four workers that drain the per-file queue. All of them share one HttpClient and
 * one cancellation token, and they add to the byte and file counters through Interlocked.
 * Progress, completion and stop events are posted to the SynchronizationContext captured at
 * construction; on failure or cancel, partial files are removed and per-file backups restored
 * first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuateRix.Library;

namespace QuateRix.Library
{
    /// <summary>
    /// <para>插件包（压缩包）+ 单文件回退的并发下载器。</para>
    /// <para>设计要点：</para>
    /// <para>1. 整包先落到 %TEMP%，等下载与 MD5 校验都通过后才动插件目录；解压前备份已有目录，失败会尽量回滚。</para>
    /// <para>2. 有 <see cref="Newton_Main.AddonArchive"/> 包元数据时整包下载；没有则逐文件下载。</para>
    /// <para>3. 进度采用字节级，附带已完成文件数。</para>
    /// </summary>
    class Addon_Downloader
    {
        /// <summary>
        /// Number of worker tasks that drain the per-file queue; archive groups use their own cap
        /// of three.
        /// </summary>
        private const int ParallelDownloads = 4;
        /// <summary>
        /// Each entry gets up to three tries, and each try restarts the file from byte zero.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// Used both as the FileStream buffer and as the read buffer: 131072 bytes.
        /// </summary>
        private const int BufferSize = 128 * 1024;
        /// <summary>读取流时超过这个时间没收到任何数据就判超时（卡死兜底）</summary>
        private const int StallTimeoutMs = 60000;
        /// <summary>进度回调节流（毫秒），避免 UI 抖动</summary>
        private const int ProgressIntervalMs = 200;

        /// <summary>
        /// Captured in the constructor, so an instance built on the UI thread raises its events
        /// there; when null, events run on the worker thread.
        /// </summary>
        private readonly SynchronizationContext pContext;
        /// <summary>
        /// Filled by Prepare; Start runs a copy, while ReportProgress still reads its count as
        /// FilesTotal.
        /// </summary>
        private readonly List<Download_Entry> pEntries = new List<Download_Entry>();
        private CancellationTokenSource pCancel;
        /// <summary>
        /// Shared by every worker and changed only through Interlocked; it can go down when a retry
        /// takes back bytes from a failed attempt.
        /// </summary>
        private long pBytesDone;
        /// <summary>
        /// Counts finished per-file entries and installed pack entries, one per addon, not per pack
        /// download.
        /// </summary>
        private int pFilesDone;
        /// <summary>
        /// UTC ticks of the last posted progress event, used to throttle reports.
        /// </summary>
        private long pLastReportTicks;

        public event EventHandler<AddonProgressEventArgs> ProgressChangedEvent;
        public event EventHandler CompletedEvent;
        public event EventHandler<string> StoppedEvent;

        public Addon_Downloader()
        {
            this.pContext = SynchronizationContext.Current;
        }

        /// <summary>本次待下载的总字节数</summary>
        public long TotalSize { get; private set; }

        /// <summary>已下载的总字节数（线程安全的快照）</summary>
        public long TotalSizeDownloaded => Interlocked.Read(ref this.pBytesDone);

        /// <summary>本次涉及的插件数量</summary>
        public int AddonCount { get; private set; }

        /// <summary>计划是否全部走整包 .zip 模式</summary>
        public bool IsArchiveMode { get; private set; }

        /// <summary>是否由用户主动停止</summary>
        public bool StopRequested { get; private set; }

        /// <summary>处理单个插件；如果带 archive 字段，按压缩包流程；否则按逐文件流程</summary>
        public void Prepare(Newton_Main.AddonsListResponse addon)
        {
            // Wraps the single addon in an array; a null addon is then skipped by the loop.
            this.Prepare(new[] { addon });
        }

        /// <summary>
        /// 批量准备一组插件。同一个压缩包 URL 只下载一次，解压时按插件逐个安装。
        /// </summary>
        public void Prepare(IEnumerable<Newton_Main.AddonsListResponse> addons)
        {
            // State is reset before the null check, so Prepare(null) leaves an empty plan and
            // Start then returns false.
            this.pEntries.Clear();
            this.pFilesDone = 0;
            this.AddonCount = 0;
            Interlocked.Exchange(ref this.pBytesDone, 0L);
            this.TotalSize = 0;
            this.StopRequested = false;
            this.IsArchiveMode = false;
            if (addons == null) return;

            // Runs once per Prepare, before any of this run's backups are made.
            Addon_Handler.CleanupBackups(Addon_Handler.GetAddonsRoot());

            // 同压缩包 URL 可能出现在多个插件元素里；总大小只按临时包路径计一次
            Dictionary<string, long> seenPacks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            foreach (Newton_Main.AddonsListResponse addon in addons)
            {
                // Null or nameless addons are skipped and are not counted in AddonCount.
                if (addon == null || string.IsNullOrWhiteSpace(addon.Name)) continue;
                this.AddonCount++;

                Newton_Main.AddonArchive archive = addon.Archive;
                if (archive != null && !string.IsNullOrWhiteSpace(archive.DownloadUrl))
                {
                    // The temp path is derived from the URL alone, so addons that share a pack URL
                    // share the same Target.
                    string downloadTarget = GetArchiveTempPath(archive.DownloadUrl);

                    // A pack adds to TotalSize once: two addons on one 10 MB pack add 10 MB, not
                    // 20, yet each still gets its own entry.
                    if (!seenPacks.ContainsKey(downloadTarget))
                    {
                        seenPacks[downloadTarget] = archive.Size;
                        this.TotalSize += archive.Size;
                    }

                    // Each addon keeps its own entry with its name and version, so the shared pack
                    // is installed once per addon after a single download.
                    this.pEntries.Add(new Download_Entry
                    {
                        Url = archive.DownloadUrl,
                        Target = downloadTarget,
                        Size = archive.Size,
                        Addon = addon.Name,
                        IsArchive = true,
                        AddonVersion = addon.Version,
                        ArchiveMD5 = archive.MD5Hash,
                        ArchiveSize = archive.Size
                    });
                }
                else
                {
                    // The per-file path backs up the existing folder now, before any download,
                    // even if no file entry follows; RestorePerFileBackups puts it back if the run
                    // fails or is cancelled.
                    Addon_Handler.BackupExistingAddon(addon.Name);
                    if (addon.Files != null)
                    {
                        foreach (Newton_Main.AddonFile file in addon.Files)
                        {
                            if (file == null || string.IsNullOrWhiteSpace(file.DownloadUrl)) continue;
                            // An empty target skips the file, and its size is then left out of
                            // TotalSize.
                            string target = Addon_Handler.GetAddonFileTarget(addon.Name, file.LocalTarget);
                            if (string.IsNullOrEmpty(target)) continue;

                            Download_Entry entry = new Download_Entry
                            {
                                Url = file.DownloadUrl,
                                Target = target,
                                Size = file.Size,
                                Addon = addon.Name
                            };

                            this.pEntries.Add(entry);
                            // A size of 0 is accepted; the size check after download is then
                            // skipped.
                            this.TotalSize += file.Size;
                        }
                    }
                }
            }

            // True only with at least one entry and every entry an archive; a mixed plan gives
            // false.
            this.IsArchiveMode = this.pEntries.Count > 0 && this.pEntries.All(entry => entry.IsArchive);
        }

        public bool Start()
        {
            // With nothing prepared, no task starts and no event is raised.
            if (this.pEntries.Count == 0) return false;

            // Each Start makes a new token source; Stop cancels whichever one the latest Start
            // created.
            this.pCancel = new CancellationTokenSource();
            this.StopRequested = false;

            List<Download_Entry> entries = new List<Download_Entry>(this.pEntries);
            ConcurrentQueue<Download_Entry> queue = new ConcurrentQueue<Download_Entry>(entries.Where(entry => !entry.IsArchive));
            // Grouped by temp path, case-insensitively as in Prepare, so each group is one
            // download shared by all addons that use that pack.
            List<List<Download_Entry>> archiveGroups = entries.Where(entry => entry.IsArchive).GroupBy(entry => entry.Target, StringComparer.OrdinalIgnoreCase).Select(group => group.ToList()).ToList();
            CancellationToken token = this.pCancel.Token;

            // Runs without being awaited: Start returns true at once, and the outcome arrives only
            // through StoppedEvent or CompletedEvent.
            Task.Run(async () =>
            {
                string error = null;
                try
                {
                    using (HttpClient client = CreateClient())
                    {
                        if (archiveGroups.Count > 0)
                        {
                            // Between one and three packs run at once: 5 groups give 3 concurrent,
                            // 1 group gives 1.
                            int packParallel = Math.Min(3, Math.Max(1, archiveGroups.Count));
                            using (SemaphoreSlim packGate = new SemaphoreSlim(packParallel))
                            {
                                List<Task> packWorkers = new List<Task>();
                                foreach (List<Download_Entry> group in archiveGroups)
                                {
                                    packWorkers.Add(Task.Run(async () =>
                                    {
                                        // If the token is cancelled while waiting, this throws
                                        // before the try, so Release is not called for a slot
                                        // never taken.
                                        await packGate.WaitAsync(token).ConfigureAwait(false);
                                        try { await this.InstallArchiveGroupAsync(client, group, token).ConfigureAwait(false); }
                                        finally { packGate.Release(); }
                                    }));
                                }
                                // Waits for every group, then rethrows the first failure, which
                                // skips the per-file queue below.
                                await Task.WhenAll(packWorkers).ConfigureAwait(false);
                            }
                        }

                        // Per-file downloads start only after all archive groups have finished.
                        if (!queue.IsEmpty)
                        {
                            List<Task> workers = new List<Task>();
                            for (int index = 0; index < ParallelDownloads; index++)
                            {
                                // The workers share one queue; a worker whose download throws
                                // stops, and the others keep draining.
                                workers.Add(Task.Run(() => this.WorkerLoopAsync(client, queue, token)));
                            }
                            await Task.WhenAll(workers);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // This text is also the marker that the code below compares against to tell a
                    // cancel from a failure.
                    error = "已取消";
                }
                catch (Exception err)
                {
                    // The first exception's message becomes the text passed to StoppedEvent.
                    error = err.Message;
                    Logger.Log("Addon_Downloader 失败: " + err.Message);
                }

                // A failure and a cancel both remove the .part files and put back the per-file
                // backups. Only the message passed to StoppedEvent differs.
                if (error != null && error != "已取消")
                {
                    this.DeletePartialFiles(entries);
                    RestorePerFileBackups(entries);
                    Post(() => this.StoppedEvent?.Invoke(this, error));
                }
                else if (error == "已取消")
                {
                    this.DeletePartialFiles(entries);
                    RestorePerFileBackups(entries);
                    Post(() => this.StoppedEvent?.Invoke(this, "已取消"));
                }
                else
                {
                    // Reached only when no exception escaped, so every entry was downloaded or
                    // installed.
                    Logger.Log("AddOns: 下载完成，共 " + this.pFilesDone + " 个文件 / " + this.TotalSize + " 字节");
                    Post(() => this.CompletedEvent?.Invoke(this, EventArgs.Empty));
                }
            });

            return true;
        }

        /// <summary>停止当前下载</summary>
        public void Stop()
        {
            // Set even before any Start; pCancel is null until then and the call does nothing
            // more.
            this.StopRequested = true;
            try
            {
                // Any exception from Cancel is swallowed, so Stop never throws to its caller.
                this.pCancel?.Cancel();
            }
            catch
            {
            }
        }

        // ---------- HTTP ----------
        private static HttpClient CreateClient()
        {
            // Eight connections per server cover the four file workers plus up to three pack
            // downloads, seven in all.
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                MaxConnectionsPerServer = 8
            };
            HttpClient client = new HttpClient(handler)
            {
                // 不设总超时：大文件慢速环境下靠 StallTimeoutMs 的无数据检测判超时
                Timeout = Timeout.InfiniteTimeSpan
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CoA-Launcher");
            return client;
        }

        private async Task WorkerLoopAsync(HttpClient client, ConcurrentQueue<Download_Entry> queue, CancellationToken token)
        {
            // The token is checked before each dequeue; a download already in progress sees the
            // cancel through its own token.
            while (!token.IsCancellationRequested && queue.TryDequeue(out Download_Entry entry))
            {
                // An exception ends this worker's loop, and the entry is not counted.
                await this.DownloadFileAsync(client, entry, token).ConfigureAwait(false);
                Interlocked.Increment(ref this.pFilesDone);
                Logger.Log("AddOns: 已下载 " + entry.Target);
            }
        }

        private async Task DownloadFileAsync(HttpClient client, Download_Entry entry, CancellationToken token)
        {
            string directory = Path.GetDirectoryName(entry.Target);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // Data goes to a .part file that is renamed only after the size check, so Target is
            // replaced only by a whole file.
            string partPath = entry.Target + ".part";
            Exception lastError = null;

            // Bytes this entry has added to pBytesDone in the current attempt, so a retry can take
            // them back.
            long attemptBytes = 0;
            for (int attempt = 1; attempt <= MaxAttempts && !token.IsCancellationRequested; attempt++)
            {
                try
                {
                    // Removes a .part left by an earlier attempt or run.
                    DeleteFile(partPath);
                    // Each attempt starts again from byte zero, so the bytes that the failed one
                    // counted are taken back out.
                    Interlocked.Add(ref this.pBytesDone, -attemptBytes);
                    attemptBytes = 0;

                    // The linked source is cancelled either by the user's token or by the stall
                    // timer.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, entry.Url))
                    using (CancellationTokenSource stallCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token).ConfigureAwait(false))
                    {
                        // A non-success status is caught by the general catch below and retried
                        // like any other error.
                        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
                        stallCts.CancelAfter(StallTimeoutMs);

                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream file = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                        {
                            byte[] buffer = new byte[BufferSize];
                            int read;
                            // Each read uses the stall token; a read returning 0 ends the loop.
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, stallCts.Token).ConfigureAwait(false)) > 0)
                            {
                                await file.WriteAsync(buffer, 0, read, stallCts.Token).ConfigureAwait(false);
                                Interlocked.Add(ref this.pBytesDone, read);
                                attemptBytes += read;
                                stallCts.CancelAfter(StallTimeoutMs); // 收到数据就重置无数据计时器
                                this.ReportProgress();
                            }
                        }
                    }

                    // Example: expected 1000 bytes but 900 arrived, so an IOException is thrown
                    // and the attempt is retried.
                    if (entry.Size > 0 && new FileInfo(partPath).Length != entry.Size)
                    {
                        throw new IOException($"文件大小不一致（期望 {entry.Size} 字节）");
                    }

                    // The rename needs the old file gone, since File.Move does not overwrite.
                    if (File.Exists(entry.Target)) File.Delete(entry.Target);
                    File.Move(partPath, entry.Target);
                    return;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // 不是用户停止，而是无数据计时器触发
                    lastError = new IOException("下载卡住超过 " + (StallTimeoutMs / 1000) + " 秒");
                    // The stall case is logged and the loop continues to the next attempt.
                    Logger.Log($"AddOns: 下载超时，重试 {attempt}/{MaxAttempts}: {entry.Url}");
                }
                catch (Exception err)
                {
                    // Once the user has cancelled, any error becomes a cancel, so no retry follows
                    // and Start reports "已取消".
                    if (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(token); // 用户主动停止
                    }
                    lastError = err;
                    Logger.Log($"AddOns: 下载失败，重试 {attempt}/{MaxAttempts}: {entry.Url} ({err.Message})");
                }
            }

            // After the last attempt the .part is removed and an IOException carrying the last
            // error is thrown to the caller.
            DeleteFile(partPath);
            throw new IOException("下载 " + entry.Url + " 失败：" + (lastError == null ? "未知原因" : lastError.Message));
        }

        /// <summary>按压缩包 URL 生成 %TEMP% 下的临时包路径（同一 URL 得到同一路径）</summary>
        private static string GetArchiveTempPath(string archiveUrl)
        {
            string name;
            using (MD5 md5 = MD5.Create())
            {
                // A null URL hashes as an empty string.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(archiveUrl ?? string.Empty));
                // The name is "pack-" plus the first 12 hex digits of the URL's MD5 in lower case,
                // so the same URL always gives the same file.
                name = "pack-" + BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 12).ToLowerInvariant();
            }
            string directory = Path.Combine(Path.GetTempPath(), "coa-addons");
            // Created on every call; an existing folder is left as it is.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, name + ".zip");
        }

        private async Task InstallArchiveGroupAsync(HttpClient client, List<Download_Entry> group, CancellationToken token)
        {
            // Every entry in the group has the same Url and Target, so the first one drives the
            // download and its Size drives the size check.
            Download_Entry first = group[0];
            try
            {
                await this.DownloadFileAsync(client, first, token).ConfigureAwait(false);

                // MD5 is checked only when the server gave a hash; the comparison trims and
                // ignores case, and a null local hash counts as a mismatch.
                string expected = (first.ArchiveMD5 ?? string.Empty).Trim();
                if (expected.Length > 0)
                {
                    string actual = await Extensions.GetLocalFileMD5HashAsync(first.Target).ConfigureAwait(false);
                    if (actual == null || !string.Equals(actual.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("压缩包校验失败（MD5 与服务端清单不一致）");
                    }
                }

                string addonsRoot = Addon_Handler.GetAddonsRoot();
                if (string.IsNullOrEmpty(addonsRoot))
                {
                    throw new IOException("找不到 Interface/AddOns 目录（游戏路径未设置？）");
                }

                // Failures are collected so one bad addon does not stop the others in the same
                // pack; they are thrown together, joined by "；", after the loop.
                List<string> failures = new List<string>();
                foreach (Download_Entry entry in group)
                {
                    // Cancellation is checked between addons, not during an extraction.
                    if (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(token);
                    }
                    try
                    {
                        InstallOneFromPack(entry, addonsRoot);
                        // Counted per addon installed, matching the entry count used as
                        // FilesTotal.
                        Interlocked.Increment(ref this.pFilesDone);
                        this.ReportProgress();
                        Logger.Log("AddOns: 已安装压缩包 " + entry.Addon);
                    }
                    catch (Exception err)
                    {
                        failures.Add(entry.Addon + "：" + err.Message);
                        Logger.Log("AddOns: 解压 " + entry.Addon + " 失败 - " + err.Message);
                    }
                }

                if (failures.Count > 0)
                {
                    throw new IOException(string.Join("；", failures.ToArray()));
                }
            }
            finally
            {
                // The temp pack is deleted on success and on failure alike, since every addon in
                // the group has already been extracted from it.
                DeleteFile(first.Target);
            }
        }

        /// <summary>从已下载的压缩包安装一个插件：先备份涉及的目录，解压失败时清理并恢复备份</summary>
        private static void InstallOneFromPack(Download_Entry entry, string addonsRoot)
        {
            // An empty folder from GetAddonFolder means the name was refused, before anything on
            // disk is touched.
            if (string.IsNullOrEmpty(Addon_Handler.GetAddonFolder(entry.Addon)))
            {
                throw new IOException("插件名不合法：" + entry.Addon);
            }

            // Reading and checking folder names happens before any backup, so a bad path throws
            // with nothing yet changed.
            List<string> topFolders = ReadArchiveTopFolders(entry.Target);
            if (topFolders.Count == 0)
            {
                throw new IOException("压缩包里没有可解出的目录");
            }

            List<string> backups = new List<string>();
            try
            {
                foreach (string folder in topFolders)
                {
                    string path = Path.Combine(addonsRoot, folder);
                    // Only folders whose backup succeeded are recorded, so only those are restored
                    // or deleted later.
                    if (Directory.Exists(path) && Addon_Handler.BackupDirectory(path)) backups.Add(path);
                }

                // The addon's own folder is also backed up when it is not already one of the
                // pack's top folders.
                string ownFolder = Addon_Handler.GetAddonFolder(entry.Addon);
                if (!string.IsNullOrEmpty(ownFolder)
                    && Directory.Exists(ownFolder)
                    && !backups.Exists(item => string.Equals(item, ownFolder, StringComparison.OrdinalIgnoreCase))
                    && Addon_Handler.BackupDirectory(ownFolder))
                {
                    backups.Add(ownFolder);
                }

                // The whole pack is extracted for each addon, so a pack shared by two addons is
                // extracted twice, and the second pass backs up what the first just wrote.
                ExtractArchive(entry.Target, addonsRoot);
                Addon_Handler.WriteStamp(entry.Addon, entry.AddonVersion, entry.ArchiveMD5, entry.ArchiveSize, topFolders);

                // Backups are dropped only after both extraction and the stamp have succeeded.
                foreach (string backup in backups) Addon_Handler.DeleteDirectoryBackup(backup);
            }
            catch
            {
                // On any failure, each top folder, even one only partly written, is deleted, then
                // the backups are restored and the error is rethrown.
                foreach (string folder in topFolders) TryDeleteDirectory(Path.Combine(addonsRoot, folder));
                foreach (string backup in backups) Addon_Handler.RestoreDirectoryBackup(backup);
                throw;
            }
        }

        /// <summary>读出压缩包里所有文件所在的顶层文件夹名</summary>
        private static List<string> ReadArchiveTopFolders(string zipPath)
        {
            List<string> folders = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry zipEntry in archive.Entries)
                {
                    // Backslashes become slashes and leading slashes are dropped, so entry names
                    // are compared in one form.
                    string name = (zipEntry.FullName ?? string.Empty).Replace('\\', '/').TrimStart('/');
                    // Directory entries and empty names carry no file and are skipped.
                    if (name.Length == 0 || name.EndsWith("/", StringComparison.Ordinal)) continue;

                    int slash = name.IndexOf('/');
                    // A file at the pack root adds no folder: "readme.txt" is skipped, while
                    // "MyAddon/x.lua" yields "MyAddon".
                    if (slash <= 0) continue;

                    string top = name.Substring(0, slash);
                    // A ":" is refused here as in ExtractArchive, so a drive name such as "C:"
                    // never becomes a rooted folder that the rollback would delete.
                    if (top == "." || top == ".." || top.IndexOf(':') >= 0)
                    {
                        throw new IOException("压缩包内含非法路径：" + name);
                    }
                    // Duplicates are compared ignoring case, and the first spelling seen is kept.
                    if (!folders.Exists(item => string.Equals(item, top, StringComparison.OrdinalIgnoreCase))) folders.Add(top);
                }
            }
            return folders;
        }

        /// <summary>把压缩包解到插件根目录，拒绝越界路径</summary>
        private static void ExtractArchive(string zipPath, string addonsRoot)
        {
            // The full path without a trailing backslash is the base for every target.
            string root = Path.GetFullPath(addonsRoot).TrimEnd('\\');
            int extracted = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry zipEntry in archive.Entries)
                {
                    string name = (zipEntry.FullName ?? string.Empty).Replace('\\', '/').TrimStart('/');
                    if (name.Length == 0 || name.EndsWith("/", StringComparison.Ordinal)) continue;

                    string[] parts = name.Split('/');
                    foreach (string part in parts)
                    {
                        // An empty segment, as in "a//b", is refused along with ".", ".." and any
                        // colon.
                        if (part.Length == 0 || part == "." || part == ".." || part.IndexOf(':') >= 0)
                        {
                            throw new IOException("压缩包内含非法路径：" + name);
                        }
                    }

                    string target = Path.Combine(new[] { root }.Concat(parts).ToArray());
                    // A second check on the combined path, after the per-segment check.
                    if (!Extensions.IsPathInsideDirectory(root, target))
                    {
                        throw new IOException("压缩包路径越界：" + name);
                    }

                    string directory = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);

                    // Existing files are overwritten.
                    zipEntry.ExtractToFile(target, true);
                    extracted++;
                }
            }

            if (extracted == 0)
            {
                throw new IOException("压缩包是空的");
            }
        }

        // ---------- 进度 ----------
        private void ReportProgress()
        {
            // Progress is throttled: a call 150 ms after the last report returns early, while one
            // at 250 ms posts.
            long now = DateTime.UtcNow.Ticks;
            if ((now - Interlocked.Read(ref this.pLastReportTicks)) / TimeSpan.TicksPerMillisecond < ProgressIntervalMs)
            {
                return;
            }
            Interlocked.Exchange(ref this.pLastReportTicks, now);

            AddonProgressEventArgs args = new AddonProgressEventArgs
            {
                BytesReceived = this.TotalSizeDownloaded,
                TotalBytes = this.TotalSize,
                Percentage = this.TotalSize > 0 ? (int)Math.Min(100, this.TotalSizeDownloaded * 100 / this.TotalSize) : 0,
                FilesDone = this.pFilesDone,
                FilesTotal = this.pEntries.Count
            };

            Post(() => this.ProgressChangedEvent?.Invoke(this, args));
        }

        private void DeletePartialFiles(List<Download_Entry> entries)
        {
            // Every entry, archive or per-file, has its possible .part removed.
            foreach (Download_Entry entry in entries) DeleteFile(entry.Target + ".part");
        }

        /// <summary>A per-file download that did not finish puts back the folder that Prepare backed up.</summary>
        private static void RestorePerFileBackups(List<Download_Entry> entries)
        {
            // Only per-file addons are restored here, each name once; archive installs roll back
            // inside InstallOneFromPack.
            foreach (string addon in entries.Where(entry => !entry.IsArchive).Select(entry => entry.Addon).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Addon_Handler.RestoreAddonBackup(addon);
            }
        }

        private static void DeleteFile(string path)
        {
            try
            {
                // Errors are logged, not thrown, so cleanup loops keep going.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception error)
            {
                Logger.Log("AddOns: 删除临时文件失败 " + path + " - " + error.Message);
            }
        }

        /// <summary>清理整包解压失败后留下的半成品目录</summary>
        private static void TryDeleteDirectory(string path)
        {
            // A missing path is not an error.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception error)
            {
                Logger.Log("AddOns: 清理解压残留失败 (" + path + "): " + error.Message);
            }
        }

        private void Post(Action action)
        {
            // With a context, the action is queued and Post returns at once; without one, it runs
            // inline on the calling thread.
            if (this.pContext != null) this.pContext.Post(_ => action(), null); else action();
        }

        /// <summary>
        /// For archive entries Size and ArchiveSize hold the same pack size; AddonVersion,
        /// ArchiveMD5 and ArchiveSize are left unset for per-file entries.
        /// </summary>
        private class Download_Entry
        {
            public string Url;
            public string Target;
            public long Size;
            public string Addon;
            public bool IsArchive;
            public string AddonVersion;
            public string ArchiveMD5;
            public long ArchiveSize;
        }
    }
}
