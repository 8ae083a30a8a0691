/*
 * Runs the launcher's main window. Construction fills the version chip, the hero area and the
 * realmlist address, then either asks for a game path or checks the client for updates. The Loaded
 * handler detects the game folder, loops the background video, runs the launcher self-update
 * check, starts addon auto-update and opens the home page. All client updates go through one
 * Game_Updater: CheckForUpdates asks it for a file list, StartAutomaticUpdate or the update button
 * start it through BeginGameUpdate, and its progress, completed and stopped events drive the
 * download bar and swap the Play, Update and Cancel buttons. The flags isCheckingGame,
 * isUpdatingGame and addonsAutoUpdateRunning are shared guards that keep the check, the client
 * download and the addon download from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuateRix.Library;
using QuateRix.Languages;
using QuateRix.Properties;
using Newtonsoft.Json;
using HtmlAgilityPack;
using QuateRix.Elements.Popups;
using Path = System.IO.Path;


namespace QuateRix
{
    public partial class Launcher : Window
    {
        /// <summary>
        /// Raised once, by LoadLauncherData, after the realmlist address has been requested; the
        /// bool argument is IsDataLoaded, which is already true at that point.
        /// </summary>
        public event EventHandler<bool> OnDataLoaded;
        /// <summary>
        /// True while a client download is active. StartAutomaticUpdate and BeginGameUpdate set it;
        /// the completed handler, the stopped handler and the cancel button clear it. Checks and
        /// addon updates refuse to start while it is set.
        /// </summary>
        public bool isUpdatingGame = false;

        /// <summary>
        /// The only updater instance. The check, automatic and manual paths all share it, so its
        /// file list, PendingDownloadCount and running state carry over from one run to the next.
        /// </summary>
        private Library.Game_Updater gameUpdater = new Library.Game_Updater();
        /// <summary>
        /// Set as soon as an automatic download is attempted and never cleared in this class.
        /// Automatic downloads therefore start at most once per launcher session; after that only
        /// the update button starts one.
        /// </summary>
        private bool autoUpdateAttempted = false;
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// True only while CheckForUpdates waits for the updater's file list.
        /// </summary>
        public bool isCheckingGame = false;
        /// <summary>
        /// Set around the programmatic IsChecked assignment so checkBoxHDTextures_Click ignores
        /// that change.
        /// </summary>
        private bool suppressHdToggle;
        /// <summary>
        /// While true, UpdateStatusBar shows the launcher self-update banner instead of the client
        /// status.
        /// </summary>
        private bool launcherSelfUpdating;
        /// <summary>
        /// Stays true for as long as an addon downloader is alive. OnAddonsAutoUpdateDone or
        /// OnAddonsAutoUpdateStopped clears it, so a second addon pass cannot start in the
        /// meantime.
        /// </summary>
        private bool addonsAutoUpdateRunning = false;
        private Library.Addon_Downloader addonsAutoUpdater;
        /// <summary>
        /// Makes sure the "launcher version required" dialog appears at most once per session, even
        /// though the version rejection is logged on every check.
        /// </summary>
        private bool launcherVersionPromptShown = false;

        public Launcher()
        {
            InitializeComponent();
            DisableHomePageScrollBars();
            // LoadLauncherData is async void, so the constructor returns at its first await and
            // the rest runs alongside Window_Loaded.
            LoadLauncherData();
        }

        private void DisableHomePageScrollBars()
        {
            // The home page hosts its content in a ScrollViewer. Disabling both bars keeps the
            // hero area fixed in size.
            if (pageHome.Content is ScrollViewer hero)
            {
                hero.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                hero.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window registers itself as MainWindow first because ShowLauncherVersionRequired
            // looks the launcher up through Application.Current.MainWindow.
            Application.Current.MainWindow = this;
            Library.Animations.FadeIn(this, 300);

            // Path detection runs first so that a game folder found next to the launcher is saved
            // before the rest of this handler runs.
            EnsureGamePathDetected();
            Game_Handler.EnsureRealmlistFiles();
            // The video is written to a cache folder under local application data. If that returns
            // null or empty, Source keeps whatever it had and Play is still called.
            string cachedBackgroundVideo = Embedded_Files.EnsureCachedFile(
                "background.mp4",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeRen Launcher", "cache"));
            if (!string.IsNullOrEmpty(cachedBackgroundVideo))
            {
                homeBackgroundVideo.Source = new Uri(cachedBackgroundVideo, UriKind.Absolute);
            }
            homeBackgroundVideo.Play();

            // 先更新启动器自身，避免引擎用旧协议/旧功能更新客户端
            await CheckLauncherSelfUpdateAsync();
            // Not awaited, so addon updating runs in the background. It returns early while a
            // client check or download is running, and CheckForUpdates calls it again once no
            // client update is needed.
            AutoUpdateAddonsAsync();

            // Click 事件跳转到首页页面
            RoutedEventArgs routedEventArgs = new RoutedEventArgs(Button.ClickEvent);
            // A synthetic Click on the left-menu home button goes through btnNav_Click. That loads
            // the home page and disables the top home button as well.
            lmButtonHome.RaiseEvent(routedEventArgs);

            StartContentRefreshTimer();
        }

        private DispatcherTimer contentRefreshTimer;
        private bool isPageTransitioning;

        private void StartContentRefreshTimer()
        {
            // Calling this again returns at once, so only one refresh timer ever exists.
            if (contentRefreshTimer != null)
            {
                return;
            }

            // Every ten minutes only the visible pages are refreshed. Hidden pages fetch again
            // when they are next loaded.
            contentRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            contentRefreshTimer.Tick += (s, e) => RefreshVisibleContent();
            contentRefreshTimer.Start();
        }

        private void RefreshVisibleContent()
        {
            // Errors are logged here so a failed refresh does not escape the timer tick.
            try
            {
                if (pageHome != null && pageHome.Visibility == Visibility.Visible)
                {
                    pageHome.RefreshArticles();
                    LoadHeroNews();
                }

                if (pageChangelogs != null && pageChangelogs.Visibility == Visibility.Visible)
                {
                    pageChangelogs.RefreshChangelogs();
                }
            }
            catch (Exception ex)
            {
                Library.Logger.Log("定时刷新内容失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 启动器自检更新（委托给 Launcher_Updater，独立于游戏路径）。
        /// 需要更新时显示提示并在 0.8s 后应用，非阻塞。
        /// </summary>
        private async Task CheckLauncherSelfUpdateAsync()
        {
            try
            {
                if (Settings.Default.DisableLauncherUpdates)
                {
                    Logger.Log("启动器自检更新已通过设置禁用，跳过");
                    return;
                }

                // When no update is needed, nothing changes and startup continues normally.
                if (!await Library.Launcher_Updater.RequiresUpdate())
                {
                    return;
                }

                // The flag is set before the 800 ms delay so the status bar has time to show the
                // banner before StartUpdate runs.
                launcherSelfUpdating = true;
                UpdateStatusBar();

                // 先让界面渲染出「更新启动器」提示，再启动后台更新器（它会关闭并重启启动器）
                await Task.Delay(800);
                Library.Launcher_Updater.StartUpdate();
            }
            catch (Exception ex)
            {
                // If the check or start throws, the banner is withdrawn and the launcher keeps
                // running on its current version.
                launcherSelfUpdating = false;
                UpdateStatusBar();
                Logger.Log("启动器自检更新失败（已跳过）: " + ex.Message);
            }
        }

        private void homeBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // 优雅循环：从头重播
            homeBackgroundVideo.Position = TimeSpan.Zero;
            // Seeking back to zero on MediaEnded and calling Play again makes the video loop
            // without end.
            homeBackgroundVideo.Play();
        }

        private void homeBackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Logger.Log("背景视频加载失败: " + (e.ErrorException == null ? "未知错误" : e.ErrorException.Message));
        }

        /// <summary>
        /// The order matters. The version chip and hero are filled first, the realmlist address is
        /// awaited, and only then is IsDataLoaded raised. RefreshPlayState then either opens the
        /// path dialog or starts the client check.
        /// </summary>
        private async void LoadLauncherData()
        {
            navVersionChip.Text = "v" + Newton_Main.LauncherVersionHeader;
            InitializeHomeHero();
            await LoadRealmlistAddress();
            Game_Handler.EnsureRealmlistFiles();

            IsDataLoaded = true;
            OnDataLoaded?.Invoke(this, this.IsDataLoaded);

            // RefreshPlayState triggers CheckForUpdates. UpdateStatusBar and LoadHeroNews run
            // right after, without waiting for that check to finish.
            RefreshPlayState();
            UpdateStatusBar();
            LoadHeroNews();
        }

        /// <summary>
        /// 校验客户端（兼容旧调用）。
        /// 不再每次弹窗确认更新，而是检测到更新后自动开始增量下载。
        /// </summary>
        public async void CheckForUpdates()
        {
            // This is the re-entry guard. The method is async void, so callers cannot await it and
            // may call it while a check or a download is already under way.
            if (isUpdatingGame || isCheckingGame)
            {
                return;
            }

            Game_Handler.EnsureRealmlistFiles();
            // Play is disabled for the length of the check. It is enabled again below whatever the
            // outcome, because the catch swallows errors.
            btnPlay.IsEnabled = false;
            isCheckingGame = true;
            UpdateStatusBar();

            bool needUpdate = false;
            try
            {
                // UpdateList returns true when the server's file list differs from the local
                // files.
                needUpdate = await gameUpdater.UpdateList();

                // When the server rejected the launcher's version, the list result is discarded.
                // The version dialog is shown instead and the Play button stays visible.
                if (Newton_Main.LastRequestVersionRejected)
                {
                    ShowLauncherVersionRequired();
                    needUpdate = false;
                }

                if (needUpdate)
                {
                    btnPlay.Visibility = Visibility.Collapsed;
                    btnUpdate.Visibility = Visibility.Visible;
                    btnCancelUpdate.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnUpdate.Visibility = Visibility.Collapsed;
                    btnCancelUpdate.Visibility = Visibility.Collapsed;
                    btnPlay.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Library.Logger.Log("校验客户端失败: " + ex.Message);
            }

            // This always runs, after success or a logged failure, so the check never leaves Play
            // disabled or isCheckingGame stuck at true.
            btnPlay.IsEnabled = true;
            isCheckingGame = false;
            UpdateStatusBar();

            // After a completed download, OnGameUpdateCompleted runs this check again. If files
            // still differ, StartAutomaticUpdate returns because autoUpdateAttempted is set, so
            // the Update button stays visible for the user to press.
            if (needUpdate)
            {
                // 发现更新：自动开始下载，不再弹窗询问玩家
                StartAutomaticUpdate();
            }
            else
            {
                AutoUpdateAddonsAsync();
            }
        }

        /// <summary>
        /// 自动增量更新：只下载服务端文件与本地存在的差异。
        /// 不依赖玩家点击或回应确认窗口。
        /// </summary>
        private void StartAutomaticUpdate()
        {
            try
            {
                // The guards are checked in a fixed order: a download already running, an earlier
                // automatic attempt, then an engine that is still shutting down. Any of them skips
                // this attempt.
                if (isUpdatingGame)
                {
                    return;
                }

                if (autoUpdateAttempted)
                {
                    // 本轮启动已经自动更新过一次，避免反复触发（例如更新仍失败时）
                    return;
                }

                if (gameUpdater.IsEngineRunning)
                {
                    Logger.Log("上一轮更新还在收尾，本次自动更新跳过");
                    return;
                }

                // The flag is set before the attempt, so a download that fails to start is not
                // retried automatically in this session.
                autoUpdateAttempted = true;
                Logger.Log("检测到客户端更新（" + gameUpdater.TotalSizeToDownload.SizeSuffix(2) + "），自动开始更新");
                // isUpdatingGame is raised before the game is killed and the engine started, which
                // blocks concurrent checks. It is cleared again if BeginGameUpdate reports that
                // the engine did not start.
                isUpdatingGame = true;

                // Any running game process with the configured name is closed before client files
                // are replaced.
                Game_Handler.KillProcess(Settings.Default.WoWProcessName);

                if (BeginGameUpdate())
                {
                    Logger.Log("自动更新已开始（无需玩家确认）");
                }
                else
                {
                    isUpdatingGame = false;
                }
            }
            catch (Exception ex)
            {
                isUpdatingGame = false;
                Logger.Log("自动更新启动失败（已跳过）: " + ex.Message);
            }
        }

        private async Task LoadRealmlistAddress()
        {
            try
            {
                // Cache.RealmListAddress is only overwritten by a non-null response. On no data or
                // an error the previous value stays, and LoadLauncherData continues either way.
                var realmlist = await Newton_Peek.RealmlistResponse();
                if (realmlist != null)
                {
                    Cache.RealmListAddress = realmlist.RealmlistAddress;
                }
                else
                {
                    Logger.Log("LoadRealmlistAddress: 接口无数据（realmlist 不可用）");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("LoadRealmlistAddress 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 启动器位于游戏目录内（客户端 zip 解压后）时自动识别游戏路径，
        /// 避免首次运行就弹「选择游戏路径」。已设置路径时不覆盖。
        /// </summary>
        private static void EnsureGamePathDetected()
        {
            try
            {
                // Trailing separators are trimmed so the combined paths are well formed. For
                // example, "C:\Games\X\" becomes "C:\Games\X".
                string baseDir = (AppDomain.CurrentDomain.BaseDirectory ?? string.Empty).TrimEnd('\\', '/');
                if (string.IsNullOrEmpty(baseDir))
                {
                    return;
                }

                // The launcher's own folder counts as a game folder if it holds the game
                // executable or a Data directory.
                bool gameHere = File.Exists(Path.Combine(baseDir, "ZalbeRen64.exe"))
                             || Directory.Exists(Path.Combine(baseDir, "Data"));
                if (!gameHere)
                {
                    return;
                }

                string current = Launcher_Settings.GamePath;
                // An existing path that exists and holds the executable or Data is kept. A stored
                // path that is missing or fails this test is replaced by the launcher's folder.
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)
                    && (File.Exists(Path.Combine(current, "ZalbeRen64.exe"))
                        || Directory.Exists(Path.Combine(current, "Data"))))
                {
                    return;
                }

                Launcher_Settings.GamePath = baseDir;
                Launcher_Settings.Save();
                Logger.Log("启动器位于游戏目录，自动识别游戏路径: " + baseDir);
            }
            catch (Exception ex)
            {
                Logger.Log("自动识别游戏目录失败（已跳过）: " + ex.Message);
            }
        }

        private void RefreshPlayState()
        {
            // An empty or whitespace game path opens the path dialog and skips the client check.
            if (string.IsNullOrEmpty(Launcher_Settings.GamePath) || string.IsNullOrWhiteSpace(Launcher_Settings.GamePath))
            {
                gamePathRequest.Show();
                return;
            }

            btnPlay.IsEnabled = true;
            CheckForUpdates();
        }

        private void InitializeHomeHero()
        {
            heroSubtitle.Text = "一个世界值得再次回归";
            textBlockServerName.Text = heroServerTitle.Text = Settings.Default.ServerName;
            pageHome.wpArticlesBottom.Visibility = Visibility.Collapsed;

            // Setting IsChecked from code can raise Click handling, so suppressHdToggle is held
            // true around it to keep the saved setting untouched.
            suppressHdToggle = true;
            checkBoxHDTextures.IsChecked = Launcher_Settings.HDTextures;
            suppressHdToggle = false;

            UpdateStatusBar();
        }

        private void UpdateStatusBar()
        {
            // 玩家最容易停留的状态栏：优先展示“启动器自检更新”横幅
            if (launcherSelfUpdating)
            {
                statusClientText.Text = "发现新版本，正在更新启动器…";
                SetStatusVisual(statusClientText, statusClientDot, true);
                return;
            }

            bool checking = isCheckingGame;
            // During a client check the text and dot use the error brush. Otherwise the status
            // reads ready with the gold dot.
            statusClientText.Text = checking ? "正在校验客户端…" : "客户端已就绪";
            SetStatusVisual(statusClientText, statusClientDot, !checking);
        }

        private void SetStatusVisual(TextBlock label, Ellipse dot, bool ok)
        {
            // ok selects the secondary text brush and the gold dot. When not ok, both text and dot
            // use the error brush, and all brushes come from the window's resources.
            label.Foreground = ok
                ? (Brush)FindResource("brushTextSecondary")
                : (Brush)FindResource("brushStatusError");
            dot.Fill = ok
                ? (Brush)FindResource("brushGoldBright")
                : (Brush)FindResource("brushStatusError");
        }

        private async void LoadHeroNews()
        {
            List<HeroNewsItem> items = null;
            try
            {
                // Only the first page of articles is requested, and at most four become cards.
                // With two articles, only two cards appear.
                var articles = await Newton_Peek.LauncherArticlesResponse(1);
                if (articles != null && articles.Count > 0)
                {
                    items = articles
                        .Take(4)
                        .Select(article => new HeroNewsItem
                        {
                            Category = "新闻",
                            Title = article.Headline_EN,
                            Summary = ToPlainText(article.Content_EN),
                            PictureUrl = article.PictureUrl
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("首页最新消息不可用: " + ex.Message);
            }

            // No articles, or any error, gives four "no content" cards with the default cover, so
            // the strip is never empty.
            if (items == null || items.Count == 0)
            {
                items = Enumerable.Range(0, 4).Select(_ => new HeroNewsItem
                {
                    Category = "新闻",
                    Title = "暂无内容",
                    Summary = string.Empty,
                    PictureUrl = DefaultCoverPictureUrl
                }).ToList();
            }

            // Assigning ItemsSource builds the card templates. Each cover's Loaded event,
            // HeroNewsCover_Loaded, then fetches its own picture.
            heroNewsCards.ItemsSource = items;
        }

        /// <summary>
        /// One HttpClient, with a 45-second timeout and a browser-style user agent, is shared by
        /// every cover download.
        /// </summary>
        private static readonly System.Net.Http.HttpClient CoverClient = CreateCoverClient();
        /// <summary>
        /// Decoded once for all cards. It stays null if the embedded image failed to load, and then
        /// covers simply show no placeholder.
        /// </summary>
        private static readonly System.Windows.Media.Imaging.BitmapImage CoverPlaceholder = CreateCoverPlaceholder();
        /// <summary>
        /// Cards with this URL keep the placeholder. LoadHeroCoverAsync never downloads it.
        /// </summary>
        private const string DefaultCoverPictureUrl = "https://www.game-portal.example/assets/img/logo.png";

        private static System.Net.Http.HttpClient CreateCoverClient()
        {
            var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            return client;
        }

        private void HeroNewsCover_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Border cover))
            {
                return;
            }

            // A frozen Freezable cannot be modified in WPF. A frozen or missing ImageBrush is
            // therefore replaced with a new, mutable one before it is changed below.
            System.Windows.Media.ImageBrush brush = cover.Background as System.Windows.Media.ImageBrush;
            if (brush == null || brush.IsFrozen)
            {
                brush = new System.Windows.Media.ImageBrush { Stretch = System.Windows.Media.Stretch.UniformToFill };
                cover.Background = brush;
            }

            // A card with no picture URL is treated as having the default URL. IsCoverStillFor
            // uses the same rule so the two comparisons match.
            string pictureUrl = (cover.DataContext as HeroNewsItem)?.PictureUrl;
            if (string.IsNullOrWhiteSpace(pictureUrl))
            {
                pictureUrl = DefaultCoverPictureUrl;
            }

            // Tag records the URL this cover last started loading. A repeated Loaded for the same
            // URL, for example when the card is re-attached, does not start a second download.
            if (string.Equals(cover.Tag as string, pictureUrl, StringComparison.Ordinal))
            {
                return;
            }

            cover.Tag = pictureUrl;
            LoadHeroCoverAsync(cover, brush, pictureUrl);
        }

        private async void LoadHeroCoverAsync(Border cover, System.Windows.Media.ImageBrush brush, string pictureUrl)
        {
            // The placeholder is shown first. For the default URL the method stops there, so that
            // cover never leaves the placeholder.
            ShowCoverPlaceholder(brush);

            if (string.Equals(pictureUrl, DefaultCoverPictureUrl, StringComparison.Ordinal))
            {
                return;
            }

            // DownloadCoverAsync returns null on any failure. The placeholder then stays, and only
            // a log line records the miss.
            System.Windows.Media.Imaging.BitmapImage image = await DownloadCoverAsync(pictureUrl);
            if (image == null)
            {
                Logger.Log("首页最新消息封面不可用，保留占位词标: " + pictureUrl);
                return;
            }

            // 下载是异步的，等它回来时这格可能已经被回收来显示别的消息，核对一下再换
            if (!IsCoverStillFor(cover, pictureUrl))
            {
                return;
            }

            // The real image fills the card with UniformToFill at full opacity. This replaces the
            // placeholder's Uniform stretch and 0.3 opacity.
            brush.Stretch = System.Windows.Media.Stretch.UniformToFill;
            brush.Opacity = 1d;
            brush.ImageSource = image;
        }

        /// <summary>先把占位词标交给画刷立刻显示，避免大图下载期间格子空着</summary>
        private static void ShowCoverPlaceholder(System.Windows.Media.ImageBrush brush)
        {
            // Without a placeholder image the brush is left exactly as it was.
            if (CoverPlaceholder == null)
            {
                return;
            }

            brush.Stretch = System.Windows.Media.Stretch.Uniform;
            brush.Opacity = 0.3;
            brush.ImageSource = CoverPlaceholder;
        }

        private static bool IsCoverStillFor(Border cover, string pictureUrl)
        {
            // The URL is re-read from the card's current DataContext and compared ordinally with
            // the URL that was downloaded.
            string currentUrl = (cover.DataContext as HeroNewsItem)?.PictureUrl;
            if (string.IsNullOrWhiteSpace(currentUrl))
            {
                currentUrl = DefaultCoverPictureUrl;
            }
            return string.Equals(currentUrl, pictureUrl, StringComparison.Ordinal);
        }

        /// <summary>格子加载期间显示的词标占位图（wordmark.png）。共用一份冻结后的实例，
        /// 避免重复解码产生多重实例</summary>
        private static System.Windows.Media.Imaging.BitmapImage CreateCoverPlaceholder()
        {
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the pixels during EndInit, and Freeze makes the image immutable,
                // so one instance can back every card's brush.
                image.UriSource = new Uri("pack://application:,,,/ZalbeRen Launcher;component/Assets/branding/wordmark.png", UriKind.Absolute);
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Logger.Log("首页封面占位图加载失败: " + ex.Message);
                return null;
            }
        }

        private static async Task<System.Windows.Media.Imaging.BitmapImage> DownloadCoverAsync(string url)
        {
            try
            {
                // Returns null on a non-success status, an empty body, a decode failure or an
                // image with zero width. Exceptions are logged and also give null.
                using (var response = await CoverClient.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    byte[] data = await response.Content.ReadAsByteArrayAsync();
                    if (data == null || data.Length == 0)
                    {
                        return null;
                    }

                    using (var stream = new MemoryStream(data))
                    {
                        var image = new System.Windows.Media.Imaging.BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so disposing the
                        // MemoryStream when the using block ends does not affect the returned
                        // image.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        return image.PixelWidth > 0 ? image : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("首页最新消息封面下载失败: " + url + " -> " + ex.Message);
                return null;
            }
        }

        /// <summary>后台接口偶尔仍会把正文当富文本返回，主页摘要仅显示文本，避免HTML原样外泄</summary>
        private static string ToPlainText(string html)
        {
            // Null, empty or whitespace input gives an empty string rather than null.
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            // Tags become spaces, then entities are decoded and whitespace collapsed. For example,
            // "<p>A&amp;B</p>\n<p>C</p>" becomes "A&B C".
            string stripped = Regex.Replace(html, "<[^>]+>", " ");
            string decoded = System.Net.WebUtility.HtmlDecode(stripped);
            return Regex.Replace(decoded, @"\s+", " ").Trim();
        }

        private void checkBoxHDTextures_Click(object sender, RoutedEventArgs e)
        {
            // Programmatic changes are ignored, and so is a click that leaves the value the same
            // as the stored setting.
            if (suppressHdToggle)
            {
                return;
            }

            bool hd = checkBoxHDTextures.IsChecked == true;
            if (Launcher_Settings.HDTextures == hd)
            {
                return;
            }

            // The new choice is saved first. RefreshPlayState then re-runs the client check, or
            // the path prompt, unless a check or download is already running.
            Launcher_Settings.HDTextures = hd;
            Launcher_Settings.Save();

            if (!isUpdatingGame && !isCheckingGame)
            {
                RefreshPlayState();
            }
        }

        private void btnChangeGamePath_Click(object sender, RoutedEventArgs e)
        {
            gamePathRequest.Show();
        }

        private void TogglePopupGameMoreOptions(bool hide = false)
        {
            // With hide set, the options panel and fog are toggled only when the fog is visible,
            // so this call only ever closes the panel. Without it, both are flipped.
            if (hide == true)
            {
                if (darknessFog.Visibility == Visibility.Visible)
                {
                    gameMoreOptions.Toggle();
                    darknessFog.Toggle();
                }
            }
            else
            {
                gameMoreOptions.Toggle();
                darknessFog.Toggle();
            }
        }

        private void windowExitButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation dialog is overlaid on mainGrid at a high z-index. The application
            // shuts down only if the dialog reports IsConfirmed.
            Dialogs.Confirmation_Dialog mdialog = new Dialogs.Confirmation_Dialog(QuateRix.Languages.Lang.ResourceManager.GetString("exit_dialog_title"), QuateRix.Languages.Lang.ResourceManager.GetString("exit_dialog_text"));
            mdialog.ClipToBounds = true;
            Panel.SetZIndex(mdialog, 10000);
            this.mainGrid.Children.Add(mdialog);
            mdialog.OnConfirmationChanged += (os, be) =>
            {
                if (mdialog.IsConfirmed)
                    Application.Current.Shutdown();
            };
        }

        private void windowMinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnGameMoreOptions_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves two senders. btnGameMoreOptions opens the popup menu, and any
            // other sender toggles the options panel.
            if (sender == btnGameMoreOptions)
            {
                OpenGameMoreMenu();
            }
            else
            {
                TogglePopupGameMoreOptions();
            }
        }

        private void OpenGameMoreMenu()
        {
            gameMoreMenuPopup.PlacementTarget = btnGameMoreOptions;
            gameMoreMenuPopup.IsOpen = true;
        }

        private void CloseGameMoreMenu()
        {
            gameMoreMenuPopup.IsOpen = false;
        }

        private void menuFindGame_Click(object sender, RoutedEventArgs e)
        {
            CloseGameMoreMenu();
            gamePathRequest.Show();
        }

        private void menuOpenGameFolder_Click(object sender, RoutedEventArgs e)
        {
            CloseGameMoreMenu();
            // Before opening the folder, the path must be set and must exist; each failure shows
            // its own message instead.
            string path = Launcher_Settings.GamePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "尚未设置游戏路径", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!Directory.Exists(path))
            {
                MessageBox.Show(this, "游戏文件夹不存在：" + path, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Process.Start(path);
        }

        private void menuCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            CloseGameMoreMenu();
            // Both "check updates" and "repair game" run the same client check through
            // RunUpdateCheckFromMenu.
            RunUpdateCheckFromMenu();
        }

        private void menuRepairGame_Click(object sender, RoutedEventArgs e)
        {
            CloseGameMoreMenu();
            RunUpdateCheckFromMenu();
        }

        private void menuGameSettings_Click(object sender, RoutedEventArgs e)
        {
            CloseGameMoreMenu();
            TogglePopupGameMoreOptions();
        }

        private void RunUpdateCheckFromMenu()
        {
            // This returns while a check or download runs, the same condition CheckForUpdates
            // tests itself.
            if (isUpdatingGame || isCheckingGame)
            {
                return;
            }

            CheckForUpdates();
        }

        private async void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            // Any open options panel is closed before launching.
            this.TogglePopupGameMoreOptions(true);

            // The executable comes from the HD texture setting and is joined to the game path with
            // a backslash.
            string exe = (Launcher_Settings.HDTextures ? Settings.Default.WoWExe_HD : Settings.Default.WoWExe_SD);
            string WowExePath = Launcher_Settings.GamePath + "\\" + exe;
            if (File.Exists(WowExePath))
            {
                btnPlay.Content = "启动中…";
                btnPlay.IsEnabled = false;

                try
                {
                    // Before starting, the cache is cleared, the realmlist is written and the
                    // game's settings are applied. The process starts after a two-second delay and
                    // after the window is minimized.
                    Game_Handler.ClearCache();
                    Game_Handler.UpdateRealmlist();
                    Game_Handler.SetReadTOSandWindowMode();
                    await Task.Delay(2000);

                    WindowState = WindowState.Minimized;
                    Library.Extensions.ClearZoneIdentifier(WowExePath);
                    System.Diagnostics.Process.Start(WowExePath);

                    btnPlay.Content = "开始游戏";
                    btnPlay.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    // The error goes to Error_Handler.
                    Error_Handler.Justify(new StackTrace(), null, null, ex);
                    // The button comes back after a failed start, so the user can try again.
                    btnPlay.Content = "开始游戏";
                    btnPlay.IsEnabled = true;
                }
            }
            else
            {
                // A missing executable reopens the path dialog. The button is reset on the UI
                // thread so Play can be pressed again.
                gamePathRequest.Show();
                this.Dispatcher.Invoke(() =>
                {
                    btnPlay.IsEnabled = true;
                    btnPlay.Content = "开始游戏";
                });
            }
        }

        private async void btnNav_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while pages fade out, so two navigations cannot interleave.
            if (isPageTransitioning)
            {
                return;
            }

            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            // Every nav button is enabled, then the clicked one is disabled to mark the active
            // page. Both home buttons are disabled together because they lead to the same page.
            EnableAllMenuButtons();
            button.IsEnabled = false;
            // All pages are unloaded and the fade is awaited before the target page loads. A
            // sender that matches no branch leaves every page unloaded.
            await UnloadPages();

            if (button == btnNavHome)
            {
                pageHome.Load();
                lmButtonHome.IsEnabled = false;
            }
            else if (button == lmButtonHome)
            {
                pageHome.Load();
                btnNavHome.IsEnabled = false;
            }
            else if (button == btnNavNews)
            {
                pageNews.Load();
            }
            else if (button == btnNavChangelog)
            {
                pageChangelogs.Load();
            }
            else if (button == lmButtonAddons)
            {
                pageAddons.Load();
            }
        }

        public void EnableAllMenuButtons()
        {
            // Only direct Button children of the three menu panels are affected; nested buttons
            // are not touched.
            foreach (Object obj in spNavButtons.Children)
                if (obj is Button B)
                    B.IsEnabled = true;

            foreach (Object obj in spNavButtonsRight.Children)
                if (obj is Button B)
                    B.IsEnabled = true;

            foreach (Object obj in spLeftMenu.Children)
                if (obj is Button B)
                    B.IsEnabled = true;
        }

        public async Task UnloadPages()
        {
            if (isPageTransitioning)
            {
                return;
            }
            // While this flag is true, btnNav_Click ignores clicks and a second UnloadPages
            // returns at once.
            isPageTransitioning = true;

            pageHome.Unload();
            pageNews.Unload();
            pageArticleViewer.Unload();
            pageChangelogs.Unload();
            pageAddons.Unload();

            // 等页面淡出动画播完
            await Task.Delay(350);

            isPageTransitioning = false;
        }

        /// <summary>状态栏「更新客户端」入口：关闭游戏后开始手动下载</summary>
        private async void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The options panel is closed and the running game is killed before a manual update
            // starts.
            this.TogglePopupGameMoreOptions(true);
            Game_Handler.KillProcess(Settings.Default.WoWProcessName);
            await StartGameUpdateAsync(isManualClick: true);
        }

        /// <summary>
        /// 开始客户端增量更新。引擎运行中时不重复启动：
        /// 手动点击在引擎停稳后自动接着跑。
        /// </summary>
        private async Task StartGameUpdateAsync(bool isManualClick)
        {
            // A download already in progress makes a repeated press do nothing.
            if (isUpdatingGame)
            {
                return;
            }

            // When the engine is still shutting down, a manual click queues a one-shot retry. The
            // handler unsubscribes itself before calling again, so it runs once. The automatic
            // path just returns.
            if (gameUpdater.IsEngineRunning)
            {
                Logger.Log("上一轮更新还在收尾，等它停稳后再开始");
                if (isManualClick)
                {
                    Game_Updater.CompletedEventHandler retry = null;
                    retry = async (os, args) =>
                    {
                        gameUpdater.StoppedEvent -= retry;
                        await StartGameUpdateAsync(true);
                    };
                    gameUpdater.StoppedEvent += retry;
                }
                return;
            }

            // 上次更新已走完缓存里的清单：重新拉取清单后再跑，清单为空代表本来就是好的
            if (gameUpdater.PendingDownloadCount == 0)
            {
                btnUpdate.IsEnabled = false;
                UpdateStatusBar();
                try
                {
                    if (!await gameUpdater.UpdateList())
                    {
                        btnUpdate.Visibility = Visibility.Collapsed;
                        btnPlay.Visibility = Visibility.Visible;
                        UpdateStatusBar();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("重新拉取更新清单失败: " + ex.Message);
                    return;
                }
                finally
                {
                    btnUpdate.IsEnabled = true;
                }
            }

            // The result is not checked here. If the engine does not start, the buttons simply
            // stay as they were.
            BeginGameUpdate();
        }

        /// <summary>挂好下载进度回调并启动引擎；失败返回false让调用方自行回落</summary>
        private bool BeginGameUpdate()
        {
            string path = Launcher_Settings.GamePath;
            // A game folder that does not exist yet is created, then its read-only attributes and
            // permissions are set, before the engine writes into it.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            Game_Handler.RemoveReadOnlyAttribute(path);
            Game_Handler.SetDirectoryPermissions(path);

            gameUpdater.BackupExtraGameFiles();
            // A false return leaves the UI and isUpdatingGame untouched, so the caller decides how
            // to recover.
            if (!gameUpdater.Start())
            {
                return false;
            }

            isUpdatingGame = true;

            downloadBar.Value = 0;
            btnPlay.Visibility = Visibility.Collapsed;
            btnUpdate.Visibility = Visibility.Collapsed;
            btnCancelUpdate.Visibility = Visibility.Visible;
            spDownloadDetails.Visibility = Visibility.Visible;

            // Each handler is removed before it is added. Removing a handler that is not
            // subscribed does nothing in C#, so repeated calls keep exactly one subscription.
            gameUpdater.ProgressChangedEvent -= OnGameUpdateProgressChanged;
            gameUpdater.ProgressChangedEvent += OnGameUpdateProgressChanged;

            gameUpdater.CompletedEvent -= OnGameUpdateCompleted;
            gameUpdater.CompletedEvent += OnGameUpdateCompleted;

            return true;
        }


        private void btnCancelUpdate_Click(object sender, RoutedEventArgs e)
        {
            // isUpdatingGame is cleared immediately on cancel. The stopped handler, added once,
            // restores the Update button when the engine reports that it has stopped.
            isUpdatingGame = false;
            gameUpdater.Stop();

            gameUpdater.StoppedEvent -= OnGameUpdateStopped;
            gameUpdater.StoppedEvent += OnGameUpdateStopped;
        }

        private void OnGameUpdateProgressChanged(object sender, GameUpdateProgressEventArgs e)
        {
            downloadBar.Visibility = Visibility.Visible;
            // Percent equals the finished files plus the current file's received bytes, divided by
            // the total, times 100, then truncated by the cast. For example, 300 MB done plus 50
            // MB of 1000 MB gives 35.
            downloadBar.Value = (long)(((double)(gameUpdater.TotalSizeDownloaded + e.BytesReceived) /
                (double)gameUpdater.TotalSizeToDownload) * 100);

            dlTotalProgress.Text = downloadBar.Value.ToString() + "%";
            dlTotalDownloaded.Text = (gameUpdater.TotalSizeDownloaded + e.BytesReceived).SizeSuffix(2);
            dlTotalToDownload.Text = gameUpdater.TotalSizeToDownload.SizeSuffix(2);
            // Bytes per second are divided by 1024 twice. For example, 2,621,440 B/s shows as
            // "2.50 MB/s".
            dlSpeed.Text = $"{gameUpdater.BytesPerSecond / 1024d / 1024d:0.00} MB/s";
        }

        private void OnGameUpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            isUpdatingGame = false;

            downloadBar.Value = 100;
            btnPlay.Visibility = Visibility.Visible;
            btnUpdate.Visibility = Visibility.Collapsed;
            btnCancelUpdate.Visibility = Visibility.Collapsed;
            spDownloadDetails.Visibility = Visibility.Hidden;
            btnPlay.IsEnabled = true;
            UpdateStatusBar();

            // The download is verified by checking again. CheckForUpdates sets isCheckingGame
            // before its first await, so the addon call below returns early while that check is
            // still pending; the check itself starts addons once nothing more is needed.
            CheckForUpdates();
            AutoUpdateAddonsAsync();
        }

        private async Task AutoUpdateAddonsAsync()
        {
            // There is no addon pass when one is already running, when the setting is off, when
            // the game folder is missing, or while the client is being checked or updated.
            if (addonsAutoUpdateRunning || !Launcher_Settings.AutoUpdateAddons)
            {
                return;
            }

            string gamePath = Launcher_Settings.GamePath;
            if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath))
            {
                return;
            }

            if (isUpdatingGame || isCheckingGame)
            {
                return;
            }

            addonsAutoUpdateRunning = true;
            try
            {
                List<Library.Newton_Main.AddonsListResponse> addons = await Addon_Handler.FetchServerAddons();
                if (addons == null || addons.Count == 0)
                {
                    Logger.Log("AddOns: 跳过自动更新 - " + (Addon_Handler.LastServerAddonsNote ?? "服务端没有返回插件清单"));
                    return;
                }

                List<Library.Newton_Main.AddonsListResponse> targets = new List<Library.Newton_Main.AddonsListResponse>();
                // Addons are selected if they are mandatory and not installed, or if an update is
                // available; the update checks are awaited one after another. For example, missing
                // mandatory A, outdated B and current C give targets A and B.
                foreach (Library.Newton_Main.AddonsListResponse addon in addons)
                {
                    if (addon.Mandatory && !Addon_Handler.IsAddonInstalled(addon.Name))
                    {
                        targets.Add(addon);
                    }
                    else if (await Addon_Handler.IsUpdateAvailable(addon))
                    {
                        targets.Add(addon);
                    }
                }

                if (targets.Count == 0)
                {
                    return;
                }

                Logger.Log(string.Format("AddOns: 发现 {0} 个已安装插件有新版本，开始自动更新", targets.Count));

                // The completed and stopped handlers null this downloader and clear the running
                // flag, which lets the next pass start.
                addonsAutoUpdater = new Addon_Downloader();
                addonsAutoUpdater.CompletedEvent += OnAddonsAutoUpdateDone;
                addonsAutoUpdater.StoppedEvent += OnAddonsAutoUpdateStopped;
                addonsAutoUpdater.Prepare(targets);
                addonsAutoUpdater.Start();
            }
            catch (Exception ex)
            {
                Logger.Log("AddOns: 插件自动更新失败 - " + ex.Message);
            }
            finally
            {
                // The running flag is cleared here only when no downloader was created: on an
                // early return, on an empty target list or on an exception.
                if (addonsAutoUpdater == null)
                {
                    addonsAutoUpdateRunning = false;
                }
            }
        }

        private void ShowLauncherVersionRequired()
        {
            string requiredVersion = Newton_Main.LastRequiredLauncherVersion;
            string currentVersion = Newton_Main.LauncherVersionHeader;
            // A missing required version is replaced by generic wording for the log and the
            // dialog.
            if (string.IsNullOrWhiteSpace(requiredVersion))
            {
                requiredVersion = "更新版本";
            }

            Logger.Log("CheckForUpdates: 服务端要求启动器版本 " + requiredVersion + "，当前 " + currentVersion);
            if (launcherVersionPromptShown)
            {
                return;
            }

            // The flag is set before the MainWindow lookup. If no Launcher is the main window, the
            // dialog is skipped and is not offered again in this session.
            launcherVersionPromptShown = true;

            Launcher launcher = Application.Current.MainWindow as Launcher;
            if (launcher == null)
            {
                return;
            }

            string serverMessage = Newton_Main.LastServerMessage;
            // A server-supplied message is shown with the version details appended. Otherwise
            // built-in text explains the version mismatch.
            string message = string.IsNullOrWhiteSpace(serverMessage)
                ? "服务端要求启动器版本 " + requiredVersion + "（当前 " + currentVersion + "）。\n\n请先更新启动器；更新完成后游戏文件会自动继续更新。"
                : serverMessage + "\n\n服务端要求：" + requiredVersion + "，当前：" + currentVersion + "。更新启动器后游戏文件会自动继续更新。";

            Dialogs.Confirmation_Dialog dialog = new Dialogs.Confirmation_Dialog("需要更新启动器", message)
            {
                ClipToBounds = true
            };
            Panel.SetZIndex(dialog, 10000);
            dialog.OnConfirmationChanged += (os, confirmed) =>
            {
                if (confirmed)
                {
                    // Confirming starts the launcher self-update check. That check still honours
                    // the DisableLauncherUpdates setting.
                    CheckLauncherSelfUpdateAsync();
                }
            };
            launcher.mainGrid.Children.Add(dialog);
        }

        private void OnAddonsAutoUpdateDone(object sender, EventArgs e)
        {
            // Clearing both fields lets the next AutoUpdateAddonsAsync create a new downloader.
            addonsAutoUpdater = null;
            addonsAutoUpdateRunning = false;
            Logger.Log("AddOns: 插件自动更新完成");
        }

        private void OnAddonsAutoUpdateStopped(object sender, string reason)
        {
            // A stopped addon download is handled like a completed one, except that the reason is
            // logged.
            addonsAutoUpdater = null;
            addonsAutoUpdateRunning = false;
            Logger.Log("AddOns: 插件自动更新中断 - " + reason);
        }

        private void OnGameUpdateStopped(object sender, AsyncCompletedEventArgs e)
        {
            isUpdatingGame = false;

            // Progress is reset and the Update button is shown instead of Play, so the user can
            // resume the download later.
            downloadBar.Value = 0;
            dlTotalProgress.Text = "0%";
            btnPlay.Visibility = Visibility.Collapsed;
            btnUpdate.Visibility = Visibility.Visible;
            btnCancelUpdate.Visibility = Visibility.Collapsed;
            spDownloadDetails.Visibility = Visibility.Hidden;
        }

        private void btnShop_Click(object sender, RoutedEventArgs e)
        {
            string shopUrl = Settings.Default.ShopUrl;
            // An unset address shows a notice instead of launching anything.
            if (string.IsNullOrWhiteSpace(shopUrl))
            {
                MessageBox.Show(this, "商城地址尚未配置，请联系管理员", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the system's default handler. Failures are
                // passed to Error_Handler.
                Process.Start(new ProcessStartInfo(shopUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Error_Handler.Justify(new StackTrace(), null, null, ex);
            }
        }

        private void lsButtonForums_Click(object sender, RoutedEventArgs e)
        {
            string forumUrl = Settings.Default.ForumUrl;
            // This follows the same pattern as the shop button, using the forum address from
            // settings.
            if (string.IsNullOrWhiteSpace(forumUrl))
            {
                MessageBox.Show(this, "论坛地址尚未配置，请联系管理员", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(forumUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Error_Handler.Justify(new StackTrace(), null, null, ex);
            }
        }
    }
}
