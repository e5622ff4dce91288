/*
 * Tab item whose header is a CloseableHeader control carrying a title label and a close button.
 * Clicking the button raises Closing with the tab as argument, and selecting the tab raises
 * TabActivated. Neither event removes or changes the tab itself, so subscribers decide what
 * happens. Selection also recolours the header text and button: white when selected, and the
 * application's darkGray resource otherwise.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    class ClosableTab : TabItem
    {
        public delegate void GenericHandler(object o);

        public event GenericHandler Closing;  //This is raised when the x close button is pressed.
        public event GenericHandler TabActivated;  //This is raised when the tab is selected.

        public ClosableTab()
        {
            //Create an instance of the custom header, add an event handlers and set it to the custom header
            CloseableHeader ch = new();
            // Leaves a 5-unit gap to the right of each tab.
            Margin = new( 0, 0, 5, 0 );
            Header = ch;
            ch.button_close.MouseEnter += new MouseEventHandler( button_close_MouseEnter );
            ch.button_close.MouseLeave += new MouseEventHandler( button_close_MouseLeave );
            ch.button_close.Click += new System.Windows.RoutedEventHandler( button_close_Click );
            ch.label_TabTitle.SizeChanged += new System.Windows.SizeChangedEventHandler( label_TabTitle_SizeChanged );
        }

        //Title property
        public string Title { get { return (string)( (CloseableHeader)Header ).label_TabTitle.Content; } set { ( (CloseableHeader)Header ).label_TabTitle.Content = value; } }

        protected override void OnSelected( System.Windows.RoutedEventArgs e )
        {
            base.OnSelected( e );
            ( (CloseableHeader)Header ).label_TabTitle.Foreground = new SolidColorBrush( Colors.White );
            ( (CloseableHeader)Header ).button_close.Foreground = new SolidColorBrush( Colors.White );
            // Raised after the header is recoloured, so handlers see the selected styling.
            TabActivated?.Invoke( this );
        }
        /// <summary>
        /// Looks up darkGray in the application resources on every deselection; if it is missing or
        /// not a SolidColorBrush, the as cast yields null.
        /// </summary>
        protected override void OnUnselected( System.Windows.RoutedEventArgs e ) {
            base.OnUnselected( e );
            ( (CloseableHeader)Header ).label_TabTitle.Foreground = System.Windows.Application.Current.Resources[ "darkGray" ] as SolidColorBrush;
            ( (CloseableHeader)Header ).button_close.Foreground = System.Windows.Application.Current.Resources[ "darkGray" ] as SolidColorBrush;
        }

        protected override void OnMouseEnter( MouseEventArgs e ) {
            base.OnMouseEnter( e );
        }
        protected override void OnMouseLeave( MouseEventArgs e ) {
            base.OnMouseLeave( e );
        }

        private void button_close_MouseEnter( object sender, MouseEventArgs e ) {
        }
        private void button_close_MouseLeave( object sender, MouseEventArgs e ) {
        }
        private void button_close_Click( object sender, System.Windows.RoutedEventArgs e )
        {
            // Passes this tab so one handler can serve many tabs.
            Closing?.Invoke( this );
        }

        private void label_TabTitle_SizeChanged( object sender, System.Windows.SizeChangedEventArgs e ) { }
    }
}
