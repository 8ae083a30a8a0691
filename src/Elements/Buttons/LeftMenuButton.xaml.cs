using System.Windows.Controls;

namespace QuateRix.Elements.Buttons {
    public partial class LeftMenuButton : Button {
        /// <summary>
        /// Loads the XAML, which sets the caption from Lang.left_menu_button_home.
        /// </summary>
        public LeftMenuButton() {
            InitializeComponent();
        }
    }
}
