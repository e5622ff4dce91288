/*
 * Lets the user drag out a horizontal span across the control and reports its left and right x
 * through three events. The span is drawn as one translucent rounded rectangle on mainCanvas. A
 * mouse-down, or a move with the left button already held, calls StartSelection, which captures
 * the mouse, records the anchor x and replaces the canvas contents with a fresh rectangle. Later
 * moves reshape the rectangle through SelectTo and raise DragSelection. A mouse-up calls
 * EndSelection, which releases capture and raises NewSelection, and SetSelection runs the same
 * start and end pair from code.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for RangeSelector.xaml
    /// </summary>
    public partial class RangeSelector : UserControl
    {
        public delegate void RangeEvent(double x1, double x2 );
        /// <summary>
        /// Each event starts with an empty handler, so raising it when nothing has subscribed does
        /// nothing instead of throwing.
        /// </summary>
        public event RangeEvent NewSelection = delegate { };
        public event RangeEvent BeginSelection = delegate { };
        public event RangeEvent DragSelection = delegate { };

        /// <summary>
        /// Gap in pixels above and below the rectangle; its height is ActualHeight minus twice
        /// this, e.g. 120 - 20 = 100.
        /// </summary>
        int margin = 10;
        bool selecting = false;
        /// <summary>
        /// Anchor x of the current drag; SelectTo measures the rectangle from here.
        /// </summary>
        double mouseDownX = -1;
        public RangeSelector()
        {
            this.InitializeComponent();
            this.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(RangeSelector_MouseDown);
            this.PreviewMouseUp += new System.Windows.Input.MouseButtonEventHandler(RangeSelector_MouseUp);
            this.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(RangeSelector_MouseMove);
            this.SizeChanged += RangeSelector_SizeChanged;
        }

        private void RangeSelector_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The cast expects every canvas child to be a Rectangle, which holds while
            // StartSelection is the only place that adds children.
            foreach (Rectangle r in mainCanvas.Children)
            {
                r.Height = ActualHeight - margin * 2;
            }
        }

        void SelectTo(double x)
        {
            if( mainCanvas.Children.Count > 0 )
            {
                Rectangle r = (Rectangle)mainCanvas.Children[0];
                // Keeps the width non-negative on either side of the anchor: anchor 100 and x 40
                // give left 40 and width 60.
                if (x < mouseDownX)
                {
                    Canvas.SetLeft(r, x);
                    r.Width = mouseDownX - x;
                }
                else
                {
                    Canvas.SetLeft(r, mouseDownX);
                    r.Width = x - mouseDownX;
                }
            }
        }
        private void RangeSelector_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!selecting)
                {
                    StartSelection(pos.X);
                }
                else
                {
                    SelectTo(pos.X);
                    if( mainCanvas.Children.Count > 0 )
                    {
                        Rectangle rTemp = (Rectangle)mainCanvas.Children[0];
                        // The reported end is left + width - 1, the last covered pixel: left 40
                        // and width 60 report (40, 99).
                        DragSelection(Canvas.GetLeft(rTemp), rTemp.Width + Canvas.GetLeft(rTemp) - 1);
                    }
                }
            }
        }

        public void Clear()
        {
            mainCanvas.Children.Clear();
        }
        private void RangeSelector_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);

            EndSelection(pos.X);
        }

        void EndSelection(double x)
        {
            SelectTo(x);
            this.ReleaseMouseCapture();
            if (mainCanvas.Children.Count > 0)
            {
                Rectangle r = (Rectangle)mainCanvas.Children[0];
                NewSelection(Canvas.GetLeft(r), r.Width + Canvas.GetLeft(r) - 1);
            }
            // Cleared last, so a mouse-up with no drag in progress still reshapes any existing
            // rectangle from the last anchor and raises NewSelection.
            selecting = false;
        }
        private void RangeSelector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);
            StartSelection(pos.X);
        }

        public void SetSelection(double x1, double x2)
        {
            StartSelection(x1);
            EndSelection(x2);
        }
        void StartSelection(double x)
        {
            // A second start during a drag is ignored, so the original anchor is kept.
            if (selecting) return;

            BeginSelection(x, x);

            this.CaptureMouse();
            selecting = true;

            // Only one rectangle exists at a time, and SelectTo and EndSelection read it as child
            // 0.
            mainCanvas.Children.Clear();
            Rectangle r = new Rectangle() {
                 RadiusX = 3, 
                 RadiusY = 3,
                Fill = new SolidColorBrush( Color.FromArgb( 15,255,255,255 ) ), 
                Stroke = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 
                Width = 1, Height = ActualHeight - margin * 2, StrokeThickness = 1 
            };
            mouseDownX = x;
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, margin);
            mainCanvas.Children.Add(r);
        }
    }
}
