using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BrimeZo
{
    /// <summary>
    /// UserControl that hosts one or more MarkerTrack instances stacked vertically.
    /// Each track is 25px tall; the stack grows taller as tracks are added.
    /// Marker methods take an optional index (-1 = active track).
    /// </summary>
    public partial class MarkerTrackStack : UserControl
    {
        private readonly List<MarkerTrack> _tracks = new List<MarkerTrack>();
        private int _activeIndex = -1;

        public event Action<MarkerTrack> TrackAdded;
        public event Action<MarkerTrack> TrackRemoved;
        public event Action<int> ActiveIndexChanged;

        public MarkerTrackStack()
        {
            InitializeComponent();
        }

        // ---- Active track ---------------------------------------------------

        public int ActiveIndex => _activeIndex;
        public MarkerTrack ActiveTrack => (_activeIndex >= 0 && _activeIndex < _tracks.Count)
                                          ? _tracks[_activeIndex] : null;

        // ---- Track management -----------------------------------------------

        public MarkerTrack AddTrack()
        {
            MarkerTrack mt = new MarkerTrack();
            mt.TrackIndex = _tracks.Count;

            // Width: fill stack width when possible, fallback for standalone use / tests
            mt.Width  = (this.ActualWidth > 0) ? this.ActualWidth : this.Width;
            mt.Height = 25;

            mt.CloseRequested   += OnTrackCloseRequested;
            mt.HighlightChanged += OnTrackHighlightChanged;

            _tracks.Add(mt);
            tracksPanel.Children.Add(mt);
            SetActive(tracksPanel.Children.Count - 1);

            TrackAdded?.Invoke(mt);
            UpdateHeight();
            return mt;
        }

        public void RemoveTrack(int index)
        {
            if (index < 0 || index >= _tracks.Count) return;

            MarkerTrack mt = _tracks[index];
            TrackRemoved?.Invoke(mt);
            mt.CloseRequested   -= OnTrackCloseRequested;
            mt.HighlightChanged -= OnTrackHighlightChanged;
            _tracks.RemoveAt(index);
            tracksPanel.Children.Remove(mt);

            // Re-index remaining tracks
            for (int i = 0; i < _tracks.Count; i++)
                _tracks[i].TrackIndex = i;

            if (_tracks.Count == 0)
            {
                _activeIndex = -1;
                ActiveIndexChanged?.Invoke(_activeIndex);
            }
            else
            {
                // Keep the active track; if it was the one closed, clamp its index to the valid range
                int newActive = _activeIndex > index ? _activeIndex - 1
                              : _activeIndex == index ? Math.Min(index, _tracks.Count - 1) : _activeIndex;
                _activeIndex = -1; // reset so SetActive always fires the event
                SetActive(newActive);
            }

            UpdateHeight();
        }

        public int Count => _tracks.Count;

        public MarkerTrack GetTrack(int index) =>
            (index >= 0 && index < _tracks.Count) ? _tracks[index] : null;

        /// <summary>
        /// Returns tracks[0], creating it if none exist yet.
        /// </summary>
        public MarkerTrack EnsureAtLeastOne() =>
            _tracks.Count == 0 ? AddTrack() : _tracks[0];

        /// <summary>
        /// Advances to the next track, wrapping around to the first after the last.
        /// </summary>
        public void SetNextActive()
        {
            if (_tracks.Count == 0) return;
            int next = _activeIndex + 1;
            next %= _tracks.Count;
            SetActive(next);
        }

        public void SetActive(int index)
        {
            if (index == _activeIndex) return;

            if (_activeIndex >= 0 && _activeIndex < _tracks.Count)
                _tracks[_activeIndex].SetHighlighted(false);

            _activeIndex = (index >= 0 && index < _tracks.Count) ? index : -1;

            if (_activeIndex >= 0)
                _tracks[_activeIndex].SetHighlighted(true);

            ActiveIndexChanged?.Invoke(_activeIndex);
        }

        // ---- Delegation helpers ---------------------------------------------

        /// <summary>Forwards AddMarker to the specified track (-1 = active).</summary>
        public void AddMarker(Marker m, int index = -1) =>
            Resolve(index)?.AddMarker(m);

        /// <summary>Forwards DeleteMarker to the specified track (-1 = active).</summary>
        public void DeleteMarker(Marker m, int index = -1) =>
            Resolve(index)?.DeleteMarker(m);

        /// <summary>Deletes the currently-selected (underlined) marker from the specified track (-1 = active).</summary>
        public void DeleteSelectedMarker(int index = -1) =>
            Resolve(index)?.DeleteSelectedMarker();

        /// <summary>Clears all markers in the specified track (-1 = active).</summary>
        public void ClearMarkers(int index = -1) =>
            Resolve(index)?.ClearMarkers();

        /// <summary>Returns the next marker start-sec after fromsecpos on the specified track (-1 = active), or -1.</summary>
        public double GetNextMarkerSecond(double fromsecpos, int index = -1) =>
            Resolve(index)?.GetNextMarkerSecond(fromsecpos) ?? -1;

        /// <summary>Returns markers in the specified time window from the specified track (-1 = active).</summary>
        public List<Marker> GetMarkersInSecondsPeriod(double start, double end, int index = -1) =>
            Resolve(index)?.GetMarkersInSecondsPeriod(start, end) ?? new List<Marker>();

        /// <summary>Redraws the epoch strip for the specified track (-1 = active).</summary>
        public void RefreshEpoch(double secposstart, double secposend, double epochsize,
                                 bool showMarkerLabels, int index = -1) =>
            Resolve(index)?.RefreshEpoch(secposstart, secposend, epochsize, showMarkerLabels);

        /// <summary>
        /// Redraws the overview for the specified track (-1 = active) or all tracks (-2).
        /// </summary>
        public void RefreshOverview(int tot_epochs, int index = -2)
        {
            if (index == -2)
            {
                foreach (var track in _tracks)
                    track.RefreshOverview(tot_epochs);
            }
            else
            {
                Resolve(index)?.RefreshOverview(tot_epochs);
            }
        }

        /// <summary>Sets both stack and all tracks to the specified width (used when window resizes).</summary>
        public void SetWidth(double w)
        {
            this.Width = w;
            foreach (var track in _tracks)
                track.Width = w;
        }

        // ---- Internal -------------------------------------------------------

        private void UpdateHeight()
        {
            this.Height = _tracks.Count * 25;
        }

        private void OnTrackCloseRequested(MarkerTrack mt)
        {
            RemoveTrack(mt.TrackIndex);
        }

        private void OnTrackHighlightChanged(MarkerTrack mt, bool isHighlighted)
        {
            if (isHighlighted)
            {
                SetActive(mt.TrackIndex);
                return;
            }

            if (mt.TrackIndex == _activeIndex)
            {
                _activeIndex = -1;
                ActiveIndexChanged?.Invoke(_activeIndex);
            }
        }

        private MarkerTrack Resolve(int index) =>
            index >= 0 ? GetTrack(index) : ActiveTrack;
    }
}
