/*
 * Spinner control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace QuateRix.Elements.Spinners {
    public partial class Dotted_Spinner : UserControl {
        public Dotted_Spinner() {
            InitializeComponent();
        }
    }
}
