using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace QuateRix.Library
{
    internal static class Animations
    {
        public static void FadeIn(UIElement element, int milliseconds)
        {
            // Made visible first, because a collapsed element would not show the fade.
            element.Visibility = Visibility.Visible;
            // Starts from 0 every time, even when the element is already partly visible.
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(milliseconds)));
        }

        /// <summary>
        /// Collapses the element once it is fully transparent, unless a fade-in replaced this
        /// animation in the meantime.
        /// </summary>
        public static void FadeOut(UIElement element, int milliseconds)
        {
            // Only a target value is given, so the fade starts from the current opacity and not
            // from 1.
            DoubleAnimation animation = new DoubleAnimation(0d, TimeSpan.FromMilliseconds(milliseconds));
            animation.Completed += (sender, e) =>
            {
                if (element.Opacity == 0d)
                {
                    element.Visibility = Visibility.Collapsed;
                }
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }
}
