using System;
using System.Linq;
using System.Numerics;
using NWaves.Filters.Base;
using Butter = NWaves.Filters.Butterworth;

namespace JaldeDex
{
    /// <summary>The suite's IIR filter bank at 256 Hz: Butterworth designs named by their band (BPF band-pass, BSF band-stop, LPF/HPF).</summary>
    public static class FilterBuilder
    {
        const double fs = constants.fs;
        const int order = 2;

        static FilterWeights Weights(TransferFunction tf) => new FilterWeights { b = tf.Numerator, a = tf.Denominator };
        static FilterWeights BPF(double f1, double f2)
        {
            var fw = Weights(new Butter.BandPassFilter(f1 / fs, f2 / fs, order).Tf);
            // NWaves' numerator comes out high: scale it to gain 1 at the centre, the geometric mean of the prewarped edges
            double w = 2 * Math.Atan(Math.Sqrt(Math.Tan(Math.PI * f1 / fs) * Math.Tan(Math.PI * f2 / fs)));
            double gain = Gain(fw.b, w) / Gain(fw.a, w);
            fw.b = fw.b.Select(v => v / gain).ToArray();
            return fw;
        }

        static double Gain(double[] c, double w) => Complex.Abs(c.Select((v, k) => v * Complex.Exp(new Complex(0, -w * k))).Aggregate(Complex.Zero, (s, v) => s + v));
        static FilterWeights BSF(double f1, double f2) => Weights(new Butter.BandStopFilter(f1 / fs, f2 / fs, order).Tf);
        static FilterWeights LPF(double f) => Weights(new Butter.LowPassFilter(f / fs, order).Tf);
        static FilterWeights HPF(double f) => Weights(new Butter.HighPassFilter(f / fs, order).Tf);

        public static FilterWeights BPF_0_1to0_8() => BPF(0.1, 0.8);
        public static FilterWeights BPF_0_1to6_0() => BPF(0.1, 6.0);
        public static FilterWeights BPF_0_1to20_0() => BPF(0.1, 20.0);
        public static FilterWeights BPF_0_1to40_0() => BPF(0.1, 40.0);
        public static FilterWeights BPF_0_1to60_0() => BPF(0.1, 60.0);
        public static FilterWeights BPF_0_5to10() => BPF(0.5, 10.0);
        public static FilterWeights BPF_0_5to30_0() => BPF(0.5, 30.0);
        public static FilterWeights BPF_1to2() => BPF(1, 2);
        public static FilterWeights BPF_1to10_0() => BPF(1, 10);
        public static FilterWeights BPF_2to4() => BPF(2, 4);
        public static FilterWeights BPF_35to45() => BPF(35, 45);
        public static FilterWeights BPF_40to50() => BPF(40, 50);
        public static FilterWeights BSF_7_9to8_1() => BSF(7.9, 8.1);
        public static FilterWeights BSF_15_9to16_1() => BSF(15.9, 16.1);
        public static FilterWeights BSF_23_9to24_1() => BSF(23.9, 24.1);
        public static FilterWeights BSF_31_9to32_1() => BSF(31.9, 32.1);
        public static FilterWeights BSF_48to52() => BSF(48, 52);
        public static FilterWeights BSF_58to62() => BSF(58, 62);
        public static FilterWeights BSF_83to86() => BSF(83, 86);
        public static FilterWeights LPF_0_1() => LPF(0.1);
        public static FilterWeights LPF_0_5() => LPF(0.5);
        public static FilterWeights LPF_1() => LPF(1);
        public static FilterWeights LPF_8() => LPF(8);
        public static FilterWeights LPF_40() => LPF(40);
        public static FilterWeights HPF_0_2() => HPF(0.2);
        public static FilterWeights HPF_70() => HPF(70);

        /// <summary>Moving average of n samples.</summary>
        public static FilterWeights SmoothingFilter(int n) => new FilterWeights { b = Enumerable.Repeat(1.0 / n, n).ToArray(), a = new[] { 1.0 } };

        /// <summary>Causal filter (MATLAB filter), zero initial state.</summary>
        public static double[] Process(FilterWeights fw, double[] x) => Filter(fw, x, 0);

        /// <summary>Forward-backward filter (MATLAB filtfilt): odd reflection of 3 * order samples at each end, steady-state initial conditions.</summary>
        public static double[] ProcessZeroPhase(FilterWeights fw, double[] x)
        {
            int n = x.Length;
            if (n == 0) return new double[0];
            int pad = Math.Min(3 * (Math.Max(fw.a.Length, fw.b.Length) - 1), n - 1);
            var xp = new double[n + 2 * pad];
            for (int i = 0; i < pad; i++)
            {
                xp[i] = 2 * x[0] - x[pad - i];
                xp[n + pad + i] = 2 * x[n - 1] - x[n - 2 - i];
            }
            Array.Copy(x, 0, xp, pad, n);
            var y = Filter(fw, xp, xp[0]);
            Array.Reverse(y);
            y = Filter(fw, y, y[0]);
            Array.Reverse(y);
            var ret = new double[n];
            Array.Copy(y, pad, ret, 0, n);
            return ret;
        }

        /// <summary>Second-order Butterworth low-pass with cutoff in Hz, dt the sample period; filters data in place.</summary>
        public static void Butterworth(double[] data, double dt, double cutoff)
        {
            var y = Process(Weights(new Butter.LowPassFilter(cutoff * dt, 2).Tf), data);
            Array.Copy(y, data, data.Length);
        }

        // direct form II transposed; the state starts at the unit-step steady state times x0
        static double[] Filter(FilterWeights fw, double[] x, double x0)
        {
            int n = Math.Max(fw.a.Length, fw.b.Length);
            var b = new double[n];
            var a = new double[n];
            for (int i = 0; i < fw.b.Length; i++) b[i] = fw.b[i] / fw.a[0];
            for (int i = 0; i < fw.a.Length; i++) a[i] = fw.a[i] / fw.a[0];
            var z = new double[n];
            double g = b.Sum() / a.Sum();
            for (int i = n - 2; i >= 0; i--) z[i] = b[i + 1] - a[i + 1] * g + z[i + 1];
            for (int i = 0; i < n; i++) z[i] *= x0;
            var y = new double[x.Length];
            for (int k = 0; k < x.Length; k++)
            {
                y[k] = b[0] * x[k] + z[0];
                for (int i = 0; i < n - 2; i++) z[i] = b[i + 1] * x[k] + z[i + 1] - a[i + 1] * y[k];
                if (n > 1) z[n - 2] = b[n - 1] * x[k] - a[n - 1] * y[k];
            }
            return y;
        }
    }
}
