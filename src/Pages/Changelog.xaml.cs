/*
 * Load fades the page in and starts RefreshChangelogs. That method replaces the list with two text
 * blocks per entry: a bold title and date, then a wrapped plain-text body made by
 * Article_Viewer.HtmlToText.
 */
using QuateRix.Library;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Pages
{
    public partial class Changelog : UserControl
    {
        public Changelog()
        {
            InitializeComponent();
        }

        public void Load()
        {
            Animations.FadeIn(this, 300);
            // RefreshChangelogs is async void, so Load returns before the list is filled.
            RefreshChangelogs();
        }

        public void Unload()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>Lists every changelog, newest first as the server sends them.</summary>
        public async void RefreshChangelogs()
        {
            List<Newton_Main.ChangelogsResponse> changelogs = await Newton_Peek.ChangelogsResponse();
            if (changelogs == null)
            {
                // After a failed fetch the entries already shown stay on screen.
                return;
            }

            // The old entries are cleared only after a successful fetch, so a refresh never leaves
            // the list empty because of an error.
            spChangelogs.Children.Clear();
            foreach (Newton_Main.ChangelogsResponse changelog in changelogs)
            {
                spChangelogs.Children.Add(new TextBlock { Text = changelog.Title + "  " + changelog.Date, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) });
                spChangelogs.Children.Add(new TextBlock { Text = Pages.Article_Viewer.HtmlToText(changelog.Content), TextWrapping = TextWrapping.Wrap });
            }
        }
    }
}
