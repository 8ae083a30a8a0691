/*
 * Switch styled in XAML; its checked state comes from ToggleButton.
 */
using System.Windows.Controls.Primitives;

namespace QuateRix.Elements.Togglers {
    public partial class Toggle_Switch : ToggleButton {
        public Toggle_Switch() {
            InitializeComponent();
        }
    }
}
