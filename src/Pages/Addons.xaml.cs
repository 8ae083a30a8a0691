/*
 * Manages add-ons: it scans the local add-on folders, fetches a server catalog and a state for
 * each catalog entry, and shows them as span controls under four tabs, filtered by a search
 * keyword and a category. Load and the refresh button run ReloadAsync, which fills three caches
 * and ends in RefreshViews. Tab, search, category and checkbox changes re-render from those caches
 * without touching disk or network. Installs and updates share one downloader: its events are
 * hooked before each start and unhooked on completion, stop or failed start, while pInstalling
 * blocks a second run. Completion, stop and a confirmed uninstall each reload the caches before
 * writing their status text.
 */
using QuateRix.Library;
using QuateRix.Modules.Addons;
using static QuateRix.Library.Newton_Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using QuateRix.Dialogs;

namespace QuateRix.Pages
{
    public partial class Addons : UserControl
    {
        /// <summary>
        /// All shows the catalog plus local folders missing from it. Installed and Updates show
        /// local folders. Available shows catalog entries whose state is NotInstalled or Unknown.
        /// </summary>
        private enum Addon_Tab { All, Installed, Updates, Available }

        private Addon_Tab pCurrentTab;
        /// <summary>
        /// Stays false during Load and RefreshAsync, so the search, category and checkbox handlers
        /// skip rendering until the caches are complete.
        /// </summary>
        private bool pReady;
        /// <summary>
        /// Set before a download starts and cleared by completion, stop or a failed Start. While it
        /// is set, further installs, update-all and refresh are ignored.
        /// </summary>
        private bool pInstalling;
        /// <summary>
        /// Folder count from the add-ons root, shown in the status line; it is taken separately
        /// from the scan, so it can differ from the number of local add-ons.
        /// </summary>
        private int pDirectoryCount;
        /// <summary>
        /// Bumped by each ReloadAsync. Example: reload A takes 3, reload B takes 4 while A awaits
        /// the scan, then A sees 4 ≠ 3 and returns without touching the caches.
        /// </summary>
        private int pReloadGeneration;

        private readonly List<Local_Addon> pLocalAddons = new List<Local_Addon>();
        private readonly List<AddonsListResponse> pServerAddons = new List<AddonsListResponse>();
        /// <summary>
        /// Keyed by catalog name, case-insensitive. Local spans look states up by folder name, so a
        /// folder "MyAddon" gets the state of a catalog entry "myaddon".
        /// </summary>
        private readonly Dictionary<string, Addon_State> pStates = new Dictionary<string, Addon_State>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A single instance serves every install and update, which is why its events are unhooked
        /// after each run.
        /// </summary>
        private readonly Addon_Downloader pDownloader = new Addon_Downloader();

        public Addons()
        {
            InitializeComponent();
            // Runs before any load while pReady is still false, so the SelectionChanged raised by
            // setting the index does not render anything.
            InitializeCategories();
        }

        private void InitializeCategories()
        {
            ComboBoxCategory.Items.Clear();

            foreach (string category in Addon_Handler.Categories)
            {
                ComboBoxCategory.Items.Add(category);
            }

            // Index 0 is the entry MatchesCategory treats as no filter.
            ComboBoxCategory.SelectedIndex = 0;
        }

        /// <summary>
        /// Resets the tab and panels but not the search text, category or checkbox, so those
        /// filters carry over into the next view.
        /// </summary>
        public async void Load()
        {
            pReady = false;
            pInstalling = false;
            pCurrentTab = Addon_Tab.All;

            spAddons.Children.Clear();
            spServerAddons.Children.Clear();
            spLocalExtrasItems.Children.Clear();
            spEmpty.Visibility = Visibility.Collapsed;
            spDisabled.Visibility = Visibility.Collapsed;
            spLoading.Visibility = Visibility.Visible;
            TextBlockStatus.Text = "正在读取本地插件目录…";

            Animations.FadeIn(this, 300);
            // The 900 ms wait outlasts the 300 ms fade-in before the scan begins.
            await Task.Delay(900);

            await ReloadAsync();

            // Reached even when a newer reload overtook this one, because ReloadAsync returns
            // normally in that case.
            pReady = true;
        }

