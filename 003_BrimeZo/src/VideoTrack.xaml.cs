/*
 * Shows a strip of video thumbnails for a frame range and a floating window with the frame under
 * the pointer. Frames are JPEG files in a video subfolder whose names are whole numbers.
 * SetStartEndFrame loads and sorts those names once, then fills ThumbnailPanel with as many
 * equal-width thumbnails as fit, each showing the frame nearest its position. VideoMouseMove maps
 * a pointer x onto the same frame range and shows that frame in the window opened by
 * ShowVideoWindow. SetStartEndFrame must therefore run first to set the path, range and frame
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for VideoTrack.xaml
    /// </summary>
    public partial class VideoTrack : UserControl
    {
        /// <summary>
        /// Thumbnail width in pixels. It is 0 until the first image sets it, and afterwards keeps
        /// the last value fitted to the panel.
        /// </summary>
        public double frameWidth;
        /// <summary>
        /// Frame file names without the .jpg extension, sorted by numeric value; null until a video
        /// folder is found.
        /// </summary>
        List<String> frames;

        VideoWindow videoWindow;
        string _path = "";
        double _startFrame;
        double _endFrame;

        string lastzoomframe = "";

        public VideoTrack()
        {
            InitializeComponent();
            frames = null;
            ThumbnailPanel.MouseMove+= ThumbnailPanel_MouseMove;
            
        }

        private void ThumbnailPanel_MouseMove(object sender, MouseEventArgs e)
        {
            var X = e.GetPosition(ThumbnailPanel);
        }

        public void VideoMouseMove(Point p)
        {
            // Linear map from panel pixels to frame number; for example, a 1000 pixel panel
            // showing frames 0 to 2560 maps x = 500 to 1280.
            var x = (double)p.X / ThumbnailPanel.ActualWidth * (_endFrame - _startFrame) + _startFrame;
            string myframes = GetClosestFrame(x);
            if (myframes == "") return;
            if(videoWindow!=null)
            {
                BitmapImage bmp = new BitmapImage(new Uri(_path + "\\video\\" + myframes + ".jpg", UriKind.Absolute));
                // The window is resized to the image only while it is still 100 by 100.
                if (videoWindow.Height == 100 && videoWindow.Width == 100)
                {
                    videoWindow.Height = bmp.Height;
                    videoWindow.Width = bmp.Width;
                }

                videoWindow.videoFrame.Source = bmp;

                lastzoomframe = myframes;
                // The frame name times 1000 divided by 256 gives the milliseconds shown; for
                // example, 512 gives 2000 ms, displayed as 00:00:02.000.
                var timemsec = long.Parse(myframes) * 1000 / 256;
                var t = new TimeSpan(0, 0, 0, 0, (int)timemsec);
                videoWindow.tLabel.Content = "Time: " + t.ToString(@"hh\:mm\:ss\.fff");
                
            }
        }

        public void HideVideoWindow()
        {
            if(videoWindow!=null)
            {
                videoWindow.Close();
                videoWindow = null;
            }
        }

        public void ShowVideoWindow()
        {
             

            // The borderless window is owned by the main window and can be dragged with any mouse
            // press. It is placed so its bottom right corner sits at this control's Width and
            // Height.
            videoWindow = new VideoWindow();
            videoWindow.Height = 100;
            videoWindow.Width = 100;
            videoWindow.Background = new SolidColorBrush(Colors.Black);
            videoWindow.Owner = Application.Current.MainWindow;
            videoWindow.WindowStyle = WindowStyle.None;
            videoWindow.Title = "Video";
            videoWindow.MouseDown += (a, b) => videoWindow.DragMove();
            videoWindow.Width = 400;
            videoWindow.Height = 300;
            videoWindow.Top = this.Height - videoWindow.Height;
            videoWindow.Left = this.Width - videoWindow.Width;
            videoWindow.ShowInTaskbar = false;
            videoWindow.Show();
        }

        public string GetClosestFrame(double pos)
        {
            // Returns an empty string when no frames are loaded or pos is past the last frame.
            // Otherwise it scans every frame and keeps the first one with the smallest distance,
            // ignoring any frame more than 1000000 away.
            if (frames == null) return "";
            if (pos > long.Parse(frames[frames.Count - 1])) return "";
            string ret = "";
            double distance = 1000000;
            foreach (string a in frames)
            {
                var b = Math.Abs(long.Parse(a) - pos);
                if(b<distance)
                {
                    distance = b;
                    ret = a;
                }
            }
            return ret;
        }

        public void SetStartEndFrame(string path, int startFrame, int endFrame )
        {
            _path = path;
            _startFrame = startFrame;
            _endFrame = endFrame;

            if (path == "") return;

            // The frame list is built only once; later calls reuse it even when given another
            // path.
            if (frames == null)
            {
                if(System.IO.Directory.Exists(path + "\\video"))
                {
                    frames = new List<string>();
                    System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(path + "\\video");
                    foreach(System.IO.FileInfo fi in d.GetFiles())
                    {
                        // Only names that parse as whole numbers are kept, so the sort below can
                        // parse each one.
                        if (long.TryParse(fi.Name.Replace(".jpg", ""), out _)) frames.Add(fi.Name.Replace(".jpg", ""));
                    }
                    try { 
                        frames = frames.OrderBy(x => long.Parse(x)).ToList();
                    }
                    catch(FormatException)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                

            }
            if (frames.Count == 0) return;
            var wid = this.ActualWidth - 30;
            
            BitmapImage b = null;
            
            // On the first call, the thumbnail width is the first frame's width scaled to this
            // control's height, which keeps its aspect ratio.
            if (frameWidth==0) { 
                b = new BitmapImage(new Uri(path + "\\video\\" + frames[0] + ".jpg", UriKind.Absolute));
                frameWidth = b.Width * (this.ActualHeight) / b.Height;
            }

            if (frameWidth == 0) return;

            // Fits as many whole thumbnails as possible, then widens them to fill the width
            // exactly. For example, wid 970 and frameWidth 100 give 9 thumbnails of 107.8 pixels.
            // If not even one fits, the panel is left as it was.
            double nWid = Math.Floor(wid / frameWidth);
            if (nWid < 1) return;
            frameWidth = wid / nWid;
            double width = frameWidth;
            ThumbnailPanel.Children.Clear();
            string oldframe = "";
            for (int i = 0; i < nWid; i++)
            {
                double myPos = i * width;
                // Thumbnail i shows the frame nearest its left edge on the start-to-end scale.
                double frame = startFrame + (myPos * (endFrame - startFrame) / wid);

                var framefile = GetClosestFrame(frame);
                if (framefile != "")
                {
                    // Consecutive thumbnails with the same nearest frame share one bitmap instead
                    // of loading the file again.
                    if (framefile != oldframe)
                    {
                        b = new BitmapImage(new Uri(path + "\\video\\" + framefile + ".jpg", UriKind.Absolute));
                    }
                    Image thumbnail = new Image();
                    thumbnail.Source = b;
                    thumbnail.Width = width;
                    thumbnail.Height = 80;
                    ThumbnailPanel.Children.Add(thumbnail);
                    oldframe = framefile;
                }
            }


        }
    }
}
