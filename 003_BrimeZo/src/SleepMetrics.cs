using System;
using System.Linq;

namespace SelreRex
{
    /// <summary>
    /// Sleep statistics of a scored night: 30 s epochs, codes 0 unscored, 1 N1, 2 N2, 3 N3, 4 R, 5 W. The dark period
    /// runs from lights-out to lights-on (0-based epochs; the whole recording when they are not set); the sleep period
    /// from the first to the last sleep epoch in it. Epoch counts are of the sleep period, positions of the dark period.
    /// </summary>
    public class SleepMetrics
    {
        public TimeSpan TRT, TDT, SPT, TST, SOL, REML;
        public DateTime TLOFF, TLON, ONSETTIME;
        public double SE;
        public int nStageShifts, nAwakenings;
        public int SleepStages_WASO, SleepStages_N1, SleepStages_N2, SleepStages_N3, SleepStages_R;
        public int SleepWake_W, SleepWake_S;
        public int Position_Left, Position_Right, Position_Up, Position_Upright;

        static TimeSpan Epochs(int n) => TimeSpan.FromSeconds(30.0 * n);
        static bool Asleep(int stage) => stage >= 1 && stage <= 4;

        public SleepMetrics(DateTime start, int lightsOutEpoch0, int lightsOnEpoch0, int[] hypnogram, double[] headAngle)
        {
            int n = hypnogram.Length;
            if (lightsOutEpoch0 < 0 || lightsOnEpoch0 <= lightsOutEpoch0 || lightsOnEpoch0 > n)
            {
                lightsOutEpoch0 = 0;
                lightsOnEpoch0 = n;
            }
            TRT = Epochs(n);
            TLOFF = start + Epochs(lightsOutEpoch0);
            TLON = start + Epochs(lightsOnEpoch0);
            TDT = TLON - TLOFF;

            int onset = -1, end = -1;
            for (int i = lightsOutEpoch0; i < lightsOnEpoch0; i++)
                if (Asleep(hypnogram[i]))
                {
                    if (onset < 0) onset = i;
                    end = i;
                }
            for (int i = lightsOutEpoch0; i < lightsOnEpoch0 && i < headAngle.Length; i++)
            {
                if (headAngle[i] == 90) Position_Left++;
                if (headAngle[i] == 270) Position_Right++;
                if (headAngle[i] == 180) Position_Up++;
                if (headAngle[i] == 500) Position_Upright++;
            }
            if (onset < 0)
            {
                ONSETTIME = TLON;
                SOL = TDT;
                return;
            }

            ONSETTIME = start + Epochs(onset);
            SOL = ONSETTIME - TLOFF;
            SPT = Epochs(end - onset + 1);
            var period = hypnogram.Skip(onset).Take(end - onset + 1).ToArray();
            SleepStages_WASO = period.Count(s => s == 5);
            SleepStages_N1 = period.Count(s => s == 1);
            SleepStages_N2 = period.Count(s => s == 2);
            SleepStages_N3 = period.Count(s => s == 3);
            SleepStages_R = period.Count(s => s == 4);
            SleepWake_W = SleepStages_WASO;
            SleepWake_S = period.Count(Asleep);
            TST = Epochs(SleepWake_S);
            SE = TDT.TotalSeconds > 0 ? 100.0 * TST.TotalSeconds / TDT.TotalSeconds : 0;
            int firstR = Array.IndexOf(period, 4);
            REML = firstR < 0 ? TimeSpan.Zero : Epochs(firstR);
            for (int i = 1; i < period.Length; i++)
            {
                if (period[i] != period[i - 1] && period[i] != 0 && period[i - 1] != 0) nStageShifts++;
                if (period[i] == 5 && Asleep(period[i - 1])) nAwakenings++;
            }
        }
    }
}