        public void Unload()
        {
            // The caches are kept; the next Load clears and rebuilds them anyway.
            Visibility = Visibility.Hidden;
            pReady = false;
            spAddons.Children.Clear();
            spServerAddons.Children.Clear();
            spLocalExtrasItems.Children.Clear();
        }

        /// <summary>
        /// Rebuilds all cached data: local scan on a worker thread, then the server list, then
        /// per-add-on states, then the views. The caches are cleared first, so a failure partway
        /// leaves them partly filled. A reload that a newer one overtook stops at its next await
        /// and leaves the caches to the newer one.
        /// </summary>
        private async Task ReloadAsync()
        {
            int generation = ++pReloadGeneration;
            spLoading.Visibility = Visibility.Visible;
            spDisabled.Visibility = Visibility.Collapsed;

            pLocalAddons.Clear();
            pServerAddons.Clear();
            pStates.Clear();

            // The scan runs on the thread pool, and its result is added to the cache only after
            // returning to the UI thread and passing the generation check.
            List<Local_Addon> locals = await Task.Run(() => Addon_Handler.ScanInstalledAddons());
            if (generation != pReloadGeneration)
                return;
            pLocalAddons.AddRange(locals);
            pDirectoryCount = Addon_Handler.CountDirectories(Addon_Handler.GetAddonsRoot());

            // A null result counts as an empty catalog; the status line then falls back to
            // LastServerAddonsNote.
            List<AddonsListResponse> server = await Addon_Handler.FetchServerAddons();
            if (generation != pReloadGeneration)
                return;

            if (server != null)
            {
                // Unnamed entries are dropped because the name is the key for states and for
                // matching local folders.
                pServerAddons.AddRange(server.Where(addon => addon != null && !string.IsNullOrWhiteSpace(addon.Name)));
            }

            // States are fetched one at a time, checking the generation after each await. For
            // duplicate names the last state wins, while both entries stay in the list.
            foreach (AddonsListResponse addon in pServerAddons)
            {
                Addon_State state = await Addon_Handler.GetStateAsync(addon);
                if (generation != pReloadGeneration)
                    return;
                pStates[addon.Name] = state;
            }

            // Only a reload that no newer one overtook gets here to hide the loader and render.
            spLoading.Visibility = Visibility.Collapsed;
            RefreshViews();
        }

