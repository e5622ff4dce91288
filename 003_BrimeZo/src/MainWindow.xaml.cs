using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JaldeDex;
using Microsoft.Win32;

namespace BrimeZo
{
    /// <summary>The viewer's window: a tab a recording folder, and the menus and keys of the viewer's jobs.</summary>
    public partial class MainWindow : Window
    {
        ApneaDetectorSettings apneaSettings;

        public MainWindow()
        {
            InitializeComponent();
            PreviewKeyDown += MainWindow_PreviewKeyDown;
        }

        SimpleViewer Current => (tabs.SelectedItem as ClosableTab)?.Content as SimpleViewer;

        public void OpenFolder(string folder)
        {
            MyProgress progress = new MyProgress { Owner = this };
            progress.Show();
            progress.SetLabel("Reading " + folder);
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            SimpleViewer sv = new SimpleViewer();
            sv.path = folder;
            sv.signals = RecordingFolder.ReadSignals(folder, out sv.acquisitiondatetime);
            progress.Close();
            sv.deviceType = RecordingFolder.DeviceType(sv.signals);
            if (sv.GetMainSignal() == null)
            {
                MessageBox.Show(folder + " holds no recording (no EEG L or a_T1 signal).", "Open recording");
                return;
            }
            sv.total_signal_samples = sv.GetMainSignal().dSamples.Length;

            ClosableTab tab = new ClosableTab { Title = Path.GetFileName(folder), Content = sv };
            tab.Closing += o => tabs.Items.Remove(o);
            tabs.Items.Add(tab);
            tabs.SelectedItem = tab;
            tabs.UpdateLayout();

            sv.InitHypnogram();
            if (sv.deviceType == "AIRMAX")
                sv.CreateXRay(Signal(sv, "a_T1"), Signal(sv, "a_T2"), Signal(sv, "a_RedHP"), Signal(sv, "a_IRHP"), folder);
            else
                sv.CreateXRay(Signal(sv, "EEG L"), Signal(sv, "EEG R"), null, null, folder);
            sv.CreateTracks(sv.deviceType == "AIRMAX" ? "AIRMAX" : "BASIC");
            sv.CreateHeadPosEnvelope();
        }

        static double[] Signal(SimpleViewer sv, string name)
        {
            var s = sv.GetEDFSignal(name);
            return s == null ? null : Misc.FloatToDouble(s.dSamples);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "EDF files of a recording|*.edf", Title = "Open any EDF file of the recording folder" };
            if (ofd.ShowDialog() == true)
                OpenFolder(Path.GetDirectoryName(ofd.FileName));
        }

        private void SaveScoring_Click(object sender, RoutedEventArgs e)
        {
            SimpleViewer sv = Current;
            if (sv == null) return;
            var sfd = new SaveFileDialog { Filter = "Scoring|*.scoring", InitialDirectory = sv.path };
            if (sfd.ShowDialog() != true) return;
            ScoringFile.WriteToBinaryFile(sfd.FileName, new ScoringFile
            {
                hypnogram = sv.hypnogram, lights_out = sv.lights_out, lights_on = sv.lights_on,
                epochn = (int)sv.Get1BasedEpochN(), ann_grid = sv.ann_grid, ag = sv.ag
            });
        }

        private void LoadScoring_Click(object sender, RoutedEventArgs e)
        {
            SimpleViewer sv = Current;
            if (sv == null) return;
            var ofd = new OpenFileDialog { Filter = "Scoring|*.scoring", InitialDirectory = sv.path };
            if (ofd.ShowDialog() != true) return;
            ScoringFile sf = ScoringFile.ReadFromBinaryFile<ScoringFile>(ofd.FileName);
            sv.SetHypnogram(sf.hypnogram);
            if (sf.ag != null)
            {
                sv.ann_grid = sf.ann_grid;
                sv.ag = sf.ag;
                sv.SetSpectroGradient();
            }
            sv.SetLights(sf.lights_out, sf.lights_on);
            sv.SetXpos((sf.epochn - 1) * 30);
            sv.InvalidateChannels();
        }

        private void HtmlReport_Click(object sender, RoutedEventArgs e)
        {
            if (Current == null) return;
            var ask = new TellaTia.InputDialogSample("Participant:", Path.GetFileName(Current.path)) { Owner = this };
            if (ask.ShowDialog() == true)
                Report.OutputHTMLReport(Current, ask.Answer);
        }

