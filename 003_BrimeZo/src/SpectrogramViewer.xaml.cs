/*
 * A WPF control that shows one of two spectrogram bitmaps with a sleep-stage line plot (the
 * hypnogram) drawn over it. Toolbar buttons switch `mouseMode`, and the mouse handlers read it. In
 * Cursor mode a press or drag reports the horizontal position as a fraction through
 * `PositionChange`. In Patch mode a drag draws a bordered rectangle that is passed out through
 * `NewPatch`. `hypnogram`, `patchBorder` and `spectromode` persist between calls, and
 * `SizeChanged` uses them to lay out the patches, the hypnogram and the position line again. The
 * envelope methods draw traces into `Bgra32` bitmaps pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using JaldeDex;

namespace BrimeZo
{
    /// <summary>
    /// The three ways a mouse drag is read. The toolbar buttons set it, and the MouseDown and
    /// MouseMove handlers branch on it.
    /// </summary>
    public enum SpectrogramMouseMode
    {
        Cursor,
        Segments,
        Patch
    }

    /// <summary>
    /// Interaction logic for SpectrogramViewer.xaml
    /// </summary>
    public partial class SpectrogramViewer : UserControl
    {
        public int hr_smoothing_factor = 3;

        public SpectrogramViewer()
        {
            InitializeComponent();
            mouseMode = SpectrogramMouseMode.Cursor;
            SizeChanged += SpectrogramViewer_SizeChanged;
            xHeadButton.Click += XHeadButton_Click;
            xHypButton.Click += XHypButton_Click;
            xHeadSC7A20.Click += ShowHeadPosition_SC7A20_Click;
            xHeadLIS12DW.Click += ShowHeadPosition_LIS12DW_Click;
            xCursorButton.Click += XCursor_Click;
            xPatchButton.Click += XPatch_Click;
            xSegmentsButton.Click += XSegments_Click;
            xXrayButton.Click += XXrayButton_Click;
            xSizeButton.Click += XSizeButton_Click;
            xLightButton.Click += XLightButton_Click;
            xHRButton.Click += XHRButton_Click;
            xSpO2Button.Click += XSpO2Button_Click;

            MouseDown += SpectrogramViewer_MouseDown;
            MouseMove += SpectrogramViewer_MouseMove;
            MouseUp += SpectrogramViewer_MouseUp;

            myPatchCanvas.Visibility = Visibility.Hidden;
            myHypCanvas.Visibility = Visibility.Visible;
            // Calling the cursor handler directly applies the Cursor layout: position line shown,
            // hypnogram shown, segment image hidden. The handler never reads its arguments, so
            // nulls are fine here.
            XCursor_Click(null, null);

            // The head-position trace stays hidden until the head button toggles it on.
            HeadPosLine.Visibility = Visibility.Hidden;
        }

        public delegate void StringEvent(string s);
        public delegate void doubleEvent(double x);

        /// <summary>
        /// Raised with the sensor name as a string, both from the toolbar buttons and from the
        /// context menu items built in EnableAccelType.
        /// </summary>
        public event StringEvent AccelTypeChange;
        private void ShowHeadPosition_SC7A20_Click(object sender, RoutedEventArgs e)
        {
            // The null check skips raising the event when nothing has subscribed.
            if(AccelTypeChange != null)
                AccelTypeChange("SC7A20");
        }

        private void ShowHeadPosition_LIS12DW_Click(object sender, RoutedEventArgs e)
        {
            if (AccelTypeChange != null)
                AccelTypeChange("LIS12DW");
        }

        private void XSpO2Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void XHeadButton_Click(object sender, RoutedEventArgs e)
        {
            // The width is copied from spectroArea on every toggle, so the trace matches the
            // current layout when it appears.
            HeadPosLine.Width = this.spectroArea.ActualWidth;
            HeadPosLine.Visibility = (HeadPosLine.Visibility == System.Windows.Visibility.Visible) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }
        private void XHypButton_Click(object sender, RoutedEventArgs e)
        {
            myHypCanvas.Visibility = (myHypCanvas.Visibility == System.Windows.Visibility.Visible) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

        private void XHRButton_Click(object sender, RoutedEventArgs e)
        {
        }

        public void ShowHR(bool visible)
        {
        }
        /// <summary>
        /// Raised on mouse up with the finished Border and its type. The Border's Tag holds the
        /// start fraction in X and the end fraction in Y.
        /// </summary>
        public delegate void PatchEvent(Border p, PatchType pt);
        public event PatchEvent NewPatch;

        public delegate void ScaleChangedEvent(object sender, int width);
        public event ScaleChangedEvent OnScaleChanged;

        /// <summary>
        /// 0 means bann_grid is on screen and 1 means bag is. ShowSpectrogram and ShowXRay set it.
        /// </summary>
        public int spectromode;
        /// <summary>
        /// Stored by createHypnogramBitmap. While it is null, the size button and SizeChanged skip
        /// all hypnogram drawing.
        /// </summary>
        int[] hypnogram;
        public WriteableBitmap bag;
        public WriteableBitmap bann_grid;

        public SpectrogramMouseMode mouseMode;

        private void XSegments_Click(object sender, RoutedEventArgs e)
        {
            // Segments mode hides both overlay canvases and the position line, and shows the
            // segment image with a pen cursor.
            this.Cursor = Cursors.Pen;
            segmImage.Cursor = Cursors.Pen;
            myPatchCanvas.Visibility = Visibility.Hidden;
            myHypCanvas.Visibility = Visibility.Hidden;
            mouseMode = SpectrogramMouseMode.Segments;
            posLine.Visibility = Visibility.Hidden;
            segmImage.Visibility = Visibility.Visible;
        }



        /// <summary>
        /// The patch being dragged. MouseDown sets it in Patch mode, MouseMove widens it, and
        /// MouseUp either keeps it or removes it.
        /// </summary>
        private Border patchBorder;

        private void SpectrogramViewer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Point location = e.GetPosition(specImage);
            if (patchBorder != null)
            {
                // A patch narrower than 10 pixels was a click rather than a drag, since its width
                // starts at 1. It is taken off the canvas and never reported.
                if (patchBorder.Width < 10)
                {
                    myPatchCanvas.Children.Remove(patchBorder);
                }
                else
                {
                    // Only kept patches get the hover handlers, which draw a 2-pixel border on
                    // enter and a 1-pixel border on leave.
                    patchBorder.MouseLeave += Patch_MouseLeave;
                    patchBorder.MouseEnter += Patch_MouseEnter;
                    if(NewPatch != null)
                        NewPatch(patchBorder, patchType);
                    // Clearing the field ends the drag, so later mouse moves no longer resize this
                    // patch.
                    patchBorder = null;
                }
            }
        }


        private void XCursor_Click(object sender, RoutedEventArgs e)
        {
            // Cursor mode shows the position line and the hypnogram, and hides the patch canvas
            // and the segment image.
            this.Cursor = Cursors.Arrow;
            mouseMode = SpectrogramMouseMode.Cursor;
            posLine.Visibility = Visibility.Visible;
            myPatchCanvas.Visibility = Visibility.Hidden;
            myHypCanvas.Visibility = Visibility.Visible;
            segmImage.Visibility = Visibility.Hidden;

        }


        private void XPatch_Click(object sender, RoutedEventArgs e)
        {
            // Patch mode shows the patch canvas instead of the hypnogram, so existing patches stay
            // visible while new ones are drawn.
            this.Cursor = Cursors.Pen;
            myPatchCanvas.Visibility = Visibility.Visible;
            myHypCanvas.Visibility = Visibility.Hidden;
            mouseMode = SpectrogramMouseMode.Patch;
            posLine.Visibility = Visibility.Hidden;
            segmImage.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Receives a fraction of the width, with 0 at the left edge. For example, x = 300 on a
        /// 1200-wide image gives 0.25.
        /// </summary>
        public event doubleEvent PositionChange;

        private void SpectrogramViewer_MouseMove(object sender, MouseEventArgs e)
        {
            Point location = e.GetPosition(specImage);
            // Works only while a button is held. The hit test requires the pointer to be over
            // specImage, unless the loading label is up and no image is shown yet.
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                HitTestResult rslt2 = null;
                rslt2 = VisualTreeHelper.HitTest((Visual)specImage, location);
                if (rslt2 != null || loadingLabel.Visibility == Visibility.Visible)
                {

                    if (mouseMode == SpectrogramMouseMode.Cursor)
                    {
                        // With no image, specImage has zero width. The position is then measured
                        // against spectroArea so the division has a real width.
                        if (specImage.ActualWidth == 0)
                        {
                            location = e.GetPosition(spectroArea);
                            PositionChange(location.X / spectroArea.ActualWidth);

                        }
                        else
                        {
                            PositionChange(location.X / specImage.ActualWidth);
                        }
                    }
                    if (mouseMode == SpectrogramMouseMode.Patch)
                    {
                        if (patchBorder != null)
                        {

                            // The width is the distance from the patch's left edge to the pointer,
                            // but at least 2. For example, left 100 and pointer 350 give 250;
                            // dragging left of the start keeps it at 2.
                            patchBorder.Width = Math.Max(2, location.X - Canvas.GetLeft(patchBorder));
                            // Point is a struct, so the copy taken from Tag is changed and stored
                            // back. Y records the end position as a fraction of the image width.
                            Point pnt = (Point)patchBorder.Tag;
                            pnt.Y = (location.X / specImage.ActualWidth);
                            patchBorder.Tag = pnt;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set on mouse down: the left button gives Spindle and the right gives NonSpindle. If both
        /// are pressed, the right button wins because it is checked second.
        /// </summary>
        public PatchType patchType;

        private void SpectrogramViewer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point location = e.GetPosition(specImage);
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                HitTestResult rslt2 = null;
                rslt2 = VisualTreeHelper.HitTest((Visual)specImage, location);
                if (rslt2 != null || loadingLabel.Visibility == Visibility.Visible)
                {
                    if (mouseMode == SpectrogramMouseMode.Cursor)
                    {
                        if (specImage.ActualWidth == 0)
                        {
                            location = e.GetPosition(spectroArea);
                            PositionChange(location.X / spectroArea.ActualWidth);

                        }
                        else
                        {
                            PositionChange(location.X / specImage.ActualWidth);
                        }
                    }
                    if (mouseMode == SpectrogramMouseMode.Patch)
                    {
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            patchType = PatchType.Spindle;
                        }
                        if (e.RightButton == MouseButtonState.Pressed)
                        {
                            patchType = PatchType.NonSpindle;
                        }
                        Border b = new Border();
                        b.CornerRadius = new CornerRadius(3);
                        b.Background = new SolidColorBrush(Colors.Transparent);
                        Canvas.SetLeft(b, location.X);
                        // Top and height are fixed shares of the image height, and SizeChanged
                        // uses the same formula. A height of 512 gives top 80 and height 264; a
                        // height of 256 gives 40 and 132.
                        Canvas.SetTop(b, specImage.ActualHeight * 80 / 512);
                        b.Width = 1;
                        b.Height = specImage.ActualHeight * (264) / 512;
                        b.BorderThickness = new Thickness(2);
                        if (patchType == PatchType.Spindle)
                        {
                            // Alpha 100 makes the border semi-transparent: blue for spindles,
                            // yellow otherwise.
                            b.BorderBrush = new SolidColorBrush(Color.FromArgb(100, 0, 180, 255));
                        }
                        else
                        {
                            b.BorderBrush = new SolidColorBrush(Color.FromArgb(100, 255, 255, 0));
                        }
                        // The start is stored as a fraction of the image width, so the patch can
                        // be placed again at any size. The end fraction stays 0 until the mouse
                        // moves.
                        b.Tag = new Point(location.X / specImage.ActualWidth, 0);
                        patchBorder = b;
                        myPatchCanvas.Children.Add(b);
                    }
                }
            }
        }
        private void Patch_MouseEnter(object sender, MouseEventArgs e)
        {
            Border b = (Border)sender;
            b.BorderThickness = new Thickness(2);

        }

        private void Patch_MouseLeave(object sender, MouseEventArgs e)
        {
            Border b = (Border)sender;
            b.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Takes a fraction of the image width; for example, 0.5 on an 800-wide image puts the line
        /// at 400. NaN is ignored, so the line keeps its last position.
        /// </summary>
        public void setBarPos(double x)
        {
            if (double.IsNaN(x))
                return;
            posLine.X1 = x * this.specImage.ActualWidth;
            posLine.X2 = posLine.X1;
        }

        private void XLightButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void XXrayButton_Click(object sender, RoutedEventArgs e)
        {
            FlipSpectroXray();
        }
        /// <summary>
        /// Hides the loading label and shows the bitmap for the current mode again. High-quality
        /// scaling smooths the bitmap when it is stretched to the control.
        /// </summary>
        public void RefreshSpectroOrXray()
        {
            loadingLabel.Visibility = Visibility.Hidden;
            if (spectromode == 1)
                ShowXRay();
            else
                ShowSpectrogram();
            RenderOptions.SetBitmapScalingMode(specImage, BitmapScalingMode.HighQuality);
        }
        /// <summary>
        /// Mode 0 switches to bag. Any other value switches to bann_grid.
        /// </summary>
        public void FlipSpectroXray()
        {
            if (spectromode == 0)
                ShowXRay();
            else
                ShowSpectrogram();

        }
        /// <summary>
        /// Dispatcher.Invoke runs SetImage on the UI thread and waits for it. This lets the method
        /// be called from a worker thread, while spectromode itself is set on the calling thread.
        /// </summary>
        public void ShowXRay()
        {
            spectromode = 1;
            Application.Current.Dispatcher.Invoke(new System.Action(() => { this.SetImage(bag); }));
        }
        public void ShowSpectrogram()
        {
            spectromode = 0;
            Application.Current.Dispatcher.Invoke(new System.Action(() => { this.SetImage(bann_grid); }));
        }

        /// <summary>
        /// Toggles MainGrid between one pixel per hypnogram epoch and the parent's width, and
        /// reports the new width through OnScaleChanged. For example, with 960 epochs, a width of
        /// 960 becomes the parent's width; any other width becomes 960.
        /// </summary>
        private void XSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (hypnogram == null)
                return;
            if (MainGrid.Width == hypnogram.Length)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(this);
                if (parent != null)
                {
                    MainGrid.Width = ((FrameworkElement)parent).ActualWidth;
                    if (OnScaleChanged != null)
                        OnScaleChanged(this, (int)(MainGrid.Width));
                }
            }
            else
            {
                if (hypnogram != null)
                {
                    DependencyObject parent = VisualTreeHelper.GetParent(this);

                    MainGrid.Width = hypnogram.Length;
                    if (OnScaleChanged != null)
                        OnScaleChanged(this, (int)(MainGrid.Width));
                }
            }
            // Layout is forced before drawing so that spectroArea.ActualWidth, which
            // createHypnogramBitmap reads, already reflects the new width.
            this.UpdateLayout();
            createHypnogramBitmap(hypnogram);
        }

        private void SpectrogramViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            posLine.Y2 = this.ActualHeight;
           
            // Each patch is placed again from its stored fractions. For example, Tag (0.25, 0.5)
            // at width 1000 gives left 250 and width 250.
            myPatchCanvas.Children.OfType<Border>().ToList().ForEach(b => {
                Point pnt = (Point)b.Tag;
                Canvas.SetLeft(b, pnt.X * specImage.ActualWidth);
                b.Width = ((pnt.Y * (specImage.ActualWidth) - pnt.X * specImage.ActualWidth));
                Canvas.SetTop(b, specImage.ActualHeight * 80 / 512);
                b.Height = specImage.ActualHeight * (264) / 512;
            });


            HeadPosLine.Width = this.spectroArea.ActualWidth;


            if (hypnogram == null)
                return;
            createHypnogramBitmap(hypnogram);
            // The line is scaled in proportion to the new width: moving from 800 to 1000 takes X1
            // from 400 to 500. It is skipped when the previous width is 0, which would divide by
            // zero.
            if (e.PreviousSize.Width > 0)
            {
                posLine.X1 = posLine.X1 / e.PreviousSize.Width * e.NewSize.Width;
                posLine.X2 = posLine.X1;
            }
        }

        /// <summary>
        /// Both arguments are epoch indices. The out rectangle covers the epochs before lights-out
        /// and the on rectangle covers those after lights-on. For example, with 1000 epochs at
        /// width 2000, lightsout 100 and lightson 900 each give 200 pixels. Equal values collapse
        /// both, and -1 zeroes either one.
        /// </summary>
        public void SetLights(int lightsout, int lightson, int nepochs)
        {
            if (lightsout == lightson)
            {
                this.lightsOutRect.Width = 0;
                this.lightsOnRect.Width = 0;
            }
            else
            {
                // Math.Max stops the width going negative, for example when lightson is larger
                // than nepochs.
                this.lightsOutRect.Width = Math.Max(0, (double)lightsout / nepochs * this.ActualWidth);
                this.lightsOnRect.Width = Math.Max(0, (double)(nepochs - lightson) / nepochs * this.ActualWidth);
            }
            if (lightsout == -1)
                this.lightsOutRect.Width = 0;
            if (lightson == -1)
                this.lightsOnRect.Width = 0;

        }
        public void CreateLightEnvelope(float[] sig_in, int nepochs)
        {
            if (sig_in == null)
                return;
            if (nepochs == 0)
                return;
            double[] sig = Misc.FloatToDouble(sig_in);
            double[] pwr = new double[nepochs];
            double m = 0;
            for (int i = 0; i < nepochs; i++)
            {
                // Each epoch spans 30 × 256 = 7680 samples. Epoch 2, for example, covers samples
                // 15360 to 23039.
                int t0 = i * 30 * 256;
                int t1 = (i + 1) * 30 * 256 - 1;
                // The last epoch is cut off at the end of the signal when the signal is shorter
                // than nepochs full epochs.
                t1 = Math.Min(t1, sig_in.Length - 1);
                // Each epoch's value is 1024 minus the mean of its samples. m keeps the largest
                // value.
                double p = 1024.0 - Misc.meanOfSegment(sig, t0, t1);
                pwr[i] = p;
                m = Math.Max(m, p);
            }
            PointCollection pc = new PointCollection();
            double step = (double)this.ActualWidth / pwr.Length;
            for (int i = 0; i < nepochs - 1; i++)
            {
                double x = i * step;
                // y is measured up from the bottom, and a value of 1024 reaches one third of the
                // control height. The loop stops one short of the last epoch.
                double y = this.ActualHeight - pwr[i] / 1024.0 * this.ActualHeight / 3;
                Point pnt = new Point();
                pnt.X = x;
                pnt.Y = y;
                pc.Add(pnt);
            }
        }
        /// <summary>
        /// Draws sig_in as a connected trace in the given colour. When sig_pwr is given, it sets
        /// each column's transparency. nepochs is only checked for zero.
        /// </summary>
        public void CreateEnvelopeImage(double[] sig_in, double[] sig_pwr, int nepochs, System.Windows.Controls.Image targetImage , int smoothingfactor , byte r, byte g, byte b)
        {
            if (sig_in == null)
                return;
            
            // Both arrays are cloned, so shrinking and smoothing never change the caller's data.
            double[] sig = (double[])sig_in.Clone();
            double[] pwr = null;

            // The trace is cut to at most twice the control width, which caps the bitmap size.
            // Column i of the bitmap is sample i.
            int maxWidth = ((int)this.ActualWidth) * 2;
            if (sig.Length > maxWidth)
            {
                sig = Misc.Shrink(sig, maxWidth);
            }
            if (sig_pwr != null)
            {
                pwr = (double[])sig_pwr.Clone();
                if (pwr.Length > maxWidth)
                {
                    pwr = Misc.Shrink(pwr, maxWidth);
                }
            }

            int w = sig.Length;
            int h = (int)this.ActualHeight;

            if (smoothingfactor > 0)
            {
                sig = Misc.Smooth(sig, smoothingfactor);
                if (pwr != null)
                {
                    pwr = Misc.Smooth(pwr, smoothingfactor);
                }
            }
            

            if (nepochs == 0)
                return;

            WriteableBitmap bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            byte[] pixelArray = new byte[w*h*4];
            int lasty = -1;
            for (int i = 0; i < sig.Length; i++)
            {
                // Values run from 0 at the bottom to 1 at the top, and y is clamped into the
                // bitmap. For example, height 200 and value 0.25 give row 150.
                int y = (int)this.ActualHeight;
                double p = (double)sig[i];
                double x = p * ActualHeight;
                y -= (int)x;
                y = Math.Max(0, y);
                y = Math.Min(y, h - 1);
                int p2 = 255;
                byte alpha = 255;
                if (pwr != null)
                {
                    p2 = (int)(pwr[i] * 100);
                    // Alpha is roughly 255 × (1 − power). For example, power 0.2 gives p2 = 20,
                    // then 20 × 255 / 100 = 51, so alpha is 204. Higher power makes the pixel more
                    // transparent.
                    p2 = (int)255 - Math.Min(255, Math.Max((int)(p2 * 255 / 100), (int)0));
                    alpha = (byte)p2;
                }
                // Bgra32 stores blue, green, red, then alpha, which is why the bytes are written
                // in reverse of the r, g, b arguments.
                byte color1 = (byte)b;
                byte color2 = (byte)g;
                byte color3 = (byte)r;
                int index = i * 4 + y * 4 * w;
                pixelArray[index] = color1;

                pixelArray[index + 1] = color2;
                pixelArray[index + 2] = color3;
                pixelArray[index + 3] = alpha;


                // Filling every row between the previous y and this y in column i joins
                // neighbouring samples into a continuous line, even across steep jumps.
                if (lasty > -1)
                {
                    int y0 = y;
                    int y1 = lasty;
                    if (y0 > y1)
                    {
                        y0 = lasty;
                        y1 = y;
                    }
                    for (int j = y0; j <= y1; j++)
                    {
                        index = i * 4 + j * 4 * w;
                        pixelArray[index] = color1;
                        pixelArray[index + 1] = color2;
                        pixelArray[index + 2] = color3;
                        pixelArray[index + 3] = alpha;
                    }
                }
                lasty = y;

            }

            Int32Rect rect = new Int32Rect(0, 0, w, h);
            int stride = 4 * w;
            bmp.WritePixels(rect, pixelArray, stride, 0);

            targetImage.Source = bmp;
            // The bitmap has one row per pixel of control height but is shown at half height.
            // Stretch.Fill scales both directions to fit.
            targetImage.Width = this.ActualWidth;
            targetImage.Height = this.ActualHeight / 2;
            targetImage.Stretch = Stretch.Fill;
        }





        /// <summary>
        /// Draws the head-position signal the same way as CreateEnvelopeImage, but without
        /// shrinking or smoothing, so the bitmap has one column per sample.
        /// </summary>
        public void CreateHeadPosEnvelope(float[] sig_in, int nepochs)
        {
            if (sig_in == null)
                return;
            if (nepochs == 0)
                return;

            int w = sig_in.Length;
            int h = (int)this.ActualHeight;
            WriteableBitmap bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            byte[] pixelArray = new byte[w * h * 4];
            byte color1 = 255;
            byte color2 = 255;
            byte color3 = 180;
            int lasty = -1;


            for (int i = 0; i < sig_in.Length; i++)
            {
                int y = (int)this.ActualHeight;
                // Values are divided by 500, so 500 reaches the top and 250 reaches half height.
                // Values outside that range are clamped to the edges.
                double p = ((double)sig_in[i] - 0) / 500;
                double x = p * ActualHeight;
                y -= (int)x;
                y = Math.Max(0, y);
                y = Math.Min(y, h - 1);
                byte alpha = (byte)(255);
                int index = i * 4 + y * 4 * w;

                // In Bgra32 order this writes blue 180, green 255 and red 255. The width of
                // HeadPosLine is set elsewhere, by the head button and by SizeChanged.
                pixelArray[index] = color3;

                pixelArray[index + 1] = color2;
                pixelArray[index + 2] = color1;
                pixelArray[index + 3] = 255;

                if (lasty > -1)
                {
                    int y0 = y;
                    int y1 = lasty;
                    if (y0 > y1)
                    {
                        y0 = lasty;
                        y1 = y;
                    }
                    for (int j = y0; j <= y1; j++)
                    {
                        index = i * 4 + j * 4 * w;
                        pixelArray[index] = color3;
                        pixelArray[index + 1] = color2;
                        pixelArray[index + 2] = color1;
                        pixelArray[index + 3] = 255;
                    }
                }
                lasty = y;

            }

            Int32Rect rect = new Int32Rect(0, 0, w, h);
            int stride = 4 * w;
            bmp.WritePixels(rect, pixelArray, stride, 0);

            HeadPosLine.Source = bmp;
            HeadPosLine.Height = this.ActualHeight / 2;
            HeadPosLine.Stretch = Stretch.Fill;
        }



        public void createHypnogramBitmap(int[] hypnogram)
        {
            this.hypnogram = hypnogram;
            // Only Line children are removed, so anything else on the canvas survives the redraw.
            myHypCanvas.Children.OfType<System.Windows.Shapes.Line>().ToList().ForEach(b => myHypCanvas.Children.Remove(b));

            double[] offsets = { -10, 50, 30, 10, 70, 90 }; //Wake,R,1,2,3,U
            SolidColorBrush black = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffffffff"));
            SolidColorBrush red = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffffffff"));

            int lastto = 0;
            // Each hypnogram entry gets an equal share of spectroArea's width. Each value must be
            // a valid index into offsets, so it must be between 0 and 5.
            double step = (double)this.spectroArea.ActualWidth / hypnogram.Length;
            int thickness = 1;
            int thickness2 = 4;

            double bottomPos = spectroArea.ActualHeight - 2;
            for (int i = 1; i < hypnogram.Length + 1; i++)
            {
                int now = hypnogram[i - 1];
                int forward = 0;
                if (i < hypnogram.Length)
                {
                    forward = hypnogram[i];
                }
                // A run of equal stages ends when the next value differs or the array ends. The
                // second check is needed because the last entry's forward defaults to 0.
                if (now != forward || i == hypnogram.Length)
                {

                    System.Windows.Shapes.Line line1 = new System.Windows.Shapes.Line();
                    // Traced with [0,0,2,2,2] and step 10: at i = 2, a horizontal line runs from x
                    // 0 to 20 at bottom + 10, then a vertical line at x 20 runs from bottom − 30
                    // to that level. At i = 5, the last run goes from x 20 to 50 at bottom − 30.
                    line1.X1 = step * lastto;
                    line1.X2 = step * (i);
                    line1.Y1 = bottomPos - offsets[hypnogram[i - 1]];
                    line1.Y2 = line1.Y1;
                    // Stage value 4 is drawn 4 pixels thick; all other values are 1 pixel thick.
                    if (hypnogram[i - 1] == 4)
                    {
                        line1.StrokeThickness = thickness2;
                        line1.Stroke = red;
                    }
                    else
                    {
                        line1.Stroke = black;
                        line1.StrokeThickness = thickness;
                    }
                    myHypCanvas.Children.Add(line1);
                    // The vertical connector is drawn only when another run follows it.
                    if (i < hypnogram.Length)
                    {
                        System.Windows.Shapes.Line line2 = new System.Windows.Shapes.Line();
                        line2.X1 = line1.X2;
                        line2.X2 = line1.X2;
                        line2.Y1 = bottomPos - offsets[hypnogram[i]];
                        line2.Y2 = line1.Y1;
                        line2.Stroke = black;
                        line2.StrokeThickness = thickness;
                        myHypCanvas.Children.Add(line2);
                    }
                    lastto = i;
                    double height = line1.Y1;
                }

            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// Must run on the UI thread. ShowXRay and ShowSpectrogram call it through the dispatcher.
        /// </summary>
        public void SetImage(WriteableBitmap bmp)
        {
            specImage.Source = bmp;
            this.InvalidateVisual();
        }

        /// <summary>
        /// Gives the head button a right-click menu with the same two sensor choices as the
        /// toolbar. Both items use the same handlers, so both raise AccelTypeChange the same way.
        /// </summary>
        internal void EnableAccelType()
        {
            ContextMenu v = new ContextMenu();
            MenuItem v1 = new MenuItem() { Header = "SC7A20" };
            v1.Click += ShowHeadPosition_SC7A20_Click;
            MenuItem v2 = new MenuItem() { Header = "LIS12DW" };
            v2.Click += ShowHeadPosition_LIS12DW_Click;
            v.Items.Add(v1);
            v.Items.Add(v2);
            xHeadButton.ContextMenu = v;
        }
    }
}