        private void RefreshViews()
        {
            // Null text becomes empty after the trim, which the match methods treat as no keyword.
            string keyword = (TextBoxSearch.Text ?? string.Empty).Trim();
            string category = ComboBoxCategory.SelectedItem as string;
            bool showServer = pCurrentTab == Addon_Tab.All || pCurrentTab == Addon_Tab.Available;
            bool showLocalList = pCurrentTab == Addon_Tab.Installed || pCurrentTab == Addon_Tab.Updates;

            spServerAddons.Children.Clear();
            spAddons.Children.Clear();
            spLocalExtrasItems.Children.Clear();

            ScrollServer.Visibility = showServer ? Visibility.Visible : Visibility.Collapsed;
            ScrollLocal.Visibility = showLocalList ? Visibility.Visible : Visibility.Collapsed;

            if (showServer)
            {
                foreach (AddonsListResponse addon in pServerAddons)
                {
                    if (!MatchesServerAddon(addon, keyword, category))
                        continue;

                    Addon_State state = GetState(addon.Name);

                    // Unknown counts as available here, which matches the Available badge count in
                    // UpdateTabVisuals.
                    if (pCurrentTab == Addon_Tab.Available && state != Addon_State.NotInstalled && state != Addon_State.Unknown)
                        continue;

                    Server_Addon_Span span = new Server_Addon_Span(addon, state);
                    span.DownloadRequested += Server_Addon_DownloadRequested;
                    span.DeleteRequested += Server_Addon_DeleteRequested;
                    spServerAddons.Children.Add(span);
                }
            }

            // Only the All tab lists local folders with no catalog entry, in a separate section
            // that is hidden when empty.
            if (pCurrentTab == Addon_Tab.All)
            {
                foreach (Local_Addon addon in pLocalAddons)
                {
                    if (IsHiddenLocalAddon(addon) || !MatchesLocalAddon(addon, keyword, category))
                        continue;

                    // FindServerAddon scans the catalog linearly, so this loop costs local count ×
                    // catalog count.
                    if (FindServerAddon(addon.FolderName) == null)
                        spLocalExtrasItems.Children.Add(BuildLocalSpan(addon));
                }

                spLocalExtras.Visibility = spLocalExtrasItems.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                spLocalExtras.Visibility = Visibility.Collapsed;
            }

            if (showLocalList)
            {
                foreach (Local_Addon addon in pLocalAddons)
                {
                    if (IsHiddenLocalAddon(addon) || !MatchesLocalAddon(addon, keyword, category))
                        continue;

                    // States are keyed by catalog name, so only local folders named like a catalog
                    // entry can appear here.
                    if (pCurrentTab == Addon_Tab.Updates && GetState(addon.FolderName) != Addon_State.UpdateAvailable)
                        continue;

                    spAddons.Children.Add(BuildLocalSpan(addon));
                }
            }

            // These run after the panels are filled, because UpdateEmptyState reads the panels'
            // child counts.
            UpdateTabVisuals();
            UpdateStatusLine();
            UpdateEmptyState();
        }

        /// <summary>
        /// A folder with no catalog entry gets state Unknown and is never marked mandatory.
        /// </summary>
        private Local_Addon_Span BuildLocalSpan(Local_Addon addon)
        {
            Local_Addon_Span span = new Local_Addon_Span(addon, GetState(addon.FolderName));
            span.UpdateRequested += Local_Addon_UpdateRequested;
            span.DeleteRequested += Local_Addon_DeleteRequested;

            AddonsListResponse catalog = FindServerAddon(addon.FolderName);
            span.SetMandatory(catalog != null && catalog.Mandatory);
            return span;
        }

