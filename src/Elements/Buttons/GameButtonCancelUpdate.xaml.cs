using System.Windows.Controls;

namespace QuateRix.Elements.Buttons {
    public partial class GameButtonCancelUpdate : Button {
        /// <summary>
        /// Loads the XAML, which sets the caption from Lang.game_button_cancel_update.
        /// </summary>
        public GameButtonCancelUpdate() {
            InitializeComponent();
        }
    }
}
