using System.Windows.Controls;

namespace BrimeZo
{
    /// <summary>Shown over the spectrogram while it is computed.</summary>
    public partial class LoadingAnimation : UserControl
    {
        public LoadingAnimation()
        {
            InitializeComponent();
        }
    }
}
