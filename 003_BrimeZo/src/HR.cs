namespace HR
{
    /// <summary>Heart rate over a night, one value every 10 s.</summary>
    public class HREnvelope
    {
        public double[] b;
    }

    public class HR
    {
        /// <summary>BPM of 10 s PPG windows at 256 Hz, from JaldeDex's comb-filter heart rate.</summary>
        public static HREnvelope FastHREnvelope(double[] ppg)
        {
            return new HREnvelope { b = JaldeDex.HR.GetHREnvelopeFromCombFilter(ppg, 2560, 2560).BPM };
        }
    }
}
