/*
 * Displays a sleep recording as a movable window of epochsize seconds, starting at secx, over
 * stacked wave tracks, with a whole-night spectral image, hypnogram, head-angle gauges, video
 * strip and marker tracks alongside. Tracks come either from EDF channels held in signals
 * (AddNamedTrack) or from per-epoch text files in the recording's ext folder (AddTrackSet,
 * LoadAndAddFeatureTrack). RedrawWaveViewer draws each track by running DrawWave2 once per signal
 * into one shared bitmap. SetXpos moves the window: it clamps secx, pushes the new range to the
 * video track, head angles, spectrogram bar, epoch label and markers, then raises PositionChanged.
 * Paint runs after moves and on every render, refreshing the stage label, clock range and all
 * tracks. deviceType picks the main signal and channel names, so signals and deviceType must be
 * set before anything reaches GetMainSignal; CreateXRay builds the spectral matrices on a
 * background task and SetSpectroGradient colours them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using JaldeDex;
using System.Runtime.Serialization.Formatters.Binary;
using System.Numerics;
using LibEDF_DotNet;

namespace BrimeZo
{
    public partial class SimpleViewer : UserControl
    {
        /// <summary>
        /// Re-raised by TrackManager_NewSelection with the same sender, x1 and x2 it receives from
        /// trackManager, so listeners outside the control see track selections without subscribing
        /// to the track manager.
        /// </summary>
        public event RangeEvent NewSelection;

        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);

        /// <summary>
        /// Raised at the end of SetXpos with the clamped start second, but only when a main signal
        /// exists, since SetXpos returns early otherwise.
        /// </summary>
        public event PositionEvent PositionChanged; //this event is sent to all users of the wav viewer to inform them of the new position
        /// <summary>
        /// Read only by the envelope-zoom branch of DrawWave2, where it is divided by the length of
        /// a signal's sample array to get how many full-rate samples one stored value covers.
        /// </summary>
        public int total_signal_samples;

        private float[] lightSignal;
        /// <summary>
        /// SetSpectroGradient builds gradient stops only for values 0 and 1; each value gives its
        /// own ramp of colours around spectro_gradient_point.
        /// </summary>
        public int spectrogram_colortheme = 0;
        /// <summary>
        /// Height, in device-independent pixels, that ShowVideoTrack gives the video row;
        /// HideVideoTrack sets the row to 0 and ChBut_Video_Click uses a non-zero height as the
        /// "shown" state.
        /// </summary>
        const int VIDEO_TRACK_HEIGHT = 80;
        public delegate void PositionEvent(SimpleViewer sender, double secx);
        /// <summary>
        /// Either "ZMAX" (the default) or "AIRMAX", which AirMaxMode sets. It decides which channel
        /// GetMainSignal returns, which accelerometer and light channel names are read, whether
        /// Paint needs a hypnogram, and which spectral layout CreateXRay builds.
        /// </summary>
        public string deviceType = "ZMAX";
        /// <summary>
        /// Accelerometer type passed to Misc for head angles and the head-position envelope, but
        /// only in AIRMAX mode; the ZMAX branches pass their own fixed values.
        /// SpectrogramViewer_AccelTypeChange replaces it.
        /// </summary>
        public string airmaxAccel = "SC7A20";
        /// <summary>
        /// Wherever one of these tick arrays is used as yticks, its first and last entries replace
        /// the data minimum and maximum, so a heart-rate track built with YTICKS_HR always spans 30
        /// to 140 whatever the file holds.
        /// </summary>
        public readonly double[] YTICKS_HR = new double[] {30, 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 140};
        public readonly double[] YTICKS_SPO2 = new double[] {50, 55, 60, 65, 70, 75, 80, 85, 90, 95, 100 };
        public readonly double[] YTICKS_BODYTEMP = new double[] {20, 22,24,26,28,30,32,34,36,38,40 };
        
        /// <summary>
        /// Passed to the marker track stack on each epoch refresh in UpdateMarkersDisplay.
        /// </summary>
        public bool showMarkerLabels = true;
        /// <summary>
        /// Centre of the spectral colour ramp. The mouse wheel over the spectrogram moves it by
        /// 0.03 per notch and keeps it within 0 to 1, and CreateXRay resets it to 0.44;
        /// SetSpectroGradient places its middle gradient stops at offsets relative to this value.
        /// </summary>
        private double spectro_gradient_point = 0.3;

        /// <summary>
        /// Width of the visible window in seconds. The APNEAS preset sets it to 120; Paint shows
        /// the stage label and SetXpos shows the epoch number only when it is 30.
        /// </summary>
        public int epochsize = 30;
        /// <summary>
        /// Recording folder. Feature text files are read from its ext subfolder, the spectral
        /// matrices are written there, and it is passed to the video track with frame ranges.
        /// </summary>
        public string path = "";

        /// <summary>
        /// Epoch positions handed to spectrogramViewer.SetLights on every Paint; SetLights stores
        /// -1 in both when the two values are equal.
        /// </summary>
        public int lights_out = 1;
        public int lights_on = 1;
        private double EEGRow_ex_height = 100;
        private double XYZRow_ex_height = 100;
        private double PPGRow_ex_height = 100;
        private double NoiseRow_ex_height = 100;
        private double NasalRow_ex_height = 100;

        /// <summary>
        /// Pre-fills the label dialog in AddMarkerFromSelection and is replaced by whatever the
        /// user confirms, so consecutive markers keep the same label by default.
        /// </summary>
        public string lastMarkerLabel = "New Marker";
        private double[] HRSignal;
        private float[] HeadPosSignal;

        public bool thicklines = false;
        public const int N_SIGNALS = 18;

        /// <summary>
        /// Start of the visible window in seconds from the start of the recording; it is only
        /// assigned in SetXpos, which keeps it within 0 to GetMaxSeconds(0).
        /// </summary>
        public double secx;
        /// <summary>
        /// Base time that Paint adds secx to when building the clock range shown on the main
        /// window.
        /// </summary>
        public DateTime acquisitiondatetime;
        /// <summary>
        /// Gates the chbutfeat4plus feature set, which shows a message and adds nothing when false,
        /// and picks between chbutfeat4plus and chbutfeat4 in the FEATURES preset.
        /// </summary>
        public bool licensed;
        /// <summary>
        /// EDF channels looked up by name through GetEDFSignal; it must be filled before tracks are
        /// added or the window is moved, since the main signal is taken from here.
        /// </summary>
        public List<myEDFSignal> signals;
        /// <summary>
        /// One stage code per 30-second epoch, indexed from 0. Paint shows codes 1 to 5 as N1, N2,
        /// N3, R and W and clears the label for 0; InitHypnogram fills it with zeros.
        /// </summary>
        public int[] hypnogram;
        /// <summary>
        /// Spectral matrix filled by CreateXRay. imagesc_fast turns its outer index into image rows
        /// and its inner index into columns, so every row must have the length of row 0.
        /// </summary>
        public double[][] ann_grid;
        /// <summary>
        /// Matrix rendered into spectrogramViewer.bag. CreateXRay sets it to FFT.XRay of ann_grid
        /// for ZMAX and to the very same array as ann_grid for AIRMAX; SpectrogramViewer_NewPatch
        /// reads a block of it between two epoch indices.
        /// </summary>
        public double[][] ag;
        /// <summary>
        /// Set by CreateRealTimeXRay: one blended spectral row per 30-second step, rotated with
        /// Misc.Rotate once all steps are done.
        /// </summary>
        public double[][] agRealTime;
        /// <summary>
        /// Number of 30-second epochs that each window in CreateRealTimeXRay spans; values of 0 or
        /// above 5 make that method show an error and return.
        /// </summary>
        public int agRealTimeEpochs;
        public double[] HRBPM;
        public double[] SPO2;
        public double[] HRBPMPWR;
        /// <summary>
        /// When true, DrawWave2 draws samples as stored, skipping both the EEG comb filter and the
        /// Butterworth cut-off filters.
        /// </summary>
        public bool view_raw;


        public SimpleViewer()
        {
            // Must run first: every named element used below, such as trackManager,
            // spectrogramViewer, the panels and the channel buttons, is created here.
            InitializeComponent();

            // Created before any handler can run, because GetEDFSignal iterates this list and
            // would fail on null.
            signals = new List<myEDFSignal>();
            ResetTrackZooms();
            ResetFilters();

            // A preview (tunnelling) handler sees the wheel before child controls, so it can
            // retarget it to the spectrogram colour ramp or to track scaling.
            PreviewMouseWheel += SimpleViewer_MouseWheel;
            MouseUp += SimpleViewer_MouseUp;
            MouseMove += SimpleViewer_MouseMove;

            this.SizeChanged += SimpleViewer_SizeChanged;
            StageLabel.Content = "";
            spectrogramViewer.SizeChanged += SpectrogramViewer_SizeChanged;
            spectrogramViewer.PositionChange += SpectrogramViewer_PositionChange;
            spectrogramViewer.NewPatch += SpectrogramViewer_NewPatch;





            // Key-up rather than key-down, so Delete removes the hovered patch once per key press.
            PreviewKeyUp += SimpleViewer_PreviewKeyUp;
            spectrogramViewer.OnScaleChanged += SpectrogramViewer_OnScaleChanged; ;
            LayoutUpdated += SimpleViewer_LayoutUpdated;

            Loaded += SimpleViewer_Loaded;
            FeaturesScrollView.PreviewMouseWheel += FeaturesScrollView_PreviewMouseWheel;
            trackManager.TrackDoubleClick += TrackManager_TrackDoubleClick;
            trackManager.TrackPropertiesButtonClick += TrackManager_TrackPropertiesButtonClick;
            trackManager.TracksResized += TrackManager_TracksResized;
            trackManager.MustRedraw += TrackManager_MustRedraw;
            trackManager.NewSelection += TrackManager_NewSelection;

            ChannelsPanelButton.MouseUp += ChannelsPanelButton_MouseUp;
            SetsPanelButton.MouseUp += SetsPanelButton_MouseUp;
            FeaturesPanelButton.MouseUp += FeaturesPanelButton_MouseUp;
            AirMaxChannelsPanelButton.MouseUp += AirMaxChannelsPanelButton_MouseUp;
            spectrogramViewer.AccelTypeChange += SpectrogramViewer_AccelTypeChange;
            // One checkbox per row of HypFeatures.info: column 2 gives the caption and column 3
            // the tooltip. FeatureButtonClick later matches the caption back against column 2 to
            // find the file to load.
            for (int i = 0; i < HypFeatures.info.GetLength(0); i++)
            {
                string key = HypFeatures.info[i, 2];
                CheckBox c = new CheckBox();
                c.Content = key;
                c.Style = (Style)this.FindResource("CheckBoxStyle2");
                FeaturesPanel.Children.Add(c);
                c.ToolTip = HypFeatures.info[i, 3];
                c.Click += FeatureButtonClick;
            }

            ChBut_Video.Click += ChBut_Video_Click;
            ChBut_EEG.Click += ChannelButtonClick;
            ChBut_EEGComp.Click += ChannelButtonClick;
            ChBut_PPG.Click += ChannelButtonClick;
            ChBut_XYZ.Click += ChannelButtonClick;
            ChBut_Noise.Click += ChannelButtonClick;
            ChBut_Airflow.Click += ChannelButtonClick;
            ChBut_VideoResp.Click += ChannelButtonClick;

            ChBut_a_T1T2.Click += A_ChannelButtonClick;
            ChBut_a_XYZ.Click += A_ChannelButtonClick;
            ChBut_a_Temp.Click += A_ChannelButtonClick;
            ChBut_a_Light.Click += A_ChannelButtonClick;
            ChBut_a_Mic.Click += A_ChannelButtonClick;
            ChBut_a_RedIR.Click += A_ChannelButtonClick;
            ChBut_a_SpO2.Click += A_ChannelButtonClick;
            ChBut_a_BPM.Click += A_ChannelButtonClick;


            chbutfeat1.Click += Chbutfeat_Click;
            chbutfeat2.Click += Chbutfeat_Click;
            chbutfeat3.Click += Chbutfeat_Click;
            chbutfeat4.Click += Chbutfeat_Click;
            chbutfeat4plus.Click += Chbutfeat_Click;
            chbutfeat5.Click += Chbutfeat_Click;
            chbutfeat6.Click += Chbutfeat_Click;
            chbutfeat7.Click += Chbutfeat_Click;

            // The handler ignores its arguments, so calling it with nulls simply flips the AirMax
            // channel panel once from whatever visibility the markup gave it; AirMaxMode flips the
            // main channel panel the same way.
            AirMaxChannelsPanelButton_MouseUp(null, null);

            markerTrackStack.TrackAdded += (MarkerTrack mt) =>
            {
            };

            // When the last marker track goes away, the marker row collapses to zero height;
            // AddMarkerTrack and AddMarkerFromSelection show it again.
            markerTrackStack.TrackRemoved += (MarkerTrack mt) =>
            {
                if (markerTrackStack.Count == 0)
                {
                    HideMarkerTrackRow();
                }
            };

            markerTrackStack.ActiveIndexChanged += (int idx) =>
            {
            };


        }

        /// <summary>
        /// Stores the accelerometer type chosen in the spectrogram viewer and rebuilds the
        /// head-position envelope, which only uses it in AIRMAX mode.
        /// </summary>
        private void SpectrogramViewer_AccelTypeChange(string s)
        {
            airmaxAccel = s;
            CreateHeadPosEnvelope();
        }

       

        /// <summary>
        /// Each panel button toggles its panel between Visible and Collapsed and sets the arrow
        /// glyph to match; the other three panel handlers follow the same pattern.
        /// </summary>
        private void AirMaxChannelsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AirMaxChannelsPanel.Visibility = AirMaxChannelsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            AirMaxChannelsPanelButtonIcon.Text = AirMaxChannelsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
        }

        /// <summary>
        /// Flips every signal of the double-clicked track between whole-recording envelope and
        /// windowed view. The redraw sits inside the loop, so a track with three signals is redrawn
        /// three times, each time drawing all its signals.
        /// </summary>
        private void TrackManager_TrackDoubleClick(WPFWaveViewer wv)
        {
            foreach (MySignal ms in wv.signals)
            {
                ms.isEnvelope = !ms.isEnvelope;
                RedrawWaveViewer(wv);
            }
        }

        private void ChBut_Video_Click(object sender, RoutedEventArgs e)
        {
            if (VideoRow.Height.Value > 0)
            {
                HideVideoTrack();
            }
            else
            {
                ShowVideoTrack();
            }

        }

        /// <summary>
        /// The row is collapsed before UpdateLayout so that SizeChangedCleanup reads the new actual
        /// widths when it resizes grids and re-applies the current position.
        /// </summary>
        public void HideVideoTrack()
        {
            VideoRow.Height = new GridLength(0);
            videoTrack.HideVideoWindow();
            this.UpdateLayout();
            SizeChangedCleanup();
        }

        /// <summary>
        /// The video window is shown before the row gets its height; the forced layout pass then
        /// lets SizeChangedCleanup size the grids and reload frames for the current window.
        /// </summary>
        public void ShowVideoTrack()
        {
            videoTrack.ShowVideoWindow();
            VideoRow.Height = new GridLength(VIDEO_TRACK_HEIGHT);
            this.UpdateLayout();
            SizeChangedCleanup();
        }

        private void FeaturesPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            FeaturesPanel.Visibility = FeaturesPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            FeaturesPanelButtonIcon.Text = FeaturesPanel.Visibility == Visibility.Visible ? "▼" : "▶";
        }

        private void SetsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SetsPanel.Visibility = SetsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            SetsPanelButtonIcon.Text = SetsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
        }

        private void ChannelsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ChannelsPanel.Visibility = ChannelsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ChannelsPanelButtonIcon.Text = ChannelsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
        }

        /// <summary>
        /// Maps a time in seconds to an x pixel in the wave area, whose drawing width is the track
        /// manager's width minus 30. Times outside secx to secx+epochsize return -1. Example: secx
        /// 300, epochsize 30, track manager 630 wide gives 600 px; 315 s maps to (15/30)×600 = 300.
        /// </summary>
        private double trackXFromSeconds(double x)
        {

            if (x < secx || x > (secx + epochsize))
            {
                return -1;
            }

            double trackWidth = trackManager.ActualWidth - 30;
            return (x - secx) / epochsize * trackWidth;



        }

        /// <summary>
        /// Inverse of trackXFromSeconds, without any range check, rounded to hundredths of a
        /// second. With the same numbers, x 300 gives 300 + 300×30/600 = 315.00 s.
        /// </summary>
        private double secondsFromTrackX(double x)
        {
            double trackWidth = trackManager.ActualWidth - 30;
            return Math.Round((secx + x * epochsize / trackWidth) * 100) / 100;
        }

        private void TrackManager_NewSelection(WPFWaveViewer sender, double x1, double x2)
        {
            if (NewSelection != null)
            {
                NewSelection(sender, x1, x2);
            }
        }



        private void TrackManager_MustRedraw(WPFWaveViewer wvs)
        {
            RedrawWaveViewer(wvs);
        }

        /// <summary>
        /// Builds one colour per value of a feature text file for use as a per-sample colorArray.
        /// After Misc.maxenvelope, each value d becomes dc = 1 − min(1, 2d), and red and green are
        /// 255×dc with no blue. Example: d 0 gives (255, 255, 0), d 0.25 gives (127, 127, 0), and d
        /// 0.5 or more gives black. Returns null when the file cannot be loaded, and DrawWave2 then
        /// keeps the track's single colour.
        /// </summary>
        private Color[] GetHRBadColorArray(string filename)
        {
            double[] data = FileIO.LoadFromASCII(filename);
            if (data != null)
            {

                Color[] colors = new Color[data.Length];

                data = Misc.maxenvelope(data, 3, 1);
                for (int i = 0; i < colors.Length; i++)
                {
                    double d = data[i];
                    d = Math.Min(1, d * 2);
                    double dc = 1 - d;
                    colors[i] = Color.FromArgb(255, (byte)(255 * dc), (byte)(255 * dc), 0);
                }
                return colors;
            }
            return null;
        }

        /// <summary>
        /// Maps each feature-set checkbox to its text files, per-file cursor flags and optional y
        /// ticks. The file names joined without separator form the track UID, so a click without
        /// Ctrl first looks for a track with that UID and removes it; with Ctrl, or when none
        /// exists, a new set is added and the box is unchecked, making it behave like a push
        /// button. CreateTracks calls this directly with a checkbox as sender.
        /// </summary>
        private void Chbutfeat_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chb = (CheckBox)sender;


            // Defaults: an empty tick array means ranges come from each file's own minimum and
            // maximum, and new bool arrays give false cursor flags for every file.
            string[] filename = null;
            double[] data = new double[] { };
            bool[] useCursor = new bool[] { };
            Color[] bada = null;

            if (chb == chbutfeat1)
            {
                filename = new string[] { "spindenv.txt", "kc.txt" };
                useCursor = new bool[2];
            }
            if (chb == chbutfeat2)
            {
                filename = new string[] { "deltas.txt", "sems.txt", "rems.txt", "blinks.txt" };
                useCursor = new bool[4];
            }
            if (chb == chbutfeat3)
            {
                filename = new string[] { "movmap.txt", "poschg.txt" };
                useCursor = new bool[2];
            }
            if (chb == chbutfeat4)
            {
                filename = new string[] { "hr_red.txt", "hr_ir.txt" };
                // Heart-rate files get a cursor and the fixed HR ticks, so their range is pinned
                // to 30..140.
                useCursor = new bool[] { true, true };
                data = YTICKS_HR;
            }
            if (chb == chbutfeat4plus)
            {
                // The licence check comes before any file is read, so the unlicensed path neither
                // loads nor adds anything.
                if (!licensed)
                {
                    MessageBox.Show("Not available in free version");
                    return;
                }
                filename = new string[] { "hr_red.txt", "hr_ir.txt" };
                // Per-sample colours from hr_bad.txt shade both heart-rate traces; a null result
                // leaves them in their row colours.
                bada = GetHRBadColorArray(path + "\\ext\\" + "hr_bad.txt");
                useCursor = new bool[] { true, true };
                data = YTICKS_HR;
            }
            if (chb == chbutfeat5)
            {
                filename = new string[] { "sweat.txt", "clip_l.txt", "clip_r.txt" };
                useCursor = new bool[3];
            }
            if (chb == chbutfeat6)
            {
                filename = new string[] { "art_emg_l.txt", "art_emg_r.txt", "art_xyz_l.txt", "art_xyz_r.txt", "art_eeg_l.txt", "art_eeg_r.txt", "rfgaps.txt" };
                useCursor = new bool[7];
            }
            if (chb == chbutfeat7)
            {
                filename = new string[] { "headpos.txt", "light.txt" };
                useCursor = new bool[2];
            }

            string fnameconcat = String.Concat(filename);

            // Without Ctrl the click acts as a toggle: an existing set with the same UID is
            // removed and nothing is added.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                WPFWaveViewer wv = trackManager.GetTrackByUID(fnameconcat);
                if (wv != null)
                {
                    trackManager.RemoveTrack(wv);
                    return;
                }
            }



            AddTrackSet(filename, bada, data, useCursor, fnameconcat);
            chb.IsChecked = false;
        }

        /// <summary>
        /// Loads each listed file from path\ext and finds its HypFeatures.info row by file name in
        /// column 1, taking the header from column 2 and the colour from column 4, with opaque
        /// white when that column is empty. Range comes from the data minimum and maximum unless
        /// yticks are given, in which case the first and last tick win. A file that fails to load
        /// or has no row leaves a null header, a zero range and a default Color in its slot, and
        /// still reaches AddFeatureTracks.
        /// </summary>
        private void AddTrackSet(string[] filename, Color[] colorArray, double[] yticks, bool[] useCursor, string uid)
        {
            string myAppFolder = (path + "\\ext\\");
            int len = filename.Length;
            double[][] data = new double[len][];
            string[] trackheader = new string[len];
            Color[] color = new Color[len];
            double[] physMin = new double[len];
            double[] physMax = new double[len];


            for (int j = 0; j < len; j++)
            {
                data[j] = FileIO.LoadFromASCII(myAppFolder + filename[j]);
                if (data[j] != null)
                {
                    for (int i = 0; i < HypFeatures.info.GetLength(0); i++)
                    {
                        if (HypFeatures.info[i, 1] == filename[j])
                        {
                            trackheader[j] = HypFeatures.info[i, 2];

                            double fileMin = Misc.GetSignalMin(data[j]);
                            double fileMax = Misc.GetSignalMax(data[j]);

                            if (yticks != null && yticks.Length != 0)
                            {
                                fileMin = yticks[0];
                                fileMax = yticks[yticks.Length - 1];

                            }

                            physMin[j] = fileMin;
                            physMax[j] = fileMax;

                            string colyx = HypFeatures.info[i, 4];
                            if (colyx == "")
                            {
                                colyx = "#FFFFFFFF";
                            }
                            color[j] = ColorFromHex(colyx);
                        }
                    }
                }
            }
            AddFeatureTracks(trackheader, data, color, colorArray, physMin, physMax, yticks, useCursor, uid);
        }


        /// <summary>
        /// Finds the HypFeatures.info row whose caption equals chname and, when its file exists
        /// under path\ext, adds a one-signal track. Heart-rate, SpO2 and body-temperature files get
        /// fixed tick sets whose ends replace the data range. The file name is the UID, so without
        /// Ctrl and addmultiple an existing track with that UID is removed and null is returned.
        /// Null is also returned when no row matches or no matching file exists.
        /// </summary>
        private WPFWaveViewer LoadAndAddFeatureTrack(string chname, bool addmultiple = false)
        {
            for (int i = 0; i < HypFeatures.info.GetLength(0); i++)
            {
                if (HypFeatures.info[i, 2] == chname)
                {
                    string filename = HypFeatures.info[i, 1];
                    string myAppFolder = (path + "\\ext\\");
                    string cl = HypFeatures.info[i, 4];
                    if (cl == "")
                    {
                        cl = "#FFFFFF";
                    }
                    if (File.Exists(myAppFolder + filename))
                    {
                        double[] data = FileIO.LoadFromASCII(myAppFolder + filename);
                        double physmin = Misc.minOfSegment(data);
                        double physmax = Misc.maxOfSegment(data);

                        double[] yticks = new double[] { };
                        bool usecursor = false;
                        if (filename == "hr_red.txt")
                        {
                            yticks = YTICKS_HR;
                            usecursor = true;
                        }
                        if (filename == "hr_ir.txt")
                        {
                            yticks = YTICKS_HR;
                            usecursor = true;
                        }
                        if (filename == "spo2.txt")
                        {
                            yticks = YTICKS_SPO2;
                            usecursor = true;
                        }
                        if (filename == "bodytemp.txt")
                        {
                            yticks = YTICKS_BODYTEMP;
                            usecursor = true;
                        }
                        if (yticks != null && yticks.Length != 0)
                        {
                            physmin = yticks[0];
                            physmax = yticks[yticks.Length - 1];
                        }

                        string uid = filename;

                        // addmultiple lets the AIRFLOW preset add a second SpO2 track even though
                        // a track with the same UID already exists.
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && !addmultiple)
                        {
                            WPFWaveViewer wv = trackManager.GetTrackByUID(uid);
                            if (wv != null)
                            {
                                trackManager.RemoveTrack(wv);
                                return null;
                            }
                        }

                        WPFWaveViewer x = AddFeatureTracks(new string[] { chname }, new double[][] { data }, new Color[] { ColorFromHex(cl) }, null, new double[] { physmin }, new double[] { physmax }, yticks, new bool[] {usecursor}, uid);
                        // Tracks are laid out before the redraw so DrawWave2 reads the final track
                        // height; InvalidateVisual then triggers OnRender, which repaints every
                        // track.
                        trackManager.EnsureAllTracksVisible();
                        RedrawWaveViewer(x);
                        this.InvalidateVisual();
                        return x;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up an existing track by header rather than UID. Without Ctrl a found track is
        /// taken out of TracksHolder directly; otherwise LoadAndAddFeatureTrack runs, and with Ctrl
        /// off it may still remove a track whose UID matches the file. The checkbox is cleared
        /// either way, so it acts as a button.
        /// </summary>
        private void FeatureButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                CheckBox radioButton = (CheckBox)sender;
                string chname = (string)radioButton.Content;
                WPFWaveViewer wv = trackManager.GetTrackByHeader(chname);
                bool keepchecked = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
 
                if (wv == null || keepchecked)
                {
                    LoadAndAddFeatureTrack(chname);
                }
                else
                {
                    trackManager.TracksHolder.Children.Remove(wv);
                    trackManager.EnsureAllTracksVisible();
                    RedrawWaveViewer(wv);
                }
                radioButton.IsChecked = false;
            }
        }

        /// <summary>
        /// Prefixes the caption with "(a)" so AirMax channel buttons map onto the AirMax names in
        /// AddNamedTrack; for example "XYZ" becomes "(a)XYZ". The box ends up checked only if a
        /// track now exists.
        /// </summary>
        private void A_ChannelButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                CheckBox radioButton = (CheckBox)sender;
                string chname = (string)radioButton.Content;
                radioButton.IsChecked = ShowHideChannelButton("(a)" + chname);
            }

        }
        private void ChannelButtonClick(object sender, RoutedEventArgs e)
        {

            if (sender is CheckBox)
            {
                CheckBox radioButton = (CheckBox)sender;
                string chname = (string)radioButton.Content;
                radioButton.IsChecked = ShowHideChannelButton(chname);
            }
        }

        /// <summary>
        /// Adds a named track when none has this header or Ctrl is held, otherwise removes the
        /// existing one. Returns true only when a track was added; removal returns false, and so
        /// does an unknown name or a missing EDF channel, where AddNamedTrack gives null.
        /// </summary>
        private bool ShowHideChannelButton(string chname)
        {
            WPFWaveViewer wv = trackManager.GetTrackByHeader(chname);
            bool keepchecked = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (wv == null || keepchecked)
            {
                wv = AddNamedTrack(chname);
                if (wv != null)
                {
                    trackManager.EnsureAllTracksVisible();
                    RedrawWaveViewer(wv);
                    return true;
                }
            }
            else
            {
                trackManager.TracksHolder.Children.Remove(wv);
                trackManager.EnsureAllTracksVisible();
                RedrawWaveViewer(wv);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Opens a modal properties dialog preloaded with up to three signal colours (unused
        /// pickers stay transparent), the first signal's envelope flag and its cut-off frequencies.
        /// On OK every signal in the track gets the same cut-offs and envelope flag and its own
        /// colour from GetColor by list position, then all tracks repaint.
        /// </summary>
        private void TrackManager_TrackPropertiesButtonClick(WPFWaveViewer wv)
        {
            TrackProperties tp = new TrackProperties();
            tp.Owner = Application.Current.MainWindow;
            tp.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            List<MySignal> list = wv.signals;

            tp.colorPicker1.SelectedColor = Colors.Transparent;
            tp.colorPicker2.SelectedColor = Colors.Transparent;
            tp.colorPicker3.SelectedColor = Colors.Transparent;
            CheckBox cb = (CheckBox)tp.FindName("buttonEnvelope");
            cb.IsChecked = wv.signals[0].isEnvelope;
            if (list.Count > 0)
            {
                tp.colorPicker1.SelectedColor = list[0].color;
            }
            if (list.Count > 1)
            {
                tp.colorPicker2.SelectedColor = list[1].color;
            }
            if (list.Count > 2)
            {
                tp.colorPicker3.SelectedColor = list[2].color;
            }
            tp.SetFilterValues(list[0].cut_low, list[0].cut_high);
            if (tp.ShowDialog() == true)
            {
                int ii = 0;
                foreach (MySignal ms in list)
                {
                    ms.cut_low = tp.GetLowCutFrequency();
                    ms.cut_high = tp.GetHighCutFrequency();
                    ms.color = tp.GetColor(ii);
                    ms.isEnvelope = (bool)cb.IsChecked;
                    ii++;
                }

                InvalidateChannels();
            }
        }


        /// <summary>
        /// A null array means a full Paint. Otherwise only the listed tracks are redrawn with
        /// datachanged false, so DrawWave2 reuses each signal's cached filtered samples and only
        /// rescales them to the new height.
        /// </summary>
        private void TrackManager_TracksResized(WPFWaveViewer[] wvs)
        {
            if (wvs == null)
            {
                Paint();
                return;
            }

            for (int i = 0; i < wvs.Length; i++)
            {
                RedrawWaveViewer(wvs[i], false);
            }
        }

        /// <summary>
        /// Grows the grid that holds the drag handle by y pixels and shrinks the next visible
        /// sibling grid by the same amount, each kept at least 20 px tall. found is reset after the
        /// first visible follower, so collapsed siblings are skipped and only one sibling changes.
        /// </summary>
        private void StretchButtons_Drag(object sender, double y)
        {
            Grid g1 = (Grid)VisualTreeHelper.GetParent((DependencyObject)sender);
            g1.Height = Math.Max(20, g1.ActualHeight + y);
            Grid g2 = (Grid)VisualTreeHelper.GetParent((DependencyObject)g1);
            bool found = false;
            foreach (DependencyObject d in g2.Children)
            {
                if (d == g1)
                {
                    found = true;
                }
                else
                {
                    if (found == true)
                    {
                        Grid g3 = (Grid)d;
                        if (g3.Visibility == Visibility.Visible)
                        {
                            g3.Height = Math.Max(20, g3.ActualHeight - y);
                            found = false;
                        }
                    }
                }
            }
        }

        private void FeaturesScrollView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview event handled stops the bubbling wheel event, so the features
            // scroll view does not scroll with the wheel.
            e.Handled = true;
        }

        private void SpectrogramViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeGrids();
        }

        private void SimpleViewer_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeGrids();
        }

        private void SimpleViewer_LayoutUpdated(object sender, EventArgs e)
        {

        }

        private void SimpleViewer_MouseMove(object sender, MouseEventArgs e)
        {
            // Position is taken relative to the video thumbnail panel and only forwarded while it
            // lies to the right of the panel's left edge.
            Point p = e.GetPosition(videoTrack.ThumbnailPanel);
            if (p.X > 0)
            {
                videoTrack.VideoMouseMove(p);
            }

        }

        private void SpectrogramViewer_OnScaleChanged(object sender, int w)
        {
        }
        

        /// <summary>
        /// Delete removes spectrogram patches two ways: a hovered border on the patch canvas
        /// removes itself and every Patch linked to it, and a hovered Patch in the side container
        /// removes itself and its border. Each child collection is copied with ToList first because
        /// it is modified while the list is walked.
        /// </summary>
        private void SimpleViewer_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                //Remove Border
                List<Border> borders = spectrogramViewer.myPatchCanvas.Children.OfType<Border>().ToList();
                borders.ForEach(b =>
                {
                    if (b.IsMouseOver)
                    {
                        //Remove Patch
                        List<Patch> patches = patchContainer.Children.OfType<Patch>().ToList();
                        patches.ForEach(p =>
                        {
                            if (p.rectBorder == b)
                            {
                                patchContainer.Children.Remove(p);
                            }

                        });

                        spectrogramViewer.myPatchCanvas.Children.Remove(b);
                    }

                });

                //If he is hovered, remove it
                List<Patch> patch = patchContainer.Children.OfType<Patch>().ToList();
                patch.ForEach(p =>
                {
                    if (p.IsMouseOver)
                    {
                        spectrogramViewer.myPatchCanvas.Children.Remove(p.rectBorder);

                        patchContainer.Children.Remove(p);
                    }

                });

            }
        }

        /// <summary>
        /// patchBorder.Tag holds a Point whose X and Y are fractions of the recording; multiplied
        /// by the number of 30-second epochs they become epoch indices, which may arrive in either
        /// order. Example: 960 epochs, X 0.25 and Y 0.5 give x1 240 and x2 480. The ag block over
        /// all rows and that epoch range is reduced to one profile, smoothed, trimmed, normalised
        /// and drawn as a 300×100 line in a new Patch.
        /// </summary>
        private void SpectrogramViewer_NewPatch(Border patchBorder, PatchType pt)
        {
            int numEpoch = GetTotEpochs(30);
            Point myPointInProfile = (Point)patchBorder.Tag;
            int x1 = (int)(myPointInProfile.X * numEpoch);
            int x2 = (int)(myPointInProfile.Y * numEpoch);
            double[] bigger = Misc.SumAcross2(Misc.Cut(this.ag, 0, this.ag.Length - 1, x1, x2));

            //Add profile
            int totalWidth = 300;
            int totalHeight = 100;
            bigger = Misc.Smooth(bigger, 20);
            bigger = Misc.GetSegment(bigger, VIDEO_TRACK_HEIGHT, 344);
            bigger = Misc.NormMatrix(bigger);

            PointCollection mypoints = new PointCollection(bigger.Length);
            double pStep = (double)totalWidth / bigger.Length;
            // The first and last ten profile points are skipped; for values from 0 to 1 the line
            // runs from 10 px above the bottom (value 0, y 90) to 10 px below the top (value 1, y
            // 10).
            for (int j = 10; j < bigger.Length - 10; j++)
            {
                mypoints.Add(new Point(j * pStep, totalHeight - 10 - (bigger[j] * (totalHeight - 20))));
            }
            Patch newPatch = new Patch();
            newPatch.Close += S_Close;
            newPatch.HorizontalAlignment = HorizontalAlignment.Stretch;
            newPatch.x1 = Math.Min(x1, x2);
            newPatch.x2 = Math.Max(x1, x2);
            newPatch.prof = bigger;
            newPatch.SetPoints(mypoints);
            newPatch.Height = totalHeight;
            newPatch.Margin = new Thickness(5, 0, 10, 0);

            newPatch.Padding = new Thickness(0, 3, 0, 3);
            patchContainer.Children.Add(newPatch);
            newPatch.SetType(pt);
            newPatch.rectBorder = patchBorder;
            // Hovering the spectrogram border highlights its Patch; the border is also stored on
            // the Patch so the Delete key and S_Close can remove both together.
            patchBorder.MouseEnter += newPatch.PatchBorder_MouseEnter;
            patchBorder.MouseLeave += newPatch.PatchBorder_MouseLeave;
        }

        /// <summary>
        /// Removes a closed Patch together with its border on the spectrogram canvas, so neither
        /// outlives the other.
        /// </summary>
        private void S_Close(Patch s)
        {
            spectrogramViewer.myPatchCanvas.Children.Remove(s.rectBorder);
            patchContainer.Children.Remove(s);
        }

        /// <summary>
        /// x arrives as a fraction of the recording. It is scaled by the last valid start second
        /// and floored to a multiple of epochsize, so the view always lands on an epoch boundary.
        /// Example: x 0.5, 28770 s, epochsize 30 gives 14385, floored to 14370.
        /// </summary>
        private void SpectrogramViewer_PositionChange(double x)
        {
            x = x * GetMaxSeconds(epochsize);
            x = Math.Floor(x / (double)epochsize) * epochsize;
            SetXpos((int)x);
            InvalidateChannels();
        }

        public void InvalidateChannels()
        {
            Paint();
        }


        private void RepaintWaves(object sender, SizeChangedEventArgs e)
        {
            Paint();
        }

        private void SimpleViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SizeChangedCleanup();
        }

        private void SimpleViewer_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// A null hypnogram is replaced by an all-zero one sized to the recording, so the bitmap is
        /// always built from an array.
        /// </summary>
        public void SetHypnogram(int[] h)
        {
            if (h == null)
            {
                InitHypnogram();
                return;
            }
            hypnogram = h;
            spectrogramViewer.createHypnogramBitmap(h);
        }

        /// <summary>
        /// Sizes the hypnogram to the number of whole 30-second epochs, resizes besto on the
        /// segmentation image to the same length and draws it with every epoch at stage 0.
        /// </summary>
        public void InitHypnogram()
        {
            hypnogram = new int[GetTotEpochs(30)];
            spectrogramViewer.segmImage.besto = new int[hypnogram.Length];
            for (int i = 0; i < hypnogram.Length; i++)
            {
                hypnogram[i] = 0;
            }
            spectrogramViewer.createHypnogramBitmap(hypnogram);
        }

        public void ShowHypnogram()
        {
            spectrogramViewer.myHypCanvas.Visibility = Visibility.Visible;
        }

        public void createHypnogramBitmap()
        {
            spectrogramViewer.createHypnogramBitmap(hypnogram);
            spectrogramViewer.SetLights(lights_out, lights_on, GetTotEpochs(30));
        }

        /// <summary>
        /// Equal lights-out and lights-on values are both replaced by -1 before they are stored and
        /// drawn.
        /// </summary>
        public void SetLights(int lout, int lon)
        {
            if (lout == lon)
            {
                lout = -1;
                lon = -1;
            }
            lights_out = lout;
            lights_on = lon;
            spectrogramViewer.SetLights(lout, lon, GetTotEpochs(30));
        }

        /// <summary>
        /// Over the spectrogram the wheel moves the colour-ramp centre by 0.03 per notch within
        /// 0..1 and rebuilds the palette. Over a wave track, without Ctrl, it rescales the vertical
        /// range of every signal in the track; if several tracks pass the hit test, the last one in
        /// TracksHolder is used. Ctrl with the wheel over a track does nothing here.
        /// </summary>
        private void SimpleViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (VisualTreeHelper.HitTest(spectrogramViewer, e.GetPosition(spectrogramViewer)) != null)
            {
                if (e.Delta > 0)
                {
                    spectro_gradient_point -= 0.03;
                }
                else
                {
                    spectro_gradient_point += 0.03;
                }
                spectro_gradient_point = Math.Max(0, spectro_gradient_point);
                spectro_gradient_point = Math.Min(1, spectro_gradient_point);
                SetSpectroGradient();
                return;
            }
            WPFWaveViewer w = null;
            foreach (FrameworkElement fe in trackManager.TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wv = (WPFWaveViewer)fe;
                    if (VisualTreeHelper.HitTest(wv, e.GetPosition(wv)) != null)
                    {
                        w = wv;
                    }
                }
            }

            if (w == null)
                return;

            // Wheel down widens the range and wheel up narrows it. Centre signals scale both ends
            // by 1.2, for example -100..100 to -120..120; bottom-aligned signals scale only the
            // top.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && w.signals.Count() > 0)
            {
                if (e.Delta < 0)
                {
                    foreach (MySignal s in w.signals)
                    {
                        if (s.align == VerticalAlignment.Center)
                        {
                            s.physMin *= 1.2;
                            s.physMax *= 1.2;
                        }
                        if (s.align == VerticalAlignment.Bottom)
                        {
                            s.physMax *= 1.2;
                        }
                        // Stretch signals zoom about the value under the mouse, clamped to the
                        // first signal's first and last tick. Example: 30..140 with the mouse at
                        // half height gives 85; wheel down makes 24.5..145.5, clamped to 30..140,
                        // and wheel up makes 35..135.
                        if (s.align == VerticalAlignment.Stretch && w.signals[0].yticks.Length > 0)
                        {
                            double min = (double)s.physMin;
                            double max = (double)s.physMax;
                            var yticks = w.signals[0].yticks;


                            double range = max - min;
                            Point p = e.GetPosition(w);
                            double val = max - ((p.Y / w.ActualHeight) * range);
                            s.physMax = (s.physMax - val) * 1.1 + val;
                            s.physMin = (s.physMin - val) * 1.1 + val;
                            s.physMin = Math.Max((double)s.physMin, yticks[0]);
                            s.physMax = Math.Min((double)s.physMax, yticks[yticks.Length - 1]);
                        }
                    }
                    InvalidateChannels();
                }
                else if (e.Delta > 0)
                {
                    foreach (MySignal s in w.signals)
                    {
                        if (s.align == VerticalAlignment.Center)
                        {
                            s.physMin /= 1.2;
                            s.physMax /= 1.2;
                        }
                        if (s.align == VerticalAlignment.Bottom)
                        {
                            s.physMax /= 1.2;
                        }
                        if (s.align == VerticalAlignment.Stretch && w.signals[0].yticks.Length > 0)
                        {
                            double min = (double)s.physMin;
                            double max = (double)s.physMax;
                            double range = max - min;
                            var yticks = w.signals[0].yticks;
          
                            Point p = e.GetPosition(w);
                            double val = max - ((p.Y / w.ActualHeight) * range);
                            s.physMax = (s.physMax - val) / 1.1 + val;
                            s.physMin = (s.physMin - val) / 1.1 + val;
                            s.physMin = Math.Max((double)s.physMin, yticks[0]);
                            s.physMax = Math.Min((double)s.physMax, yticks[yticks.Length - 1]);
                        }
                    }
                    InvalidateChannels();
                }
            }
        }

        /// <summary>
        /// Sets the zoom of every signal in the track with this header; nothing is redrawn, so the
        /// change appears on the next Paint.
        /// </summary>
        public void SetZoom(string header, float z)
        {
            WPFWaveViewer wv = trackManager.GetTrackByHeader(header);
            if (wv != null)
            {
                foreach (MySignal ms in wv.signals)
                {
                    ms.zoom = z;
                }
            }
        }

        public void ResetFilters()
        {

        }

        /// <summary>
        /// Clamps the requested start and stores it in secx, then syncs the video frames,
        /// head-angle gauges, spectrogram bar and epoch label, refreshes markers, clears selections
        /// and raises PositionChanged. Without a main signal it stops right after storing secx,
        /// which is then 0 because GetMaxSeconds returns 0.
        /// </summary>
        public void SetXpos(double x)
        {
            x = Math.Min(GetMaxSeconds(0), x);
            x = Math.Max(0, x);
            this.secx = x;
            myEDFSignal thesig = GetMainSignal();
            if (thesig ==null)
            {
                return;
            }
            // Sample range of the main signal for the window, handed to the video track. Example:
            // 256 samples/s, x 60, epochsize 30 gives 15360 to 23040.
            int xs = (int)(x * thesig.sps);
            int xe = (int)(xs + (thesig.sps * epochsize));
            videoTrack.SetStartEndFrame(path, xs, xe);

            myEDFSignal thedx = null;
            myEDFSignal thedy = null;
            myEDFSignal thedz = null;
            // The three head-motion channels are taken from the dX family when present, otherwise
            // from the a_dX family; with neither, the gauges keep their last angles.
            if (GetEDFSignal("dX") != null)
            {
                thedx = GetEDFSignal("dX");
                thedy = GetEDFSignal("dY");
                thedz = GetEDFSignal("dZ");
            }
            else if (GetEDFSignal("a_dX") != null)
            {
                thedx = GetEDFSignal("a_dX");
                thedy = GetEDFSignal("a_dY");
                thedz = GetEDFSignal("a_dZ");
            }
            if (thedx != null)
            {
                // Each axis is averaged over the window, clipped to the end of the dX samples, and
                // divided by 4 before being passed to SetHeadAngles.
                xs = (int)(x * thedx.sps);
                xe = (int)(xs + (thedx.sps * epochsize));
                xe = Math.Min(xe, thedx.dSamples.Length - 1);

                float[] tdx = Arrays.SubArray<float>(thedx.dSamples, xs, xe - xs);
                float[] tdy = Arrays.SubArray<float>(thedy.dSamples, xs, xe - xs);
                float[] tdz = Arrays.SubArray<float>(thedz.dSamples, xs, xe - xs);


                double tdxval = (double)Misc.meanOfSegment(Misc.FloatToDouble(tdx)) / 4;
                double tdyval = (double)Misc.meanOfSegment(Misc.FloatToDouble(tdy)) / 4;
                double tdzval = (double)Misc.meanOfSegment(Misc.FloatToDouble(tdz)) / 4;
                SetHeadAngles(tdxval, tdyval, tdzval);
            }
            
            spectrogramViewer.setBarPos((double)x / GetMaxSeconds(0));
            // The epoch number shows on the main window only for 30-second windows starting
            // exactly on an epoch boundary; any other position blanks it.
            foreach (Window w in Application.Current.Windows)
            {
                if (w.GetType() == typeof(MainWindow))
                {
                    if (epochsize == 30 && IsEpochEdge())
                    {
                        int en = (int)Get1BasedEpochN();
                        ((MainWindow)w).EpochLabel.Content = en.ToString();
                    }
                    else
                    {
                        ((MainWindow)w).EpochLabel.Content = "";
                    }
                }
            }

            // Markers are refreshed for the new window, and selections are cleared because their
            // pixel positions belonged to the old one.
            UpdateMarkersDisplay();
            trackManager.ClearSelections();

            if (PositionChanged != null)
            {
                PositionChanged(this, secx);
            }
        }

        /// <summary>
        /// True when secx is an exact multiple of epochsize: secx 60 with 30 gives 2 and true,
        /// while 45 gives 1.5 and false.
        /// </summary>
        public bool IsEpochEdge()
        {
            return (secx / epochsize) % 1 == 0;
        }

        /// <summary>
        /// Epoch number counted from 1 that contains secx; for example secx 60 with epochsize 30
        /// gives 3.
        /// </summary>
        public double Get1BasedEpochN()
        {
            return Math.Floor(secx / epochsize) + 1;
        }

        /// <summary>
        /// Last valid start second: the recording length in seconds, rounded up, minus one window.
        /// Example: 7,372,800 samples at 256 samples/s is 28800 s, minus 30 gives 28770. A zero
        /// argument means the current epochsize, and with no main signal the result is 0.
        /// </summary>
        public int GetMaxSeconds(int use_epoch_size)
        {
            if (use_epoch_size == 0)
                use_epoch_size = epochsize;
            myEDFSignal sig = GetMainSignal();
            if (sig == null)
            {
                return 0;
            }
            return (int)Math.Ceiling((double)sig.dSamples.Length / sig.sps)-use_epoch_size;
        }

        /// <summary>
        /// The channel whose length and rate define the timeline: "EEG L" for ZMAX and "a_T1" for
        /// AIRMAX. Null for any other deviceType or when the channel is missing.
        /// </summary>
        public myEDFSignal GetMainSignal()
        {
            if (deviceType == "ZMAX")
            {
                return GetEDFSignal("EEG L");
            }
            else if (deviceType == "AIRMAX")
            {
                return GetEDFSignal("a_T1");
            }
            return null;
        }


        /// <summary>
        /// Whole epochs in the recording; a trailing partial epoch is dropped. Example: 28815 s
        /// with 30-second epochs gives 960. A zero argument means the current epochsize, and with
        /// no main signal the result is 0.
        /// </summary>
        public int GetTotEpochs(int use_epoch_size)
        {
            if (use_epoch_size == 0)
                use_epoch_size = epochsize;
            myEDFSignal sig = GetMainSignal();
            if (sig == null)
            {
                return 0;
            }
            return (int)Math.Floor((double)sig.dSamples.Length / (double)sig.sps / (double)use_epoch_size);
        }

        public int Get0MaxEpoch(int use_epoch_size)
        {
            return GetTotEpochs(use_epoch_size) - 1;
        }

        /// <summary>
        /// Steps through both EEG arrays 30 s at a time, each step analysing a window of
        /// agRealTimeEpochs×30 s clipped to the shorter array. Example: 256 samples/s and 2 epochs
        /// gives 15360-sample windows stepping by 7680. Windows longer than 30 s of samples yield a
        /// spectral row blended with the previous blend; shorter ones near the end give a zero row
        /// of 512. Rows beyond nEpochs are dropped and the result is rotated.
        /// </summary>
        public void CreateRealTimeXRay(double[] eegl, double[] eegr, int nEpochs)
        {
            myEDFSignal mysig = GetMainSignal();
            if (agRealTimeEpochs == 0 || agRealTimeEpochs > 5)
            {
                MessageBox.Show("Error in real time spectral epoch length");
                return;
            }
            agRealTime = new double[nEpochs][];
            int x1 = 0;
            int epoch_n = 0;
            double[] real_time_fft = new double[512];
            int totalsamples = eegl.Length;
            totalsamples = Math.Min(totalsamples, eegr.Length);
            while (x1 < totalsamples)
            {
                int xa = x1;
                int xe = (int)(xa + (agRealTimeEpochs * 30 * mysig.sps));
                if (xe > totalsamples - 1)
                {
                    xe = totalsamples - 1;
                }
                if ((xe - xa) > (mysig.sps * 30))
                {
                    double[] _sleft = Misc.GetSegment(eegl, xa, xe);
                    double[] _sright = Misc.GetSegment(eegr, xa, xe);
                    double[][] m = FFT.XRay(FFT.Ann_CreateSpectro(_sleft, _sright, 1, 0, _sleft.Length, 1, 0.75), 1, false);
                    // The blend is (0.5×previous + current)/1.5, so each step keeps one third of
                    // the previous blend and gives the new row two thirds; the first step blends
                    // against zeros.
                    double[] amount_to_let_through = Misc.divide(Misc.add(Misc.multiply(real_time_fft, 0.5), Misc.Rotate(m)[0]), 1.5);
                    real_time_fft = Misc.GetSegment(amount_to_let_through, 0, amount_to_let_through.Length - 1);
                    if (epoch_n < nEpochs)
                    {
                        agRealTime[epoch_n] = amount_to_let_through;
                        epoch_n += 1;
                    }

                }
                else
                {
                    if (epoch_n < nEpochs)
                    {
                        agRealTime[epoch_n] = new double[512];
                        epoch_n += 1;
                    }
                }
                x1 += (int)((double)mysig.sps * 30);
            }
            agRealTime = Misc.Rotate(agRealTime);

        }

        /// <summary>
        /// Switches the control to AIRMAX: the head-position line and accelerometer choice appear,
        /// the hypnogram button is hidden, and of the ten spectrogram side labels only the fourth
        /// and tenth keep text.
        /// </summary>
        public void AirMaxMode()
        {
            spectrogramViewer.HeadPosLine.Visibility = Visibility.Visible;
            deviceType = "AIRMAX";
            spectrogramViewer.EnableAccelType();
            spectrogramViewer.xHypButton.Visibility = Visibility.Collapsed;
            spectrogramViewer.v1.Text = "";
            spectrogramViewer.v2.Text = "";
            spectrogramViewer.v3.Text = "";
            spectrogramViewer.v4.Text = "PPG";
            spectrogramViewer.v5.Text = "";
            spectrogramViewer.v6.Text = "";
            spectrogramViewer.v7.Text = "";
            spectrogramViewer.v8.Text = "";
            spectrogramViewer.v9.Text = "";
            spectrogramViewer.v10.Text = "TH";
            ChannelsPanelButton_MouseUp(null, null);
        }

        /// <summary>
        /// Computes the spectral matrices on a thread-pool task, then writes them with
        /// BinaryFormatter into the ext folder under device-specific file names and repaints with
        /// the gradient centre reset to 0.44. UI changes in the continuation go through
        /// Dispatcher.Invoke. An out-of-memory error shuts the application down; after any other
        /// error the message is shown and the files are still written from the current ag and
        /// ann_grid.
        /// </summary>
        public void CreateXRay(double[] sig1, double[] sig2, double[] sig3, double[] sig4, string path)
        {
            spectrogramViewer.loadingLabel.Visibility = Visibility.Visible;

            Task.Factory.StartNew(delegate
            {
                int epochs = GetTotEpochs(30);
                if (deviceType == "ZMAX")
                {
                    ann_grid = FFT.Ann_CreateSpectro(sig1, sig2, epochs, 0, sig1.Length, 1, 0.75);
                    ag = FFT.XRay(ann_grid, 1, false);
                }

                if (deviceType == "AIRMAX")
                {
                    // AIRMAX needs the third and fourth signals; when either is null the task ends
                    // without changing ag or ann_grid.
                    if (sig3 == null)
                        return;
                    if (sig4 == null)
                        return;
                    sig3 = Misc.Smooth(sig3, 8);
                    sig4 = Misc.Smooth(sig4, 8);
                    double[][] specres = FFT.Ann_CreateSpectro_AirMax(Misc.add(sig1, sig2), 1024, 25, epochs, 0, sig1.Length, 1, 0);
                    double[][] specres2 = FFT.Ann_CreateSpectro_AirMax(Misc.add(sig3, sig4), 512, 50, epochs, 0, sig3.Length, 1, 0);
                    double[][] specres3 = FFT.Ann_CreateSpectro_AirMax(sig1, 128, 25, epochs, 0, sig1.Length, 1, 0);
                    double[][] specres4 = FFT.Ann_CreateSpectro_AirMax(sig2, 128, 25, epochs, 0, sig1.Length, 1, 0);
                    // AIRMAX rows are stacked as: 0–31 from the smoothed sum of the third and
                    // fourth signals, 32–63 from the sum of the first two, 64–67 from the first
                    // signal alone and 68–71 from the second alone.
                    ann_grid = new double[72][];
                    for (int rown = 0; rown < 128; rown++)
                    {
                        if (rown < 32)
                        {
                            ann_grid[rown] = specres2[rown];
                        }
                        else if (rown < 64)
                        {
                            ann_grid[rown] = specres[rown - 32];
                        }
                        else if (rown < 68)
                        {
                            ann_grid[rown] = specres3[rown - 64];
                        }
                        else if (rown < 72)
                        {
                            ann_grid[rown] = specres4[rown - 68];
                        }
                    }
                    ag = ann_grid;
                }
           

            }, CancellationToken.None,
            TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).ContinueWith((Task result) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    spectrogramViewer.loadingLabel.Visibility = Visibility.Hidden;
                }));

                if (result.Exception != null)
                {
                    bool oom = false;
                    foreach (var inner in result.Exception.InnerExceptions)
                    {
                        if (inner is OutOfMemoryException)
                            oom = true;
                    }
                    if (oom)
                    {
                        MessageBox.Show("Out of memory. Please run this software on a 64 bit system.");
                        Application.Current.Dispatcher.Invoke(new Action(() => Application.Current.Shutdown()));
                        return;
                    }
                    else
                    {
                        MessageBox.Show(result.Exception.ToString());
                    }
                }



                string xxpath = path + "\\ext";
                Directory.CreateDirectory(xxpath);
                string agFilename = ((deviceType == "ZMAX") ? "ag.dat" : "airmax_ag.dat");
                string annagFilename = ((deviceType == "ZMAX") ? "ann_grid.dat" : "airmax_ann_grid.dat");
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream fs = File.Create(xxpath + "\\" + agFilename))
                    bf.Serialize(fs, ag);

                using (FileStream fs = File.Create(xxpath + "\\" + annagFilename))
                    bf.Serialize(fs, ann_grid);

                spectro_gradient_point = 0.44;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SetSpectroGradient();
                }));



            });
        }

        /// <summary>
        /// Builds a vertical gradient only to sample colours from it. Stops sit at fixed 0 and 1
        /// plus offsets around spectro_gradient_point; with theme 0 and 0.44 they fall at 0, 0.34,
        /// 0.44, 0.54, 0.64, 0.94 and 1. The fixed end stops make sure GetColor always finds a stop
        /// on each side. The 64 samples taken at ii/64 form the palette for both spectral images.
        /// </summary>
        public void SetSpectroGradient()
        {
            if (ag == null)
                return;
            LinearGradientBrush ColorScale = new LinearGradientBrush();
            ColorScale.StartPoint = new Point(0.5, 0);
            ColorScale.EndPoint = new Point(0.5, 1);

            if (spectrogram_colortheme == 1)
            {
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), (spectro_gradient_point - 0.3)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 48, 38, 67), (spectro_gradient_point - 0.1)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 16, 96, 108), (spectro_gradient_point)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 133, 152, 80), (spectro_gradient_point + 0.1)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 250, 250, 250), 1.0));
            }
            if (spectrogram_colortheme == 0)
            {
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 10), (spectro_gradient_point - 0.1)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 30, 20, 30), (spectro_gradient_point)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 111, 20, 20), (spectro_gradient_point + 0.1)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 155, 20, 20), (spectro_gradient_point + 0.2)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 222), (spectro_gradient_point + 0.5)));
                ColorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 222), 1.0));
            }
            double[] r = new double[64];
            double[] gg = new double[64];
            double[] b = new double[64];
            for (int ii = 0; ii < b.Length; ii++)
            {
                Color myColor = GetColor(ColorScale, (double)ii / 64);
                r[ii] = (double)myColor.R / 255;
                gg[ii] = (double)myColor.G / 255;
                b[ii] = (double)myColor.B / 255;
            }
            ColorPalette cp = new ColorPalette(r, gg, b);

            spectrogramViewer.bag = imagesc_fast(ag, cp);
            spectrogramViewer.bann_grid = imagesc_fast(ann_grid, cp);

            spectrogramViewer.RefreshSpectroOrXray();
        }

        /// <summary>
        /// Scales every value from the matrix-wide minimum to maximum onto 64 palette entries,
        /// index floor((v−min)/(max−min)×63). Example: min 0, max 10, v 5 gives 31.5 and entry 31.
        /// Null rows and NaN results, such as 0/0 when all values are equal, are skipped and stay
        /// black because the pixel buffer starts zeroed.
        /// </summary>
        public static WriteableBitmap imagesc_fast(double[][] data, ColorPalette cp)
        {
            WriteableBitmap bitmap = new WriteableBitmap(data[0].Length, data.Length, 96, 96, PixelFormats.Rgb24, null);
            if (data != null)
            {
                byte[] paletteR = new byte[64];
                byte[] paletteG = new byte[64];
                byte[] paletteB = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    paletteR[i] = (byte)(cp.r[i] * 255);
                    paletteG[i] = (byte)(cp.g[i] * 255);
                    paletteB[i] = (byte)(cp.b[i] * 255);
                }

                double min = 100000;
                double max = -100000;
                byte[] pixels = new byte[data.Length * data[0].Length * 3];
                for (int row = 0; row < data.Length; row++)
                {
                    for (int col = 0; col < data[0].Length; col++)
                    {
                        if (data[row] != null)
                        {
                            min = Math.Min(min, data[row][col]);
                            max = Math.Max(max, data[row][col]);
                        }
                    }
                }

                double range = max - min;
                for (int row = 0; row < data.Length; row++)
                {
                    for (int col = 0; col < data[0].Length; col++)
                    {
                        if (data[row] != null)
                        {
                            double v = (data[row][col] - min) / range;
                            if (!double.IsNaN(v))
                            {
                                v *= 63;
                                int idx = col * 3 + row * 3 * data[0].Length;
                                pixels[idx] = paletteR[(int)v];
                                pixels[idx + 1] = paletteG[(int)v];
                                pixels[idx + 2] = paletteB[(int)v];
                            }
                        }
                    }
                }

                Int32Rect rect = new Int32Rect(0, 0, data[0].Length, data.Length);
                bitmap.WritePixels(rect, pixels, data[0].Length * 3, 0);
            }
            return bitmap;
        }

        /// <summary>
        /// Finds the nearest stops at or below and at or above the ratio and interpolates linearly
        /// between them. Example: stops black at 0 and (0,0,10) at 0.34, ratio 0.17 gives rk 0.5
        /// and blue 5. When the ratio sits exactly on a stop both lookups return it and rk stays 0.
        /// A new LinearGradientBrush interpolates in sRGB by default, so the byte branch is the one
        /// used here.
        /// </summary>
        private Color GetColor(LinearGradientBrush ColorScale, double ratio)
        {
            if (ratio < 0)
                ratio = 0;
            else
            if (ratio > 1)
                ratio = 1;
            GradientStop pGS1 = ColorScale.GradientStops.Where(n => n.Offset <= ratio).OrderBy(n => n.Offset).Last();
            GradientStop pGS2 = ColorScale.GradientStops.Where(n => n.Offset >= ratio).OrderBy(n => n.Offset).First();
            Color ffinalColor;
            float rk = 0;

            if (pGS1.Offset != pGS2.Offset)
                rk = (float)((ratio - pGS1.Offset) / (pGS2.Offset - pGS1.Offset));

            if (ColorScale.ColorInterpolationMode == ColorInterpolationMode.ScRgbLinearInterpolation)
            {
                float a = ((pGS2.Color.ScA - pGS1.Color.ScA) * rk) + pGS1.Color.ScA;
                float r = ((pGS2.Color.ScR - pGS1.Color.ScR) * rk) + pGS1.Color.ScR;
                float g = ((pGS2.Color.ScG - pGS1.Color.ScG) * rk) + pGS1.Color.ScG;
                float b = ((pGS2.Color.ScB - pGS1.Color.ScB) * rk) + pGS1.Color.ScB;
                ffinalColor = Color.FromScRgb(a, r, g, b);
            }
            else
            {
                byte a = (byte)(((pGS2.Color.A - pGS1.Color.A) * rk) + pGS1.Color.A);
                byte r = (byte)(((pGS2.Color.R - pGS1.Color.R) * rk) + pGS1.Color.R);
                byte g = (byte)(((pGS2.Color.G - pGS1.Color.G) * rk) + pGS1.Color.G);
                byte b = (byte)(((pGS2.Color.B - pGS1.Color.B) * rk) + pGS1.Color.B);
                ffinalColor = Color.FromArgb(a, r, g, b);
            }

            return ffinalColor;


        }

        public void CreateHREnvelope(double[] sig_in = null, double[] sig_pwr = null) {
        }

        public void CreateSpO2Envelope(double[] sig_in = null, double[] sig_pwr = null)
        {
        }

        /// <summary>
        /// Builds a per-epoch head-angle envelope from the three accelerometer channels, maps it
        /// through Misc.ResizeRange with 0, 300, 0, 1, and draws it as a white line across the
        /// spectrogram. AIRMAX returns early when a_dX is missing; the line is stretched to the
        /// spectrogram area width.
        /// </summary>
        public void CreateHeadPosEnvelope()
        {
            if (deviceType == "ZMAX")
            {
                double[] headenv = Misc.GetHeadAngleEnvelope(GetTotEpochs(30), GetEDFSignal("dX").dSamples, GetEDFSignal("dY").dSamples, GetEDFSignal("dZ").dSamples, "ZMAX", "SC7A20");
                Misc.ResizeRange(ref headenv, 0, 300, 0, 1);
                spectrogramViewer.CreateEnvelopeImage(headenv, null, GetTotEpochs(30), spectrogramViewer.HeadPosLine, 0, 255, 255, 255);
            }

            if (deviceType == "AIRMAX")
            {
                if (GetEDFSignal("a_dX") == null)
                    return;
                double[] headenv = Misc.GetHeadAngleEnvelope(GetTotEpochs(30), GetEDFSignal("a_dX").dSamples, GetEDFSignal("a_dY").dSamples, GetEDFSignal("a_dZ").dSamples, deviceType, airmaxAccel);
                Misc.ResizeRange(ref headenv, 0, 300, 0, 1);
                spectrogramViewer.CreateEnvelopeImage(headenv, null, GetTotEpochs(30), spectrogramViewer.HeadPosLine, 0, 255, 255, 255);
            }


            spectrogramViewer.HeadPosLine.Width = spectrogramViewer.spectroArea.ActualWidth;
        }

        /// <summary>
        /// Converts the mean accelerometer values into two rotation angles for the head gauges; for
        /// other device types the gauges are left unchanged.
        /// </summary>
        public void SetHeadAngles(double dxval, double dyval, double dzval)
        {
            if (deviceType == "ZMAX")
            {
                double[] ab = Misc.CalculateHeadAngle(dxval, dyval, dzval, "ZMAX", "");
                HeadAngle1.Angle = ab[0];
                HeadAngle2.Angle = ab[1];
            }

            if (deviceType == "AIRMAX")
            {
                double[] ab = Misc.CalculateHeadAngle(dxval, dyval, dzval, "AIRMAX", airmaxAccel);
                HeadAngle1.Angle = ab[0];
                HeadAngle2.Angle = ab[1];
            }
        }

        /// <summary>
        /// Replaces the third gradient stop of the stage label background with the given colour at
        /// alpha 166 and offset 0.5; the background must be a LinearGradientBrush with at least
        /// three stops. Color is a struct, so setting A does not touch the caller's value.
        /// </summary>
        public void SetEpochColor(Color c)
        {
            LinearGradientBrush lgb = (LinearGradientBrush)StageLabelGrid.Background;
            c.A = 166;
            lgb.GradientStops[2] = new GradientStop(c, 0.5);

        }

        /// <summary>
        /// In ZMAX mode nothing is drawn until a hypnogram exists. The stage label is shown only
        /// for 30-second windows on an epoch boundary; for example secx 90 is epoch 4, read from
        /// hypnogram[3]. Stage 0 clears the text but keeps the previous colour. A position past the
        /// hypnogram's end returns before the clock label and tracks are redrawn.
        /// </summary>
        public void Paint()
        {
            if (hypnogram == null && deviceType == "ZMAX")
            {
                return;
            }

            
            if (deviceType == "ZMAX")
            {
                if (epochsize != 30)
                {
                    StageLabel.Content = "";
                    SetEpochColor(Color.FromArgb(0, 0, 0, 0));
                }
                else if (IsEpochEdge() == true)
                {
                    int en = (int)Get1BasedEpochN();
                    if (en > hypnogram.Length)
                    {
                        return;
                    }
                    if (hypnogram[en-1] == 0)
                    {
                        StageLabel.Content = "";
                    }

                    if (hypnogram[en-1] == 1)
                    {
                        StageLabel.Content = "N1";
                        SetEpochColor(Color.FromArgb(255, 200, 200, 0));
                    }

                    if (hypnogram[en-1] == 2)
                    {
                        StageLabel.Content = "N2";
                        SetEpochColor(Color.FromArgb(255, 0, 180, 255));
                    }

                    if (hypnogram[en-1] == 3)
                    {
                        StageLabel.Content = "N3";
                        SetEpochColor(Color.FromArgb(255, 33, 60, 122));
                    }

                    if (hypnogram[en-1] == 4)
                    {
                        StageLabel.Content = "R";
                        SetEpochColor(Color.FromArgb(255, 205, 000, 0));
                    }

                    if (hypnogram[en-1] == 5)
                    {
                        StageLabel.Content = "W";
                        SetEpochColor(Color.FromArgb(255, 200, 00, 155));
                    }
                }
                else
                {
                    StageLabel.Content = "";
                }
                
                
            }

            spectrogramViewer.SetLights(lights_out, lights_on, GetTotEpochs(30));

            double secspart, secepart, d;
            DateTime date1;
            DateTime date2;
            secspart = (d = secx);
            secepart = d + epochsize;
            // The clock range ends epochsize−1 seconds after the start, so a 30-second window
            // reads from hh:mm:00 to hh:mm:29, followed by the same range in seconds from the
            // recording start.
            date1 = acquisitiondatetime.AddSeconds(secx);
            date2 = date1.AddSeconds(epochsize - 1);
            string str = date1.ToString("T") + " - " + date2.ToString("T") + " -- " + secspart.ToString("0.0") + "s - " + secepart.ToString("0.0") + "s";
            foreach (Window w in Application.Current.Windows)
            {
                if (w.GetType() == typeof(MainWindow))
                {
                    ((MainWindow)w).EpochLabel2.Content = str;
                }
            }
            foreach (FrameworkElement fe in trackManager.TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wv = (WPFWaveViewer)fe;
                    RedrawWaveViewer(wv);
                }
            }
        }

        /// <summary>
        /// Only the first signal clears the bitmap and draws the background and ticks; later
        /// signals add their traces onto the same pixels.
        /// </summary>
        public void RedrawWaveViewer(WPFWaveViewer wv, bool datachanged = true)
        {
            for (int j = 0; j < wv.signals.Count(); j++)
            {
                var chname = wv.signals[j];
                DrawWave2(chname, wv, j == 0, datachanged);
            }
        }

        /// <summary>
        /// Case-insensitive exact-name lookup returning the first match, so "eeg l" finds "EEG L";
        /// null when no channel has the name.
        /// </summary>
        public myEDFSignal GetEDFSignal(string name)
        {
            foreach (var s in signals)
            {
                if (s.name.ToUpper() == name.ToUpper())
                {
                    return s;
                }
            }
            return null;
        }

        public void ResetTrackZooms()
        {
            trackManager.ResetZooms();
        }

        /// <summary>
        /// Parses colour strings such as "#AARRGGBB" or "#RRGGBB" through the WPF colour converter.
        /// </summary>
        public Color ColorFromHex(string s)
        {
            return (Color)ColorConverter.ConvertFromString(s);
        }

        /// <summary>
        /// Wraps per-epoch feature arrays as envelope signals in one new track whose header is the
        /// headers joined without separator. The rate is rescaled to the main signal: 256 samples/s
        /// with 7,372,800 samples and 960 feature values gives 256×960/7,372,800 = 1/30 per second.
        /// Most signals are bottom-aligned and filled to 0; LIGHT and HEAD are unfilled, SPO2 and
        /// HR stretch without fill, and BODYTEMP stretches with fill. A main signal must exist
        /// whenever data is present.
        /// </summary>
        public WPFWaveViewer AddFeatureTracks(string[] trackheader, double[][] data, Color[] color, Color[] colorArray, double[] physMin, double[] physMax, double[] yticks, bool[] useCursor, string uid)
        {
            int len = trackheader.Length;
            WPFWaveViewer wv = new WPFWaveViewer();
            wv.trackUID = uid;
            wv.Width = viewchildren.ActualWidth;
            wv.MainGrid.Width = wv.Width - 25;
            string newHeader = "";

            for (int i = 0; i < len; i++)
            {
                newHeader += trackheader[i];

                MySignal ms = new MySignal();
                ms.sps = 1.0f / 30f;

                ms.colorArray = colorArray;
                ms.useCursor = useCursor[i];
                ms.yticks = yticks;
                ms.fillto = 0;
                ms.name = trackheader[i];
                ms.align = VerticalAlignment.Bottom;
                myEDFSignal ss = new myEDFSignal();
                ss.PhysicalMinimum = new VariableLengthDouble(new EDFField("PhysicalMinimum", 0));
                ss.PhysicalMaximum = new VariableLengthDouble(new EDFField("PhysicalMaximum", 1));
                ms.physMin = 0;
                ms.physMax = 1;

                if (trackheader[i] == "LIGHT" || trackheader[i] == "HEAD")
                {
                    ms.fillto = null;
                }
                if (trackheader[i] == "SPO2")
                {
                    ms.align = VerticalAlignment.Stretch;
                    ms.fillto = null;
                }


                if (trackheader[i] == "BODYTEMP")
                {
                    ms.align = VerticalAlignment.Stretch;
                }

                if (trackheader[i] == "HR_R" || trackheader[i]== "HR_IR")
                {
                    ms.align = VerticalAlignment.Stretch;
                    ms.fillto = null;
                }


                

                // With ticks given, their first and last entries overwrite the caller's physMin
                // and physMax arrays in place.
                if (yticks != null && yticks.Length != 0)
                {
                    physMin[i] = yticks[0];
                    physMax[i] = yticks[yticks.Length - 1];

                }

                ss.PhysicalMinimum.Value = new double[] { physMin[i] };
                ss.PhysicalMaximum.Value = new double[] { physMax[i] };
                ms.physMin = physMin[i];
                ms.physMax = physMax[i];
                ss.dSamples = Misc.DoubleToFloat(data[i]);
                ms.edfSignal = ss;
                if (ss.dSamples == null)
                {
                    ms.sps = 0;
                }
                else
                {
                    ms.sps = GetMainSignal().sps * ss.dSamples.Length / GetMainSignal().dSamples.Length;
                }
                ms.color = color[i];
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.isEnvelope = true;
                wv.signals.Add(ms);
            }
            wv.CreateHeaderLabels(trackheader, color);
            wv.Header = newHeader;
            trackManager.AddTrack(wv);
            trackManager.EnsureAllTracksVisible();

            return wv;
        }

        /// <summary>
        /// Maps a channel-button caption to EDF channel names and display settings and adds the
        /// resulting track at the current width, with the wave grid 25 px narrower for the tick
        /// column. Unknown names return null, and so do missing channels wherever a branch checks
        /// for them; since AddTrack is the last step, a partly built track is never added. Callers
        /// redraw afterwards.
        /// </summary>
        public WPFWaveViewer AddNamedTrack(string name)
        {
            if (name == "EEG" || name == "EEG Comp")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.yticks = new double[] { -37.5, 37.5 };
                ms.name = name + " L";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }

                ms.color = ColorFromHex("#FF79A0D7");
                // EEG channels are drawn through the 0.1 Hz high-pass and 40 Hz low-pass steps of
                // DrawWave2 at zoom 2.
                ms.cut_low = 0.1;
                ms.cut_high = 40;
                ms.zoom = 2;
                ms.useCursor = true;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = name + " R";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }

                ms.color = ColorFromHex("#FF675C9D");
                ms.cut_low = 0.1;
                ms.cut_high = 40;
                ms.zoom = 2;
                ms.useCursor = true;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;

            }
            else if (name == "XYZ")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "dX";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }

                ms.color = ColorFromHex("#FF2E6962");
                ms.cut_low = 0.5;
                ms.zoom = 4;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = "dY";
                ms.edfSignal = GetEDFSignal(ms.name);

                ms.color = ColorFromHex("#FF20A26E");
                ms.cut_low = 0.5;
                ms.zoom = 4f;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = "dZ";
                ms.edfSignal = GetEDFSignal(ms.name);
                ms.color = ColorFromHex("#FF20A26E");
                ms.cut_low = 0.5;
                ms.zoom = 4;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "PPG")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "OXY_IR_AC";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FF96393C");//OXY_IR_AC
                ms.cut_low = 0.1;
                ms.cut_high = 10;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "Noise")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = "Noise";
                MySignal ms = new MySignal();
                ms.name = "NOISE";
                ms.align = VerticalAlignment.Bottom;
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#A5838195");
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "VideoResp")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "NASAL V";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FFC0C0C0");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "Airflow")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "NASAL L";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FFDDCD72");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = "NASAL R";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FFBF824A");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)XYZ")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_dX";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }

                ms.color = ColorFromHex("#FF16672A");
                ms.cut_low = 0.5;
                // AirMax accelerometer channels use a fixed 12.5 samples per second and a fixed
                // range of -1000 to 1000 instead of their EDF header values.
                ms.sps = 12.5f;
                ms.physMin = -1000;
                ms.physMax = 1000;
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = "a_dY";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FF8BC34A");
                ms.cut_low = 0.5f;
                ms.sps = 12.5f;
                ms.physMin = -1000;
                ms.physMax = 1000;
                wv.signals.Add(ms);
                ms = new MySignal();
                ms.name = "a_dZ";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.color = ColorFromHex("#FFCDDC39");
                ms.cut_low = 0.5f;
                ms.sps = 12.5f;
                ms.physMin = -1000;
                ms.physMax = 1000;
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)T1T2")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_T1";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FF673AB7");
                ms.cut_low = 0.1;
                ms.cut_high = 3.0;
                wv.signals.Add(ms);
                ms = new MySignal();

                ms.name = "a_T2";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFBA68C8");
                ms.cut_low = 0.1;
                ms.cut_high = 3.0;
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)Red/IR")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_RedHP";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFF44336");
                ms.cut_low = 0.1;
                ms.cut_high = 5.0;
                ms.zoom = 1;
                wv.signals.Add(ms);
                ms = new MySignal();

                ms.name = "a_IRHP";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFFF9800");
                ms.cut_low = 0.1;
                ms.cut_high = 5.0;
                ms.zoom = 1;
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)Temp")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_Temp";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFFF4400");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.isEnvelope = true;
                ms.yticks = new double[] { 10, 20, 30, 40 };
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.align = VerticalAlignment.Stretch;
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)Noise")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_Noise";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FF888888");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.align = VerticalAlignment.Stretch;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                ms.yticks = new double[] { 0, 10, 20, 30 };
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                // ms is the object already added to the track, so this later Bottom assignment
                // replaces the Stretch alignment set above.
                ms.align = VerticalAlignment.Bottom;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)Light")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_Light";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFFFEB3B");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)SpO2")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_SpO2";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }

                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FF00BCD4");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.zoom = 1;
                ms.isEnvelope = true;
                ms.yticks = new double[] { 60, 70, 80, 90, 95, 100, 110 };
                ms.align = VerticalAlignment.Stretch;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            else if (name == "(a)BPM")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;
                MySignal ms = new MySignal();
                ms.name = "a_BPM";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                {
                    return null;
                }
                ms.sps = ms.edfSignal.sps;
                ms.color = ColorFromHex("#FFAA0000");
                ms.cut_low = 0;
                ms.cut_high = 0;
                ms.isEnvelope = true;
                ms.yticks = new double[] { 30, 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 140, 150 };
                ms.align = VerticalAlignment.Stretch;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);
                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;
                trackManager.AddTrack(wv);
                return wv;
            }
            
            return null;
        }

        /// <summary>
        /// Builds one of several fixed track layouts; an unknown preset only resets zooms and
        /// resizes. FEATURES goes through the checkbox handler, so without Ctrl any set already
        /// shown is removed rather than added again. APNEAS applies only in AIRMAX mode.
        /// </summary>
        public void CreateTracks(string preset)
        {
            if (preset == "BASIC")
            {
                AddNamedTrack("EEG");
                AddNamedTrack("XYZ");
                AddNamedTrack("PPG");
                AddNamedTrack("Noise");

            }
            else if (preset == "EEGCOMP")
            {
                AddNamedTrack("EEG");
                AddNamedTrack("EEG Comp");
                AddNamedTrack("XYZ");
            }
            else if (preset == "FEATURES")
            {
                Chbutfeat_Click(chbutfeat2, null);
                Chbutfeat_Click(chbutfeat1, null);
                Chbutfeat_Click(chbutfeat3, null);
                if (licensed)
                {
                    Chbutfeat_Click(chbutfeat4plus, null);
                }
                else
                {
                    Chbutfeat_Click(chbutfeat4, null);
                }

                Chbutfeat_Click(chbutfeat5, null);
                Chbutfeat_Click(chbutfeat6, null);
                Chbutfeat_Click(chbutfeat7, null);
                trackManager.EqualizeTrackHeights();
                
            }
            else if (preset == "AIRFLOW")
            {
                AddNamedTrack("XYZ");
                AddNamedTrack("PPG");
                AddNamedTrack("Noise");
                AddNamedTrack("Airflow");
                AddNamedTrack("VideoResp");
                // The AIRFLOW preset shows SpO2 twice at a fixed 80..100 range, written into both
                // the EDF fields and the display range. The second copy, added with addmultiple,
                // uses envelope zoom so it shows only the current window. A missing SpO2 file
                // stops the preset here.
                WPFWaveViewer wv = LoadAndAddFeatureTrack("SPO2");
                if (wv == null) return;
                foreach (MySignal ms in wv.signals)
                {
                    ms.edfSignal.PhysicalMinimum.Value[0] = 80;
                    ms.edfSignal.PhysicalMaximum.Value[0] = 100;
                    ms.physMin = 80;
                    ms.physMax = 100;
                }

                wv = LoadAndAddFeatureTrack("SPO2",true);

                foreach (MySignal ms in wv.signals)
                {
                    ms.edfSignal.PhysicalMinimum.Value[0] = 80;
                    ms.edfSignal.PhysicalMaximum.Value[0] = 100;
                    ms.physMin = 80;
                    ms.physMax = 100;
                    ms.envelopeZoom = true;

                }
            }
            else if (preset == "AIRMAX")
            {
                AddNamedTrack("(a)T1T2");
                AddNamedTrack("(a)Red/IR");
                AddNamedTrack("(a)XYZ");
                AddNamedTrack("(a)SpO2");
                AddNamedTrack("(a)BPM");
                AddNamedTrack("(a)Noise");
                AddNamedTrack("(a)Light");
                AddNamedTrack("(a)Temp");
            }
            else if (preset == "APNEAS" && deviceType == "AIRMAX")
            {
                // The apnea layout enlarges the respiration traces tenfold, switches to a
                // 120-second window and repaints before the remaining tracks are added; the second
                // SpO2 track is drawn as a windowed trace, not an envelope.
                WPFWaveViewer wvX = AddNamedTrack("(a)T1T2");
                wvX.signals[0].zoom = 10;
                wvX.signals[1].zoom = 10;
                epochsize = 120;
                Paint();
                AddNamedTrack("(a)Red/IR");
                AddNamedTrack("(a)XYZ");
                AddNamedTrack("(a)SpO2");
                AddNamedTrack("(a)SpO2").signals[0].isEnvelope = false;
            }

            ResetTrackZooms();
            ResizeGrids();
        }

        /// <summary>
        /// Largest of Misc.GetSignalHeight over the three accelerometer axes for one epoch counted
        /// from 1. Example: epoch 3, 30 s, 25 samples/s gives start 1500 and end 2249, clamped to
        /// the shortest axis; the sub-array takes end−start samples, so the end sample itself is
        /// excluded. Returns -1 for other device types.
        /// </summary>
        public double GetEpochMovement(int epochn)
        {
            if (deviceType == "ZMAX")
            {
                myEDFSignal thedx = GetEDFSignal("dX");
                myEDFSignal thedy = GetEDFSignal("dY");
                myEDFSignal thedz = GetEDFSignal("dZ");
                int xs = (int)((epochn - 1) * epochsize * thedx.sps);
                int xe = (int)(xs + epochsize * thedx.sps - 1);
                float[] all_dx = thedx.dSamples;
                float[] all_dy = thedy.dSamples;
                float[] all_dz = thedz.dSamples;
                xe = Math.Min(xe, all_dx.Length - 1);
                xe = Math.Min(xe, all_dy.Length - 1);
                xe = Math.Min(xe, all_dz.Length - 1);
                float[] tdx = Arrays.SubArray<float>(all_dx, xs, xe - xs);
                float[] tdy = Arrays.SubArray<float>(all_dy, xs, xe - xs);
                float[] tdz = Arrays.SubArray<float>(all_dz, xs, xe - xs);
                double[] tdxd = Misc.FloatToDouble(tdx);
                double[] tdyd = Misc.FloatToDouble(tdy);
                double[] tdzd = Misc.FloatToDouble(tdz);
                double meanspeedepoch_x = Misc.GetSignalHeight(tdxd);
                double meanspeedepoch_y = Misc.GetSignalHeight(tdyd);
                double meanspeedepoch_z = Misc.GetSignalHeight(tdzd);
                return Math.Max(Math.Max(meanspeedepoch_x, meanspeedepoch_y), meanspeedepoch_z);
            }

            else if (deviceType == "AIRMAX")
            {
                myEDFSignal thedx = GetEDFSignal("a_dX");
                myEDFSignal thedy = GetEDFSignal("a_dY");
                myEDFSignal thedz = GetEDFSignal("a_dZ");

                int xs = (int)((epochn - 1) * epochsize * thedx.sps);
                int xe = (int)(xs + epochsize * thedx.sps - 1);
                float[] all_dx = thedx.dSamples;
                float[] all_dy = thedy.dSamples;
                float[] all_dz = thedz.dSamples;
                xe = Math.Min(xe, all_dx.Length - 1);
                xe = Math.Min(xe, all_dy.Length - 1);
                xe = Math.Min(xe, all_dz.Length - 1);
                float[] tdx = Arrays.SubArray<float>(all_dx, xs, xe - xs);
                float[] tdy = Arrays.SubArray<float>(all_dy, xs, xe - xs);
                float[] tdz = Arrays.SubArray<float>(all_dz, xs, xe - xs);
                double[] tdxd = Misc.FloatToDouble(tdx);
                double[] tdyd = Misc.FloatToDouble(tdy);
                double[] tdzd = Misc.FloatToDouble(tdz);
                double meanspeedepoch_x = Misc.GetSignalHeight(tdxd);
                double meanspeedepoch_y = Misc.GetSignalHeight(tdyd);
                double meanspeedepoch_z = Misc.GetSignalHeight(tdzd);
                return Math.Max(Math.Max(meanspeedepoch_x, meanspeedepoch_y), meanspeedepoch_z);
            }

            return -1;
        }

        /// <summary>
        /// Takes the largest light sample in the epoch, with the same 1-based indexing as
        /// GetEpochMovement, and returns 1024 minus that value; -1 for other device types.
        /// </summary>
        public double GetEpochLight(int epochn)
        {
            if (deviceType == "ZMAX")
            {
                myEDFSignal thelight = GetEDFSignal("LIGHT");
                int xs = (int)((epochn - 1) * epochsize * thelight.sps);
                int xe = (int)(xs + epochsize * thelight.sps - 1);
                float[] all_light = thelight.dSamples;
                xe = Math.Min(xe, all_light.Length - 1);
                float[] light = Arrays.SubArray<float>(all_light, xs, xe - xs);
                double[] lightd = Misc.FloatToDouble(light);
                double maxlight = Misc.maxOfSegment(lightd);
                maxlight = 1024 - maxlight;
                return maxlight;
            }
            else if (deviceType == "AIRMAX")
            {
                myEDFSignal thelight = GetEDFSignal("a_LIGHT");
                int xs = (int)((epochn - 1) * epochsize * thelight.sps);
                int xe = (int)(xs + epochsize * thelight.sps - 1);
                float[] all_light = thelight.dSamples;
                xe = Math.Min(xe, all_light.Length - 1);
                float[] light = Arrays.SubArray<float>(all_light, xs, xe - xs);
                double[] lightd = Misc.FloatToDouble(light);
                double maxlight = Misc.maxOfSegment(lightd);
                maxlight = 1024 - maxlight;
                return maxlight;
            }
            return -1;
        }

        /// <summary>
        /// Largest noise sample in the epoch, with the same 1-based indexing as GetEpochMovement;
        /// -1 for other device types.
        /// </summary>
        public double GetEpochNoise(int epochn)
        {
            if (deviceType == "ZMAX")
            {
                myEDFSignal thenoise = GetEDFSignal("NOISE");
                int xs = (int)((epochn - 1) * epochsize * thenoise.sps);
                int xe = (int)(xs + epochsize * thenoise.sps - 1);
                float[] all_noise = thenoise.dSamples;
                xe = Math.Min(xe, all_noise.Length - 1);
                float[] noise = Arrays.SubArray<float>(all_noise, xs, xe - xs);
                double[] noised = Misc.FloatToDouble(noise);
                double maxnoise = Misc.maxOfSegment(noised, 0, noised.Length - 1);
                return maxnoise;
            }

            else if (deviceType == "AIRMAX")
            {
                myEDFSignal thenoise = GetEDFSignal("a_Noise");
                int xs = (int)((epochn - 1) * epochsize * thenoise.sps);
                int xe = (int)(xs + epochsize * thenoise.sps - 1);
                float[] all_noise = thenoise.dSamples;
                xe = Math.Min(xe, all_noise.Length - 1);
                float[] noise = Arrays.SubArray<float>(all_noise, xs, xe - xs);
                double[] noised = Misc.FloatToDouble(noise);
                double maxnoise = Misc.maxOfSegment(noised, 0, noised.Length - 1);
                return maxnoise;
            }
            return -1;
        }

        /// <summary>
        /// Every render pass repaints all tracks, so any invalidation of the control redraws every
        /// wave.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Paint();
        }

        /// <summary>
        /// Runs four FilterBuilder band-stop stages in series, each through ProcessZeroPhase,
        /// feeding each stage's output into the next; DrawWave2 applies it to the EEG channels
        /// unless view_raw is set.
        /// </summary>
        public static double[] CombFilter_8hz(double[] e)
        {
            double[] f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_7_9to8_1(), e);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_15_9to16_1(), f);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_23_9to24_1(), f);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_31_9to32_1(), f);
            return f;
        }

        
        /// <summary>
        /// Moves the window back to the start of the epoch it is in; a zero argument means the
        /// current epochsize. Example: secx 100 with size 30 goes to 90.
        /// </summary>
        public void SnaptoEpoch(int use_epoch_size)
        {
            if (use_epoch_size == 0)
                use_epoch_size = epochsize;
            double x = Math.Floor(secx / use_epoch_size) * use_epoch_size;
            SetXpos(x);
        }

        /// <summary>
        /// Renders one signal into the track bitmap. The first signal of a track builds the
        /// background, with border rows, one vertical line per second, the envelope cursor column
        /// and tick rows, and stores it in wv.pixels; later signals add their colour onto those
        /// pixels. It returns without drawing for a zero rate, missing samples, a width of 0 or
        /// less, or a height under 5.
        /// </summary>
        private void DrawWave2(MySignal usesig, WPFWaveViewer wv, bool clearImage, bool datachanged)
        {
            myEDFSignal mainsig = GetMainSignal();
            wv.HideCursor();
            if (usesig.sps == 0)
                return;
            if (usesig.edfSignal == null)
            {
                return;
            }
            Color color = usesig.color;
            float[] sdata = usesig.edfSignal.dSamples;
            if (sdata == null)
                return;
            if (sdata.Length == 0)
                return;
            double physMiddle = ((double)usesig.physMax + (double)usesig.physMin) / 2;
            double physRange = (double)usesig.physMax - (double)usesig.physMin;
            double physMin = (double)usesig.physMin;
            double physMax = (double)usesig.physMax;
            float zoom = usesig.zoom;
            // The zoom is negated unless invert is set, because bitmap rows grow downward and
            // higher values must appear higher.
            if (usesig.invert == false)
                zoom = -zoom;
            if (signals == null)
                return;
            int width = (int)(wv.MainGrid.Width);
            if (width <= 0)
                return;
            int height = (int)(wv.Height);
            if (height < 5)
                return;
            // Window in samples, plus one extra epoch on each side so the filters settle before
            // the visible part. Example: secx 60, epochsize 30, 256 samples/s gives x1 15360 and
            // x2 23040, buffer 7680 to 30720.
            int x1 = (int)(secx * usesig.sps);
            int x2 = (int)(x1 + epochsize * usesig.sps);

            int bufferx1 = (int)(x1 - epochsize * usesig.sps);
            int bufferx2 = (int)(x2 + epochsize * usesig.sps);
            int envelopeCursor = -1;


            // Envelope signals draw a whole array instead of the window, with a grey cursor column
            // at the current position. Without envelope zoom the cursor is secx as a share of the
            // main signal's length; for example 14400 of 28800 s on 1000 px gives column 499.
            if (usesig.isEnvelope)
            {
                if (usesig.envelopeZoom)
                {
                    // Envelope zoom converts the window into indexes of the shorter stored array,
                    // divided by factor, and places the cursor by this array's own duration. When
                    // the array holds one value per epoch, x2 collapses onto x1.
                    double factor = total_signal_samples / sdata.Length;
                    if (factor == usesig.sps - 1)
                        factor = usesig.sps;
                    x1 = (int)((double)x1 / factor);
                    x2 = (int)((double)x2 / factor);
                    if (GetTotEpochs(0) == sdata.Length)
                        x2 = x1;
                    bufferx1 = x1;
                    bufferx2 = x2;
                    envelopeCursor = (int)(secx / (usesig.edfSignal.dSamples.Length / usesig.sps) * width) - 1;
                }
                else
                {
                    x1 = 0;
                    x2 = (int)((double)sdata.Length - 1);
                    bufferx1 = x1;
                    bufferx2 = x2;
                    envelopeCursor = (int)(secx * mainsig.sps / mainsig.dSamples.Length * width) - 1;
                }
            }
            wv.envelopeDrawX1 = x1;
            wv.envelopeDrawX2 = x2;
            double[] waveData;
            // With datachanged false the samples filtered on an earlier call are reused, so at
            // least one call with datachanged true must have run for this signal.
            if (!datachanged)
            {
                waveData = usesig.drawCache;
            }
            else
            {
                waveData = new double[bufferx2 - bufferx1 + 1];
                int kk = 0;
                // Indexes before 0 repeat the first sample and indexes past the end repeat the
                // last, so the buffered range can always be copied in full.
                for (int k = bufferx1; k <= bufferx2; k++)
                {
                    int xx = k;
                    if (xx < 0)
                        xx = 0;
                    if (xx >= sdata.Length)
                        xx = sdata.Length - 1;
                    waveData[kk] = sdata[xx];
                    kk++;
                }



                if (usesig.name == "EEG L" || usesig.name == "EEG R")
                {
                    if (view_raw == false)
                    {
                        waveData = CombFilter_8hz(waveData);
                    }
                }
                if (view_raw == false && (!usesig.isEnvelope))
                {
                    // Low-pass runs twice in place at 1/sps. High-pass works by subtracting a
                    // low-passed copy at cut_low, also done twice; envelope signals are not
                    // filtered.
                    if (usesig.cut_high > 0)
                    {
                        FilterBuilder.Butterworth(waveData, 1 / usesig.sps, usesig.cut_high);
                        FilterBuilder.Butterworth(waveData, 1 / usesig.sps, usesig.cut_high);
                    }
                    if (usesig.cut_low > 0)
                    {
                        double[] bandpassed = (double[])waveData.Clone();
                        FilterBuilder.Butterworth(bandpassed, 1 / usesig.sps, usesig.cut_low);
                        for (int e = 0; e < waveData.Length; e++)
                        {
                            waveData[e] -= bandpassed[e];
                        }
                        bandpassed = (double[])waveData.Clone();
                        FilterBuilder.Butterworth(bandpassed, 1 / usesig.sps, usesig.cut_low);
                        for (int e = 0; e < waveData.Length; e++)
                        {
                            waveData[e] -= bandpassed[e];
                        }
                    }
                }

                // Drops the leading buffer epoch and keeps x2−x1 samples, for example 7680 samples
                // starting at offset 7680, so the filter run-in never shows.
                if (!usesig.isEnvelope)
                {
                    waveData = new System.ArraySegment<double>(waveData, (int)(epochsize * usesig.sps), x2 - x1).ToArray<double>();
                }
                usesig.drawCache = waveData;
            }

            if (waveData == null)
                return;
            // Maps values to rows as (v − middle)/range × height × zoom + height/2. Example: range
            // -100..100, height 100, zoom -2, v 25 gives 0.125×100×-2 + 50 = 25, a quarter of the
            // way down.
            double[] waveData2 = (double[])waveData.Clone();
            double? physFillTo = null;
            if (usesig.fillto != null)
            {
                // The fill baseline goes through the same mapping; each column is later drawn from
                // this row to the sample so the area is filled.
                physFillTo = ((double)usesig.fillto - physMiddle);
                physFillTo /= physRange;
                physFillTo *= height * zoom;
                physFillTo += height / 2;
            }

            for (int i = 0; i < waveData2.Length; i++)
            {
                waveData2[i] = waveData2[i] - physMiddle;
                waveData2[i] /= physRange;
                waveData2[i] *= height * zoom;
                waveData2[i] += height / 2;
            }

            // These three channels are re-centred by subtracting their mean row, so any offset is
            // removed and the trace sits mid-track.
            if ((usesig.name == "OXY_IR_AC" || usesig.name == "NASAL L" || usesig.name == "NASAL R"))
            {
                double waveDataMean = Misc.meanOfSegment(waveData2);
                for (int i = 0; i < waveData2.Length; i++)
                {
                    waveData2[i] = waveData2[i] - waveDataMean;
                    waveData2[i] += height / 2;
                }
            }

            WriteableBitmap u = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, (BitmapPalette)null);


            if (waveData2.Length == 0)
                return;
            double min = waveData2[0];
            double max = waveData2[0];
            // Samples covered by each pixel column; for example 7680 samples over 1000 px is 7.68.
            double samplesPerPixel = (double)((double)x2 - (double)x1) / width;
            byte aa = 255;
            byte r, g, b;
            byte[] pixels;
            if (clearImage == true)
            {
                pixels = new byte[width * height * 4];

                r = 60;
                g = 60;
                b = 60;
                for (int i = 0; i < width; i++)
                {
                    int li = 4 * (i);
                    pixels[li] = r;
                    pixels[li + 1] = g;
                    pixels[li + 2] = b;
                    pixels[li + 3] = (byte)(aa);

                    li = 4 * (width * (height - 1) + i);
                    pixels[li] = r;
                    pixels[li + 1] = g;
                    pixels[li + 2] = b;
                    pixels[li + 3] = (byte)(aa);
                }

                // One vertical line per second: the counter advances by sps samples, so 30 s over
                // 1000 px gives a line about every 33 px. Blank columns get alpha 0 so the track
                // background shows through, and line columns step 5 brighter from the last colour
                // set; envelope tracks get no second lines.
                List<int> xpos = new List<int>();
                float epoch = x1;
                if (x2 - x1 > 0)
                {
                    while (epoch <= x2)
                    {
                        float d = (float)((epoch - x1) * width) / (x2 - x1);
                        xpos.Add((int)d);
                        epoch += usesig.sps;
                    }
                }

                for (int i = 0; i < width; i++)
                {
                    if (envelopeCursor == i)
                    {
                        r = 125;
                        g = 125;
                        b = 125;
                        aa = 255;
                    }
                    else if (xpos.Contains(i) && !usesig.isEnvelope && i > 0)
                    {
                        r += 5;
                        g += 5;
                        b += 5;
                        aa = 255;
                    }
                    else
                    {
                        r = 52;
                        g = 52;
                        b = 52;
                        aa = 0;
                    }
                    for (int j = 1; j < height - 1; j++)
                    {
                        int li = 4 * (j * width + i);
                        pixels[li] = r;
                        pixels[li + 1] = g;
                        pixels[li + 2] = b;
                        pixels[li + 3] = (byte)(aa);
                    }
                }

                double?[] pos = new double?[usesig.yticks.Length];
                int l = 0;
                foreach (double yt in usesig.yticks)
                {
                    r = 52;
                    g = 52;
                    b = 52;
                    aa = 255;
                    double val = 0;
                    // Tick rows use (physMax − tick)/range × height × −zoom, shifted up by half
                    // the height for centre alignment. Ticks falling outside the bitmap get a null
                    // position for SetYTicks and no line.
                    val = ((physMax - yt) / physRange) * height * -zoom;
                    if (usesig.align == VerticalAlignment.Center)
                    {
                        val -= height / 2;
                    }
                    int val2 = (int)val;
                    if (val2 >= 0 && val2 < height)
                    {
                        pos[l] = val2;
                        for (int i = 0; i < width; i++)
                        {
                            int li = 4 * (i + width * val2);
                            pixels[li] = r;
                            pixels[li + 1] = g;
                            pixels[li + 2] = b;
                            pixels[li + 3] = (byte)(aa);
                        }
                    }
                    else
                    {
                        pos[l] = null;
                    }
                    l++;
                }
                wv.SetYTicks(usesig.yticks, pos);
                wv.pixels = pixels;
            }
            else
            {
                pixels = wv.pixels;

            }
            if (pixels == null)
            {
                return;
            }

            int ii = 0;
            int d1 = 1;
            aa = color.A;
            r = color.R;
            g = color.G;
            b = color.B;
            for (int i = 0; i < width - 1; i++)
            {
                double lastdrawnsample = i;
                double min2 = 10000;
                double max2 = -10000;
                int idx = -1;
                int idy = -1;
                // With more than one sample per column the min and max of the covered samples are
                // drawn, so short spikes stay visible. Otherwise one sample per column is used,
                // and colorArray is indexed by that sample's position in the buffered range.
                if (samplesPerPixel > 1)
                {
                    int ix1 = (int)(Math.Floor(i * samplesPerPixel));
                    int ix2 = (int)(Math.Ceiling((i + 1) * samplesPerPixel));
                    for (int j = ix1; j < ix2; j += d1)
                    {
                        min2 = Math.Min(min2, waveData2[j]);
                        max2 = Math.Max(max2, waveData2[j]);

                    }
                    if (usesig.colorArray != null)
                    {
                        int xx2 = ix1;
                        aa = usesig.colorArray[xx2].A;
                        r = usesig.colorArray[xx2].R;
                        g = usesig.colorArray[xx2].G;
                        b = usesig.colorArray[xx2].B;
                    }

                }
                else if (samplesPerPixel <= 1)
                {
                    idx = (int)(Math.Floor(i * samplesPerPixel));
                    idy = (int)(Math.Ceiling((i + 1) * samplesPerPixel));
                    idy = Math.Min(idy, waveData2.Length - 1);
                    if (idy == idx && idy < waveData2.Length - 1)
                    {
                        idy++;
                    }
                    if (idx == idy)
                    {
                        min2 = waveData2[idx];
                        max2 = waveData2[idx];
                    }
                    else
                    {
                        min2 = waveData2[idx];
                        max2 = min2;
                    }

                    int xx2 = idx + bufferx1;
                    if (usesig.colorArray != null)
                    {
                        aa = usesig.colorArray[xx2].A;
                        r = usesig.colorArray[xx2].R;
                        g = usesig.colorArray[xx2].G;
                        b = usesig.colorArray[xx2].B;
                    }
                }
                // For filled signals the span runs from the baseline row to the sample rather than
                // covering only the sample's own range.
                if (physFillTo != null)
                {
                    min2 = (double)physFillTo;
                }
                if (max2 < min2)
                {
                    double swap = min2;
                    min2 = max2;
                    max2 = swap;
                }
                // A span lying wholly above or below the previous column's span is stretched to
                // meet it, so steep slopes draw as connected lines; rows are then kept within
                // 1..height−2 to spare the border rows.
                if (min2 > max)
                {
                    min2 = max;
                }
                if (max2 < min)
                {
                    max2 = min;
                }
                min2 = Math.Max(min2, 1);
                min2 = Math.Min(min2, height - 2);
                max2 = Math.Max(max2, 1);
                max2 = Math.Min(max2, height - 2);

                if (!double.IsNaN(min2) && !double.IsNaN(max2))
                {
                    for (int j = (int)min2; j <= max2; j++)
                    {
                        // Bgra32 stores blue first; colours are added with a cap at 255, so
                        // overlapping traces brighten instead of overwriting each other.
                        ii = (int)(lastdrawnsample) * 4 + j * 4 * width;
                        pixels[ii] = (byte)Math.Min(255, (pixels[ii] + b));
                        pixels[ii + 1] = (byte)Math.Min(255, (pixels[ii + 1] + g));
                        pixels[ii + 2] = (byte)Math.Min(255, (pixels[ii + 2] + r));
                        pixels[ii + 3] = (byte)Math.Min(255, (pixels[ii + 3] + aa));
                    }
                    min = min2;
                    max = max2;
                }
            }


            // The finished pixels are written once and set as the track image; the last pixel
            // column is not drawn by the loop above.
            Int32Rect rect = new Int32Rect(0, 0, (int)u.Width, (int)u.Height);
            int stride = 4 * width;
            u.WritePixels(rect, pixels, stride, 0);
            wv.waveImage2.Source = u;
        }

        private void DrawSTFT(double[] signal)
        {
            signal = Misc.SubtractMean(signal);
            int sps = (int)GetMainSignal().sps;
            int windowLength = sps * 2;
            int overlap = windowLength - 16;
            double[] window = FFT.hamming_periodic(windowLength);
            SpectrogramResult spec = FFT.Spectrogram(signal, window, overlap, windowLength, sps);
            double[][] magnitude = Misc.Abs(spec.Y);
            double[][] padded = Misc.GetBlankMatrix(spec.Y.Length + 16 + 16, spec.Y[0].Length);
            for (int i = 0; i < spec.Y.Length; i++)
            {
                for (int j = 0; j < spec.Y[0].Length; j++)
                {
                    padded[i + 16][j] = magnitude[i][j];
                }
            }
            padded = Misc.Rotate(padded);
            padded = Misc.multiply(padded, 2.5);
            ConvSTFTResult conv = FFT.ConvSTFT(padded, 310);
            System.Drawing.Color lowColor = System.Drawing.Color.FromArgb(255, 15, 0, 15);
            System.Drawing.Color midColor = System.Drawing.Color.FromArgb(255, 0, 225, 225);
            System.Drawing.Color highColor = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            ColorPalette palette = ColorPalette.FromColors(lowColor, midColor, highColor);
            Misc.MatrixToBitmap(Misc.FlipUD(conv.s2), 0, 3440, palette);
        }


        private void spectrogramViewer_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        //==================================================
        // MARKER TRACK — Public API
        //==================================================

        //==============================================================
        // MARKER TRACK STACK — delegating methods
        //==============================================================

        public int AddMarkerTrack()
        {
            // The row is shown before the track is created so it gets the current width, and the
            // overview is refreshed for just that track's index.
            ShowMarkerTrackRow();
            MarkerTrack track = markerTrackStack.AddTrack();
            track.Width = viewchildren.ActualWidth;
            markerTrackStack.RefreshOverview(GetTotEpochs(30), track.TrackIndex);
            return track.TrackIndex;
        }

        public void RemoveMarkerTrack(int index)
        {
            markerTrackStack.RemoveTrack(index);
        }

        public int GetActiveMarkerTrackIndex()
        {
            return markerTrackStack.ActiveIndex;
        }

        public void SetActiveMarkerTrack(int index)
        {
            markerTrackStack.SetActive(index);
        }

        /// <summary>
        /// Auto height lets the row grow to fit however many marker tracks the stack holds.
        /// </summary>
        public void ShowMarkerTrackRow()
        {
            markerTrackRow.Height = GridLength.Auto;
        }

        public void HideMarkerTrackRow()
        {
            markerTrackRow.Height = new GridLength(0);
        }

        /// <summary>
        /// Uses the track selection, whose X and Y are the start and end pixels, or, when there is
        /// none and the mouse is below the track manager's top edge, the mouse x minus the 30 px
        /// offset as a point marker. With neither the method returns. A one-pixel span collapses to
        /// a point. Pixels become seconds via secondsFromTrackX: x 150 with secx 300, a 30 s window
        /// and 600 px gives 307.5 s.
        /// </summary>
        public void AddMarkerFromSelection(Color cc, int trackIndex = -1)
        {
            Point? _sel = trackManager.GetSelection();
            double x1 = -1, x2 = -1;
            if (_sel != null)
            {
                Point p = (Point)_sel;
                x1 = p.X;
                x2 = p.Y;
            }
            else if (Mouse.GetPosition(trackManager).Y > 0)
            {
                x1 = Mouse.GetPosition(trackManager).X - 30;
                x2 = x1;
            }

            if (x1 == -1)
                return;

            if (x1 > x2)
            {
                double x3 = x1;
                x1 = x2;
                x2 = x3;
            }

            if (x2 == x1 + 1)
                x2 = x1;

            var ui = new TellaTia.InputDialogSample("Marker label:", lastMarkerLabel);
            if (ui.ShowDialog() == true)
            {
                Marker m = new Marker();
                m.sec_x1 = secondsFromTrackX(x1);
                m.sec_x2 = secondsFromTrackX(x2);
                m.color = cc;
                m.label = ui.Answer;
                lastMarkerLabel = ui.Answer;
                ShowMarkerTrackRow();
                // A marker track is created if none exists, so a marker can be added without
                // calling AddMarkerTrack first.
                markerTrackStack.EnsureAtLeastOne();
                markerTrackStack.AddMarker(m, trackIndex);
                markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
                trackManager.EnsureAllTracksVisible();
                UpdateMarkersDisplay();
                trackManager.ClearSelections();
            }
        }

        public void DeleteMarker(Marker m, int trackIndex = -1)
        {
            markerTrackStack.DeleteMarker(m, trackIndex);
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
            UpdateMarkersDisplay();
        }

        public void DeleteSelectedMarker(int trackIndex = -1)
        {
            markerTrackStack.DeleteSelectedMarker(trackIndex);
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
        }

        /// <summary>
        /// Every marker track redraws the markers that fall within secx to secx+epochsize.
        /// </summary>
        public void UpdateMarkersDisplay()
        {
            double x1 = secx;
            double x2 = secx + epochsize;
            for (int i = 0; i < markerTrackStack.Count; i++)
            {
                markerTrackStack.RefreshEpoch(x1, x2, epochsize, showMarkerLabels, i);
            }
        }

        /// <summary>
        /// Brings the video track, marker stack, track manager and spectrogram grid to the width of
        /// viewchildren; the video frame width is reset to 0.
        /// </summary>
        public void ResizeGrids()
        {
            videoTrack.frameWidth = 0;
            videoTrack.Width = viewchildren.ActualWidth;
            markerTrackStack.SetWidth(viewchildren.ActualWidth);
            trackManager.SetWidth(viewchildren.ActualWidth);
            spectrogramViewer.MainGrid.Width = viewchildren.ActualWidth;
            trackManager.EnsureAllTracksVisible();
        }

        /// <summary>
        /// Order matters: widths first, then the marker overview and epoch markers at the new
        /// width, then SetXpos(secx) to re-clamp the position and reload video frames and gauges.
        /// </summary>
        private void SizeChangedCleanup()
        {
            ResizeGrids();
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
            UpdateMarkersDisplay();
            SetXpos(secx);
        }

        /// <summary>
        /// Selects the whole visible window: secx maps to x 0 and secx+epochsize to the full
        /// drawing width.
        /// </summary>
        public void selectVisibleRange()
        {
            trackManager.selectRange(trackXFromSeconds(secx), trackXFromSeconds(secx + epochsize));
        }
    }
}
