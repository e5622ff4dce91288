using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using JaldeDex;

namespace TellaTia
{
    /// <summary>
    /// Streaming analyser of the 256 Hz headband signals: one report a second (movement, nasal ranges) and one
    /// 30 s epoch at a time (movement, EEG spectral peaks, eye movements, REM and SWS decisions).
    /// </summary>
    public class OnlineMath
    {
        public const int fs = 256;
        public const int epochSamples = 30 * fs;
        public const double bin_hz = 0.25;          // spectra: 4 s windows
        public const double nrem_peak_from_hz = 11, nrem_peak_to_hz = 16;   // spindle band
        public const double min_peak_height = 0.5;  // natural log of the power above the background line
        public const double still_dxyz = 1.0;       // sum of the per-second accelerometer ranges (g) in a still epoch
        public const double eye_movement_uv = 50;   // L-R range of an eye movement second
        public const int min_eye_movement_seconds = 3;

        public delegate void StringHandler(string logstr);
        public event StringHandler log;
        public event Recorder.EpochHandler NewEpochReceived;
        public event Recorder.SecondHandler NewSecondReceived;

        public int epochn;
        public bool rem_detection_enabled;
        public bool sws_detection_enabled;
        public SWSProfile swsProfile;
        public double nasal_range_l;
        public double nasal_range_r;
        public REMDetector rem = new REMDetector();

        double[] eegr = new double[epochSamples], eegl = new double[epochSamples];
        double[] x = new double[epochSamples], y = new double[epochSamples], z = new double[epochSamples];
        double[] nasl = new double[fs], nasr = new double[fs];
        int n;
        int secpos;
        double epoch_dxyz;

        public void Restart()
        {
            n = 0;
            secpos = 0;
            epochn = 0;
            epoch_dxyz = 0;
        }

        public bool DataIn(double eegr, double eegl, double x, double y, double z, double nasal_l, double nasal_r, double nasal_v)
        {
            this.eegr[n] = eegr; this.eegl[n] = eegl;
            this.x[n] = x; this.y[n] = y; this.z[n] = z;
            nasl[n % fs] = nasal_l; nasr[n % fs] = nasal_r;
            n++;

            if (n % fs != 0)
                return false;

            int s = n - fs;
            double dx = Range(this.x, s), dy = Range(this.y, s), dz = Range(this.z, s);
            epoch_dxyz += dx + dy + dz;
            nasal_range_l = nasl.Max() - nasl.Min();
            nasal_range_r = nasr.Max() - nasr.Min();
            secpos++;
            if (NewSecondReceived != null)
                NewSecondReceived(secpos, dx, dy, dz, nasal_range_l, nasal_range_r);

            if (n == epochSamples)
            {
                n = 0;
                epochn++;
                EpochData ed = AnalyzeEpoch();
                epoch_dxyz = 0;
                if (log != null)
                    log("epoch " + ed.epochN + (ed.isREM ? " REM" : "") + (ed.NREMPeak ? " NREM peak" : "") + " dXYZ " + ed.dXYZ.ToString("0.00"));
                if (NewEpochReceived != null)
                    NewEpochReceived(ed);
            }
            return true;
        }

        static double Range(double[] a, int start)
        {
            var seg = new ArraySegment<double>(a, start, fs);
            return seg.Max() - seg.Min();
        }

        EpochData AnalyzeEpoch()
        {
            EpochData ed = new EpochData();
            ed.epochN = epochn;
            ed.e_eegr = (double[])eegr.Clone();
            ed.e_eegl = (double[])eegl.Clone();
            ed.e_x = (double[])x.Clone();
            ed.e_y = (double[])y.Clone();
            ed.e_z = (double[])z.Clone();
            ed.dXYZ = epoch_dxyz;
            ed.SWSProfileResult = -1;

            double[] spectrum = LogSpectrum(Misc.divide(Misc.add(ed.e_eegl, ed.e_eegr), 2));
            List<Peak> peaks = SpectralPeaks(spectrum);
            foreach (Peak p in peaks)
            {
                double hz = p.xpos * bin_hz;
                if (hz >= nrem_peak_from_hz && hz <= nrem_peak_to_hz && p.peakHeight > ed.NREMPeakHeight)
                {
                    ed.NREMPeak = true;
                    ed.NREMPeakHeight = p.peakHeight;
                }
            }

            if (rem_detection_enabled)
                ed.isREM = rem.IsREM(epochn, peaks, ed.NREMPeak, ed.dXYZ < still_dxyz, EyeMovementSeconds(ed.e_eegl, ed.e_eegr));

            if (sws_detection_enabled && swsProfile != null)
            {
                double[] profile = Arrays.SubArray(spectrum, 0, swsProfile.sws_profiles[0].Length);
                double sws = swsProfile.sws_profiles.Max(p => Correlation.MyCorrCoef(profile, p));
                double nsws = swsProfile.nsws_profiles.Count > 0 ? swsProfile.nsws_profiles.Max(p => Correlation.MyCorrCoef(profile, p)) : -1;
                ed.SWSProfileResult = (sws >= swsProfile.threshold1 && sws > nsws) ? 1 : 0;
                ed.SWSProfileConfidence = Math.Abs(sws - nsws) >= swsProfile.threshold2;
            }
            return ed;
        }

