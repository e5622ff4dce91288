/*
 * Finds stretches where two traces move apart and back together. BubbleCorrelationEnvelope slides
 * 25-sample windows with step 10 over both traces and weights each window's correlation by its
 * mean height. It picks the window where weighted correlation after it most exceeds that before
 * it, and reports the correlation from sample 1 to that point. findEyeBubbles walks the traces
 * sample by sample, closing a region whenever their order flips or their gap drops below
 * crossdistance. It keeps the regions that pass the area, width and height limits. Both methods
 * are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeDex
{
    public class Bubbler
    {
        /// <summary>
        /// Returns all-zero fields when a has fewer than 25 samples. b must be at least as long as
        /// a, and Misc.GetNSteps must give at least as many slots as the while loop makes windows.
        /// </summary>
        public static BubbleCorrelation BubbleCorrelationEnvelope(double[] a, double[] b)
        {
            
            BubbleCorrelation bc = new BubbleCorrelation();
            bc.corr = 0;
            bc.spos = 0;
            bc.epos = 0;

            int window_size = 25;
            int step = 10;
            int len = a.Length;
            if (len < window_size)
                return bc; // not enough data to process

            int nSteps = Misc.GetNSteps(len, window_size, step);
            double[] corrp = new double[nSteps];
            segment[] wins = new segment[nSteps];
            int startpos = 0;
            int endpos = startpos + window_size;
            int cc = 0;
            while (endpos < len)
            {
                var seg_a = Misc.GetSegment(a, startpos, endpos);
                var seg_b = Misc.GetSegment(b, startpos, endpos);

                double tcorr = Correlation.MyCorrCoef(seg_a, seg_b);
                double sigHeight = (Misc.GetSignalHeight(seg_a) + Misc.GetSignalHeight(seg_b)) / 2;
                corrp[cc] = tcorr * sigHeight;
                wins[cc] = new segment(startpos, endpos);
                startpos = startpos + step;
                endpos = startpos + window_size;
                cc++;
            }


            List<double> summaryLeft = new List<double>();
            List<double> summaryRight = new List<double>();
            // Only interior windows are scored, so summaryLeft[k] belongs to window k+1. E.g. 100
            // samples give windows starting 0..70 (cc=8) and six scores; a best score at k=2 sets
            // the end to window 3's end, 55.
            for (int i = 1; i < cc - 1; i++)
            {
                int sidx = wins[i].startpos;
                int eidx = wins[i].endpos;
                double ma = Misc.meanOfSegment(a, sidx, eidx);
                double mb = Misc.meanOfSegment(b, sidx, eidx);

                double d = Math.Abs(ma - mb);
                summaryLeft.Add(-Misc.Sum(Misc.GetSegment(corrp, 0, i)) + Misc.Sum(Misc.GetSegment(corrp, i + 1, corrp.Length - 1)));
                summaryRight.Add(d);
            }

            int epos2 = len;
            if (summaryLeft.Count > 0)
            {
                // remove peaks where left and right winodws are quiet different in amplitude
                // This is a cheap hack, but it reflects the fact that bubbles are not present 
                // here. 

                for (int i = 0; i < summaryLeft.Count; i++)
                {
                    if (summaryRight[i] > 25)
                    {
                        summaryLeft[i] = 0;
                    }
                }

                var val = Misc.GetSignalMaxCI(summaryLeft.ToArray());
                // Without a positive score, epos2 stays len and is then clamped to the last index.
                if (val.C > 0)
                    epos2 = wins[val.I + 1].endpos;
            }

            bc.spos = 1;
            bc.epos = Math.Min(epos2, a.Length - 1);
            bc.corr = Correlation.MyCorrCoef(Misc.GetSegment(a, bc.spos, bc.epos), Misc.GetSegment(b, bc.spos, bc.epos));
            return bc;
        }

        /// <summary>
        /// A region's area z sums |bit1 - bit2| over its samples except the closing one, while its
        /// height is the largest gap seen including that sample. Kept bubbles are trimmed 5 samples
        /// at each end, which needs a width of at least 10 for the trimmed start not to pass the
        /// end. A region still open at the last sample is not emitted.
        /// </summary>
        public static List<Bubble> findEyeBubbles(double[] bit1, double[] bit2, int fs, double crossdistance, double minheight, int minwidth, double minarea
            )
        {
            int cva = 0;
            int sgva3 = bit1.Length;
            int i = 0;
            int j = 0;
            double z = 0;
            List<Bubble> bubbles = new List<Bubble>();
            double ymax1 = 10000, ymax2 = -10000;
            while (i < sgva3)
            {
                double q = bit1[i];
                double e = bit2[i];
                double r = Math.Abs( q - e);
                ymax1 = Math.Min(ymax1, r);
                ymax2 = Math.Max(ymax2, r);

                int res = q > e ? 0 : 1;
                double l = Math.Abs(q - e);
                // cva starts at 0, so if bit1 <= bit2 at the first sample a zero-width region
                // closes at once.
                if (res != cva || l < crossdistance)
                {
                    int width = i - j;
                    double hval = ymax2;
                    if (z > minarea && width > minwidth && hval > minheight)
                    {
                        // we have a bubble

                        Bubble b = new Bubble();


                        var asub = Misc.GetSegment(bit1, j + 5, i - 5);
                        var bsub = Misc.GetSegment(bit2, j + 5, i - 5);
                        double r2 = Correlation.MyCorrCoef(asub, bsub);
                        b.x1 = j + 5;
                        b.x2 = i - 5;
                        b.area = z;
                        b.width = width;
                        b.height = hval;
                        b.corr = r2;

                        bubbles.Add(b);

                    }

                    j = i;
                    z = 0;
                    ymax1 = 10000;
                    ymax2 = -10000;
                }
                else
                {
                    z = z + Math.Abs(q - e);
                }
                cva = res;
                i++;
            }
            return bubbles;
        }
    }
}
