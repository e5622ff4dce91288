/*
 * Dialog that mixes a colour from three channel sliders, shows a live preview with numeric labels,
 * and exposes the result as SelectedColor for the caller to read after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for ColorPickerWindow.xaml
    /// </summary>
    public partial class ColorPickerWindow : Window
    {
        public Color SelectedColor { get; private set; }

        public ColorPickerWindow( Color initial )
        {
            InitializeComponent();
            // Seeds the sliders from the initial colour; alpha is not carried over, because the
            // result is always built opaque with FromRgb.
            sliderR.Value = initial.R;
            sliderG.Value = initial.G;
            sliderB.Value = initial.B;
            UpdatePreview();
        }

        private void Slider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The cast drops any fraction, so 127.9 becomes 127.
            byte r = (byte)sliderR.Value;
            byte g = (byte)sliderG.Value;
            byte b = (byte)sliderB.Value;
            SelectedColor = Color.FromRgb( r, g, b );
            colorPreview.Background = new SolidColorBrush( SelectedColor );
            labelR.Content = r.ToString();
            labelG.Content = g.ToString();
            labelB.Content = b.ToString();
        }

        private void OK_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = false;
            Close();
        }
    }
}