        /// <summary>
        /// Null or unnamed entries stay hidden even with the checkbox on. Otherwise only folders
        /// whose name starts with the prefix below, in any letter case, are hidden, and only while
        /// the box is unchecked.
        /// </summary>
        private bool IsHiddenLocalAddon(Local_Addon addon)
        {
            if (addon == null || string.IsNullOrWhiteSpace(addon.FolderName))
                return true;

            bool showBlizzard = CheckBoxBlizzard.IsChecked == true;

            if (showBlizzard)
                return false;

            return addon.FolderName.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns Unknown for an empty name or a name missing from the states, such as a local
        /// folder absent from the catalog.
        /// </summary>
        private Addon_State GetState(string addonName)
        {
            if (string.IsNullOrEmpty(addonName) || !pStates.TryGetValue(addonName, out Addon_State state))
                return Addon_State.Unknown;

            return state;
        }

        /// <summary>
        /// Returns the first case-insensitive match; later duplicates are never found.
        /// </summary>
        private AddonsListResponse FindServerAddon(string addonName)
        {
            if (string.IsNullOrWhiteSpace(addonName))
                return null;

            return pServerAddons.FirstOrDefault(addon => string.Equals(addon.Name, addonName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null or empty value never matches. The callers return early on an empty keyword, so
        /// the keyword here is non-empty.
        /// </summary>
        private static bool Contains(string value, string keyword)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// An empty category or the first catalog category matches everything. Any other category
        /// must equal GetCategory of the name exactly (ordinal).
        /// </summary>
        private static bool MatchesCategory(string category, string addonName)
        {
            if (string.IsNullOrWhiteSpace(category) || category == Addon_Handler.Categories[0])
                return true;

            return string.Equals(Addon_Handler.GetCategory(addonName), category, StringComparison.Ordinal);
        }

        /// <summary>
        /// The category is checked first; the keyword then has to occur in the name or the
        /// description.
        /// </summary>
        private static bool MatchesServerAddon(AddonsListResponse addon, string keyword, string category)
        {
            if (!MatchesCategory(category, addon.Name))
                return false;

            if (string.IsNullOrEmpty(keyword))
                return true;

            return Contains(addon.Name, keyword) || Contains(addon.Description, keyword);
        }

        /// <summary>
        /// The keyword can hit the title, the folder or the version; for example "1.2" matches
        /// version "1.2.0".
        /// </summary>
        private static bool MatchesLocalAddon(Local_Addon addon, string keyword, string category)
        {
            if (!MatchesCategory(category, addon.FolderName))
                return false;

            if (string.IsNullOrEmpty(keyword))
                return true;

            return Contains(addon.Title, keyword) || Contains(addon.FolderName, keyword) || Contains(addon.Version, keyword);
        }

        /// <summary>
        /// The badge counts ignore the keyword and category but respect the hidden-folder checkbox,
        /// so badges show totals while the lists are filtered.
        /// </summary>
        private void UpdateTabVisuals()
        {
            ButtonTabAll.Tag = pCurrentTab == Addon_Tab.All ? "active" : null;
            ButtonTabInstalled.Tag = pCurrentTab == Addon_Tab.Installed ? "active" : null;
            ButtonTabUpdates.Tag = pCurrentTab == Addon_Tab.Updates ? "active" : null;
            ButtonTabAvailable.Tag = pCurrentTab == Addon_Tab.Available ? "active" : null;

            int installedCount = 0;
            int updateCount = 0;
            int localExtraCount = 0;

            foreach (Local_Addon addon in pLocalAddons)
            {
                if (IsHiddenLocalAddon(addon))
                    continue;

                installedCount++;

                if (GetState(addon.FolderName) == Addon_State.UpdateAvailable)
                    updateCount++;

                if (FindServerAddon(addon.FolderName) == null)
                    localExtraCount++;
            }

            int availableCount = 0;

            foreach (AddonsListResponse addon in pServerAddons)
            {
                Addon_State state = GetState(addon.Name);

                if (state == Addon_State.NotInstalled || state == Addon_State.Unknown)
                    availableCount++;
            }

            // Example: 10 catalog entries and 12 visible local folders, 3 of them not in the
            // catalog, give an All badge of 13.
            ButtonTabAll.Content = BuildTabContent("全部", pServerAddons.Count + localExtraCount);
            ButtonTabInstalled.Content = BuildTabContent("已安装", installedCount);
            ButtonTabUpdates.Content = BuildTabContent("可更新", updateCount);
            ButtonTabAvailable.Content = BuildTabContent("可下载", availableCount);

            // Shown only when at least one visible local folder has state UpdateAvailable.
            ButtonUpdateAll.Visibility = updateCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static StackPanel BuildTabContent(string label, int count)
        {
            return new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock() { Text = label },
                    new TextBlock() { Text = count.ToString(), Margin = new Thickness(7, 0, 0, 0), FontSize = 11, Foreground = (Brush)Application.Current.Resources["brushGold"] }
                }
            };
        }

        private void UpdateStatusLine()
        {
            // When no game path is set or the root folder does not exist, only a hint is shown and
            // the counts are skipped.
            if (string.IsNullOrWhiteSpace(Launcher_Settings.GamePath))
            {
                TextBlockStatus.Text = "未设置游戏路径，读不到 Interface/AddOns 目录。";
                return;
            }

            string root = Addon_Handler.GetAddonsRoot();

            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                TextBlockStatus.Text = "未找到 Interface/AddOns 目录，请先在设置里确认游戏路径。";
                return;
            }

            int installed = 0;

            foreach (Local_Addon addon in pLocalAddons)
            {
                if (!IsHiddenLocalAddon(addon))
                    installed++;
            }

            // The third part is the catalog count, or the last fetch note when the catalog is
            // empty, or a fixed text when that note is blank too.
            List<string> parts = new List<string>()
            {
                string.Format("已安装 {0} 个", installed),
                string.Format("{0} 个目录", pDirectoryCount),
                pServerAddons.Count > 0
                    ? string.Format("{0} 个可下载插件", pServerAddons.Count)
                    : (string.IsNullOrWhiteSpace(Addon_Handler.LastServerAddonsNote) ? "服务端清单不可用" : Addon_Handler.LastServerAddonsNote)
            };

            int updates = 0;

            // This count includes hidden local folders, whereas the Updates badge leaves them out.
            foreach (Local_Addon addon in pLocalAddons)
            {
                if (GetState(addon.FolderName) == Addon_State.UpdateAvailable)
                    updates++;
            }

            if (updates > 0)
                parts.Add(string.Format("{0} 个有更新", updates));

            TextBlockStatus.Text = string.Join(" · ", parts);
        }

        private void UpdateEmptyState()
        {
            // Counts the panels of the current tab; All and Available share the server panel and
            // the extras panel.
            int count = pCurrentTab == Addon_Tab.Installed || pCurrentTab == Addon_Tab.Updates
                ? spAddons.Children.Count
                : spServerAddons.Children.Count + spLocalExtrasItems.Children.Count;

            spEmpty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ------------------------------------------------------------------
        // Server addon actions
        // ------------------------------------------------------------------

        private void Server_Addon_DownloadRequested(object sender, EventArgs e)
        {
            // The span is passed on so its own button can show the download progress.
            Server_Addon_Span span = sender as Server_Addon_Span;

            if (span == null)
                return;

            InstallAddon(span.Addon, span);
        }

        private void Local_Addon_UpdateRequested(object sender, EventArgs e)
        {
            Local_Addon_Span span = sender as Local_Addon_Span;

            if (span == null || span.Addon == null)
                return;

            // Updates go through the catalog entry with the same folder name. The span passed on
            // is null, so progress shows only in the status line.
            AddonsListResponse catalog = FindServerAddon(span.Addon.FolderName);

            if (catalog == null)
            {
                TextBlockStatus.Text = "服务端清单里没有同名插件，无法自动更新。";
                return;
            }

            InstallAddon(catalog, null);
        }

        /// <summary>
        /// Does nothing when a download is already running or the entry is null.
        /// </summary>
        private async void InstallAddon(AddonsListResponse addon, Server_Addon_Span span)
        {
            if (pInstalling || addon == null)
                return;

            // Set before the await, so a second click during the delay returns at the guard.
            pInstalling = true;

            if (span != null)
                span.ShowProgress("准备中…");

            TextBlockStatus.Text = "正在准备安装 " + addon.Name + "…";
            await Task.Delay(200);

            // Hooked before Prepare and Start, so events raised as soon as the download starts are
            // still handled.
            pDownloader.ProgressChangedEvent += Downloader_ProgressChanged;
            pDownloader.CompletedEvent += Downloader_Completed;
            pDownloader.StoppedEvent += Downloader_Stopped;
            pDownloader.Prepare(addon);

            // When Start fails, nothing will raise completion or stop, so the hooks and the flag
            // are undone here and the span's label is restored.
            if (!pDownloader.Start())
            {
                UnhookDownloader();
                pInstalling = false;

                if (span != null)
                    span.ShowProgress("下载");

                TextBlockStatus.Text = "服务端没有返回可下载的文件。";
                await ReloadAsync();
            }
        }

        /// <summary>
        /// Each run hooks again, so skipping this would make every later event fire its handler
        /// twice.
        /// </summary>
        private void UnhookDownloader()
        {
            pDownloader.ProgressChangedEvent -= Downloader_ProgressChanged;
            pDownloader.CompletedEvent -= Downloader_Completed;
            pDownloader.StoppedEvent -= Downloader_Stopped;
        }

        private void Downloader_ProgressChanged(object sender, AddonProgressEventArgs e)
        {
            // Archive mode reports megabytes. Otherwise a known byte total gives a percentage with
            // the file count, and a zero total gives the file count alone.
            string context = pDownloader.AddonCount > 1 ? string.Format("正在更新 {0} 个插件", pDownloader.AddonCount) : "正在下载";

            if (pDownloader.IsArchiveMode)
            {
                TextBlockStatus.Text = string.Format(
                    "{0} {1}%（{2} / {3} MB）",
                    context,
                    e.Percentage,
                    FormatMb(pDownloader.TotalSizeDownloaded),
                    FormatMb(e.TotalBytes));
            }
            else if (e.TotalBytes > 0)
            {
                TextBlockStatus.Text = string.Format(
                    "{0} {1}%（{2}/{3} 个文件）",
                    context,
                    e.Percentage,
                    e.FilesDone,
                    e.FilesTotal);
            }
            else
            {
                TextBlockStatus.Text = string.Format("正在下载 {0}/{1} 个文件", e.FilesDone, e.FilesTotal);
            }
        }

        /// <summary>
        /// Example: 5,242,880 bytes gives "5.0", and 1,572,864 gives "1.5".
        /// </summary>
        private static string FormatMb(long bytes)
        {
            return (bytes / 1024.0 / 1024.0).ToString("0.0");
        }

        /// <summary>
        /// The status is written after the reload because RefreshViews, through UpdateStatusLine,
        /// overwrites the status text.
        /// </summary>
        private async void Downloader_Completed(object sender, EventArgs e)
        {
            UnhookDownloader();
            pInstalling = false;

            await ReloadAsync();
            TextBlockStatus.Text = pDownloader.AddonCount > 1
                ? string.Format("已更新 {0} 个插件。", pDownloader.AddonCount)
                : "安装完成。";
        }

        /// <summary>
        /// Same order as completion; a blank reason falls back to a generic retry message.
        /// </summary>
        private async void Downloader_Stopped(object sender, string reason)
        {
            UnhookDownloader();
            pInstalling = false;

            await ReloadAsync();
            TextBlockStatus.Text = "下载中断：" + (string.IsNullOrWhiteSpace(reason) ? "请重试。" : reason);
        }

        /// <summary>
        /// Targets are catalog entries whose state is UpdateAvailable, all handed to the downloader
        /// together, so AddonCount drives the "updating N" texts.
        /// </summary>
        private async void ButtonUpdateAll_Click(object sender, RoutedEventArgs e)
        {
            if (pInstalling)
                return;

            List<AddonsListResponse> targets = new List<AddonsListResponse>();

            foreach (AddonsListResponse addon in pServerAddons)
            {
                if (GetState(addon.Name) == Addon_State.UpdateAvailable)
                    targets.Add(addon);
            }

            if (targets.Count == 0)
            {
                TextBlockStatus.Text = "没有需要更新的插件。";
                return;
            }

            pInstalling = true;
            TextBlockStatus.Text = string.Format("正在准备更新 {0} 个插件…", targets.Count);
            await Task.Delay(150);

            pDownloader.ProgressChangedEvent += Downloader_ProgressChanged;
            pDownloader.CompletedEvent += Downloader_Completed;
            pDownloader.StoppedEvent += Downloader_Stopped;
            pDownloader.Prepare(targets);

            // Unlike InstallAddon, a failed Start here does not reload.
            if (!pDownloader.Start())
            {
                UnhookDownloader();
                pInstalling = false;
                TextBlockStatus.Text = "服务端没有返回可下载的文件。";
            }
        }

        private void Server_Addon_DeleteRequested(object sender, EventArgs e)
        {
            Server_Addon_Span span = sender as Server_Addon_Span;

            if (span == null || span.Addon == null)
                return;

            // The catalog name is used both as the folder to delete and as the name shown.
            RequestUninstall(span.Addon.Name, span.Addon.Name);
        }

        private void Local_Addon_DeleteRequested(object sender, EventArgs e)
        {
            Local_Addon_Span span = sender as Local_Addon_Span;

            if (span == null || span.Addon == null)
                return;

            Local_Addon addon = span.Addon;
            // The title is shown if present, but the folder name is what gets deleted.
            string name = string.IsNullOrWhiteSpace(addon.Title) ? addon.FolderName : addon.Title;
            RequestUninstall(addon.FolderName, name);
        }

        private void RequestUninstall(string folderName, string displayName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
                return;

            // Without the main window the dialog has nowhere to go, so the request is dropped.
            Launcher launcher = Application.Current.MainWindow as Launcher;

            if (launcher == null)
                return;

            Confirmation_Dialog dialog = new Confirmation_Dialog("卸载插件", "确定要卸载插件「" + displayName + "」吗？这会删除 Interface/AddOns 下的插件目录（含 .bak 备份）。");
            dialog.ClipToBounds = true;
            // The high Z-index keeps the dialog above the rest of the main grid.
            Panel.SetZIndex(dialog, 10000);

            dialog.OnConfirmationChanged += async (object os, bool confirmed) =>
            {
                if (!confirmed)
                    return;

                // Deletion runs only after confirmation and off the UI thread; the page reloads
                // whatever the result.
                bool result = await Task.Run(() => Addon_Handler.DeleteAddon(folderName));
                await ReloadAsync();
                // Written after the reload for the same reason as in Downloader_Completed.
                TextBlockStatus.Text = result ? string.Format("已卸载 {0}（含旧的 .bak 备份）。", folderName) : "卸载失败：文件可能正被占用。";
            };

            launcher.mainGrid.Children.Add(dialog);
        }

        // ------------------------------------------------------------------
        // UI events
        // ------------------------------------------------------------------

        private void SwitchTab(Addon_Tab tab)
        {
            // Renders at once, without checking pReady.
            pCurrentTab = tab;
            RefreshViews();
        }

        private void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder follows the text even during loading; only the rendering waits for
            // pReady.
            TextBoxSearchPlaceholder.Visibility = string.IsNullOrEmpty(TextBoxSearch.Text) ? Visibility.Visible : Visibility.Collapsed;

            if (!pReady)
                return;

            RefreshViews();
        }

        private void ComboBoxCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!pReady)
                return;

            RefreshViews();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The task is neither awaited nor observed; RefreshAsync handles its own guard.
            RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            // While a download runs the refresh is skipped; the completion or stop handler reloads
            // afterwards.
            if (pInstalling)
                return;

            // Blocks the filter handlers so they do not render the partly cleared caches.
            pReady = false;
            await ReloadAsync();
            pReady = true;
        }

