/*
 * Dialog for a track's low and high cut-off frequencies and three colors. OK and Enter parse both
 * frequency boxes and close with DialogResult true only if both parse. Cancel and Escape close
 * with false. Callers read the values back through the getters after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for TrackProperties.xaml
    /// </summary>
    public partial class TrackProperties : Window
    {
        public TrackProperties()
        {
            InitializeComponent();
            buttonOK.Click += ButtonOK_Click;
            buttonCancel.Click += ButtonCancel_Click;
            PreviewKeyUp += TrackProperties_PreviewKeyUp;
        }

        private void TrackProperties_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The null arguments are harmless because neither click handler reads its arguments.
            if (e.Key == Key.Escape) ButtonCancel_Click(null, null);
            if (e.Key == Key.Enter) ButtonOK_Click(null, null);
        }

        public double GetLowCutFrequency()
        {
            // Double.Parse uses the current culture and throws on text that is not a number;
            // ButtonOK_Click relies on that throw to validate the input.
            return Double.Parse(cutLo.Text);
        }

        public double GetHighCutFrequency()
        {
            return Double.Parse(cutHi.Text);
        }

        public Color GetColor(int j)
        {
            // SelectedColor is nullable, so reading Value throws if a picker has no color. Any
            // index other than 0 to 2 gives black.
            if (j == 0) return colorPicker1.SelectedColor.Value;
            if (j == 1) return colorPicker2.SelectedColor.Value;
            if (j == 2) return colorPicker3.SelectedColor.Value;
            return Colors.Black;
        }

        void ButtonCancel_Click(object sender,RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var a= GetLowCutFrequency();
                var b = GetHighCutFrequency();
            }
            catch (Exception)
            {
                // On invalid input the dialog stays open so the user can correct the value.
                MessageBox.Show("Please enter valid numbers as frequency");
                return;
            }
            this.DialogResult = true;
            Close();
        }

        public void SetFilterValues(double a, double b)
        {
            // ToString also uses the current culture, so the text parses back through
            // GetLowCutFrequency and GetHighCutFrequency.
            cutLo.Text = a.ToString();
            cutHi.Text = b.ToString();
        }
    }
}
