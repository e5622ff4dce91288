using System.Windows.Controls;

namespace BrimeZo
{
    /// <summary>A ClosableTab's header: its title and close button.</summary>
    public partial class CloseableHeader : UserControl
    {
        public CloseableHeader()
        {
            InitializeComponent();
        }
    }
}
