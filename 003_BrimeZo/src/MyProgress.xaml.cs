/*
 * A progress window. On creation it sets the bar to 0, clears the description and fades the quote
 * author and quote text in. SetLabel fills the description with the current task.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using ZLab;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for MyProgress.xaml
    /// </summary>
    public partial class MyProgress : Window
    {
        public MyProgress()
        {
            InitializeComponent();
            progbar.SetProgress(0);
            FadeIn(quoteAuthor);
            FadeIn(quoteText);
            descriptionLabel.Text = "";
        }

        /// <summary>
        /// Makes the element visible, then animates Opacity from 0 to 1 over 3 seconds. HoldEnd
        /// keeps it at 1 afterward, and the optional oncomplete runs when the animation ends.
        /// </summary>
        public static void FadeIn(FrameworkElement uc, EventHandler oncomplete = null)
        {
            DoubleAnimation fadeIn = new DoubleAnimation();
            fadeIn.From = 0.0;
            fadeIn.To = 1.0f;
            fadeIn.FillBehavior = FillBehavior.HoldEnd;
            uc.Visibility = Visibility.Visible;
            fadeIn.Duration = new Duration(TimeSpan.FromSeconds(3.0));
            if (oncomplete != null)
                fadeIn.Completed += oncomplete;
            uc.BeginAnimation(UserControl.OpacityProperty, fadeIn);
        }

        public void SetLabel(string doingwhat)
        {
            // Appends a fixed phrase to the task text, so "Loading" is shown as "Loading, take a
            // deep breath...".
            descriptionLabel.Text = doingwhat + ", take a deep breath...";
        }
    }
}
