using System;
using System.Collections.Generic;
using System.Linq;
using JaldeDex;

namespace BrimeZo
{
    /// <summary>
    /// Apnea events of an airflow signal: band-passed FromHz-ToHz, its peak-to-peak envelope over WinSeconds windows
    /// every StepSeconds; a window dips when its envelope is below (1 - DipBy) times the night's median envelope and the
    /// acceleration range in it stays within AccelThreshold. Consecutive dipping windows lasting at least MinLen seconds
    /// make one event. No events are scored when the median envelope is below Threshold.
    /// </summary>
    public static class ApneaDetection
    {
        /// <summary>Events as {start second, end second}.</summary>
        public static List<double[]> Detect(float[] airflow, float sps, float[][] accel, float accelSps, ApneaDetectorSettings s)
        {
            double[] low = Misc.FloatToDouble(airflow), high = Misc.FloatToDouble(airflow);
            FilterBuilder.Butterworth(low, 1.0 / sps, s.ToHz);
            FilterBuilder.Butterworth(high, 1.0 / sps, s.FromHz);
            double[] band = Misc.subtract(low, high);

            int win = (int)(s.WinSeconds * sps);
            var starts = new List<double>();
            var envelope = new List<double>();
            for (double t = 0; s.StepSeconds > 0 && (int)(t * sps) + win <= band.Length; t += s.StepSeconds)
            {
                starts.Add(t);
                envelope.Add(Misc.GetSignalHeight(band, (int)(t * sps), (int)(t * sps) + win - 1));
            }
            var events = new List<double[]>();
            if (envelope.Count == 0)
                return events;
            double baseline = Misc.median(envelope.ToArray());
            if (baseline < s.Threshold)
                return events;

            double[] current = null;
            for (int k = 0; k < starts.Count; k++)
            {
                bool dip = envelope[k] < baseline * (1 - s.DipBy) && !Moving(accel, accelSps, starts[k], s.WinSeconds, s.AccelThreshold);
                if (dip && current == null)
                    current = new[] { starts[k], starts[k] + s.WinSeconds };
                else if (dip)
                    current[1] = starts[k] + s.WinSeconds;
                if ((!dip || k == starts.Count - 1) && current != null)
                {
                    if (current[1] - current[0] >= s.MinLen)
                        events.Add(current);
                    current = null;
                }
            }
            return events;
        }

        static bool Moving(float[][] accel, float accelSps, double start, double seconds, double threshold)
        {
            int a = (int)(start * accelSps), b = (int)((start + seconds) * accelSps);
            foreach (float[] axis in accel)
            {
                int end = Math.Min(b, axis.Length);
                if (end <= a)
                    continue;
                var seg = new ArraySegment<float>(axis, a, end - a);
                if (seg.Max() - seg.Min() > threshold)
                    return true;
            }
            return false;
        }
    }
}
