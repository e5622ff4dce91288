namespace BrimeZo
{
    /// <summary>Settings of the apnea detector, saved as JSON (*.apdetect). Files of a Version below 1 are refused.</summary>
    public class ApneaDetectorSettings
    {
        public int Version { get; set; } = 1;
        public double WinSeconds { get; set; } = 8;       // envelope window
        public double StepSeconds { get; set; } = 1;      // envelope step
        public double Threshold { get; set; } = 0;        // smallest breathing baseline (signal units) events are scored on
        public double FromHz { get; set; } = 0.1;         // airflow band
        public double ToHz { get; set; } = 1.0;
        public double AccelThreshold { get; set; } = 0.1; // acceleration range (g) of a window with movement
        public double MinLen { get; set; } = 10;          // shortest event in seconds
        public double DipBy { get; set; } = 0.5;          // fraction the envelope falls below its baseline
    }
}
