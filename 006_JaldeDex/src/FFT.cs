/*
 * Spectral analysis helpers: windowed spectrograms and power densities, a one-sided STFT and its
 * overlap-add inverse, stripe removal, normalised spectrogram images built from one or two
 * channels, and a detector that finds ridge-shaped bursts in a matrix and scores them. The
 * spectrogram path runs from Ann_CreateSpectro or MySpectrogram through Spectrogram_chunk and
 * Spectrogram down to real_fft and fft, which hand the transform to MKLWrapper. RemoveXYLines then
 * cleans the result through RemoveLines. istft expects the [bin, frame] layout with
 * ceil((nfft+1)/2) rows that stft produces. Every member is static, and no state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Drawing;

namespace JaldeDex
{
    public class FFT
    {

        /// <summary>
        /// Finds ridge-shaped bursts in a matrix indexed [row][column] and returns them as blobs
        /// with a summed score. Rows 0..35 go through a vertical ridge kernel, and the response
        /// gates the data into seed points that are then thresholded with floor. Each seed grows
        /// into a box whose row and column extents are fitted locally. Nearby boxes are merged,
        /// then filtered by height, intensity and contrast, and the means of the kept boxes are
        /// summed into spindlescore. s2 returns a copy of the input with seeds, bands and box
        /// outlines written into it.
        /// </summary>
        public static ConvSTFTResult ConvSTFT(double[][] signal, double floor)
        {



            ConvSTFTResult result = new ConvSTFTResult();

            List<Blob> blobs = new List<Blob>();


            // Only rows 0 through 35 of every column are analysed; all later fixed row numbers
            // (10, 14, 29) refer to this cut.
            double[][] sroi = Misc.Cut(signal, 0, 35, 0, signal[0].Length - 1);


            // NaNs are zeroed first so that one missing cell cannot spread NaN through the 7-tap
            // sums and the smoothing.
            Misc.ZeroNans(ref sroi);
            double[][] orig = (double[][])sroi.Clone();

            // Seven-tap vertical kernel whose weights sum to zero (3×1 − 4×0.75). A flat column
            // therefore gives 0, while a band about three rows tall that is brighter than the rows
            // around it gives a positive response. Example: a lone row of value p with zeros
            // around it yields p at that row.
            double[] deriv_1Dkernel = new double[] { -3.0 / 4.0, -3.0 / 4.0, 1, 1, 1, -3.0 / 4.0, -3.0 / 4.0 };


            double[][] deriv_1D = Misc.GetBlankMatrix(sroi.Length, sroi[0].Length);

            for (int iii = 0; iii < sroi.Length; iii++)
            {
                for (int jjj = 0; jjj < sroi[0].Length; jjj++)
                {
                    for (int kkk = 0; kkk < 7; kkk++)
                    {
                        int ccc;

                        // The row index is clamped to 0..Length−1, so at the top and bottom edges
                        // the edge row is reused. For iii = 0, taps kkk = 0..3 all read row 0.
                        ccc = iii - 3 + kkk;
                        ccc = Math.Max(ccc, 0);
                        ccc = Math.Min(sroi.Length - 1, ccc);

                        deriv_1D[iii][jjj] += deriv_1Dkernel[kkk] * sroi[ccc][jjj];

                    }

                }
            }


            // The ridge response is smoothed with Smooth2a, using the arguments 0 and 4, before
            // thresholding.
            double[][] smoothed = Misc.Smooth2a(deriv_1D, 0, 4);

            // Negative responses are removed with ZeroBelow at 0. Rows 0..9 and rows 29 onward are
            // then filled with 0, so only rows 10..28 keep a response.
            Misc.ZeroBelow(ref smoothed, 0);
            Misc.fill(ref smoothed, 0, 9, 0, smoothed[0].Length - 1, 0);
            Misc.fill(ref smoothed, 29, smoothed.Length - 1, 0, smoothed[0].Length - 1, 0);



            // Dividing by the peak and multiplying by 2 makes the strongest response exactly 2, so
            // the gate in the next step weights sroi by 0..2 according to relative ridge strength.
            Point maxp = Misc.Max2D(smoothed);
            double maxval = smoothed[maxp.X][maxp.Y];

            Misc.divide(ref smoothed, maxval);
            Misc.multiply(ref smoothed, 2);



            // enhanced combines the scaled ridge response with the data through Misc.multiply.
            double[][] enhanced = Misc.multiply(smoothed, sroi);



            // nonmax reduces the gated matrix to peaks, and ZeroBelow then applies floor to them.
            double[][] segmented = Misc.nonmax(enhanced, 0);

            Misc.ZeroBelow(ref segmented, floor);



            // newsig is the annotated copy returned as s2. sroi is never written, and every later
            // measurement reads it.
            double[][] newsig = Misc.Clone(sroi);


            // The first and last 15 columns of the seed map are blanked, so a nonzero seed always
            // lies in columns 15..Length−16 and passes the column test inside the loop.
            Misc.fill(ref segmented, 0, segmented.Length - 1, 0, 14, 0);
            Misc.fill(ref segmented, 0, segmented.Length - 1, segmented[0].Length - 1 - 14, segmented[0].Length - 1, 0);


            // At most 155 seeds are handled, strongest first. Each pass clears a neighbourhood of
            // its seed in segmented, so the next Max2D finds a different seed. When the strongest
            // remaining value is 0, the loop ends by pushing mmm to maxloop.
            int maxloop = 155;
            for (int mmm = 0; mmm < maxloop; mmm++)
            {
                Point max2d = Misc.Max2D(segmented);
                int mx = max2d.X;
                int my = max2d.Y;

                double mval = segmented[mx][my];

                bool breakout = false;
                if (mval == 0)
                {
                    breakout = true;
                    mmm = maxloop;
                }

                if ((my > 14) && (my < (sroi[0].Length - 15)) && (!breakout))
                {

                    double[][] mask = Misc.GetBlankMatrix(sroi.Length, sroi[0].Length);

                    int yy = my;
                    int xx = mx;

                    // rel1 and rel2 are the drops from the seed to the row above and the row below
                    // it. The band grows by one row towards the side whose drop is clearly
                    // smaller, using a ratio of 0.7. Example: seed 10, above 8, below 4 gives rel1
                    // = 2 and rel2 = 6. Since 2 < 4.2, xxl becomes mx−1; since 2 > 8.57 fails, xxr
                    // stays, so the core band is rows mx−1..mx.
                    double rel1 = (sroi[mx][my] - sroi[mx - 1][my]);
                    double rel2 = (sroi[mx][my] - sroi[mx + 1][my]);

                    int xxl = mx;
                    int xxr = mx;

                    if (rel1 < (rel2 * 0.7))
                    {
                        xxl--;
                    }
                    if (rel1 > (rel2 / 0.7))
                    {
                        xxr++;
                    }
                    Misc.Mean2D(sroi, xxl, xxr, my, my);

                    // yin..yout keep the core band before it is widened; the edge scans and the
                    // seed-map clearing below measure against it.
                    int yin = xxl;
                    int yout = xxr;



                    // Scores 1..7 extra rows on each side by comparing the column profile at my
                    // with a Gaussian shape. Each candidate profile is normalised and compared
                    // with a Gaussian of the same length and with a one-shorter Gaussian padded
                    // with a trailing 0. The comparison uses sum|s1−s2| / sum|s1+s2|, which is 0
                    // for identical shapes, and the better of the two scores is kept.
                    double[] qual_list = new double[8];

                    for (int iii = 1; iii <= 7; iii++)
                    {
                        int x1 = xxl - iii;
                        int x2 = xxr + iii;



                        // Widths that would leave the matrix score 100000, and so does slot 0, so
                        // the minimum falls on a valid width whenever one exists.
                        if ((x2 < sroi.Length) && (x1 >= 0))
                        {
                            int length = x2 - x1 + 1;


                            // The one-column cut at my is turned into a vector and normalised, so
                            // the comparison depends on shape rather than level.
                            double[] s1 = Misc.NormMatrix(Misc.GetColumn(Misc.Cut(sroi, x1, x2, my, my), 0));

                            double[] s2 = Misc.Gausswin(length, 1);

                            double[] s3_temp = Misc.Gausswin(length - 1, 1);

                            List<double> storage_s3 = s3_temp.ToList<double>();
                            storage_s3.Add(0);
                            s3_temp = storage_s3.ToArray();

                            double a1 = Misc.Sum(Misc.Abs(Misc.subtract(s1, s2))) / Misc.Sum(Misc.Abs(Misc.add(s1, s2)));
                            double b1 = Misc.Sum(Misc.Abs(Misc.subtract(s1, s3_temp))) / Misc.Sum(Misc.Abs(Misc.add(s1, s3_temp)));



                            qual_list[iii] = Math.Min(a1, b1);

                        }
                        else qual_list[iii] = 100000;


                    }
                    qual_list[0] = 100000;



                    // The index of the lowest score is the number of rows added on each side. For
                    // example, a best score at 3 widens rows 11..12 to rows 8..15.
                    int ssize = Misc.GetSignalMinCI(qual_list).I;

                    xxl = xxl - ssize;
                    xxr = xxr + ssize;




                    // Scans from the bottom of the core band to the widened bottom edge for the
                    // first row whose next row is over 1.5 times brighter, a rise into another
                    // structure. len records that next row, and 0 means none was found; only the
                    // first hit counts because len must still be 0.
                    int len = 0;

                    for (int iii = yout; iii <= xxr; iii++)
                    {
                        if (iii + 1 < sroi.Length)
                        {
                            double cur = sroi[iii][my];

                            if ((sroi[iii + 1][my] > (cur * 1.5)) && (len == 0))
                            {
                                len = iii + 1;
                            }


                        }

                    }


                    // Scans upward from the widened top edge to the core top for the first row
                    // whose row above is below two thirds of it; len2 records that row above.
                    int len2 = 0;

                    for (int iii = xxl; iii >= yin; iii--)
                    {
                        double cur = sroi[iii][my];

                        if ((sroi[iii - 1][my] < (cur / 1.5)) && (len2 == 0))
                        {
                            len2 = iii - 1;
                        }
                    }

                    // Both edges are trimmed by the same amount: the distance from the widened
                    // edge to the row found, taking the smaller distance when both scans hit. len2
                    // counts only when above 10, and 1000 means nothing was found, which leaves
                    // the edges alone. Example: xxl = 8, xxr = 16 and len = 14 give newlen = 2, so
                    // the band becomes rows 10..14.
                    int newlen = 1000;
                    if (len > 0)
                    {
                        newlen = Math.Abs(xxr - len);

                    }

                    if (len2 > 10)
                    {
                        newlen = Math.Min(newlen, Math.Abs(xxl - len2));
                    }
                    if (newlen < 1000)
                    {
                        xxl += newlen;
                        xxr -= newlen;
                    }




                    // Walks outwards from the core band one row per step on both sides. At the
                    // first step where one side is under a third of the other, one row is trimmed
                    // from the dimmer side's edge, and ctx stops any further trimming. Example:
                    // xxl = 10, xxr = 18, yin = 13 and yout = 14 give 9 − (1/2 = 0) = 9 steps.
                    int boxsize = (int)Math.Floor(((double)((xxr - xxl) + 1)) - ((double)((yout - yin) / 2)));
                    int ctx = 0;
                    for (int iii = 0; iii < boxsize; iii++)
                    {
                        if (ctx == 0)
                        {
                            int xr, xl;
                            xr = Math.Min((yout + iii), sroi.Length - 1);
                            xl = (yin - iii);
                            if ((xr > 0) && (xl > 0))
                            {
                                double valr = sroi[xr][my];
                                double vall = sroi[xl][my];

                                if (valr < (vall / 3.0))
                                {
                                    xxr -= 1;
                                    ctx = 1;
                                }

                                if (vall < (valr / 3.0))
                                {
                                    xxl += 1;
                                    ctx = 1;
                                }
                            }
                        }


                    }



                    // Picks the blob's column width. For even widths 4..40 centred on my, the band
                    // rows are cut with values capped through SetAbove(500, 500). The mean of that
                    // centre region is compared with the mean of 5-column flanks on either side.
                    // The contrast for width iii goes into tb[iii−1]; slots never filled stay 0
                    // and ZerosToNans turns them into NaN.
                    double[] tb = new double[40];

                    int y1 = 0;
                    int y2 = 0;
                    int yy1 = 0;
                    int yy2 = 0;

                    for (int iii = 4; iii <= 40; iii += 2)
                    {
                        y1 = (int)Math.Floor((double)my - (double)((double)iii / 2.0));
                        y2 = (int)Math.Ceiling((double)my + (double)((double)iii / 2.0));

                        if ((y2 < sroi[0].Length) && (y1 >= 0))
                        {
                            yy1 = (xxl);
                            yy2 = (xxr);
                            yy2 = Math.Min(yy2, sroi.Length - 1);
                            mask = Misc.Cut(sroi, yy1, yy2, y1, y2);
                            Misc.SetAbove(ref mask, 500, 500);

                            double[][] cutleft = Misc.Cut(sroi, yy1, yy2, Math.Max(0, y1 - 5), y1);
                            double[][] cutright = Misc.Cut(sroi, yy1, yy2, y2, Math.Min(y2 + 5, sroi[0].Length - 1));

                            double ml = Misc.Mean2D(cutleft);
                            double mc = Misc.Mean2D(mask);
                            double mr = Misc.Mean2D(cutright);

                            double diff = mc - ((ml + mr) / 2.0);

                            tb[iii - 1] = diff;
                        }
                    }

                    tb = Misc.ZerosToNans(tb);


                    // Two thirds of the best position becomes the column span. If .I is 11, ccc2
                    // is about 7 and the box spans columns my−4..my+4 after flooring and ceiling;
                    // yy equals my here.
                    double ccc2 = Misc.GetSignalMaxCI(tb).I * 2 / 3;

                    y1 = (int)Math.Floor((double)yy - (double)((double)ccc2 / 2.0));
                    y2 = (int)Math.Ceiling((double)yy + (double)((double)ccc2 / 2.0));

                    // The seed map is cleared over the core rows ±3 and the box columns ±5,
                    // clipped to the matrix, so other seeds inside this burst are not processed
                    // again.
                    int add = 5;
                    int tbl = y1 - add; int tbr = y2 + add;

                    tbl = Math.Max(0, tbl);
                    tbr = Math.Min(tbr, sroi[0].Length - 1);



                    int k1 = Math.Max(0, yin - 3);
                    int k2 = Math.Min(yout + 3, sroi.Length - 1);

                    Misc.fill(ref segmented, k1, k2, tbl, tbr, 0);




                    // intensity is the largest sroi value inside the final box.
                    double sumintensR2 = Misc.Max2DVal(Misc.Cut(sroi, xxl, xxr, y1, y2));


                    // yc is (xxl + xxr + 2) / 4, and a blob is kept only when yc > 7. Example:
                    // rows 12..16 give 30 / 4 = 7.5 and are kept, while rows 10..14 give 6.5 and
                    // are dropped. Clearing the seed map happens either way.
                    double len2x = (double)(xxl + xxr + 2) / (2.0) / 2.0;

                    if (len2x > 7)
                    {
                        // Blob coordinates swap axes relative to sroi: x1/x2 are column bounds and
                        // y1/y2 are row bounds.
                        Blob bb = new Blob();

                        bb.x1 = y1;
                        bb.x2 = y2;
                        bb.y1 = xxl;
                        bb.y2 = xxr;

                        bb.yc = len2x;
                        bb.intensity = sumintensR2;

                        blobs.Add(bb);

                    }


                    // Markers are written into column my of newsig: 1111 over the final band, then
                    // 2222 over the core band (overwriting where they overlap), then 3333 at the
                    // seed.
                    for (int iii = xxl; iii < xxr; iii++)
                    {
                        newsig[iii][my] = 1111;
                    }

                    for (int iii = yin; iii < yout; iii++)
                    {
                        newsig[iii][my] = 2222;
                    }

                    for (int iii = yin; iii < yout; iii++)
                    {
                        newsig[xx][yy] = 3333;
                    }

                }
            }



            bool mergeblobs = true;

            double[][] canvas = Misc.GetBlankMatrix(sroi.Length, sroi[0].Length);



            //
            // remove overlapping blobs
            //


            if (blobs.Count > 0)
            {
                // Blobs are ordered by start column before merging, which fixes the order in which
                // pairs are tried.
                blobs.Sort((blob1, blob2) => blob1.x1.CompareTo(blob2.x1));



                if (mergeblobs)
                {
                    // Pairwise merge loop: for each b1, every other blob b2 is tested. A merge
                    // grows b1 to the union box, removes b2 and resets b1 to −1, so the scan
                    // restarts from the first blob with fresh coverage counts. Each merge removes
                    // one blob, so the loop ends after at most Count−1 merges plus one pass
                    // without merges.
                    int b1 = 0;
                    bool breakout1 = false;

                    while (!breakout1)
                    {



                        // NBenv counts, for each column, how many blobs cover it. It is rebuilt
                        // every outer pass because merges change the boxes.
                        double[] NBenv = GetNBEnv(sroi[0].Length, blobs);




                        // b1's width and height are taken once per outer pass. They stay valid
                        // because b1 only changes in a merge, which also ends the inner loop.
                        int L1 = blobs[b1].x2 - blobs[b1].x1;
                        int H1 = blobs[b1].y2 - blobs[b1].y1;




                        int b2 = 0;
                        bool breakout2 = false;
                        while (!breakout2)
                        {
                            int mmmm = 0;




                            if (b1 != b2)
                            {
                                int L2 = blobs[b2].x2 - blobs[b2].x1;
                                int H2 = blobs[b2].y2 - blobs[b2].y1;




                                // yov and xov are the overlaps of the row ranges and the column
                                // ranges, and ycdiff compares the yc values. b21 is 1 when b2
                                // starts more than 2 columns after b1 ends, and addx is that gap
                                // (negative when the boxes overlap).
                                int yov = Misc.GetSegmentOverlap(blobs[b1].y1, blobs[b1].y2, blobs[b2].y1, blobs[b2].y2);
                                int xov = Misc.GetSegmentOverlap(blobs[b1].x1, blobs[b1].x2, blobs[b2].x1, blobs[b2].x2);



                                double ycdiff = Math.Abs(blobs[b1].yc - blobs[b2].yc);

                                int b21 = 0;
                                if (blobs[b2].x1 > blobs[b1].x2 + 2)
                                {
                                    b21 = 1;
                                }
                                int addx = blobs[b2].x1 - blobs[b1].x2;


                                // First rule: boxes that share more than 2 rows, have yc within 1
                                // and overlap by more than 3 columns are merged.
                                if (yov > 2)
                                {
                                    if (ycdiff <= 1.0)
                                    {
                                        if (xov > 3)
                                        {
                                            mmmm = 1;
                                        }
                                    }

                                }

                                // Second rule: a separate b2 that starts less than 30 columns
                                // after b1 ends, with rows overlapping by more than 1 and yc
                                // within 1, is merged only if no column from b1's start to b2's
                                // end is covered by more than one blob.
                                if ((b21 == 1) && (blobs[b2].x2 > blobs[b1].x1))
                                {
                                    if (yov > 1)
                                    {
                                        if (ycdiff <= 1.0)
                                        {
                                            if (addx < 30)
                                            {
                                                double[] nnn = Misc.GetSegment(NBenv, blobs[b1].x1, blobs[b2].x2);
                                                if (Misc.maxOfSegment(nnn) == 1)
                                                {
                                                    mmmm = 1;
                                                }
                                            }
                                        }
                                    }

                                }




                                // Third rule candidates: b2 starts right of b1 with a gap of at
                                // most 15 columns, and either yc is within 1 with at least 2
                                // shared rows, or yc is within 1.25 with at least 4 shared rows.
                                bool cond1 = ((ycdiff <= 1.0) && (yov >= 2) && (blobs[b2].x1 > blobs[b1].x1) && (!(addx > 15)));
                                bool cond2 = ((ycdiff <= 1.25) && (yov >= 4) && (blobs[b2].x1 > blobs[b1].x1) && (!(addx > 15)));



                                if ((cond1) || cond2)
                                {



                                    // Contrast check: aaa and bbb are the two boxes. cutmid1 and
                                    // cutmid2 are the same columns at rows y1−H..y2−H (clipped at
                                    // 0), and both boxes must have a higher mean than those bands.
                                    // Overlapping or touching pairs (b21 = 0) then merge.
                                    // Separated pairs also need both widths to exceed the gap.
                                    double[][] aaa = Misc.Cut(sroi, blobs[b1].y1, blobs[b1].y2, blobs[b1].x1, blobs[b1].x2);

                                    double[][] bbb = Misc.Cut(sroi, blobs[b2].y1, blobs[b2].y2, blobs[b2].x1, blobs[b2].x2);


                                    int yy1 = Math.Min(blobs[b1].y1, blobs[b2].y1);
                                    int yy2 = Math.Max(blobs[b1].y2, blobs[b2].y2);
                                    double dify = (double)((yy2 - yy1));

                                    // bbbc covers the combined rows over the columns between the
                                    // boxes, and bbbcUP covers the same columns dify rows lower in
                                    // index. A separated pair merges when the bbbcUP mean is below
                                    // the bbbc mean; when bbbc is null, the pair merges without
                                    // that test.
                                    double[][] bbbc = Misc.Cut(sroi, yy1, yy2, blobs[b1].x2, blobs[b2].x1);
                                    double[][] bbbcUP = Misc.Cut(sroi, (int)Math.Max(0, yy1 - dify), (int)(yy2 - dify), blobs[b1].x2, blobs[b2].x1);




                                    double mn1 = Misc.Mean2D(aaa);
                                    double mn2 = Misc.Mean2D(bbb);



                                    double? mmm1 = null;
                                    double? mmm2 = null;

                                    if (bbbc != null)
                                    {
                                        mmm1 = Misc.Mean2D(bbbc);
                                        mmm2 = Misc.Mean2D(bbbcUP);
                                    }

                                    double[][] cutmid1 = Misc.Cut(sroi, Math.Max(0, blobs[b1].y1 - H1), blobs[b1].y2 - H1, blobs[b1].x1, blobs[b1].x2);
                                    double[][] cutmid2 = Misc.Cut(sroi, Math.Max(0, blobs[b2].y1 - H2), blobs[b2].y2 - H2, blobs[b2].x1, blobs[b2].x2);

                                    double mcut1 = Misc.Mean2D(cutmid1);
                                    double mcut2 = Misc.Mean2D(cutmid2);

                                    if ((mcut1 < mn1) && (mcut2 < mn2))
                                    {
                                        if (b21 > 0)
                                        {
                                            if ((L1 > addx) && (L2 > addx))
                                            {



                                                if (bbbc == null)
                                                {
                                                    mmmm = 1;
                                                }
                                                else
                                                {
                                                    if (mmm2 < mmm1)
                                                    {
                                                        mmmm = 1;
                                                    }
                                                }


                                            }
                                        }
                                        else
                                        {
                                            mmmm = 1;
                                        }
                                    }



                                }


                            }



                            if (mmmm == 1)
                            {
                                // The union box replaces b1. yc is recomputed from the union rows
                                // in integer arithmetic, so rows 12..20 give (32 / 2) / 2 = 8.
                                // Intensity becomes the sroi maximum over the union.
                                int tnx1 = Math.Min(blobs[b1].x1, blobs[b2].x1);
                                int tnx2 = Math.Max(blobs[b1].x2, blobs[b2].x2);
                                int tny1 = Math.Min(blobs[b1].y1, blobs[b2].y1);
                                int tny2 = Math.Max(blobs[b1].y2, blobs[b2].y2);

                                double tnyc = ((tny2 + tny1) / 2 / 2);

                                double sumintens2 = Misc.Max2DVal(Misc.Cut(sroi, tny1, tny2, tnx1, tnx2));

                                blobs[b1].x1 = tnx1;
                                blobs[b1].x2 = tnx2;
                                blobs[b1].y1 = tny1;
                                blobs[b1].y2 = tny2;
                                blobs[b1].yc = tnyc;
                                blobs[b1].intensity = sumintens2;



                                // Removing b2 shifts the later indices, which is why the inner
                                // loop stops and the scan restarts.
                                blobs.RemoveAt(b2);



                                breakout2 = true;
                                b1 = -1;


                            }

                            b2++;

                            if (b2 > (blobs.Count - 1))
                            {
                                breakout2 = true;
                            }

                        }

                        b1++;


                        if (b1 > (blobs.Count - 1))
                        {
                            breakout1 = true;
                        }
                    }
                }



            }



            // Box outlines (+600) are added to the annotated copy for every merged blob, including
            // blobs the final filter rejects.
            for (int iii = 0; iii < blobs.Count; iii++)
            {
                DrawSquare(ref newsig, blobs[iii].y1, blobs[iii].y2, blobs[iii].x1, blobs[iii].x2, 600);
            }




            result.blobsout = new List<Blob>();

            result.spindlescore = 0.0;

            // Coverage is recounted after merging; a mean below 2 over a blob's columns means few
            // other blobs overlap it.
            double[] NBenv_filt = GetNBEnv(sroi[0].Length, blobs);


            for (int iii = 0; iii < blobs.Count; iii++)
            {
                int x1 = blobs[iii].x1;
                int y1 = blobs[iii].y1;
                int x2 = blobs[iii].x2;
                int y2 = blobs[iii].y2;


                double yc = blobs[iii].yc;
                int hgt = y2 - y1;


                double intens = blobs[iii].intensity;



                // condA compares the blob's mean with the mean of rows 14 up to the blob's top row
                // (y2 − hgt equals y1) over the same columns. It holds when the ratio exceeds 0.5,
                // and stays true when y1 is below 14.
                double[][] bbbbc = Misc.Cut(sroi, y1, y2, x1, x2);
                bool condA = true;

                double mm44 = Misc.Mean2D(bbbbc);
                if ((y2 - hgt) >= 14)
                {
                    double mmm44 = Misc.Mean2D(Misc.Cut(sroi, 14, y2 - hgt, x1, x2));
                    double mmmm44 = mm44 / mmm44;

                    condA = mmmm44 > 0.5;
                }




                double xc = Math.Floor(((double)(x2 + x1) / 2.0));
                double mm44_filt = Misc.meanOfSegment(NBenv_filt, x1, x2);


                bool cond1 = mm44_filt < 2;


                // A blob is accepted when yc > 6, intensity > 200, and either coverage is low or
                // condA holds. Its mean is added to spindlescore, so two accepted blobs with means
                // 120 and 80 give a score of 200.
                if (yc > 6)
                {
                    if (intens > 200)
                    {

                        if (cond1 || condA)
                        {
                            result.spindlescore += mm44;
                            result.blobsout.Add(blobs[iii]);
                        }
                    }
                }
            }


            result.s2 = newsig;


            return result;

        }



        /// <summary>
        /// Adds val along the outline of rows y1..y2 and columns x1..x2 after clamping the bounds
        /// into the matrix, modifying m in place. The top and bottom edges skip the corner columns
        /// and the side edges skip the corner rows, so the four corners stay unchanged. When y1
        /// equals y2, that row receives 2×val.
        /// </summary>
        public static void DrawSquare(ref double[][] m, int y1, int y2, int x1, int x2, double val)
        {

            y1 = (Math.Max(0, Math.Min(y1, m.Length - 1)));
            y2 = (Math.Max(0, Math.Min(y2, m.Length - 1)));
            x1 = (Math.Max(0, Math.Min(x1, m[0].Length - 1)));
            x2 = (Math.Max(0, Math.Min(x2, m[0].Length - 1)));

            for (int iii = x1 + 1; iii <= x2 - 1; iii++)
            {
                m[y1][iii] += val;
                m[y2][iii] += val;
            }

            for (int iii = y1 + 1; iii <= y2 - 1; iii++)
            {
                m[iii][x1] += val;
                m[iii][x2] += val;
            }

        }

        /// <summary>
        /// Returns, for each of w columns, how many blobs' inclusive x1..x2 ranges cover it.
        /// Example: blobs over 2..4 and 4..6 give 1, 1, 2, 1, 1 at columns 2..6. Every x2 must be
        /// below w.
        /// </summary>
        public static double[] GetNBEnv(int w, List<Blob> blobs)
        {
            double[] NBenv = new double[w];
            for (int iii = 0; iii < blobs.Count; iii++)
            {
                int sx1 = blobs[iii].x1;
                int sx2 = blobs[iii].x2;

                for (int iiii = sx1; iiii <= sx2; iiii++)
                {
                    NBenv[iiii]++;
                }
            }
            return NBenv;
        }



        /// <summary>
        /// Selects the part of a spectrum between two frequencies. st and en are the first indices
        /// where f exceeds ffs and ffe, and the same index range is taken from f and X so the two
        /// stay aligned. f must be ascending for this to match a band.
        /// </summary>
        public static CutFFTResult CutFFT(double[] f, double[] X, double ffs, double ffe)
        {

            int st = Misc.FindFirstIndexAbove(f, ffs);
            int en = Misc.FindFirstIndexAbove(f, ffe);



            return new CutFFTResult { f = Misc.GetSegment(f, st, en), X = Misc.GetSegment(X, st, en) };
        }


        /// <summary>
        /// Computes a spectrogram of a long signal in pieces of chunk_size samples and concatenates
        /// the time columns of every piece's P into one matrix. Each piece is framed separately, so
        /// no window spans a piece boundary. Example: 1,200,000 samples with chunk_size 500,000
        /// give ceil(2.4) = 3 pieces. Only P is returned; the pieces' F, T and Y are dropped.
        /// </summary>
        public static double[][] Spectrogram_chunk(double[] x, double[] WINDOW, int noverlap, int NFFT, int Fs, int chunk_size)
        {
            SpectrogramResult result = new SpectrogramResult();

            result.F = new double[] { };
            result.T = new double[] { };
            result.Y = new Complex[0][];

            int total_chunk_numbers = (int)Math.Ceiling((double)x.Length / (double)chunk_size);

            SpectrogramResult[] resultBig = new SpectrogramResult[total_chunk_numbers];

            int sizeT = 0;
            int freqdim = 0;
            for (int iii = 0; iii < total_chunk_numbers; iii++)
            {
                int start = iii * chunk_size;
                int end = ((iii + 1) * chunk_size) - 1;
                end = Math.Min(end, x.Length - 1);

                double[] xsub = Arrays.SubArray<double>(x, start, end - start);
                resultBig[iii] = Spectrogram(xsub, WINDOW, noverlap, NFFT, Fs);
                // A piece whose P is empty adds no columns and is skipped again when copying.
                if (resultBig[iii].P.Length != 0)
                {
                    sizeT += resultBig[iii].P[0].Length;
                }

            }
            // The row count comes from the first piece, so every piece must produce the same
            // number of rows, which a shared NFFT gives.
            freqdim = resultBig[0].P.Length;
            result.P = new double[freqdim][];
            for (int i = 0; i < freqdim; i++)
            {
                result.P[i] = new double[sizeT];
            }

            for (int iii = 0; iii < freqdim; iii++)
            {
                int tmpt = 0;

                for (int jjj = 0; jjj < total_chunk_numbers; jjj++)
                {
                    if (resultBig[jjj].P.Length != 0)
                    {
                        for (int kkk = 0; kkk < resultBig[jjj].P[0].Length; kkk++)
                        {

                            result.P[iii][tmpt] = resultBig[jjj].P[iii][kkk];
                            tmpt++;

                        }
                    }
                }
            }


            return result.P;



        }



        /// <summary>
        /// Windowed power spectrogram. The signal is cut into num1 segments of nwind samples
        /// starting every nwind − noverlap samples. Each segment is windowed, folded into NFFT
        /// points and transformed, and its power is scaled into a one-sided density. Example: 10000
        /// samples, a 4096 window and 3072 overlap give floor(6928 / 1024) = 6 segments starting at
        /// 0, 1024, ..., 5120.
        /// </summary>
        public static SpectrogramResult Spectrogram(double[] x, double[] WINDOW, int noverlap, int NFFT, int Fs)
        {
            int lngth = x.Length;
            int nwind = WINDOW.Length;

            SpectrogramResult result = new SpectrogramResult();

            if (noverlap > lngth)
            {
                noverlap = 0;
            }

            int num1 = (int)Math.Floor((double)(lngth - noverlap) / (double)(nwind - noverlap));

            int[] colindex = new int[num1];
            int[] rowindex = new int[nwind];
            for (int i = 0; i < colindex.Length; i++)
            {
                // colindex holds 1-based segment starts, and the −1 on read converts them to
                // 0-based positions.
                colindex[i] = 1 + i * (nwind - noverlap);
            }

            for (int i = 0; i < rowindex.Length; i++)
            {
                rowindex[i] = i + 1;
            }
            // indices is laid out [sample within window, segment] and holds the windowed data of
            // each segment.
            double[,] indices = new double[nwind, num1];

            for (int col = 0; col < nwind; col++)
            {
                for (int row = 0; row < num1; row++)
                {
                    indices[col, row] = x[col + colindex[row] - 1] * WINDOW[col];
                }
            }


            Complex[][] s = new Complex[num1][];
            // When the window is longer than NFFT, samples j and j+NFFT of a segment are summed
            // into the same slot, so each transform has exactly NFFT points. MySpectrogram's
            // 4096-sample window, for instance, folds into 2048 points. Transforms are computed
            // only when the signal is longer than NFFT.
            if (lngth > NFFT)
            {
                for (int i = 0; i < num1; i++)
                {
                    double[] ar = new double[NFFT];

                    int index = 0;
                    for (int j = 0; j < nwind; j++)
                    {
                        ar[index] += indices[j, i];
                        index++;

                        if (index >= NFFT)
                        {
                            index = 0;
                        }
                    }

                    s[i] = real_fft(ar, NFFT);
                }
            }



            // f is the bin grid i·Fs/NFFT. The middle entry is set to Fs/2, or to Fs/2 ∓ f0/2 for
            // odd NFFT, and the grid is then cut to bins 0..NFFT/2. Example: Fs 256 and NFFT 2048
            // give 0.125 Hz steps.
            int nf = NFFT;

            double f0 = (double)Fs / (double)nf;

            double[] f = new double[nf];


            for (int i = 0; i < nf; i++)
            {
                f[i] = f0 * i;
            }



            double df = Fs / 2;
            double dff = f0 / 2.0;
            bool temp_odd = (nf % 2) > 0;


            int nfilt = 0;

            if (temp_odd)
            {
                nfilt = (nf + 1) / 2 - 1;

            }
            else
            {
                nfilt = nf / 2;

            }


            if (temp_odd)
            {

                f[nfilt] = df - dff;
                f[nfilt + 1] = df + dff;
            }
            else
            {
                f[nfilt] = df;
            }




            f[nf - 1] = (double)Fs - f0;


            f = Misc.GetSegment(f, 0, NFFT / 2);
            // magic is the window energy sum(w²); dividing by it keeps the power level independent
            // of the window's gain.
            double magic = 0;


            for (int i = 0; i < WINDOW.Length; i++)
            {
                magic += WINDOW[i] * WINDOW[i];
            }




            double[][] ssd = new double[num1][];

            for (int i = 0; i < num1; i++)
            {

                ssd[i] = new double[NFFT];

                for (int j = 0; j < NFFT; j++)
                {

                    ssd[i][j] = (double)(((s[i][j] * Complex.Conjugate(s[i][j])) / magic)).Real;

                }
            }

            // Bins from index 1 are doubled for a one-sided density, stopping before the last
            // index when NFFT is even. Every value is then divided by Fs.
            if (temp_odd)
            {
                for (int i = 0; i < num1; i++)
                {
                    for (int j = 1; j < NFFT; j++)
                    {
                        ssd[i][j] *= 2;

                    }
                }
            }
            else
            {
                for (int i = 0; i < num1; i++)
                {
                    for (int j = 1; j < NFFT - 1; j++)
                    {
                        ssd[i][j] *= 2;

                    }
                }
            }



            for (int i = 0; i < num1; i++)
            {
                for (int j = 0; j < ssd[i].Length; j++)
                {
                    ssd[i][j] /= Fs;
                }
            }



            // Only the first f.Length bins are kept, both for the complex values Y and for the
            // power P. P passes through Misc.Rotate before it is stored, and callers index it
            // [row][column] and join pieces along the columns.
            Complex[][] ss = new Complex[num1][];
            for (int i = 0; i < num1; i++)
            {
                ss[i] = new Complex[f.Length];
                for (int j = 0; j < f.Length; j++)
                {
                    ss[i][j] = s[i][j];
                }
            }

            double[][] ph = new double[num1][];
            for (int i = 0; i < num1; i++)
            {
                ph[i] = new double[f.Length];
                for (int j = 0; j < f.Length; j++)
                {
                    ph[i][j] = ssd[i][j];
                }
            }



            result.F = f;
            result.P = JaldeDex.Misc.Rotate(ph);

            result.Y = ss;

            result.T = new double[num1];

            for (int i = 0; i < num1; i++)
            {
                // T holds each segment's centre time. In the example above, the second segment
                // gives (1024 + 2048) / 256 = 12 s.
                result.T[i] = (((double)colindex[i] - ((double)1)) + nwind / 2) / (double)Fs;

            }


            return result;
        }

        /// <summary>
        /// Copies real samples into a complex array of length nfft (the input length by default),
        /// leaving the rest 0 as zero padding, then transforms it.
        /// </summary>
        public static Complex[] real_fft(double[] x, int nfft = -1)
        {

            if (nfft == -1)
            {
                nfft = x.Length;
            }

            Complex[] xx = new Complex[nfft];
            for (int i = 0; i < x.Length; i++)
            {
                xx[i] = new Complex(x[i], 0);
            }

            return fft(xx, nfft);



        }

        /// <summary>
        /// Array.Resize truncates or zero-pads A to nfft entries. The forward transform is done by
        /// MKLWrapper with scale 1, so the results are unnormalised.
        /// </summary>
        public static Complex[] fft(Complex[] A, int nfft = -1)
        {
            if (nfft > 0) Array.Resize(ref A, nfft);

            return MKLWrapper.MKL_FFT(A, 1);

        }

        /// <summary>
        /// The inverse transform is scaled by 1/N, where N is A.Length.
        /// </summary>
        public static Complex[] ifft(Complex[] A, int nfft = -1)
        {

            return MKLWrapper.MKL_FFT_Inv(A, (float)1/(float)A.Length);

        }



        public static Complex[] ifft(double[] a, int nfft = -1)
        {
            Complex[] A = new Complex[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                A[i] = new Complex(a[i], 0);
            }

            return ifft(A, nfft);
        }

        public static double[] Abs(Complex[] A, int len = -1)
        {

            if (len == -1)
            {

                len = A.Length;

            }


            double[] allabs = new double[len];

            for (int i = 0; i < len; i++)
            {
                allabs[i] = Complex.Abs(A[i]);
            }


            return allabs;
        }




        /// <summary>
        /// Rebuilds a signal by overlap-add from a one-sided STFT laid out [bin, frame] as stft
        /// produces. Each frame's full spectrum of length 2(siz−1) is restored by conjugate
        /// mirroring and inverse-transformed. The frame is multiplied by a Hamming window of nfft
        /// and added at a hop of h samples. The output holds nfft + (nwin−1)·h samples.
        /// </summary>
        public static ISTFT_Result istft(Complex[,] stft, int h, int nfft, int fs)
        {

            int nwin = stft.GetLength(1);

            double[] xrec = new double[nfft + ((nwin - 1) * h)];
            double[] w = hamming_periodic(nfft);


            int siz = stft.GetLength(0);
            // For odd nfft, siz is (nfft+1)/2, so the rebuilt spectrum has nfft−1 points;
            // mirroring starts at siz−1 and the frame is added from offset i+1. Example: siz 5
            // gives 8 points, with entries 5..7 set to the conjugates of 4, 3, 2.
            if (nfft % 2 == 1)
            {
                // i steps by h through nwin frames, and i / h selects the frame's column.
                for (int i = 0; i < h * nwin - 1; i += h)
                {
                    Complex[] timeslice = new Complex[(siz - 1) * 2];
                    for (int j = 0; j < siz; j++)
                    {
                        timeslice[j] = stft[j, i / h];
                    }
                    int idx = siz - 1;
                    for (int j = siz; j < timeslice.Length; j++)
                    {
                        timeslice[j] = Complex.Conjugate(timeslice[idx]);
                        idx--;
                    }

                    double[] temp = ToReal(ifft(timeslice));

                    int ctt = 0;
                    for (int j = i + 1; j < i + nfft; j++)
                    {
                        xrec[j] += temp[ctt] * w[ctt];
                        ctt++;
                    }
                }
            }

            else

            {

                // For even nfft, siz is nfft/2 + 1 and the rebuilt spectrum has exactly nfft
                // points. Mirroring starts at siz−2, so the first and last one-sided bins are not
                // repeated. Example: nfft 8 and siz 5 give entries 5, 6, 7 equal to the conjugates
                // of 3, 2, 1.
                for (int i = 0; i < h * nwin - 1; i += h)
                {
                    Complex[] timeslice = new Complex[(siz - 1) * 2];
                    for (int j = 0; j < siz; j++)
                    {
                        timeslice[j] = stft[j, i / h];
                    }
                    int idx = siz - 2;
                    for (int j = siz; j < timeslice.Length; j++)
                    {
                        timeslice[j] = Complex.Conjugate(timeslice[idx]);
                        idx--;
                    }
                    double[] temp = ToReal(ifft(timeslice));



                    int ctt = 0;
                    for (int j = i; j < i + nfft; j++)
                    {
                        xrec[j] += temp[ctt] * w[ctt];
                        ctt++;
                    }
                }

            }



            // Scaling by h / sum(w²) compensates for the window's gain and the overlap of frames.
            double winmag = 0;
            for (int i = 0; i < w.Length; i++)
            {
                winmag += w[i] * w[i];
            }



            for (int i = 0; i < xrec.Length; i++)
            {
                xrec[i] = (xrec[i] * h) / winmag;
            }

            int len = xrec.Length;

            // t has one entry fewer than x, and entry i is i / fs seconds.
            double[] t = new double[len - 1];

            for (int i = 0; i < len - 1; i++)
            {
                t[i] = (((double)i) / (double)fs);
            }


            ISTFT_Result result = new ISTFT_Result();

            result.t = t;
            result.x = xrec;

            return result;
        }

        /// <summary>
        /// Same reconstruction for a 2-D System.Array read through GetValue. Every element must be
        /// a Complex, or the unboxing cast throws.
        /// </summary>
        public static ISTFT_Result istft(System.Array stft, int h, int nfft, int fs)
        {
            int nwin = stft.GetLength(1);

            double[] xrec = new double[nfft + ((nwin - 1) * h)];
            double[] w = hamming_periodic(nfft);


            int siz = stft.GetLength(0);
            if (nfft % 2 == 1)
            {
                for (int i = 0; i < h * nwin - 1; i += h)
                {
                    Complex[] timeslice = new Complex[(siz - 1) * 2];
                    for (int j = 0; j < siz; j++)
                    {
                        timeslice[j] = (Complex)stft.GetValue(j, i / h);
                    }
                    int idx = siz - 1;
                    for (int j = siz; j < timeslice.Length; j++)
                    {
                        timeslice[j] = Complex.Conjugate(timeslice[idx]);
                        idx--;
                    }

                    double[] temp = ToReal(ifft(timeslice));

                    int ctt = 0;
                    for (int j = i + 1; j < i + nfft; j++)
                    {
                        xrec[j] += temp[ctt] * w[ctt];
                        ctt++;
                    }
                }
            }

            else

            {

                for (int i = 0; i < h * nwin - 1; i += h)
                {
                    Complex[] timeslice = new Complex[(siz - 1) * 2];
                    for (int j = 0; j < siz; j++)
                    {
                        timeslice[j] = (Complex)stft.GetValue(j, i / h);
                    }
                    int idx = siz - 2;
                    for (int j = siz; j < timeslice.Length; j++)
                    {
                        timeslice[j] = Complex.Conjugate(timeslice[idx]);
                        idx--;
                    }
                    double[] temp = ToReal(ifft(timeslice));



                    int ctt = 0;
                    for (int j = i; j < i + nfft; j++)
                    {
                        xrec[j] += temp[ctt] * w[ctt];
                        ctt++;
                    }
                }

            }



            double winmag = 0;
            for (int i = 0; i < w.Length; i++)
            {
                winmag += w[i] * w[i];
            }



            for (int i = 0; i < xrec.Length; i++)
            {
                xrec[i] = (xrec[i] * h) / winmag;
            }

            int len = xrec.Length;

            double[] t = new double[len - 1];

            for (int i = 0; i < len - 1; i++)
            {
                t[i] = (((double)i) / (double)fs);
            }


            ISTFT_Result result = new ISTFT_Result();

            result.t = t;
            result.x = xrec;

            return result;
        }



        public static double[] ToReal(Complex[] c)
        {
            double[] ret = new double[c.Length];

            for (int i = 0; i < c.Length; i++)
            {
                ret[i] = c[i].Real;
            }

            return ret;
        }

        public static Complex[] Conj(Complex[] c)
        {

            Complex[] ret = new Complex[c.Length];

            for (int i = 0; i < c.Length; i++)
            {
                ret[i] = Complex.Conjugate(c[i]);
            }

            return ret;


        }

        public static Complex[] ToComplex(double[] c)
        {
            Complex[] ret = new Complex[c.Length];

            for (int i = 0; i < c.Length; i++)
            {
                ret[i] = new Complex(c[i], 0);
            }

            return ret;


        }




        /// <summary>
        /// One-sided STFT with a Hamming window of wlen and hop h. Frames start at 0, h, 2h, ...
        /// while a whole frame fits. Each frame is windowed and zero-padded or truncated to nfft,
        /// and only the first ceil((nfft+1)/2) bins are stored, which is the layout istft reads.
        /// </summary>
        public static STFT_Result stft(double[] x, int wlen, int h, int nfft, int fs)
        {



            int nx = x.Length;

            double[] w = hamming_periodic(wlen);
            int num1 = (int)Math.Ceiling((double)(1 + nfft) / 2.0);
            double num1q = (double)(nx - wlen) / (double)h;

            // ncol is 1 + (nx − wlen) / h, truncated toward zero. Example: nx 1000, wlen 256 and h
            // 128 give 744/128 = 5.8, hence 6 frames starting at 0..640. When nx < wlen the
            // quotient truncates to 0, so ncol is 1 and that column stays zero because no frame
            // fits.
            int ncol = 1 + (num1q >= 0 ? (int)Math.Floor(num1q) : (int)Math.Ceiling(num1q));

            Complex[,] stft = new Complex[num1, ncol];

            double[][] S = JaldeDex.Misc.GetBlankMatrix(num1, ncol);
            int ct1 = 0;
            int ct2 = 0;
            while ((ct1 + wlen) <= nx)
            {
                Complex[] complex1 = new Complex[wlen];
                int cttt = 0;
                for (int i = ct1; i < ct1 + wlen; i++)
                {
                    complex1[cttt] = new Complex(x[i] * w[cttt], 0);
                    cttt++;
                }
                Complex[] temp_result = fft(complex1, nfft);
                for (int i = 0; i < num1; i++)
                {
                    stft[i, ct2] = temp_result[i];
                }
                ct1 = ct1 + h;
                ct2++;
            }

            double[] t = new double[ncol];
            double[] f = new double[num1];

            // Bin i lies at i·fs/nfft Hz, and frame i is timed at its centre, (wlen/2 + i·h) / fs.
            for (int i = 0; i < num1; i++)
            {
                f[i] = ((double)(i * fs)) / (double)nfft;
            }

            for (int i = 0; i < ncol; i++)
            {
                t[i] = (double)(wlen / 2 + (i * h)) / (double)fs;
            }
            STFT_Result result = new STFT_Result();


            result.f = f;
            result.t = t;



            result.stft = stft;


            return result;
        }

        /// <summary>
        /// Finds rows whose sums change sharply and replaces them by interpolation. Consecutive row
        /// sums are differenced, and the absolute differences are compared with a running median of
        /// length siz. Example: with a median of 10, a difference of 60 marks its row. Marked rows
        /// are filled with NaN directly in the caller's arrays.
        /// </summary>
        public static double[][] RemoveLines(double[][] P, int siz)
        {
            double[] ss = new double[P.Length];
            for (int iii = 0; iii < P.Length; iii++)
            {
                for (int jjj = 0; jjj < P[0].Length; jjj++)
                {
                    ss[iii] += P[iii][jjj];
                }
            }


            double[] ss2 = Misc.Abs(Misc.Diff(ss));


            ss = new double[] { };
            double[] ss3 = Misc.Medfilt1(ss2, siz);

            for (int iii = 0; iii < ss3.Length; iii++)
            {
                if (ss2[iii] > (ss3[iii] * 5))
                {


                    for (int jjj = 0; jjj < P[0].Length; jjj++)
                    {
                        P[iii][jjj] = Double.NaN;
                    }
                }
            }



            // The NaNs are filled by inpaint_nans row by row on the rotated matrix, which is then
            // rotated back.
            P = Misc.Rotate(P);

            for (int iii = 0; iii < P.Length; iii++)
            {
                P[iii] = Misc.inpaint_nans(P[iii]);
            }
            P = Misc.Rotate(P);

            return P;
        }



        /// <summary>
        /// Renders one channel as an image. A 4096-point Hamming window with 4096·2/3 + 1 = 2731
        /// samples overlap is folded into 2048-point transforms at Fs 256 and converted to dB. Zero
        /// power becomes −Infinity here. The result is cleaned of stripes, reduced by Misc.Chop to
        /// a quarter of the rows, coloured over −90..54 with the "hsv" map and resized to w × 500
        /// pixels.
        /// </summary>
        public static Bitmap MySpectrogram(double[] eegl, int w)
        {
            const int sampleAmount = 4096;

            double[][] ss = FFT.Spectrogram(eegl, FFT.hamming_periodic(sampleAmount), sampleAmount * 2 / 3 + 1, sampleAmount / 2, 256).P;


            for (int iii = 0; iii < ss.Length; iii++)
            {
                for (int jjj = 0; jjj < ss[0].Length; jjj++)
                {
                    ss[iii][jjj] = 10 * Math.Log10(Math.Abs(ss[iii][jjj]));
                }
            }

            ss = FFT.RemoveXYLines(ss);




            return new Bitmap(Misc.MatrixToBitmap(Misc.Chop(ss, ss.Length / 4, ss[0].Length), -90, 54, "hsv"), new Size(w, 500));

        }


        /// <summary>
        /// Runs RemoveLines on the matrix as given with median length 25 and on its rotation with
        /// length 35, so abrupt rows in both orientations are interpolated. The rotation is then
        /// undone.
        /// </summary>
        public static double[][] RemoveXYLines(double[][] PL)
        {
            PL = RemoveLines(PL, 25);
            PL = Misc.Rotate(PL);
            PL = RemoveLines(PL, 35);
            PL = Misc.Rotate(PL);
            return PL;
        }

        /// <summary>
        /// For each column, the values from row x−1 onward are reduced by SumAcross2 to a profile.
        /// Outside AirMax, the profile is divided by 3 and smoothed over 30/reduce points. A
        /// profile with a positive sum passes through CleanPeaks with 1200, and its first result is
        /// written back into rows x−1 onward of that column; otherwise zeros are written.
        /// </summary>
        public static double[][] XRay(double[][] uag, int reduce = 1, bool AirMax = false)
        {
            double[][] Xg1 = Misc.GetBlankMatrix(uag.Length, uag[0].Length);

            int numofT = 1;
            int skipT = 1;
            int x = 10;

            if (AirMax)
            {
                x = 1;
            }

            for (int iii = 0; iii <= uag[0].Length - numofT; iii += skipT)
            {
                double[] computer_cutR = Misc.SumAcross2(Misc.Cut(uag, x - 1, uag.Length - 1, iii, iii + numofT - 1));
                if (!AirMax)
                {
                    computer_cutR = Misc.divide(computer_cutR, 3);
                    computer_cutR = Misc.Smooth(computer_cutR, 30 / reduce);
                }
                double[] Y = new double[computer_cutR.Length];
                if (computer_cutR.Sum() > 0)
                {
                    try
                    {
                        Y = Misc.CleanPeaks(computer_cutR, 1200)[0];

                    }
                    catch (System.InvalidOperationException)
                    {
                        // When CleanPeaks throws InvalidOperationException, the column gets 1000
                        // at row x−1 and zeros below.
                        Y[0] = 1000;
                    }
                }
                int ctq1 = 0;
                for (int iiii = iii; iiii < Math.Min(iii + skipT, Xg1[0].Length); iiii++)
                {
                    ctq1 = 0;
                    for (int jjj = x - 1; jjj < Y.Length + x - 1; jjj++)
                    {
                        Xg1[jjj][iiii] += Y[ctq1];
                        ctq1++;
                    }
                }
            }
            // Negative values are clamped to 0 before scaling.
            for (int iii = 0; iii < Xg1.Length; iii++)
            {
                for (int jjj = 0; jjj < Xg1[0].Length; jjj++)
                {
                    if (Xg1[iii][jjj] < 0)
                    {
                        Xg1[iii][jjj] = 0;
                    }
                }
            }

            int start = 80;
            int end = 304;

            if (AirMax)
            {
                start = 0;
                end = Xg1[0].Length;
            }

            // The whole matrix is divided by the largest value within rows
            // start/reduce..end/reduce: rows 80..304 by default, or 40..152 with reduce 2.
            double[][] temp = Misc.Cut(Xg1, start / reduce, end / reduce, 0, Xg1[0].Length - 1);

            double tempMax = -10000;
            for (int iii = 0; iii < temp.Length; iii++)
            {
                for (int jjj = 0; jjj < temp[0].Length; jjj++)
                {
                    tempMax = Math.Max(tempMax, temp[iii][jjj]);
                }
            }

            for (int iii = 0; iii < Xg1.Length; iii++)
            {
                for (int jjj = 0; jjj < Xg1[0].Length; jjj++)
                {
                    Xg1[iii][jjj] /= tempMax;
                }
            }

            return Xg1;

        }

        public static double[][] Ann_CreateSpectro(double[] eegl, double[] eegr, int xsize)
        {
            return Ann_CreateSpectro(eegl, eegr, xsize, 0, eegl.Length - 1);
        }

        /// <summary>
        /// Builds one normalised spectrogram image from two channels. Each channel is cut to
        /// startpos..endpos and turned into a power spectrogram: NFFT is 4096/reduce, overlap is
        /// foverlap·NFFT, Fs is 256, and pieces are 500000 samples. Each is then converted to dB,
        /// shifted so its minimum is 0, cleaned of stripes and chopped to a quarter of its rows.
        /// The two are averaged, each row is shrunk to xsize, and the result is scaled to 0..1.
        /// Example: reduce 1 and foverlap 0.75 give a 4096-point window with 3072 overlap.
        /// </summary>
        public static double[][] Ann_CreateSpectro(double[] sig1, double[] sig2, int xsize, int startpos, int endpos, int reduce = 1, double foverlap = 0.75)
        {


            double[] eegl = Arrays.SubArray<double>(sig1, startpos, endpos - startpos);
            double[] eegr = Arrays.SubArray<double>(sig2, startpos, endpos - startpos);

            Math.Floor(eegr.Length / 256.00 / 30);
            const int FFT_size = 4096;

            int nfft = FFT_size / reduce;


            int novr = (int)(nfft * foverlap);
            double[] WINDOW = hamming_periodic(nfft);




            double[][] PL = FFT.Spectrogram_chunk(eegl, WINDOW, novr, nfft, 256, 500000);
            double[][] PR = FFT.Spectrogram_chunk(eegr, WINDOW, novr, nfft, 256, 500000);

            eegl = new double[] { };
            eegr = new double[] { };



            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    // Negative powers are clamped to 0 before the logarithm. Zero power then gives
                    // −Infinity, which the next loop replaces with 0.
                    PL[iii][jjj] = Math.Max(0, PL[iii][jjj]);
                    PR[iii][jjj] = Math.Max(0, PR[iii][jjj]);


                    PL[iii][jjj] = 10 * Math.Log10(Math.Abs(PL[iii][jjj]));
                    PR[iii][jjj] = 10 * Math.Log10(Math.Abs(PR[iii][jjj]));
                }
            }
            // otherwise, may get -Inf at hyper psd peaks

            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    if (Double.IsNegativeInfinity(PL[iii][jjj]))
                    {
                        PL[iii][jjj] = 0;
                    }

                    if (Double.IsNegativeInfinity(PR[iii][jjj]))
                    {
                        PR[iii][jjj] = 0;
                    }
                }
            }


            // Each channel is shifted by its own minimum, so both start at 0 before they are
            // averaged.
            double minPL = JaldeDex.Misc.GetMatrixMin(PL);
            double minPR = JaldeDex.Misc.GetMatrixMin(PR);



            for (int iii = 0; iii < PL.Length; iii++)
            {

                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    PL[iii][jjj] -= minPL;
                    PR[iii][jjj] -= minPR;
                }
            }


            PL = RemoveXYLines(PL);
            PR = RemoveXYLines(PR);



            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    // Any infinite value left after stripe removal, positive or negative, is set
                    // to 0 so the min-max scaling works with finite numbers.
                    if (Double.IsInfinity(PL[iii][jjj]))
                    {
                        PL[iii][jjj] = 0;
                    }
                    if (Double.IsInfinity(PR[iii][jjj]))
                    {
                        PR[iii][jjj] = 0;
                    }

                }
            }




            PL = JaldeDex.Misc.Chop(PL, PL.Length / 4, PL[0].Length);
            PR = JaldeDex.Misc.Chop(PR, PR.Length / 4, PR[0].Length);




            double[][] P = new double[PL.Length][];

            for (int iii = 0; iii < PL.Length; iii++)
            {

                P[iii] = new double[PL[0].Length];
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    // P is the cell-by-cell mean of the two channels, which must have the same
                    // shape.
                    P[iii][jjj] = (PL[iii][jjj] + PR[iii][jjj]) / 2.0;

                }


            }


            double[][] BlenderL = new double[P.Length][];

            for (int iii = 0; iii < P.Length; iii++)
            {
                BlenderL[iii] = Misc.Shrink(P[iii], xsize);
            }



            // Min-max scaling to 0..1; for example, values spanning 5..25 map 15 to 0.5. The
            // starting bounds of ±100000 hold only for data inside that range.
            double tempMax = -100000;

            double tempMin = 100000;

            for (int iii = 0; iii < BlenderL.Length; iii++)
            {


                for (int jjj = 0; jjj < BlenderL[0].Length; jjj++)
                {


                    tempMin = Math.Min(tempMin, BlenderL[iii][jjj]);
                    tempMax = Math.Max(tempMax, BlenderL[iii][jjj]);
                }
            }



            for (int iii = 0; iii < BlenderL.Length; iii++)
            {

                for (int jjj = 0; jjj < BlenderL[0].Length; jjj++)
                {
                    BlenderL[iii][jjj] -= tempMin;
                    BlenderL[iii][jjj] /= tempMax - tempMin;
                    BlenderL[iii][jjj] = Math.Max(BlenderL[iii][jjj], 0);
                }
            }


            return BlenderL;
        }


        /// <summary>
        /// Single-channel variant with a configurable bin count and sampling rate. The mean is
        /// removed first and NFFT is bins/reduce. The same dB, minimum and infinity clean-up
        /// follows, without stripe removal. Rows are chopped to a quarter when bins is 64 and to an
        /// eighth otherwise, scaled to 0..1, and each row is shrunk or stretched to exactly xsize
        /// columns.
        /// </summary>
        public static double[][] Ann_CreateSpectro_AirMax(double[] sig1, int bins, double fs, int xsize, int startpos, int endpos, int reduce = 1, double foverlap = 0.75)
        {


            double[] eegl = Arrays.SubArray<double>(sig1, startpos, endpos - startpos);
            double[] eegl0 = Misc.SubtractMean(eegl);

            Math.Floor(eegl.Length / fs / 30);
            int nfft = bins / reduce;


            int novr = (int)(nfft * foverlap);
            double[] WINDOW = hamming_periodic(nfft);



            double[][] P = null;


            // fs is truncated to an integer for the spectrogram, so 250.7 Hz becomes 250.
            double[][] PL = FFT.Spectrogram_chunk(eegl0, WINDOW, novr, nfft, (int)fs, 500000);



            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    PL[iii][jjj] = Math.Max(0, PL[iii][jjj]);


                    PL[iii][jjj] = 10 * Math.Log10(Math.Abs(PL[iii][jjj]));
                }
            }
            // otherwise, may get -Inf at hyper psd peaks

            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    if (Double.IsNegativeInfinity(PL[iii][jjj]))
                    {
                        PL[iii][jjj] = 0;
                    }
                }
            }


            double minPL = JaldeDex.Misc.GetMatrixMin(PL);



            for (int iii = 0; iii < PL.Length; iii++)
            {

                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    PL[iii][jjj] -= minPL;
                }
            }



            for (int iii = 0; iii < PL.Length; iii++)
            {
                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    if (Double.IsInfinity(PL[iii][jjj]))
                    {
                        PL[iii][jjj] = 0;
                    }

                }
            }


            if (bins == 64)
            {
                PL = JaldeDex.Misc.Chop(PL, PL.Length / 4, PL[0].Length);
            }
            else
            {
                PL = JaldeDex.Misc.Chop(PL, PL.Length / 8, PL[0].Length);
            }



            P = new double[PL.Length][];

            double tempMax = -100000;

            double tempMin = 100000;

            for (int iii = 0; iii < PL.Length; iii++)
            {


                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {

                    tempMin = Math.Min(tempMin, PL[iii][jjj]);
                    tempMax = Math.Max(tempMax, PL[iii][jjj]);
                }
            }

            for (int iii = 0; iii < PL.Length; iii++)
            {

                for (int jjj = 0; jjj < PL[0].Length; jjj++)
                {
                    PL[iii][jjj] -= tempMin;
                    PL[iii][jjj] /= (tempMax - tempMin);
                    PL[iii][jjj] = Math.Max(PL[iii][jjj], 0);
                }
            }

            // Rows longer than xsize are shrunk and all others are stretched, so every output row
            // has xsize entries.
            for (int iii = 0; iii < PL.Length; iii++)
            {
                if (PL[iii].Length > xsize)
                {
                    P[iii] = Misc.Shrink(PL[iii], xsize);
                }
                else
                {
                    P[iii] = Misc.Stretch(PL[iii], xsize);
                }
            }


            return P;
        }







        /// <summary>
        /// Single amplitude spectrum. The magnitudes are divided by n, the first round(n/2) bins
        /// are kept, and every kept bin except the first and last is doubled. A frequency grid of
        /// n/2 + 1 points spaced fs/n goes with it. Example: n 8 and fs 256 give f = 0, 32, 64, 96,
        /// 128 and an X of 4 bins, of which bins 1 and 2 are doubled.
        /// </summary>
        public static FFTResult mydft(double[] x, int fs)
        {



            int n = x.Length;

            double reso = 1 / fs;

            double[] t = new double[n + 1];

            double[] f = new double[(n / 2) + 1];

            for (int i = 0; i <= n; i++)
            {

                t[i] = i * reso;
            }

            double fmax = (double)fs / (double)n;

            for (int i = 0; i <= (n / 2); i++)
            {
                f[i] = fmax * i;
            }



            double[] y = Abs(real_fft(x));

            for (int i = 0; i < y.Length; i++)
            {
                y[i] = (y[i]) / n;

            }




            y = Arrays.SubArray<double>(y, 0, (int)(Math.Round(y.Length / 2.0)));
            for (int i = 1; i < (y.Length - 1); i++)
            {
                y[i] *= 2;

            }


            if (f.Length < y.Length)
            {
                y = Arrays.SubArray<double>(y, 0, f.Length);
            }



            FFTResult result = new FFTResult();


            result.f = f;
            result.X = y;



            return result;
        }




        /// <summary>
        /// Computes 0.54 − 0.46·cos(2πi/(n−1)) for the first (n+1)/2 + 1 entries. From index
        /// (n+1)/2 onward it copies entries downward starting at (n+1)/2 − 1. Example: n 4 gives
        /// 0.08, 0.77, 0.77, 0.08.
        /// </summary>
        public static double[] hamming_periodic(int n)
        {
            double[] w = new double[n];
            double[] j = new double[n];

            int l = (n + 1) / 2 + 0;
            for (int i = 0; i < l + 1; i++)
            {
                j[i] = ((double)i) / ((double)(n - 1));
                w[i] = 0.54 - 0.46 * Math.Cos(2.0 * Math.PI * j[i]);
            }

            int index = l - 1;
            for (int k = l; k < n; k++)
            {
                w[k] = w[index];
                index--;
            }

            return w;
        }







    }
}
