/*
 * Displays one add-on from the server list as a card with a picture, a name, an optional version
 * badge, a one-line description and a size. Its state sets the install button's label, style and
 * tooltip. Installed and UpdateAvailable both show the remove button unless the server marks the
 * add-on mandatory. Clicks only raise DownloadRequested or DeleteRequested for the host.
 * ShowProgress lets the host disable both buttons and put a status text in place of the label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuateRix.Library;

namespace QuateRix.Modules.Addons {
    public partial class Server_Addon_Span : UserControl {

        private readonly Newton_Main.AddonsListResponse pAddon;
        private readonly Addon_State pState;

        public Server_Addon_Span(Newton_Main.AddonsListResponse addon, Addon_State state) {
            InitializeComponent();
            pAddon = addon;
            pState = state;
        }

        public Newton_Main.AddonsListResponse Addon => pAddon;
        public event EventHandler DownloadRequested;
        public event EventHandler DeleteRequested;

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (pAddon == null) return;

            pictureHolder.SetImageBrushSource(pAddon.PictureUrl, UriKind.Absolute);
            nameHolder.Text = string.IsNullOrWhiteSpace(pAddon.Name) ? "未命名插件" : pAddon.Name;
            if (!string.IsNullOrWhiteSpace(pAddon.Version)) {
                versionHolder.Text = pAddon.Version.Trim();
                badgeVersion.Visibility = Visibility.Visible;
            } else {
                badgeVersion.Visibility = Visibility.Collapsed;
            }
            // Line breaks become spaces so the description stays on one line, and the same text
            // also goes into the tooltip.
            string desc = string.IsNullOrWhiteSpace(pAddon.Description) ? "没有描述。" : pAddon.Description.Replace("\r", " ").Replace("\n", " ").Trim();
            descriptionHolder.Text = desc;
            descriptionHolder.ToolTip = desc;
            sizeHolder.Text = GetTotalSize().SizeSuffix(2);
            ApplyState();
        }

        /// <summary>
        /// Uses the server's TotalSize when it is positive, and otherwise adds up the sizes of the
        /// non-null files. For example, files of 1000 and 2500 bytes with TotalSize 0 give 3500,
        /// and a null Files list gives 0.
        /// </summary>
        private long GetTotalSize() {
            if (pAddon.TotalSize > 0) return pAddon.TotalSize;
            long t = 0;
            if (pAddon.Files != null) foreach (Newton_Main.AddonFile f in pAddon.Files) if (f != null) t += f.Size;
            return t;
        }

        private void ApplyState() {
            // UpdateAvailable counts as installed, so an outdated copy can still be removed.
            bool installed = pState == Addon_State.Installed || pState == Addon_State.UpdateAvailable;
            bool lockedByServer = pAddon != null && pAddon.Mandatory;
            ButtonRemove.Visibility = installed && !lockedByServer ? Visibility.Visible : Visibility.Collapsed;
            badgeMandatory.Visibility = lockedByServer ? Visibility.Visible : Visibility.Collapsed;
            switch (pState) {
                case Addon_State.Installed:
                    ButtonInstall.Content = "重装";
                    ButtonInstall.Style = (Style)Application.Current.Resources["headerLoginButton"];
                    ButtonInstall.ToolTip = "点击可重新安装（旧目录会备份为 .bak）";
                    break;
                case Addon_State.UpdateAvailable:
                    ButtonInstall.Content = "更新";
                    ButtonInstall.Style = (Style)Application.Current.Resources["buttonPrimaryGradient"];
                    ButtonInstall.ToolTip = "本地文件与服务端清单不一致，点击更新";
                    break;
                // Any state other than the two above, including not installed, gets the install
                // label.
                default:
                    ButtonInstall.Content = "安装";
                    ButtonInstall.Style = (Style)Application.Current.Resources["buttonPrimaryGradient"];
                    ButtonInstall.ToolTip = "下载并安装到 Interface/AddOns";
                    break;
            }
        }

        private void ButtonInstall_Click(object sender, RoutedEventArgs e) {
            DownloadRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e) {
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both buttons stay disabled after this, because no method in this control enables them
        /// again.
        /// </summary>
        public void ShowProgress(string text) {
            ButtonInstall.IsEnabled = false;
            ButtonRemove.IsEnabled = false;
            ButtonInstall.Content = text;
        }
    }
}
