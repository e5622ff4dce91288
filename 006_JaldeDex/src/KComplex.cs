/*
 * Scores K-complex candidates in two-channel EEG sampled at 256 Hz. KConvEnvelope cuts the
 * recording into consecutive 30 s windows, runs KConv4 on each window in parallel and sums what
 * survives into one value per window. KConv4 low-pass filters both channels and correlates them
 * with a fixed rise-then-fall template to find candidate centres. It then drops candidates through
 * artifact checks and a long chain of shape tests, zeroing each rejected score. It relies on
 * GetRealKComplexWidth to fit the widths of the positive and negative half-waves around a zero
 * crossing, and on GetKPlateau to measure how flat the descent from peak to trough is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JaldeDex
{
    public class KComplex
    {

        /// <summary>
        /// Returns one score per window. Each window of buffersize samples is copied out of all
        /// four inputs, scored by KConv4 at 256 Hz, thinned by Misc.non_max_sup_1d with arguments
        /// 256 and 0, and summed. All four arrays are indexed with positions derived from
        /// eegl.Length, so eegr and both _noa arrays must be at least as long as eegl.
        /// </summary>
        public static double[] KConvEnvelope(double[] eegl, double[] eegr, double[] eegl_noa, double[] eegr_noa)
        {
            int buffersize = 7680; // 30s @ 256hz
            // With steprate equal to buffersize the windows do not overlap: each one starts where
            // the previous one ended.
            int steprate = buffersize;

            int startp = 0;
            int endp = startp + buffersize;
            // When eegl holds fewer than 7681 samples, endp is cut to its last index, so the loop
            // below yields a single shorter window of eegl.Length - 1 samples; for longer inputs
            // this cut has no effect.
            endp = Math.Min(eegl.Length - 1, endp);
            // returndata is written at each segment index, so the count from Misc.GetNSteps must
            // be at least the number of segments built below.
            int nsteps = Misc.GetNSteps(eegl.Length, buffersize, steprate);
            double[] returndata = new double[nsteps];

            List<segment> segments = new List<segment>();

            // Only windows whose end index lies within eegl are kept, so trailing samples that do
            // not fill a window are not scored. Example with 20000 samples: windows [0, 7680) and
            // [7680, 15360) are built. The next end, 23040, exceeds 19999, so the last 4640
            // samples are dropped.
            while (endp <= eegl.Length - 1)
            {
                segment segment = new segment(startp, endp);
                segments.Add(segment);
                startp += steprate;
                endp = startp + buffersize;
            }


            // Each iteration reads the shared inputs and writes only its own returndata slot, so
            // windows can be processed in any order and in parallel.
            Parallel.For(0, segments.Count, idx =>
            {
                int segsize = segments[idx].endpos - segments[idx].startpos;
                double[] relbit = new double[segsize];
                double[] relbitr = new double[segsize];
                double[] originalbit = new double[segsize];
                double[] originalbitr = new double[segsize];

                int curp = segments[idx].startpos;
                int pos = 0;
                // The window is half-open: samples startpos through endpos - 1 are copied, so its
                // length is segsize.
                while (curp < segments[idx].endpos)
                {

                    relbit[pos] = eegl[curp];
                    relbitr[pos] = eegr[curp];
                    originalbit[pos] = eegl_noa[curp];
                    originalbitr[pos] = eegr_noa[curp];

                    curp++;
                    pos++;
                }

                // Argument order matters here. The _noa copies go to KConv4's origbit parameters,
                // which are only checked for NaN gaps, while eegl and eegr are the signals that
                // get filtered and measured.
                double[] kcx = Misc.non_max_sup_1d(KConv4(originalbit, originalbitr, relbit, relbitr, 256, false), 256, 0);

                // Sums the values left after KConv4 and the suppression step, giving the window
                // its single score.
                double v = kcx.Sum();
                returndata[idx] = v;
            });



            return returndata;

        }


        /// <summary>
        /// Returns a per-sample score array whose indices are used as sample positions. Candidates
        /// are found by template correlation on low-passed signals. Each candidate then goes
        /// through a pre-check pass and, if it survives, a shape pass; candidate positions that
        /// fail any check are zeroed and the rest are rescaled. Rejection reasons are collected in
        /// each KComplexClass.debugtext, but only the score array is returned. rawbit and rawbitr
        /// are the analysed channels; origbit and origbitr serve only to flag NaN gaps.
        /// </summary>
        public static double[] KConv4(double[] origbit, double[] origbitr, double[] rawbit, double[] rawbitr, int fs, bool debug)
        {
            List<KComplexClass> kcc = new List<KComplexClass>();

            // First, just process the segment as before, find candidate locations for the complexes

            int lf_cutoff = 5;
            // lfsignal is Misc.LFSuperFilter_seg of the raw channel at lf_cutoff. The absolute
            // difference from the raw channel measures faster activity. Its max envelope over fs
            // samples, summed over both channels, becomes residue_environment, which is checked
            // per candidate against 300.
            double[] lfsignal = Misc.LFSuperFilter_seg(rawbit, fs, lf_cutoff);
            double[] lfsignalr = Misc.LFSuperFilter_seg(rawbitr, fs, lf_cutoff);
            double[] residual_in_chan_l = Misc.Abs(Misc.subtract(lfsignal, rawbit));
            double[] residual_in_chan_r = Misc.Abs(Misc.subtract(lfsignalr, rawbitr));
            double[] residue_environment = Misc.add(Misc.maxenvelope(residual_in_chan_l, fs, fs), Misc.maxenvelope(residual_in_chan_r, fs, fs));

            lfsignal = Misc.inpaint_nans(lfsignal); // must be done otherwise you destroy the entire signal
            lfsignalr = Misc.inpaint_nans(lfsignalr); // must be done otherwise you destroy the entire signal
            // NaN gaps are filled before EMG detection and filtering. The EMG results of both
            // channels are merged with Misc.Max; any non-zero value within 4 s of a candidate
            // later rejects it.
            double[] emgp = Misc.Max(Artifacts.DetectEMGArtifacts(lfsignal, fs, 6.5), Artifacts.DetectEMGArtifacts(lfsignalr, fs, 6.5));
            FilterWeights fw = FilterBuilder.LPF_8();


            // Zero-phase filtering with the LPF_8 weights smooths the channels without shifting
            // them in time, so correlation peaks still line up with sample positions.
            lfsignal = FilterBuilder.ProcessZeroPhase(fw, lfsignal);
            lfsignalr = FilterBuilder.ProcessZeroPhase(fw, lfsignalr);

            int n = fs;
            double[] seedc = new double[n];


            int halfseed = n / 2;
            int halfseed2 = n / 2;
            int sq1 = halfseed + halfseed2 / 2;
            int sq2 = halfseed / 2;
            // Builds a one-second template from n = fs = 256, with sq2 = n/4 = 64 and sq1 = 3n/4 =
            // 192. Indices 0-63 ramp from 0 to 150, indices 63-190 fall from 150 to -130 over 128
            // samples, indices 191-254 climb back to 0, and the last index stays 0; each index
            // range matches its linspace length. The result is then padded by Misc.PadArray with
            // fs as argument.
            Misc.Replace(ref seedc, 0, sq2 - 1, Misc.linspace(0, 150, sq2));
            Misc.Replace(ref seedc, sq2 - 1, sq1 - 2, Misc.linspace(150, -130, sq1 - sq2));
            Misc.Replace(ref seedc, sq1 - 1, n - 2, Misc.linspace(-130, 0, n - sq1));
            seedc = Misc.PadArray(seedc, fs);

            n = seedc.Length;
            int ws = n - 1;
            int realstart = 0;
            int realend = realstart + ws - 1;


            // Both channels are cross-correlated with the same template and the results summed, so
            // each candidate's score combines the evidence from both channels; negative
            // correlation is then cut to zero.
            double[] rescorr = Correlation.Xcorr(lfsignal, seedc);
            double[] rescorrr = Correlation.Xcorr(lfsignalr, seedc);

            rescorr = Misc.add(rescorr, rescorrr);

            Misc.ZeroBelow(ref rescorr, 0);

            // Keeps the correlation from pad_origin onward so that rescorr indices can be used
            // directly as positions in lfsignal, emgp and residue_environment below. Math.Max
            // keeps the start at 0 when the template is longer than about twice the signal.
            int pad_origin = Math.Max(0, lfsignal.Length - seedc.Length/2 - 1);
            rescorr = Misc.GetSegment(rescorr, pad_origin, (rescorr.Length - 1));

            rescorr = Misc.divide(rescorr, 10000);
            // After scaling by 1/10000, the scores are thinned with Misc.non_max_sup_1d over 64
            // samples (a quarter second at 256 Hz), and values below 45 are cleared.
            rescorr = Misc.non_max_sup_1d(rescorr, 64, 1);
            Misc.ZeroBelow(ref rescorr, 45);


            // Every remaining positive position is a candidate centre; if there are none, the
            // scores are returned as they are.
            int[] maxima_loc = Misc.findHigher(rescorr, 0.0);
            if (maxima_loc.Length > 0)
            {
                double predetectionlevel = 40;

                for (int i = 0; i < maxima_loc.Length; i++)
                {
                    int location = maxima_loc[i];
                    // Each candidate gets a window of ±2 s (±512 samples at 256 Hz), clipped to
                    // the signal.
                    realstart = location - fs * 2;
                    realend = location + fs * 2;
                    realstart = Math.Max(0, realstart);
                    realend = Math.Min(realend, lfsignal.Length - 1);
                    // A NaN anywhere in either untouched channel inside the window marks an
                    // artifact; the non-short-circuit | evaluates both checks.
                    bool artifact1 = Misc.isnan(Misc.GetSegment(origbit, realstart, realend)).Sum() > 0 | Misc.isnan(Misc.GetSegment(origbitr, realstart, realend)).Sum() > 0;

                    int left_bl = -1;
                    int right_bl = -1;
                    // left_bl ends as the offset from realstart of the last other candidate before
                    // location - 1, since later hits overwrite earlier ones. right_bl takes the
                    // first candidate after location, counted from location + 1.
                    for (int j = realstart; j < location - 1; j++)
                    {
                        if (rescorr[j] != 0.0)
                        {
                            left_bl = j - realstart;
                        }
                    }

                    for (int j = (location + 1); j < realend; j++)
                    {
                        if (rescorr[j] != 0.0 && ((right_bl == -1)))
                        {
                            right_bl = j - location - 1;
                        }
                    }

                    // The window is shrunk so it ends at the neighbouring candidates. Example at
                    // 256 Hz: location 1000 gives [488, 1512]. A candidate at 900 sets left_bl =
                    // 412 and realstart = 900; one at 1200 sets right_bl = 199 and realend = 1200.
                    // The window becomes [900, 1200].
                    if (left_bl > -1)
                    {
                        realstart = Math.Max(realstart, left_bl + realstart);
                    }

                    if (right_bl > -1)
                    {
                        realend = Math.Min(realend, location + right_bl + 1);
                    }


                    double[] a = Misc.GetSegment(lfsignal, realstart, realend);
                    double[] b = Misc.GetSegment(lfsignalr, realstart, realend);
                    // Misc.Gausswin(length, 2) tapers each window toward its centre, so waves near
                    // the edges weigh less in the later amplitude and shape measures.
                    a = Misc.multiply(a, Misc.Gausswin(a.Length, 2));
                    b = Misc.multiply(b, Misc.Gausswin(b.Length, 2));

                    // EMG is checked over a wider ±4 s span than the candidate window.
                    int emg_rs = Math.Max(0, (int)location - fs * 4);
                    int emg_re = Math.Min(lfsignal.Length - 1, location + fs * 4);
                    bool emg_detected = Misc.GetSegment(emgp, emg_rs, emg_re).Sum() > 0;

                    KComplexClass obj = new KComplexClass();
                    obj.reject = false;
                    obj.debugtext = new List<string>();
                    obj.datal = a;
                    obj.datar = b;
                    obj.pos = location;

                    // The peak-to-peak range is measured on the tapered left channel only. A range
                    // under 40, a NaN artifact or nearby EMG rejects the candidate.
                    double totalrange = Misc.GetSignalMax(a) - Misc.GetSignalMin(a);

                    if (totalrange < predetectionlevel | artifact1 | emg_detected)
                    {
                        obj.reject = true;
                        obj.debugtext.Add("Did not pass pre-check " + totalrange + " " + predetectionlevel + " " + artifact1 + " " + emg_detected + " ");
                    }

                    // Residual activity above 300 at the centre also rejects it. Neither check
                    // stops processing, so one candidate can collect several reasons.
                    if (residue_environment[location] > 300)
                    {
                        obj.reject = true;
                        obj.debugtext.Add("Occurs in a sweat maximum");
                    }

                    kcc.Add(obj);
                }



                // Second pass: only candidates that passed the pre-checks get the shape tests.
                // Every failed test sets possible_kcomplex and adds a reason. That flag is merged
                // into reject at the end, so true means the candidate is dropped.
                int len = kcc.Count;
                for (int i = 0; i < len; i++)
                {

                    KComplexClass kdata = kcc[i];
                    if (kdata.reject == false)
                    {
                        bool possible_kcomplex = false;

                        List<string> rejecttext = new List<string>();

                        // The summed channels are correlated with a 100-sample straight fall from
                        // 180 to -180. The slice re-aligns lags to window positions and the result
                        // is trimmed to ds.Length. The best match, where the sum most resembles a
                        // falling line, becomes best_corr_pos.
                        double[] ds = Misc.add(kdata.datal, kdata.datar);
                        double[] seed = Misc.linspace(180, -180, 100);
                        double[] actual_correlation = Misc.divide(Correlation.Xcorr(ds, seed), 10000);
                        actual_correlation = Misc.GetSegment(actual_correlation, ds.Length - seed.Length / 2, actual_correlation.Length - 1);

                        if (actual_correlation.Length > ds.Length)
                        {
                            Array.Resize(ref actual_correlation, ds.Length);
                        }
                        CI maxloc_i = Misc.GetSignalMaxCI(actual_correlation);
                        int best_corr_pos = maxloc_i.I;

                        kdata.bcp = best_corr_pos;

                        double[] l = kdata.datal;
                        double[] r = kdata.datar;
                        double[] bp = Misc.divide(Misc.add(l, r), 2);


                        // The zero crossing of each channel nearest that position is taken as that
                        // channel's centre, lcp and rcp.
                        int lcp = Misc.GetNearestZeroCrossing(l, maxloc_i.I);
                        int rcp = Misc.GetNearestZeroCrossing(r, maxloc_i.I);
                        // GetRealKComplexWidth fits a positive triangle ending at the crossing and
                        // a negative triangle starting there. Start and end points are the
                        // crossing minus the left width and plus the right width. Example: lcp =
                        // 150 with widths 90 and 120 gives lsp = 60 and lep = 270.
                        KComplexWidth kcw_assym = GetRealKComplexWidth(l, lcp);
                        int pkl = kcw_assym.leftpeaksize;
                        int pkr = kcw_assym.rightpeaksize;
                        int upd_pkwidth_l = kcw_assym.real_k_width;

                        int lsp = lcp - pkl;
                        int lep = lcp + pkr;

                        KComplexWidth realwidth_r = GetRealKComplexWidth(r, rcp);
                        pkl = realwidth_r.leftpeaksize;
                        pkr = realwidth_r.rightpeaksize;
                        int upd_pkwidth_r = realwidth_r.real_k_width;

                        int rsp = rcp - pkl;
                        int rep = rcp + pkr;

                        // bpp is the mean of both channels' total widths, in samples; it is
                        // compared later with the averaged channel's height.
                        int bpp = (upd_pkwidth_l + upd_pkwidth_r) / 2;

                        // The averaged channel is measured around best_corr_pos itself rather than
                        // a zero crossing.
                        KComplexWidth realwidth_bp = GetRealKComplexWidth(bp, maxloc_i.I);

                        pkl = realwidth_bp.leftpeaksize;
                        pkr = realwidth_bp.rightpeaksize;
                        int bsp = maxloc_i.I - pkl;
                        int bep = maxloc_i.I + pkr;



                        // Clamping keeps every range inside the window before the extremes are
                        // searched; ranges that run past either edge are simply cut.
                        lsp = Math.Max(0, lsp);
                        lep = Math.Min(lep, l.Length - 1);

                        rsp = Math.Max(0, rsp);
                        rep = Math.Min(rep, r.Length - 1);

                        bsp = Math.Max(0, bsp);
                        bep = Math.Min(bep, bp.Length - 1);

                        // The peak and trough of each signal are searched only between its start
                        // and end points; the code reads the value from C and the index from I.
                        maxloc_i = Misc.GetSignalMaxCI(l, lsp, lep);
                        double value_maxloc_l = (double)maxloc_i.C;
                        int maxloc_l = maxloc_i.I;


                        maxloc_i = Misc.GetSignalMaxCI(r, rsp, rep);
                        double value_maxloc_r = maxloc_i.C;
                        int maxloc_r = maxloc_i.I;


                        maxloc_i = Misc.GetSignalMinCI(l, lsp, lep);
                        double value_minloc_l = maxloc_i.C;
                        int minloc_l = maxloc_i.I;

                        maxloc_i = Misc.GetSignalMinCI(r, rsp, rep);
                        double value_minloc_r = maxloc_i.C;
                        int minloc_r = maxloc_i.I;

                        maxloc_i = Misc.GetSignalMinCI(bp, bsp, bep);
                        double value_minloc_bp = maxloc_i.C;
                        int minloc_bp = maxloc_i.I;


                        maxloc_i = Misc.GetSignalMaxCI(bp, bsp, bep);
                        double value_maxloc_bp = maxloc_i.C;
                        int maxloc_bp = maxloc_i.I;

                        kdata.lmax = value_maxloc_l;
                        kdata.lmaxloc = maxloc_l;
                        kdata.rmax = value_maxloc_r;
                        kdata.rmaxloc = maxloc_r;
                        kdata.lmin = value_minloc_l;
                        kdata.lminloc = minloc_l;
                        kdata.rmin = value_minloc_r;
                        kdata.rminloc = minloc_r;
                        kdata.bmin = value_minloc_bp;
                        kdata.bminloc = minloc_bp;
                        kdata.bmax = value_maxloc_bp;
                        kdata.bmaxloc = maxloc_bp;

                        kdata.bsp = bsp;
                        kdata.bep = bep;



                        // Seconds from the averaged peak to its trough. More than 1 s, which is a
                        // gap above 256 samples at 256 Hz, rejects the candidate.
                        double time_travel = (double)(minloc_bp - maxloc_bp) / (double)fs;
                        if (time_travel > 1)
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Too long, probably not a K complex");
                        }

                        // Absolute sample-to-sample change: any step above 11 on either tapered
                        // channel rejects the candidate.
                        double[] deriv_l = Misc.Abs(Misc.Diff(l));
                        double[] deriv_r = Misc.Abs(Misc.Diff(r));

                        if ((Misc.GetSignalMax(deriv_l) > 11) || (Misc.GetSignalMax(deriv_r) > 11))
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Signal derivative too steep, REM/blinks?");
                        }


                        if ((bsp == -1) | (bep == -1))
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("No zero crossings, cannot isolate K complex");
                        }
                        else
                        {


                            // GetKPlateau examines the descending stretch from each peak to its
                            // trough. cpoint is the crossing's offset inside that stretch; for
                            // example, maxloc_l = 100 and lcp = 140 give 40.
                            double[] minl = Misc.GetSegment(l, maxloc_l, minloc_l);
                            double[] minr = Misc.GetSegment(r, maxloc_r, minloc_r);
                            double[] minbp = Misc.GetSegment(bp, maxloc_bp, minloc_bp);

                            double sensitivity_maximum = 0.55;
                            double sensitivity_sum = 0.75;
                            double sensitivity_plateau = 0.5;

                            KPlateau values_l = GetKPlateau(minl, (lcp - maxloc_l));
                            double topnessl = values_l.topplateau;
                            double pvalmidl = values_l.midplateau;

                            KPlateau values_r = GetKPlateau(minr, (rcp - maxloc_r));
                            double toppnessr = values_r.topplateau;
                            double pvalmidr = values_r.midplateau;


                            // Not yet in use
                            KPlateau values_bp = GetKPlateau(minbp, (int)(best_corr_pos - maxloc_bp));
                            double toppness_bp = values_bp.topplateau;
                            double pvalmid_bp = values_bp.midplateau;


                            // Plateau rules apply only when both top plateau fractions reach 0.2.
                            // Then, in order, a summed top fraction above 0.75, a summed mid
                            // fraction above 0.55, or a single top fraction above 0.5 rejects;
                            // only the first matching reason is recorded.
                            if (topnessl >= 0.2 && toppnessr >= 0.2)
                            {
                                if ((topnessl + toppnessr) > sensitivity_sum)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Excessive top plateau");
                                }
                                else if ((pvalmidl + pvalmidr) > sensitivity_maximum)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Excessive mid plateau");
                                }
                                else if (topnessl > sensitivity_plateau || toppnessr > sensitivity_plateau)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Excessive top plateau on single segment");
                                }
                            }

                            kdata.lcp = lcp;
                            kdata.rcp = rcp;
                            kdata.lsp = lsp;
                            kdata.lep = lep;
                            kdata.rsp = rsp;
                            kdata.rep = rep;



                            if ((rsp < 0) | (lsp < 0) | (rep < 0) | (lep < 0))
                            {
                                possible_kcomplex = true;
                                rejecttext.Add("Cannot isolate K complex");
                            }
                            else
                            {




                                // lg and rg are shifted so both crossings land at the same index.
                                // The channel whose crossing comes earlier gets zeros prepended
                                // for the difference, then is cut or zero-padded to the other's
                                // length. Example: lcp = 120 and rcp = 100 prepend 20 zeros to rg,
                                // moving its crossing to 120.
                                double[] lg = Misc.CloneArray(l);
                                double[] rg = Misc.CloneArray(r);

                                if (lcp > rcp)

                                {

                                    double[] fp = new double[lcp - rcp];
                                    rg = Misc.JoinSegments(fp, rg);

                                    int plen = lg.Length;
                                    Array.Resize(ref rg, plen);

                                }
                                else
                                {

                                    double[] fp = new double[rcp - lcp];
                                    lg = Misc.JoinSegments(fp, lg);

                                    int plen = rg.Length;
                                    Array.Resize(ref lg, plen);

                                }


                                // The first correlation spans from the earlier start point to the
                                // later crossing (the peak side). The second spans from the
                                // earlier crossing to the later end point (the trough side). Each
                                // sum is divided by its sample count, and either mean below 500
                                // rejects.
                                int cs = Math.Min(lsp, rsp);
                                int ce = Math.Max(lcp, rcp);

                                double corr_centre = (double)Correlation.GetCorrelation(Misc.GetSegment(lg, cs, ce), Misc.GetSegment(rg, cs, ce));
                                corr_centre = corr_centre / (double)(ce - cs + 1);
                                cs = Math.Min(lcp, rcp);
                                ce = Math.Max(lep, rep);

                                double corr_wholesegment = (double)Correlation.GetCorrelation(Misc.GetSegment(lg, cs, ce), Misc.GetSegment(rg, cs, ce));
                                corr_wholesegment = corr_wholesegment / (ce - cs + 1);

                                if (corr_centre < 500 || corr_wholesegment < 500)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Part of K complex is anticorrelated (rem-like)");
                                }
                                // bpp is in samples while the height from Misc.GetSignalHeight is
                                // in signal units, so this rejects waves more than four times
                                // wider than they are high. Example: a height of 50 allows up to
                                // 200 samples.
                                double complexheight = Misc.GetSignalHeight(bp);
                                if (bpp > (complexheight * 4))
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Too fat.");
                                }

                                // Each extreme was searched over its full start-to-end range. This
                                // check therefore requires every peak to lie between its start
                                // point and its crossing, and every trough between its crossing
                                // and its end point.
                                if ((minloc_l < lcp) | (minloc_r < rcp) | (minloc_l > lep) | (minloc_r > rep) | (maxloc_l > lcp) | (maxloc_r > rcp) | (maxloc_r < rsp) | (maxloc_l < lsp))
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Malformed wave, bounds check error");

                                }
                            }
                            // left_width and d1_a are the left channel's peak-side width, and
                            // right_width and d2_a its trough-side width; width_l/d1_a_r and
                            // width_r/d2_a_r are the same for the right channel.
                            int left_width = lcp - lsp;
                            int right_width = lep - lcp;

                            int width_r = rep - rcp;
                            int width_l = rcp - rsp;
                            int d1_a = (lcp - lsp);
                            int d2_a = (lep - lcp);
                            int d1_a_r = (rcp - rsp);
                            int d2_a_r = (rep - rcp);



                            // Rejected as too short only when both channels span less than 0.45 s
                            // (115.2 samples at 256 Hz); the & evaluates both sides.
                            if ((lep - lsp) < (double)fs * 0.45 & (rep - rsp) < (double)fs * 0.45)
                            {
                                possible_kcomplex = true;
                                rejecttext.Add("Too short to be a K complex");
                            }



                            // Applies when either channel's peak side is under half a second (128
                            // samples at 256 Hz). The wave is then rejected if, on both channels,
                            // the trough side exceeds 1.7 times the peak side. Example: a peak
                            // side of 80 and trough side of 150 gives 150 > 136.
                            if ((left_width < (fs / 2)) | (width_l < (fs / 2)))
                            {
                                if (d2_a_r > (d1_a_r * 1.7) && d2_a > (left_width * 1.7))
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Pointy max but flat min (L)");
                                }
                            }

                            // Compares the steepest step before the crossing with the steepest
                            // after it, so lcp must index into the derivative. A peak side more
                            // than 2.5 times steeper rejects only when the trough stays above -80,
                            // so deep troughs are spared.
                            if ((lcp < deriv_l.Length) && (Misc.GetSignalMax(deriv_l, 0, lcp) > (Misc.GetSignalMax(deriv_l, lcp, (deriv_l.Length - 1)) * 2.5)) && value_minloc_l > -80)
                            {


                                possible_kcomplex = true;
                                rejecttext.Add("Too much variation between positive and negative side slopes (L)");
                            }


                            // Same test on the right channel, with an added guard that rcp is not
                            // negative.
                            if ((rcp < deriv_r.Length) && (rcp > -1) && (Misc.GetSignalMax(deriv_r, 0, rcp) > (Misc.GetSignalMax(deriv_r, rcp, (deriv_r.Length - 1)) * 2.5)) && value_minloc_r > -80)
                            {
                                possible_kcomplex = true;
                                rejecttext.Add("Too much variation between positive and negative side slopes (R)");
                            }



                            // ysteep values are samples per unit of amplitude between each extreme
                            // and the crossing, so smaller means steeper. Example: a peak of 50
                            // lying 60 samples before the crossing gives 1.2; a trough of -80
                            // lying 40 samples after gives 0.5.
                            double ysteep1 = (lcp - maxloc_l) / value_maxloc_l;
                            double ysteep2 = (minloc_l - lcp) / Math.Abs(value_minloc_l);
                            double ysteep1r = (rcp - maxloc_r) / value_maxloc_r;
                            double ysteep2r = (minloc_r - rcp) / Math.Abs(value_minloc_r);

                            // A peak side more than three times flatter than the trough side, on
                            // both channels, rejects.
                            if ((ysteep1 / ysteep2) > 3 && (ysteep1r / ysteep2r) > 3)
                            {
                                possible_kcomplex = true;
                                rejecttext.Add("No straight center diagonal");
                            }


                            double minsteep1 = Math.Min(ysteep1, ysteep2);
                            double minsteep2 = Math.Min(ysteep1r, ysteep2r);
                            // Either channel whose steeper half still needs more than 2 samples
                            // per unit is rejected.
                            if ((minsteep1 > 2) | (minsteep2 > 2))
                            {
                                possible_kcomplex = true;
                                rejecttext.Add("Mid-line not steep enough");
                            }

                            double avysteep = (double)(ysteep1 + ysteep2) / 2.0;
                            double avysteepr = (double)(ysteep1r + ysteep2r) / 2.0;

                            // Applies when both channels average under 0.7 samples per unit. A
                            // peak whose lead-in from the start point is more than three times its
                            // drop to the crossing on one channel, and more than twice on the
                            // other, rejects; the two ifs test the channels in swapped roles.
                            if ((avysteep < 0.7) & (avysteepr < 0.7))
                            {
                                if ((maxloc_l - lsp) > (lcp - maxloc_l) * 3 && (maxloc_r - rsp) > (rcp - maxloc_r) * 2)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Mid-line too steep for rise time (L)");
                                }
                                if ((maxloc_r - rsp) > (rcp - maxloc_r) * 3 && (maxloc_l - lsp) > (lcp - maxloc_l) * 2)
                                {
                                    possible_kcomplex = true;
                                    rejecttext.Add("Mid-line too steep for rise time (R)");
                                }
                            }

                        }














                        // Crossings more than 0.65 s apart (166.4 samples at 256 Hz) reject.
                        if (Math.Abs(lcp - rcp) > fs * 0.65)
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Centers are too distant");
                        }

                        // A mean trough depth above 1.75 times the mean peak height rejects, for
                        // example troughs of 140 against peaks of 70.
                        double avgnegdef = (Math.Abs(value_minloc_l) + Math.Abs(value_minloc_r)) / 2;
                        double avgposdef = (Math.Abs(value_maxloc_l) + Math.Abs(value_maxloc_r)) / 2;




                        if (avgnegdef > avgposdef * 1.75)
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Negative deflection much stronger than positive, possible blink");
                        }


                        // Three amplitude floors follow: both troughs shallower than 20, either
                        // trough shallower than 15, or either peak below 20 in size. Each rejects
                        // on its own, and several reasons can be added at once.
                        if ((Math.Abs(value_minloc_l) < 20) && (Math.Abs(value_minloc_r) < 20))
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Insufficient negative declination on both channels");
                        }


                        if ((Math.Abs(value_minloc_l) < 15) || (Math.Abs(value_minloc_r) < 15))
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Nearly no negative declination on either channels");
                        }

                        if ((Math.Abs(value_maxloc_l) < 20) || (Math.Abs(value_maxloc_r) < 20))
                        {
                            possible_kcomplex = true;
                            rejecttext.Add("Insufficient positive declination on either channel");
                        }

                        // The centre's height over ±1 s of the low-passed, untapered signal is
                        // compared with the heights of the spans 1-3 s before and after. Starts
                        // are clamped to index 1 and ends to the last sample.
                        int segst = kdata.pos - fs;
                        int segen = kdata.pos + fs;

                        segst = Math.Max(1, segst);
                        segen = Math.Min(segen, lfsignal.Length - 1);

                        double value_centerpoint_l = Misc.GetSignalHeight(Misc.GetSegment(lfsignal, segst, segen));
                        double value_centerpoint_r = Misc.GetSignalHeight(Misc.GetSegment(lfsignalr, segst, segen));

                        segst = kdata.pos - fs * 3;
                        segen = kdata.pos - fs;

                        segst = Math.Max(1, segst);
                        segen = Math.Max(1, segen);
                        segen = Math.Min(segen, lfsignal.Length - 1);


                        double leftneighbourhood1 = Misc.GetSignalHeight(Misc.GetSegment(lfsignal, segst, segen));
                        double leftneighbourhood2 = Misc.GetSignalHeight(Misc.GetSegment(lfsignalr, segst, segen));


                        segst = kdata.pos + fs;
                        segen = kdata.pos + fs * 3;


                        segst = Math.Max(1, segst);
                        segst = Math.Min(segst, lfsignal.Length - 1);
                        segen = Math.Min(segen, lfsignal.Length - 1);


                        double rightneighbourhood1 = Misc.GetSignalHeight(Misc.GetSegment(lfsignal, segst, segen));
                        double rightneighbourhood2 = Misc.GetSignalHeight(Misc.GetSegment(lfsignalr, segst, segen));


                        // The smaller of the two channels' ratios scales the candidate's score.
                        // Example: a centre height of 120 with neighbour heights 40 and 80 gives
                        // 120 / 60 = 2, doubling the score; a quiet centre in busy surroundings
                        // shrinks it.
                        double neghborhood_average1 = value_centerpoint_l / ((leftneighbourhood1 + rightneighbourhood1) / 2);
                        double neghborhood_average2 = value_centerpoint_r / ((leftneighbourhood2 + rightneighbourhood2) / 2);
                        double neghborhood_average = Math.Min(neghborhood_average1, neghborhood_average2);
                        rescorr[kdata.pos] = rescorr[kdata.pos] * neghborhood_average;

                        // Any pre-check rejection is kept, and any shape-test failure is added to
                        // it.
                        kdata.reject = kdata.reject || possible_kcomplex;

                        for (int r1 = 0; r1 < rejecttext.Count; r1++)
                        {
                            kdata.debugtext.Add(rejecttext[r1]);
                        }

                        kcc[i] = kdata;

                    }

                    // Runs for every candidate, including those rejected in the first pass, so no
                    // rejected centre keeps a score.
                    if (kdata.reject == true)
                    {
                        rescorr[kdata.pos] = 0;
                    }

                }


            }

            // Only candidate positions are changed in the second pass; all other positions keep
            // their value from after the threshold step.
            return rescorr;

        }

        /// <summary>
        /// Measures how much of a peak-to-trough stretch udl is flat. Templates ramp from the first
        /// sample to a level pt, stay flat at pt, then ramp to the last sample; they are fitted by
        /// summed absolute error, with the flat part widened in steps of 20 samples. midplateau is
        /// the best flat width plus one, across three placements, divided by udl.Length. topplateau
        /// is the best flat width plus one at the very start, divided by cpoint.
        /// </summary>
        public static KPlateau GetKPlateau(double[] udl, int cpoint)
        {

            int udlen = udl.Length;
            int stepsize = 20;
            // Flat widths run from 0 in steps of 20, up to but not including two thirds of the
            // length. Example: 90 samples give maxs = 60 and widths 0, 20 and 40. The arrays start
            // as NaN, so widths whose template is skipped leave gaps.
            int maxs = (int)Math.Round(udl.Length * 2.0 / 3.0);
            int nsteps = Misc.GetNSteps(maxs, stepsize, stepsize);
            int[] ts1 = new int[nsteps];
            double[] t1 = Enumerable.Repeat(double.NaN, nsteps).ToArray();

            int pos = 0;
            int tops = 0;
            // First placement: plateau centred in the stretch. Example with udlen = 90 and tops =
            // 20: hg = 35, pt is the mean around indices 35-55, the left ramp covers 0-34 and the
            // right ramp 55-89.
            while (tops < maxs)
            {
                double[] seed = new double[udlen];
                int hg = (int)Math.Round((udlen - tops) / 2.0);
                int nl = 0;
                int nh = hg - 1;
                double pt = Misc.meanOfSegment(udl, (int)Math.Round(udlen / 2.0 - tops / 2.0), (int)Math.Round(udlen / 2.0 + tops / 2.0));

                if (pt > udl[udl.Length - 1])
                { // If the peak doesn't keep direction


                    for (int t = 0; t < seed.Length; t++)
                    {
                        seed[t] = pt;
                    }

                    if (nh >= nl)
                    {
                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(udl[nl], pt, nh - nl + 1));
                    }

                    nl = udlen - hg;
                    nh = udlen - 1;

                    if (nh >= nl)
                    {
                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(pt, udl[nh], nh - nl + 1));
                    }

                    ts1[pos] = (tops + 1);
                    // The fit error is the summed absolute difference between the stretch and the
                    // template; templates are only built when pt lies above the last sample.
                    t1[pos] = Misc.Abs(Misc.subtract(udl, seed)).Sum();
                    pos++;
                }
                tops += stepsize;
            }


            int[] ts2 = new int[nsteps];
            double[] t2 = Enumerable.Repeat(double.NaN, nsteps).ToArray();
            pos = 0;

            // Second placement: the plateau starts at the middle and extends right. pt averages
            // from the middle onward, clipped at the last sample, and the left ramp reaches the
            // middle.
            int tops2 = 0;
            while (tops2 < maxs)
            {
                double[] seed = new double[udlen];
                int hg = (int)Math.Round((udlen - tops2) / 2.0);
                int nl = 0;
                int nh = (int)Math.Round(udlen / 2.0);

                int ss = (int)Math.Round(udlen / 2.0);
                int se = (int)Math.Round(udlen / 2.0 + tops2);
                se = Math.Min(udl.Length - 1, se);
                double pt = Misc.meanOfSegment(udl, ss, se);

                if (pt > udl[udl.Length - 1])
                {

                    for (int t = 0; t < seed.Length; t++)
                    {
                        seed[t] = pt;
                    }


                    if (nh >= nl)
                    {
                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(udl[nl], pt, nh - nl + 1));
                    }

                    nl = (int)Math.Round(udlen / 2.0 + hg - 1);
                    nh = udlen - 1;

                    if (nh >= nl)
                    {
                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(pt, udl[nh], nh - nl + 1));
                    }

                    ts2[pos] = tops2 + 1;
                    t2[pos] = Misc.Abs(Misc.subtract(udl, seed)).Sum();
                    pos++;
                }
                tops2 += stepsize;
            }

            int[] ts4 = new int[nsteps];
            double[] t4 = Enumerable.Repeat(double.NaN, nsteps).ToArray();
            pos = 0;


            // Third placement: the plateau ends at the middle and extends left. The averaging
            // start is clamped at 0, and the right ramp begins at index udlen - se.
            int tops4 = 0;
            while (tops4 < maxs)
            {
                double[] seed = new double[udlen];
                int hg = (int)Math.Round((udlen - tops4) / 2.0);
                int nl = 0;
                int nh = (int)Math.Round(udlen / 2.0 - hg);

                int ss = (int)Math.Round(udlen / 2.0 - tops4);
                ss = Math.Max(ss, 0);
                int se = (int)Math.Round(udlen / 2.0);
                double pt = Misc.meanOfSegment(udl, ss, se);

                if (pt > udl[udl.Length - 1])
                {


                    for (int t = 0; t < seed.Length; t++)
                    {
                        seed[t] = pt;
                    }

                    if (nh >= nl)
                    {

                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(udl[nl], pt, nh - nl + 1));
                    }

                    nl = udlen - se;
                    nh = udlen - 1;

                    if (nh >= nl)
                    {
                        Misc.OverwriteSegment(ref seed, nl, Misc.linspace(pt, udl[nh], nh - nl + 1));
                    }

                    ts4[pos] = tops4 + 1;
                    t4[pos] = Misc.Abs(Misc.subtract(udl, seed)).Sum();
                    pos++;

                }
                tops4 += stepsize;
            }

            CI cvl = Misc.GetSignalMinCI(t4);

            // Errors and widths from all three placements are joined in the same order, so one
            // index picks both. The lowest error gives midplateau, or 0 when GetSignalMinCI
            // returns -1.
            t1 = Misc.JoinSegments(t1, t2);
            t1 = Misc.JoinSegments(t1, t4);
            ts1 = Misc.JoinSegments(ts1, ts2);
            ts1 = Misc.JoinSegments(ts1, ts4);
            cvl = Misc.GetSignalMinCI(t1);
            int m2 = cvl.I;

            double rvpval = 0;
            double rvpvalmid = m2 == -1 ? 0 : (double)ts1[m2] / udlen;


            // topplateau stays 0 unless cpoint lies inside udl, from 1 to udl.Length - 1.
            if (cpoint > (udl.Length - 1) || cpoint < 1)
            {
                rvpval = 0;
            }
            else
            {


                ts1 = new int[nsteps];
                t1 = Enumerable.Repeat(double.NaN, nsteps).ToArray();
                pos = 0;

                tops = 0;
                // Top-plateau templates are flat at the mean of udl from 0 to tops, then ramp from
                // that level to udl[cpoint] between index tops and cpoint. Each is compared with
                // udl from index 1 to cpoint.
                while (tops < maxs)
                {
                    double[] seed = new double[udlen];
                    int hg = tops;
                    int nl = 0;
                    int nh = hg;
                    double pt = Misc.meanOfSegment(udl, nl, nh);

                    int cl = hg;


                    int nl2 = cl;
                    int nh2 = cpoint;

                    if (pt > udl[udl.Length - 1])
                    { // If the peak doesn't keep direction


                        for (int t = 0; t < seed.Length; t++)
                        {
                            seed[t] = pt;
                        }

                        if (nh2 >= nl2)
                        {
                            Misc.OverwriteSegment(ref seed, nl2, Misc.linspace(pt, udl[cpoint], nh2 - nl2 + 1));


                        }

                        ts1[pos] = tops + 1;

                        t1[pos] = Misc.Abs(Misc.subtract(Misc.GetSegment(udl, 1, cpoint), seed)).Sum();

                        pos++;
                    }
                    tops += stepsize;
                }

                cvl = Misc.GetSignalMinCI(t1);
                // Example: cpoint = 50 and a best tops of 20 give (20 + 1) / 50 = 0.42.
                rvpval = (double)ts1[cvl.I] / (double)cpoint;



            }


            KPlateau kpl = new KPlateau();
            kpl.midplateau = rvpvalmid;
            kpl.topplateau = rvpval;

            return kpl;
        }


        /// <summary>
        /// Fits the widths of the positive half-wave before crossing lcp and of the negative
        /// half-wave after it; both parts include the crossing sample. Each side is matched against
        /// triangles whose base grows in steps of 30 samples and whose apex is that side's extreme
        /// value. The width with the lowest summed absolute error wins, and -1 is reported when
        /// GetSignalMinCI returns -1. real_k_width is the sum of both widths.
        /// </summary>
        public static KComplexWidth GetRealKComplexWidth(double[] dl, int lcp)
        {

            double[] deflection = Misc.GetSegment(dl, 0, lcp);
            double[] deflection_neg_pos = Misc.GetSegment(dl, lcp, dl.Length - 1);
            int stepsize = 30;

            int deflectionlen = deflection.Length;
            double pt = Misc.GetSignalMax(deflection);
            int nsteps = Misc.GetNSteps(deflectionlen, stepsize, stepsize);
            double[] error_l1 = new double[nsteps];
            int[] t_peakwidth_l = new int[nsteps];
            int pos = 0;

            int peakwidth_l = 0;
            // Left triangles end at 0 on the crossing and reach further back as the width grows.
            // Example with 100 samples and width 60: zero up to index 37, rising from 38 to 69,
            // falling from 69 to 99.
            while (peakwidth_l < deflectionlen)
            {
                double[] seed = new double[deflectionlen];
                int nl = Math.Max(0, (int)Math.Round(deflectionlen - 1 - peakwidth_l / 2.0));
                int nh = deflectionlen - 1;

                Misc.OverwriteSegment(ref seed, nl, Misc.linspace(pt, 0, nh - nl + 1));

                nl = Math.Max(0, (int)(deflectionlen - 2 - peakwidth_l));
                nh = (int)Math.Round(deflectionlen - 1 - peakwidth_l / 2.0);

                Misc.OverwriteSegment(ref seed, nl, Misc.linspace(0, pt, nh - nl + 1));

                t_peakwidth_l[pos] = peakwidth_l;
                error_l1[pos] = Misc.Abs(Misc.subtract(deflection, seed)).Sum();
                pos++;
                peakwidth_l += stepsize;
            }

            CI cvl2 = Misc.GetSignalMinCI(error_l1);

            int pkwidth_l = cvl2.I == -1 ? -1 : t_peakwidth_l[cvl2.I];


            deflectionlen = deflection_neg_pos.Length;
            int nsteps2 = Misc.GetNSteps(deflectionlen, stepsize, stepsize);
            // The right side uses the minimum after the crossing as its apex.
            pt = Misc.GetSignalMin(deflection_neg_pos);

            error_l1 = new double[nsteps2];
            t_peakwidth_l = new int[nsteps2];
            pos = 0;

            peakwidth_l = 0;
            // Right triangles start at 0 on the crossing. With width 60 the seed falls from 0 to
            // pt over indices 0-30, returns to 0 over 30-60, and stays 0 after that.
            while (peakwidth_l < deflectionlen)
            {
                double[] seed = new double[deflectionlen];
                int nl = 0;
                int nh = (int)Math.Round(peakwidth_l / 2.0);

                Misc.OverwriteSegment(ref seed, nl, Misc.linspace(0, pt, nh - nl + 1));

                nl = (int)Math.Round(peakwidth_l / 2.0);
                nh = peakwidth_l;

                Misc.OverwriteSegment(ref seed, nl, Misc.linspace(pt, 0, nh - nl + 1));

                t_peakwidth_l[pos] = peakwidth_l;
                error_l1[pos] = Misc.Abs(Misc.subtract(deflection_neg_pos, seed)).Sum();
                pos++;
                peakwidth_l += stepsize;
            }

            CI cvl4 = Misc.GetSignalMinCI(error_l1);

            int pkwidth_r = cvl4.I == -1 ? -1 : t_peakwidth_l[cvl4.I];

            // Example: widths of 90 and 120 give a total width of 210 samples.
            int widthpos = pkwidth_r + pkwidth_l;

            KComplexWidth kpl = new KComplexWidth();
            kpl.leftpeaksize = pkwidth_l;
            kpl.rightpeaksize = pkwidth_r;
            kpl.real_k_width = widthpos;
            return kpl;
        }
    }
}