        private void ButtonTabAll_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(Addon_Tab.All);
        }

        private void ButtonTabInstalled_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(Addon_Tab.Installed);
        }

        private void ButtonTabUpdates_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(Addon_Tab.Updates);
        }

        private void ButtonTabAvailable_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(Addon_Tab.Available);
        }

        private void CheckBoxBlizzard_Changed(object sender, RoutedEventArgs e)
        {
            if (!pReady)
                return;

            // Toggling the checkbox changes which folders are hidden, so both the lists and the
            // badge counts are recomputed.
            RefreshViews();
        }

        private void ButtonOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            string root = Addon_Handler.GetAddonsRoot();

            if (string.IsNullOrEmpty(root))
            {
                TextBlockStatus.Text = "未设置游戏路径，无法打开 AddOns 文件夹。";
                return;
            }

            try
            {
                // A missing folder is created first, so the shell opens an existing path.
                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                // The path is quoted so that paths with spaces reach the shell as one argument.
                Process.Start("explorer.exe", "\"" + root + "\"");
            }
            catch (Exception ex)
            {
                // Errors from creating the folder and from starting the process are both logged,
                // and the status line shows a failure.
                Logger.Log("Addons: 打开 AddOns 文件夹失败: " + ex.Message);
                TextBlockStatus.Text = "打开 AddOns 文件夹失败。";
            }
        }
    }
}
