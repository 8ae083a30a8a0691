/*
 * Dimming overlay that fades in or out over 300 ms each time Toggle runs. A click on it hides it
 * and also toggles the main window's gameMoreOptions control when that window is a Launcher.
 */
using QuateRix.Library;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuateRix.Elements.Popups {
    public partial class Darkness_Fog : Border {
        public Darkness_Fog() {
            InitializeComponent();
        }

        // Methods
        public void Toggle() {
            // Hidden and Collapsed both count as not shown, so either one fades in.
            if (this.Visibility == Visibility.Visible) {
                Animations.FadeOut(this, 300);
            } else {
                Animations.FadeIn(this, 300);
            }
        }

        // Interaction
        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            Toggle();

            if (Application.Current.MainWindow is Launcher) {
                (Application.Current.MainWindow as Launcher).gameMoreOptions.Toggle();
            }
        }
    }
}
