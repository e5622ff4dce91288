/*
 * Turns paired Red and IR sample streams, taken as 50 Hz, into beat positions and per-beat BPM,
 * HRV and SpO2. Each channel is max-filtered, averaged over three samples and high-passed without
 * phase shift by a forward-backward IIR filter. A fixed template at three lengths is
 * cross-correlated with both high-passed channels. Per sample, the lower channel score is kept,
 * clipped at zero and squared, and the best scale wins, giving a confidence trace. Peaks of that
 * trace at least 25 samples apart are beats, and those under 0.7 mark intervals to skip. The
 * builders then fill one raw value per interval and length-n arrays ramped between beats.
 */
using System;
using System.Linq;

/// <summary>
/// Pure-computation pipeline: filter -> multi-scale NCC peaks -> BPM / HRV / SpO2.
/// </summary>
public static class PpgProcessor
{
    /// <summary>
    /// Converts sample distances into seconds for BPM, HRV and the seconds vector; the high-pass
    /// coefficients below are given for the same rate.
    /// </summary>
    private const double Fs = 50.0;
    private const double HpfCutoff = 0.5;
    private const int MaxFiltWidth = 3;
    private const int SmoothWidth = 4;
    /// <summary>
    /// Compared against the squared, lower-of-two-channels correlation, so a peak passes only when
    /// both channels correlate above about 0.837 (0.837² ≈ 0.70).
    /// </summary>
    private const double ConfidenceThreshold = 0.7;
    /// <summary>
    /// 25 samples at 50 Hz is 0.5 s, so BPM from two adjacent kept peaks is at most 60 / 0.5 = 120.
    /// </summary>
    private const int MinPeakDistance = 25;
    /// <summary>
    /// Number of beat intervals per HRV value, giving four successive differences.
    /// </summary>
    private const int HrvWindow = 5;

    /// <summary>
    /// Template stretch factors; with the 91-entry template they give lengths 73, 91 and 109.
    /// </summary>
    private static readonly double[] Scales = { 0.8, 1.0, 1.2 };

    /// <summary>
    /// Template correlated against both channels; Interp1Linear resamples it once per entry in
    /// Scales.
    /// </summary>
    private static readonly double[] KBase =
    {
        -0.335700444105192, -0.581789398470586, -0.803070513008434, -0.953501197296496,
        -1.06529235246402, -1.13613056274986, -1.2074320763223, -1.27227929318807,
        -1.33065887509536, -1.34803317228436, -1.3589116849715, -1.30343834572013,
        -1.24374079107119, -1.15908907241669, -1.05176872248286, -0.990810955622595,
        -0.849611696372547, -0.766249176884681, -0.644039430364188, -0.482964978613436,
        -0.322135186022423, -0.163833913257392, -0.10240848546874, 0.0416827128494269,
        0.180997054476198, 0.278726731032743, 0.401635219877946, 0.556644500425331,
        0.723057234436501, 0.831842429755804, 0.998095763774955, 1.14588073457739,
        1.34426044242046, 1.44824986374791, 1.62357784027398, 1.69763930139773,
        1.74409854573829, 1.71923835944402, 1.69442037663651, 1.58449771954581,
        1.40329124695095, 1.09787524230772, 0.778736205829302, 0.404455345095987,
        -0.0433707318602871, -0.392114083494572, -0.676290094556352, -0.831446270608676,
        -0.986463855446662, -1.07919263774532, -1.10272081066885, -1.12608922804546,
        -1.14929134005419, -1.17232079379943, -1.21128251584661, -1.25005933813422,
        -1.30245483941635, -1.26028852449674, -1.14887204395875, -0.940580561126542,
        -0.791916274245831, -0.71207975759916, -0.650430282361581, -0.606962017580097,
        -0.48270081334232, -0.342085199863195, -0.122966319322512, 0.0158523237251319,
        0.150329248520764, 0.259756360133409, 0.369457395102336, 0.435708534644146,
        0.539071781414126, 0.693363176195363, 0.831843274863602, 0.933804481272222,
        1.05449169426971, 1.19851498648778, 1.28992897171218, 1.34945507471684,
        1.37019580259304, 1.39128556740966, 1.37590654856672, 1.36089191545091,
        1.22426547869134, 1.04889257940413, 0.800257818558271, 0.52440162669698,
        0.26276153591512, -0.0675103653396607, -0.256960023772338
    };