        private void XmlReport_Click(object sender, RoutedEventArgs e)
        {
            if (Current != null) Report.OutputXMLReport(Current);
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void Next_Click(object sender, RoutedEventArgs e) { Current?.SetXpos(Current.secx + Current.epochsize); Current?.InvalidateChannels(); }
        private void Previous_Click(object sender, RoutedEventArgs e) { Current?.SetXpos(System.Math.Max(0, Current.secx - Current.epochsize)); Current?.InvalidateChannels(); }
        private void Snap_Click(object sender, RoutedEventArgs e) { Current?.SnaptoEpoch(30); Current?.InvalidateChannels(); }
        private void SelectEpoch_Click(object sender, RoutedEventArgs e) => Current?.selectVisibleRange();

        void Score(int stage)
        {
            SimpleViewer sv = Current;
            if (sv == null) return;
            int epoch = (int)System.Math.Floor(sv.secx / 30);
            if (epoch < 0 || epoch >= sv.hypnogram.Length) return;
            sv.hypnogram[epoch] = stage;
            sv.SetHypnogram(sv.hypnogram);
            sv.Paint();
        }

        private void Score_Click(object sender, RoutedEventArgs e) => Score(int.Parse((string)((FrameworkElement)sender).Tag));

        private void LightsOut_Click(object sender, RoutedEventArgs e) => Current?.SetLights((int)Current.Get1BasedEpochN(), Current.lights_on);
        private void LightsOn_Click(object sender, RoutedEventArgs e) => Current?.SetLights(Current.lights_out, (int)Current.Get1BasedEpochN());

        private void AddMarkerTrack_Click(object sender, RoutedEventArgs e) => Current?.AddMarkerTrack();
        private void RemoveMarkerTrack_Click(object sender, RoutedEventArgs e) => Current?.RemoveMarkerTrack(Current.GetActiveMarkerTrackIndex());
        private void NextMarkerTrack_Click(object sender, RoutedEventArgs e) => Current?.markerTrackStack.SetNextActive();
        private void AddMarker_Click(object sender, RoutedEventArgs e) => Current?.AddMarkerFromSelection(Colors.Orange);
        private void DeleteMarker_Click(object sender, RoutedEventArgs e) => Current?.DeleteSelectedMarker();
        private void Preset_Click(object sender, RoutedEventArgs e) => Current?.CreateTracks((string)((FrameworkElement)sender).Tag);

        private void ApneaDetector_Click(object sender, RoutedEventArgs e)
        {
            var ad = new ApneaDetector(apneaSettings) { Owner = this };
            ad.apneaDetect += (s, realTimeMode) => { apneaSettings = s; DetectApneas(s); };
            ad.optimizeDisplay += () => Current?.CreateTracks("APNEAS");
            ad.Show();
        }

        void DetectApneas(ApneaDetectorSettings s)
        {
            SimpleViewer sv = Current;
            if (sv == null) return;
            string prefix = sv.deviceType == "AIRMAX" ? "a_" : "";
            var airflow = sv.GetEDFSignal(sv.deviceType == "AIRMAX" ? "a_T1" : "NASAL L");
            var accel = new[] { "dX", "dY", "dZ" }.Select(n => sv.GetEDFSignal(prefix + n)).Where(a => a != null).ToArray();
            if (airflow == null) return;
            var events = ApneaDetection.Detect(airflow.dSamples, airflow.sps, accel.Select(a => a.dSamples).ToArray(), accel.Length > 0 ? accel[0].sps : 1, s);
            int track = sv.AddMarkerTrack();
            foreach (var ev in events)
                sv.markerTrackStack.AddMarker(new Marker { sec_x1 = ev[0], sec_x2 = ev[1], color = Colors.OrangeRed, label = "Apnea" }, track);
            sv.markerTrackStack.RefreshOverview(sv.GetTotEpochs(30), -2);
            sv.UpdateMarkersDisplay();
            MessageBox.Show(events.Count + " apnea events", "Apnea detector");
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Current == null && e.Key != Key.O) || e.OriginalSource is System.Windows.Controls.TextBox) return;
            switch (e.Key)
            {
                case Key.Right: Next_Click(null, null); break;
                case Key.Left: Previous_Click(null, null); break;
                case Key.S: Snap_Click(null, null); break;
                case Key.W: Score(5); break;
                case Key.R: Score(4); break;
                case Key.D1: Score(1); break;
                case Key.D2: Score(2); break;
                case Key.D3: Score(3); break;
                case Key.D0: Score(0); break;
                case Key.M: AddMarker_Click(null, null); break;
                case Key.O when Keyboard.Modifiers == ModifierKeys.Control: Open_Click(null, null); break;
                default: return;
            }
            e.Handled = true;
        }
    }
}
