/*
 * Settings dialog for a stimulation session: the user picks night or nap mode, a start delay and
 * minimum interval, a sound, a peaks file, an optional SWS profile and, on the script tab, a
 * JavaScript file from the js folder beside the executable. Control handlers keep the fields
 * mp3volume, mp3filename, PeakFileName, swsProfile and detectSWS in step with what is shown.
 * GetUISettings and SetUISettings move raw control state through the serializable LDUISettings.
 * GetSettings turns the fields, sliders and uc into an LDSettings, multiplying the delay slider by
 * ten to get minutes. OK and Cancel end the dialog through DialogResult.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JaldeDex;

namespace TellaTia
{
    /// <summary>
    /// Snapshot of the dialog's control state, filled by GetUISettings and applied by
    /// SetUISettings; marked Serializable so binary serialization can store it.
    /// </summary>
    [Serializable]
    public class LDUISettings
    {
        /// <summary>
        /// State of the stimulation control uc, passed through uc's own GetUISettings and
        /// SetUISettings.
        /// </summary>
        public StimulateUISettings stimUiSettings;
        /// <summary>
        /// Full path of the sound file; SetUISettings restores it only when the file still exists.
        /// </summary>
        public string soundFileName = "";
        /// <summary>
        /// Raw sliderVolume value, which the dialog labels as a percentage.
        /// </summary>
        public double soundVolume;
        /// <summary>
        /// True only when the nap radio was checked; SetUISettings honours it only if
        /// quickPhenotypeFileName also exists.
        /// </summary>
        public bool isNapMode;
        /// <summary>
        /// Full path of the peaks file, left empty by GetUISettings when the path in the text box
        /// does not exist.
        /// </summary>
        public string quickPhenotypeFileName = "";
        /// <summary>
        /// Raw sliderTime value in steps of ten minutes, e.g. 12 means 120 minutes.
        /// </summary>
        public double stimulationDelay;
        /// <summary>
        /// Raw sliderDuration value, which the dialog labels in minutes.
        /// </summary>
        public double stimulationMinInterval;
        public bool useScript;
        /// <summary>
        /// Bare file name of the chosen script without its folder, matched against the list items
        /// on restore.
        /// </summary>
        public string scriptFileName = "";
        public string swsFileName = "";
        /// <summary>
        /// Whether the SWS checkbox was ticked; swsFileName is reloaded only when this is true.
        /// </summary>
        public bool detectSWS;
    }

    /// <summary>
    /// Interaction logic for LD.xaml
    /// </summary>
    public partial class LD : Window
    {
        public delegate void GenericHandler(object o);

        /// <summary>
        /// Volume in whole percent, mirrored from sliderVolume and divided by 100 for MediaPlayer,
        /// whose Volume runs from 0 to 1.
        /// </summary>
        private int mp3volume = 100;
        /// <summary>
        /// Raised by the test button with the stimulation control uc as its argument.
        /// </summary>
        public event GenericHandler TestStim;
        /// <summary>
        /// Player for the sound preview; null until one is started and again after Stop.
        /// </summary>
        private MediaPlayer player;
        /// <summary>
        /// Profile loaded from an .sws file, or null; GetSettings passes it on as is, even when
        /// detectSWS is false.
        /// </summary>
        SWSProfile swsProfile = null;

        public DateTime stimStartTime;

        /// <summary>
        /// Mirror of sliderDuration truncated to int, kept up to date by
        /// SliderDuration_ValueChanged.
        /// </summary>
        public int min_interval;
        /// <summary>
        /// Path of the peaks file; empty until a default is found or a file is browsed, and OK
        /// requires it in nap mode.
        /// </summary>
        private string PeakFileName = "";
        /// <summary>
        /// Sound path handed to GetSettings; browse, clear and SetUISettings keep it in step with
        /// the soundFileName text box.
        /// </summary>
        private string mp3filename = "";
        private string appStartPath;

        private bool detectSWS;

        /// <summary>
        /// Builds the dialog in night mode with a two-hour delay, a five-minute interval and full
        /// volume. It preselects a peaks file found beside the executable and fills the script list
        /// with the js folder's .js files.
        /// </summary>
        public LD()
        {
            InitializeComponent();
            ShowInTaskbar = false;
            // Night is checked before any slider value is set, so the clamp in
            // SliderTime_ValueChanged is already in force.
            detectRadioNight.IsChecked = true;

            // These handlers are attached before the initial values, so the assignments below
            // update the labels and min_interval.
            sliderTime.ValueChanged += SliderTime_ValueChanged;
            sliderDuration.ValueChanged += SliderDuration_ValueChanged;

            sliderTime.Value = 12;
            sliderDuration.Value = 5;
            sliderVolume.Value = 100;

            // Attached after the initial value, so that assignment does not pass through the
            // handler; mp3volume already starts at 100.
            sliderVolume.ValueChanged += SliderVolume_ValueChanged;

            // ValueChanged fires only on a change, so the label is also written here in case the
            // slider already held 12.
            WriteTime();

            Button_TestSound.Click += Button_TestSound_Click;
            Button_StopSound.Click += Button_StopSound_Click;
            testButton.Click += TestButton_Click;
            Button_Cancel.Click += Button_Cancel_Click;
            Button_OK.Click += Button_OK_Click;

            detectRadioNap.Click += DetectRadioNap_Click;
            detectRadioNight.Click += DetectRadioNight_Click;

            detectSWSCheckBox.Click += DetectSWSCheckBox_Click;
            Button_BrowseSWS.Click += Button_BrowseSWS_Click;
            Button_ClearSWS.Click += Button_ClearSWS_Click;

            Button_Browse.Click += Button_Browse_Click;
            Button_BrowseSound.Click += Button_BrowseSound_Click;
            Button_ClearSound.Click += Button_ClearSound_Click;

            // Load default peaks file: QuickPhenotype.bin from same folder as the application
            appStartPath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            // Folder and name are joined with a literal backslash.
            string defaultFileName = appStartPath + "\\QuickPhenotype.bin";
            // Only an existing file becomes the default; its content is not checked here, unlike
            // in Button_Browse_Click.
            if (System.IO.File.Exists(defaultFileName))
            {
                fileName.Text = defaultFileName;
                PeakFileName = defaultFileName;
            }

            // The js folder contents
            string localFolderJS;

            scriptListBox.Items.Clear();

            Button_OpenScriptFolder.Click += Button_OpenScriptFolder_Click;

            appStartPath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            scriptFolderLabel.Text = appStartPath + "\\js";

            // View all files in the js folder
            localFolderJS = appStartPath + "\\js";
            DirectoryInfo diJS = new DirectoryInfo(localFolderJS);
            // Sort by time in descending order

            foreach (FileSystemInfo aFile in (diJS.Exists ? diJS.GetFileSystemInfos() : new FileSystemInfo[0]).OrderByDescending(f => f.LastWriteTime))
            {
                string origFn = aFile.FullName;
                // Only names ending in lowercase .js are listed, because the test is
                // case-sensitive.
                if (origFn.EndsWith(".js"))
                {
                    DateTime writeTime1 = File.GetLastWriteTime(origFn);
                    // The bare name is the text after the last backslash.
                    string[] test = origFn.Split('\\');
                    string noPathFn = test[test.Length - 1];

                    // Each item is a horizontal panel whose child 0 is the time and child 1 the
                    // bare file name; GetUISettings and SetUISettings read Children[1], so this
                    // order must stay.
                    ListBoxItem l = new ListBoxItem();
                    DateTime last = aFile.LastWriteTime;
                    StackPanel sp = new StackPanel();
                    sp.Orientation = Orientation.Horizontal;
                    TextBlock tbTime = new TextBlock();
                    tbTime.Text = last.ToString("MM/dd/yyyy HH:mm:ss");
                    tbTime.FontWeight = FontWeights.Bold;
                    TextBlock tbFileName = new TextBlock();
                    tbFileName.Text = noPathFn;
                    tbFileName.FontWeight = FontWeights.Regular;
                    tbFileName.Margin = new Thickness(10, 0, 0, 0);
                    sp.Children.Add(tbTime);
                    sp.Children.Add(tbFileName);
                    l.Content = sp;

                    scriptListBox.Items.Add(l);
                }
            }

            // Preselects the newest script, which SetUISettings may later replace.
            if (scriptListBox.Items.Count > 0)
                scriptListBox.SelectedItem = scriptListBox.Items[0];
        }

        /// <summary>
        /// Drops the loaded profile; detectSWS keeps its value.
        /// </summary>
        private void Button_ClearSWS_Click(object sender, RoutedEventArgs e)
        {
            swsProfile = null;
            fileNameSWS.Text = "";
        }

        private void Button_BrowseSWS_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "SWS files (*.sws)|*.sws";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                // Initialize and open a stream reader
                FileStream stream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                try
                {
                    // The formatter resolves types through ProfileBinder, which is given the two
                    // types an SWS profile file should contain.
                    BinaryFormatter bf = new BinaryFormatter { Binder = new ProfileBinder(typeof(SWSProfile), typeof(List<double[]>)) };
                    // The profile and its path are taken only if both deserialization and the cast
                    // succeed; otherwise the previous profile stays.
                    swsProfile = (SWSProfile)bf.Deserialize(stream);
                    fileNameSWS.Text = openFileDialog.FileName;
                }
                catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is InvalidCastException)
                {
                    // Only serialization and cast errors are reported here; other exceptions
                    // propagate.
                    MessageBox.Show("Incorrect file format.");
                }
                finally
                {
                    // Runs on success and on failure, so the file handle is released either way.
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Mirrors the checkbox into detectSWS and dims or enables the SWS section; unticking
        /// leaves swsProfile loaded.
        /// </summary>
        private void DetectSWSCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (detectSWSCheckBox.IsChecked.Value)
            {
                myBorder2.Opacity = 1.0;

                Button_BrowseSWS.IsEnabled = true;
                // Clear follows Browse, so the two buttons always share one enabled state.
                Button_ClearSWS.IsEnabled = Button_BrowseSWS.IsEnabled;

                detectSWS = true;
            }
            else
            {
                myBorder2.Opacity = 0.4;

                Button_BrowseSWS.IsEnabled = false;
                Button_ClearSWS.IsEnabled = Button_BrowseSWS.IsEnabled;

                detectSWS = false;
            }
        }
        private void Button_ClearSound_Click(object sender, RoutedEventArgs e)
        {
            soundFileName.Text = "";
            // Also empties mp3filename, which GetSettings sends, so no sound path is passed on.
            mp3filename = "";
        }

        private void Button_OpenScriptFolder_Click(object sender, RoutedEventArgs e)
        {
            // Hands the js folder path to Process.Start; nothing here creates the folder if it is
            // absent.
            System.Diagnostics.Process.Start(appStartPath + "\\js");
        }

        /// <summary>
        /// Captures the controls into a new LDUISettings. Paths are stored as shown in the text
        /// boxes, except that a nonexistent peaks path is left empty.
        /// </summary>
        public LDUISettings GetUISettings()
        {
            LDUISettings uis = new LDUISettings();
            uis.detectSWS = detectSWS;
            uis.stimUiSettings = uc.GetUISettings();

            uis.soundFileName = soundFileName.Text;
            uis.soundVolume = sliderVolume.Value;

            uis.swsFileName = fileNameSWS.Text;

            // isNapMode stays false unless the nap radio is checked.
            if (detectRadioNap.IsChecked.Value)
                uis.isNapMode = true;

            if (System.IO.File.Exists(fileName.Text))
                uis.quickPhenotypeFileName = fileName.Text;

            uis.stimulationDelay = sliderTime.Value;
            uis.stimulationMinInterval = sliderDuration.Value;

            // useScript follows the selected tab, not the list selection; with no selection
            // scriptFileName stays empty.
            if (tabControl.SelectedItem == scriptTab)
            {
                uis.useScript = true;

                if (scriptListBox.SelectedIndex > -1)
                {
                    // Reads the bare name from child 1 of the panel built in the constructor.
                    ListBoxItem l = (ListBoxItem)scriptListBox.Items[scriptListBox.SelectedIndex];
                    var sp = (StackPanel)(l.Content);
                    TextBlock tb = (TextBlock)sp.Children[1];
                    uis.scriptFileName = tb.Text;
                }
            }

            return uis;
        }

        public void SetUISettings(LDUISettings uis)
        {
            // A null snapshot leaves the defaults set by the constructor.
            if (uis == null) return;

            uc.SetUISettings(uis.stimUiSettings);

            // A missing sound file keeps the current sound and text.
            if (System.IO.File.Exists(uis.soundFileName))
            {
                soundFileName.Text = uis.soundFileName;
                mp3filename = uis.soundFileName;
            }

            sliderVolume.Value = uis.soundVolume;

            // Nap mode needs an existing peaks file; if the file is missing, the dialog falls back
            // to night mode.
            if (System.IO.File.Exists(uis.quickPhenotypeFileName) && uis.isNapMode)
            {
                detectRadioNap.IsChecked = true;
                // Calling the click handler directly applies the same delay default and enabling
                // as a user click, before the stored delay is written below.
                DetectRadioNap_Click(null, null);
                fileName.Text = uis.quickPhenotypeFileName;
                PeakFileName = fileName.Text;
            }
            else
            {
                detectRadioNight.IsChecked = true;
                DetectRadioNight_Click(null, null);
            }

            // Written after the mode is chosen, so in night mode a stored value under 12 is raised
            // to 12 by SliderTime_ValueChanged. For example, a nap delay of 3 restored without its
            // peaks file becomes 12.
            sliderTime.Value = uis.stimulationDelay;
            sliderDuration.Value = uis.stimulationMinInterval;

            // When useScript is false, the tab is left unchanged.
            if (uis.useScript)
            {
                tabControl.SelectedItem = scriptTab;
                // Matches by bare name; if no item matches, the current selection stays.
                foreach (ListBoxItem l in scriptListBox.Items)
                {
                    var sp = (StackPanel)(l.Content);
                    TextBlock tb = (TextBlock)sp.Children[1];
                    if (tb.Text == uis.scriptFileName)
                        scriptListBox.SelectedItem = l;

                }
            }

            // detectSWS is set directly, so the checkbox Click handler is bypassed and its UI
            // effects are repeated below.
            detectSWS = uis.detectSWS;
            if (detectSWS)
            {
                detectSWSCheckBox.IsChecked = true;
                myBorder2.Opacity = 1.0;
                Button_BrowseSWS.IsEnabled = true;
                Button_ClearSWS.IsEnabled = Button_BrowseSWS.IsEnabled;

                // The profile is reloaded from disk with the same binder as in
                // Button_BrowseSWS_Click; a missing file clears both the profile and the path.
                if (System.IO.File.Exists(uis.swsFileName))
                {
                    // As in Button_BrowseSWS_Click, errors while opening propagate and only format
                    // and cast errors are reported.
                    FileStream stream = new FileStream(uis.swsFileName, FileMode.Open, FileAccess.Read);
                    try
                    {
                        BinaryFormatter bf = new BinaryFormatter { Binder = new ProfileBinder(typeof(SWSProfile), typeof(List<double[]>)) };
                        swsProfile = (SWSProfile)bf.Deserialize(stream);
                        fileNameSWS.Text = uis.swsFileName;
                    }
                    catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is InvalidCastException)
                    {
                        MessageBox.Show("Incorrect file format for SWS Profile.");
                    }
                    finally
                    {
                        stream.Close();
                    }
                }
                else
                {
                    swsProfile = null;
                    fileNameSWS.Text = "";
                }
            }
            else
            {
                // Any profile already loaded and its path remain; only the box is unticked.
                detectSWSCheckBox.IsChecked = false;
                // It is not necessary to set to unable, since browse button is not clicked.
            }
        }

        /// <summary>
        /// Stops and discards the preview player; exceptions from Stop are swallowed.
        /// </summary>
        private void Button_StopSound_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (player != null)
                {
                    player.Stop();
                    player = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always starts a fresh player for the path in the text box and stops any previous one. An
        /// empty or malformed path makes the Uri constructor throw, which is swallowed, so nothing
        /// plays.
        /// </summary>
        private void Button_TestSound_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (player != null)
                    player.Stop();

                player = new MediaPlayer();
                player.Open(new Uri(soundFileName.Text));
                player.Play();
                // Maps percent to MediaPlayer's 0 to 1 range, e.g. 75 gives 0.75.
                player.Volume = mp3volume / 100.0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the label, mp3volume and any running player in step. A value of 62.7 shows as 63%
        /// through N0 but is stored as 62 by the cast.
        /// </summary>
        private void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            volumeLabel2.Content = sliderVolume.Value.ToString("N0") + "%";

            mp3volume = (int)sliderVolume.Value;

            try
            {
                if (player != null)
                    player.Volume = mp3volume / 100.0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops the preview before the dialog opens; the player object is kept, and a cancelled
        /// dialog leaves the sound unchanged.
        /// </summary>
        private void Button_BrowseSound_Click(object sender, RoutedEventArgs e)
        {
            if (player != null)
            {
                player.Stop();
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "mp3 files (*.mp3)|*.mp3";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                mp3filename = openFileDialog.FileName;
                soundFileName.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Accepts a peaks file only if it deserializes as a list of Peak; only the path is kept.
        /// </summary>
        private void Button_Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "bin files (*.bin)|*.bin";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                // Initialize and open a stream reader
                FileStream stream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                try
                {
                    BinaryFormatter bf = new BinaryFormatter { Binder = new ProfileBinder(typeof(List<Peak>), typeof(Peak)) };
                    List<Peak> q = (List<Peak>)bf.Deserialize(stream);
                    fileName.Text = openFileDialog.FileName;
                    PeakFileName = openFileDialog.FileName;
                }
                catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is InvalidCastException)
                {
                    MessageBox.Show("Incorrect file format.");
                }
                finally
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Night mode resets the delay to 12 steps, two hours, and dims and disables the peaks file
        /// section.
        /// </summary>
        private void DetectRadioNight_Click(object sender, RoutedEventArgs e)
        {
            sliderTime.Value = 12;
            myBorder.Opacity = 0.4;
            Button_Browse.IsEnabled = false;
        }

        /// <summary>
        /// Nap mode sets the delay to 3 steps, thirty minutes, and enables the peaks file section.
        /// </summary>
        private void DetectRadioNap_Click(object sender, RoutedEventArgs e)
        {
            sliderTime.Value = 3;
            myBorder.Opacity = 1.0;
            Button_Browse.IsEnabled = true;
        }

        /// <summary>
        /// Converts the dialog into session settings: stimulation values come from uc, the rest
        /// from the fields and sliders.
        /// </summary>
        public LDSettings GetSettings()
        {
            uc.UIToValues(); // Required in case color or pwm is changed by textbox entry, not updated yet.
            LDSettings ldSettings = new LDSettings();
            ldSettings.swsProfile = swsProfile;
            ldSettings.detectSWS = detectSWS;
            ldSettings.r = uc.r;
            ldSettings.g = uc.g;
            ldSettings.b = uc.b;
            ldSettings.pwm1 = uc.pwm1;
            ldSettings.pwm2 = uc.pwm2;
            ldSettings.ontime = uc.ontime;
            ldSettings.offtime = uc.offtime;
            ldSettings.reps = uc.reps;
            ldSettings.alternateEyes = uc.alternateEyes;
            ldSettings.vibrate = uc.vibrate;
            ldSettings.soundFileName = mp3filename;
            ldSettings.soundVolume = mp3volume;
            ldSettings.minInterval = (int)sliderDuration.Value;
            // The cast applies to the slider value before the multiplication, e.g. 12 gives 120
            // minutes and 3.8 gives 30.
            ldSettings.onlyStimAfterMins = (int)sliderTime.Value * 10;
            ldSettings.peaksFileName = PeakFileName;
            // If neither radio is checked, mode keeps the value the new LDSettings was created
            // with.
            if (detectRadioNight.IsChecked == true)
                ldSettings.mode = "NIGHT";
            if (detectRadioNap.IsChecked == true)
                ldSettings.mode = "NAP";

            // With the script tab selected, reps is forced to 0.
            if (tabControl.SelectedItem == scriptTab)
                ldSettings.reps = 0;

            return ldSettings;
        }

        /// <summary>
        /// Validates before closing: the script tab needs a selected script and nap mode needs a
        /// peaks path; on failure the dialog stays open.
        /// </summary>
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if (tabControl.SelectedItem == scriptTab &&
                scriptListBox.SelectedIndex == -1)
            {
                MessageBox.Show("No script is selected.");
                return;
            }

            if (player != null)
            {
                player.Stop();
            }

            if (detectRadioNap.IsChecked == true)
            {
                // PeakFileName may be the default QuickPhenotype.bin found by the constructor, so
                // nap mode can pass without browsing.
                if (PeakFileName != "")
                {
                    // Setting DialogResult ends ShowDialog with true; WPF throws here if the
                    // window was not opened with ShowDialog.
                    DialogResult = true;
                    Close();
                }
                else
                    MessageBox.Show("You must choose a quick phenotype file to start lucid dreaming in nap mode");
            }
            else
            {
                DialogResult = true;
                Close();
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (player != null)
            {
                player.Stop();
            }
            // Makes ShowDialog return false after any preview is stopped.
            DialogResult = false;
            Close();
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers, the click does nothing.
            if (TestStim != null)
                TestStim(uc);
        }

        /// <summary>
        /// N0 rounds the value for the label, while the cast truncates min_interval.
        /// </summary>
        private void SliderDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            durationLabel.Content = sliderDuration.Value.ToString("N0") + " min";
            min_interval = (int)sliderDuration.Value;
        }

        /// <summary>
        /// In night mode any value under 12 is pushed back to 12. That assignment raises this
        /// handler again, and the nested call passes the check and writes the label.
        /// </summary>
        private void SliderTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Forbid nighttime less than 2 hours
            if (detectRadioNight.IsChecked == true)
            {
                if (sliderTime.Value < 12)
                {
                    sliderTime.Value = 12;
                }
            }

            WriteTime();
        }

        /// <summary>
        /// Shows the slider value as hours and minutes at ten minutes per step: 15 gives 150
        /// minutes, which is 2 hours and 30 minutes, shown as 2h 30m.
        /// </summary>
        private void WriteTime()
        {
            int mins = (int)sliderTime.Value;
            mins = mins * 10;
            int hours = (int)Math.Floor(mins / 60.0);
            mins = mins - hours * 60;

            hourlabel.Content = hours.ToString() + "h " + mins.ToString() + "m";
        }
    }

}