    /// <param name="r">Red channel.</param>
    /// <param name="ir">Infrared channel.</param>
    public static Result Process(double[] r, double[] ir)
    {
        // Inputs must be non-null and of equal length. FiltFilt also reads x[15] and x[Length −
        // 16], so fewer than 16 samples ends in an IndexOutOfRangeException.
        if (r == null) throw new ArgumentNullException(nameof(r));
        if (ir == null) throw new ArgumentNullException(nameof(ir));
        if (r.Length != ir.Length) throw new ArgumentException("R and IR must be the same length.");

        int n = r.Length;

        // hR and hIR are kept after smoothing because BuildSpo2 takes its DC means from them,
        // while the high-passed copies supply the AC swings.
        double[] hR = MaxFilt(r, MaxFiltWidth);
        double[] hIR = MaxFilt(ir, MaxFiltWidth);

        hR = Smooth(hR, SmoothWidth);
        hIR = Smooth(hIR, SmoothWidth);

        double[] hpR = Hpf0550(hR);
        double[] hpIR = Hpf0550(hIR);

        double[] conf = MultiScaleNcc(hpIR, hpR, KBase, Scales, n);

        // The same trace is searched twice; peaks found without the threshold but absent from the
        // thresholded list become badLocs, and any interval containing one is excluded later.
        int[] locsAll = FindPeaks(conf, MinPeakDistance, 0.0);
        int[] locsGood = FindPeaks(conf, MinPeakDistance, ConfidenceThreshold);
        int[] badLocs = SetDiff(locsAll, locsGood);
        // ggg refers to the same array as locsGood, not a copy.
        int[] ggg = locsGood;

        // With fewer than two good peaks there is no interval: the full arrays are all NaN, the
        // raw arrays are empty and SecondsRaw stays null.
        if (ggg.Length < 2)
            return new Result
            {
                BpmFull = Fill(n, double.NaN),
                HrvFull = Fill(n, double.NaN),
                Spo2Full = Fill(n, double.NaN),
                PeakLocs = new int[0],
                Confidence = conf,
                BpmRaw = new double[0],
                HrvRaw = new double[0],
                Spo2Raw = new double[0]
            };

        BuildBpm(ggg, badLocs, n, out double[] bpmFull, out double[] bpmRaw);
        BuildHrv(ggg, badLocs, n, out double[] hrvFull, out double[] hrvRaw);
        double[] secRaw = BuildSeconds(ggg);
        BuildSpo2(ggg, badLocs, hpR, hpIR, hR, hIR, n, out double[] spo2Full, out double[] spo2Raw);

        return new Result
        {
            BpmFull = bpmFull,
            HrvFull = hrvFull,
            Spo2Full = spo2Full,
            PeakLocs = ggg,
            Confidence = conf,
            BpmRaw = bpmRaw,
            HrvRaw = hrvRaw,
            Spo2Raw = spo2Raw,
            SecondsRaw = secRaw
        };
    }

