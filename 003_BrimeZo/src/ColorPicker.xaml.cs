/*
 * Builds a row of colour swatches from a fixed list and records the current choice as a swatch's
 * size: the selected swatch is 22 units square and the rest are 16. Clicking a swatch shrinks all
 * of them to 16 and enlarges the clicked one. getSelectedColor finds the selection by looking for
 * the rectangle that is 22 wide.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for ColorPicker.xaml
    /// </summary>
    public partial class ColorPicker : UserControl
    {
        /// <summary>
        /// Normal and selected swatch sizes used by the click handler; they must stay equal to the
        /// 16 and 22 written in the constructor and tested in getSelectedColor.
        /// </summary>
        int w = 16, sw = 22;

        public ColorPicker()
        {
            InitializeComponent();

            string[] b = { "#FFFFFF", "#eef34d", "#dadb9c", "#e8a71a", "#e84646", "#d148cc", "#9d58c5", "#3535da", "#0099ff", "#6af0f0", "#47e1a4", "#44a344", "#c2ee6a" };
            for ( int i = 0; i < b.Length; i++ )
            {
                Color c1 = (Color)ColorConverter.ConvertFromString( b[ i ] );
                Rectangle s1 = new();
                s1.Width = s1.Height = 16;
                s1.Fill = new SolidColorBrush( c1 );
                s1.Margin = new( 1 );
                s1.MouseEnter += new System.Windows.Input.MouseEventHandler( R_MouseEnter );
                s1.MouseLeave += new System.Windows.Input.MouseEventHandler( R_MouseLeave );
                s1.MouseDown += new System.Windows.Input.MouseButtonEventHandler( R_MouseDown );
                s1.StrokeThickness = 0;
                // The stroke is set but has zero thickness, so no border shows.
                s1.Stroke = new SolidColorBrush( Colors.White );
                // The first colour in the list starts out selected.
                if ( i == 0 )
                {
                    s1.Width = 22;
                    s1.Height = 22;
                }
                ColorPanel.Children.Add( s1 );
            }
        }

        public Color getSelectedColor()
        {
            foreach ( Rectangle r in ColorPanel.Children )
            {
                if ( r.Width == 22 )
                    return ( (SolidColorBrush)r.Fill ).Color;

            }
            // Falls back to white when no swatch is 22 wide.
            return Colors.White;
        }

        private void R_MouseDown( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            foreach ( Rectangle r in ColorPanel.Children )
            {
                r.Width = w;
                r.Height = w;
            }
            Rectangle s1 = (Rectangle)sender;
            s1.Width = sw;
            s1.Height = sw;
            return;
        }

        private void R_MouseLeave( object sender, System.Windows.Input.MouseEventArgs e )
        {
            Rectangle s1 = (Rectangle)sender;
            return;
        }

        private void R_MouseEnter( object sender, System.Windows.Input.MouseEventArgs e )
        {
            Rectangle s1 = (Rectangle)sender;
            return;
        }
    }
}
