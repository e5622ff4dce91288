using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// One waveform track: the image SimpleViewer draws its signals into, their header labels and y ticks, a range
    /// selector, and buttons to move, close, zoom out and configure the track.
    /// </summary>
    public partial class WPFWaveViewer : UserControl
    {
        public delegate void TrackEvent(WPFWaveViewer sender);
        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);

        public event TrackEvent TrackUp;
        public event TrackEvent TrackDown;
        public event TrackEvent TrackClosed;
        public event TrackEvent TrackPropertiesButtonClick;
        public event TrackEvent TrackDoubleClick;
        public event TrackEvent MustRedraw;
        public event RangeEvent NewSelection;
        public event RangeEvent BeginSelection;

        public List<MySignal> signals = new List<MySignal>();
        public string Header;
        public string trackUID;
        public byte[] pixels;
        public int envelopeDrawX1;
        public int envelopeDrawX2;
        /// <summary>The selected pixel range (X to Y); X is -1 without a selection.</summary>
        public Point SelectionRange = new Point(-1, -1);

        public WPFWaveViewer()
        {
            InitializeComponent();
            upButton.Click += (s, e) => TrackUp?.Invoke(this);
            downButton.Click += (s, e) => TrackDown?.Invoke(this);
            closeButton.Click += (s, e) => TrackClosed?.Invoke(this);
            propertiesButton.Click += (s, e) => TrackPropertiesButtonClick?.Invoke(this);
            XZoomButton.Click += (s, e) => TrackDoubleClick?.Invoke(this);
            MainGrid.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) TrackDoubleClick?.Invoke(this); };
            SizeChanged += (s, e) => MustRedraw?.Invoke(this);
            rangeSelector.BeginSelection += (x1, x2) => { SelectionRange = new Point(-1, -1); BeginSelection?.Invoke(this, x1, x2); };
            rangeSelector.NewSelection += (x1, x2) => { SelectionRange = new Point(x1, x2); NewSelection?.Invoke(this, x1, x2); };
        }

        public void ClearSelection()
        {
            rangeSelector.Clear();
            SelectionRange = new Point(-1, -1);
        }

        public void selectPixelRange(double x1, double x2)
        {
            rangeSelector.SetSelection(x1, x2);
        }

        public void HideCursor()
        {
            cursor.Visibility = Visibility.Collapsed;
        }

        /// <summary>Labels the y ticks at their pixel rows; a null row is off the track.</summary>
        public void SetYTicks(double[] yticks, double?[] pixelPos)
        {
            yTicksCanvas.Children.Clear();
            if (yticks == null) return;
            for (int i = 0; i < yticks.Length && i < pixelPos.Length; i++)
            {
                if (pixelPos[i] == null) continue;
                var label = new TextBlock { Text = yticks[i].ToString("G4"), Foreground = Brushes.Gray, FontSize = 9 };
                Canvas.SetLeft(label, 2);
                Canvas.SetTop(label, pixelPos[i].Value - 6);
                yTicksCanvas.Children.Add(label);
            }
        }

        public void CreateHeaderLabels(string[] names, Color[] colors)
        {
            headerPanel.Children.Clear();
            for (int i = 0; i < names.Length; i++)
                headerPanel.Children.Add(new Label { Content = names[i], Foreground = new SolidColorBrush(colors[i]), Padding = new Thickness(4, 0, 4, 0) });
        }
    }
}