    // --- MATLAB: max_filt ---------------------------------------------------
    private static double[] MaxFilt(double[] x, int w)
    {
        int n = x.Length;
        // w = 3 gives half = 1, so each output is the max over i−1..i+1 clipped at the ends: {1,
        // 5, 2, 0} becomes {5, 5, 5, 2}.
        int half = (w - 1) / 2;
        var o = new double[n];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(n - 1, i + half);
            double m = x[lo];
            for (int j = lo + 1; j <= hi; j++)
                if (x[j] > m) m = x[j];
            o[i] = m;
        }
        return o;
    }

    // --- MATLAB: smooth (width 4, centre aligned; an even width spans one less) ---
    private static double[] Smooth(double[] x, int w)
    {
        int n = x.Length;
        var o = new double[n];
        // With w = 4, half is 1, so the window holds three samples and fewer at the ends: {3, 6,
        // 9} becomes {4.5, 6, 7.5}.
        int half = (w - 1) / 2;
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(n - 1, i + half);
            double s = 0.0;
            for (int j = lo; j <= hi; j++) s += x[j];
            o[i] = s / (hi - lo + 1);
        }
        return o;
    }

    // --- Hpf, Fc=0.5, Fs=50, Order=5 ----------------------------------------
    private static readonly double[] NumB = { 0.903314275335156, -4.51657137667578,
                                             9.03314275335156, -9.03314275335156,
                                             4.51657137667578, -0.903314275335156 };
    private static readonly double[] DenA = { 1.0, -4.79668159981781,
                                             9.20724237509201, -8.84036968250099,
                                             4.24578647328992, -0.815976680024278 };

    private static double[] Hpf0550(double[] x)
    {
        return FiltFilt(NumB, DenA, x);
    }

    private static double[] FiltFilt(double[] b, double[] a, double[] x)
    {
        // Pads 15 samples at each end by odd reflection about the end sample, padded[i] = 2·x[0] −
        // x[15 − i], so the filter sees a continued trend instead of a jump.
        const int pad = 15;
        double[] zi = ComputeZi(b, a);

        double[] padded = new double[x.Length + 2 * pad];
        for (int i = 0; i < pad; i++)
            padded[i] = 2.0 * x[0] - x[pad - i];
        for (int i = 0; i < x.Length; i++)
            padded[i + pad] = x[i];
        for (int i = 0; i < pad; i++)
            padded[x.Length + pad + i] = 2.0 * x[x.Length - 1] - x[x.Length - 2 - i];

        double[] si = new double[zi.Length];
        // The steady-state vector scaled by the first input starts the filter as if that value had
        // always been present, which damps the start-up transient.
        for (int i = 0; i < zi.Length; i++) si[i] = zi[i] * padded[0];
        double[] y1 = IirFilter(b, a, padded, si);
        // Filtering the reversed output again and reversing back cancels the phase shift and
        // applies the filter's magnitude response twice.
        Array.Reverse(y1);

        for (int i = 0; i < zi.Length; i++) si[i] = zi[i] * y1[0];
        double[] y2 = IirFilter(b, a, y1, si);
        Array.Reverse(y2);

        double[] result = new double[x.Length];
        // Drops the 15 padding samples at each end so the result lines up with x.
        for (int i = 0; i < x.Length; i++)
            result[i] = y2[i + pad];
        return result;
    }

    /// <summary>
    /// Transposed direct-form II with a[0] taken as 1. The state length is 5, so b and a need six
    /// entries each. zi is cloned so the caller's vector survives for the second pass.
    /// </summary>
    private static double[] IirFilter(double[] b, double[] a, double[] x, double[] zi)
    {
        int nfilt = zi.Length;
        var y = new double[x.Length];
        var state = (double[])zi.Clone();

        for (int i = 0; i < x.Length; i++)
        {
            y[i] = b[0] * x[i] + state[0];
            for (int k = 0; k < nfilt - 1; k++)
                state[k] = b[k + 1] * x[i] - a[k + 1] * y[i] + state[k + 1];
            state[nfilt - 1] = b[nfilt] * x[i] - a[nfilt] * y[i];
        }
        return y;
    }

    /// <summary>MATLAB filtfilt initial conditions (steady-state assumption).</summary>
    private static double[] ComputeZi(double[] b, double[] a)
    {
        // Order fixed at 5. Solves (I − companion(a))·z = b[1..5] − b[0]·a[1..5], whose solution
        // is the filter state for a constant unit input.
        int n = 5;
        var A = new double[n, n];
        A[0, 0] = 1.0 + a[1];
        for (int i = 1; i < n; i++) A[i, 0] = a[i + 1];
        for (int i = 1; i < n; i++) A[i, i] = 1.0;
        for (int i = 0; i < n - 1; i++) A[i, i + 1] = -1.0;

        var rhs = new double[n];
        for (int i = 0; i < n; i++) rhs[i] = b[i + 1] - b[0] * a[i + 1];

        var work = (double[,])A.Clone();
        var vec = (double[])rhs.Clone();

        // Gaussian elimination with partial pivoting: each column's largest-magnitude row is
        // swapped up before eliminating below it.
        for (int col = 0; col < n; col++)
        {
            int maxR = col;
            for (int row = col + 1; row < n; row++)
                if (Math.Abs(work[row, col]) > Math.Abs(work[maxR, col])) maxR = row;
            for (int c = 0; c < n; c++)
            {
                double tmp = work[col, c]; work[col, c] = work[maxR, c]; work[maxR, c] = tmp;
            }
            double tmpv = vec[col]; vec[col] = vec[maxR]; vec[maxR] = tmpv;

            for (int row = col + 1; row < n; row++)
            {
                double factor = work[row, col] / work[col, col];
                for (int c = col; c < n; c++) work[row, c] -= factor * work[col, c];
                vec[row] -= factor * vec[col];
            }
        }

        var z = new double[n];
        // Back substitution on the upper-triangular system left by elimination.
        for (int row = n - 1; row >= 0; row--)
        {
            z[row] = vec[row];
            for (int c = row + 1; c < n; c++) z[row] -= work[row, c] * z[c];
            z[row] /= work[row, row];
        }
        return z;
    }

    // --- MATLAB: normxcorr1d (shifted inputs) --------------------------------
    /// <returns>Length = x.Length + t.Length - 1 (MATLAB 'full').</returns>
    private static double[] NormXCorr1D(double[] t, double[] x)
    {
        // Output i scores the template against x[i − tLen + 1 .. i], with positions outside x
        // counted as zero.
        int tLen = t.Length;
        int xLen = x.Length;
        int outLen = xLen + tLen - 1;

        // Both inputs are shifted to be non-negative; inside x a constant offset cancels in the
        // normalised score, so the shift only matters in windows that overlap the zero padding.
        double[] tS = ShiftData(t);
        double[] xS = ShiftData(x);

        double tMean = tS.Average();
        double tSumDev = Math.Sqrt(tS.Sum(v => (v - tMean) * (v - tMean)));
        // A constant template has zero deviation, so every score would divide by zero; all zeros
        // are returned instead.
        if (tSumDev == 0.0)
            return new double[outLen];

        double tSum = tS.Sum();

        // Prefix sums over x with tLen zeros on each side let each window's sum and sum of squares
        // come from two lookups instead of tLen additions.
        int padLen = x.Length + 2 * t.Length;
        double[] csExt = new double[padLen + 1];
        double[] csSq = new double[padLen + 1];
        for (int i = 0; i < padLen; i++)
        {
            double v = (i >= t.Length && i < t.Length + x.Length) ? xS[i - t.Length] : 0.0;
            if (i == 0) { csExt[0] = v; csSq[0] = v * v; }
            else { csExt[i] = csExt[i - 1] + v; csSq[i] = csSq[i - 1] + v * v; }
        }

        var xSum = new double[outLen];
        var xSqSum = new double[outLen];
        for (int i = 0; i < outLen; i++)
        {
            // csExt is an inclusive prefix sum, so the difference covers padded positions
            // i+1..i+tLen, which is exactly x[i − tLen + 1 .. i].
            xSum[i] = csExt[i + tLen] - csExt[i];
            xSqSum[i] = csSq[i + tLen] - csSq[i];
        }

        var numCross = new double[outLen];
        // Direct O(tLen·xLen) correlation: indexing the template in reverse turns convolution into
        // cross-correlation.
        for (int k = 0; k < tLen; k++)
            for (int m = 0; m < x.Length; m++)
                numCross[k + m] += tS[tLen - 1 - k] * xS[m];

        var denom = new double[outLen];
        double denomMax = 0.0;
        for (int i = 0; i < outLen; i++)
        {
            // tLen times the window's variance; rounding can push it slightly below zero, so it is
            // clamped before the square root.
            double var = xSqSum[i] - xSum[i] * xSum[i] / tLen;
            if (var < 0.0) var = 0.0;
            denom[i] = tSumDev * Math.Sqrt(var);
            if (denom[i] > denomMax) denomMax = denom[i];
        }

        // Windows whose denominator is at most sqrt(denomMax·2⁻⁵²) are nearly flat and keep a
        // score of 0.
        double tol = Math.Sqrt(denomMax * Math.Pow(2, -52));
        var result = new double[outLen];
        for (int i = 0; i < outLen; i++)
        {
            if (denom[i] <= tol) continue;
            double numer = numCross[i] - xSum[i] * tSum / tLen;
            double z = numer / denom[i];
            double absZ = Math.Abs(z);
            // Scores whose magnitude exceeds 1 by more than sqrt(2⁻⁵²) ≈ 1.5e-8 are treated as
            // numerical noise and left at 0.
            if (!(absZ - 1.0 <= Math.Sqrt(Math.Pow(2, -52)))) continue;
            result[i] = z;
        }
        return result;
    }

    /// <summary>MATLAB normxcorr1d shiftData: add -min if min is negative, else unchanged.</summary>
    private static double[] ShiftData(double[] a)
    {
        // For an empty array min stays at MaxValue, which is not negative, so nothing is shifted.
        double min = double.MaxValue;
        foreach (double v in a)
            if (v < min) min = v;

        var o = new double[a.Length];
        double c = min < 0.0 ? -min : 0.0;
        for (int i = 0; i < a.Length; i++) o[i] = a[i] + c;
        return o;
    }

    // --- MATLAB conv(a, b, 'full') -------------------------------------------
    private static double[] Conv1DFull(double[] a, double[] b)
    {
        var o = new double[a.Length + b.Length - 1];
        for (int i = 0; i < a.Length; i++)
            for (int j = 0; j < b.Length; j++)
                o[i + j] += a[i] * b[j];
        return o;
    }

    // --- MATLAB: multi-scale NCC -------------------------------------------
    private static double[] MultiScaleNcc(double[] signalA, double[] signalB,
                                          double[] kBase, double[] scales, int n)
    {
        // conf starts at zero, so each sample ends with the best score over all scales, and
        // negative correlations never lower it.
        var conf = new double[n];
        for (int s = 0; s < scales.Length; s++)
        {
            // Rounds half away from zero: 91 × 0.8 = 72.8 gives 73 and 91 × 1.2 = 109.2 gives 109.
            int newLen = (int)Math.Round(kBase.Length * scales[s], MidpointRounding.AwayFromZero);
            double[] K = Interp1Linear(kBase, newLen);

            double[] confA = NormXCorr1D(K, signalA);
            double[] confB = NormXCorr1D(K, signalB);

            // For lengths 73, 91 and 109 the offset is 36, 45 and 54, which is (newLen − 1) / 2,
            // so conf[i] scores the template centred on sample i.
            int off = (int)Math.Round(newLen / 2.0, MidpointRounding.AwayFromZero) - 1;
            for (int i = 0; i < signalA.Length; i++)
            {
                // The weaker channel decides, and the result is clipped at zero and squared:
                // scores 0.9 and 0.95 give 0.81, while a negative score gives 0.
                double c = Math.Min(confA[i + off], confB[i + off]);
                if (c < 0.0) c = 0.0;
                c = c * c;
                if (c > conf[i]) conf[i] = c;
            }
        }
        return conf;
    }

    /// <summary>MATLAB interp1(xq, src, 'linear') with xq = 1:(len-1)/(newLen-1):len.</summary>
    private static double[] Interp1Linear(double[] src, int newLen)
    {
        var o = new double[newLen];
        // Maps output index i onto source position i·scale. For 91 → 73, scale is 90 / 72 = 1.25,
        // so i = 1 blends 0.75·src[1] and 0.25·src[2]. The last index lands on 90, where hi is
        // clamped.
        double scale = (src.Length - 1) / (double)(newLen - 1);
        for (int i = 0; i < newLen; i++)
        {
            double xs = i * scale;
            int lo = (int)xs;
            int hi = lo + 1 < src.Length ? lo + 1 : src.Length - 1;
            double w = xs - lo;
            o[i] = src[lo] * (1.0 - w) + src[hi] * w;
        }
        return o;
    }

    // --- MATLAB: peak candidates --------------------------------------------
    private static int[] FindPeaks(double[] x, int minDist, double minHeight)
    {
        // A peak must be strictly above its left neighbour, not below its right one, and at least
        // minHeight. On a plateau the first sample wins, and the two end samples can never
        // qualify.
        int n = x.Length;
        var idx = new System.Collections.Generic.List<int>();
        for (int i = 1; i < n - 1; i++)
        {
            if (x[i] <= x[i - 1] || x[i] < x[i + 1] || x[i] < minHeight) continue;
            // A candidate closer than minDist to the last kept peak replaces it only if higher, so
            // consecutive kept peaks are always at least minDist apart.
            if (idx.Count == 0 || (i - idx[idx.Count - 1]) >= minDist)
            {
                idx.Add(i);
            }
            else if (x[i] > x[idx[idx.Count - 1]])
            {
                idx[idx.Count - 1] = i;
            }
        }
        return idx.ToArray();
    }

    // --- MATLAB bpm section -------------------------------------------------
    /// <summary>Builds bpmFull and bpmRaw.</summary>
    private static void BuildBpm(int[] ggg, int[] badLocs, int n,
                                 out double[] bpmFull, out double[] bpmRaw)
    {
        // A raw value is stored for every interval, bad ones included: 40 samples is 0.8 s, which
        // gives 75 BPM.
        bpmFull = Fill(n, double.NaN);
        double[] raw = new double[ggg.Length - 1];

        for (int k = 0; k < ggg.Length - 1; k++)
        {
            double cur = 60.0 / ((ggg[k + 1] - ggg[k]) / Fs);
            raw[k] = cur;

            // Intervals containing a low-confidence peak keep NaN in bpmFull.
            if (HasBadBetween(badLocs, ggg[k], ggg[k + 1]))
                continue;

            double currentBpm;
            // The ramp ends at the following interval's BPM. It stays flat instead when that
            // interval contains a bad peak or when this is the last interval.
            if (k + 1 < ggg.Length - 1)
            {
                double next = 60.0 / ((ggg[k + 2] - ggg[k + 1]) / Fs);
                currentBpm = HasBadBetween(badLocs, ggg[k + 1], ggg[k + 2]) ? cur : next;
            }
            else
            {
                currentBpm = cur;
            }

            // The range includes ggg[k+1], which the next interval then overwrites with its own
            // start value; when the ramp was used, both values are equal.
            FillRangeLinear(bpmFull, ggg[k], ggg[k + 1], cur, currentBpm);
        }
        bpmRaw = raw;
    }

    // --- MATLAB HRV section -------------------------------------------------
    private static void BuildHrv(int[] ggg, int[] badLocs, int n,
                                 out double[] hrvFull, out double[] hrvRaw)
    {
        hrvFull = Fill(n, double.NaN);
        // Intervals that never get a full window stay NaN.
        double[] raw = Fill(ggg.Length - 1, double.NaN);

        double[] dx = new double[ggg.Length - 1];
        for (int i = 0; i < dx.Length; i++)
            dx[i] = (ggg[i + 1] - ggg[i]) / Fs * 1000.0;

        // Needs at least seven peaks. Window k spans peaks ggg[k−5]..ggg[k], covering intervals
        // dx[k−5..k−1].
        for (int k = HrvWindow; k <= ggg.Length - 2; k++)
        {
            if (HasBadBetween(badLocs, ggg[k - HrvWindow], ggg[k]))
                continue;

            double sumDiff = 0.0;
            for (int i = k - HrvWindow; i < k - 1; i++)
            {
                double d = dx[i + 1] - dx[i];
                sumDiff += d * d;
            }
            // RMS of successive differences. Intervals 800, 820, 800, 820, 800 give differences
            // ±20, so sqrt(4·400 / 4) = 20.
            double curHrv = Math.Sqrt(sumDiff / (HrvWindow - 1));
            // Stored at k − 1, so raw[0..3] and the final entry stay NaN.
            raw[k - 1] = curHrv;

            double currentHrv = curHrv;
            // The ramp target is the window shifted one interval later, used only if it exists and
            // contains no bad peak; otherwise the fill is flat.
            if (k + 1 <= ggg.Length - 2 &&
                !HasBadBetween(badLocs, ggg[k - HrvWindow + 1], ggg[k + 1]))
            {
                double sumDiffN = 0.0;
                for (int i = k - HrvWindow + 1; i < k; i++)
                {
                    double d = dx[i + 1] - dx[i];
                    sumDiffN += d * d;
                }
                currentHrv = Math.Sqrt(sumDiffN / (HrvWindow - 1));
            }

            // Each window's value is drawn across its last interval, ggg[k−1] to ggg[k].
            FillRangeLinear(hrvFull, ggg[k - 1], ggg[k], curHrv, currentHrv);
        }
        hrvRaw = raw;
    }

    // --- MATLAB secondsVECTOR -----------------------------------------------
    private static double[] BuildSeconds(int[] ggg)
    {
        // Start time of each interval in seconds: a peak at sample 100 gives 2.0.
        var seconds = new double[ggg.Length - 1];
        for (int i = 0; i < seconds.Length; i++)
            seconds[i] = ggg[i] / Fs;
        return seconds;
    }

    // --- MATLAB SpO2 section ------------------------------------------------
    private static void BuildSpo2(int[] ggg, int[] badLocs,
                                  double[] Ra, double[] IRa, double[] R, double[] IR, int n,
                                  out double[] spo2Full, out double[] spo2Raw)
    {
        spo2Full = Fill(n, double.NaN);
        double[] raw = Fill(ggg.Length - 1, double.NaN);

        for (int k = 0; k < ggg.Length - 1; k++)
        {
            bool bad = HasBadBetween(badLocs, ggg[k], ggg[k + 1]);
            if (bad)
            {
                // A bad interval stays NaN here and is skipped by the ramp loop below.
                raw[k] = double.NaN;
                continue;
            }

            int a = ggg[k];
            int b = Math.Min(ggg[k + 1], n - 1);

            // AC is the peak-to-peak swing of the high-passed channel and DC is the mean of the
            // smoothed pre-filter channel, both over a..b inclusive.
            double yMaxIR = IRa[a];
            double yMinIR = IRa[a];
            double yMaxR = Ra[a];
            double yMinR = Ra[a];
            double sumIR = 0.0;
            double sumR = 0.0;
            int cnt = 0;

            for (int j = a; j <= b; j++)
            {
                if (IRa[j] > yMaxIR) yMaxIR = IRa[j];
                if (IRa[j] < yMinIR) yMinIR = IRa[j];
                if (Ra[j] > yMaxR) yMaxR = Ra[j];
                if (Ra[j] < yMinR) yMinR = Ra[j];
                sumIR += IR[j];
                sumR += R[j];
                cnt++;
            }

            double irTick = yMaxIR - yMinIR;
            double irMean = sumIR / cnt;
            double rTick = yMaxR - yMinR;
            double rMean = sumR / cnt;
            // Ratio of normalised swings: a ratio of 0.6 gives 110 − 15 = 95. A zero IR swing
            // makes the ratio infinite or NaN under IEEE arithmetic.
            double ratio = (rTick / rMean) / (irTick / irMean);
            double spo2 = 110.0 - 25.0 * ratio;
            raw[k] = spo2;
        }

        // Each valid interval ramps toward the next non-NaN value further on, skipping bad
        // intervals; with none left it stays flat.
        for (int k = 0; k < ggg.Length - 1; k++)
        {
            if (double.IsNaN(raw[k])) continue;
            double vHi = raw[k];
            for (int j = k + 1; j < ggg.Length - 1; j++)
            {
                if (!double.IsNaN(raw[j])) { vHi = raw[j]; break; }
            }
            FillRangeLinear(spo2Full, ggg[k], ggg[k + 1], raw[k], vHi);
        }

        spo2Raw = raw;
    }

    // --- bad-loc helpers ----------------------------------------------------
    private static bool HasBadBetween(int[] bad, int lo, int hi)
    {
        // Both ends are exclusive, and the whole bad list is scanned on every call.
        foreach (int b in bad)
            if (b > lo && b < hi) return true;
        return false;
    }

    private static int[] SetDiff(int[] a, int[] b)
    {
        // Keeps a's order and drops each element that appears anywhere in b, costing O(|a|·|b|).
        var r = new System.Collections.Generic.List<int>();
        for (int i = 0; i < a.Length; i++)
        {
            bool found = false;
            for (int j = 0; j < b.Length; j++)
                if (b[j] == a[i]) { found = true; break; }
            if (!found) r.Add(a[i]);
        }
        return r.ToArray();
    }

    // --- fill helpers -------------------------------------------------------
    private static double[] Fill(int n, double v)
    {
        var arr = new double[n];
        for (int i = 0; i < n; i++) arr[i] = v;
        return arr;
    }

    private static void FillRangeLinear(double[] arr, int lo, int hi, double vLo, double vHi)
    {
        // Fills lo..hi inclusive, with hi clipped to the array end. From 100 to 140 going 75 → 80,
        // j = 120 has frac 0.5 and gets 77.5. A zero or negative span writes vLo at lo only.
        int enD = Math.Min(hi, arr.Length - 1);
        int span = hi - lo;
        if (span <= 0)
        {
            if (lo < arr.Length) arr[lo] = vLo;
            return;
        }
        for (int j = lo; j <= enD; j++)
        {
            double frac = (double)(j - lo) / span;
            arr[j] = vLo + (vHi - vLo) * frac;
        }
    }

    private static void FillRange(double[] arr, int lo, int hi, double v)
    {
        int enD = hi < arr.Length ? hi : arr.Length - 1;
        for (int j = lo; j <= enD; j++) arr[j] = v;
    }

    /// <summary>
    /// The Full arrays and Confidence have one entry per input sample. The Raw arrays and
    /// SecondsRaw have one entry per gap between good peaks, and PeakLocs holds the good peak
    /// indices.
    /// </summary>
    public sealed class Result
    {
        public double[] BpmFull;
        public double[] HrvFull;
        public double[] Spo2Full;
        public int[] PeakLocs;
        public double[] Confidence;
        public double[] BpmRaw;
        public double[] HrvRaw;
        public double[] Spo2Raw;
        public double[] SecondsRaw;
    }
}
