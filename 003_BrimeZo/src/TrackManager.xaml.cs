/*
 * Stacks wave viewer tracks in the rows of a grid and relays their events outward. Each track's
 * grid row equals its index among the children, so moving or removing a track is followed by
 * RenumberRows. Only one track keeps a selection at a time, because the others are cleared when a
 * track begins one. Heights change by dragging the boundary between neighbouring tracks: MouseMove
 * finds a boundary under the cursor, MouseDown starts the drag and captures the mouse, further
 * moves trade height between the two tracks, and MouseUp releases the mouse and rescales all
 * tracks to fill the control. Height changes raise TracksResized, with null when any track may
 * have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for TrackManager.xaml
    /// </summary>
    public partial class TrackManager : UserControl
    {
        public delegate void myEvent(WPFWaveViewer[] wvs);
        public delegate void myEvent2(WPFWaveViewer wvs);
        public event myEvent TracksResized;
        public event myEvent2 TrackPropertiesButtonClick;
        public event myEvent2 TrackDoubleClick;
        public event myEvent2 MustRedraw;

        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);
        public event RangeEvent NewSelection;

        /// <summary>
        /// Indices of the upper and lower tracks around the boundary being dragged; both are -1
        /// until a boundary is first found under the cursor.
        /// </summary>
        int stretchRowA = -1;
        int stretchRowB = -1;
        bool stretching; // currently changing size (drag scaling)
        bool stretchok;  // mouse cursor is where strech allowed
        Point stretchStartPoint;  // mouse at start of stretch scaling drag

        public TrackManager()
        {
            InitializeComponent();
            MouseMove += TrackManager_MouseMove;
            MouseDown += TrackManager_MouseDown;
            MouseUp += TrackManager_MouseUp;
        }

        public void AddTrack(WPFWaveViewer wv)
        {
            // Each track gets its own Auto-height row, so the row follows the track's fixed
            // Height.
            RowDefinition rd = new RowDefinition();
            wv.SnapsToDevicePixels = true;
            wv.UseLayoutRounding = true;
            wv.Height = 100;
            
            
            wv.TrackUp += Wv_TrackUp;
            wv.TrackDown += Wv_TrackDown;
            wv.TrackClosed += Wv_TrackClosed;
            wv.TrackPropertiesButtonClick += Wv_TrackPropertiesButtonClick;
            wv.TrackDoubleClick += Wv_TrackDoubleClick;
            wv.MustRedraw += Wv_MustRedraw;
            wv.NewSelection += Wv_NewSelection;
            wv.BeginSelection += Wv_BeginSelection;
            rd.Height = new GridLength(1, GridUnitType.Auto);
            wv.VerticalAlignment = VerticalAlignment.Top;
            TracksHolder.RowDefinitions.Add(rd);
            // The row index is the child count before the add, which keeps each track's row equal
            // to its child index.
            Grid.SetRow(wv, TracksHolder.Children.Count);
            TracksHolder.Children.Add(wv);
        }

        private void Wv_TrackDoubleClick(WPFWaveViewer sender)
        {
            if (TrackDoubleClick != null) TrackDoubleClick(sender);
        }

        /// <summary>
        /// Returns the SelectionRange of the first track whose X is non-negative, or null when no
        /// track has one.
        /// </summary>
        public Point? GetSelection()
        {
            foreach (WPFWaveViewer w in TracksHolder.Children)
            {
                if (w.SelectionRange.X >= 0) return w.SelectionRange;
            }

            return null;
        }

        private void Wv_BeginSelection(WPFWaveViewer sender, double x1, double x2)
        {
            // Every other track is cleared when one begins a selection, so GetSelection finds only
            // the track in use.
            foreach (WPFWaveViewer w in TracksHolder.Children)
            {
                if (w != sender)
                {
                    w.ClearSelection();
                }
            }

        }

        public void ClearSelections()
        {
            foreach (WPFWaveViewer w in TracksHolder.Children)
            {
                w.ClearSelection();
            }
        }

        private void Wv_NewSelection(WPFWaveViewer sender, double x1, double x2)
        {
            if (NewSelection != null) NewSelection(sender, x1, x2);
        }

        private void Wv_TrackDown(WPFWaveViewer sender)
        {
            int i = TracksHolder.Children.IndexOf(sender);
            // The last track stays where it is.
            if (i == TracksHolder.Children.Count - 1) return;
            TracksHolder.Children.RemoveAt(i);
            TracksHolder.Children.Insert(i + 1, sender);
            RenumberRows();

        }

        private void Wv_TrackUp(WPFWaveViewer sender)
        {
            int i = TracksHolder.Children.IndexOf(sender);
            // A track that is not in the grid, or is already first, stays where it is.
            if (i == -1) return;
            if (i == 0) return;
            TracksHolder.Children.RemoveAt(i);
            TracksHolder.Children.Insert(i - 1, sender);
            RenumberRows();
        }

        // each track's row is its place among the children
        void RenumberRows()
        {
            for (int k = 0; k < TracksHolder.Children.Count; k++)
                Grid.SetRow(TracksHolder.Children[k], k);
        }

        private void Wv_MustRedraw(WPFWaveViewer sender)
        {
            if (MustRedraw != null) MustRedraw(sender);
        }

        private void Wv_TrackPropertiesButtonClick(WPFWaveViewer sender)
        {
            if (TrackPropertiesButtonClick != null) TrackPropertiesButtonClick(sender);
        }

        public void RemoveAllTracks()
        {
            TracksHolder.Children.Clear();
            // Row definitions are cleared too, since AddTrack adds one per track.
            TracksHolder.RowDefinitions.Clear();
        }

        public void RemoveTrack(WPFWaveViewer wv)
        {
            // After removal the remaining tracks are renumbered and rescaled to fill the freed
            // height.
            TracksHolder.Children.Remove(wv);
            RenumberRows();
            EnsureAllTracksVisible();
        }

        private void Wv_TrackClosed(WPFWaveViewer sender)
        {
            // Same steps as RemoveTrack, triggered by the track's own close event.
            TracksHolder.Children.Remove(sender);
            RenumberRows();
            EnsureAllTracksVisible();
        }

        public void SetWidth(double w)
        {
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                wv.Width = w;
                // The inner grid is kept 30 pixels narrower than the track.
                wv.MainGrid.Width = wv.Width - 30;
            }
        }

        public void ResetZooms()
        {
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                foreach (MySignal m in wv.signals)
                {
                    // Restores each signal's display range to the first physical minimum and
                    // maximum of its EDF signal, skipping signals that have none.
                    if (m.edfSignal.PhysicalMinimum.Value != null)
                    {
                        m.physMin = m.edfSignal.PhysicalMinimum.Value[0];
                        m.physMax = m.edfSignal.PhysicalMaximum.Value[0];
                    }
                }
            }
        }

        public void EqualizeTrackHeights()
        {
            double h = this.ActualHeight;
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                // Each track gets an equal share of the control height, truncated to whole pixels;
                // for example, 301 pixels over 3 tracks gives 100 each. With no tracks the loop
                // does nothing.
                wv.Height = (int)(h / TracksHolder.Children.Count);
            }

            // Passing null tells listeners that any track may have been resized.
            if (TracksResized != null) TracksResized(null);
        }

        public void EnsureAllTracksVisible()
        {
            double h = this.ActualHeight;
            double ch = 0;
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                ch += wv.Height;
            }
            // Heights are scaled by h / ch so their sum fills the control, with a 20 pixel floor.
            // For example, 100 and 100 in a 300 pixel control become 150 and 150. Truncation and
            // the floor can leave the total slightly off h.
            if (ch != h)
            {
                foreach (WPFWaveViewer wv in TracksHolder.Children)
                {
                    wv.Height = Math.Max(20, (int)(wv.Height / ch * h));
                }
            }

            if (TracksResized != null) TracksResized(null);
        }

        private void TrackManager_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (stretching)
            {
                // Once the drag ends, tracks are rescaled so the total fits the control.
                ReleaseMouseCapture();
                EnsureAllTracksVisible();
                stretching = false;
            }
        }

        private void TrackManager_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (stretchok)
            {
                // A drag starts only where the last MouseMove found a boundary. Capturing the
                // mouse keeps the moves and the release coming here even when the pointer leaves
                // the control.
                if (stretching == false)
                {
                    stretchStartPoint = e.GetPosition(this);
                    stretching = true;
                    CaptureMouse();
                }
            }
        }

        private void TrackManager_MouseMove(object sender, MouseEventArgs e)
        {
            if (stretching)
            {
                WPFWaveViewer wv1 = (WPFWaveViewer)TracksHolder.Children[stretchRowA];
                WPFWaveViewer wv2 = (WPFWaveViewer)TracksHolder.Children[stretchRowB];
                double h1 = wv1.Height;
                double h2 = wv2.Height;

                Point mp = e.GetPosition(this);
                // A positive dm means the pointer moved up, which shrinks the upper track and
                // grows the lower one by the same amount. For example, heights 100 and 100 with a
                // 10 pixel upward move become 90 and 110.
                double dm = (stretchStartPoint.Y - mp.Y);

                double hh1 = h1 - dm;
                double hh2 = h2 + dm;

                // Both clamps keep each track at least 20 pixels high while holding the pair's
                // total height constant.
                if (hh2 < 20)
                {
                    hh2 = 20;
                    hh1 = h1 + h2 - hh2;
                }

                if (hh1 < 20)
                {
                    hh1 = 20;
                    hh2 = h1 + h2 - hh1;
                }

                wv1.Height = (int)hh1;
                wv2.Height = (int)hh2;

                // Resetting the start point makes each move apply only the change since the
                // previous move.
                stretchStartPoint = mp;

                if (TracksResized != null) TracksResized(new WPFWaveViewer[] { wv1, wv2 });
            }
            else
            {
                stretchok = false;
                // The boundary zone is within d pixels of a track's bottom when another track
                // follows, or of its top when one precedes, ignoring the rightmost 20 pixels of
                // the track. If several tracks match, the last one in the loop wins.
                int d = 20;
                for (int i = 0; i < TracksHolder.Children.Count; i++)
                {
                    UIElement u = TracksHolder.Children[i];
                    if (u is WPFWaveViewer)
                    {
                        WPFWaveViewer wv = (WPFWaveViewer)u;
                        // HitTest limits the check to the track under the pointer.
                        if (VisualTreeHelper.HitTest(wv, e.GetPosition(wv)) != null)
                        {
                            Point m = e.GetPosition(wv);
                            if (m.X < wv.ActualWidth - 20)
                            {
                                if (m.Y > wv.ActualHeight - d && i < TracksHolder.Children.Count - 1)
                                {
                                    stretchRowA = i;
                                    stretchRowB = i + 1;
                                    stretchok = true;
                                }
                                else if (m.Y < d && i >= 1)
                                {
                                    stretchRowA = i - 1;
                                    stretchRowB = i;
                                    stretchok = true;
                                }
                            }
                        }
                    }
                }

                if (stretchok) Cursor = Cursors.SizeNS; else
                    Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Only the first track gets the pixel range; nothing happens when there are no tracks.
        /// </summary>
        public void selectRange(double x1, double x2)
        {
            if (TracksHolder.Children.Count > 0)
            {
                ((WPFWaveViewer)TracksHolder.Children[0]).selectPixelRange(x1, x2);
            }

        }

        /// <summary>
        /// Returns the first track whose Header equals h, or null.
        /// </summary>
        public WPFWaveViewer GetTrackByHeader(string h)
        {
            foreach (FrameworkElement fe in TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wfv = (WPFWaveViewer)fe;
                    if (wfv.Header == h) return wfv;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetTrackByHeader, but matching trackUID.
        /// </summary>
        public WPFWaveViewer GetTrackByUID(string h)
        {
            foreach (FrameworkElement fe in TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wfv = (WPFWaveViewer)fe;
                    if (wfv.trackUID == h) return wfv;
                }
            }
            return null;
        }
    }
}
