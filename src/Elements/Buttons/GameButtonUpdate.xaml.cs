using System.Windows.Controls;

namespace QuateRix.Elements.Buttons {
    public partial class GameButtonUpdate : Button {
        /// <summary>
        /// Loads the XAML, which sets the caption from Lang.game_button_update.
        /// </summary>
        public GameButtonUpdate() {
            InitializeComponent();
        }
    }
}
