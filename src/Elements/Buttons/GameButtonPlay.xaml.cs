using System.Windows.Controls;

namespace QuateRix.Elements.Buttons {
    public partial class GameButtonPlay : Button {
        /// <summary>
        /// Loads the XAML, which sets the caption from Lang.game_button_play.
        /// </summary>
        public GameButtonPlay() {
            InitializeComponent();
        }
    }
}
