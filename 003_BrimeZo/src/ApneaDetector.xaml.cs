/*
 * Edits apnea detector settings that are bound as the window's DataContext, and hands them out
 * through events instead of returning a value. The constructor works on a copy. Loading a file or
 * resetting to defaults replaces Settings and DataContext together, so the bound controls follow
 * the new object. Settings can be saved to and loaded from JSON files, or exported as a QR code
 * shown in a modal window. OK raises apneaDetect and leaves the window open, while Cancel only
 * closes it.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrimeZo;

public partial class ApneaDetector : Window
{
    public delegate void SimpleEvent();
    public delegate void apneaDetectorRequest(ApneaDetectorSettings m, bool realTimeMode);

    /// <summary>
    /// Copies each listed field into a fresh object, so edits made in the window never touch the
    /// caller's instance, and closing with Cancel leaves that instance as it was passed in.
    /// </summary>
    public ApneaDetector(ApneaDetectorSettings existing = null)
    {
        InitializeComponent();
        Settings = existing == null ? new ApneaDetectorSettings() : new ApneaDetectorSettings()
        {
            WinSeconds = existing.WinSeconds,
            StepSeconds = existing.StepSeconds,
            Threshold = existing.Threshold,
            FromHz = existing.FromHz,
            ToHz = existing.ToHz,
            AccelThreshold = existing.AccelThreshold,
            MinLen = existing.MinLen,
            DipBy = existing.DipBy,
        };
        DataContext = Settings;
    }

    public ApneaDetectorSettings Settings { get; private set; }
    public event apneaDetectorRequest apneaDetect;
    public event SimpleEvent optimizeDisplay;

    private void menuShowHelp_Checked(object sender, RoutedEventArgs e)
    {
        // Returns early while the help elements are still unassigned, as when the menu item's
        // Checked event fires during InitializeComponent.
        if (helpIntro == null) return;
        helpIntro.Visibility = helpThreshold.Visibility = helpDipBy.Visibility = helpMinLen.Visibility = helpWinSeconds.Visibility = helpStepSeconds.Visibility = helpHz.Visibility = helpHz2.Visibility = helpAccelThreshold.Visibility = Visibility.Visible;
    }

    private void menuShowHelp_Unchecked(object sender, RoutedEventArgs e)
    {
        if (helpIntro == null) return;
        helpIntro.Visibility = helpThreshold.Visibility = helpDipBy.Visibility = helpMinLen.Visibility = helpWinSeconds.Visibility = helpStepSeconds.Visibility = helpHz.Visibility = helpHz2.Visibility = helpAccelThreshold.Visibility = Visibility.Collapsed;
    }

    private bool _helpVisible = true;

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { DragMove(); }

    /// <summary>
    /// Passes the bound Settings object itself plus the real-time choice; IsChecked is a nullable
    /// bool, so an unset radio counts as false.
    /// </summary>
    private void buttonOK_Click(object sender, RoutedEventArgs e)
    {
        if (apneaDetect == null) return;
        apneaDetect(Settings, radioRealTime.IsChecked == true);
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void menuLoad_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog { Filter = "Apnea detector settings|*.apdetect" };
        if (ofd.ShowDialog() == true)
        {
            ApneaDetectorSettings m;
            // Only JSON format errors are reported here; a file whose content deserializes to null
            // gets through and is then ignored by the null check below.
            try { m = JsonConvert.DeserializeObject<ApneaDetectorSettings>(File.ReadAllText(ofd.FileName)); }
            catch (JsonException ex)
            {
                MessageBox.Show(ex.Message, "Unreadable settings file", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (m != null)
            {
                // Files with Version below 1, for example 0, are rejected and the current settings
                // are kept.
                if (m.Version < 1) MessageBox.Show($"This settings file is version {m.Version}, but the current version is {1}. Please reconfigure your settings.", "Incompatible settings file", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                {
                    Settings = m;
                    // DataContext must be reassigned along with Settings, otherwise the controls
                    // would stay bound to the previous object.
                    DataContext = Settings;
                }
            }
        }
    }

    private void buttonDefaults_Click(object sender, RoutedEventArgs e)
    {
        Settings = new ApneaDetectorSettings();
        DataContext = Settings;
    }

    private void menuSave_Click(object sender, RoutedEventArgs e)
    {
        var sfd = new SaveFileDialog { Filter = "Apnea detector settings|*.apdetect", FileName = "new.apdetect" };
        if (sfd.ShowDialog() == true) File.WriteAllText(sfd.FileName, JsonConvert.SerializeObject(Settings, Formatting.Indented));
    }

    private void menuExportQR_Click(object sender, RoutedEventArgs e)
    {
        var json = JsonConvert.SerializeObject((ApneaDetectorSettings)DataContext);
        using var gen = new QRCodeGenerator();
        // ECC level Q lets roughly a quarter of the symbol be damaged and still read, at the cost
        // of a denser code for the same JSON.
        using var qrData = gen.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
        using var qr = new BitmapByteQRCode(qrData);
        // Ten pixels per module, with the two hex strings as the dark and light module colours;
        // the result is encoded image bytes.
        var bytes = qr.GetGraphic(10, "#cc4444", "#000000");
        using var ms = new MemoryStream(bytes);
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole image at EndInit, so the memory stream can be disposed when the
        // method returns while the image stays usable.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();

        var panel = new StackPanel
        {
            Background = Brushes.Black,
            Children =
            {
                new TextBlock { Text = "Scan to import settings on AirMax app", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fff")), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10, 10, 10, 0), FontSize = 13 },
                new Image { Source = img, Margin = new Thickness(10) },
            }
        };
        var w = new Window { Title = "QR Code — scan with mobile", Width = 400, Height = 460, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize, Owner = this, Background = Brushes.Black, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel };
        w.ShowDialog();
    }

    private void menuOptimizeDisplay_Click(object sender, RoutedEventArgs e) => optimizeDisplay?.Invoke();

}
