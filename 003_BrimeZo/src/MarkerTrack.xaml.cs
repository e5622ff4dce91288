/*
 * A track control that keeps a list of markers and draws them in two canvases. The epoch strip
 * (markerLabelCanvas) shows markers overlapping the current seconds window. The overview strip
 * (myCanvas) shows every marker scaled against the total epoch count. The parameterless
 * RefreshEpoch draws nothing until RefreshEpoch(start, end, size, labels) has been called once,
 * because it reuses the stored window. Highlighting changes the background and the alpha of drawn
 * markers, and raises HighlightChanged so a hosting stack can track the active track. Hovering a
 * drawn marker underlines its text, and DeleteSelectedMarker removes whichever marker is
 * underlined. AddMarker and DeleteMarker do not redraw, so callers must refresh afterwards.
 */
using JaldeDex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;


namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for MarkerTrack.xaml
    /// </summary>
    public partial class MarkerTrack : UserControl
    {
        /// <summary>
        /// The list is public and mutable. Direct edits also skip any redraw until a Refresh call.
        /// </summary>
        public List<Marker> markers;

        /// <summary>
        /// Position of this track in its host, assigned and renumbered by the owner. CloseRequested
        /// handlers use it to find the track.
        /// </summary>
        public int TrackIndex { get; set; }

        public event Action<MarkerTrack> CloseRequested;
        /// <summary>
        /// Raised with the new state whenever the highlight actually changes, including changes the
        /// user triggers by clicking.
        /// </summary>
        public event Action<MarkerTrack, bool> HighlightChanged;

        // ---- Highlight ------------------------------------------------------

        private bool _isHighlighted;
        public bool IsHighlighted => _isHighlighted;

        private static readonly Color NormalBg = Color.FromRgb(21, 21, 21);
        private static readonly Color HighlightedBg = Color.FromRgb(34, 34, 34);

        // ---- Constructor -------------------------------------------------------

        public MarkerTrack()
        {
            // Both canvases share one mouse handler. A click on empty space in either strip
            // toggles the highlight, and a right-click opens the track menu.
            InitializeComponent();
            markers = new List<Marker>();

            closeButton.Click += (s, e) => CloseRequested?.Invoke(this);
            markerLabelCanvas.MouseDown += MarkerLabelCanvas_MouseDown;
            myCanvas.MouseDown += MarkerLabelCanvas_MouseDown;
        }

        // ---- Highlight control ----------------------------------------------

        /// <summary>
        /// Sets this track's highlight state and (re)draws its markers accordingly.
        /// </summary>
        public void SetHighlighted(bool value)
        {
            // The guard makes repeated calls no-ops. This matters because a host reacting to
            // HighlightChanged may call SetHighlighted again on the same track.
            if (_isHighlighted == value) return;
            _isHighlighted = value;

            trackBackground.Color = value ? HighlightedBg : NormalBg;
            HighlightChanged?.Invoke(this, value);
            // Both strips are redrawn because their fill and glyph alpha depend on _isHighlighted.
            RefreshEpoch();
            RefreshOverview();
        }

        // ---- Marker operations ----------------------------------------------

        public void ClearMarkers()
        {
            markers.Clear();
            RefreshEpoch();
            RefreshOverview();
        }

        /// <summary>
        /// Returns the smallest marker start-second that is >= fromsecpos, or -1.
        /// </summary>
        public double GetNextMarkerSecond(double fromsecpos)
        {
            // Collects the start seconds at or after fromsecpos, then returns their minimum or -1
            // through the checks below.
            List<double> times = new List<double>();
            foreach (Marker m in markers)
            {
                if (m.sec_x1 >= fromsecpos)
                    times.Add(m.sec_x1);
            }
            //find min marker starting index
            CI mci = Misc.GetSignalMinCI(times.ToArray());
            if (mci.I == -1) return -1;
            // When no start qualifies but the track has markers, it returns the start of the
            // marker at the index the helper reported.
            if (times.Count == 0)
            {
                //Can't call Min on empty enumeration and what is expected
                if (this.markers.Count > 0)
                    return markers[mci.I].sec_x1;
                else
                    return -1;
            }
            return times.Min();
        }

        public void DeleteMarker(Marker m)
        {
            // Removes only the first occurrence, compared by reference, and does not redraw.
            if (markers.Contains(m))
                markers.Remove(m);
        }

        public void AddMarker(Marker m)
        {
            // Duplicates are allowed, and nothing is redrawn here.
            markers.Add(m);
        }

        public List<Marker> GetMarkersInSecondsPeriod(double secposstart, double secposend)
        {
            List<Marker> ml = new List<Marker>();
            foreach (Marker m in markers)
            {
                // A marker is kept if its start lies in the window, its end lies in the window, or
                // it spans the whole window. Bounds are inclusive. With window 10–20, marker 5–25
                // is kept by the third test, and marker 5–9 is dropped.
                if ((m.sec_x1 <= secposend && m.sec_x1 >= secposstart) || (m.sec_x2 <= secposend && m.sec_x2 >= secposstart) || (m.sec_x1 < secposstart && m.sec_x2 > secposend))
                    ml.Add(m);
            }
            return ml;
        }

        // ---- Epoch view -------------------------------------------------------
        private bool _epochParamsSet;
        private double _secposstart;
        private double _secposend;
        private double _epochsize;
        private bool _showMarkerLabels;

        /// <summary>
        /// Redraws the epoch strip with new epoch parameters.
        /// </summary>
        public void RefreshEpoch(double secposstart, double secposend, double epochsize, bool showMarkerLabels)
        {
            _secposstart = secposstart;
            _secposend = secposend;
            _epochsize = epochsize;
            _showMarkerLabels = showMarkerLabels;
            // Marks the stored window as valid so the parameterless overload may draw.
            _epochParamsSet = true;
            RefreshEpoch();
        }

        /// <summary>
        /// Redraws the epoch strip with the last-set epoch parameters.
        /// </summary>
        public void RefreshEpoch()
        {
            // ActualWidth is 0 before the first layout pass, so drawing then would map every
            // marker to the same place.
            if (!_epochParamsSet || this.ActualWidth == 0)
                return;

            // Every marker is rebuilt from scratch on each call, so the hover handlers below
            // attach only to the fresh grids.
            List<Marker> ml = GetMarkersInSecondsPeriod(_secposstart, _secposend);
            markerLabelCanvas.Children.Clear();

            // Highlighted tracks draw stronger colors. The fill alpha rises from 30 to 70 and the
            // glyph alpha from 150 to 255.
            byte fillAlpha = (byte)(_isHighlighted ? 70 : 30);
            byte glyphAlpha = (byte)(_isHighlighted ? 255 : 150);

            foreach (Marker m in ml)
            {
                double sec_x1 = m.sec_x1, sec_x2 = m.sec_x2;

                //Clamp to boundary
                if (sec_x2 > _secposend && sec_x1 <= _secposend) sec_x2 = _secposend;
                // Clamping trims the ends that fall outside the window. With window 10–20, marker
                // 5–25 becomes 10–20. Marker 20–25 becomes 20–20 and is then drawn as a point
                // below.
                if (sec_x1 < _secposstart && sec_x2 >= _secposstart) sec_x1 = _secposstart;

                // The Tag links the drawn grid back to its marker, for deletion and for
                // hit-testing clicks.
                Grid g = new Grid();
                g.Tag = m;

                // Zero-length spans, whether original or produced by clamping, are drawn as a
                // down-triangle with the label beside it when labels are on.
                if (sec_x1 == sec_x2)
                {
                    // Single-second marker: triangle glyph + optional label
                    TextBlock tbtriangle = new TextBlock();
                    tbtriangle.FontFamily = new FontFamily("Arial");
                    tbtriangle.Text = "▼";
                    if (_showMarkerLabels) tbtriangle.Text += " " + m.label;
                    tbtriangle.HorizontalAlignment = HorizontalAlignment.Left;
                    tbtriangle.VerticalAlignment = VerticalAlignment.Center;
                    tbtriangle.FontSize = 12;
                    tbtriangle.SnapsToDevicePixels = true;
                    tbtriangle.Padding = new Thickness(0);
                    tbtriangle.FontWeight = FontWeights.Regular;
                    tbtriangle.Foreground = new SolidColorBrush(Color.FromArgb(glyphAlpha, m.color.R, m.color.G, m.color.B));
                    g.Children.Add(tbtriangle);
                    markerLabelCanvas.Children.Add(g);

                    // Position: map seconds to pixels
                    double start = (sec_x1 - _secposstart) * (this.ActualWidth - 30) / _epochsize;
                    // The glyph is placed 6.5 px left of the mapped position.
                    Canvas.SetLeft(g, start - 6.5);
                    Canvas.SetTop(g, 1);
                }
                else if (sec_x1 >= _secposstart && _secposend >= sec_x2)
                {
                    // Spans whose start is after their end are not drawn.
                    if (sec_x1 > sec_x2) continue;

                    g.Background = new SolidColorBrush(Color.FromArgb(fillAlpha, m.color.R, m.color.G, m.color.B));
                    // The same seconds-to-pixels scale gives the band width. With the numbers
                    // above, 10–20 s is 200 px wide, starting at 200 px.
                    double width = (sec_x2 - sec_x1) * (this.ActualWidth - 30) / _epochsize;
                    double start = (sec_x1 - _secposstart) * (this.ActualWidth - 30) / _epochsize;
                    g.Width = width;
                    // The band fills the full strip height, with its label centered.
                    g.Height = markerLabelCanvas.ActualHeight;

                    TextBlock tbmiddle = new TextBlock();
                    tbmiddle.FontFamily = new FontFamily("Arial");
                    tbmiddle.Text = _showMarkerLabels ? m.label : "";
                    tbmiddle.HorizontalAlignment = HorizontalAlignment.Center;
                    tbmiddle.TextAlignment = TextAlignment.Center;
                    tbmiddle.VerticalAlignment = VerticalAlignment.Center;
                    tbmiddle.FontSize = 12;
                    tbmiddle.SnapsToDevicePixels = true;
                    tbmiddle.Padding = new Thickness(0);
                    tbmiddle.Foreground = new SolidColorBrush(Color.FromArgb(glyphAlpha, m.color.R, m.color.G, m.color.B));
                    tbmiddle.FontWeight = FontWeights.Regular;
                    g.Children.Add(tbmiddle);
                    markerLabelCanvas.Children.Add(g);

                    tbmiddle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(g, start);
                    Canvas.SetTop(g, 0);
                }
                else
                {
                    // Any other marker is skipped and gets no hover handlers.
                    continue;
                }

                g.MouseEnter += B_MouseEnter;
                g.MouseLeave += B_MouseLeave;
            }
        }

        // ---- Marker selection (hover to underline) --------------------------

        public void DeleteSelectedMarker()
        {
            // Iterates a copy because the matching grid is removed from Children inside the loop.
            foreach (Grid g in markerLabelCanvas.Children.OfType<Grid>().ToList())
            {
                if (g.Children.Count == 0) continue;  // defensive: guard empty Grid
                // The first child is the marker's TextBlock, whose underline is set on hover. An
                // underlined one marks the marker under the mouse.
                TextBlock childMStyle = g.Children[0] as TextBlock;
                if (childMStyle != null && childMStyle.TextDecorations == TextDecorations.Underline)
                {
                    Marker m = (Marker)g.Tag;
                    markers.Remove(m);
                    markerLabelCanvas.Children.Remove(g);
                    // Only the first underlined marker is removed. The overview strip is not
                    // redrawn here.
                    return;
                }
            }
        }

        // ---- Overview strip -------------------------------------------------

        public void RefreshOverview()
        {
            // Reuses the epoch count from the last explicit call, which is 0 (drawn as 1) if none
            // was made.
            RefreshOverview(_totEpochs);
        }

        /// <summary>
        /// Redraws the overview strip with a new total-epoch count.
        /// </summary>
        public void RefreshOverview(int tot_epochs)
        {
            // A count of 0 is treated as 1 so the scale below never divides by zero.
            if (tot_epochs == 0) tot_epochs = 1;
            _totEpochs = tot_epochs;
            myCanvas.Children.Clear();

            // Uses the set Width rather than ActualWidth, minus the same 30 px margin as the epoch
            // strip.
            double width = this.Width - 30;
            byte markerAlpha = (byte)(_isHighlighted ? 255 : 178);
            foreach (Marker m in markers)
            {
                // maxi is the span, in marker units, that the strip width covers. With 100 epochs
                // it is 3000, so on a 600 px strip a marker starting at 1500 is placed at 300 px.
                double maxi = tot_epochs * 30;
                // Only a negative epoch count makes maxi non-positive. In that case, no marker is
                // drawn.
                if (maxi <= 0) continue;

                Rectangle myr = new Rectangle();
                myr.StrokeThickness = 0;
                myr.Fill = new SolidColorBrush(Color.FromArgb(markerAlpha, m.color.R, m.color.G, m.color.B));
                // The +1 counts the end second inclusively, so a point marker (x1 == x2) still
                // gets width. Math.Ceiling then rounds any positive width up to at least one
                // pixel.
                double len = m.sec_x2 - m.sec_x1 + 1;
                // A span with its end more than one second before its start pops a message box and
                // is skipped.
                if (len < 0) { MessageBox.Show("Strange value, marker length < 0!"); continue; }
                myr.Width = Math.Ceiling(width * len / maxi);
                myr.Height = 10;
                myCanvas.Children.Add(myr);
                Canvas.SetTop(myr, 0);
                Canvas.SetLeft(myr, width * m.sec_x1 / maxi);
            }
            this.InvalidateVisual();
        }

        private int _totEpochs;

        // ---- Mouse events ---------------------------------------------------

        private void MarkerLabelCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Don't intercept when the click lands on a marker cell.
            for (DependencyObject d = e.OriginalSource as DependencyObject;
                 d != null && d != markerLabelCanvas;
                 d = VisualTreeHelper.GetParent(d))
            {
                if (d is Grid g && g.Tag is Marker) return;
            }

            // Right-click builds a fresh menu each time. Its highlight entry reads the current
            // state to choose its wording.
            if (e.ChangedButton == MouseButton.Right)
            {
                ContextMenu ctxMenu = new ContextMenu();
                MenuItem clearItem = new MenuItem { Header = "Clear all markers" };
                clearItem.Click += (s, _) =>
                {
                    ClearMarkers();
                    RefreshEpoch();
                };
                MenuItem highlightItem = new MenuItem { Header = IsHighlighted ? "Unhighlight track" : "Highlight track" };
                highlightItem.Click += (s, _) =>
                {
                    SetHighlighted(!_isHighlighted);
                };
                MenuItem colorItem = new MenuItem { Header = "Change all marker colors" };
                colorItem.Click += (s, _) => OpenColorPickerForAllMarkers();
                ctxMenu.Items.Add(clearItem);
                ctxMenu.Items.Add(highlightItem);
                ctxMenu.Items.Add(colorItem);
                ctxMenu.IsOpen = true;
                // Marking the event handled keeps the right-click from reaching parent elements.
                e.Handled = true;
                return;
            }

            // Default: toggle highlight on any other click.
            SetHighlighted(!_isHighlighted);
        }

        private void OpenColorPickerForAllMarkers()
        {
            // The picker starts from the first marker's color, or white on an empty track.
            Color current = markers.Count > 0 ? markers[0].color : Colors.White;
            ColorPickerWindow picker = new ColorPickerWindow(current);
            picker.Owner = Window.GetWindow(this);
            // Only a dialog result of true recolors every marker and redraws both strips. A cancel
            // changes nothing.
            if (picker.ShowDialog() == true)
            {
                Color newColor = picker.SelectedColor;
                foreach (Marker m in markers)
                    m.color = newColor;
                RefreshEpoch();
                RefreshOverview();
            }
        }

        /// <summary>
        /// Clearing the underline here is what deselects a marker when the mouse leaves it.
        /// </summary>
        private void B_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid g = (Grid)sender;
            if (g.Children.Count > 0)
            {
                TextBlock childMStyle = g.Children[0] as TextBlock;
                if (childMStyle != null) childMStyle.TextDecorations = null;
            }
        }

        /// <summary>
        /// The underline set here is the mark DeleteSelectedMarker looks for.
        /// </summary>
        private void B_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid g = (Grid)sender;
            if (g.Children.Count > 0)
            {
                TextBlock childMStyle = g.Children[0] as TextBlock;
                if (childMStyle != null) childMStyle.TextDecorations = TextDecorations.Underline;
            }
        }
    }
}
