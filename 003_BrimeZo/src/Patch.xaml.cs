/*
 * Draws one patch card: a polyline of points supplied by the caller, vertical guide lines for 7 to
 * 14 Hz with labels at 8, 10, 12 and 14, a type label and a close button. Mouse enter and leave on
 * the control call Highlight, which thickens the border, darkens the gradient and makes the line
 * opaque. The public border handlers let a caller hook the same effect to another element. Each
 * layout pass repositions the guide lines through HztoXPos, which needs an explicit Width. SetType
 * colors the label and line, and the Close event hands the patch to whatever handler removes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for Patch.xaml
    /// </summary>
    public partial class Patch : UserControl
    {
        public delegate void GenericEvent(Patch s);
        public event GenericEvent Close;

        
        public double[] prof = null;
        public bool isSelected;
        /// <summary>
        /// Highlight dereferences this border, so it must be set before the pointer first enters
        /// the control.
        /// </summary>
        public Border rectBorder=null;
        public double x1;
        public double x2;
        public PatchType swatchType;



        public Patch()
        {
            InitializeComponent();
            closeButton.PreviewMouseLeftButtonUp += CloseButton_PreviewMouseLeftButtonUp;
            LayoutUpdated += Swatch_LayoutUpdated;
            MouseEnter += Patch_MouseEnter;
            MouseLeave += Patch_MouseLeave;
            // Starts at the unhighlighted opacity that Highlight(false) restores.
            line.Opacity = 0.7;
        }

        void Highlight(bool isHighlight)
        {
            if (isHighlight) {
                rectBorder.BorderThickness = new Thickness(2);
                GradStop1.Color = Color.FromArgb(255, 0, 0, 0);
                GradStop2.Color = Color.FromArgb(85, 17, 17, 17);
                line.Opacity = 1.0;

            }

            else {
                rectBorder.BorderThickness = new Thickness(1);
                GradStop1.Color = Color.FromArgb(187, 0, 0, 0);
                GradStop2.Color = Color.FromArgb(35, 17, 17, 17);
                line.Opacity = 0.7;
            }
        
        }

        private void Patch_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
        }

        private void Patch_MouseEnter(object sender, MouseEventArgs e)
        {
            Highlight(true);
            
        }

        private void Swatch_LayoutUpdated(object sender, EventArgs e)
        {
            // Width stays NaN until a width is set explicitly, and then every position is NaN, so
            // the guides are left untouched.
            if (double.IsNaN(HztoXPos(7))) return;

            line7hz.X1 = HztoXPos(7);
            line8hz.X1 = HztoXPos(8);
            line9hz.X1 = HztoXPos(9);
            line10hz.X1 = HztoXPos(10);
            line11hz.X1 = HztoXPos(11);
            line12hz.X1 = HztoXPos(12);
            line13hz.X1 = HztoXPos(13);
            line14hz.X1 = HztoXPos(14);

            // Each guide is vertical, so both ends share the x from HztoXPos.
            line7hz.X2 = line7hz.X1;
            line8hz.X2 = line8hz.X1;
            line9hz.X2 = line9hz.X1;
            line10hz.X2 = line10hz.X1;
            line11hz.X2 = line11hz.X1;
            line12hz.X2 = line12hz.X1;
            line13hz.X2 = line13hz.X1;
            line14hz.X2 = line14hz.X1;

            // Each label sits 9 or 12 pixels left of its line and 2 pixels above the top.
            label8hz.Margin = new Thickness(line8hz.X1 - 9, -2, 0, 0);
            label10hz.Margin = new Thickness(line10hz.X1 - 12, -2, 0, 0);
            label12hz.Margin = new Thickness(line12hz.X1 - 12, -2, 0, 0);
            label14hz.Margin = new Thickness(line14hz.X1 - 12, -2, 0, 0);

        }

        /// <summary>
        /// Maps a frequency linearly onto the control width, with 5 Hz at x = 0. For Width 264, 7
        /// Hz gives (7 - 5) * 16 / 264 * 264 = 32 pixels and 14 Hz gives 144.
        /// </summary>
        public double HztoXPos(double hz)
        {
            double width = this.Width;
            return (hz - 5) * 16.0 / 264.0 * width;
        }


        /// <summary>
        /// Highlight also writes GradStop1, so the color set here stays only until the next mouse
        /// enter or leave.
        /// </summary>
        public void Select(bool t)
        {
            isSelected = t;
            if (t)
                GradStop1.Color = ((SolidColorBrush)typeLabel.Foreground).Color;
            else GradStop1.Color = Colors.White;
        }

        private void CloseButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Raised when the left button is released over the close button; nothing happens if no
            // handler is attached.
            if (Close != null) Close(this);
        }

        public void PatchBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            Highlight(true);
        }

        public void PatchBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
        }


        public void SetPoints(PointCollection p)
        {
            line.Points = p;

        }

        public void SetType(PatchType t)
        {
            Color col = Color.FromArgb(255, 45, 170, 255);
            Color colA = Color.FromArgb(255, 161, 230, 64);

            // Only Spindle and NonSpindle change the colors and text. Any other value keeps the
            // previous brushes and label but is still stored in swatchType.
            if (t == PatchType.Spindle)
            {
                
                typeLabel.Foreground =new SolidColorBrush(col);
                line.Stroke = new SolidColorBrush(col);
               
                typeLabel.Content = "Spindle";
            }
            if (t == PatchType.NonSpindle)
            { 
                typeLabel.Foreground = new SolidColorBrush(colA);
                line.Stroke = new SolidColorBrush(colA);
               
                typeLabel.Content = "Non-Spindle";
            }
            swatchType = t;
            // The close button takes the same brush instance as the border.
            closeButton.Background = border.BorderBrush;
        }
    }
}
