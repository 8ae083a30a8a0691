/*
 * Load empties the list and shows a loading text while it fetches the first page of articles. It
 * then adds one button per article, showing the headline and a dimmed date. A click hides this
 * page and passes the article to the main window's article viewer, which works only if the main
 * window is a Launcher.
 */
using QuateRix.Library;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Pages
{
    /// <summary>
    /// The list of the newest articles; a click opens one in the launcher's article viewer.
    /// </summary>
    public partial class News : UserControl
    {
        public News()
        {
            InitializeComponent();
        }

        public async void Load()
        {
            // Unlike Changelog, the list is cleared before the fetch, so a failed fetch leaves it
            // empty.
            spArticles.Children.Clear();
            TextBlockLoading.Visibility = Visibility.Visible;
            Animations.FadeIn(this, 300);

            List<Newton_Main.LauncherArticlesResponse> articles = await Newton_Peek.LauncherArticlesResponse(1);
            // The loading text is hidden whether or not the fetch succeeded.
            TextBlockLoading.Visibility = Visibility.Collapsed;
            if (articles == null)
            {
                return;
            }

            foreach (Newton_Main.LauncherArticlesResponse article in articles)
            {
                Button entry = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = article.Headline_EN, FontWeight = FontWeights.Bold },
                            new TextBlock { Text = article.Date, Opacity = 0.7 }
                        }
                    }
                };
                // Each foreach iteration has its own article variable, so every button opens its
                // own article and not the last one.
                entry.Click += (sender, e) => OpenArticle(article);
                spArticles.Children.Add(entry);
            }
        }

        public void Unload()
        {
            Visibility = Visibility.Hidden;
        }

        private void OpenArticle(Newton_Main.LauncherArticlesResponse article)
        {
            // If the main window is not a Launcher, the click does nothing and this page stays
            // visible.
            if (Application.Current.MainWindow is Launcher launcher)
            {
                // Hiding this page first means only the viewer is visible once it fades in.
                Unload();
                launcher.pageArticleViewer.Load(article);
            }
        }
    }
}
