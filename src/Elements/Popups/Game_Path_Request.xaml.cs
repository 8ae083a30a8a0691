/*
 * Popup that asks for the game folder. Browse opens a folder picker that starts at the saved path,
 * then stores and saves the chosen folder in Launcher_Settings. It then reruns the launcher's
 * update check and fades the popup out. Exit shuts the whole application down.
 */
using QuateRix.Library;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Elements.Popups {
    public partial class Game_Path_Request : Border {
        public Game_Path_Request() {
            InitializeComponent();
        }

        // Methods
        public void Show() {
            Animations.FadeIn(this, 300);
        }

        public void Close() {
            Animations.FadeOut(this, 300);
        }

        // Interaction
        private void btnBrowse_Click(object sender, RoutedEventArgs e) {
            if (Application.Current.MainWindow is Launcher mainWindow) {
                // Clicks are ignored while the launcher is updating or checking the game.
                if (mainWindow.isUpdatingGame is false && mainWindow.isCheckingGame is false) {
                    try {
                        using (System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog()) {
                            folderBrowser.SelectedPath = Launcher_Settings.GamePath;

                            // Cancel or a blank selection leaves the settings untouched and the
                            // popup open.
                            if (folderBrowser.ShowDialog().ToString() == "OK" && !string.IsNullOrWhiteSpace(folderBrowser.SelectedPath)) {
                                // Save Folder
                                Launcher_Settings.GamePath = folderBrowser.SelectedPath;
                                Launcher_Settings.Save();

                                // Recheck for updates
                                mainWindow.CheckForUpdates();

                                // Close
                                Close();
                            }
                        }
                    } catch (Exception excp) {
                        // Failures from the dialog, the save or the update check go to
                        // Error_Handler with the exception and the current stack trace.
                        Error_Handler.Justify(new StackTrace(), null, null, excp, true);
                    }
                }
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }
    }
}
