/*
 * Displays one local add-on as a row. On Loaded it fills the text fields from the Local_Addon and
 * shows the update button only in the UpdateAvailable state. The delete button is shown unless
 * Addon_Handler.IsBlizzardAddon flags the folder or the mandatory flag is set. Button clicks only
 * raise events, and the host carries out the update or deletion.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuateRix.Library;

namespace QuateRix.Modules.Addons {

    public partial class Local_Addon_Span : UserControl {

        private readonly Local_Addon pAddon;
        private readonly Addon_State pState;
        /// <summary>
        /// This can be set before Loaded: it is stored here and applied again when the control
        /// loads.
        /// </summary>
        private bool pMandatory;

        public Local_Addon_Span(Local_Addon addon, Addon_State state) {
            InitializeComponent();
            pAddon = addon;
            pState = state;
        }

        public Local_Addon Addon => pAddon;
        public event EventHandler UpdateRequested;
        public event EventHandler DeleteRequested;

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (pAddon == null) return;
            // When the title is blank or whitespace, the folder name is shown instead.
            nameHolder.Text = string.IsNullOrWhiteSpace(pAddon.Title) ? pAddon.FolderName : pAddon.Title;
            versionHolder.Text = string.IsNullOrWhiteSpace(pAddon.Version) ? "版本未知" : pAddon.Version;
            folderHolder.Text = pAddon.FolderName;
            sizeHolder.Text = pAddon.Size.SizeSuffix(2);
            timeHolder.Text = pAddon.LastWrite == DateTime.MinValue ? "未知" : pAddon.LastWrite.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

            ButtonUpdate.Visibility = pState == Addon_State.UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
            ButtonDelete.Visibility = Addon_Handler.IsBlizzardAddon(pAddon.FolderName) ? Visibility.Collapsed : Visibility.Visible;
            // This runs last so that a mandatory add-on hides the delete button even when the
            // check above showed it.
            ApplyMandatoryState();
        }

        public void SetMandatory(bool mandatory) {
            pMandatory = mandatory;
            ApplyMandatoryState();
        }

        private void ApplyMandatoryState() {
            badgeMandatory.Visibility = pMandatory ? Visibility.Visible : Visibility.Collapsed;
            if (pMandatory) ButtonDelete.Visibility = Visibility.Collapsed;
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e) {
            UpdateRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ButtonDelete_Click(object sender, RoutedEventArgs e) {
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
