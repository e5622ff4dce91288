/*
 * Splits a left and a right signal into fixed epochs, approximates each channel in each epoch by a
 * chain of straight line segments, and turns those segments and Bubbler detections into per-epoch
 * score totals. SketchAll cuts the inputs into 7680-sample epochs and runs Sketch on each epoch in
 * parallel. Sketch finds mirror-symmetric peaks and places breakpoints at their turning points. It
 * then fits forward and backward lines from each breakpoint, joins overlapping pairs, covers the
 * remaining stretches with straight segments and merges near-collinear neighbours through
 * MergeSegments. Tri reads the stored segment lists from hr.h.AllSegments, pairs rising and
 * falling segments, filters bubbles and sums scores, and GetTriEnvelope walks the same epoch grid
 * to collect Tri's totals per epoch. Segment x values are offsets from the epoch start, so Tri
 * must slice every per-sample array with the same epoch bounds that were used to build the
 * segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JaldeDex {
    /// <summary>
    /// All members are static and the class holds no fields, so results move only through return
    /// values, the ref list passed to MergeSegments, and the HypRec read by Tri.
    /// </summary>
    public class Sketcher {

        // returns one List<SketchSegment>[2] per epoch (left and right signal)
        public static List<SketchSegment>[][] SketchAll( double [] eegl_noa_processed1, double [] eegr_noa_processed1, double [] slopes) {
             int siglen = eegl_noa_processed1.Length;
             // Step equals length, so epochs abut without overlap. GetTriEnvelope uses the same
             // two values, and Tri looks up AllSegments by that epoch counter, so both places must
             // change together.
             int epochlength = 7680;
             int epochstep = 7680;
             // The result array is sized by Misc.GetNSteps. The slots are filled from the segs
             // list built below, one slot per whole epoch.
             int ts = Misc.GetNSteps( siglen, epochlength, epochstep );
             List<SketchSegment>[][] AllSegments = new List<SketchSegment>[ts][];

             int startpos = 0;
             int endpos = startpos + epochlength - 1;
             List<segment> segs = new List<segment>();
             // Only epochs that end inside the signal are kept. With siglen 20000 the epochs are
             // [0,7679] and [7680,15359]; the next would end at 23039, so samples 15360 to 19999
             // are never sketched.
             while( endpos < siglen ) {
                segment seg = new segment( startpos, endpos );
                segs.Add( seg );
                startpos += epochstep;
                endpos = startpos + epochlength - 1;
             }

             // Each iteration writes only its own slot AllSegments[i], and the input arrays are
             // only read here, so the iterations do not write to any shared array in this method.
             Parallel.For(0, segs.Count, i => {
                 double[] bit    = Misc.GetSegment(eegl_noa_processed1, segs[i].startpos, segs[i].endpos);
                 double[] bitr   = Misc.GetSegment(eegr_noa_processed1, segs[i].startpos, segs[i].endpos);
                 double[] slice  = Misc.GetSegment(slopes, segs[i].startpos, segs[i].endpos);
                 AllSegments[i] = Sketch(bit, bitr, slice);
             });
             
             return AllSegments;
        }

        /*
         * bit = left
         * bitr = right
         */
        public static List<SketchSegment>[] Sketch(double[] bit, double[] bitr, double[] slope_both) {
            // [2] returned, each is a List<SketchSegment>, EEL and then EER
            List<SketchSegment>[] fsegs_allpts = new List<SketchSegment>[2];

            // eyeblink_minabs is used only near the end, as the floor for Misc.ZeroBelow on the
            // MyDiff trace. signalheight_cutoff decides whether a window's symmetry correlation is
            // computed at all.
            int eyeblink_minabs = 15;
            // Symmetry correlations below 0.5 are forced to 0, so weak matches cannot win a centre
            // even after slope weighting.
            double eyeblink_mincorr = 0.50;
            double signalheight_cutoff = 40.0;
            // With sweepleq 51, sweepb 20 and the bound below sweepheq 128, the tried window
            // widths are 51, 71, 91 and 111. Window centres advance by sweepstep, 8 samples.
            int sweepleq = 51;
            int sweepheq = 128;
            int sweepb = 20;
            int sweepstep = 8;

            // Every later read of slope_both in this method sees the result of Misc.circshift with
            // shift 1, not the array the caller passed in.
            slope_both = Misc.circshift(slope_both, 1);

            int L = bit.Length;
            double[] blink_LR_map  = new double[L]; 
            int [,] blink_LR_epochs = new int[L, 2];

            // Pass lr == 1 sketches bit (left) into slot 0, and pass lr == 2 sketches bitr (right)
            // into slot 1. Everything below up to the AddRange is repeated for each pass.
            for (int lr = 1; lr <= 2; lr++) {
                fsegs_allpts[lr-1] = new List<SketchSegment>();
                // The score map and window table are reallocated for each channel so that
                // left-channel peaks cannot leak into the right channel's breakpoints.
                blink_LR_map = new double[L];
                blink_LR_epochs = new int[L, 2];
                double[] use_this_bit;
                if (lr == 1)
                    use_this_bit = bit;
                else
                    use_this_bit = bitr;

                // halfsweepheq is 64, which keeps every window inside the epoch. For L 7680 the
                // last centre is 7616, and the widest window there spans 7560 to 7671.
                int halfsweepheq = (int)Math.Ceiling((double)sweepheq / 2.0);
                for (int i = halfsweepheq; i <= L - halfsweepheq; i += sweepstep) {
                    // Scores start at 0 and replacement needs a strictly larger score, so a centre
                    // where every width scores 0 keeps startpos_at_maxcorr at -1 and is never
                    // recorded.
                    double maxcorr_found = 0.0;
                    int startpos_at_maxcorr = -1;
                    int endpos_at_maxcorr = 0;

                    for (int sweep_diff = sweepleq; sweep_diff < sweepheq; sweep_diff += sweepb) {

                        int sd = sweep_diff;
                        double tempcorr = 0.0;

                        // sd / 2 is integer division before the conversion to double. For i 64 and
                        // sd 51: 64 - 25 - 1 gives startpos 38, and endpos is 38 + 51 = 89.
                        int startpos = (int)System.Math.Floor((double)i - sd / 2) - 1;
                        int endpos  = (int)System.Math.Floor((double)startpos + sd);
                        double[] p_bit = Misc.GetSegment(use_this_bit, startpos, endpos);
                        double height = Misc.GetSignalHeight(p_bit);
                        // The window is split in half and the second half is reversed, so a shape
                        // that mirrors itself about the centre gives a high correlation between
                        // seg1 and seg2.
                        int hlfway = (int)System.Math.Floor((double)p_bit.Length / 2.0);
                        double[] seg1 = Misc.GetSegment(p_bit, 0, hlfway - 1);
                        double[] seg2 = Misc.GetSegment(p_bit, hlfway, p_bit.Length - 1);
                        seg2 = Misc.Reverse(seg2);

                            // Windows whose height (from Misc.GetSignalHeight) is under 40 keep
                            // tempcorr at 0 and cannot become the best width.
                            if (height >= signalheight_cutoff) {
                                tempcorr = Correlation.MyCorrCoef(seg1, seg2);
                            }
                        if (tempcorr < eyeblink_mincorr) {
                            tempcorr = 0;
                        }
                        // The surviving correlation is multiplied by the largest shifted slope
                        // inside the window, so among equally symmetric windows the steeper one
                        // scores higher.
                        tempcorr *= Misc.GetSignalMax(slope_both, startpos, endpos);

                        // With strict greater-than, a tie keeps the earlier, narrower width.
                        if (tempcorr > maxcorr_found) {
                            maxcorr_found = tempcorr;
                            startpos_at_maxcorr = startpos;
                            endpos_at_maxcorr = endpos;
                        }
                    } //sweepdiff_loop

                    if (startpos_at_maxcorr > -1) {
                        blink_LR_map[i] = maxcorr_found;
                        blink_LR_epochs[i, 0] = startpos_at_maxcorr;
                        blink_LR_epochs[i, 1] = endpos_at_maxcorr;
                    }


                }// i loop

                // After Misc.non_max_sup_1d (arguments 36 and 0), each entry that is still
                // positive is treated as one peak. Its window comes from blink_LR_epochs at the
                // same index.
                blink_LR_map = Misc.non_max_sup_1d(blink_LR_map, 36, 0);

                double[] LRepochs = new double[blink_LR_map.Length];

                List<int> ends_list = new List<int>();
                int endsStep = 8;

                // adding the pointySegment code here
                for (int j = 0; j < blink_LR_map.Length; j++) {
                    if (blink_LR_map[j] > 0) {
                        int this_startpos = blink_LR_epochs[j, 0];
                        int this_endpos   = blink_LR_epochs[j, 1];

                        // LRepochs receives each peak's score over its window, but nothing later
                        // in this method reads it.
                        Misc.fill(ref LRepochs, this_startpos, this_endpos, blink_LR_map[j]);
                        double[] curr_vect = Misc.GetSegment(use_this_bit, this_startpos, this_endpos);
                        // The peak window is reduced to Length / 8 points, so each point of
                        // curr_vect stands for endsStep original samples. This is what the index
                        // conversion after the loop relies on.
                        curr_vect = Misc.Shrink( curr_vect, curr_vect.Length/endsStep);

                        List<double> diffvect = new List<double>();
                        // diffvect[0] is a placeholder so that list index equals split position
                        // ep. The first and last points are never candidate split points.
                        diffvect.Add(0);
                        // For each interior split ep, the value is the absolute difference between
                        // the summed Misc.Diff of points 0..ep and that of points ep+1..end. The
                        // largest value picks the turning point.
                        for (int ep = 1; ep < curr_vect.Length - 1; ep++) {
                            // prev side
                            double prev = Misc.Diff(Misc.GetSegment(curr_vect, 0, ep)).Sum();
                            double post = Misc.Diff(Misc.GetSegment(curr_vect, ep + 1, curr_vect.Length - 1)).Sum();
                            diffvect.Add( Math.Abs(prev - post ));
                        }
                        var thispeak = Misc.GetSignalMaxCI(diffvect.ToArray());
                        int z_found = thispeak.I;

                        // The point index is mapped back to a sample. For this_startpos 1000 and
                        // z_found 3, the breakpoint is 1000 - 1 + 4 * 8 = 1031.
                        ends_list.Add( this_startpos - 1 + (z_found + 1) * endsStep);
                    }
                    // j loop
                }

                int endStep = 8;
                int maxlen = sweepheq; // 128;

                List<SketchSegment> allsegs1 = new List<SketchSegment>();
                List<SketchSegment> allsegs2 = new List<SketchSegment>();

                // Duplicates are removed and the list is sorted because each breakpoint's side
                // length is measured to its neighbours in ends_list.
                ends_list = ends_list.Distinct().ToList();
                ends_list.Sort();

                // From each breakpoint the code fits one line going forward (k == 1, into
                // allsegs1) and one going backward (k == 2, into allsegs2). Each side keeps only
                // its lowest-cost candidate.
                for (int i = 0; i < ends_list.Count; i++) {
                    List<int[]> out1inds = new List<int[]>();
                    List<double[]> out1 = new List<double[]>();
                    List<double> out1cost = new List<double>();

                    List<int[]> out2inds = new List<int[]>();
                    List<double[]> out2 = new List<double[]>();
                    List<double> out2cost = new List<double>();

                    // two steps.... after then before
                    for (int k = 1; k <= 2; k++) {
                        int ini = ends_list[i];                        
                        
                        int wl = 0;

                        // k==1, want x_after minus this_x
                        //  k==2 want this_x - x_before

                        #region side_length
                        if (k == 1) {
                            // The forward side can reach the next breakpoint, or the epoch end for
                            // the last one; the backward side can reach the previous breakpoint,
                            // or the epoch start for the first. For breakpoints [200, 300, 500]
                            // and i == 1, the forward wl is 200 and the backward wl is 100.
                            if (i == ends_list.Count-1) {
                                wl = use_this_bit.Length - 1 - ini;
                            } else {
                                wl = ends_list[i + 1] - ends_list[i];
                            }
                        }
                        if (k == 2) 
                        {
                            if (i == 0)
                                wl = ini;
                            else
                                wl = ends_list[i] - ends_list[i - 1]; 
                        }
                        #endregion

                        // Candidate lengths run from min(wl, 16) to min(128, wl) in steps of
                        // endStep (8). For wl 100 that gives 16, 24, and so on up to 96, because
                        // 104 would exceed 100.
                        int currlen = Math.Min(wl, 16);
                        int maxlen_theselines = Math.Min(maxlen, wl);

                        while (currlen <= maxlen_theselines) {

                            int startpos = 0;
                            int endpos = 0;

                            if (k == 1) {
                                startpos = ini;
                                endpos = ini + currlen;
                            }
                            if (k == 2) {
                                endpos = ini;
                                startpos = ini - currlen;
                            }

                            // A candidate whose slicing or local means throw
                            // IndexOutOfRangeException is dropped silently. This can happen near
                            // the epoch edges, where the ±4-sample end windows reach outside the
                            // signal.
                            try {
                                double[] seg = Misc.GetSegment(use_this_bit, startpos, endpos);
                                // Line endpoints are the means of the 9-sample neighbourhoods
                                // around startpos and endpos, not raw samples, so a single noisy
                                // sample does not set the line height.
                                double mean_st = Misc.meanOfSegment(use_this_bit, startpos - 4, startpos + 4);
                                double mean_fin = Misc.meanOfSegment(use_this_bit, endpos - 4, endpos + 4);

                                double[] seg2 = Misc.linspace(mean_st, mean_fin, seg.Length);

                                // The cost is the sum of squared residuals divided by the sum of
                                // squares of signal plus line, then divided by the squared length.
                                // The length term favours longer candidates when fits are
                                // comparable.
                                double errcost = Misc.Square(Misc.Abs(Misc.subtract(seg, seg2))).Sum() / Misc.Square(Misc.Abs(Misc.add(seg, seg2))).Sum();
                                errcost = errcost / Math.Pow(seg.Length, 2.0);
                                double[] realseg = Misc.Abs(Misc.subtract(seg, seg2));

                                // If any residual exceeds 20, the cost is multiplied by 3 times
                                // the count of samples above 20 (as returned by Misc.findHigher).
                                // For example, 10 such samples multiply the cost by 30.
                                if (Misc.GetSignalMax(realseg) > 20) {
                                    double ler = Misc.findHigher(realseg, 20).Length;
                                    errcost = errcost * 3 * ler;
                                }

                                if (k == 1)
                                {
                                    out1inds.Add(new int[] {startpos,endpos});
                                    out1.Add(new double[] { mean_st, mean_fin });
                                    out1cost.Add(errcost);
                                }
                                if (k == 2)
                                {
                                    out2inds.Add(new int[] {startpos,endpos});
                                    out2.Add(new double[] { mean_st, mean_fin });
                                    out2cost.Add(errcost);
                                }
                            } catch (IndexOutOfRangeException) {
                            }

                            currlen += endStep;

                        }


                        if (k == 1) {
                            // Exact zero costs are replaced by 1.0e11 before the minimum is taken,
                            // so a zero cost never wins. An empty cost list adds no segment for
                            // that side of the breakpoint.
                            double[] c = (double[])out1cost.ToArray().Clone();
                            if (c.Length != 0) {
                                Misc.replaceValues(ref c, 0, 1.0e11);

                                int cind = Misc.GetSignalMinCI(c).I;

                                int[] besti = out1inds[cind];
                                double[] besto = out1[cind];

                                SketchSegment curr = new SketchSegment();
                                curr.x1 = besti[0];
                                curr.x2 = besti[1];
                                curr.y1 = besto[0];
                                curr.y2 = besto[1];

                                allsegs1.Add(curr);
                            }
                        }
                        if (k == 2) {
                            double[] c = (double[])out2cost.ToArray().Clone();
                            if (c.Length != 0) {
                                Misc.replaceValues(ref c, 0, 1.0e11);
                                int cind = Misc.GetSignalMinCI(c).I;

                                int[] besti = out2inds[cind];
                                double[] besto = out2[cind];

                                SketchSegment curr = new SketchSegment();
                                curr.x1 = besti[0];
                                curr.x2 = besti[1];
                                curr.y1 = besto[0];
                                curr.y2 = besto[1];
                                allsegs2.Add(curr);
                            }
                        }
                    }//k
                }//i

                // This loop compares every forward segment with every backward segment and either
                // discards a backward segment or reshapes the pair so they meet at one fitted
                // apex. Later comparisons use the coordinates already changed by earlier ones.
                for (int thisr_i = 0; thisr_i < allsegs1.Count; thisr_i++) {
                    int x1 = allsegs1[thisr_i].x1;
                    int x2 = allsegs1[thisr_i].x2;

                    for (int thisl_i = 0; thisl_i < allsegs2.Count; thisl_i++) {
                        int thatx1 = allsegs2[thisl_i].x1;
                        int thatx2 = allsegs2[thisl_i].x2;

                        int lenR = x2 - x1;
                        int lenL = thatx2 - thatx1;

                        // A backward segment marked -1/-1 has length 0, so this test skips it in
                        // all later comparisons.
                        if (lenR > 0 && lenL > 0) {
                            int overlap = Misc.GetSegmentOverlap(x1, x2, thatx1, thatx2);
                            if (overlap > 1) {
                                int might_be_eye_movement = 1;
                                // This test applies only when the overlap covers more than 70% of
                                // both segments. The slope of each segment is then taken from the
                                // raw signal at its two ends.
                                if (overlap > (lenR * 0.7) && overlap > (lenL * 0.7)) {
                                    double ilrmy = use_this_bit[x1];
                                    double ilrfin = use_this_bit[x2];
                                    double irlmy = use_this_bit[thatx1];
                                    double irlfin = use_this_bit[thatx2];

                                    double left = (ilrfin - ilrmy) / lenR;
                                    double right = (irlfin - irlmy) / lenL;

                                    double theta1 = Math.Atan(left) / Math.PI * 180;
                                    double theta2 = Math.Atan(right) / Math.PI * 180;

                                    // Two heavily overlapping lines that point the same way, with
                                    // angles differing by less than 10 degrees, describe the same
                                    // stretch. The backward one is marked with -1 and removed
                                    // after this loop.
                                    if ((!double.IsNaN(theta1) && !double.IsNaN(theta2) && Math.Sign(theta1) == Math.Sign(theta2) && Math.Abs(Math.Abs(theta2) - Math.Abs(theta1)) < 10)) {
                                        // bad sweep
                                        allsegs2[thisl_i].x1 = -1;
                                        allsegs2[thisl_i].x2 = -1;
                                        might_be_eye_movement = 0;
                                    }
                                }

                                if (might_be_eye_movement == 1) {

                                    // The search span runs from the backward segment's start to
                                    // the forward segment's end, the whole region that the pair
                                    // covers.
                                    int Rstart = thatx1;
                                    int Lfin   = x2;

                                    double RLmy = use_this_bit[Rstart];
                                    double LRfin = use_this_bit[Lfin];
                                    double[] usebit = Misc.GetSegment(use_this_bit, Rstart, Lfin);

                                    List<int> thisarr = new List<int>();
                                    List<double> othis = new List<double>();
                                    List<double> oscost = new List<double>();

                                    // Candidate apex positions are every 8 samples, at least 8
                                    // samples inside each end. Each candidate is scored by the
                                    // summed absolute error of a two-piece line from the signal at
                                    // Rstart, through the signal at ei, to the signal at Lfin.
                                    for (int ei = Rstart + endStep; ei <= (Lfin - endStep); ei += endStep) {
                                        int ei_ = ei;
                                        double this_prog = use_this_bit[ei];
                                        double[] ising = new double[usebit.Length];
                                        int lenFirstPart = ei_ - Rstart;
                                        int lenSecPart = usebit.Length - lenFirstPart;
                                        // ising is filled with the rising piece up to lenFirstPart
                                        // - 1 and then the second piece over the tail. The second
                                        // linspace has lenSecPart + 1 points so that it ends
                                        // exactly at LRfin.
                                        Misc.Replace(ref ising, 0, lenFirstPart - 1, Misc.linspace(RLmy, this_prog, lenFirstPart), -1, -1);
                                        Misc.Replace(ref ising, ising.Length - lenSecPart - 1, ising.Length - 1, Misc.linspace(this_prog, LRfin, lenSecPart + 1), -1, -1);
                                        double ghjo = Misc.Abs(Misc.subtract( ising, usebit)).Sum();

                                        thisarr.Add(ei_);
                                        othis.Add(this_prog);
                                        oscost.Add(ghjo);
                                    }

                                    int min_cost_ind = 0;
                                    if (oscost.Count == 0) {
                                        // When the span is too short for any candidate, the apex
                                        // falls back to the integer midpoint of Rstart and Lfin.
                                        min_cost_ind = (int)Math.Floor( (double)(Lfin + Rstart) / 2.0);
                                    }
                                    else
                                    {
                                        CI tMin = Misc.GetSignalMinCI(oscost.ToArray());
                                        min_cost_ind = thisarr[tMin.I];
                                    }

                                    // Whichever segment starts first gets its end moved to the
                                    // apex, and the other gets its start moved there. Both take
                                    // the raw signal value at the apex, so the two lines meet at
                                    // one point.
                                    if (allsegs1[thisr_i].x1 < allsegs2[thisl_i].x1) {
                                        double liomy = use_this_bit[min_cost_ind];
                                        allsegs1[thisr_i].x2 = min_cost_ind;
                                        allsegs2[thisl_i].x1 = min_cost_ind;
                                        allsegs1[thisr_i].y2 = liomy;
                                        allsegs2[thisl_i].y1 = liomy;
                                    } else {
                                        double liomy = use_this_bit[min_cost_ind];
                                        allsegs2[thisl_i].x2 = min_cost_ind;
                                        allsegs1[thisr_i].x1 = min_cost_ind;
                                        allsegs2[thisl_i].y2 = liomy;
                                        allsegs1[thisr_i].y1 = liomy;
                                    }
                                } // might sweep
                            } // overlap
                        } // length
                    } // allsegs2 loop
                } // allsegs1 loop




                // Removal runs from the end so that RemoveAt does not shift indices that are still
                // to be visited.
                for (int i = allsegs2.Count - 1; i >= 0; i--) {
                    if (allsegs2[i].x1 == -1 || allsegs2[i].x2 == -1) {
                        allsegs2.RemoveAt(i);
                    }
                }

                for (int i = allsegs1.Count - 1; i >= 0; i--) {
                    if (allsegs1[i].x1 == -1 || allsegs1[i].x2 == -1) {
                        allsegs1.RemoveAt(i);
                    }
                }

                List<SketchSegment> segments = new List<SketchSegment>();
                // useTop is the Misc.MyDiff trace of the channel (arguments 16 and 4). Values
                // below eyeblink_minabs (15) are zeroed before non-zero runs are collected.
                double[] useTop = Misc.MyDiff(use_this_bit, 16, 4);

                Misc.ZeroBelow(ref useTop, eyeblink_minabs);

                // The second argument is floor(128 * 0.08) = 10. Only the per-sample map of the
                // runs is kept here.
                double[] out_map = Misc.GetNonZeroSegments(useTop, (int)Math.Floor((128.0 * 0.08)), 100000).map;

                double[] curr_reshape = new double[use_this_bit.Length];

                for (int i = 0; i < allsegs1.Count; i++) {
                    int startpos = allsegs1[i].x1;
                    int endpos = allsegs1[i].x2;
                    Misc.fill(ref curr_reshape, startpos, endpos, 1);
                }
                
                for (int i = 0; i < allsegs2.Count; i++) {
                    int startpos = allsegs2[i].x1;
                    int endpos = allsegs2[i].x2;
                    Misc.fill(ref curr_reshape, startpos, endpos, 1);
                }

                for (int i = 0; i < curr_reshape.Length; i++) {
                    if (curr_reshape[i] > 0)
                        out_map[i] = 0;
                }

                // Every remaining non-zero run becomes a Straight segment whose ends are ±4-sample
                // means. Its span is also marked in curr_reshape, so the gap search below skips
                // it.
                List<segment> nzs_straight = Misc.GetNonZeroSegments(out_map, 1, 100000).nzs;

                for (int i = 0; i < nzs_straight.Count; i++) {
                    int curr_nz1 = nzs_straight[i].startpos;
                    int curr_nz2 = nzs_straight[i].endpos;

                    double iomy = Misc.meanOfSegment(use_this_bit, curr_nz1 - 4, curr_nz1 + 4);
                    double iolfin = Misc.meanOfSegment(use_this_bit, curr_nz2 - 4, curr_nz2 + 4);

                    SketchSegment curr = new SketchSegment();
                    curr.x1 = curr_nz1;
                    curr.x2 = curr_nz2;
                    curr.y1 = iomy;
                    curr.y2 = iolfin;

                    segments.Add(curr);

                    Misc.fill(ref curr_reshape, curr_nz1, curr_nz2, 1);
                }

                // Gaps not covered by any segment are collected with arguments 20 and 170, and
                // each gap is tested as a candidate straight segment.
                List<segment> zs_straight = Misc.GetZeroSegments(curr_reshape, 20, 170).nzs;

                for (int i = 0; i < zs_straight.Count; i++) {
                    int curr_nz1 = zs_straight[i].startpos;
                    int curr_nz2 = zs_straight[i].endpos;

                    double[] ore = Misc.GetSegment(use_this_bit, curr_nz1, curr_nz2);

                    // The line ends are the means of indices 0 to 3 and of the last five indices
                    // of the gap.
                    double miny = Misc.meanOfSegment(ore, 0, 3);
                    double miny2 = Misc.meanOfSegment(ore, ore.Length - 1 - 4, ore.Length - 1);

                    double[] space = Misc.linspace(miny, miny2, ore.Length);

                    double[] mmap = Misc.Abs(Misc.subtract(ore, space));

                    double mmax = Misc.GetSignalMax(mmap);
                    double mmax_prop = ((double)(Misc.findHigher(mmap, 10).Length)) / ((double)ore.Length);

                    // A gap segment is kept only if its largest deviation from the line is at most
                    // 20 and at most 30% of its samples deviate by more than 10. For example, a
                    // 100-sample gap with 25 samples above 10 and a maximum of 18 is kept.
                    if (!(mmax > 20 || mmax_prop > 0.3)) {
                        SketchSegment curr = new SketchSegment();
                        curr.x1 = curr_nz1;
                        curr.x2 = curr_nz2;
                        curr.y1 = miny;
                        curr.y2 = miny2;
                        segments.Add(curr);
                    }
                }

                // allsegs1 holds the forward lines and is tagged Right; allsegs2 holds the
                // backward lines and is tagged Left.
                foreach (SketchSegment s in allsegs1) {
                    s.source = SketchSource.Right;
                }

                foreach (SketchSegment s in allsegs2) {
                    s.source = SketchSource.Left;
                }

                foreach (SketchSegment s in segments) {
                    s.source = SketchSource.Straight;
                }

                List<SketchSegment> allsegs = new List<SketchSegment>();

                allsegs.AddRange(allsegs1);
                allsegs.AddRange(allsegs2);
                allsegs.AddRange(segments);

                // assign lengths and angles
                for (int i = 0; i < allsegs.Count; i++) {
                    int currx1 = allsegs[i].x1;
                    int currx2 = allsegs[i].x2;
                    double curry1 = allsegs[i].y1;
                    double curry2 = allsegs[i].y2;

                    
                    // horiz counts both endpoints, so a segment from 100 to 199 has horiz 100.
                    int horiz = currx2 - currx1 + 1;
                    double vert = curry2 - curry1;

                    // key point!!!
                    vert = vert * 3;

                    // The vertical change is tripled before the angle is taken, and the angle is
                    // floored in degrees. For horiz 100 and vert 10, vert becomes 30, the angle is
                    // floor(16.7) = 16, and the length is about 104.4.
                    double angleinrad = Math.Atan(vert / horiz);
                    angleinrad = Math.Floor(angleinrad / Math.PI * 180);

                    double length = Math.Sqrt(horiz * horiz + vert * vert);

                    allsegs[i].length = length;
                    allsegs[i].angle = angleinrad;

                }


                // Sorting by x1 is required because the merge pass below compares only list
                // neighbours.
                allsegs.Sort(delegate(SketchSegment c1, SketchSegment c2) { return c1.x1.CompareTo(c2.x1); });

                // The pass checks pairs (this_i, this_i + 1) for this_i below Count - 2. The bound
                // is recomputed whenever a merge shrinks the list.
                int ths = allsegs.Count - 2;

                int this_i = 0;
                System.Collections.ArrayList skipvals = new System.Collections.ArrayList();
                for (; this_i < ths; this_i++) {
                    SketchSegment curr = allsegs[this_i];
                    SketchSegment next = allsegs[this_i + 1];

                    int endx = curr.x2;
                    int startn = next.x1;

                    // The next segment must start at or after the current segment's end and less
                    // than 16 samples later. Indices returned by earlier merges are skipped.
                    if (!skipvals.Contains(this_i) && (startn >= endx) && (startn - endx < 16)) {

                        double ca = curr.angle;
                        double na = next.angle;

                        // Angles must share a sign, and their absolute difference divided by their
                        // absolute sum must be under 0.05. For 40 and 42 this is 2 / 82 ≈ 0.024,
                        // so they merge; 40 and 46 give 6 / 86 ≈ 0.07, so they do not.
                        if (!double.IsNaN(ca) && !double.IsNaN(na) && Math.Sign(ca) == Math.Sign(na) && (double)Math.Abs( Math.Abs(ca) - Math.Abs(na)) / (double)Math.Abs(Math.Abs(ca) + Math.Abs(na)) < 0.05) {

                            List<int[]> merge_segs = new List<int[]>();
                            merge_segs.Add(new int[] { this_i, this_i + 1 });

                            int before = allsegs.Count;

                            // MergeSegments edits allsegs in place through ref. A shorter list
                            // afterwards means the merge was accepted.
                            MergeSegmentsResult returned = Sketcher.MergeSegments(ref allsegs, merge_segs, use_this_bit);

                            int after = allsegs.Count;

                            if (returned.sk.Count > 0) {
                                skipvals.AddRange(returned.sk);
                            }

                            // After an accepted merge, the pass restarts near the list start
                            // because the indices have shifted and the new merged segment may now
                            // qualify with its neighbour.
                            if (after < before) {
                                ths = allsegs.Count - 2;
                                this_i = 0;
                            }

                        } // angles check

                    } // check on endpoint
                } // i loop

                fsegs_allpts[lr - 1].AddRange(allsegs);

            } // left right loop

            return fsegs_allpts;
        }


        /*
         * merges each group of listed segments into a single segment, as long as
         * the merged line stays close to usebit; returns the segments and the merged indices
         */
        public static MergeSegmentsResult MergeSegments(ref List<SketchSegment> this_allsegs, List<int[]> merge_segs, double [] usebit) {
 
            // returns 
            List<int> skipvals  = new List<int>();

            // indices gives each list position a group label, where 0 means no group. Pairs that
            // share a position join the same label, and each label's first-to-last index range is
            // fitted with one line, which is kept only if it stays within 50 of usebit.
            int[] indices = new int [this_allsegs.Count] ;

            int cnt_i = 0;


            foreach (int[] s in merge_segs) {
                int a = s[0];
                int b = s[1];

                // A pair with both positions unlabelled opens a new label. Otherwise it takes the
                // larger existing label. For pairs {2,3} and {3,4}, positions 2, 3 and 4 all get
                // label 1.
                if ((indices[a] == 0) && (indices[b] == 0)) {
                    cnt_i++;
                }
                else {
                    cnt_i = Math.Max(indices[a], indices[b]);
                }
                indices[a] = cnt_i;
                indices[b] = cnt_i;

            }


            List<int[]> segs_to_merge = new List<int[]>();

            // For each label, the first and last positions carrying it form one contiguous range.
            // A label on a single position is ignored.
            for (int i = 1; i <= Misc.GetSignalMaxInt(indices, 0, indices.Length - 1); i++) {
                int startind = -1;
                int endind = -1;

                for (int j = 0; j < indices.Length; j++) {
                    if (indices[j] == i) {
                        if (startind == -1)
                            startind = j;
                        endind = j;
                    }
                }

                if (startind != endind && startind>-1 && endind>-1) {
                    segs_to_merge.Add(new int[] { startind,endind });
                }
            }


            List<int> include_inds = new List<int>();

            for (int i = 0; i < segs_to_merge.Count; i++) {
                int startind = segs_to_merge[i][0];
                int endind   = segs_to_merge[i][1];

                List<SketchSegment> group_segs = new List<SketchSegment>();

                group_segs.AddRange( this_allsegs.GetRange(startind, endind - startind + 1));

                int startg = -1;
                int endg = -1;

                // find min x1, and max x2....for ALL in the group
                int mn1 = -1;
                int mn2 = -1;

                // The start comes from the group member with the smallest x1 and the end from the
                // member with the largest x2, with y1 and y2 taken from those same members.
                for (int j = 0; j < group_segs.Count; j++) {

                    if (group_segs[j].x1 < mn1 || (mn1 == -1)) {
                        mn1 = group_segs[j].x1;
                        startg = j;
                    }

                    if (group_segs[j].x2 > mn2 || (mn2 == -1)) {
                        mn2 = group_segs[j].x2;
                        endg = j;
                    }
                }

                double startg_y1 = group_segs[startg].y1;
                double endg_y2 = group_segs[endg].y2;

                // Unlike Sketch, horiz here is x2 - x1, without the + 1. The vertical change is
                // again tripled before the floored degree angle is taken.
                int horiz = mn2 - mn1;
                double vert = endg_y2 - startg_y1;

                // key point!!!
                vert = vert * 3;

                double angleinrad = Math.Atan(vert / horiz);
                angleinrad = Math.Floor(angleinrad * 180 / Math.PI);

                double length = Math.Sqrt(horiz * horiz + vert * vert);


                SketchSegment curr = new SketchSegment();
                curr.x1 = mn1;
                curr.x2 = mn2;
                curr.y1 = startg_y1;
                curr.y2 = endg_y2;
                curr.source = SketchSource.Merge;

                curr.angle = angleinrad;
                curr.length = length;

                double[] want = Misc.GetSegment(usebit, mn1, mn2);
                double[] found = Misc.linspace(startg_y1, endg_y2, horiz + 1);

                // The merge is accepted only if the straight line between the chosen end heights
                // stays within 50 of the signal at every sample of the span.
                if (Misc.GetSignalMax(Misc.Abs(Misc.subtract(want,found))) < 50 ) {
                    // The merged segment is appended at the end, which leaves the indices of the
                    // members to be removed unchanged.
                    this_allsegs.Add(curr);
                    for (int j = startind; j <= endind; j++) {
                        include_inds.Add(j);
                    }
                    skipvals.Add(startind);
                    skipvals.Add(endind);
                }


            }

            // Removing in descending index order keeps each remaining index valid while earlier
            // ones are deleted.
            include_inds.Sort();
            include_inds.Reverse();
            // remove them from allsegs

            for (int i = 0; i < include_inds.Count; i++) {
                this_allsegs.RemoveAt(include_inds[i]);
            }

            // The list is re-sorted by x1 so the appended merged segment returns to its place
            // among its neighbours. sk reports the group end indices of accepted merges.
            this_allsegs.Sort(delegate(SketchSegment c1, SketchSegment c2) { return c1.x1.CompareTo(c2.x1); });

            MergeSegmentsResult result = new MergeSegmentsResult();
            result.segments = this_allsegs;
            result.sk = skipvals;

            return result;
        }


        /// <summary>
        /// Per-epoch scoring. Segment pairs from the stored sketch give blink-like scores (deltas,
        /// delta_badblink, eyeblinks, badblink). Two Bubbler passes give sems and rems/badrem.
        /// Every array is sliced with startpos..endpos, so indices match the epoch-relative segment
        /// coordinates.
        /// </summary>
        public static TriResult Tri(ref HypRec hr, int epochn, int startpos, int endpos) {
            TriResult rslt = new TriResult();
            // Segs[0] and Segs[1] are the left and right lists that Sketch built for this epoch.
            List<SketchSegment>[] Segs = hr.h.AllSegments[epochn];

            double[] curr_epochR = Misc.GetSegment( hr.h.eegl_noa, startpos, endpos);
            double[] curr_epochL = Misc.GetSegment( hr.h.eegr_noa, startpos, endpos);

            double[] pa   = Misc.GetSegment(hr.h.eegl_noa_processed1, startpos, endpos);
            double[] par  = Misc.GetSegment(hr.h.eegr_noa_processed1, startpos, endpos);

            double[] LFadj      = Misc.GetSegment(hr.h.LFadjustments, startpos, endpos);
            double[] current_emilol       = Misc.GetSegment(hr.l.eeg_corr.emi, startpos, endpos);

            double[] eegl_detrend;
            double[] eegr_detrend;

            // realpart, used only for the 1200 height test, comes from the raw eegl/eegr epoch
            // after FilterBuilder.ProcessZeroPhase with HPF_70 weights.
            FilterWeights hp = FilterBuilder.HPF_70();
            eegl_detrend = FilterBuilder.ProcessZeroPhase(hp, Misc.GetSegment(hr.h.eegl, startpos, endpos));
            eegr_detrend = FilterBuilder.ProcessZeroPhase(hp, Misc.GetSegment(hr.h.eegr, startpos, endpos));


            // MovementMap has one value per 256 samples. For startpos 7680 and endpos 15359,
            // startep is 30 and endep is ceil(59.996) - 1 = 59, clamped to the map's last index.
            int startep = (int)System.Math.Max(0,Math.Floor((double)startpos / 256.0));

            int endep = (int)Math.Ceiling((double)endpos / 256.0) -1;
            if (endep >= hr.h.MovementMap.Length) {
                endep = hr.h.MovementMap.Length - 1;
            }
            double[] Surface_Map_EOG = Misc.GetSegment( hr.h.MovementMap, startep, endep);


            double eyeblinks = 0;
            double deltas = 0;
            double delta_badblink = 0;
            double badblink = 0;
            double rems = 0;
            double badrem = 0;
            double sems = 0;

            // Both channels add into the same running totals, except sems, which is assigned at
            // the end of each pass.
            for (int lr = 1; lr <= 2; lr++) {
                double[] realpart;
                if (lr == 1)
                    realpart = eegl_detrend;
                else
                    realpart = eegr_detrend;

                double[] curr_main; 
                
                if (lr == 1)
                    curr_main = pa; 
                else
                    curr_main = par;

                double[] curr_EMG;
                if (lr == 1)
                    curr_EMG = Misc.GetSegment(hr.h.eegl_emg, startpos, endpos);
                else
                    curr_EMG = Misc.GetSegment(hr.h.eegr_emg, startpos, endpos);


                List<SketchSegment> segs = Segs[lr - 1];

                double[] markedDelta = new double[curr_main.Length];
                double[] markedBlink = new double[curr_main.Length];

                if (segs.Count > 0) {
                    int x_distance_cutoff = 50;

                    // Each segment is compared with up to four following segments, so a pair may
                    // have up to three smaller segments between its two members.
                    for (int i = 0; i < segs.Count - 1; i++) {
                        int how_many = Math.Min(4, segs.Count - i - 1);

                        int s1x1 = segs[i].x1;
                        int s1x2 = segs[i].x2;
                        double s1a = segs[i].angle;
                        double s1l = segs[i].length;

                        for (int k = 1; k <= how_many; k++) {
                            int s2x1 = segs[i + k].x1;
                            int s2x2 = segs[i + k].x2;
                            double s2a = segs[i + k].angle;
                            double s2l = segs[i + k].length;

                            //Check not computed correlation, but just looking at the angle:
                            double ylen1 = Math.Abs(segs[i].y2 - segs[i].y1);
                            double ylen2 = Math.Abs(segs[i + k].y2 - segs[i + k].y1);


                            // At least one member must change height by more than 50.
                            if (ylen1 > x_distance_cutoff || ylen2 > x_distance_cutoff) {
                                // Members must slope in opposite directions, their absolute angles
                                // must differ by under 15 degrees, and their lengths must be
                                // similar, with |l1 - l2| / (l1 + l2) below 0.5. For example,
                                // angles 70 and -68 with lengths 120 and 100 pass.
                                if (!double.IsNaN(s1a) && !double.IsNaN(s2a) && (Math.Sign(s1a) == -Math.Sign(s2a)) && (Math.Abs(Math.Abs(s1a) - Math.Abs(s2a)) < 15) && (Math.Abs(s1l - s2l) / (s1l + s2l)) < 0.5) {
                                    //Looks like a pair....
                                    bool really_looks_like_a_pair = false;

                                    if (k == 1)
                                        really_looks_like_a_pair = true;

                                    List<double> lsubs = new List<double>();
                                    if (!really_looks_like_a_pair) {
                                        List<SketchSegment> swplist = segs.GetRange(i + 1, k - 1);

                                        for (int h = 0; h < swplist.Count; h++)
                                            lsubs.Add(swplist[h].length);

                                        // A non-adjacent pair counts only if the gap between its
                                        // members is under 51 samples and no intervening segment
                                        // is longer than either member. The lengths of those
                                        // intervening segments also add to the score.
                                        if ((s2x1 - s1x2) < 51 && Misc.findHigher(lsubs.ToArray(), s1l).Count() == 0 && Misc.findHigher(lsubs.ToArray(), s2l).Count() == 0) {
                                            really_looks_like_a_pair = true;
                                        }
                                    }

                                    if (really_looks_like_a_pair) {
                                        // max_h is the largest LFadj value across the whole pair
                                        // span. It is used by the two max_h tests below.
                                        double max_h  = Misc.GetSignalMax(LFadj, s1x1, s2x2);

                                        double howbigarecorners = Math.Abs(s2a - s1a);

                                        int len_s1s2 = s2x2 - s1x1;

                                        // The score is the floored total length of both members
                                        // and any intervening segments. It is multiplied by the
                                        // corner size for both deltas and delta_badblink.
                                        double score = Math.Floor(s1l + s2l + Misc.Sum(lsubs.ToArray()));

                                        double mean_emi = Misc.meanOfSegment(current_emilol, s1x1, s2x2);
                                        int surf_s1 = (int)Math.Max(0, Math.Floor((double)s1x1 / 256.0));
                                        // The pair's sample range is converted to MovementMap
                                        // indices relative to startep. Any positive value there
                                        // fails the pair.
                                        int surf_s2 = (int)Math.Min(Surface_Map_EOG.Length - 1, Math.Ceiling((double)s2x2 / 256.0));
                                        double max_surf = Misc.maxOfSegment(Surface_Map_EOG, surf_s1, surf_s2);
                                        bool fail = false;

                                        // Every listed test can set fail, and none clears it.
                                        // Among them: the span must be at least 64 samples, the
                                        // score at least 350 and the corner at least 130 degrees,
                                        // and the first member's angle must be above 1.
                                        if (Misc.GetSignalHeight(realpart, s1x1, s1x2) > 1200)
                                            fail = true; // no chance for great eye motion, just noise to fix
                                        if (len_s1s2 < 64)
                                        fail = true;
                                        if (score < 350) fail = true;
                                        if (howbigarecorners < 130) fail = true;
                                        if (max_surf > 0) fail = true;
                                        if (mean_emi < -10) fail = true;
                                        if (max_h > 90) fail = true;

                                        if ( (ylen1 > 200 || ylen2 > 200) && max_h > 40)
                                            fail = true;

                                        if (s1a <= 1) fail = true; //need to have an 'up slope'.

                                        // Passing pairs mark markedBlink and add corners × score
                                        // to deltas. Failing pairs add the same product to
                                        // delta_badblink. For example, 138 × 400 adds 55200.
                                        if (!fail) {
                                            Misc.fill(ref markedBlink, s1x1, s2x2, 1);
                                            deltas += howbigarecorners * score;
                                        } else {
                                            delta_badblink += howbigarecorners * score;
                                        }

                                        // This check runs whether or not the pair failed above. It
                                        // needs a narrow V under 128 samples with a steep fall (<
                                        // -70) then a steep rise (> 70), a height change above 70
                                        // on at least one member, and the first member's change
                                        // above two thirds of the second's.
                                        if (len_s1s2 < 128 && s1a < -70 && s2a > 70) {
                                            if (ylen1 > 70 || ylen2 > 70) {
                                                if (ylen1 > ylen2*2/3) {
                                                    // Any exception raised while slicing or measuring
                                                    // here skips the pair without changing either count.
                                                    try {
                                                        double[] emilol2 = Misc.GetSegment(current_emilol, s1x1, s2x2);
                                                        double[] current_emg2 = Misc.GetSegment(curr_main, s1x1, s2x2);
                                                        // The comparison windows before and after the pair
                                                        // are each 1.5 times the pair span. For a span of
                                                        // 100 samples they cover 150 samples on each side.
                                                        double[] prev_emg2 = Misc.GetSegment(curr_main, s1x1 - (int)Math.Floor(len_s1s2 * 1.5), s1x1);
                                                        double[] then_emg2 = Misc.GetSegment(curr_main, s2x2, s2x2 + (int)Math.Floor(len_s1s2 * 1.5));

                                                        double currheight = Misc.GetSignalHeight(current_emg2);
                                                        double previous_h = Misc.GetSignalHeight(prev_emg2);
                                                        double then_h = Misc.GetSignalHeight(then_emg2);
                                                        bool fail2 = true;
                                                        // The pair must be more than 1.2 times taller than
                                                        // both neighbouring windows. Otherwise badblink
                                                        // grows by one.
                                                        if (currheight > previous_h*1.2 && currheight>then_h*1.2) {
                                                            if (Misc.meanOfSegment(emilol2) > 10) {
                                                                // It also needs a mean emi above 10, a pair index
                                                                // above 0, a preceding height below 37, and EMG
                                                                // within the widened window below 8 times the
                                                                // epoch's mean EMG. Only then does ylen1 + ylen2 go
                                                                // to eyeblinks.
                                                                if (i > 0 && previous_h < 37 && (Misc.GetSignalMax(curr_EMG, s1x1 - (int)Math.Floor(len_s1s2 *1.5), s2x2 + (int)Math.Floor(len_s1s2 * 1.5)) < Misc.meanOfSegment(curr_EMG)*8)) {
                                                                    fail2 = false;
                                                                }
                                                            }
                                                        }
                                                        else {
                                                            badblink += 1;
                                                        }

                                                        if (!fail2) {
                                                            Misc.fill(ref markedDelta, s1x1, s2x2, 1);
                                                            double score2 = ylen1 + ylen2;
                                                            eyeblinks += score2;
                                                        }
                                                    } catch (Exception) {
                                                    }
                                                }
                                            }
                                        }
                                        
                                    } // really looks like a pair
                                } // angle check
                            } // length check
                        } //k loop
                    } // i loop
                } //0 length



                int smallestWidth = 51;
                // This first pass searches curr_epochR and curr_epochL with minimum width 170.
                // Each bubble that passes every test below writes its peak-to-peak height into
                // evalMap over its span.
                List<Bubble> Ah = Bubbler.findEyeBubbles(curr_epochR, curr_epochL, 256, 4, 40, 170, 2000);

                double[] evalMap = new double[curr_main.Length];
                double[] markedDeltas = new double[curr_main.Length];

                for (int i = 0; i < Ah.Count; i++) {
                    Bubble curr = Ah[i];
                    int blinklen = curr.x2-curr.x1;
                    double blinkH = Misc.Sum(Misc.GetSegment(LFadj, curr.x1, curr.x2));
                    double blinkmax = Misc.GetSignalMax(Misc.GetSegment(LFadj, curr.x1, curr.x2));
                    bool not_a_real_blink = false;

                    double[] temp_curr = Misc.GetSegment(curr_epochR, curr.x1, curr.x2);
                    double[] temp_fin = Misc.GetSegment(curr_epochL, curr.x1, curr.x2);

                    double[] curr_smooth = Misc.Smooth(temp_curr, 120);
                    double[] fin_smooth = Misc.Smooth(temp_fin, 120);

                    // Each channel is compared with Misc.Smooth(…, 120) of itself. A deviation
                    // above 20 on either channel rejects the bubble.
                    double diffsmoothed = Math.Max(Misc.GetSignalMax(Misc.Abs(Misc.subtract(curr_smooth,temp_curr))), Misc.GetSignalMax(Misc.Abs(Misc.subtract(fin_smooth, temp_fin))));

                    if (Misc.GetSignalMax(Misc.Abs(Misc.subtract(fin_smooth, temp_fin))) > 20 || diffsmoothed > 20) {
                        not_a_real_blink = true;
                    }

                    // The bubble is split into first, middle and last thirds. For each third, the
                    // range is the largest value minus the smallest across both channels.
                    double[] temp_curr1 = Misc.GetSegment(temp_curr, 0, (int)Math.Floor((double)blinklen/3.0)-1);
                    double[] temp_fin1 = Misc.GetSegment(temp_fin, 0, (int)Math.Floor((double)blinklen/3.0)-1);
                    double[] temp_curr2 = Misc.GetSegment(temp_curr, (int)Math.Floor((double)blinklen/3.0), (int)Math.Floor((double)blinklen*2/3.0));
                    double[] temp_fin2 = Misc.GetSegment(temp_fin, (int)Math.Floor((double)blinklen/3.0), (int)Math.Floor((double)blinklen*2/3.0));
                    double[] temp_curr3 = Misc.GetSegment(temp_curr, temp_curr.Length - 1 - (int)Math.Floor((double)blinklen/3.0), temp_curr.Length - 1);
                    double[] temp_fin3 = Misc.GetSegment(temp_fin, temp_curr.Length - 1 - (int)Math.Floor((double)blinklen/3.0), temp_fin.Length-1);
                    double meanabsdiff = Misc.meanOfSegment(Misc.Abs(Misc.subtract(temp_curr, temp_fin)));

                    double diff1max = 0;
                    double diff1min = 0;
                    double diff2max = 0;
                    double diff2min = 0;
                    double diff3max = 0;
                    double diff3min = 0;

                    diff1max = Math.Max(Misc.GetSignalMax(temp_curr1), Misc.GetSignalMax(temp_fin1));
                    diff1min = Math.Min(Misc.GetSignalMin(temp_curr1), Misc.GetSignalMin(temp_fin1));


                    diff2max = Math.Max(Misc.GetSignalMax(temp_curr2), Misc.GetSignalMax(temp_fin2));
                    diff2min = Math.Min(Misc.GetSignalMin(temp_curr2), Misc.GetSignalMin(temp_fin2));

                    diff3max = Math.Max(Misc.GetSignalMax(temp_curr3), Misc.GetSignalMax(temp_fin3));
                    diff3min = Math.Min(Misc.GetSignalMin(temp_curr3), Misc.GetSignalMin(temp_fin3));

                    double diffmax = Math.Max(Misc.GetSignalMax(temp_curr),Misc.GetSignalMax(temp_fin));
                    double diffmin = Math.Min(Misc.GetSignalMin(temp_curr),Misc.GetSignalMin(temp_fin));
                    double diffonmax = diffmax - diffmin;

                    // Taking max and min of the two extremes makes diffon1, diffon2 and diffon3
                    // non-negative ranges. The tests below require both end thirds to vary less
                    // than the middle third.
                    double diffon1max = Math.Max(diff1max , diff1min);
                    double diffon1min = Math.Min(diff1max , diff1min);
                    double diffon1 = diffon1max - diffon1min;

                    double diffon2max = Math.Max(diff2max , diff2min);
                    double diffon2min = Math.Min(diff2max , diff2min);
                    double diffon2 = diffon2max - diffon2min;

                    double diffon3max = Math.Max(diff3max , diff3min);
                    double diffon3min = Math.Min(diff3max , diff3min);
                    double diffon3 = diffon3max - diffon3min;

                    if (Misc.GetSignalMin(Misc.GetSegment(current_emilol, curr.x1,curr.x2)) < -70) {
                        not_a_real_blink = true;
                    }

                    //check along ends:
                    if (diffon1 > diffon2) {
                        not_a_real_blink = true;
                    }

                    if (diffon3 > diffon2) {
                        not_a_real_blink = true;
                    }

                    // Accepted lengths run from 170 to 460.8 samples. Both channels must start and
                    // end within ±50, and their mean absolute difference must be at least 30.
                    if (blinklen < 170) {
                        not_a_real_blink = true;
                    }

                    if (blinklen > 460.8) {
                        not_a_real_blink = true;
                    }

                    if (Math.Abs(temp_curr[0]) > 50 || Math.Abs(temp_fin[0]) > 50) {
                        not_a_real_blink = true;
                    }

                    if (Math.Abs(temp_curr[temp_curr.Length - 1]) > 50 || Math.Abs(temp_fin[temp_fin.Length - 1]) > 50) {
                        not_a_real_blink = true;
                    }

                    if (diffonmax > 150) not_a_real_blink = true;
                    if (meanabsdiff < 30) not_a_real_blink = true;
                    // LFadj limits: the peak must not exceed 100, the sum must not exceed 8000,
                    // and a bubble longer than 256 samples must not sum above 3000.
                    if (blinkmax > 100) not_a_real_blink = true;
                    if (blinkH > 8000) not_a_real_blink = true;
                    if (blinkH > 3000 && blinklen>256) not_a_real_blink = true;

                    // Only bubbles with corr at or below zero can be accepted.
                    if (curr.corr > 0) not_a_real_blink = true;

                    // Because fill writes diffonmax per sample, a bubble's weight in sems is its
                    // height times its length. For example, 80 over 200 samples contributes 16000.
                    if (!not_a_real_blink) {
                        Misc.fill(ref evalMap, curr.x1, curr.x2, diffonmax);
                    }
                } //ending section for MAPPING blinks


                // This second pass searches the processed channels with minimum width 51. Its
                // bubbles feed rems and badrem, and its accepted spans cancel evalMap entries.
                Ah = Bubbler.findEyeBubbles(pa, par, 256, 4, 40, smallestWidth, 2000);
                double[] markedOthers = new double[curr_main.Length];
                for (int i = 0; i < Ah.Count; i++) {
                    Bubble curr = Ah[i];
                    int xstart = curr.x1;
                    int xend = curr.x2;
                    double thiscorr = curr.corr;
                    bool not_a_real_blinkb4 = false;


                    int blinklen = curr.x2-curr.x1;
                    double blinkH = Misc.Sum(Misc.GetSegment(LFadj, curr.x1, curr.x2));
                    double blinkmax = Misc.GetSignalMax(Misc.GetSegment(LFadj, curr.x1, curr.x2));

                    // The same LFadj limits as the first pass apply here. Only these three limits
                    // and the override below decide whether a bubble is considered further.
                    if (blinkmax > 100) not_a_real_blinkb4 = true;
                    if (blinkH > 8000) not_a_real_blinkb4 = true;
                    if (blinkH > 3000 && blinklen > 256) not_a_real_blinkb4 = true;

                    // A strongly anti-correlated bubble (corr < -0.85) with an LFadj peak under
                    // 150 is kept even if the LFadj limits rejected it.
                    if (curr.corr < -0.85 && blinkmax < 150) {
                        // 11 Sep 2017. I think this is the effect of LASTENT (despeaking) - make blinks easier to detect from LF adjusted, without calling them 'blinks'though
                        not_a_real_blinkb4 = false;
                    }

                    if (!not_a_real_blinkb4) {
                        Misc.fill(ref markedOthers, curr.x1, curr.x2, 1);

                        bool too_narrow = false;
                        double corr_cutoff = -0.4;
                        double origcorr = thiscorr;

                        // For bubbles not already below -0.4, the envelope correlation of the two
                        // channels is recomputed. A lower result replaces the correlation and
                        // narrows the span to the envelope's spos/epos.
                        if (curr.corr >= corr_cutoff) {
                            BubbleCorrelation currcorr = Bubbler.BubbleCorrelationEnvelope(Misc.GetSegment(pa, xstart, xend), Misc.GetSegment(par, xstart, xend));

                            if (currcorr.corr < origcorr) {
                                thiscorr = currcorr.corr;
                                xstart = currcorr.spos - 1 + xstart;
                                xend = currcorr.epos - 1 + curr.x1;
                                // A narrowed span shorter than 51 samples counts as badrem instead
                                // of a rem.
                                if (xend - xstart < smallestWidth) {
                                    too_narrow = true;
                                }
                            }
                        }

                        if (!too_narrow) {
                            bool not_an_eye_movement_after_all = false;

                            int x1 = xstart;
                            // The emi checks cover only the first 64 samples of the span, or the
                            // whole span if it is shorter.
                            int x2 = (int)Math.Floor((double)Math.Min(xend, xstart + 64));

                            double minemi = Misc.GetSignalMin(current_emilol, x1, x2);
                            double sumemi = Misc.Sum(Misc.GetSegment(current_emilol, x1, x2));

                            // A deep and large negative emi run (minimum below -100, sum below
                            // -4500) with correlation under 0.2 also counts as a rem even when the
                            // correlation is above -0.4.
                            if (minemi < -100 && sumemi < -4500 && thiscorr < 0.2) {
                                not_an_eye_movement_after_all = true;
                            }

                            if (thiscorr < corr_cutoff | not_an_eye_movement_after_all) {
                                // Each rem adds |minemi| × |correlation| × bubble area and marks
                                // its span in markedDeltas.
                                rems += Math.Abs(minemi) * Math.Abs(thiscorr) * curr.area;
                                Misc.fill(ref markedDeltas, xstart, xend, 1);
                            } else {
                                badrem = badrem + 1;
                            }
                        } else {
                            badrem = badrem + 1;
                        }
                    }
                } // i loop


                // Samples claimed by a rem in markedDeltas are removed from evalMap, so a stretch
                // counted as a rem adds nothing to sems.
                for (int j = 0; j < evalMap.Length; j++) {
                    if (markedDeltas[j] == 1)
                        evalMap[j] = 0;
                }

                sems = Misc.Sum(evalMap);

            } //i loop

            rslt.nbadblinks = badblink;
            rslt.nbadrems   = badrem;
            rslt.nblinks    = eyeblinks;
            rslt.ndeltas    = deltas;
            rslt.nrems      = rems;
            rslt.nsems      = sems;
            rslt.nbaddeltas = delta_badblink;

            return rslt;
        }

        // Runs Tri on each epoch and collects the results
        //
        public static SketcherResults GetTriEnvelope(HypRec hr) {
            // These must stay equal to SketchAll's epoch values, because the counter i is used as
            // the AllSegments index inside Tri.
            int epochlength = 7680;
            int epochstep   = 7680;

            int startpos = 0;
            int endpos = startpos + epochlength - 1;
            int i = 0;

            int ts = Misc.GetNSteps(hr.h.eegl_noa.Length, epochlength, epochstep);
            double[] O = new double[ts];
            double[] O1 = new double[ts];
            double[] O2 = new double[ts];
            double[] O3 = new double[ts];
            double[] O4 = new double[ts];
            double[] O5 = new double[ts];
            double[] O6 = new double[ts];

            // Tri runs once per whole epoch in order. A trailing partial epoch is skipped, which
            // matches SketchAll's loop condition.
            while (endpos < hr.h.eegl_noa.Length) {
                TriResult rslt = Tri(ref hr, i, startpos, endpos);
                // The output arrays are not filled in name order. O holds blinks, O1 badblinks, O2
                // rems, O3 badrems, O4 sems, O5 deltas and O6 baddeltas, as copied into
                // SketcherResults below.
                O[ i] = rslt.nblinks;
                O1[i] = rslt.nbadblinks;
                O5[i] = rslt.ndeltas;
                O2[i] = rslt.nrems;
                O3[i] = rslt.nbadrems;
                O4[i] = rslt.nsems;
                O6[i] = rslt.nbaddeltas;
                startpos += epochstep;
                endpos = startpos + epochlength - 1;
                i++;
            }
            SketcherResults sr = new SketcherResults();
            sr.blinks     = O;
            sr.badblinks  = O1;
            sr.deltas     = O5;
            sr.rems       = O2;
            sr.badrems    = O3;
            sr.sems       = O4;
            sr.baddeltas = O6;

            return sr;
        }
    }
}
