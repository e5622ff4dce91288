using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Security.Policy;
using System.Linq.Expressions;
using System.Drawing.Imaging;
using JaldeDex;


namespace BrimeZo
{
    public partial class SegmentationImage : UserControl
    {
        public delegate void RectangleEvent(double p1, double p2, int type, ref Rectangle r); public event RectangleEvent NewRectangle;
        public delegate void GenericEvent(Rectangle r); public event GenericEvent RectMouseOver;
        public List<DoubleAlphaRange> doubleAlphaRanges = new List<DoubleAlphaRange>();
        Rectangle selectedRectangle;
        bool mousedown = false;
        int mousebutton_n = 0;
        BitmapImage origImage;

        public SegmentationImage()
        {
            // The RGB values here match the literals Redraw writes per column: cAlpha for -1 marks
            // and cSpindles for 1 marks.
            cAlpha = Color.FromRgb(161, 200, 64);
            cDoubleAlpha = Color.FromRgb(250, 213, 46);
            cSpindles = Color.FromRgb(45, 140, 243); 
            pAlpha = new Pen(new SolidColorBrush(cAlpha), 1);
            pDoubleAlpha = new Pen(new SolidColorBrush(cDoubleAlpha), 1);
            pSpindle = new Pen(new SolidColorBrush(cSpindles), 1);

            this.Cursor = Cursors.Cross;
            InitializeComponent();
            MouseDown += new MouseButtonEventHandler(SegmentationImage_MouseDown);
            MouseMove += new MouseEventHandler(SegmentationImage_MouseMove);
            MouseUp += new MouseButtonEventHandler(SegmentationImage_MouseUp);
            lastPicSize = new System.Windows.Size(0, 0);
            // Clear already empties besto; the second reset and Redraw leave the strip unpainted,
            // because Redraw returns early on an empty array.
            this.Clear();
            
            besto = new int[0];
            this.Redraw();
            

        }

        /// <summary>
        /// Resets the marks and range list and puts a blank 800x512 image in origImage, so the Y
        /// scaling in the coordinate methods always has a nonzero PixelHeight.
        /// </summary>
        public void Clear()
        {
            doubleAlphaRanges.Clear();
            besto = new int[0];
            var n = panel.Children.Count;
            origImage = new BitmapImage();
            using (var blank = new System.Drawing.Bitmap(800, 512))
                origImage = ConvertBitmap(blank);
            lastPicSize = new System.Windows.Size(800, 512);
            this.Redraw();
        }

        /// <summary>
        /// Saving leaves the stream at its end, so it is rewound before being handed to
        /// BitmapImage; otherwise the decoder would start reading past the data.
        /// </summary>
        public BitmapImage ConvertBitmap(System.Drawing.Bitmap src)
        {
            MemoryStream stream = new MemoryStream();
            src.Save(stream, ImageFormat.Bmp);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            stream.Seek(0, SeekOrigin.Begin);
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }

        System.Windows.Size lastPicSize;

        private void SegmentationImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }


        /// <summary>
        /// One entry per bitmap column; its length sets the horizontal resolution used by both
        /// coordinate conversions and by Redraw. Values written by the mouse handlers are 1, 0 and
        /// -1.
        /// </summary>
        public int[] besto;

        Color cAlpha;
        Color cDoubleAlpha; 
        Color cSpindles;
        Pen pAlpha ;
        Pen pDoubleAlpha ;
        Pen pSpindle;

