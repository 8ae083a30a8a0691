using QuateRix.Library;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Pages
{
    /// <summary>
    /// The home page. The launcher window puts its own content (the news cards) into it and names
    /// elements of that content, which WPF refuses inside a page that has XAML of its own; so this
    /// page is made in code, and so is its headline list.
    /// </summary>
    public class Home : UserControl
    {
        public readonly WrapPanel wpArticlesBottom = new WrapPanel();

        public void Load()
        {
            Animations.FadeIn(this, 300);
            RefreshArticles();
        }

        public void Unload()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>Lists the headlines of the first page of articles.</summary>
        public async void RefreshArticles()
        {
            List<Newton_Main.LauncherArticlesResponse> articles = await Newton_Peek.LauncherArticlesResponse(1);
            if (articles == null)
            {
                return;
            }

            wpArticlesBottom.Children.Clear();
            foreach (Newton_Main.LauncherArticlesResponse article in articles)
            {
                wpArticlesBottom.Children.Add(new TextBlock { Text = article.Headline_EN, Margin = new Thickness(0, 0, 16, 4) });
            }
        }
    }
}
