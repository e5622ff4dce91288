/*
 * Bundles per-epoch data: the epoch number, the sample arrays e_eegr, e_eegl, e_x, e_y and e_z, a
 * single dXYZ value, and REM, NREM peak, stimulation and SWS profile results.
 */
namespace TellaTia
{
    public struct EpochData
    {
            public int epochN;
            public double[] e_eegr;
            public double[] e_eegl;
            public double[] e_x;
            public double[] e_y;
            public double[] e_z;
            public double dXYZ;
            public bool isREM;

            public bool NREMPeak;
            public double NREMPeakHeight;

            public bool stimulationSent;

            public int SWSProfileResult;
            public bool SWSProfileConfidence;
    }
}
