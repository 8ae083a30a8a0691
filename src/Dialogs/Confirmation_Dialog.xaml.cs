using System;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Dialogs {
    /// <summary>
    /// A question laid over the whole launcher window; it removes itself once answered.
    /// </summary>
    public partial class Confirmation_Dialog : Border {
        public Confirmation_Dialog(string title, string text) {
            InitializeComponent();
            titleHolder.Text = title;
            textHolder.Text = text;
        }

        public bool IsConfirmed { get; private set; }
        public event EventHandler<bool> OnConfirmationChanged;

        // Methods
        private void Answer(bool confirmed) {
            // IsConfirmed is set before the event fires, so a handler that reads it sees the new
            // answer.
            IsConfirmed = confirmed;
            // Subscribers hear the answer while the dialog is still in its panel. It removes
            // itself only when its parent is a Panel.
            OnConfirmationChanged?.Invoke(this, confirmed);
            (Parent as Panel)?.Children.Remove(this);
        }

        // Interaction
        private void btnAccept_Click(object sender, RoutedEventArgs e) {
            Answer(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            Answer(false);
        }
    }
}
