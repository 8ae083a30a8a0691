using QuateRix.Languages;
using QuateRix.Library;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Elements.Popups {
    public partial class Game_More_Options : Border {
        public Game_More_Options() {
            InitializeComponent();
        }

        // Methods
        public void Toggle() {
            // Any state other than Visible fades in, in step with Darkness_Fog.
            if (this.Visibility == Visibility.Visible) Animations.FadeOut(this, 300); else Animations.FadeIn(this, 300);
        }

        private void ShowUpdateMode() {
            toggleUpdateMode.IsChecked = Launcher_Settings.CheckFullGame;
            updateModeHolder.Text = Launcher_Settings.CheckFullGame ? Lang.game_popup_more_toggle_full_game : Lang.game_popup_more_toggle_only_updates;
        }

        // Interaction
        private void Border_Loaded(object sender, RoutedEventArgs e) {
            ShowUpdateMode();
        }

        private void toggleUpdateMode_Click(object sender, RoutedEventArgs e) {
            Launcher_Settings.CheckFullGame = toggleUpdateMode.IsChecked == true;
            Launcher_Settings.Save();
            ShowUpdateMode();

            // The whole client is checked again with the new mode, unless a check or an update
            // is already running.
            if (Application.Current.MainWindow is Launcher mainWindow && mainWindow.isUpdatingGame is false && mainWindow.isCheckingGame is false) {
                mainWindow.CheckForUpdates();
            }
        }
    }
}
