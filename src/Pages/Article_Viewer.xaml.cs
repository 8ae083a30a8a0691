/*
 * The article viewer shows one article from its English fields and fades in, and Unload only hides
 * it. HtmlToText turns article HTML into plain text, and the changelog page uses it too.
 */
using HtmlAgilityPack;
using QuateRix.Languages;
using QuateRix.Library;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace QuateRix.Pages
{
    public partial class Article_Viewer : UserControl
    {
        public Article_Viewer()
        {
            InitializeComponent();
        }

        public void Load(Newton_Main.LauncherArticlesResponse article)
        {
            headlineHolder.Text = article.Headline_EN;
            bylineHolder.Text = Lang.article_text_posted_by + " " + article.Author + " " + Lang.article_text_on_date + " " + article.Date;
            contentHolder.Text = HtmlToText(article.Content_EN);
            Animations.FadeIn(this, 300);
        }

        public void Unload()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>The text of an HTML fragment, with its entities decoded and each paragraph, line break and list item on a line of its own.</summary>
        internal static string HtmlToText(string html)
        {
            HtmlDocument document = new HtmlDocument();
            // Null content loads an empty document, so the result is an empty string.
            document.LoadHtml(html ?? string.Empty);
            // ToList takes a snapshot of the matches first, because inserting text nodes while
            // Descendants is still being enumerated would change the tree under it.
            foreach (HtmlNode node in document.DocumentNode.Descendants().Where(n => n.Name == "p" || n.Name == "br" || n.Name == "li").ToList())
            {
                node.ParentNode.InsertBefore(document.CreateTextNode("\n"), node);
                node.ParentNode.InsertAfter(document.CreateTextNode("\n"), node);
            }
            // For example, "<p>A</p><p>B &amp; C</p>" becomes "\nA\n\nB & C\n". Each whitespace
            // run that holds a newline shrinks to one "\n", and Trim then gives "A\nB & C".
            return Regex.Replace(HtmlEntity.DeEntitize(document.DocumentNode.InnerText), @"\s*\n\s*", "\n").Trim();
        }
    }
}
