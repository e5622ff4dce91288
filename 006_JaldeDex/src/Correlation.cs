/*
 * Measures how two EEG channels co-vary. A Pearson core (ComputeCoeff, reached through MyCorrCoef)
 * feeds window scores: 30-second correlation flags, split-window goodness, and NaN-aware
 * correlation times L1 distance. BuildCorrelationMap fills and filters both channels and cuts them
 * into 30-second windows. Windows are processed in parallel by AnalyzeCorrelationAndSlopes, which
 * multiplies CorrelationWave by per-sample slopes and clears EMI near NaN runs; the results are
 * written into one CorrelationMap. Xcorr and fftfilt provide FFT-based cross-correlation and
 * overlap-add filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace JaldeDex
{
    /// <summary>
    /// Parallel arrays from GetCorrelationGoodnessWave: corr_goodness[j] is the best score for
    /// window size corr_w[j].
    /// </summary>
    public class CorrGoodness
    {
        public double[] corr_goodness;
        public int[] corr_w;
    }

    /// <summary>
    /// Result of AnalyzeCorrelationAndSlopes. neg_emi holds the magnitudes of emi's non-positive
    /// values, pos_emi its positive values, unclean_emi emi before NaN clean-up, and emi_index the
    /// maximum of neg_emi.
    /// </summary>
    public class CorrelationAndSlopes
    {
        public double[] emi;
        public double[] slopes;
        public double emi_index;
        public double[] neg_emi;
        public double[] pos_emi;
        public double[] unclean_emi;
    }


    /// <summary>
    /// Per-sample emi and slopes over the input length, filled window by window in
    /// BuildCorrelationMap.
    /// </summary>
    [Serializable]
    public class CorrelationMap
    {
        public double[] emi;
        public double[] slopes;
    }


    public class Correlation
    {
        /// <summary>
        /// Returns one flag per 30-second window: 1 where the median-smoothed left/right
        /// correlation is below -0.3. Runs of such windows where SweatEnvelope2 averages above 0.2
        /// are cleared. The loop keeps only full windows, so a trailing partial window yields no
        /// entry.
        /// </summary>
        public static double[] GetSymmetryEnvelope(HypRec hr)
        {
            int fsn = constants.fs;
            int fs = fsn;
            int win_step = fs * 30;
            int win_size = fs * 30;
            int startpos, endpos;
            startpos = 0;
            endpos = startpos + win_size;
            List<double> corr = new List<double>();
            var filtar = FilterBuilder.BPF_0_5to30_0();
            double[] eegl = Misc.Medfilt1(hr.h.eegl, 15);
            eegl = FilterBuilder.ProcessZeroPhase(filtar, eegl);
            double[] eegr = Misc.Medfilt1(hr.h.eegr, 15);
            eegr = FilterBuilder.ProcessZeroPhase(filtar, eegr);
            while (endpos < eegl.Length)
            {
                double[] subl = Misc.GetSegment(eegl, startpos, endpos);
                double[] subr = Misc.GetSegment(eegr, startpos, endpos);
                double tc = MyCorrCoef(subl, subr);
                corr.Add(tc);
                startpos = startpos + win_step;
                endpos = startpos + win_size;
            }

            // smooth corr values
            double[] sm_corr = Misc.Medfilt1(corr.ToArray(), 3);

            // detect zones where corr is below -0.3
            double[] corr_bellow_negative = new double[sm_corr.Length];
            for (int i = 0; i != sm_corr.Length; ++i)
            {
                if (sm_corr[i] < -0.3)
                    corr_bellow_negative[i] = 1;
            }

            // clean out regions that are not high in the sweat envelope
            double[] swenv = Misc.SweatEnvelope2(hr);


            List<segment> segz = Misc.GetNonZeroSegments(corr_bellow_negative, 1, 10000).nzs;

            for (int i = 0; i != segz.Count; ++i)
            {
                int spos = segz[i].startpos;
                int epos = segz[i].endpos;

                // Run bounds are window indices used directly on swenv, with the end clamped to
                // swenv's last entry.
                if (Misc.meanOfSegment(swenv, spos, Math.Min(epos, swenv.Length - 1)) > 0.2)
                {
                    Misc.fill(ref corr_bellow_negative, spos, epos, 0);
                }
            }

            return corr_bellow_negative;
        }

        
        /// <summary>
        /// The division is integer, so Ceiling has no effect and the result is floor((eval -
        /// sval)/step) + 1. E.g. 10, 50, 8 gives 6 while the caller's loop runs 5 times (10..42),
        /// leaving the last slot 0; 10, 51, 8 gives 6 of each.
        /// </summary>
        private static int FindLoopLen(int sval,int eval,int step)
        {
            return (int)Math.Ceiling((double)((eval - sval) / step)) + 1;
        }

        /// <summary>
        /// Single-pass Pearson formula (n·Σab − Σa·Σb) / sqrt((n·Σa² − (Σa)²)(n·Σb² − (Σb)²)) with
        /// n = a1.Count; a2 must hold at least n items. E.g. a=[1,2,3], b=[2,4,6] gives
        /// (84−72)/sqrt(6·24) = 1. A constant segment zeroes a factor under the root, giving NaN or
        /// an infinite value.
        /// </summary>
        public static double ComputeCoeff(ref ArraySegment<double> a1, ref ArraySegment<double> a2)
        {
            // adapted from https://stackoverflow.com/questions/22426502/how-to-slice-an-array-without-creation-a-new-one-in-c-sharp
            // Pearson Correlation
            var c_ab = new double[a1.Count];
            for (int j = 0; j < (a1.Count); j++) c_ab[j] = a1.Array[a1.Offset + j] * a2.Array[a2.Offset + j]; //<---note indexing here
            var a_sq = new double[a1.Count];
            for (int j = 0; j < (a1.Count); j++) a_sq[j] = (a1.Array[a1.Offset + j] * a1.Array[a1.Offset + j]); // <---note indexing here
            var b_sq = new double[a1.Count];
            for (int j = 0; j < (a1.Count); j++) b_sq[j] = (a2.Array[a2.Offset + j] * a2.Array[a2.Offset + j]); // <---note indexing here

            double sum_a = 0; // =Sum(Array_a)
            double sum_b = 0; // =Sum(Array_b)
            for (int j = 0; j < (a1.Count); j++) sum_a += a1.Array[a1.Offset + j]; // <---note indexing here
            for (int j = 0; j < (a2.Count); j++) sum_b += a2.Array[a2.Offset + j]; // <---note indexing here
            double sum_c_arr = 0; // =Sum(c_arr)
            foreach (double d in c_ab) { sum_c_arr = sum_c_arr + d; }
            double sum_a_sq = 0;// =Sum(a_sq)
            foreach (double d in a_sq) { sum_a_sq = sum_a_sq + d; }
            double sum_b_sq = 0;// =Sum(b_sq)
            foreach (double d in b_sq) { sum_b_sq = sum_b_sq + d; }
            double sum_a2 = sum_a * sum_a;
            double sum_b2 = sum_b * sum_b;

            return (a1.Count * sum_c_arr - (sum_a * sum_b)) / Math.Sqrt((a1.Count * sum_a_sq - sum_a2) * (a1.Count * sum_b_sq - sum_b2));
        }

        /// <summary>
        /// Returns max minus min over the segment's slice of the backing array, read through Offset
        /// and Count; an empty segment returns the difference of the two starting sentinels.
        /// </summary>
        public static double GetArraySegmentRange(ref ArraySegment<double> asa)
        {
            double maxval = -1100000000, minval = 1000000;
            double[] a = asa.Array;
            for (int k = asa.Offset; k < asa.Offset + asa.Count; ++k)
            {
                double val = a[k];
                if (val < minval)
                    minval = val;
                if (val > maxval)
                    maxval = val;
            }
            return maxval - minval;
        }
       

        public static double MyCorrCoef(double[] a, double[] b)
        {
            ArraySegment<double> a1 = new ArraySegment<double>(a);
            ArraySegment<double> a2 = new ArraySegment<double>(b);

            return ComputeCoeff(ref a1, ref a2);
        }

        public static double MyCorrCoef(ref ArraySegment<double> a, ref ArraySegment<double> b)
        {
            return ComputeCoeff(ref a, ref b);
        }

        /// <summary>
        /// Pads the shorter input with zeros to the common length n. It multiplies the FFT of x by
        /// the conjugate FFT of y at a power-of-two size derived from 2n−1, then inverts. The
        /// result is rotated so the last n−1 values (the wrapped negative lags) come first.
        /// Array.Resize rebinds only the local parameters, so the caller's arrays keep their
        /// length.
        /// </summary>
        public static double[] Xcorr(double[] x, double[] y)
        {
           int ny = y.Length;
            int nx = x.Length;
            int nx1 = nx;
            nx = Math.Max(nx, ny);
            double[] c = null;
            if (ny != nx1)
            {
                if (ny > nx1)
                    Array.Resize(ref x, ny);
                else
                    Array.Resize(ref y, nx1);
            }
            Complex[] X = FFT.real_fft(x, Misc.NextPowerOfTwo(2 * nx - 1));
            Complex[] Y = FFT.real_fft(y, Misc.NextPowerOfTwo(2 * nx - 1));
            Y = FFT.Conj(Y);
            Complex[] cpl = Misc.multiply(X, Y);
            c = FFT.ToReal(FFT.ifft(cpl, -1));
            
            int seg = nx - 1;
            double[] part1 = Misc.GetSegment(c, c.Length - seg, c.Length-1);
            double[] part2 = Misc.GetSegment(c, 0, seg);

            c = Misc.JoinSegments(part1, part2);

            return c;
        }

        /// <summary>
        /// Overlap-add filtering of x by b; output keeps x's length. Without nfft, a filter at
        /// least as long as the data (or above 2^20 taps) uses one block of Nx. Otherwise each
        /// power of two 2^(k+1) above M−1 gets block length L = size − (M−1) and cost
        /// ceil(Nx/L·unit cost), and the cheapest wins. E.g. M=24, Nx=1000: 128 (L=105) scores
        /// 30000, 256 (L=233) scores 29507, so nfft=256.
        /// </summary>
        public static double []fftfilt(double []b, double []x, int nfft = -1)
        {
            int Nx = x.Length;
            int M = b.Length;

            List<double> L = new List<double>();
            
            int lMin = 0;
            if (nfft == -1) // Select a proper default nfft using heuristics
            {

                // List of tested nfft values.  Ordering determined by
                // sum(fftCost.*ceil(Nx/(nfft-M+1)) . * nfftFlops)
                // using M == 24 as the baseline.
                if ((M >= Nx) || M > Math.Pow(2d, 20d))
                 {
                    nfft = Misc.NextPowerOfTwo(M + Nx - 1); // In this case, fftfilt is just fft-based convolution
                    L.Add(Nx);
                 }
                else
                {
                    double[] relFftUnitCosts = new double[] { 18, 59, 138, 303, 660, 1441, 3150, 6875, 14952, 32373, 69762, 149647, 319644, 680105, 1441974, 3047619, 6422736, 13500637, 28311786, 59244791 };
                    List<int> nValuesValids = new List<int>();
                    List<double> relFftUnitCostsValids = new List<double>();
                    List<int> validIndices = new List<int>();
                    for (int k = 0; k != relFftUnitCosts.Length; ++k)
                    {
                        int ctv = (int)Math.Pow(2, k+1);
                        if (ctv > M - 1)
                        {
                            validIndices.Add(k);
                            relFftUnitCostsValids.Add(relFftUnitCosts[k]);
                            nValuesValids.Add(ctv);
                        }

                    }

                    for (int k = 0; k != nValuesValids.Count; ++k)
                    {
                        L.Add(nValuesValids[k] - (M-1));
                    }

                    var aa =  Misc.GetSignalMinCI(Misc.ceiling(Misc.multiply(Misc.divide(Nx, L.ToArray()), relFftUnitCostsValids.ToArray())));
                    int bidx = aa.I;
                    lMin = bidx;
                    nfft = nValuesValids[bidx]; // index of best cost.
                    double bl = L[bidx];
                    L.Clear();
                    L.Add(bl);
                }
            }
            else
            {
                // An explicit nfft is raised to at least M and rounded up to a power of two; if
                // that leaves nfft equal to M, L is 1 and the loop below throws
                // InvalidOperationException.
                if (nfft < M)
                {
                    nfft = M;
                }
                // Find next power of two, which we also do not mind zero padding for
                nfft = (int)Math.Pow(2, Math.Ceiling(Math.Log(nfft) / Math.Log(2)));
                L.Add(nfft - M + 1);
            }

            var H = FFT.real_fft(b, nfft);

            // Process the input data in sections using the overlap-add method.
            int loopLength = (int) L[0];

            // R, Octave and Matlab return a double row vector
            double[] y = new double[x.Length];

            int ns = 0;
            int endpos = 0;
            Complex[] xf = null;
            while (ns < Nx)
            {
                // Each block's filtered output is added into y from ns for up to nfft−1 samples,
                // cut at Nx, so block tails sum into the following blocks.
                endpos = endpos = Math.Min(ns + loopLength - 1, Nx);// avoid overstepping array bounds

                if (endpos - ns == 0)
                    throw new InvalidOperationException();

                xf = FFT.fft(FFT.ToComplex(Misc.GetSegment(x, ns, endpos)), nfft);

                double[] ypart = FFT.ToReal(FFT.ifft(Misc.multiply(xf, H), -1));

                int endpos2 = Math.Min(Nx - 0, ns + nfft - 1);
                int idx2 = 0;
                for (int k = ns; k < endpos2; ++k)
                {
                    y[k] = (y[k] + ypart[idx2]);
                    idx2++;
                }

                ns += loopLength;
            }

            return y;
        }

        /// <summary>
        /// Drops every index where either input is NaN and returns 0 if under two thirds remain (30
        /// samples with 11 NaN leave 19 &lt; 20). Otherwise both are mean-removed, and the
        /// normalized product sum times 256 is multiplied by the summed absolute difference between
        /// them.
        /// </summary>
        public static double GetCorrelation(double[] bit1a, double[] bit2a)
        {
            int valos = bit1a.Length;
            double correlation = 0;

            int[] overstepCount = new int[valos];
            for (int h = 0; h != valos; ++h)
            {
                if (Double.IsNaN(bit1a[h]) || Double.IsNaN(bit2a[h]))
                    overstepCount[h] = 1;
            }

            int overstepVal = overstepCount.Sum();

            int lenFiltered = valos - overstepVal;

            var bit1aCleaned = new double[lenFiltered];
            var bit2aCleaned = new double[lenFiltered];

            int cr = 0;
            for (int h = 0; h != valos; ++h)
            {
                if (overstepCount[h] == 0)
                {
                    bit1aCleaned[cr] = bit1a[h];
                    bit2aCleaned[cr] = bit2a[h];
                    cr++;
                }
            }

            if (lenFiltered < valos * 2d / 3d)
            {
                correlation = 0;
            }
            else
            {
                bit1aCleaned = Misc.SubtractMean(bit1aCleaned);
                bit2aCleaned = Misc.SubtractMean(bit2aCleaned);

                double val1 = Misc.Abs(Misc.subtract(bit1aCleaned, bit2aCleaned)).Sum();                
                double val2 = Misc.multiply(bit1aCleaned,bit2aCleaned).Sum();
                double val3 = Misc.multiply(bit1aCleaned, bit1aCleaned).Sum();
                double val4 = Misc.multiply(bit2aCleaned, bit2aCleaned).Sum();
                val2 = val2 / Math.Sqrt(val3 * val4);
                val2 = val2 * 256;
                correlation = val2 * val1; 
            }

            return correlation;
        }

        // gets the correlation goodness estimate for a given wave. 
        // asa is the array to work on (specified as an offset and length)
        // endw and startw: start and finish of the window sizes to work through.
        // ppg_w_step increment amount
        // compute_res is the resolution (i.e. step in samples at which correlations
        // will be computed). This allows saving computation costs without sacrificing
        // a lot of accuracy.
        // the function returns two parameters:
        // a. correlation goodness
        // b. correlation window sizes
        public static CorrGoodness GetCorrelationGoodnessWave(ref ArraySegment<double> asa, int startw, int endw, int ppg_w_step, int compute_resolution)
        {
            CorrGoodness cg = new CorrGoodness();
            // compute the loop len
            int loop_len = FindLoopLen(startw, endw, ppg_w_step);
            double[] vals = new double[loop_len];
            int[] w_vals = new int[loop_len];

            int j = 0;
            // iterate over ppg window sizes
            for (int i = startw; i < endw; i+=ppg_w_step)
            {
                vals[j] = 0;                
                int ha = (int)Math.Floor((double)(i/2)); // split window in half
                // go over the wave, stepping by compute_res (resolution)
                for (int k = 0; k < asa.Count; k +=compute_resolution)
                {
                    int st = k - ha; // beginning of first window half
                    int mid = k + ha; // end of first window half, beginning of second window half.
                    int end = mid;
                    int end2 = end + ha * 2; // end of second window half


                    if (st>0 && end2 < asa.Count) // avoid overstepping array bounds
                    {
                        // Get both halves as array segments
                        ArraySegment<double> al = new ArraySegment<double>(asa.Array, asa.Offset + st,mid - st + 1);
                        ArraySegment<double> ar = new ArraySegment<double>(asa.Array, asa.Offset + end, end2 - end + 1);


                        // get their amplitude and compute the correlation coefficient
                        double amp1 = GetArraySegmentRange(ref al);
                        double amp2 = GetArraySegmentRange(ref ar);

                        // create a penalty factor if amplitude is less in one side as compared to the other.
                        // For example, in a bubble, it's possible one side is quiet.
                        double ampf = Math.Min(amp1, amp2);

                        double corrval = MyCorrCoef(ref al,ref ar);
                        // A flat half gives a NaN coefficient; Math.Max then returns NaN, which
                        // the greater-than test ignores.
                        double corrval2 = Math.Max(0, corrval * ampf);
                        // save only the highest value
                        if (corrval2 > vals[j])
                            vals[j] = corrval2;
                    }
                }
                w_vals[j] = i; // window size
                j++;
            }
            cg.corr_goodness = vals;
            cg.corr_w = w_vals;
            return cg;
        }

       



        /// <summary>
        /// Scores windows centred every winStep samples, each clamped to the signal. NaN positions
        /// are dropped and the rest compacted, and more than a third NaN scores 0. Otherwise the
        /// scoring matches GetCorrelation, with constants.fs as the factor. The window count is L /
        /// winStep in integer division, so a remainder adds no window.
        /// </summary>
        public static double[] CorrelationWave(double[] bit, double[] bitr, int winSize, int winStep)
        {
            int L = bit.Length;
            double[] bit1a;

            var overstepCount = new double[L];
            for (int h = 0; h != L; ++h)
            {
                if (Double.IsNaN(bit[h]) || Double.IsNaN(bitr[h]))
                    overstepCount[h] = 1;
            }
            int nWindow = (int)Math.Ceiling((double)(L / winStep));
            double[] result = new double[nWindow];
            int numOversteps = 0;
            for (int i = 0; i != nWindow; ++i)
            {
                // Near the start the window is shifted rather than shortened: with winSize 128 and
                // winStep 8, window 10 spans 16..144 but window 4 spans 0..128.
                int startpos = i * winStep - winSize / 2;
            
                if (startpos < 0) // avoid overstepping beginning of signal
                    startpos = 0;
                int endpos =  startpos+ winSize;
      
                if (endpos > L - 1) // avoid overstepping end of signal
                    endpos = L - 1;

                
                numOversteps = 0;
                int valos = endpos - startpos;                            
                    bit1a = new double[valos];
                    double[] bit2a = new double[valos];
                    int cr = 0;
                    // assess if there's going to be nans

                    for (int q = startpos; q < endpos; ++q)
                    {
                        if (overstepCount[q] > 0)
                        {
                            numOversteps++;
                        }
                        else
                        {
                            bit1a[cr] = bit[q];
                            bit2a[cr] = bitr[q];
                            cr++;
                        }
                    }


                    if (numOversteps > valos / 3)
                        result[i] = 0;
                    else
                    {
                        double av = Misc.meanOfSegment(bit1a, 0, bit1a.Length - 1);
                        double av2 = Misc.meanOfSegment(bit2a, 0, bit2a.Length - 1);

                        for (int k = 0; k != cr; ++k)
                        {
                            bit1a[k] -= av;
                            bit2a[k] -= av2;
                    }


                    double h1 = Misc.GetSignalHeight(bit1a);
                    double h2 = Misc.GetSignalHeight(bit2a);

                    double p1 = 0;
                    double p2 = 0;
                    double p3 = 0;
                    double p4 = 0;


                    for (int k = 1; k != bit1a.Length; ++k)
                    {
                        p1 += Math.Abs(bit1a[k] - bit2a[k]);  // L1 Norm
                        p2 += bit1a[k] * bit2a[k];
                        p3 += bit1a[k] * bit1a[k];
                        p4 += bit2a[k] * bit2a[k];
                    }
                    p2 = p2 / Math.Sqrt(p3 * p4);
                    p2 *= constants.fs;


                    result[i] = p2 * p1;
                }
            }

            return result;
    }

    /// <summary>
    /// Asks ShrinkFast for bit.Length / slope_factor points, differences them, and repeats the last
    /// difference to add one value. The result is stretched back to the input length, e.g. 7680
    /// samples with factor 8 use 960 points. Empty input returns empty; the repeat needs at least
    /// one difference.
    /// </summary>
    public static double[] downsampledDerivative(double[] bit, int slope_factor)
        {

            if (bit.Length == 0)
                return new double[0];
            int sigLen = bit.Length;
            double[] slopes = Misc.Diff(Misc.ShrinkFast(bit, bit.Length / slope_factor));
            Array.Resize(ref slopes, slopes.Length + 1);
            slopes[slopes.Length - 1] = slopes[slopes.Length - 2];
            return Misc.Stretch(slopes, sigLen);

        }


        /// <summary>
        /// Takes the smaller absolute slope of the two channels at each sample and doubles it, so a
        /// sample scores high only when both channels change steeply.
        /// </summary>
        public static double[] GetSlopes(double[] bit, double[] bitr, int fs, int slope_factor)
        {

            double[] slopesl = Misc.Abs(downsampledDerivative(bit, slope_factor));
            double[] slopesr = Misc.Abs(downsampledDerivative(bitr, slope_factor));

            double[] result = new double[slopesl.Length];
            for (int j = 0; j != result.Length; ++j)
            {
                result[j] = Math.Min(slopesl[j], slopesr[j]) * 2;
            }

            return result;
        }

        /// <summary>
        /// Throws unless fw.a is null; fw is not used otherwise. CorrelationWave over half-second
        /// windows is stretched and divided by fs·85, then multiplied by GetSlopes and divided by
        /// 100. That product is envelope-summed over step and scaled by 50/(fs/2), where fs/2 is
        /// integer division (0.390625 at fs 256).
        /// </summary>
        public static CorrelationAndSlopes AnalyzeCorrelationAndSlopes(double[] ibit, double[] ibitr, int fs, int step, FilterWeights fw)
        {
            double[] bit = ibit;
            double[] bitr = ibitr;

            if (fw.a != null)
                throw new NotImplementedException();
            
            int winSize = fs / 2; // half of a second eeg analysis window
            double[] emi_1 = CorrelationWave(bit, bitr, winSize, step);
            emi_1 = Misc.Stretch(emi_1, bit.Length);
            emi_1 = Misc.divide(emi_1, fs * 85);
            int slope_factor = step;
            double[] slopes = GetSlopes(bit, bitr, fs, slope_factor); // emi_corr

            double[] emi = Misc.sumenvelope(Misc.divide(Misc.multiply(slopes, emi_1), 100), step, step);
            
            emi = Misc.multiply(emi, 50.0 / (fs / 2));

            List<ZeroCrossing> zcpos = Misc.ZeroCrossings(bit, bitr);
            // Copied before NaN clean-up, so unclean_emi keeps the values next to NaN runs.
            double[] unclean = (double[])emi.Clone();
            emi = CleanUpEmiNearNaNs(emi, bit, bitr, zcpos);

            Misc.ZeroNans(ref emi);
            Misc.ZeroNans(ref unclean);
            // Separate negative and positive EMI
            double[] neg_emi = (double[])emi.Clone();
            Misc.ZeroAbove(ref neg_emi, 0);
            neg_emi = Misc.Abs(neg_emi);
            double[] pos_emi = (double[])emi.Clone();
            Misc.ZeroBelow(ref pos_emi, 0);

            double emi_index = Misc.GetSignalMax(neg_emi);

            return new CorrelationAndSlopes {emi_index = emi_index, emi = emi, neg_emi = neg_emi, pos_emi = pos_emi, slopes = slopes, unclean_emi = unclean };
        }

        /// <summary>
        /// Works on a copy. It zeroes from the last listed crossing before spos up to spos (only
        /// when spos &gt; 0, from 0 if none), and from epos to the first listed crossing after it
        /// or the last index. With ascending crossings these are the nearest; a run 100..150 with
        /// crossings 40, 90, 170, 300 clears 90..100 and 150..170.
        /// </summary>
        public static double[] CleanUpEmiNearNaNs_CleanRegion(double[] emi, int spos, int epos, double[] bit, double[] bitr, List<ZeroCrossing> zcpos)
        {
            double[] local_emi = (double[])emi.Clone();

            if (spos>0)
            {
                int beforeZero = 0;
                for (int z = 0; z < zcpos.Count; z++)
                {
                    int pos = zcpos[z].pos;
                    if (pos < spos )
                    {
                        beforeZero = pos;
                    }
                }

                {
                    Misc.fill(ref local_emi, beforeZero, spos, 0);
                }
            }

            int afterZero = bit.Length-1;

            for (int z = 0; z < zcpos.Count; z++)
            {
                int pos = zcpos[z].pos;
                if (pos > epos && afterZero == bit.Length - 1)
                {
                    afterZero = pos;
                }
            }

            Misc.fill(ref local_emi, epos, afterZero, 0);
            
            return local_emi;
        }

        /// <summary>
        /// Clears around each NaN run in turn, copying the array on every call; the NaN samples
        /// inside a run are left for ZeroNans in the caller.
        /// </summary>
        public static double[] CleanUpEmiNearNaNs(double[] emi, double[] bit, double[] bitr, List<ZeroCrossing> zcpos)
        {
            List<segment> nans = Misc.GetNonZeroSegments(Misc.isnan(emi),10,1000000).nzs;
         
            for (int z = 0; z < nans.Count; z++)
            {
                emi = CleanUpEmiNearNaNs_CleanRegion(emi, nans[z].startpos, nans[z].endpos, bit, bitr, zcpos);
            }

            return emi;
        }

        // Bulid correlation map by overlaping analysis windows
        //
        public static CorrelationMap BuildCorrelationMap(double[] kcwave, double[] eegl_noa_processed1, double[] eegr_noa_processed1)
        {
            // NaNs are filled for filtering and then put back at their original positions. Windows
            // are 7680 samples and advance fs·30, also 7680, so they tile without overlap and each
            // sample is written once. Samples after the last full window stay 0. Each window is
            // analyzed in parallel with step 8 and its emi is shifted, envelope-summed and
            // quartered. The results are then copied in under a lock on cm.
            CorrelationMap cm = new CorrelationMap();
            // Get filtered waveforms, by overlaping correlation windows

            int window_size = 7680; // 30 seconds
            int window_overlap = constants.fs * 30;
            int step = 16;

            
            int len = eegl_noa_processed1.Length;
            double[] eegl_noa_processed2 = Misc.inpaint_nans(eegl_noa_processed1);
            double[] eegr_noa_processed2 = Misc.inpaint_nans(eegr_noa_processed1);

            var bpf01_0to6_0 = FilterBuilder.BPF_0_1to6_0();
            eegl_noa_processed2 = FilterBuilder.ProcessZeroPhase(bpf01_0to6_0, eegl_noa_processed2);
            eegr_noa_processed2 = FilterBuilder.ProcessZeroPhase(bpf01_0to6_0, eegr_noa_processed2);
            // Get the nan mask
            Misc.NanNans(ref eegl_noa_processed2, eegl_noa_processed1);
            Misc.NanNans(ref eegr_noa_processed2, eegr_noa_processed1);

            int startpos = 0;
            int endpos = startpos + window_size - 1;


            cm.emi = new double[len];
            cm.slopes = new double[len];

            List<segment> wsegs = new List<segment>();

            while (endpos < len)
            {              

                segment ts = new segment(startpos, endpos);

                wsegs.Add(ts);
                startpos = startpos + window_overlap;
                endpos = startpos + window_size - 1;
            }



            Parallel.For(0, wsegs.Count, h =>
            {
                wsegs[h].endpos = Math.Min(wsegs[h].endpos, len - 1);
                var asl = Misc.GetSegment(eegl_noa_processed2, wsegs[h].startpos, wsegs[h].endpos);
                var asr = Misc.GetSegment(eegr_noa_processed2, wsegs[h].startpos, wsegs[h].endpos);
                var result = Correlation.AnalyzeCorrelationAndSlopes(asl, asr, constants.fs, step/2, new FilterWeights());
                result.emi = Misc.circshift(result.emi, step);
                result.emi = Misc.sumenvelope(result.emi, step, step / 2);
                result.emi = Misc.circshift(result.emi, step / 2);
                result.emi = Misc.divide(result.emi, 4);
                lock (cm)
                {
                    int cc = 0;
                    for (int k = wsegs[h].startpos; k <= wsegs[h].endpos; ++k)
                    {
                        cm.emi[k] = result.emi[cc];
                        cm.slopes[k] = result.slopes[cc];

                        cc++;
                    }
                }
            });

            return cm;
        }
    }
}
