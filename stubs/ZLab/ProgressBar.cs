// Stand-in for ZLab's progress bar control (not served here): a WPF ProgressBar from 0 to 100 set by SetProgress.
namespace ZLab
{
    public class ZProgressBar : System.Windows.Controls.ProgressBar
    {
        public void SetProgress(double percent)
        {
            Value = percent;
        }
    }
}