        /// <summary>
        /// Setting painting to null stops MouseMove from writing, and releasing capture hands mouse
        /// events back to other controls.
        /// </summary>
        private void SegmentationImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            painting = null;
            this.ReleaseMouseCapture();
            mousebutton_n = 0;
            mousedown = false;
            this.Redraw();
        }

        public double BitmapToScreen(double x)
        {
            // convert x to scr
            Point p = new Point(x, 0);
            p = BitmapToScreen(p);
            return p.X;

        }

        /// <summary>
        /// Scales X by ActualWidth / besto.Length and Y by ActualHeight / origImage.PixelHeight,
        /// then rounds and clamps into the control. Example: 1000 columns on a 500-wide control
        /// maps column 400 to x = 200.
        /// </summary>
        public Point BitmapToScreen(Point p)
        {
            // convert p to scr
            Point scr = new Point();
            scr.X = Math.Round(p.X * (this.ActualWidth) / (besto.Length));
            scr.Y = Math.Round(p.Y * (this.ActualHeight) / (origImage.PixelHeight));

            scr.X = Math.Max(0, scr.X);
            scr.X = Math.Min(this.ActualWidth-1, scr.X);

            scr.Y = Math.Max(0, scr.Y);
            scr.Y = Math.Min(this.ActualHeight-1, scr.Y);

            return scr;
            
        }


        /// <summary>
        /// Inverse of BitmapToScreen. Only X is clamped, to 0..besto.Length-1, so it can index
        /// besto even while capture reports points outside the control; Y is left as computed.
        /// Example: x = 250 on a 500-wide control with 1000 columns gives column 500.
        /// </summary>
        public Point ScreenToBitmap(Point p)
        {
            Point bmp = new Point();

            bmp.X = Math.Round(p.X/(this.ActualWidth) * besto.Length);
            bmp.Y = Math.Round(p.Y/(this.ActualHeight) * origImage.PixelHeight);
            bmp.X = Math.Max(0, bmp.X);
            bmp.X = Math.Min(besto.Length - 1, bmp.X);

            return bmp;
        }
        Point firstMousePosition;
        Point lastMousePosition;
        /// <summary>
        /// The right button also sets -1 here.
        /// </summary>
        public int? painting; // null = not painting, 1 = painting +, 0 = painting erase

        /// <summary>
        /// Capturing the mouse keeps move events coming while dragging outside the control. The
        /// right button is checked last, so it wins if both buttons are down.
        /// </summary>
        private void SegmentationImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mousedown = true;
            this.CaptureMouse();
            lastMousePosition = ScreenToBitmap(e.GetPosition(this));
            firstMousePosition = lastMousePosition;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                mousebutton_n = 1;
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    painting = 0;
                }
                else
                {
                    painting = 1;
                }
            }
            if (e.RightButton == MouseButtonState.Pressed)
            {
                mousebutton_n = 2;
                painting = -1;
            }

            // Marks the clicked column at once, so a click with no drag still sets one column.
            if (painting.HasValue && besto.Length > 0)
                besto[(int)lastMousePosition.X] = painting.Value;
            

            this.Redraw();

        }

        /// <summary>
        /// Fills every column between the previous and current position, so a fast drag leaves no
        /// gaps. Example: last column 10, now 14, sets columns 10 through 14.
        /// </summary>
        private void SegmentationImage_MouseMove(object sender, MouseEventArgs e)
        {
            if(painting == null || besto.Length == 0) return;

            Point p = ScreenToBitmap(e.GetPosition(this));
            // make a line from lastmousepoint to p


            int xstart = (int)Math.Min(p.X, lastMousePosition.X);
            int xend = (int)Math.Max(p.X, lastMousePosition.X);
            for (double x = xstart; x <= xend; x++)
            {
                besto[(int)x] = painting.Value;
            }
            

            this.Redraw();
            // Updated after filling so the next move starts its span from this column.
            lastMousePosition = p;
        }

 
        public void SetImage(BitmapImage i)
        {
            origImage = i;
            // Fixes the control height at 300 whatever the image size; origImage is only used for
            // its PixelHeight in the Y scaling.
            this.Height = 300;
            Redraw();
        }
        /// <summary>
        /// Rebuilds the strip from besto alone, as a bitmap one pixel wide per column and 256 rows
        /// high; a column holding -1 gets a 70-row bar and a column holding 1 gets a 35-row bar,
        /// both rising from the bottom edge. It returns at once while besto is empty, which is why
        /// the constructor and Clear can call it safely.
        /// </summary>
        public void Redraw()
        {
 if (besto.Length == 0) return;

 int width = besto.Length;
 
    // Unmarked columns stay fully transparent because the new array is zero, alpha included.
    int height = 256;
    byte red=0, green=0, blue=0, alpha = 0;
    // Bar height in rows for the current column.
    int th = 0;

            byte[] colorArray = new byte[width * height * 4];

            WriteableBitmap writeableBitmap = new WriteableBitmap(
                width, height, 96, 96, PixelFormats.Bgra32, null);


            for (int x = 0; x < width; x++)
            {
                bool do_draw = false;
                if (besto[x] == -1)
                {
                    red = 161;
                    green = 200;
                    blue = 64;
                    alpha = 255;
                    th = 70;
                    do_draw = true;
                }
                if (besto[x] == 1)
                {
                    red = 45;
                    green = 140;
                    blue = 243;
                    alpha = 255;
                    th = 35;
                    do_draw = true;
                }
                

                if (do_draw)
                {
                    for (int y = height-th; y < height; y++)
                    {
                        // Byte offset of pixel (x, y) in a BGRA buffer whose rows are width*4
                        // bytes long. Example: width 100, x 3, y 200 gives 12 + 80000 = 80012.
                        int p = x * 4 + y * 4 * width;
                        colorArray[p] = blue; // blue
                        colorArray[p + 1] = green;//green
                        colorArray[p + 2] = red; // red
                        colorArray[p + 3] = alpha; // alpha
                    }
                }
            }

            System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, width, height);
            // The whole buffer is written in one call with a stride of width*4, matching the
            // offsets above.
            writeableBitmap.WritePixels(rect, colorArray, width * 4, 0);
            img.Source = writeableBitmap;
     
        }
    }

    /// <summary>
    /// Plain holder of per-signal display settings and cached values; it has no behaviour of its
    /// own.
    /// </summary>
    public class MySignal
    {
        public string name = "";
        public bool useCursor = false;
        public float zoom = 1;
        public VerticalAlignment align = VerticalAlignment.Center;
        public double[] yticks = new double[] { };

        public LibEDF_DotNet.myEDFSignal edfSignal;
        public System.Windows.Media.Color[] colorArray;

        /// <summary>
        /// Defaults to 256.
        /// </summary>
        public float sps = 256;

        public double cut_low = 0;
        public double cut_high = 0;
        public System.Windows.Media.Color color;

        public bool isEnvelope = false;

        public bool envelopeZoom = false;
        public bool invert = false;

        /// <summary>
        /// Nullable, so null can mean the option is unset.
        /// </summary>
        public double? fillto;

        /// <summary>
        /// Stays null until assigned from outside.
        /// </summary>
        public double[] drawCache = null;
        public double? physMax = null;
        public double? physMin = null;
    }
}