        /// <summary>Natural log of the mean power of 4 s Hamming windows every 2 s, 0.25 Hz a bin from 0 Hz.</summary>
        public static double[] LogSpectrum(double[] sig)
        {
            const int w = 4 * fs;
            double[] hamming = FFT.hamming_periodic(w);
            double[] power = new double[w / 2 + 1];
            int windows = 0;
            for (int s = 0; s + w <= sig.Length; s += w / 2, windows++)
            {
                double[] seg = Misc.multiply(Misc.CenterAtZero(Arrays.SubArray(sig, s, w)), hamming);
                double[] mag = FFT.Abs(FFT.real_fft(seg));
                for (int i = 0; i < power.Length; i++)
                    power[i] += mag[i] * mag[i];
            }
            for (int i = 0; i < power.Length; i++)
                power[i] = Math.Log(power[i] / windows + 1e-12);
            return power;
        }

        /// <summary>Peaks of the 5-19 Hz log spectrum above its background line, fitted one after another with Misc.FitPeaks.</summary>
        public static List<Peak> SpectralPeaks(double[] logSpectrum)
        {
            int from = (int)(5 / bin_hz), to = (int)(19 / bin_hz);
            double[] c = Arrays.SubArray(logSpectrum, from, to - from + 1);
            double[] line = Misc.linspace(c[0], c[c.Length - 1], c.Length);
            c = Misc.subtract(c, line);
            Misc.ZeroBelow(ref c, 0);

            List<Peak> peaks = new List<Peak>();
            for (int i = 0; i < 3 && Misc.GetSignalMax(c) > min_peak_height; i++)
            {
                FitPeakResult fit = Misc.FitPeaks(c);
                if (fit.peak.peakHeight <= min_peak_height)
                    break;
                fit.peak.xpos += from;
                peaks.Add(fit.peak);
                int hw = Math.Max(2, (int)fit.peak.width);
                for (int j = Math.Max(0, fit.peak.xpos - from - hw); j <= Math.Min(c.Length - 1, fit.peak.xpos - from + hw); j++)
                    c[j] = 0;
            }
            return peaks;
        }

        /// <summary>Seconds in which the left and right EEG below 8 Hz move apart (eye movements: opposite polarity).</summary>
        public static int EyeMovementSeconds(double[] eegl, double[] eegr)
        {
            double[] l = FilterBuilder.ProcessZeroPhase(FilterBuilder.LPF_8(), eegl);
            double[] r = FilterBuilder.ProcessZeroPhase(FilterBuilder.LPF_8(), eegr);
            int seconds = 0;
            for (int s = 0; s + fs <= l.Length; s += fs)
            {
                double[] ls = Arrays.SubArray(l, s, fs), rs = Arrays.SubArray(r, s, fs);
                if (Correlation.MyCorrCoef(ls, rs) < -0.5 && Misc.GetSignalHeight(Misc.subtract(ls, rs)) > eye_movement_uv)
                    seconds++;
            }
            return seconds;
        }
    }

    /// <summary>
    /// REM decision of an epoch. Night mode: a still epoch with eye movements and no spindle peak is REM, and its
    /// spectral peaks are kept as the sleeper's REM reference (QuickPhenotype.bin). Nap mode: a still epoch without a
    /// spindle peak is REM when one of its spectral peaks lies within 1 Hz of a loaded reference peak.
    /// </summary>
    public class REMDetector
    {
        public List<Peak> REM_referencePeaks = new List<Peak>();
        public bool napMode;
        public int minEpochs;

        public void SetNapMode(bool nap, int minEpochs)
        {
            napMode = nap;
            this.minEpochs = minEpochs;
        }

        public bool LoadRemPeaks(string file)
        {
            try
            {
                using (Stream stream = File.OpenRead(file))
                    REM_referencePeaks = (List<Peak>)new BinaryFormatter { Binder = new ProfileBinder(typeof(List<Peak>), typeof(Peak)) }.Deserialize(stream);
                return REM_referencePeaks.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsREM(int epochN, List<Peak> peaks, bool nremPeak, bool still, int eyeMovementSeconds)
        {
            if (epochN < minEpochs || nremPeak || !still)
                return false;

            if (napMode)
                return peaks.Any(p => REM_referencePeaks.Any(r => Math.Abs(r.xpos - p.xpos) * OnlineMath.bin_hz <= 1));

            if (eyeMovementSeconds < OnlineMath.min_eye_movement_seconds)
                return false;
            REM_referencePeaks.AddRange(peaks);
            return true;
        }
    }
}
