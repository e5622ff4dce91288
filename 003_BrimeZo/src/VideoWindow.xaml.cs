using System.Windows;

namespace BrimeZo
{
    /// <summary>The video frame under the mouse, with its time.</summary>
    public partial class VideoWindow : Window
    {
        public VideoWindow()
        {
            InitializeComponent();
        }
    }
}
