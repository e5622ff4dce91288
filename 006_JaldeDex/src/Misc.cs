/*
 * Static numeric toolkit for double arrays and for jagged double[][] matrices, where the outer
 * index is the row, plus sleep-signal routines built on it. The high-level routines cut recordings
 * into fixed windows, mostly 30 × 256 = 7680 samples. They reduce each window to one number and
 * return the per-window envelope. Head angle flows GetHeadAngleEnvelope → GetEpochHeadAngle →
 * CalculateHeadAngle, and spectral peak work flows GetSpindleEdge → CleanPeaks and PeakDestroyer →
 * FitPeaks2 → CreatePeak/evalPeak. Most routines rest on a few primitives: GetSegment and fill
 * with inclusive start and end indices, GetNonZeroSegments to turn 0/1 masks into runs, and
 * min/max scans that start from fixed sentinel values. Methods taking ref, along with FloodFill,
 * DrawRect, addColumn and the matrix Replace, write into the arrays they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Numerics;
using System.Drawing;

namespace JaldeDex
{
    public class Misc
    {
        /// <summary>
        /// Builds one quantized head angle per epoch from three accelerometer channels. Each epoch
        /// is read as a 30-unit window by GetEpochHeadAngle, and the result is rounded to a
        /// multiple of 45 degrees. deviceType and accelType are passed through unchanged, so they
        /// decide the sample rate and the axis convention used.
        /// </summary>
        public static double[] GetHeadAngleEnvelope(int maxepochs,float[] dx_samples,float[] dy_samples,float[] dz_samples, string deviceType = "ZMAX", string accelType = "SC7A20")
        {
            double[] ha_envelope = new double[maxepochs];

            // The loop stops at maxepochs - 2, so the last slot of ha_envelope is never written
            // and keeps its default of 0.
            for (int e = 0; e < maxepochs - 1; e++)
            {
                float rawangle = GetEpochHeadAngle(e, 30, dx_samples, dy_samples, dz_samples, deviceType, accelType);
                ha_envelope[e] = rawangle;

                // GetEpochHeadAngle returns 1000 when the pitch test rejects an epoch. The marker
                // is lowered to 500 here, which quantizes to 495 (500 / 45 = 11.11 → 11 → 495), so
                // rejected epochs get a fixed value that a valid angle in the 0..360 range cannot
                // reach.
                if (rawangle == 1000f)
                {
                    rawangle = 500f;
                }

                //45° quantization
                rawangle /= 45f;
                // Math.Round uses round-half-to-even by default, so exact midpoints go to the even
                // multiple: 112.5 / 45 = 2.5 → 2 → 90, but 157.5 / 45 = 3.5 → 4 → 180.
                rawangle = (float)Math.Round(rawangle);
                rawangle *= 45f;
                ha_envelope[e] = rawangle;
            }

            return ha_envelope;
        }

        /// <summary>
        /// Calculates head angles from accelerometer values
        /// </summary>
        /// <param name="ix">accel x</param>
        /// <param name="iy">accel y</param>
        /// <param name="iz">accel z</param>
        /// <returns></returns>
        public static double[] CalculateHeadAngle(double ix, double iy, double iz, string deviceType = "ZMAX", string airmaxAccelType = "")
        {
            // Both angles stay NaN when deviceType is neither "ZMAX" nor "AIRMAX", and callers get
            // NaN back.
            double[] ret = new double[] { Double.NaN, Double.NaN };

            if (deviceType == "ZMAX")
            {
                // ZMAX convention: angleOne is the tilt of the x axis against the y–z plane,
                // within ±90°, and is then shifted by -90 into -180..0. angleTwo is the roll in
                // the y–z plane. Example: (0, 0, 1) gives atan2(0, 1) = 0, so ret[0] = -90 and
                // ret[1] = 0.
                double angleOne = Math.Atan2(-ix, Math.Sqrt(iy * iy + iz * iz));
                double angleTwo = Math.Atan2(iy, iz);

                ret[0] = angleOne / Math.PI * 180 - 90;
                ret[1] = angleTwo / Math.PI * 180;
            }

            if (deviceType == "AIRMAX")
            {
                // For AIRMAX sensors other than SC7A20, the x and y axes are rotated by 90° (x ←
                // -y, y ← x) before the same formulas run, so both sensor types share the later
                // code.
                if (airmaxAccelType != "SC7A20")
                {
                    double temp = ix;
                    ix = -iy;
                    iy = temp;
                }

                // angleZ starts in (-270, 90]. Adding 360 to negatives brings it to [0, 360).
                // Example: ix = 0, iz = 1 gives -0 - 90 = -90, which becomes 270.
                double angleZ = -Math.Atan2(ix, iz) * 180 / Math.PI - 90;
                if (angleZ < 0)
                    angleZ += 360;

                bool specialX = false;
                double angleX = 0;

                // After the wrap above angleZ is never negative, so this test covers 0 ≤ angleZ <
                // 45. Together with the 135..225 test, it selects orientations where the x–z tilt
                // is near the horizontal axis.
                if (angleZ < 45 && angleZ > -45)
                {
                    specialX = true;
                }
                if (angleZ > 135 && angleZ < 225)
                {
                    specialX = true;
                }

                if (specialX)
                {
                    // In the special bands, angleX comes from the x–y plane alone, because the x–z
                    // magnitude used in the other branch would be poorly conditioned there.
                    angleX = -Math.Atan2(-ix, -iy) * 180 / Math.PI;
                }
                else
                {
                    // Otherwise angleX is the angle between iy and the combined x–z magnitude.
                    // atan2 of a non-negative first argument lies in 0..180, so after -180 angleX
                    // lies in -180..0.
                    angleX = Math.Atan2(Math.Sqrt(ix * ix + iz * iz), iy) * 180 / Math.PI - 180;
                }

                // Fixed 10° offset on the z angle. It is then folded into (-180, 180] by
                // subtracting 360 from anything above 180.
                angleZ -= 10;

                if (angleZ > 180)
                    angleZ -= 360;

                if (angleZ > 180)
                    angleZ -= 360;



                // A positive angleX mirrors angleZ so that the sign of the reported z angle
                // follows which side angleX falls on.
                if (angleX > 0)
                {
                    angleZ = -angleZ;
                }

                ret[0] = angleX;
                ret[1] = angleZ;
            }

            return ret;
        }

        public static float GetEpochHeadAngle(int epochn, int use_epoch_size, float[] dx_samples, float[] dy_samples, float[] dz_samples, string deviceType = "ZMAX", string accelType = "SC7A20")
        {
            // Sample rate per device: 256 for ZMAX, 12.5 for AIRMAX. It turns the epoch number
            // into sample indices.
            float fs = 256f;
            if (deviceType == "AIRMAX")
            {
                fs = 12.5f;
            }
            // Example at 256 with use_epoch_size 30: epoch 2 gives spos = 2 × 30 × 256 = 15360 and
            // epos = 15360 + 7680 - 1 = 23039. At 12.5 the same epoch gives 750 and 1124.
            int spos = (int)(epochn * use_epoch_size * fs);
            int epos = (int)(spos + use_epoch_size * fs - 1f);
            // The last epoch is clamped to the final sample, so a shorter recording tail still
            // yields a window.
            epos = Math.Min(epos, dx_samples.Length - 1);

            // SubArray is given a start of spos and a count of epos - spos.
            float[] arr_x = dx_samples.SubArray(spos, epos - spos);
            float[] arr_y = dy_samples.SubArray(spos, epos - spos);
            float[] arr_z = dz_samples.SubArray(spos, epos - spos);

            // Each axis is reduced to its mean over the epoch, so the angle describes the average
            // orientation rather than any single sample.
            double arr_x_avg = meanOfSegment(Misc.FloatToDouble(arr_x));
            double arr_y_avg = meanOfSegment(Misc.FloatToDouble(arr_y));
            double arr_z_avg = meanOfSegment(Misc.FloatToDouble(arr_z));

            // Dividing all three means by the same positive factor leaves every atan2 in
            // CalculateHeadAngle unchanged, since each one depends only on ratios of the
            // components.
            arr_x_avg = arr_x_avg / 4d;
            arr_y_avg = arr_y_avg / 4d;
            arr_z_avg = arr_z_avg / 4d;

            double[] ha = Misc.CalculateHeadAngle(arr_x_avg, arr_y_avg, arr_z_avg, deviceType, accelType);

            // ha[1] is shifted by 180 so the returned angle is non-negative for angles from -180
            // up.
            float finalangle = (float)ha[1] + 180f;

            //Quantize from -180 to 180
            if ((float)ha[0] > -30f)
            {
                finalangle = 1000f; //trash
            }

            return finalangle;
        }

        public static double[] GetSpecEnvelope(double[][] ag, double[] prof)
        {
            // ag is indexed [row][epoch], so the number of epochs is the length of one row. Every
            // row must have at least that many columns.
            int maxepochs = ag[0].Length;

            double[] spec_envelope = new double[maxepochs];

            for (int e = 0; e < maxepochs; e++)
            {
                // Window of the epoch and its two neighbours, clamped at both ends. Epoch 0 uses
                // columns 0..1 and the last epoch uses its own column and the one before.
                int ewl = e - 1;
                int ewr = e + 1;

                ewl = Math.Max(0, ewl);
                ewr = Math.Min(maxepochs - 1, ewr);

                // Cut keeps rows 80..304, clamped to the matrix height, and columns ewl..ewr.
                // MeanAcross2 then averages each row over those columns, which gives one profile
                // of up to 225 values for the window.
                double[] epochwindow = MeanAcross2(Cut(ag, 80, 304, ewl, ewr));

                // SpecDiffNonNorm returns sum|a - b| / sum|a + b| without normalizing. It is 0
                // when the window equals prof and grows as they differ. prof must be at least as
                // long as epochwindow.
                spec_envelope[e] = SpecDiffNonNorm(epochwindow, prof);
            }

            return spec_envelope;
        }

        /// <summary>
        /// Searches a blink-count series for the split point i where the first i + 1 samples differ
        /// most from the following block of the same size. It returns that index, or -1 when no
        /// split is found or the leading block averages 100 or less.
        /// </summary>
        public static int GetBlinksEnd(double[] blinks)
        {
            double[] bestmeandiffmap = new double[blinks.Length];
            double[] bestsumdiffmap = new double[blinks.Length];
            // i runs from 9 to Length / 2 - 1. Segments are inclusive, so 0..i and i..2i share
            // sample i; entries below 9 stay 0 and still take part in the normalization.
            for (int i = 9; i < blinks.Length / 2; i++)
            {
                bestmeandiffmap[i] = Misc.meanOfSegment(blinks, 0, i) - Misc.meanOfSegment(blinks, i, i * 2);
                bestsumdiffmap[i] = Misc.sumOfSegment(blinks, 0, i) - Misc.sumOfSegment(blinks, i, i * 2);
            }
            // Both difference curves are scaled to 0..1 so that the mean-based and sum-based
            // scores can be subtracted from each other.
            bestmeandiffmap = Misc.NormMatrix(bestmeandiffmap);
            bestsumdiffmap = Misc.NormMatrix(bestsumdiffmap);

            double[] diffs = Misc.subtract(bestmeandiffmap, bestsumdiffmap);
            int bestend = -1;
            // Every positive-to-negative sign change in diffs overwrites bestend, so the last such
            // index wins, not the first.
            for (int i = 0; i < diffs.Length - 1; i++)
            {
                if (diffs[i] > 0 && diffs[i + 1] < 0) //Local maximum
                {
                    bestend = i;
                }
            }

            // With bestend = -1 the segment 0..-1 is empty, meanOfSegment computes 0 / 0 = NaN,
            // NaN > 100 is false, and -1 is returned.
            if (Misc.meanOfSegment(blinks, 0, bestend) > 100) //All
            {
                return bestend;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns vector of body movement statistics
        /// </summary>
        /// <returns></returns>
        public static double[] GetMajorBodyMovements(double[] dx, double[] dy, double[] dz)
        {
            // Non-overlapping blocks of 128 samples. Because GetSignalHeight includes epos,
            // neighbouring blocks share one boundary sample, and a trailing partial block is
            // dropped.
            int stepsize = 128; //0.5 sec wins
            int spos = 0;
            int epos = spos + stepsize;

            List<double> raw_mbms = new List<double>();
            while (epos < dx.Length)
            {
                double height_x = Misc.GetSignalHeight(dx, spos, epos);
                double height_y = Misc.GetSignalHeight(dy, spos, epos);
                double height_z = Misc.GetSignalHeight(dz, spos, epos);

                // For each block, keeps the largest peak-to-peak range among the three axes.
                raw_mbms.Add(maxOfSegment(new double[] { height_x, height_y, height_z }));

                spos += stepsize;
                epos += stepsize;
            }

            double[] mbms = raw_mbms.ToArray();
            // Ranges under 0.05 count as no movement.
            ZeroBelow(ref mbms, 0.05);
            // Only runs of 10 to 10000 consecutive moving blocks survive. The map in the result is
            // 1 exactly on those runs.
            NZSResult nzs = Misc.GetNonZeroSegments(mbms, 10, 10000);

            //Remove short movements
            for (int i = 0; i < mbms.Length; i++)
            {
                // Isolated bursts shorter than 10 blocks are cleared here using that map.
                if (nzs.map[i] == 0)
                {
                    mbms[i] = 0;
                }
            }

            // Sums 60 blocks at a time. 60 blocks of 128 samples span 7680 samples, and each sum
            // reads the inclusive range s..s+60.
            return sumenvelope_tiny(mbms, 60, 60);
        }

        public static double[] GetSEMSEnvelope(HypRec hr)
        {
            // Non-overlapping windows of 7680 samples, each read inclusively as spos..epos.
            int winLen = 30 * 256;
            int stepSize = 30 * 256;

            int spos = 0;
            int epos = spos + winLen;

            List<double> C_RL_N = new List<double>();
            List<double> C_RL_O = new List<double>();

            //Create FiltyerWeights
            FilterWeights w_lp = FilterBuilder.BPF_0_1to0_8();
            // Two band filters are built once and applied to whole channels before windowing, so
            // that filter edge effects do not appear inside every window.
            FilterWeights w_hp = FilterBuilder.BPF_0_5to10();

            //Median filter to remove spikes
            double[] EOGL = Misc.Medfilt1(hr.h.eegl, 15);
            double[] EOGR = Misc.Medfilt1(hr.h.eegr, 15);

            //Do zero-phase filter
            double[] EOGL_LP = FilterBuilder.ProcessZeroPhase(w_lp, EOGL);
            double[] EOGL_HP = FilterBuilder.ProcessZeroPhase(w_hp, EOGL);
            double[] EOGR_LP = FilterBuilder.ProcessZeroPhase(w_lp, EOGR);
            double[] EOGR_HP = FilterBuilder.ProcessZeroPhase(w_hp, EOGR);

            // The loop runs on the length of hr.h.eegl while reading the filtered copies. A
            // trailing window that does not fit entirely is skipped.
            while (epos < hr.h.eegl.Length)
            {
                double[] seg_eogl_lp = GetSegment(EOGL_LP, spos, epos);
                double[] seg_eogr_lp = GetSegment(EOGR_LP, spos, epos);

                // Left/right correlation per window: C_RL_N holds the low band and C_RL_O the high
                // band. MyCorrCoef is defined elsewhere.
                double c1 = Correlation.MyCorrCoef(seg_eogl_lp, seg_eogr_lp);
                C_RL_N.Add(c1);

                double[] seg_eogl_hp = GetSegment(EOGL_HP, spos, epos);
                double[] seg_eogr_hp = GetSegment(EOGR_HP, spos, epos);

                double c2 = Correlation.MyCorrCoef(seg_eogl_hp, seg_eogr_hp);
                C_RL_O.Add(c2);

                spos += stepSize;
                epos = spos + winLen;
            }

            // A 3-window median removes single-window outliers in each correlation series.
            double[] C_RL_N_Medfiltered = Misc.Medfilt1(C_RL_N.ToArray(), 3);
            double[] C_RL_O_Medfiltered = Misc.Medfilt1(C_RL_O.ToArray(), 3);

            // Only negative correlations are kept. Negation then turns opposite-phase left/right
            // activity into positive scores.
            Misc.ZeroAbove(ref C_RL_N_Medfiltered, 0);
            Misc.ZeroAbove(ref C_RL_O_Medfiltered, 0);

            C_RL_N_Medfiltered = Misc.Negate(C_RL_N_Medfiltered);
            C_RL_O_Medfiltered = Misc.Negate(C_RL_O_Medfiltered);

            // Low-band anticorrelation minus high-band anticorrelation, floored at 0. Example: N =
            // -0.6 and O = -0.2 give 0.6 - 0.2 = 0.4; with O = -0.7 the result is -0.1, which
            // becomes 0.
            double[] combo = Misc.subtract(C_RL_N_Medfiltered, C_RL_O_Medfiltered);

            Misc.ZeroBelow(ref combo, 0);

            return combo;
        }

        /// <summary>
        /// Converts doubles to binary, either above or including threshold (inclusive=true) and non-inverted (default)
        /// </summary>
        /// <param name="d"></param>
        /// <param name="threshold"></param>
        /// <param name="inclusive"></param>
        /// <param name="invert"></param>
        /// <returns></returns>
        public static double[] ToBinary(double[] d, double threshold, bool inclusive = false, bool invert = false)
        {
            // ret starts at 0, so values at or below the threshold, and NaN, stay 0 unless
            // inclusive or invert changes them. Example with threshold 2 and inclusive: 1 → 0, 2 →
            // 1, 3 → 1. With invert as well this becomes 1, 0, 0.
            double[] ret = new double[d.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                if (d[i] > threshold)
                {
                    ret[i] = 1;
                }

                if (inclusive)
                {
                    if (d[i] == threshold)
                    {
                        ret[i] = 1;
                    }
                }

                if (invert)
                {
                    ret[i] = 1 - ret[i];
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds peaks by slicing the signal horizontally at 100 levels and keeping the lowest
        /// slice of each peak that is not explained by overlapping slices of similar floor. Each
        /// survivor is reported with its span, floor, area above the floor and maximum, and its
        /// right end is then refined. Segment lengths are in samples; limits 20..240 apply before
        /// refinement.
        /// </summary>
        public static List<PeakSlice> PeakSlicer(double[] d, bool return_suppressed, double zero_level)
        {
            double max = maxOfSegment(d);
            double min = minOfSegment(d);

            // One hundredth of the signal range. It serves as the step between slicing levels and
            // later as the tolerance unit for suppressors.
            double areaPerDecibel = (max - min) / 100;

            //Protect for division by zero
            if (areaPerDecibel == 0)
            {
                // A flat signal has range 0 and would make the level loop never advance, so it
                // returns no slices.
                return new List<PeakSlice>();
            }

            //Create cookie slices
            List<segment> segments = new List<segment>();

            int i = 0;
            // Levels go from the maximum down to the minimum. At level h, samples ≥ h form runs,
            // and only runs of 10..1000 samples are kept. Each run is tagged with its level index
            // i, where 0 is the topmost level.
            for (double h = max; h >= min; h -= areaPerDecibel)
            {
                List<segment> nzs = Misc.GetNonZeroSegments(Misc.ToBinary(d, h, true), 10, 1000).nzs;

                for (int j = 0; j < nzs.Count; j++)
                {
                    nzs[j].i = i;
                    segments.Add(nzs[j]);
                }

                i++;
            }

            //Remove all segments that end at the last epoch
            for (int j = segments.Count - 1; j >= 0; j--)
            {
                // A run touching the final sample may continue past the data, so it is dropped.
                if (segments[j].endpos == d.Length - 1)
                {
                    segments.RemoveAt(j);
                }
            }

            //Remove cookies above the one of interest
            bool fixedsomething = true;
            // A segment whose start and end are both within 5 samples of a segment one level lower
            // is tagged i = 0 for removal, so of two near-identical consecutive slices the lower
            // one survives. The pass repeats until nothing changes. Level-0 segments are never
            // tagged by this test.
            while (fixedsomething)
            {
                fixedsomething = false;
                for (int i1 = 0; i1 < segments.Count; i1++)
                {
                    int startpos = segments[i1].startpos;
                    int endpos = segments[i1].endpos;
                    int i_1 = segments[i1].i;

                    for (int j = 0; j < segments.Count; j++)
                    {
                        if (segments[j].i == i_1 - 1 && segments[j].i > 0)
                        {
                            int cs = segments[j].startpos;
                            int ce = segments[j].endpos;

                            int ds = Math.Abs(cs - startpos);
                            int ce2 = Math.Abs(ce - endpos);

                            if (ds < 5 && ce2 < 5)
                            {
                                segments[j].i = 0; //Set to 0, means to remove
                                fixedsomething = true; //Go at it again            
                            }
                        }
                    }
                }
            }

            //Remove all 0's and all too long ones, and too short ones
            for (int j = segments.Count - 1; j >= 0; j--)
            {
                int len = segments[j].endpos - segments[j].startpos + 1;

                // Removes the tagged slices and any span longer than 240 samples or shorter than
                // 20 samples, with len counted inclusively.
                if (segments[j].i == 0 || len > 60 * 4 || len < 5 * 4)
                {
                    segments.RemoveAt(j);
                }
            }

            List<PeakSlicerSegment> peakSlicerSegments = new List<PeakSlicerSegment>();

            foreach (segment s in segments)
            {
                peakSlicerSegments.Add(new PeakSlicerSegment(s));
            }

            // For each slice the floor minp is the minimum inside its span and the area is the sum
            // of values above that floor. Example: d = [3, 5, 4] gives minp 3 and area 0 + 2 + 1 =
            // 3.
            for (int i1 = 0; i1 < peakSlicerSegments.Count; i1++)
            {
                int startpos = peakSlicerSegments[i1].startpos;
                peakSlicerSegments[i1].len = peakSlicerSegments[i1].endpos - peakSlicerSegments[i1].startpos + 1;

                double[] seg = GetSegment(d, peakSlicerSegments[i1].startpos, peakSlicerSegments[i1].endpos);
                peakSlicerSegments[i1].minp = Misc.minOfSegment(seg);
                peakSlicerSegments[i1].area = Misc.Sum(Misc.subtract(seg, peakSlicerSegments[i1].minp));
            }


            // Sorts by level, lowest first, so slices with wider bases are judged before the
            // narrower slices stacked above them.
            peakSlicerSegments.Sort((PeakSlicerSegment c1, PeakSlicerSegment c2) => -(c1.i).CompareTo(c2.i));

            for (int i1 = 0; i1 < peakSlicerSegments.Count; i1++)
            {
                double[] vec = new double[d.Length];
                double[] suppressors_vec = new double[d.Length];

                int startpos = peakSlicerSegments[i1].startpos;
                int endpos = peakSlicerSegments[i1].endpos;
                int len = endpos - startpos + 1;
                double minp = peakSlicerSegments[i1].minp;

                // vec marks this slice. suppressors_vec marks all candidate suppressors, and their
                // overlap is measured below.
                Misc.fill(ref vec, startpos, endpos, 1);

                List<PeakSlicerSegment> possibleSuppressors = new List<PeakSlicerSegment>();

                for (int j = 0; j < peakSlicerSegments.Count; j++)
                {
                    if (j != i1)
                    {
                        const double foldmargin = 10;
                        // A candidate is any other slice whose floor lies between this slice's
                        // floor and that floor plus max(0.03, 10 level steps). It is treated as
                        // the same peak seen at a nearby level.
                        if (peakSlicerSegments[j].minp >= minp && peakSlicerSegments[j].minp <= minp + Math.Max(0.03, areaPerDecibel * foldmargin))
                        {
                            Misc.fill(ref suppressors_vec, peakSlicerSegments[j].startpos, peakSlicerSegments[j].endpos, 1);
                            possibleSuppressors.Add(peakSlicerSegments[j]);
                        }
                    }
                }
                //Summarize how much is explained by these
                vec = Misc.add(vec, suppressors_vec);
                // After the add, positions covered by both this slice and a candidate hold 2. The
                // inclusive threshold at 2 turns exactly that overlap into 1.
                vec = ToBinary(vec, 2, true);

                // A slice more than 70% covered by candidates is suppressed. Example: len 100 with
                // 75 covered gives 0.75 > 0.7.
                if (Misc.Sum(vec) / len > 0.7)
                {
                    peakSlicerSegments[i1].suppressed = true;
                    continue;
                }
                else
                {
                    //Filter out suppressors not in this one
                    for (int j = possibleSuppressors.Count - 1; j >= 0; j--)
                    {
                        // Candidates that do not intersect this slice's span cannot explain its
                        // area, so they are dropped before the area test.
                        if ((possibleSuppressors[j].endpos < startpos || possibleSuppressors[j].startpos > endpos))
                        {
                            possibleSuppressors.RemoveAt(j);
                        }
                    }

                    double area = peakSlicerSegments[i1].area;
                    double area_suppr = 0;

                    for (int j = 0; j < possibleSuppressors.Count; j++)
                    {
                        area_suppr += possibleSuppressors[j].area;
                    }

                    // A slice is also suppressed when the overlapping candidates together hold
                    // more than 80% of its area.
                    if ((area_suppr / area) > 0.8)
                    {
                        peakSlicerSegments[i1].suppressed = true;
                        continue;
                    }
                }

                if (!peakSlicerSegments[i1].suppressed)
                {
                    //On the edges - check circumstances under which we want to cut
                    for (int j = 0; j < possibleSuppressors.Count; j++)
                    {
                        int cs = possibleSuppressors[j].startpos;
                        int ce = possibleSuppressors[j].endpos;

                        int ds = Math.Abs(startpos - cs);
                        int ce2 = Math.Abs(endpos - ce);

                        bool changedstuff = false;

                        // If a candidate shares the start (within 7 samples) but ends well apart,
                        // the slice start moves to the candidate's end. The next test moves the
                        // end to the candidate's start in the mirrored case. A difference of
                        // exactly 7 matches neither test.
                        if (ds < 7 && ce2 > 7) //reject beginning
                        {
                            peakSlicerSegments[i1].startpos = ce;
                            changedstuff = true;
                        }

                        if (ds > 7 && ce2 < 7) //reject end
                        {
                            peakSlicerSegments[i1].endpos = cs;
                            changedstuff = true;
                        }

                        // After trimming, the floor, area and length are recomputed from the new
                        // span, so later candidates and the output see the trimmed values.
                        if (changedstuff)
                        {
                            startpos = peakSlicerSegments[i1].startpos;
                            endpos = peakSlicerSegments[i1].endpos;
                            double[] seg = GetSegment(d, startpos, endpos);
                            double newminp = minOfSegment(seg);
                            peakSlicerSegments[i1].area = Misc.Sum(Misc.subtract(seg, newminp));
                            peakSlicerSegments[i1].len = endpos - startpos + 1;
                            peakSlicerSegments[i1].minp = newminp;
                        }
                    }
                }
            }

            List<PeakSlice> ret = new List<PeakSlice>();

            foreach (PeakSlicerSegment p in peakSlicerSegments)
            {
                // Same as return_suppressed || !p.suppressed.
                if (return_suppressed || (return_suppressed == false && p.suppressed == false))
                {
                    PeakSlice ps = new PeakSlice();
                    ps.area = p.area;
                    ps.len = p.len;
                    ps.minp = p.minp;
                    ps.x1 = p.startpos;
                    ps.x2 = p.endpos;
                    ps.suppressed = p.suppressed;
                    // The maximum is read from the final span, after any edge trimming.
                    ps.max = Misc.maxOfSegment(d, ps.x1, ps.x2);

                    ret.Add(ps);
                }
            }

            //Adjust the ends
            double[] copy_signal = (double[])d.Clone();

            for (int i1 = 0; i1 < ret.Count; i1++)
            {
                int startpos = ret[i1].x1;
                int endpos = ret[i1].x2;

                // Locates the maximum of each reported span. Its index is then offset by startpos
                // into whole-signal coordinates.
                CI maxci = Misc.GetSignalMaxCI(GetSegment(copy_signal, startpos, endpos));

                maxci.I += startpos;

                double[] partvec = GetSegment(copy_signal, maxci.I, endpos);

                // Only tails of more than 30 samples after the maximum are refined. Shorter tails
                // keep their end.
                if (partvec.Length > 30)
                {
                    // Averages the tail into round(length / 5) blocks, about 5 samples each, so
                    // single-sample noise does not count as a drop. Example: 50 samples become 10
                    // block means.
                    partvec = Misc.Shrink(partvec, (int)Math.Round(partvec.Length / 5d));

                    // Negated first difference, so falls between blocks are positive.
                    double[] dp = Misc.Negate(Misc.Diff(partvec));

                    double height = Misc.maxOfSegment(dp) / 3;
                    // The last block step whose fall exceeds a third of the largest fall marks
                    // where the descent ends.
                    int firstblow = Misc.FindLastIndexAbove(dp, height);

                    if (firstblow > -1)
                    {
                        // Maps the block index back to samples: (firstblow + 1) × 5 after the
                        // maximum. Example: firstblow 3 gives maxci.I + 20. area, len and max keep
                        // the values computed before this end change.
                        int newep = maxci.I + (firstblow + 1) * 5;
                        double d1 = copy_signal[newep];

                        ret[i1].x2 = newep;
                    }
                }
            }

            return ret;
        }

        public static double[] GetJumpEnvelope(HypRec hr)
        {
            // Non-overlapping 7680-sample windows, read inclusively. The loop bound uses hr.h.eegl
            // while the data comes from the _noa channels.
            int spos = 0, winLen = 256 * 30, stepSize = 256 * 30;
            int epos = spos + winLen;

            List<double> jmp = new List<double>();

            while (epos < hr.h.eegl.Length)
            {
                var eogl = Misc.GetSegment(hr.h.eegl_noa, spos, epos);
                var eogr = Misc.GetSegment(hr.h.eegr_noa, spos, epos);

                // Per-sample steps of the left and right channels within the window.
                var ddl = Misc.Diff(eogl);
                var ddr = Misc.Diff(eogr);

                double[] outofphase = new double[ddl.Length];

                for (int i = 0; i < ddl.Length; i++)
                {
                    // A step scores only when the two channels move in opposite directions, and
                    // the score is the smaller of the two step sizes. Example: ddl = -6 and ddr =
                    // 5 give 5; same-sign steps give 0.
                    if (ddl[i] < 0 && ddr[i] > 0)
                    {
                        outofphase[i] = Math.Min(Math.Abs(ddl[i]), Math.Abs(ddr[i]));
                    }
                    if (ddl[i] > 0 && ddr[i] < 0)
                    {
                        outofphase[i] = Math.Min(Math.Abs(ddl[i]), Math.Abs(ddr[i]));
                    }
                }
                // Steps smaller than 4 are discarded before summing, so each window yields the
                // total of large opposite-direction movements.
                ZeroBelow(ref outofphase, 4);
                jmp.Add(Sum(outofphase));

                spos += stepSize;
                epos = spos + winLen;
            }

            return jmp.ToArray();
        }

        /// <summary>
        /// Finds the end of a peak by fitting two line segments to the signal after xpos
        /// </summary>
        /// <param name="sig"></param>
        /// <param name="xpos"></param>
        public static int FindPeakValley(double[] sig, int xpos)
        {
            //First, do a sanity check - beginning of sleep?
            double max = sig[xpos];
            // Finds a valley after a peak at xpos. It first skips ahead to where the signal falls
            // below 90% of the peak value. It then picks the breakpoint at which two joined
            // straight lines best fit the remainder, and finally walks forward to the first rise.
            double[] afterMax = GetSegment(sig, xpos, sig.Length-1);

            // The jump is taken only if the drop below 90% happens more than 50 samples before the
            // end. xpos then moves to one sample before that point, for example firstBelow 12
            // gives xpos + 11.
            int firstBelow = FindFirstIndexBelow(afterMax, 0.9 * max);
            if (firstBelow > -1 &&  firstBelow < (afterMax.Length-50))
            {
                xpos += firstBelow-1;
                afterMax = GetSegment(sig, xpos, sig.Length - 1);
            }

            const int stepsize = 4;
            //Get average sample diff
            List<double> diffgradient = new List<double>();

            // Candidate breakpoints i = 9, 13, 17, … up to Length - 10. Each candidate defines a
            // line from afterMax[0] to afterMax[i] and another from afterMax[i] to the last
            // sample.
            for (int i = 9; i <= afterMax.Length - 10; i += stepsize)
            {

                double[] con = new double[afterMax.Length];
                Replace(ref con, 0, i, linspace(afterMax[0], afterMax[i], i + 1));
                // Mean absolute error of the first line over 0..i. sumb does the same for the
                // second line over i..end, and the two are averaged into the candidate's score.
                double suma = meanOfSegment(Misc.Abs(Misc.subtract(GetSegment(afterMax, 0, i), GetSegment(con, 0, i))));

                Replace(ref con, i, con.Length - 1, linspace(afterMax[i], afterMax[afterMax.Length - 1], afterMax.Length - i + 1));

                double sumb = meanOfSegment(Misc.Abs(Misc.subtract(GetSegment(afterMax, i, afterMax.Length - 1), GetSegment(con, i, con.Length - 1))));

                diffgradient.Add((suma + sumb) / 2);
            }

            for (int i = 0; i < diffgradient.Count; i++)
            {
                // An error of exactly 0, such as a perfectly straight piece, is replaced by 10000
                // so it is not picked as the best breakpoint.
                if (diffgradient[i] == 0)
                {
                    diffgradient[i] = 10000;
                }
            }

            // The breakpoint with the lowest averaged error wins. For an empty score list
            // GetSignalMinCI returns I = -1, which gives endpos = xpos + 9 - 4 = xpos + 5.
            CI minci = Misc.GetSignalMinCI(diffgradient.ToArray());

            double[] vecCutoff = (double[])diffgradient.ToArray().Clone();
            for (int i = 0; i < vecCutoff.Length; i++)
            {
                if (vecCutoff[i] > minci.C * 1.1) //Don't include stuff where more than 10% of the error can come from, this is to fix massive dips
                {
                    diffgradient[i] = 10000; //suppress that segment
                }
            }

            // Turns the score index back into a sample index: breakpoint 9 + 4 × minci.I after
            // xpos. Example: minci.I = 5 gives xpos + 29.
            int endpos = xpos + 9 + minci.I * stepsize;

            // Index k of the first rising step after endpos, meaning sig[endpos + k + 1] >
            // sig[endpos + k]. endpos then becomes endpos + k - 1.
            int maxCandidate = Misc.FindFirstIndexAbove(Misc.Diff(Misc.GetSegment(sig, endpos, sig.Length - 1)),0);

            if (maxCandidate > -1)
            {
                endpos = maxCandidate + endpos - 1;
            }

            return endpos;
        }
        #region MISC
        /// <summary>
        /// Element-wise widening from int to double.
        /// </summary>
        public static double[] IntToDouble(int[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = a[i];
            }
            return ret;
        }

        /// <summary>
        /// Element-wise natural log. Zeros give -Infinity and negatives give NaN, as Math.Log does.
        /// </summary>
        public static double[] Log(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = Math.Log(a[i]);
            }
            return ret;
        }
        /// <summary>
        /// Element-wise square root. Negative entries give NaN.
        /// </summary>
        public static double[] Sqrt(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = Math.Sqrt(a[i]);
            }
            return ret;
        }
        /// <summary>
        /// Element-wise power with a single exponent.
        /// </summary>
        public static double[] Pow(double[] a, double exp)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = Math.Pow(a[i], exp);
            }
            return ret;
        }
        /// <summary>
        /// The cast truncates toward zero: 2.7 → 2, -2.7 → -2.
        /// </summary>
        public static int[] DoubleToInt(double[] a)
        {
            int[] ret = new int[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = (int)a[i];
            }
            return ret;
        }
        /// <summary>
        /// Produces text such as "[ 1 2 3]", with a space before every element.
        /// </summary>
        public static string PrintMembers(int[] a)
        {
            string r = "[";
            for (int i = 0; i < a.Length; i++)
            {
                r = r + " " + a[i].ToString();
            }
            r = r + "]";
            return (r);
        }
        /// <summary>
        /// Removes the inclusive range x1..x2. Example: length 10 with x1 = 2 and x2 = 4 returns 7
        /// elements. The range must lie inside the array with x1 ≤ x2.
        /// </summary>
        public static double[] RemovePiece(double[] x, int x1, int x2)
        {
            int toremove = x2 - x1 + 1;

            double[] ret = new double[x.Length - toremove];

            int j = 0;
            for (int i = 0; i < x.Length; i++)
            {
                if (i < x1 || i > x2)
                {
                    ret[j] = x[i];
                    j++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gaussian kernel density estimate of yData on size evenly spaced points. It returns {
        /// density, grid }. Each sample has weight 1/n, and the bandwidth comes from a spread
        /// estimate.
        /// </summary>
        public static double[][] ksdensity(double[] yData, int size = 100)
        {
            double xMin = GetSignalMin(yData);
            double xMax = GetSignalMax(yData);

            int dim;
            int n = yData.Length;

            double[] data = new double[yData.Length];
            double[] weights = new double[yData.Length];

            for (int i = 0; i < weights.Length; i++)
            {
                weights[i] = 1d/n;
            }

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = yData[i];
            }

            double iqr;
            double h;                   // window bandwidth
            int miniSize = 3;
            double[] x;

            // estimate optimal window bandwidth
            double medianData = median(data);
            // Spread estimate: median absolute deviation from the median, divided by 0.6745.
            iqr = median(Misc.Abs(subtract(data, medianData))) / 0.6745;
            // When the deviation is 0, for example when more than half the samples are equal, the
            // full range is used instead. If the range is also 0, the next line falls back to
            // bandwidth 1.
            if (iqr <= 0) iqr = (xMax - xMin);
            // Bandwidth = spread × (4 / (3n))^0.2. Example: n = 100 and spread 2 give
            // (0.01333)^0.2 ≈ 0.422, so h ≈ 0.844.
            h = iqr > 0 ? iqr * Math.Pow(4d / (3 * n), 0.2) : 1;

            // estimate x
            double left = GetSignalMin(data) - miniSize * h;
            double right = GetSignalMax(data) + miniSize * h;
            x = linspace(left, right, size);

            dim = size;
            

            // do we have a small number of points? if so, do exact calculations in single call
            if (n * dim < 500000)
            {
                double[][] m_over_h = GetBlankMatrix(n, dim);
                for (int y1 = 0; y1 < m_over_h.Length; y1++)
                {
                    for (int x1 = 0; x1 < m_over_h[0].Length; x1++)
                    {
                        // Distance of each grid point from each sample in units of bandwidth; row
                        // = sample, column = grid point.
                        m_over_h[y1][x1] = (x[x1] - data[y1]) / h;
                    }
                }

                // evaluate ksdensity on x points using gauss kernel
                double[][] fx;

                fx = NormalDensityKernel(m_over_h);
                double[] f = new double[size];
                for (int fi = 0; fi < f.Length; fi++)
                {
                    for (int y1 = 0; y1 < n; y1++)
                    {
                        // Density at a grid point = Σ weight × kernel / h, which integrates to
                        // about 1 over the grid.
                        f[fi] += weights[y1] * fx[y1][fi] / h;
                    }
                }
                
                return new double[][] { f, x };
            }
            else
            {
                throw new InvalidOperationException("Ksdensity not implemented for large arrays");
            }
        }

        /// <summary>
        /// Applies the standard normal density element-wise. Every row is taken to have the width
        /// of row 0.
        /// </summary>
        public static double[][] NormalDensityKernel(double[][] z)
        {
            double[][] f = Clone(z);
            for (int y = 0; y < z.Length; y++)
            {
                for (int x = 0; x < z[0].Length; x++)
                {
                    f[y][x] = Math.Exp(-0.5 * (z[y][x]) * z[y][x]) / Math.Sqrt(2 * Math.PI);
                }
            }
            return f;
        }

        /// <summary>
        /// Returns the median
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static double median(double[] c)
        {
            // Works on a sorted copy, so the input order is kept. Odd length returns the middle
            // value; even length returns the mean of the two middle values, for example [4, 1, 3,
            // 2] → (2 + 3) / 2 = 2.5. An empty array throws on index 0.
            double[] sorted = (double[])c.Clone();
            Array.Sort(sorted);
            if (sorted.Length % 2 == 1)
            {
                return sorted[(int)Math.Floor(sorted.Length / 2d)];
            }
            else
            {
                return (sorted[sorted.Length / 2] + sorted[sorted.Length / 2 - 1]) / 2;
            }
        }

        /// <summary>
        /// Empirical cumulative distribution on size points starting at the minimum and stepping
        /// range / size. Example: u = [1, 2, 3, 4] with size 4 gives x = 1, 1.75, 2.5, 3.25 and f =
        /// 0.25, 0.25, 0.5, 0.75.
        /// </summary>
        public static double[][] CDF(double[] u, int size = 100)
        {
            double[] f = new double[size];
            double[] x = new double[size];

            double[] sortedU = (double[])u.Clone();
            Array.Sort(sortedU);

            double maxu = sortedU[sortedU.Length - 1];
            double minu = sortedU[0];
            double step = (maxu - minu) / size;

            for (int i = 0; i < size; i++)
            {
                x[i] = minu + i * step;
                int n = 0;
                for (int j = 0; j < u.Length; j++)
                {
                    if (u[j] <= x[i])
                    {
                        ++n;
                    }
                }
                f[i] = (double)n / (double)u.Length;

            }

            return new double[][] { f, x };
        }


        /// <summary>
        /// Returns a copy of `a` without the value 'val'
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static double[] RemoveEqual(double[] a, double val)
        {
            // Comparison uses !=, so a NaN val never matches anything and nothing is removed.
            double[] ret = new double[a.Length];
            int j = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != val)
                {
                    ret[j] = a[i];
                    j++;
                }
            }
            Array.Resize(ref ret, j);
            return ret;
        }

        /// <summary>
        /// Keeps values not above val. NaN entries are kept because NaN &gt; val is false.
        /// </summary>
        public static double[] RemoveAbove(double[] a, double val)
        {
            double[] ret = new double[a.Length];
            int j = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (!(a[i] > val))
                {
                    ret[j] = a[i];
                    j++;
                }
            }
            Array.Resize(ref ret, j);
            return ret;
        }

        /// <summary>
        /// Counts strictly greater entries. NaN never counts.
        /// </summary>
        public static int HowManyAbove(double[] a, double threshold)
        {
            int ret = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > threshold)
                {
                    ret++;
                }
            }
            return ret;
        }
        /// <summary>
        /// Exact equality count. A NaN threshold always returns 0.
        /// </summary>
        public static int HowManyEqual(double[] a, double threshold)
        {
            int ret = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == threshold)
                {
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// Takes entry x from every row. Each row must have more than x entries.
        /// </summary>
        public static double[] GetColumn(double[][] a, int x)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i][x];
            }
            return (ret);
        }

        /// <summary>
        /// The length comes from row 0, so row x must be at least as long.
        /// </summary>
        public static double[] GetRow(double[][] a, int x)
        {
            double[] ret = new double[a[0].Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[x][i];
            }
            return (ret);
        }

        /// <summary>
        /// Min–max scaling to 0..1. A constant input makes diff 0 and every result NaN (0 / 0).
        /// </summary>
        public static double[] NormMatrix(double[] a)
        {
            double mmax = GetSignalMax(a);
            double mmin = GetSignalMin(a);
            double diff = mmax - mmin;
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = (a[i] - mmin) / diff;
            }
            return (ret);
        }

        /// <summary>
        /// The scaling bounds come from a median-filtered copy, so isolated spikes do not set the
        /// range. Original values outside those bounds are clamped to 0 or 1.
        /// </summary>
        public static double[] NormMatrix_Medfiltered(double[] a, int m = 4)
        {
            double[] am = Medfilt1(a, m);
            double mmax = GetSignalMax(am);
            double mmin = GetSignalMin(am);
            double diff = mmax - mmin;
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = (a[i] - mmin) / diff;
                if (ret[i] < 0) ret[i] = 0;
                if (ret[i] > 1) ret[i] = 1;
            }
            return (ret);
        }

        /// <summary>
        /// Sums each row of rag, smooths the sums, and returns as f1 and f2 the indices where the
        /// curve crosses a third of its peak. f1 is the last index before the peak below that
        /// level; f2 is the last index after the peak above it. fc is always -1. If no sample
        /// before the peak is below the level, f1 is -1.
        /// </summary>
        public static SpindleEdgeResult GetSpindleFrequenciesFromEdgeKetchup(double[][] rag)
        {
            double[] sig = Misc.SumAcross2(rag);
            sig = Smooth(sig, 10);
            CI maxCI = GetSignalMaxCI(sig);

            double[] first = GetSegment(sig, 0, maxCI.I);
            double[] second = GetSegment(sig, maxCI.I, sig.Length - 1);

            double gap_pause = GetSignalMax(sig) / 3;
            double f1 = FindLastIndexBelow(first, gap_pause);
            double f2 = maxCI.I + FindLastIndexAbove(second, gap_pause);

            return new SpindleEdgeResult() { f1 = f1, f2 = f2, fc = -1 };
        }

        /// <summary>
        /// Splits the signal into runs at sign changes. Any sample with magnitude below 10, or NaN,
        /// also ends a run, which in practice makes it a run of its own. Each run longer than
        /// minwidth samples whose absolute maximum exceeds 50 is marked with 1 from its start
        /// through the sample that ended it.
        /// </summary>
        public static double[] findSweatMap(double[] bit, double minwidth = 448)
        {
            double[] ret = new double[bit.Length];
            double last = 0;
            bool start = false;
            int code = 0;
            int startpos = 1;
            int n = bit.Length;
            List<int> lenst = new List<int>();
            for (int i = 0; i < n; i++)
            {
                last = bit[i];
                bool current = (last > 0);
                // last > 0 != start parses as (last > 0) != start, so a run ends whenever
                // positivity changes from the previous sample.
                if (last > 0 != start || Math.Abs(last) < 10 || double.IsNaN(last))
                {
                    code = i - startpos;
                    lenst.Add(code);

                    if (code > minwidth && GetSignalMax(Misc.Abs(Misc.GetSegment(bit, startpos, i))) > 50)
                    {
                        Misc.fill(ref ret, startpos, i, 1);
                    }

                    startpos = i;
                }

                start = current;
            }

            return ret;
        }

        /// <summary>
        /// Per 7680-sample window, the fraction of samples where either channel lies within 25 of
        /// the left channel's overall maximum or minimum. The series is then median-filtered,
        /// smoothed and scaled by 30/11.
        /// </summary>
        public static double[] GetNaNEnvelopeSweat(double[] eegl, double[] eegr)
        {
            int fs = 256;

            int winlen = fs * 30;
            int stepsize = fs * 30;
            const int margin = 25;
            int spos = 0;
            int epos = spos + winlen - 1;

            // The limits come from the left channel only and are applied to both channels.
            double signalmax = GetSignalMax(eegl) - margin;
            double signalmin = GetSignalMin(eegl) + margin;

            // GetNSteps and this loop agree on the count. For 20000 samples, both give 3 windows
            // starting at 0, 7680 and 15360.
            double[] ret = new double[GetNSteps(eegl.Length, winlen, stepsize)];

            int rety = 0;

            while (spos < eegl.Length)
            {
                epos = Math.Min(eegl.Length - 1, epos);

                double[] h = GetSegment(eegl, spos, epos);
                double[] h2 = GetSegment(eegr, spos, epos);
                //Calculate aggregated envelope

                double[] h2blank = h;
                double[] h3blank = h2;
                double hm2 = 0;
                for (int i = 0; i < h2blank.Length; i++)
                {
                    if (h2blank[i] > signalmax || h2blank[i] < signalmin || h3blank[i] > signalmax || h3blank[i] < signalmin)
                    {
                        hm2++;
                    }
                }
                // Divided by the full window length even when the last window is shorter, which
                // lowers the fraction for that window.
                ret[rety] = hm2 / winlen;



                spos += stepsize;
                epos += stepsize;
                rety++;
            }

            double[] y = Medfilt1(ret, 5);

            y = Smooth(y, 10);

            y = multiply(y, 30d / 11);

            return y;
        }
        /// <summary>
        /// Finds out where NaNs are
        /// </summary>
        /// <param name="fs">Sampling frequency of the signal</param>
        public static double[] GetNaNEnvelope(HypRec hr, int fs)
        {
            // 1 where the left channel is NaN. meanenvelope_tiny turns this into the NaN fraction
            // per fs × 30 window, reading fs × 30 + 1 samples each, before a 5-point median and
            // smoothing with 10, which Smooth reduces to 9.
            double[] h = new double[hr.h.eegl_noa.Length];
            for (int i = 0; i < h.Length; i++)
            {
                if (double.IsNaN(hr.h.eegl_noa[i]))
                {
                    h[i] = 1;
                }
            }
            return Smooth(Medfilt1(meanenvelope_tiny(h, fs * 30, fs * 30), 5), 10);
        }

        /// <summary>
        /// Picks a frequency band for spindle activity. It takes the window of kcwave with the most
        /// positive samples, averages ag over that window, and locates the main peak in the
        /// averaged profile. It accepts the band between the peak's one-third crossings when the
        /// band's mean is at least 1.5 times the mean of the band twice as wide above it. Up to 5
        /// windows are tried.
        /// </summary>
        public static SpindleEdgeResult GetSpindleEdge(double[] kcwave, double[][] ag)
        {
            int kcwavec = 30;

            double[] convsig = new double[kcwave.Length - kcwavec];
            // Shifting by the minimum makes the lowest sample 0, so "positive" means above the
            // minimum.
            double[] kcpos = (double[])kcwave.Clone();
            kcpos = subtract(kcpos, GetSignalMin(kcpos));

            int nonzero = 0;
            for (int i = 0; i < kcpos.Length; i++)
            {
                if (kcpos[i] > 0)
                {
                    nonzero++;
                }
            }

            SpindleEdgeResult sfe = new SpindleEdgeResult();

            // Fewer than 50 samples above the minimum means no usable signal, and all three
            // outputs are 0.
            if (nonzero < 50)
            {
                sfe.f1 = 0;
                sfe.f2 = 0;
                sfe.fc = 0;
                return sfe;
            }

            for (int i = 0; i < convsig.Length; i++)
            {
                // convsig[i] counts positive samples in kcpos[i..i + 30], 31 samples inclusive.
                double[] temp = GetSegment(kcpos, i, i + kcwavec);
                convsig[i] = 0;
                for (int j = 0; j < temp.Length; j++)
                {
                    if (temp[j] > 0)
                    {
                        convsig[i]++;
                    }
                }
            }

            // kcwave indexes the same columns as ag, so their lengths must match. The check runs
            // after convsig has been built.
            if (kcwave.Length != ag[0].Length)
            {
                throw new InvalidOperationException("KCwave size different from ag size");
            }

            // Maps the rows of ag evenly onto the axis 0..31.9375; row r sits at r × 31.9375 /
            // (rows - 1).
            double[] fwaxis = linspace(0, 31.9375, ag.Length);

            double bestratio = 0;
            int iters = 0;
            double minedge = 1.5d; //This could/should be variable and dependent on how much forced sinusoid you want
            while (bestratio < minedge && iters < 5)
            {
                iters++;
                // The densest remaining window is tried. Windows rejected below are blanked in
                // convsig so the next pass moves elsewhere.
                CI ind = GetSignalMaxCI(convsig);

                int spos = ind.I;
                // Average of each ag row over columns spos..spos + 30, then smoothed, which gives
                // one profile along the axis.
                double[] meanep = Smooth(MeanAcross2(Misc.Cut(ag, 0, ag.Length - 1, spos, spos + kcwavec)), 10);

                double[] fwaxis1 = (double[])fwaxis.Clone();

                // Copies of the full-axis profile are kept because the band means below are cut
                // from the uncut data.
                double[] Fcut = fwaxis1.Clone() as double[];
                double[] meanepcut = meanep.Clone() as double[];

                CutFFTResult cfr = FFT.CutFFT(fwaxis1, meanep, 5, 19);

                fwaxis1 = cfr.f;
                meanep = cfr.X;

                // CleanPeaks returns null in both slots when the profile is all NaN, hence the
                // null check below.
                meanep = CleanPeaks(meanep, 1000)[0];

                if (meanep != null && HowManyAbove(meanep, 0) > 0)
                {
                    // With maxpeakn = 1 the pairing loop in PeakDestroyer does not run (1 < 0 is
                    // false), so exactly one peak comes back and the selection below has a single
                    // candidate.
                    PeakDestroyerResult pd = PeakDestroyer(fwaxis1, meanep, false, 1, 1);

                    double[] peakpositions = new double[pd.peaks.Count];

                    for (int i = 0; i < pd.peaks.Count; i++)
                    {
                        peakpositions[i] = fwaxis1[pd.peaks[i].xpos];
                    }

                    double[] dists = new double[peakpositions.Length];
                    for (int i = 0; i < peakpositions.Length; i++)
                    {
                        dists[i] = 12d - peakpositions[i];
                    }

                    CI minCi = GetSignalMinCI(dists);

                    double bestMean = peakpositions[minCi.I];
                    int bestMeanPos = pd.peaks[minCi.I].xpos;

                    double bestpointh = meanep[bestMeanPos];

                    var f = bestMean;

                    var spos1 = bestMeanPos;

                    var gap_pause = bestpointh / 3;

                    //Find epos
                    var gap_hi = FindFirstIndexBelow(GetSegment(meanep, spos1, meanep.Length - 1), gap_pause) + spos1;
                    // gap_hi is the first point after the peak below a third of the peak height,
                    // and gap_lo the last such point before it. Together they define the band
                    // f1..f2 around the peak.
                    var gap_lo = FindLastIndexBelow(GetSegment(meanep, 0, spos1), gap_pause);

                    var gap_f1 = fwaxis1[gap_lo];
                    var gap_f2 = fwaxis1[gap_hi];

                    sfe.f1 = gap_f1;
                    sfe.f2 = gap_f2;
                    sfe.fc = f;

                    CutFFTResult cfr1 = FFT.CutFFT(Fcut, meanepcut, gap_f1, gap_f2);
                    fwaxis1 = cfr1.f;
                    meanep = cfr1.X;

                    double pretoge = Misc.meanOfSegment(cfr1.X);
                    var d21 = (gap_f2 - gap_f1);
                    // The comparison band starts at f2 and is twice as wide as f1..f2. bestratio
                    // is the band mean divided by that neighbour mean.
                    CutFFTResult cfr2 = FFT.CutFFT(Fcut, meanepcut, gap_f2, gap_f2 + d21 * 2);
                    fwaxis1 = cfr2.f;
                    meanep = cfr2.X;

                    double posttoge = Misc.meanOfSegment(meanep);


                    bestratio = pretoge / posttoge;

                    if (bestratio < minedge)
                    {

                        // On rejection, convsig is zeroed from 10 before the window to 10 after
                        // it, clamped to the array, so the same window cannot be chosen again.
                        int s2 = Math.Max(0, spos - 10);
                        int e2 = Math.Min(convsig.Length, spos + kcwavec + 10);
                        e2 = Math.Min(e2, convsig.Length - 1);
                        Misc.fill(ref convsig, s2, e2, 0);
                    }
                }
            }

            // iters equals 5 whenever a fifth pass ran, whatever its ratio, so any result from
            // that pass is replaced by zeros as well.
            if (iters == 5)
            {
                sfe.f1 = 0;
                sfe.f2 = 0;
                sfe.fc = 0;
                return sfe;
            }

            // A band left at exactly 0..0 falls back to 10.5..16.
            if (sfe.f1 == 0 && sfe.f2 == 0)
            {
                sfe.f1 = 10.5;
                sfe.f2 = 16;
            }

            return sfe;
        }
        /// <summary>
        /// Returns the first index equal to threshold, or -1. A NaN threshold never matches.
        /// </summary>
        public static int FindFirstIndexEqual(double[] a, double threshold)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == threshold)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// First index whose value differs from threshold. NaN entries always differ.
        /// </summary>
        public static int FindFirstIndexNotEqual(double[] a, double threshold)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != threshold)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scans the whole array and keeps the last match, or -1.
        /// </summary>
        public static int FindLastIndexEqual(double[] a, double threshold)
        {
            int ret = -1;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == threshold)
                {
                    ret = i;
                }
            }
            return ret;
        }

        /// <summary>
        /// Last index whose value differs from threshold, or -1 when every entry equals it.
        /// </summary>
        public static int FindLastIndexNotEqual(double[] a, double threshold)
        {
            int ret = -1;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != threshold)
                {
                    ret = i;
                }
            }
            return ret;
        }

        

        /// <summary>
        /// All indices with values strictly above threshold, in ascending order.
        /// </summary>
        public static List<int> FindAllAboveThreshold(double[] a, double threshold)
        {
            List<int> ret = new List<int>();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > threshold)
                {
                    ret.Add(i);
                }
            }
            return ret;
        }

        /// <summary>
        /// Strict comparison; NaN never qualifies.
        /// </summary>
        public static int FindFirstIndexAbove(double[] a, double threshold)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > threshold)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Strict comparison; returns -1 when no entry is below threshold.
        /// </summary>
        public static int FindFirstIndexBelow(double[] a, double threshold)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] < threshold)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Scans the whole array and keeps the last match, or -1.
        /// </summary>
        public static int FindLastIndexBelow(double[] a, double threshold)
        {
            int ret = -1;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] < threshold)
                {
                    ret = i;
                }
            }

            return ret;
        }

        /// <summary>
        /// Scans the whole array and keeps the last match, or -1.
        /// </summary>
        public static int FindLastIndexAbove(double[] a, double threshold)
        {
            int ret = -1;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > threshold)
                {
                    ret = i;
                }
            }

            return ret;
        }

        /// <summary>
        /// True as soon as one entry is not NaN. An empty array gives false.
        /// </summary>
        public static bool HasNonNans(double[] c)
        {
            for (int i = 0; i < c.Length; i++)
            {
                if (!Double.IsNaN(c[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a mean along the y-axis
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double[] MeanAcross2(double[][] a)
        {
            // One mean per row (the outer index), averaged over that row's entries. Every row is
            // taken to be as long as row 0.
            double[] ret = new double[a.Length];

            for (int y = 0; y < ret.Length; y++)
            {
                double h = 0;
                for (int x = 0; x < a[0].Length; x++)
                {
                    h += a[y][x];
                }
                h /= a[0].Length;
                ret[y] = h;
            }
            return ret;
        }

        /// <summary>
        /// Zero runs of length 1..maxgap are filled with val. With val = NaN they are instead
        /// filled by linspace between the two neighbouring values, whose endpoints equal those
        /// neighbours: [2, 0, 0, 8] becomes [2, 2, 8, 8]. That interpolation skips runs touching
        /// either end of the array.
        /// </summary>
        public static void FillGaps(ref double[] a, int maxgap, double val = 1)
        {
            NZSResult nzse = Misc.GetZeroSegments(a, 1, maxgap);

            foreach (segment s in nzse.nzs)
            {
                if (!double.IsNaN(val))
                {
                    Misc.fill(ref a, s.startpos, s.endpos, val);
                }
                else
                {
                    if (s.endpos + 1 < a.Length && s.startpos - 1 >= 0)
                    {
                        double[] v = linspace(a[s.startpos - 1], a[s.endpos + 1], s.endpos - s.startpos + 1);

                        for (int j = s.startpos; j <= s.endpos; j++)
                        {
                            a[j] = v[j - s.startpos];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a mean along the x-axis
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double[] MeanAcross1(double[][] a)
        {
            // One mean per column, averaged over all rows.
            double[] ret = new double[a[0].Length];
            for (int x = 0; x < ret.Length; x++)
            {
                double h = 0;
                for (int y = 0; y < a.Length; y++)
                {
                    h += a[y][x];
                }
                h /= a.Length;
                ret[x] = h;
            }
            return ret;
        }
        /// <summary>
        /// Column maxima. The running value starts at -10000, so a column whose values are all
        /// below -10000 reports -10000.
        /// </summary>
        public static double[] MaxAcross1(double[][] a)
        {
            double[] ret = new double[a[0].Length];
            for (int x = 0; x < ret.Length; x++)
            {
                double h = -10000;
                for (int y = 0; y < a.Length; y++)
                {
                    h = Math.Max(h, a[y][x]);
                }
                ret[x] = h;
            }
            return ret;
        }

        /// <summary>
        /// Min on called vector, not vectors already in A
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double MinSpecDiff(List<double[]> a, double[] b)
        {
            // Smallest SpecDiff between b and each vector in a. An empty list returns the 1e9
            // sentinel of minOfSegment.
            List<double> dvals = new List<double>();
            for (int i = 0; i < a.Count; i++)
            {
                dvals.Add(SpecDiff(a[i], b));
            }
            return minOfSegment(dvals.ToArray());
        }

        /// <summary>
        /// Column sums over all rows.
        /// </summary>
        public static double[] SumAcross1(double[][] a)
        {
            double[] ret = new double[a[0].Length];
            for (int x = 0; x < ret.Length; x++)
            {
                double h = 0;
                for (int y = 0; y < a.Length; y++)
                {
                    h += a[y][x];
                }
                ret[x] = h;
            }
            return ret;
        }

        /// <summary>
        /// Row sums, using row 0's length for every row.
        /// </summary>
        public static double[] SumAcross2(double[][] a)
        {
            double[] ret = new double[a.Length];
            for (int y = 0; y < ret.Length; y++)
            {
                double h = 0;
                for (int x = 0; x < a[0].Length; x++)
                {
                    h += a[y][x];
                }
                ret[y] = h;
            }
            return ret;
        }

        /// <summary>
        /// Position of the smallest entry, with X = row and Y = column. Values are compared against
        /// a start of 1e6, so an all-larger matrix returns (0, 0). The first minimum in row order
        /// wins ties.
        /// </summary>
        public static Point Min2D(double[][] a)
        {
            Point ret = new Point();
            double val = 1000000;
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    if (a[y][x] < val)
                    {
                        val = a[y][x];
                        ret.X = y;
                        ret.Y = x;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Largest entry. The start value of -1e6 is returned when every entry is lower.
        /// </summary>
        public static double Max2DVal(double[][] a)
        {
            double val = -1000000;
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    if (a[y][x] > val)
                    {
                        val = a[y][x];
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Same search as Min2D but for the maximum, with the same X = row, Y = column layout.
        /// </summary>
        public static Point Max2D(double[][] a)
        {
            Point ret = new Point();
            double val = -1000000;
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    if (a[y][x] > val)
                    {
                        val = a[y][x];
                        ret.X = y;
                        ret.Y = x;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Scans column by column, so ties resolve to the first maximum in column order instead of
        /// row order.
        /// </summary>
        public static Point Max2D_alt(double[][] a)
        {
            Point ret = new Point();
            double val = -1000000;
            for (int x = 0; x < a[0].Length; x++)
            {
                for (int y = 0; y < a.Length; y++)
                {
                    if (a[y][x] > val)
                    {
                        val = a[y][x];
                        ret.X = y;
                        ret.Y = x;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// x rows of y ones.
        /// </summary>
        public static double[][] Ones(int x, int y)
        {
            double[][] ret = new double[x][];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = new double[y];
                for (int j = 0; j < y; j++)
                {
                    ret[i][j] = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// x rows of y zeros.
        /// </summary>
        public static double[][] GetBlankMatrix(int x, int y)
        {
            double[][] ret = new double[x][];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = new double[y];
            }
            return ret;
        }

        /// <summary>
        /// Splits c into a piecewise-linear baseline and the residual above it. A line swept from
        /// the current anchor sample rotates until it first rises above the signal. The chord from
        /// anchor to contact becomes baseline and the signal minus the chord becomes residual, then
        /// the anchor moves past the contact. Returns { residual, baseline }. Both entries are null
        /// when c is all NaN.
        /// </summary>
        public static double[][] CleanPeaks(double[] c, int max_freq_i)
        {
            double[][] ret = new double[2][];
            double[] amplitude_vector = new double[c.Length];
            double[] vector_to_search_later = new double[c.Length];

            int missing = 0;

            double first_sample_nonzero = 100000;

            for (int h = 0; h < c.Length; h++)
            {
                if (double.IsNaN(c[h]))
                {
                    missing++;
                }
                else
                {
                    // The lowest non-NaN value, subtracted below so the shifted signal starts from
                    // 0.
                    first_sample_nonzero = Math.Min(first_sample_nonzero, c[h]);
                }
            }

            if (missing == c.Length)
            {
                return ret;
            }

            int it = 0;

            double[] offset = new double[c.Length];
            for (int j = 0; j < c.Length; j++)
            {
                offset[j] = c[j] - first_sample_nonzero; //Must offset because we look for dB drop
            }
            c = offset;

            const double height_threshold = 0.0015; // the height limit

            int min_width = 250;
            int jump_dist = 3;

            int max = 0;
            // The start angle 3π/2 points straight down. Each step adds 0.005 rad, turning the
            // line toward the right and upward.
            double ogangle = Math.PI / 2 * 3;
            double angle = ogangle;
            double any_y_to_search = GetSignalMax(c) - GetSignalMin(c);
            int len_x = c.Length * 10;
            const double angle_search_step = 0.005;
            bool no_more_searching = false;
            while (!no_more_searching)
            {
                it++;

                // Hard limit of 10000 rotation steps in total.
                if (it > 10000) //Quick kill
                {
                    no_more_searching = true;
                    if (max > max_freq_i)
                    {
                        no_more_searching = true;
                    }
                }

                angle += angle_search_step;

                double x1 = max;
                double y1 = c[max];

                // The horizontal reach is 10 times the array length, so the line spans the rest of
                // the signal at any angle short of vertical. The vertical reach is the signal's
                // full range.
                double x2 = x1 + (double)len_x * Math.Cos(angle);
                double y2 = y1 + (double)any_y_to_search * Math.Sin(angle);

                x1 = Math.Floor(x1);
                x2 = Math.Floor(x2);

                double pixels_in_line = x2 - x1 + 2;

                int threshold_min_pos = -1;
                if (pixels_in_line > 0)
                {
                    double slope = (y2 - y1) / pixels_in_line;
                    double liney = y1;
                    int lastpos = (int)x2 + 1;
                    lastpos = Math.Min(c.Length - 1, lastpos);

                    //Find first position where the line is above the signal
                    for (int k = (int)x1; k <= lastpos; k++)
                    {
                        // Contact is the first sample where the line is more than 0.0015 above the
                        // signal.
                        if (liney > c[k] + height_threshold && threshold_min_pos == -1)
                        {
                            threshold_min_pos = k;
                        }
                        liney += slope;
                    }
                }

                if (threshold_min_pos > 0 || angle < -Math.PI / 2)
                {
                    if (threshold_min_pos != -1)
                    {
                        // Contact more than 3 samples past the anchor with a gap under 250 samples
                        // gives a baseline chord. Contact within 3 samples moves the anchor 4 past
                        // the contact without recording anything. A gap of 250 or more records
                        // nothing and the rotation continues.
                        if (threshold_min_pos > max + jump_dist)
                        {
                            if (threshold_min_pos - max < min_width) //Court in size, too small for peak
                            {
                                double[] piecetofind = GetSegment(c, max, threshold_min_pos);
                                double[] correction_piece = linspace(c[max], c[threshold_min_pos], piecetofind.Length);

                                double[] newpiece = subtract(piecetofind, correction_piece);

                                // amplitude_vector receives the chord and vector_to_search_later
                                // the signal minus the chord over the same inclusive span.
                                Replace(ref amplitude_vector, max, threshold_min_pos, correction_piece, -1, -1);
                                Replace(ref vector_to_search_later, max, threshold_min_pos, newpiece, -1, -1);

                                max = threshold_min_pos + 1;
                                angle = ogangle;

                                if (max >= c.Length - 1) no_more_searching = true;
                            }
                        }
                        else
                        {
                            max = threshold_min_pos + jump_dist + 1;
                            angle = ogangle;

                            if (max >= c.Length - 1) no_more_searching = true;

                        }
                    }
                }
            }

            ret[0] = vector_to_search_later;
            ret[1] = amplitude_vector;


            return ret;
        }
        /// <summary>
        /// Fraction of each 7680-sample window covered by sweat-like runs, where a sample counts if
        /// either channel or their average marks it. The minimum run width is 1.75 × 256 = 448
        /// samples.
        /// </summary>
        public static double[] SweatEnvelope2(HypRec hr)
        {
            int fs = 256;

            double[] ml = findSweatMap(hr.h.eegl_noa, fs * 1.75);
            double[] mr = findSweatMap(hr.h.eegr_noa, fs * 1.75);
            double[] mb = findSweatMap(Average(ml, mr), fs * 1.75);
            double[] m = add(ml, mr);
            m = add(m, mb);

            // One output slot per column of hr.l.ag, so that count must cover the number of
            // windows in hr.h.eegl.
            double[] ret = new double[hr.l.ag[0].Length];

            // The three 0/1 maps are added, so any count above 0 becomes 1, a logical OR.
            for (int i = 0; i < m.Length; i++)
            {
                if (m[i] > 0)
                {
                    m[i] = 1;
                }
            }

            int winlen = fs * 30;
            int stepsize = fs * 30;
            int spos = 0;
            int epos = spos + winlen;

            int rety = 0;

            while (spos < hr.h.eegl.Length)
            {
                // Each window reads spos..epos inclusive, clamped to the map's end, and is still
                // divided by 7680.
                epos = Math.Min(epos, m.Length - 1);

                double[] h = GetSegment(m, spos, epos);
                //Calculate aggregated envelope

                double hm2 = Sum(h) / winlen;
                ret[rety] = hm2;

                rety++;
                spos += stepsize;
                epos = spos + winlen;
            }

            return ret;
        }
        /// <summary>
        /// Element-wise mean with the length of a; b must be at least that long.
        /// </summary>
        public static double[] Average(double[] a, double[] b)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = (a[i] + b[i]) / 2;
            }
            return (ret);
        }

        /// <summary>
        /// Fits Gaussian-shaped peaks to a spectrum c on axis Fcut. A rotating-line baseline, as in
        /// CleanPeaks, isolates the residual bumps, and FitPeaks2 is then applied repeatedly, each
        /// fit working on what the previous fit left. Returns the peaks, with width in axis units
        /// and area × 1000, and the sum of up to three fitted shapes. The peak count is 1 + 2 ×
        /// (number of odd i with i &lt; maxpeakn - 1): 3 for the default 4, 1 for maxpeakn 1.
        /// </summary>
        public static PeakDestroyerResult PeakDestroyer(double[] Fcut, double[] c, bool sparse, int maxpeakn = 4, double maxerror = 1)
        {
            PeakDestroyerResult ret = new PeakDestroyerResult();
            ret.peaks = new List<Peak>();
            List<Peak> peaks1 = new List<Peak>();

            ret.peaksig = new double[c.Length];

            // An all-NaN input returns no peaks and a zero peaksig.
            if (!HasNonNans(c))
            {
                return ret;
            }

            // Removing the mean lets the baseline line start near zero level.
            c = subtract(c, meanOfSegment(c));

            // Chords spanning two-thirds of the signal or more are not accepted as peak bases.
            int chainmax = c.Length * 2 / 3;
            const double angle1 = (3 * Math.PI / 2);
            int prev_peak_maxthreshold = c.Length;

            int it = 0;

            int max = 0;
            double angle = angle1;
            double any_y_to_search = GetSignalHeight(c);
            int len_x = c.Length * 10;
            double angle_search_step = 0.001;
            bool no_more_searching = false;

            double[] vector_to_search_later = new double[c.Length];

            while (!no_more_searching)
            {
                it++;

                if (it > 10000) //Quick kill
                {
                    no_more_searching = true;
                }

                angle += angle_search_step;

                int x1 = max;
                double y1 = c[max];

                int x2 = x1 + (int)(len_x * Math.Cos(angle));
                double y2 = y1 + any_y_to_search * Math.Sin(angle);

                double[] tester = new double[c.Length];

                int pixels_in_line = x2 - x1 + 2;

                if (pixels_in_line > 0)
                {
                    // tester holds the rotating line, written from the anchor to the line's end or
                    // the array end, whichever comes first. The line is clipped at 0 below.
                    Replace(ref tester, x1, Math.Min(x2 + 1, tester.Length - 1), linspace(y1, y2, pixels_in_line), -1, -1);
                }

                if (tester.Length > c.Length)
                {
                    Array.Resize(ref tester, c.Length);
                }

                for (int i = 0; i < tester.Length; i++)
                {
                    if (tester[i] < 0)
                        tester[i] = 0;
                }

                // Signal minus line from the anchor onward. Entries past prev_peak_maxthreshold
                // are cleared so a rejected long chord is not found again.
                double[] peakvec = subtract(GetSegment(c, max, c.Length - 1), GetSegment(tester, max, tester.Length - 1));
                //Remove values beyond the previous peak threshold
                Misc.fill(ref peakvec, prev_peak_maxthreshold, peakvec.Length - 1, 0);

                int cntabovethreshold = 0;
                for (int i = 0; i < peakvec.Length; i++)
                {
                    if (peakvec[i] < 0.0015)
                    {
                        cntabovethreshold++;
                    }
                }

                if (cntabovethreshold > 0 || angle < (-Math.PI / 2))
                {
                    // Contact is the first sample where the signal dips below the line. The index
                    // is shifted back into whole-array coordinates minus one.
                    int threshold_min_pos = FindFirstIndexBelow(peakvec, 0);

                    if (threshold_min_pos > -1)
                    {
                        threshold_min_pos += max - 1;

                        if (threshold_min_pos > max + 3)
                        {
                            if (threshold_min_pos - max < chainmax) //Court in size, too small for peak
                            {
                                double[] piecetofind = GetSegment(c, max, threshold_min_pos);
                                double[] correction_piece = linspace(c[max], c[threshold_min_pos], piecetofind.Length);
                                double sumofpiece = Sum(subtract(piecetofind, correction_piece));

                                double[] newpiece = subtract(piecetofind, correction_piece);

                                Replace(ref vector_to_search_later, max, threshold_min_pos, newpiece, -1, -1);

                                max = threshold_min_pos + 1;
                                angle = angle1;
                                prev_peak_maxthreshold = c.Length;

                                if (max >= c.Length) no_more_searching = true;
                            }
                            else
                            {
                                // A too-long chord is not recorded. The search limit moves to just
                                // before its contact so the next rotation must meet the signal
                                // earlier.
                                prev_peak_maxthreshold = threshold_min_pos - 1;
                            }
                        }
                        else
                        {
                            // A contact within 3 samples of the anchor moves the anchor 10 samples
                            // forward.
                            max = threshold_min_pos + 10;
                            angle = angle1;
                            prev_peak_maxthreshold = c.Length;

                            if (max >= c.Length) no_more_searching = true;

                        }
                    }
                }
            }

            //Find position of peaks
            NZSResult res = GetNonZeroSegments(vector_to_search_later, 50, 100000);
            for (int i = 0; i < res.nzs.Count; i++)
            {
                if (res.nzs[i].endpos - res.nzs[i].startpos > 150)
                {

                    if (res.nzs[i].startpos > 100) //Allow the first peak to be clean (and it'll be found later)
                    {
                        fill(ref vector_to_search_later, res.nzs[i].startpos, res.nzs[i].endpos, 0);
                    }
                }
            }


            double[] peakshape;
            FitPeakResult ret_ampr = FitPeaks2(vector_to_search_later, -1, maxerror);
            peakshape = ret_ampr.peakshapeout;

            ret.peaks.Add(ret_ampr.peak);

            // In sparse mode, ten times the first fitted shape is subtracted and the remainder
            // floored at 0, removing the first peak's whole neighbourhood before the next fits.
            if (sparse)
            {
                ret_ampr.sigout = Misc.subtract(ret_ampr.sigout, Misc.multiply(ret_ampr.peakshapeout, 10));
                Misc.ZeroBelow(ref ret_ampr.sigout, 0);
            }

            double[] adjs2 = new double[vector_to_search_later.Length];

            double[] peakshape2 = new double[vector_to_search_later.Length];

            // Each iteration fits two more peaks, each on the residual of the previous fit.
            for (int i = 1; i < maxpeakn - 1; i += 2)
            {
                FitPeakResult ret_ampr4 = FitPeaks2(ret_ampr.sigout, -1, maxerror);

                adjs2 = (double[])ret_ampr4.peakshapeout.Clone();
                ret.peaks.Add(ret_ampr4.peak);

                FitPeakResult ret_ampr3 = FitPeaks2(ret_ampr4.sigout, -1, maxerror);
                peakshape2 = (double[])ret_ampr3.peakshapeout.Clone();
                ret.peaks.Add(ret_ampr3.peak);
                ret_ampr = ret_ampr3;
            }

            double tallestPeak = -100000;
            for (int i = 0; i < ret.peaks.Count; i++)
            {
                if (ret.peaks[i].peakHeight > tallestPeak)
                {
                    tallestPeak = ret.peaks[i].peakHeight;
                }
            }


            // add trims to the shorter input. adjs2 and peakshape2 stay all zeros when the loop
            // did not run.
            ret.peaksig = add(add(peakshape, adjs2), peakshape2);

            for (int i = 0; i < ret.peaks.Count; i++)
            {
                // Width is converted from samples to axis units using the spacing of the first two
                // Fcut values.
                ret.peaks[i].width *= (Fcut[1] - Fcut[0]);
                ret.peaks[i].area *= 1000;
            }
            return ret;
        }


        /// <summary>
        /// Fits one Gaussian to the largest value of sig within 0..maxrightpos. It returns the
        /// peak, the fitted shape and the signal minus the shape, in sig's index space shifted by
        /// one sample.
        /// </summary>
        public static FitPeakResult FitPeaks2(double[] sig, int maxrightpos = -1, double maxerror = 1)
        {
            if (maxrightpos == -1)
            {
                maxrightpos = sig.Length;
            }
            FitPeakResult ret = new FitPeakResult();

            const int chainmax = 400; //There must be at least this and more 0 to begin a new peak
            // Pads with 400 samples per side, set to NaN below. NaN comparisons are false, so the
            // padding never wins a maximum and later yields NaN residual.
            double[] c = PadArray(sig, chainmax);

            //Prepare for border conditions
            //AKA: define the window size this time around

            for (int x = 0; x < chainmax; x++)
            {
                c[x] = double.NaN;
                c[c.Length - x - 1] = double.NaN;
            }

            //Define borders
            const double tiptop_mod = 0;

            double tiptop_sample = 0 + tiptop_mod;

            double[] conv = GetSegment(c, 0, maxrightpos + chainmax);
            CI maxind = Misc.GetSignalMaxCI(conv);
            // A maximum within the last 10 samples of the search range is not taken. The range is
            // shortened by 20 samples at a time until the maximum lies further inside.
            while (maxind.I > conv.Length - 10)
            {
                conv = Misc.GetSegment(conv, 0, conv.Length - 20 - 1);
                maxind = Misc.GetSignalMaxCI(conv);
            }


            // The peak's support is bounded by the nearest exact zeros: the first at or after the
            // maximum and the last before it. Values outside the support are cleared so the fit
            // sees only this peak.
            int spos = Misc.FindFirstIndexEqual(Misc.GetSegment(c, maxind.I, c.Length - 1), 0);
            if (spos > -1)
            {
                spos += maxind.I;
            }
            int epos = Misc.FindLastIndexEqual(Misc.GetSegment(c, 0, maxind.I), 0);

            // Negative values become 0. NaN padding stays because NaN < 0 is false.
            Misc.ZeroBelow(ref c, 0);

            double[] original = (double[])c.Clone();

            if (epos > -1)
            {
                Misc.fill(ref c, 0, epos, 0);
            }

            if (spos > -1)
            {
                Misc.fill(ref c, spos, c.Length - 1, 0);
            }

            // At most 1600 width-growth steps.
            const int maxit = chainmax * 4;
            int it = 0;
            double lowest_peak_sum = 10000000;
            double gausswin_alpha = 4;

            int maxindex_conv = maxind.I;
            double maxsample_conv = c[maxindex_conv] - tiptop_sample;

            int peakw = 10;

            double[] ampr = CreatePeak(peakw, gausswin_alpha, maxindex_conv, maxsample_conv, c);

            List<double> dists = new List<double>();

            List<double> d2 = new List<double>();
            for (int i = 0; i < ampr.Length; i++)
            {
                if (!double.IsNaN(c[i]))
                {
                    d2.Add(ampr[i]);
                }
            }




            int w_step = 1;
            // The width grows by 1 from 10 as long as each wider Gaussian has the lowest evalPeak
            // error seen so far. The search stops at the first wider shape that does worse, or
            // when the error drops to maxerror or below.
            while (it < maxit && Math.Abs(lowest_peak_sum) > maxerror)
            {
                it++;

                lowest_peak_sum = evalPeak(c, ampr, maxindex_conv);


                double[] ampr2 = CreatePeak(peakw + w_step, gausswin_alpha, maxindex_conv, maxsample_conv, c);

                double metric = evalPeak(c, ampr2, maxindex_conv);

                dists.Add(metric);

                dists.Sort();

                lowest_peak_sum = dists[0];

                if (dists[0] == metric) //If bigger is better
                {
                    ampr = (double[])ampr2.Clone();
                    peakw += w_step;
                }

                if (metric > lowest_peak_sum)
                {
                    it = maxit;
                }
            }



            // The shape is rescaled so its top equals the signal maximum exactly, undoing the 0.95
            // factor in CreatePeak.
            double pmax = GetSignalMax(ampr);

            ampr = divide(ampr, pmax);

            ampr = multiply(ampr, maxind.C);

            // Converts the peak position back to unpadded coordinates.
            maxindex_conv -= chainmax;

            double peaksum = Sum(ampr);

            pmax = GetSignalMax(ampr);

            List<double> notcut = new List<double>();
            // Width is the count of samples at 25% of the peak or higher. Area is the shape's sum
            // in samples.
            for (int i = 0; i < ampr.Length; i++)
            {
                if (!(ampr[i] < pmax * 0.25))
                {
                    notcut.Add(ampr[i]);
                }
            }

            int width = notcut.Count;

            Peak peak = new Peak();
            peak.xpos = (int)maxindex_conv;
            peak.peakHeight = maxsample_conv;
            peak.width = width;
            peak.area = peaksum;


            double[] peakshapeout = (double[])ampr.Clone();

            double[] sigout;
            if (ampr.Length == original.Length)
            {
                sigout = subtract(original, ampr);

                //return only peaks - they have to measure high!
                for (int i = 0; i < sigout.Length; i++)
                {
                    // Residual samples above the original maximum become NaN so later fits cannot
                    // pick them.
                    if (sigout[i] > maxind.C)
                    {
                        sigout[i] = double.NaN;
                    }
                }
            }
            else
            {
                sigout = new double[0];
            }

            sigout = GetSegment(sigout, chainmax, sigout.Length - 1 - chainmax);
            peakshapeout = GetSegment(peakshapeout, chainmax, peakshapeout.Length - 1 - chainmax);


            // Both outputs drop their first sample and gain a trailing 0 from Array.Resize.
            // Example: [a, b, c] becomes [b, c, 0].
            sigout = GetSegment(sigout, 1, sigout.Length - 1);
            Array.Resize(ref sigout, sigout.Length + 1);

            peakshapeout = GetSegment(peakshapeout, 1, peakshapeout.Length - 1);
            Array.Resize(ref peakshapeout, peakshapeout.Length + 1);


            ret.peak = peak;
            ret.peakshapeout = peakshapeout;
            ret.sigout = sigout;

            return ret;
        }
        #endregion

        /// <summary>
        /// Copy without entries equal to valtoremove. A NaN value removes nothing.
        /// </summary>
        public static double[] RemoveVals(double[] inv, double valtoremove)
        {
            List<double> ret = new List<double>();
            foreach (double d in inv)
            {
                if (d != valtoremove)
                {
                    ret.Add(d);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Finds falling edges in a signal and returns them with their slope
        /// </summary>
        /// <param name="c"></param>
        /// <param name="minpeakheight"></param>
        /// <returns></returns>
        public static List<PeakDetPeak> PeakEdger(double[] c, double minpeakheight)
        {
            // edge[i] = mean of the 21 samples ending at i minus the mean of the 21 starting at i.
            // It is positive where the signal falls.
            List<PeakDetPeak> ret = new List<PeakDetPeak>();
            int win = 40;
            int halfwin = win / 2;
            int lastpos = c.Length - win;

            double[] edge = new double[c.Length];
            for (int i = halfwin; i < c.Length - halfwin; i++)
            {
                edge[i] = meanOfSegment(c, i - halfwin, i) - meanOfSegment(c, i, i + halfwin);
            }

            // Edge maxima that stand out by minpeakheight become candidates.
            PeakDetResults pdr = PeakDet(edge, minpeakheight);

            List<PeakDetPeak> candidates = new List<PeakDetPeak>();
            if (pdr.maxtab.Count > 0)
            {
                foreach (PeakDetPeak p in pdr.maxtab)
                {
                    // Only candidates whose full ±20 window, and the later ±20 slope read, fit
                    // inside the signal are kept.
                    if (p.X > halfwin + 1 && p.X <= lastpos)
                    {
                        candidates.Add(p);
                    }
                }
            }

            if (candidates.Count > 0)
            {
                candidates.Sort((PeakDetPeak c1, PeakDetPeak c2) => -c1.Y.CompareTo(c2.Y));

                double tallest = candidates[0].Y;
                for (int i = candidates.Count - 1; i >= 0; i--)
                {
                    // Edges weaker than the strongest divided by 2.25, and any with X < 40, are
                    // dropped. Example: with a strongest of 9, only edges of 4 or more stay.
                    if (candidates[i].Y < tallest / 2.25 || candidates[i].X < win)
                    {
                        candidates.RemoveAt(i);
                    }
                }

                for (int i = 0; i < candidates.Count; i++)
                {
                    int x = candidates[i].X;
                    // Drop across the 40-sample span, per sample, times 1000.
                    double slope = (c[x - halfwin] - c[x + halfwin]) / win * 1000d;
                    candidates[i].slope = slope;

                    ret.Add(candidates[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// Detects local maxima and minima that stand out by at least delta
        /// </summary>
        /// <param name="v"></param>
        /// <param name="delta"></param>
        /// <returns></returns>
        public static PeakDetResults PeakDet(double[] v, double delta)
        {
            // Alternates between looking for a maximum and a minimum. A maximum is recorded once
            // the signal falls more than delta below it, and a minimum once it rises more than
            // delta above it. Example: v = [0, 3, 1, 4] with delta 1 gives maxtab (1, 3) and
            // mintab (2, 1); 4 is not recorded because nothing falls after it.
            PeakDetResults ret = new PeakDetResults();
            double mn = double.MaxValue;
            double mx = double.MinValue;
            int mnpos = -1;
            int mxpos = -1;
            bool lookformax = true;

            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] > mx)
                {
                    mx = v[i];
                    mxpos = i;
                }
                if (v[i] < mn)
                {
                    mn = v[i];
                    mnpos = i;
                }

                if (lookformax)
                {
                    if (v[i] < mx - delta)
                    {
                        ret.maxtab.Add(new PeakDetPeak(mxpos, mx));
                        mn = v[i];
                        mnpos = i;
                        lookformax = false;
                    }
                }
                else
                {
                    if (v[i] > mn + delta)
                    {
                        ret.mintab.Add(new PeakDetPeak(mnpos, mn));
                        mx = v[i];
                        mxpos = i;
                        lookformax = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Fits a gaussian shaped peak at the maximum of the signal
        /// </summary>
        /// <param name="sig">Signal to fit</param>
        /// <param name="maxerror">Fit error at which to stop</param>
        /// <returns></returns>
        public static FitPeakResult FitPeaks(double[] sig, double maxerror = 1)
        {
            // Same fit as FitPeaks2 but over the whole signal, with width steps of 2. When no zero
            // follows the maximum the support runs to the end.
            FitPeakResult ret = new FitPeakResult();
            const int chainmax = 400; //There must be at least this and more 0 to begin a new peak
            double[] c = PadArray(sig, chainmax);

            //Prepare for border conditions
            //AKA: define the window size this time around

            for (int x = 0; x < chainmax; x++)
            {
                c[x] = double.NaN;
                c[c.Length - x - 1] = double.NaN;
            }


            //Define borders
            const double tiptop_mod = 0;

            const double gausswin_alpha = 4;

            double tiptop_sample = 0 + tiptop_mod;

            CI maxind = Misc.GetSignalMaxCI(c);

            int spos = Misc.FindFirstIndexEqual(Misc.GetSegment(c, maxind.I, c.Length - 1), 0);
            spos = spos == -1 ? c.Length : spos + maxind.I;
            // With no zero before the maximum, epos is -1 and the clear over 0..-1 below does
            // nothing.
            int epos = Misc.FindLastIndexEqual(Misc.GetSegment(c, 0, maxind.I), 0);

            Misc.ZeroBelow(ref c, 0);

            double[] original = (double[])c.Clone();

            Misc.fill(ref c, 0, epos, 0);
            Misc.fill(ref c, spos, c.Length - 1, 0);

            const int maxit = chainmax * 4;
            int it = 0;
            double lowest_peak_sum = 10000000;

            int maxindex_conv = maxind.I;
            double maxsample_conv = c[maxindex_conv] - tiptop_sample;

            int peakw = 10;

            double[] ampr = CreatePeak(peakw, gausswin_alpha, maxindex_conv, maxsample_conv, c);

            List<double> dists = new List<double>();

            List<double> d2 = new List<double>();
            for (int i = 0; i < ampr.Length; i++)
            {
                if (!double.IsNaN(c[i]))
                {
                    d2.Add(ampr[i]);
                }
            }

            int width;

            int w_step = 2;
            while (it < maxit && Math.Abs(lowest_peak_sum) > maxerror)
            {
                it++;

                lowest_peak_sum = evalPeak(c, ampr, maxindex_conv);


                double[] ampr2 = CreatePeak(peakw + w_step, gausswin_alpha, maxindex_conv, maxsample_conv, c);

                double metric = evalPeak(c, ampr2, maxindex_conv);

                dists.Add(metric);

                dists.Sort();

                lowest_peak_sum = dists[0];

                if (dists[0] == metric) //If bigger is better
                {
                    ampr = (double[])ampr2.Clone();
                    peakw += w_step;
                }

                if (metric > lowest_peak_sum)
                {
                    it = maxit;
                }
            }

            double pmax = GetSignalMax(ampr);

            ampr = divide(ampr, pmax);

            ampr = multiply(ampr, maxind.C);

            maxindex_conv -= chainmax;

            double peaksum = Sum(ampr);

            pmax = GetSignalMax(ampr);

            List<double> notcut = new List<double>();
            for (int i = 0; i < ampr.Length; i++)
            {
                if (!(ampr[i] < pmax * 0.25))
                {
                    notcut.Add(ampr[i]);
                }
            }

            width = notcut.Count;

            Peak peak = new Peak();
            peak.xpos = (int)maxindex_conv;
            peak.peakHeight = maxsample_conv;
            peak.width = width;
            peak.area = peaksum;


            double[] peakshapeout = (double[])ampr.Clone();

            double[] sigout;
            if (ampr.Length == original.Length)
            {
                sigout = subtract(original, ampr);

                //return only peaks - they have to measure high!
                for (int i = 0; i < sigout.Length; i++)
                {
                    if (sigout[i] > maxind.C)
                    {
                        sigout[i] = double.NaN;
                    }
                }
            }
            else
            {
                sigout = new double[0];
            }

            sigout = GetSegment(sigout, chainmax, sigout.Length - 1 - chainmax);
            peakshapeout = GetSegment(peakshapeout, chainmax, peakshapeout.Length - 1 - chainmax);


            sigout = GetSegment(sigout, 1, sigout.Length - 1);
            Array.Resize(ref sigout, sigout.Length + 1);

            peakshapeout = GetSegment(peakshapeout, 1, peakshapeout.Length - 1);
            Array.Resize(ref peakshapeout, peakshapeout.Length + 1);


            ret.peak = peak;
            ret.peakshapeout = peakshapeout;
            ret.sigout = sigout;

            return ret;
        }

        #region Peak
        /// <summary>
        /// Fit error of a candidate peak shape against sig. Samples more than 1 above sig[xpos],
        /// and NaN samples, are set to 100000 in both signal and shape so they contribute 0. Each
        /// overshoot of the shape above the signal by more than 0.005 adds 100 × its size on top of
        /// the plain absolute error. Example: signal 2 and shape 2.1 give 100 × 0.1 + 0.1 = 10.1.
        /// </summary>
        public static double evalPeak(double[] sig, double[] peak, int xpos)
        {
            double agram = 1;


            if (peak.Length > sig.Length)
            {
                // A shape longer than the signal returns the fixed error 1.
                return 1;
            }

            double reference_sample_height = sig[xpos];

            //eval constraits first
            List<double> csig = new List<double>(sig);

            for (int i = 0; i < csig.Count; i++)
            {
                if (csig[i] > reference_sample_height + 1)
                {
                    csig[i] = double.NaN;
                }
            }

            double[] sig1 = new double[csig.Count];
            double[] sig2 = new double[csig.Count];

            for (int i = 0; i < csig.Count; i++)
            {
                if (!double.IsNaN(csig[i]))
                {
                    sig1[i] = csig[i];
                    sig2[i] = peak[i];
                }
                else
                {
                    sig1[i] = 100000;
                    sig2[i] = 100000;
                }
            }

            double[] zvals = subtract(sig1, sig2);

            double[] abszvals = Misc.Abs(zvals);


            double zmin = 0;
            for (int i = 0; i < zvals.Length; i++)
            {
                if (zvals[i] < -0.005)
                {
                    zmin += Math.Abs(zvals[i]);
                }
            }

            agram = zmin * 100;

            agram += Sum(abszvals);

            return agram;
        }
        #endregion
        #region MISC_ADD
        /// <summary>
        /// Returns a new array without NaN entries, order kept.
        /// </summary>
        public static double[] RemoveNans(double[] c)
        {
            List<double> b = c.ToList();

            b.RemoveAll(x => double.IsNaN(x));

            return b.ToArray();
        }

        /// <summary>
        /// Gaussian window of length w scaled to 95% of height and placed on a zero array as long
        /// as sig. It starts at centerpos - floor(w / 2), clamped at 0. Example: w = 10 with center
        /// 50 fills 45..54.
        /// </summary>
        public static double[] CreatePeak(int w, double a, int centerpos, double height, double[] sig)
        {
            double[] ret = Misc.Gausswin(w, a);

            ret = Misc.divide(ret, GetSignalMax(ret));

            ret = multiply(ret, height * 0.95); //Critical that it's slightly smaller! Alot more stability.

            int spos = Math.Max(0, centerpos - (int)Math.Floor((double)ret.Length / 2));
            int epos = spos + ret.Length - 1;

            double[] pat = new double[sig.Length];
            Misc.Replace(ref pat, spos, epos, ret);

            return pat;
        }

        /// <summary>
        /// Smallest entry, starting from 1e10. Every row is read to row 0's length.
        /// </summary>
        public static double GetMatrixMin(double[][] m)
        {
            double min = 10000000000;
            for (int i = 0; i < m.Length; i++)
            {
                for (int j = 0; j < m[0].Length; j++)
                {
                    if (m[i][j] < min)
                    {
                        min = m[i][j];
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// Largest entry, starting from -1e10.
        /// </summary>
        public static double GetMatrixMax(double[][] m)
        {
            double max = -10000000000;
            for (int i = 0; i < m.Length; i++)
            {
                for (int j = 0; j < m[0].Length; j++)
                {
                    if (m[i][j] > max)
                    {
                        max = m[i][j];
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Top-left x rows by y columns. q must be at least that large.
        /// </summary>
        public static double[][] Chop(double[][] q, int x, int y)
        {
            double[][] ret = new double[x][];
            for (int i = 0; i < x; i++)
            {
                ret[i] = new double[y];
                for (int j = 0; j < y; j++)
                {
                    ret[i][j] = q[i][j];
                }
            }
            return ret;
        }

        /// <summary>
        /// Inclusive sub-matrix of rows x1..x2 and columns y1..y2, clamped to the matrix. Example:
        /// Cut(ag, 80, 304, 3, 5) on a 400-row matrix gives 225 rows × 3 columns. An empty range
        /// after clamping returns null.
        /// </summary>
        public static double[][] Cut(double[][] src, int x1, int x2, int y1, int y2)
        {
            x1 = Math.Max(0, x1);
            x2 = Math.Min(x2, src.Length - 1);

            y1 = Math.Max(0, y1);
            y2 = Math.Min(y2, src[0].Length - 1);


            double[][] ret = new double[x2 - x1 + 1][];

            if (x2 < x1 || y2 < y1)
            {
                return null;
            }

            int xret = 0, yret = 0;

            for (int x = x1; x <= x2; x++)
            {
                ret[xret] = new double[y2 - y1 + 1];
                yret = 0;
                for (int y = y1; y <= y2; y++)
                {
                    ret[xret][yret] = src[x][y];
                    yret++;
                }
                xret++;
            }

            return ret;

        }

        /// <summary>
        /// Marks stages 2 and 3 as 1 and everything else 0, then returns the zero runs (non-2/3
        /// stretches) of at least minsize samples.
        /// </summary>
        public static NZSResult GetHypnogramHoles(double[] h, int minsize, int fillGapsSize)
        {
            double[] h2 = new double[h.Length];

            //Make binary variable out of hypnogram
            for (int i = 0; i < h.Length; i++)
            {
                if (h[i] == 2 || h[i] == 3) //2 and 3 are sleep, rest are not sleep
                {
                    h2[i] = 1;
                }
            }

            NZSResult res = Misc.GetNonZeroSegments(h2, 1, fillGapsSize);

            foreach (segment s in res.nzs)
            {
                if (s.startpos > 5 && s.endpos < h2.Length - 5 - 1) //not on borders?
                {
                    if (Misc.meanOfSegment(h2, s.startpos - 5, s.startpos) < 0.1)
                    {
                        if (Misc.meanOfSegment(h2, s.endpos, s.endpos + 5) < 0.1)
                        {
                            Misc.fill(ref h2, s.startpos, s.endpos, 0);//It's enough to pad to left and right like this
                        }
                    }
                }
            }

            return Misc.GetZeroSegments(h2, minsize);

        }

        /// <summary>
        /// Scales the matrix over its own range to 0..1, multiplies by the palette length, and maps
        /// through ind2rgb.
        /// </summary>
        public static System.Drawing.Bitmap imagesc(double[][] a, ColorPalette cp)
        {
            double min = GetSignalMin(ToVector(a));
            double max = GetSignalMax(ToVector(a));

            a = Mat2gray(a, min, max);

            multiply(ref a, cp.r.Length);

            Bitmap m = ind2rgb(a, cp);

            return m;
        }
        /// <summary>
        /// Uses the matrix's own range, with the palette scaled by multiply before mapping.
        /// </summary>
        public static System.Drawing.Bitmap imagesc(double[][] a, string palette, double multiply = 1)
        {
            double orgmin = Misc.GetSignalMin(ToVector(a));
            double orgmax = Misc.GetSignalMax(ToVector(a));

            ColorPalette hsv = new ColorPalette(palette);
            hsv.multiply(multiply);
            return MatrixToBitmap(a, orgmin, orgmax, hsv);
        }

        public static System.Drawing.Bitmap MatrixToBitmap(double[][] PL, double min, double max, string usepalette)
        {
            ColorPalette hsv = new ColorPalette(usepalette);

            return MatrixToBitmap(PL, min, max, hsv);
        }
        /// <summary>
        /// Fixed min and max let several images share one colour scale. Values outside are clamped
        /// by Mat2gray.
        /// </summary>
        public static System.Drawing.Bitmap MatrixToBitmap(double[][] PL, double min, double max, ColorPalette hsv)
        {
            //Conversion from double to int (1-64)
            PL = Mat2gray(PL, min, max);

            multiply(ref PL, hsv.r.Length);

            Bitmap m = ind2rgb(PL, hsv);

            return m;
        }



        public static System.Drawing.Bitmap ind2rgb(double[][] PL, string colpal)
        {
            ColorPalette cp = new ColorPalette(colpal);
            return ind2rgb(PL, cp);
        }

        public static System.Drawing.Bitmap ind2rgb(double[][] PL, ColorPalette cp)
        {
            // Bitmap width = columns and height = rows, so matrix row y becomes pixel row y.
            System.Drawing.Bitmap m = new System.Drawing.Bitmap(PL[0].Length, PL.Length);
            for (int y = 0; y < m.Height; y++)
            {
                for (int x = 0; x < m.Width; x++)
                {

                    // The index is clamped to 0..63, so a scaled value of 64 (1.0 × a 64-entry
                    // palette) uses entry 63. Palette entries are fractions turned into 0..255
                    // channel values.
                    int qq = (int)Math.Max(0, Math.Min(63, PL[y][x]));
                    int a = (int)System.Math.Round((double)255 * cp.r[qq]);
                    int b = (int)System.Math.Round((double)255 * cp.g[qq]);
                    int c = (int)System.Math.Round((double)255 * cp.b[qq]);

                    a = Math.Max(0, Math.Min(255, a));
                    b = Math.Max(0, Math.Min(255, b));
                    c = Math.Max(0, Math.Min(255, c));

                    m.SetPixel(x, y, System.Drawing.Color.FromArgb(a, b, c));
                }
            }
            return m;
        }
        /// <summary>
        /// Returns a vector where elements equal the maximum at that point in the two vectors
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] Max(double[] a, double[] b)
        {
            // Element-wise maximum with the length of a.
            double[] ret = new double[a.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Math.Max(a[i], b[i]);
            }
            return ret;
        }

        /// <summary>
        /// For each sample i, the absolute difference between the mean of a window centred
        /// halfWinSize before i and one centred halfWinSize after i. Each window holds 2 ×
        /// halfSampleSize + 1 samples. Example: winSize 10 and sampleSize 4 compare i-7..i-3 with
        /// i+3..i+7. Samples too close to either end stay 0.
        /// </summary>
        public static double[] MyDiff(double[] sig, int winSize, int sampleSize)
        {

            double[] s = new double[sig.Length];
            double[] s2 = new double[sig.Length];

            int halfWinSize = winSize / 2;
            int halfSampleSize = sampleSize / 2;

            int spos = halfSampleSize + halfWinSize;
            int epos = sig.Length - 1 - halfWinSize - halfSampleSize;

            int earlyStart = halfWinSize + halfSampleSize;
            int earlyEnd = halfSampleSize - halfWinSize;
            int lateStart = halfWinSize - halfSampleSize;
            int lateEnd = halfWinSize + halfSampleSize;

            for (int i = spos; i < epos; i++)
            {
                double[] early = GetSegment(sig, i - earlyStart, i + earlyEnd);
                double[] late = GetSegment(sig, i + lateStart, i + lateEnd);

                s[i] = Misc.Sum(early) / early.Length;
                s2[i] = Misc.Sum(late) / early.Length;
            }


            return Abs(subtract(s2, s));
        }

        /// <summary>
        /// Repeats each input sample over its proportional block. Example: length 3 to 7 fills
        /// 0..1, 2..3 and 4..6.
        /// </summary>
        public static double[] Stretch(double[] a, int len)
        {
            if (a.Length > len)
            {
                throw new InvalidOperationException("Stretch can only stretch UP signal");
            }
            double[] ret = new double[len];
            for (int i = 0; i < a.Length; i++)
            {
                int r1 = (int)(((double)i / (double)a.Length) * len);
                int r2 = (int)(((double)(i + 1) / (double)a.Length) * len - 1);
                r2 = Math.Min(r2, ret.Length - 1);
                fill(ref ret, r1, r2, a[i]);
            }
            return (ret);
        }
        /// <summary>
        /// Clamps to a..b and maps linearly to 0..1. a == b gives NaN, from 0 / 0.
        /// </summary>
        public static double[][] Mat2gray(double[][] im, double a, double b)
        {
            double[][] I = new double[im.Length][];
            for (int y = 0; y < im.Length; y++)
            {
                I[y] = new double[im[0].Length];
                for (int x = 0; x < im[0].Length; x++)
                {
                    double p = im[y][x];

                    if (p < a)
                    {
                        p = a;
                    }
                    if (p > b)
                    {
                        p = b;
                    }
                    p = p - a;
                    p = p / (b - a);
                    if (p > 1) p = 1;
                    if (p < 0) p = 0;

                    I[y][x] = p;
                }
            }
            return I;
        }

        /// <summary>
        /// Sliding window median filter using a sorted window
        /// </summary>
        /// <param name="x"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static double[] Medfilt1Sliding(double[] x, int n)
        {
            // Median filter over a sorted multiset window holding samples i-halfSize..i+halfSize,
            // clipped to the array. Each step removes the sample leaving and inserts the one
            // entering.
            int N = x.Length;
            double[] ret = new double[N];

            var middle = new medianFilter();
            middle.n = n;

            int halfSize = middle.n / 2;

            middle.window = new SortedDictionary<double, int>();
            for (int i = 0; i < Math.Min(halfSize + 1, N); ++i)
                insert(x[i], ref middle);

            //Write first value
            ret[0] = getMedian(ref middle);

            for (int i = 1; i < N; ++i)
            {
                int left = i - halfSize - 1;
                int right = i + halfSize;
                if (left >= 0)
                    remove(x[left], ref middle);
                if (right < N)
                    insert(x[right], ref middle);
                ret[i] = getMedian(ref middle);
            }

            return ret;
        }

        /// <summary>
        /// Counts duplicates, so equal values share one key.
        /// </summary>
        static void insert(double val, ref medianFilter mf)
        { /* insert val into window */
            if (mf.window.ContainsKey(val))
                mf.window[val] += 1;
            else
                mf.window[val] = 1;
        }

        /// <summary>
        /// The value must be in the window, otherwise the indexer throws. Every removed value was
        /// inserted earlier.
        /// </summary>
        static void remove(double val, ref medianFilter mf)
        { /* remove val from window */
            if (mf.window[val] == 1)
                mf.window.Remove(val);
            else
                mf.window[val] -= 1;
        }

        /// <summary>
        /// Walks keys in ascending order and returns the first whose running count passes (n - 1) /
        /// 2. Example: n = 5 gives the 3rd smallest held value. The rank comes from n, not from how
        /// many values are held, and 0 is returned when fewer are held.
        /// </summary>
        static double getMedian(ref medianFilter mf)
        {
            int count = 0;
            int median = (mf.n - 1) / 2;

            foreach (var kvp in mf.window)
            {
                count += kvp.Value;
                if (count > median)
                    return kvp.Key;
            }
            return 0;
        }


        /// <summary>
        /// Filters a vector by taking the median of N surrounding samples
        /// </summary>
        /// <param name="x"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static double[] Medfilt1Fast(double[] x, int n)
        {
            // Clipped window of up to n samples around each index, sorted, taking the element at
            // windowSize / 2. Example with n = 5 at i = 0: window x[0..2], middle index 1. Even
            // windows take the upper middle.
            int N = x.Length;
            int halfSize = n / 2;
            double[] y = new double[N];

            for (int i = 0; i < N; ++i)
            {
                int left = Math.Max(0, i - halfSize);
                int right = Math.Min(N - 1, i + halfSize);
                int windowSize = right - left + 1;
                double[] window = new double[windowSize];

                Array.Copy(x, left, window, 0, windowSize);
                Array.Sort(window);

                y[i] = window[windowSize / 2];
            }

            return y;
        }

        /// <summary>
        /// "Filters a vector with a sliding window median (length n) - slow but works. Faster fails at high frequency hypnogram"
        /// </summary>
        /// <param name="x"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static double[] Medfilt1(double[] x, int n)
        {
            // Median filter that pads both ends with zeros, so the first and last outputs are
            // pulled toward 0. Window i covers original indices i - halfSize .. i - halfSize + n -
            // 1, which is centred for odd n and one sample left of centre for even n.
            int N = x.Length;

            int halfSize = n % 2 == 0 ? n / 2 : (n - 1) / 2;
            double[] xx = new double[x.Length + halfSize * 2];

            int i2 = 0;

            for (int i = halfSize; i < halfSize + x.Length; i++)
            {
                xx[i] = x[i2];
                i2++;
            }

            double[] y = new double[N];
            int div = n;
            int[] idx1A = new int[N];
            int[] idx1B = new int[n];
            int[] idx2A = new int[N];
            for (int i = 0; i < n; i++)
            {
                idx1B[i] = i;
            }

            for (int i = 0; i < N; i++)
            {
                idx2A[i] = i + 1;
            }

            double[][] xnew = new double[N][];

            for (int i = 0; i < N; i++)
            {
                xnew[i] = new double[idx1B.Length];

                for (int j = 0; j < idx1B.Length; j++)
                {
                    xnew[i][j] = xx[i + idx1B[j]];
                }
                // Array.Sort on doubles places NaN before all numbers. A window containing any NaN
                // therefore has NaN in its first sorted slot.
                Array.Sort(xnew[i]);
            }

            int idx2 = (int)Math.Floor((double)idx1B.Length / 2);

            // After the transpose, row idx2 holds every window's floor(n / 2)-th sorted value, the
            // median.
            double[][] xnew2 = Rotate(xnew);
            double[] y2 = xnew2[idx2];
            for (int i3 = 0; i3 < N; i3++)
            {
                // Any output whose window contained a NaN becomes NaN.
                if (double.IsNaN(xnew2[0][i3]))
                {
                    y2[i3] = double.NaN;
                }
            }

            return y2;
        }

        /// <summary>
        /// Transpose: result[i][j] = a[j][i]. An empty matrix is returned as given.
        /// </summary>
        public static double[][] Rotate(double[][] a)
        {
            int hght = a.Length;
            if (hght > 0)
            {
                int wdth = a[0].Length;
                double[][] rotate = new double[wdth][];
                for (int i = 0; i < wdth; i++)
                {
                    rotate[i] = new double[hght];
                    for (int j = 0; j < hght; j++)
                    {
                        rotate[i][j] = a[j][i];
                    }
                }
                return rotate;
            }
            else
            {
                return a;
            }

        }


        /// <summary>
        /// Stretches an array with interpolation in missing points
        /// </summary>
        /// <param name="a"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static double[] StretchInterpolated(double[] a, int len)
        {
            // Linear interpolation between consecutive samples over their proportional blocks. The
            // last block repeats the final value. Example: [0, 3] stretched to 4 gives [0, 3, 3,
            // 3].
            if (a.Length > len)
            {
                throw new InvalidOperationException("Stretch can only stretch UP signal");
            }
            double stretchRatio = Math.Floor((double)len / (double)a.Length);
            double[] ret = new double[len];
            for (int i = 0; i < a.Length - 1; i++)
            {
                int r1 = (int)(((double)i / (double)a.Length) * len);
                int r2 = (int)(((double)(i + 1) / (double)a.Length) * len - 1);
                r2 = Math.Min(r2, ret.Length - 1);
                Replace(ref ret, r1, r2, linspace(a[i], a[i + 1], r2 - r1 + 1));
            }
            fill(ref ret, (int)(((double)(a.Length - 1) / (double)a.Length) * len), len - 1, a[a.Length - 1]);
            return (ret);
        }

        /// <summary>
        /// Copies NaN positions from b into a. a must be at least as long as b.
        /// </summary>
        public static void NanNans(ref double[] a, double[] b)
        {
            for (int i = 0; i < b.Length; i++)
            {
                if (double.IsNaN(b[i]))
                {
                    a[i] = double.NaN;
                }
            }
        }

        /// <summary>
        /// Takes the mean across segments
        /// </summary>
        /// <param name="a"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static double[] Shrink(double[] a, int len)
        {
            // Mean over proportional blocks. Example: length 10 to 3 averages 0..2, 3..5 and 6..9.
            if (a.Length < len)
            {
                throw new InvalidOperationException("Shrink can only stretch DOWN signal");
            }

            double[] ret = new double[len];
            for (int i = 0; i < ret.Length; i++)
            {
                int r1 = (int)(((double)i / (double)ret.Length) * a.Length);
                int r2 = (int)(((double)(i + 1) / (double)ret.Length) * a.Length - 1);
                r2 = Math.Min(r2, a.Length - 1);
                ret[i] = Misc.meanOfSegment(a, r1, r2);
            }
            return (ret);
        }

        /// <summary>
        /// Takes the first sample of each proportional block instead of averaging.
        /// </summary>
        public static double[] ShrinkFast(double[] a, int len)
        {
            if (a.Length < len)
            {
                throw new InvalidOperationException("Shrink can only stretch DOWN signal");
            }

            double[] ret = new double[len];
            for (int i = 0; i < ret.Length; i++)
            {
                int r1 = (int)(((double)i / (double)ret.Length) * a.Length);
                ret[i] = a[r1];
            }
            return (ret);
        }

        /// <summary>
        /// Element-by-element copy into a new array.
        /// </summary>
        public static double[] CloneArray(double[] a)
        {
            double[] r = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                r[i] = a[i];
            }
            return r;
        }

        /// <summary>
        /// Both arrays must be equal length
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool Compare(double[] a, double[] b)
        {
            // NaN at the same position in both arrays counts as equal. A NaN against a number
            // counts as different.
            if (a.Length != b.Length)
            {
                throw new InvalidOperationException("Segments must be of equal length");
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (!double.IsNaN(a[i]) || !double.IsNaN(b[i]))
                {
                    if (a[i] != b[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Plain sum. Any NaN makes the result NaN.
        /// </summary>
        public static double Sum(double[] a)
        {
            double ret = 0;
            for (int i = 0; i < a.Length; i++)
            {
                ret += a[i];
            }
            return ret;
        }

        /// <summary>
        /// State 1 where bit is above bitr, else 2. Each state change is recorded, starting with
        /// sample 1 because lastState begins at -1. sign is 1 when bit fell from the previous
        /// sample and -1 otherwise.
        /// </summary>
        public static List<ZeroCrossing> ZeroCrossings(double[] bit, double[] bitr)
        {
            List<ZeroCrossing> zc = new List<ZeroCrossing>();
            int x;
            int lastState = -1;

            for (int y = 1; y < bit.Length; y++)
            {
                if (bit[y] > bitr[y])
                {
                    x = 1;
                }
                else
                {
                    x = 2;
                }

                if (x != lastState)
                {
                    lastState = x;
                    ZeroCrossing z = new ZeroCrossing();
                    z.pos = y;
                    z.sign = (bit[y] < bit[y - 1] ? 1 : -1);
                    zc.Add(z);
                }
            }

            return zc;
        }

        /// <summary>
        /// Sets all values above c equal to zero in 1D vector
        /// </summary>
        /// <param name="c"></param>
        /// <param name="v"></param>
        public static void ZeroAbove(ref double[] c, double v)
        {
            // Strictly greater values become 0.
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] > v)
                {
                    c[i] = 0;
                }
            }
        }

        /// <summary>
        /// Strictly lower values become s.
        /// </summary>
        public static void SetBelow(ref double[] c, double v, double s)
        {
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] < v)
                {
                    c[i] = s;
                }
            }
        }

        /// <summary>
        /// Strictly greater values become s.
        /// </summary>
        public static void SetAbove(ref double[] c, double v, double s)
        {
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] > v)
                {
                    c[i] = s;
                }
            }
        }

        /// <summary>
        /// Maps ya1..ya2 onto yb1..yb2 with clamping. Example: 0..10 onto 0..100 turns 5 into 50,
        /// 15 into 100 and -3 into 0.
        /// </summary>
        public static void ResizeRange(ref double[] c, double ya1, double ya2, double yb1, double yb2)
        {
            for (int y = 0; y < c.Length; y++)
            {
                c[y] -= ya1;
                c[y] = Math.Max(c[y], 0);
                c[y] /= (ya2 - ya1);
                c[y] = Math.Min(c[y], 1);
                c[y] *= (yb2 - yb1);
                c[y] += yb1;
            }
        }

        /// <summary>
        /// In-place over every row, using row 0's length.
        /// </summary>
        public static void SetAbove(ref double[][] c, double v, double s)
        {
            for (int y = 0; y < c.Length; y++)
            {
                for (int x = 0; x < c[0].Length; x++)
                {
                    if (c[y][x] > v)
                    {
                        c[y][x] = s;
                    }
                }
            }
        }
        /// <summary>
        /// In-place over every row, using row 0's length.
        /// </summary>
        public static void ZeroBelow(ref double[][] c, double v)
        {
            for (int y = 0; y < c.Length; y++)
            {
                for (int x = 0; x < c[0].Length; x++)
                {
                    if (c[y][x] < v)
                    {
                        c[y][x] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Strictly lower values become 0. NaN is kept.
        /// </summary>
        public static void ZeroBelow(ref double[] c, double v)
        {
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] < v)
                {
                    c[i] = 0;
                }
            }
        }

        /// <summary>
        /// Sets all values below threshold equal to zero, all above equal to 1
        /// </summary>
        /// <param name="c"></param>
        /// <param name="threshold"></param>
        public static void ToBinary(ref double[] c, double threshold = 0)
        {
            // NaN becomes 0 because NaN > threshold is false.
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] > threshold)
                {
                    c[i] = 1;
                }
                else
                {
                    c[i] = 0;
                }
            }
        }

        /// <summary>
        /// Square kernel whose value depends on distance from the centre. Each cell reads a
        /// Gaussian window of length ceil(siz × √2) at index floor(distance + half that length),
        /// clamped to the last entry. The centre cell gets the middle of the window. Example: siz 5
        /// uses an 8-point window and reads index 3 at the centre.
        /// </summary>
        public static double[][] CreateBrush(int siz)
        {
            double[][] m = GetBlankMatrix(siz, siz);

            int centerpos = (int)Math.Floor(siz / 2d);

            double sum = Math.Sqrt(siz * siz + siz * siz);

            var gausswin = Gausswin((int)Math.Ceiling(sum), 2.5);

            double centerpos2 = sum / 2;

            for (int x = 0; x < siz; x++)
            {
                for (int y = 0; y < siz; y++)
                {
                    int xd = Math.Abs(centerpos - y);
                    int yd = Math.Abs(centerpos - x);

                    double zzd = Math.Sqrt(xd * xd + yd * yd);

                    double substval = gausswin[(int)Math.Min(gausswin.Length - 1, Math.Floor(zzd + centerpos2))];

                    m[x][y] = substval;
                }
            }

            return m;
        }

        /// <summary>
        /// Box mean over a (2yy + 1) × (2xx + 1) neighbourhood, clipped at borders. The divisor
        /// counts only cells inside the matrix.
        /// </summary>
        public static double[][] Smooth2a(double[][] a, int yy, int xx)
        {

            double[][] ret = Misc.GetBlankMatrix(a.Length, a[0].Length);

            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    double s = 0;
                    int n = 0;

                    int miny = y - yy;
                    int maxy = y + yy;

                    int minx = x - xx;
                    int maxx = x + xx;

                    if (miny < 0) miny = 0;
                    if (minx < 0) minx = 0;
                    if (maxy > a.Length - 1) maxy = a.Length - 1;
                    if (maxx > a[0].Length - 1) maxx = a[0].Length - 1;

                    for (int yy2 = miny; yy2 <= maxy; yy2++)
                    {
                        for (int xx2 = minx; xx2 <= maxx; xx2++)
                        {
                            s += a[yy2][xx2];
                            n++;
                        }
                    }
                    ret[y][x] = s / n;
                }
            }

            return ret;
        }

        /// <summary>
        /// In-place NaN → 0.
        /// </summary>
        public static void ZeroNans(ref double[] c)
        {
            for (int x = 0; x < c.Length; x++)
            {
                if (Double.IsNaN(c[x]))
                {
                    c[x] = 0;
                }
            }
        }

        /// <summary>
        /// In-place NaN → 0 over every row, using row 0's length.
        /// </summary>
        public static void ZeroNans(ref double[][] c)
        {
            for (int y = 0; y < c.Length; y++)
            {
                for (int x = 0; x < c[0].Length; x++)
                {
                    if (Double.IsNaN(c[y][x]))
                    {
                        c[y][x] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Counts integer positions lying in both inclusive ranges. Example: [2, 5] and [4, 9]
        /// share 4 and 5, giving 2.
        /// </summary>
        public static int GetSegmentOverlap(int x1, int x2, int a1, int a2)
        {
            if ((x2 < a1 || (a1 > x2)) || (x1 > a2 || a2 < x1))
            {
                return 0;
            }

            int[] alla = new int[] { x1, x2, a1, a2 };
            int minn = Math.Min(Math.Min(x1, x2), Math.Min(a1, a2));
            x1 -= minn;
            x2 -= minn;
            a1 -= minn;
            a2 -= minn;

            int[] mult = new int[Math.Max(Math.Max(x1, x2), Math.Max(a1, a2)) + 1];
            int ret = 0;
            for (int i = 0; i < mult.Length; i++)
            {
                if (i >= x1 && i <= x2)
                {
                    mult[i] += 1;
                }

                if (i >= a1 && i <= a2)
                {
                    mult[i] += 1;

                }

                if (mult[i] == 2)
                {
                    ret++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Exact-match replacement in place. from = NaN matches nothing.
        /// </summary>
        public static void replaceValues(ref double[] c, double from, double to)
        {
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == from)
                {
                    c[i] = to;
                }
            }
        }

        /// <summary>
        /// Ascending indices of values strictly above threshold.
        /// </summary>
        public static int[] findHigher(double[] c, double threshold)
        {
            List<int> vals = new List<int>();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] > threshold)
                {
                    vals.Add(i);
                }
            }
            return vals.ToArray();
        }

        /// <summary>
        /// Ascending indices of values strictly below threshold.
        /// </summary>
        public static int[] findLower(double[] c, double threshold)
        {
            List<int> vals = new List<int>();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] < threshold)
                {
                    vals.Add(i);
                }
            }
            return vals.ToArray();
        }

        /// <summary>
        /// a followed by b in a new array.
        /// </summary>
        public static double[] JoinSegments(double[] a, double[] b)
        {
            double[] ret = new double[a.Length + b.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = a[i];
            }
            for (int i = a.Length; i < a.Length + b.Length; i++)
            {
                ret[i] = b[i - a.Length];
            }
            return ret;
        }

        /// <summary>
        /// a followed by b in a new array.
        /// </summary>
        public static int[] JoinSegments(int[] a, int[] b)
        {
            int[] ret = new int[a.Length + b.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = a[i];
            }
            for (int i = a.Length; i < a.Length + b.Length; i++)
            {
                ret[i] = b[i - a.Length];
            }
            return ret;
        }


        /// <summary>
        /// Writes b into a starting at spos. a must hold spos + b.Length entries.
        /// </summary>
        public static void OverwriteSegment(ref double[] a, int spos, double[] b)
        {
            int j = 0;
            for (int i = spos; i < spos + b.Length; i++)
            {
                a[i] = b[j];
                j++;
            }
        }

        /// <summary>
        /// Inclusive copy of spos..epos. Returns an empty array when epos &lt; spos or either index
        /// is negative, which many callers rely on as the "nothing" result. epos must be below
        /// x.Length.
        /// </summary>
        public static double[] GetSegment(double[] x, int spos, int epos)
        {
            if (epos < spos || spos < 0 || epos < 0)
            {
                return new double[0];
            }

            double[] ret = new double[epos - spos + 1];
            int j = 0;
            for (int i = spos; i <= epos; i++)
            {
                ret[j] = x[i];
                j++;
            }
            return ret;
        }

        /// <summary>
        /// Integer version of the inclusive segment copy, with the same empty cases.
        /// </summary>
        public static int[] GetSegment(int[] x, int spos, int epos)
        {
            if (epos < spos || spos < 0 || epos < 0)
            {
                return new int[0];
            }

            int[] ret = new int[epos - spos + 1];
            int j = 0;
            for (int i = spos; i <= epos; i++)
            {
                ret[j] = x[i];
                j++;
            }
            return ret;
        }

        /// <summary>
        /// Adds channels and caps each at 255.
        /// </summary>
        public static System.Drawing.Color Addcolor(System.Drawing.Color a, System.Drawing.Color b)
        {
            return Color.FromArgb(Math.Min(255, a.R + b.R), Math.Min(255, a.G + b.G), Math.Min(255, a.B + b.B));
        }

        /// <summary>
        /// New array with padding zeros on each side of a copy of ina.
        /// </summary>
        public static double[] PadArray(double[] ina, int padding)
        {
            double[] ret = new double[(padding + padding + ina.Length)];

            int j = 0;
            for (int i = padding; i < (padding + ina.Length); i++)
            {
                ret[i] = ina[j];
                j++;
            }

            return ret;
        }

        /// <summary>
        /// Division dividing a/b, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] divide(double[] a, double[] b)
        {
            // Element-wise a / b with a's length. Division by 0 gives ±Infinity or NaN.
            double[] ret = new double[a.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] / b[i];
            }

            return ret;
        }
        /// <summary>
        /// Division dividing a/b, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] divide(double[] a, double b)
        {
            // Every element divided by one value.
            double[] ret = new double[a.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] / b;
            }

            return ret;
        }

        /// <summary>
        /// Division dividing a/b, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] divide(double a, double[] b)
        {
            // One value divided by every element.
            double[] ret = new double[b.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a / b[i];
            }

            return ret;
        }

        /// <summary>
        /// Division dividing a/b, element-by-element, in-place (very fast!)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static void divide(ref double[][] a, double b)
        {

            // In place, using row 0's length.
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    a[y][x] /= b;
                }
            }
        }
        /// <summary>
        /// Multiplies images, in-place (very fast!)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static void multiply(ref double[][] a, double b)
        {
            // The factor is rounded first, so 2.6 multiplies by 3. This suits the integer palette
            // lengths passed by the image code.
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    a[y][x] *= Math.Round(b);
                }
            }
        }


        /// <summary>
        /// Multiplies images
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[][] multiply(double[][] a, double[][] b)
        {
            // Element-wise product using a's size.
            double[][] ret = Misc.GetBlankMatrix(a.Length, a[0].Length);
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    ret[y][x] = a[y][x] * b[y][x];
                }
            }
            return ret;
        }

        /// <summary>
        /// Vector multiplication in 1D, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] multiply(double[] a, double[] b)
        {
            // Element-wise product with a's length.
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] * b[i];
            }

            return ret;
        }

        /// <summary>
        /// Vector multiplication in 1D, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] multiply(double[] a, double b)
        {
            // Every element times one value.
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] * b;
            }

            return ret;
        }

        /// <summary>
        /// Matrix multiplication, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[][] multiply(double[][] a, double b)
        {
            // New matrix with every element scaled.
            double[][] ret = new double[a.Length][];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = new double[a[0].Length];
                for (int x = 0; x < ret[i].Length; x++)
                {
                    ret[i][x] = a[i][x] * b;
                }
            }
            return ret;
        }

        /// <summary>
        /// Vector multiplication in 1D, element-by-element
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Complex[] multiply(Complex[] a, Complex b)
        {
            // Every complex element times one complex value.
            Complex[] ret = new Complex[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Complex.Multiply(a[i], b);
            }

            return ret;
        }

        /// <summary>
        /// Vector multiplication, max length = a.Length
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Complex[] multiply(Complex[] a, Complex[] b)
        {
            // Element-wise complex product with a's length.
            Complex[] ret = new Complex[a.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Complex.Multiply(a[i], b[i]);
            }

            return ret;
        }


        /// <summary>
        /// Element-wise Math.Ceiling.
        /// </summary>
        public static double[] ceiling(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Math.Ceiling(a[i]);
            }
            return ret;
        }
        /// <summary>
        /// Returns indices in a where the value 'val' 
        /// (and if the non-zero area size of the tests is above "minlen" and equal or less than "maxlen")
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static NZSResult GetValueSegments(double[] a, double val, int minlen = 1, int maxlen = 10000000)
        {
            // Runs where a equals val exactly, limited to minlen..maxlen samples.
            double[] b = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == val)
                {
                    b[i] = 1;
                }
                else
                {
                    b[i] = 0;
                }
            }
            return GetNonZeroSegments(b, minlen, maxlen);
        }

        /// <summary>
        /// Returns a vector with 1 where a equals 'val'
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static double[] OneIfEqual(double[] a, double val)
        {
            // 1 at exact matches, else 0.
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == val)
                {
                    ret[i] = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a vector with 1 where a is below 'val'
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static double[] OneIfBelow(double[] a, double val)
        {
            // 1 where strictly below val, else 0. NaN gives 0.
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] < val)
                {
                    ret[i] = 1;
                }
            }
            return ret;
        }


        /// <summary>
        /// Returns indices in a where values are zero
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static NZSResult GetZeroSegments(double[] a, int minlen = 1, int maxlen = 10000000)
        {
            // Runs of exact zeros. NaN is not 0, so NaN breaks a zero run.
            double[] b = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == 0)
                {
                    b[i] = 1;
                }
                else
                {
                    b[i] = 0;
                }
            }
            return GetNonZeroSegments(b, minlen, maxlen);
        }

        /// <summary>
        /// Returns indices in a where values are non-zero (min length and max length, both)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static NZSResult GetNonZeroSegments(double[] a, int minlen = 1, int maxlen = 10000000)
        {
            // Runs of strictly positive values as inclusive start/end pairs. Zero, negative and
            // NaN end a run. Only runs of minlen..maxlen are kept, and map is 1 exactly on kept
            // runs. Example: [0, 1, 1, 0, 1] with minlen 2 gives run (1, 2) and map [0, 1, 1, 0,
            // 0].
            NZSResult n = new NZSResult();
            List<segment> nzs = new List<segment>();
            double[] map = new double[a.Length];
            int j;
            bool state = false;
            int starts = 0, ends = 0;
            for (j = 0; j < a.Length; j++)
            {
                if (a[j] > 0)
                {
                    if (!state)
                    {
                        state = true;
                        starts = j;
                    }
                }
                else
                {
                    if (state)
                    {
                        ends = j - 1;
                        int d = ends - starts + 1;
                        if (d >= minlen && d <= maxlen)
                        {
                            segment s = new segment(starts, ends);
                            nzs.Add(s);
                        }
                        state = false;
                    }
                }
            }
            // A run still open at the end is closed at the last index.
            if (state)
            {
                ends = j - 1;
                int d = ends - starts + 1;
                if (d >= minlen && d <= maxlen)
                {
                    segment s = new segment(starts, ends);
                    nzs.Add(s);
                }
            }

            for (int i = 0; i < nzs.Count; i++)
            {
                starts = nzs[i].startpos;
                ends = nzs[i].endpos;
                for (j = starts; j <= ends; j++)
                {
                    map[j] = 1;
                }
            }

            n.map = map;
            n.nzs = nzs;
            return n;
        }

        /// <summary>
        /// Converts a float vector to a double vector
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double[] FloatToDouble(float[] a)
        {
            // Element-wise widening from float to double.
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = (a[i]);
            }
            return ret;
        }

        /// <summary>
        /// A null input gives null. Otherwise each value is narrowed to float.
        /// </summary>
        public static float[] DoubleToFloat(double[] a)
        {
            if (a == null)
            {
                return null;
            }

            float[] ret = new float[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = (float)(a[i]);
            }

            return ret;
        }

        /// <summary>
        /// Smallest power of two ≥ len via logarithms. Example: 1000 gives 2^10 = 1024. len 0 gives
        /// log -Infinity and the result 0.
        /// </summary>
        public static int NextPowerOfTwo(int len)
        {
            return (int)(Math.Pow(2, Math.Ceiling(Math.Log(len) / Math.Log(2))));
        }

        /// <summary>
        /// Fills NaN runs: a leading run copies the first valid value, a trailing run copies the
        /// last, and an inner run is a straight ramp between its neighbours. An all-NaN input
        /// returns zeros.
        /// </summary>
        public static double[] inpaint_nans(double[] in_array)
        {
            int len = in_array.Length;
            double[] ret = new double[len];
            int i = 0;
            bool seenNan = false;
            int startNanIndex = 0, endNanIndex = 0;
            int lastNonNanIndex = -1;
            for (; i < len; i++)
            {
                if (double.IsNaN(in_array[i]))
                {
                    if (!seenNan)
                    {
                        seenNan = true;
                        startNanIndex = i;
                    }
                }
                else
                {
                    lastNonNanIndex = i;
                    if (seenNan)
                    {
                        seenNan = false;
                        endNanIndex = i - 1;
                        if ((startNanIndex - 1) < 0)
                        {
                            if ((endNanIndex + 1) > len)
                            {
                                for (int j = 0; j < len; j++)
                                {
                                    ret[j] = 0;
                                }
                            }
                            else
                            {
                                double v = in_array[endNanIndex + 1];
                                for (int j = 0; j < (endNanIndex + 1); j++)
                                {
                                    ret[j] = v;
                                }
                            }
                        }
                        else
                        {
                            // The ramp steps by (v2 - v1) / (count + 1). Example: [2, NaN, NaN, 8]
                            // gives step 6 / 3 = 2, so the gap becomes 4, 6.
                            double v1 = in_array[startNanIndex - 1];
                            double v2 = in_array[endNanIndex + 1];
                            int len2 = (endNanIndex - startNanIndex);
                            double step = (v2 - v1) / (len2 + 2);
                            int c = 1;
                            for (int j = startNanIndex; j < (endNanIndex + 1); j++)
                            {
                                ret[j] = v1 + step * c;
                                ++c;
                            }

                        }
                    }
                    ret[i] = in_array[i];
                }
            }

            if (len > 0 && double.IsNaN(in_array[len - 1]) && lastNonNanIndex > -1)
            {
                double v1 = in_array[lastNonNanIndex];
                for (int j = lastNonNanIndex + 1; j < len; j++)
                {
                    ret[j] = v1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns gaps between left and right files where -2, -2, -2 = no data
        /// </summary>
        public static double[] GetRFGaps(double[] dx, double[] dy, double[] dz)
        {
            double[] ret = new double[dx.Length];
            for (int i = 0; i < dx.Length; i++)
            {
                if (dx[i] == -2 && dy[i] == -2 && dz[i] == -2)
                {
                    ret[i] = 1;
                }
            }

            return ret;
        }
        /// <summary>
        /// Removes discontinous moments in PPG data
        /// </summary>
        /// <param name="ir_ac"></param>
        /// <returns></returns>
        public static double[] PPG_Stitcher(double[] ir_ac)
        {
            // Removes step jumps larger than 150 between consecutive samples by accumulating an
            // opposite offset for all later samples. Example: [0, 10, 200, 205] becomes [0, 10,
            // 10, 15].
            if (ir_ac.Length == 0)
            {
                return new double[0];
            }

            double[] eog_r_h_diff = new double[ir_ac.Length];
            double totaloffset = 0;
            eog_r_h_diff[0] = ir_ac[0];
            for (int i = 1; i < ir_ac.Length; i++)
            {
                double h = ir_ac[i] - ir_ac[i - 1];
                if (Math.Abs(h) > 150)
                {
                    totaloffset -= h;
                }
                eog_r_h_diff[i] = ir_ac[i] + totaloffset;
            }

            return eog_r_h_diff;
        }

        /// <summary>
        /// Gaussian window w[i] = exp(-½ (a × n / (N / 2))²) for n from -N/2 to N/2. Example: L =
        /// 5, a = 2.5 gives 1 at the centre and about 0.044 at both ends. L = 1 makes N / 2 = 0 and
        /// the value NaN.
        /// </summary>
        public static double[] Gausswin(int L, double a = 2.5)
        {
            int N = L - 1;
            double[] w = new double[N + 1];
            double[] n = new double[N + 1];

            for (int i = 0; i <= N; i++)
            {
                n[i] = (double)i - (double)N / 2;
                w[i] = (Math.Exp(-1 * Math.Pow((a * n[i]) / ((double)N / 2), 2) / 2));
            }

            return w;
        }

        /// <summary>
        /// Returns 1 where points are NaN
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double[] isnan(double[] points)
        {
            // 1 at NaN positions, else 0.
            double[] ret = new double[points.Length];

            int i = 0;
            foreach (double d in points)
            {
                if (Double.IsNaN(d))
                {
                    ret[i] = 1;
                }
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Returns complement (0->1, 1->0)
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double[] Xor(double[] points)
        {
            // Computes 1 - x for each entry, which swaps 0 and 1 in a binary mask.
            double[] ret = new double[points.Length];
            int i = 0;
            foreach (double d in points)
            {
                ret[i] = 1 - points[i];
                i++;
            }
            return ret;
        }
        /// <summary>
        /// Negates signal
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double[] Negate(double[] points)
        {
            // Element-wise sign flip.
            double[] ret = new double[points.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = -points[i];
            }
            return ret;
        }

        /// <summary>
        /// Reverses signal
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double[] Reverse(double[] points)
        {
            // New array in reverse order.
            double[] ret = new double[points.Length];
            int l = points.Length;
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = points[l - 1 - i];
            }
            return ret;
        }
        /// <summary>
        /// Matlab port of non_max_sup_1d()
        /// </summary>
        /// <param name="src"></param>
        /// <param name="halfWnd"></param>
        /// <param name="supVal"></param>
        /// <returns></returns>
        public static double[] non_max_sup_1d(double[] src, int halfWnd, int supVal)
        {
            // Keeps src[i] only where no value in i - halfWnd .. i + halfWnd is greater. Every
            // other position is set to supVal. After a kept maximum, the next halfWnd positions
            // are skipped because they cannot be maxima. Among equal values the first one found is
            // kept.
            double[] suppressed = new double[src.Length];
            int n = src.Length;
            int ops = 0;
            int cont = 0;

            int i2 = 0;
            for (int i = 0; i < n; i++)
            {
                if (i2 < (i - halfWnd))
                    i2 = i - halfWnd;

                int maxI = Math.Min(i + halfWnd, n - 1);


                for (; i2 <= maxI; i2++)
                {
                    ops++;

                    if (src[i2] > src[i])
                    {
                        break;
                    }
                    cont++;
                    suppressed[i2] = supVal;
                }
                if (i2 > maxI)
                {
                    cont++;

                    suppressed[i] = src[i];
                    i2 = i + 1;
                    i += halfWnd;
                }
                else
                {
                    cont++;
                    suppressed[i] = supVal;
                }
            }
            return suppressed;
        }
        /// <summary>
        /// Flips a matrix upside down
        /// </summary>
        /// <param name="ina"></param>
        /// <returns></returns>
        public static double[][] FlipUD(double[][] ina)
        {
            // Row order reversed and columns unchanged.
            double[][] ret = new double[ina.Length][];
            for (int y = 0; y < ina.Length; y++)
            {
                ret[y] = new double[ina[0].Length];
                for (int x = 0; x < ina[0].Length; x++)
                {
                    ret[y][x] = ina[(ina.Length - 1) - y][x];
                }
            }

            return ret;

        }

        /// <summary>
        /// Makes a clone
        /// </summary>
        /// <param name="ina"></param>
        /// <returns></returns>
        public static double[][] Clone(double[][] ina)
        {
            // Deep copy, giving every row row 0's length.
            double[][] ret = new double[ina.Length][];
            for (int y = 0; y < ina.Length; y++)
            {
                ret[y] = new double[ina[0].Length];
                for (int x = 0; x < ina[0].Length; x++)
                {
                    ret[y][x] = ina[y][x];
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes a clone with zeros
        /// </summary>
        /// <param name="ina"></param>
        /// <returns></returns>
        public static double[][] ZeroClone(double[][] ina)
        {
            // Zero matrix with the shape of ina, using row 0's length.
            double[][] ret = new double[ina.Length][];
            for (int y = 0; y < ina.Length; y++)
            {
                ret[y] = new double[ina[0].Length];
                for (int x = 0; x < ina[0].Length; x++)
                {
                    ret[y][x] = 0;
                }
            }
            return ret;
        }

        /// <summary>
        /// Floodfills, fills boxed matrix around contours with value
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="pt"></param>
        /// <param name="targetColor"></param>
        /// <param name="replacementColor"></param>
        public static Rect FloodFill(double[][] bmp, Point pt, double targetColor, double replacementColor, double[][] edges, double[][] imap, double[][] bw)
        {
            // Eight-connected fill from pt over cells equal to the start cell's value; the
            // targetColor argument is overwritten by that value. Row 0 and column 0 are never
            // filled. Each filled cell also writes |edges| into imap and 100000 into bw. Returns
            // the bounding box, which stays inverted (x1 > x2) when nothing is filled.
            // replacementColor must differ from the start value, or filled cells keep matching and
            // are pushed again without end.
            Rect re = new Rect();
            re.x1 = bmp.Length - 1;
            re.y1 = bmp[0].Length - 1;
            re.x2 = 0;
            re.y2 = 0;


            Stack<Point> pixels = new Stack<Point>();
            targetColor = bmp[pt.X][pt.Y];
            pixels.Push(pt);

            while (pixels.Count > 0)
            {
                Point a = pixels.Pop();
                if (a.X < bmp.Length &&
                    a.X > 0 &&
                    a.Y < bmp[0].Length &&
                    a.Y > 0 &&
                    bmp[a.X][a.Y] == targetColor)
                {
                    if (a.X < re.x1) re.x1 = a.X;
                    if (a.X > re.x2) re.x2 = a.X;
                    if (a.Y < re.y1) re.y1 = a.Y;
                    if (a.Y > re.y2) re.y2 = a.Y;

                    bmp[a.X][a.Y] = replacementColor;
                    imap[a.X][a.Y] = Math.Abs(edges[a.X][a.Y]);
                    bw[a.X][a.Y] = 100000;

                    pixels.Push(new Point(a.X - 1, a.Y));
                    pixels.Push(new Point(a.X + 1, a.Y));
                    pixels.Push(new Point(a.X, a.Y - 1));
                    pixels.Push(new Point(a.X, a.Y + 1));

                    pixels.Push(new Point(a.X - 1, a.Y - 1));
                    pixels.Push(new Point(a.X + 1, a.Y + 1));
                    pixels.Push(new Point(a.X + 1, a.Y - 1));
                    pixels.Push(new Point(a.X - 1, a.Y + 1));
                }
            }

            return re;
        }

        /// <summary>
        /// Inclusive bounding box with x for rows and y for columns, as FloodFill fills it.
        /// </summary>
        public class Rect
        {
            public int x1;
            public int x2;
            public int y1;
            public int y2;
        }

        /// <summary>
        /// Index X and value Y of a PeakDet extremum. slope is filled in only by PeakEdger.
        /// </summary>
        public class PeakDetPeak
        {
            public int X;
            public double Y;
            public double slope;

            public PeakDetPeak(int _x, double _y)
            {
                X = _x;
                Y = _y;
            }
        }

        /// <summary>
        /// Maxima and minima from PeakDet, each list in signal order.
        /// </summary>
        public class PeakDetResults
        {
            public List<PeakDetPeak> maxtab = new List<PeakDetPeak>();
            public List<PeakDetPeak> mintab = new List<PeakDetPeak>();
        }

        /// <summary>
        /// Converts matrix to binary
        /// </summary>
        /// <param name="d"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public static double[][] ToBinary(double[][] ina, bool invert = false, double threshold = 0)
        {
            // 1 above threshold, else 0, flipped when invert is set.
            double[][] ret = new double[ina.Length][];
            for (int y = 0; y < ina.Length; y++)
            {
                ret[y] = new double[ina[0].Length];
                for (int x = 0; x < ina[0].Length; x++)
                {
                    if (ina[y][x] > threshold)
                    {
                        ret[y][x] = 1;
                    }
                    if (invert)
                    {
                        ret[y][x] = 1 - ret[y][x];
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Replaces specified value from double[][] with another value, inplace
        /// </summary>
        /// <param name="ina"></param>
        /// <param name="fromval"></param>
        /// <param name="toval"></param>
        public static void Replace(double[][] ina, double fromval, double toval)
        {
            // Exact-match replacement in place over every row.
            for (int y = 0; y < ina.Length; y++)
            {
                for (int x = 0; x < ina[0].Length; x++)
                {
                    if (ina[y][x] == fromval)
                    {
                        ina[y][x] = toval;
                    }
                }
            }
        }

        /// <summary>
        /// Whole-array maximum. An empty array returns the -1e9 sentinel.
        /// </summary>
        public static double maxOfSegment(double[] seg)
        {
            return maxOfSegment(seg, 0, seg.Length - 1);
        }

        /// <summary>
        /// Whole-array minimum. An empty array returns the 1e9 sentinel.
        /// </summary>
        public static double minOfSegment(double[] seg)
        {
            return minOfSegment(seg, 0, seg.Length - 1);
        }

        /// <summary>
        /// Whole-array mean. An empty array gives NaN (0 / 0).
        /// </summary>
        public static double meanOfSegment(double[] seg)
        {
            return meanOfSegment(seg, 0, seg.Length - 1);
        }

        /// <summary>
        /// Mean of all cells, counted as rows × row 0's length.
        /// </summary>
        public static double mean(double[][] seg)
        {
            double ret = 0;
            for (int y = 0; y <= seg.Length - 1; y++)
            {
                for (int x = 0; x <= seg[0].Length - 1; x++)
                {
                    ret += seg[y][x];
                }
            }

            int i = seg.Length * seg[0].Length;
            ret /= i;
            return ret;
        }

        /// <summary>
        /// Returns the mean of a segment from spos to epos, ignoring zeros
        /// </summary>
        /// <param name="seg"></param>
        /// <param name="spos"></param>
        /// <param name="epos"></param>
        /// <returns></returns>
        public static double meanWithoutZeros(double[] seg, int spos, int epos)
        {
            // Mean of the inclusive segment after removing exact zeros. If nothing is left, the
            // result is NaN.
            List<double> newseg = Misc.GetSegment(seg, spos, epos).ToList();

            newseg.RemoveAll(x => x == 0);

            double[] fr = newseg.ToArray();

            return meanOfSegment(fr, 0, fr.Length - 1);

        }


        /// <summary>
        /// Returns the mean value in a segment from spos to epos
        /// </summary>
        /// <param name="seg"></param>
        /// <param name="spos"></param>
        /// <param name="epos"></param>
        /// <returns></returns>
        public static double meanOfSegment(double[] seg, int spos, int epos)
        {
            // Inclusive mean. An empty range (epos = spos - 1) gives 0 / 0 = NaN.
            double ret = 0;
            for (int i = spos; i <= epos; i++)
            {
                ret += seg[i];
            }

            ret /= ((epos - spos) + 1);

            return ret;
        }

        /// <summary>
        /// Sum of all cells, using row 0's length.
        /// </summary>
        public static double Sum(double[][] a)
        {
            double ret = 0;
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = 0; j < a[0].Length; j++)
                {
                    ret += a[i][j];
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns sum of a segment from spos to epos
        /// </summary>
        /// <param name="seg"></param>
        /// <param name="spos"></param>
        /// <param name="epos"></param>
        /// <returns></returns>
        public static double sumOfSegment(double[] seg, int spos, int epos)
        {
            // Inclusive sum over spos..epos.
            double ret = 0;
            for (int i = spos; i <= epos; i++)
            {
                ret += seg[i];
            }
            return ret;
        }

        /// <summary>
        /// Returns the max value in a segment from spos to epos
        /// </summary>
        /// <param name="seg"></param>
        /// <param name="spos"></param>
        /// <param name="epos"></param>
        /// <returns></returns>
        public static double maxOfSegment(double[] seg, int spos, int epos)
        {
            // Starts at -1e9, so an empty range or all-smaller values return -1e9. NaN never wins.
            double max = -1000000000;
            for (int i = spos; i <= epos; i++)
            {
                if (seg[i] > max)
                {
                    max = seg[i];
                }
            }
            return (max);
        }

        /// <summary>
        /// Return the mean but excludes zeros (NB: Positive zeros, not negative zeros)
        /// </summary>
        /// <param name="ain"></param>
        /// <returns></returns>
        public static double MeanExcludingZeros(double[] ain)
        {
            // -0.0 compares equal to 0, so negative zeros are excluded too. Returns -1 when every
            // value is zero.
            int cnt = 0;
            double sum = 0;
            for (int i = 0; i < ain.Length; i++)
            {
                if (ain[i] != 0)
                {
                    cnt++;
                    sum += ain[i];
                }
            }

            if (cnt == 0)
            {
                return -1; //Protect against division by zero
            }

            return sum / cnt;
        }


        /// <summary>
        /// Returns the min value in a segment from spos to epos
        /// </summary>
        /// <param name="seg"></param>
        /// <param name="spos"></param>
        /// <param name="epos"></param>
        /// <returns></returns>
        public static double minOfSegment(double[] seg, int spos, int epos)
        {
            // Starts at 1e9, so an empty range or all-larger values return 1e9.
            double min = 1000000000;
            for (int i = spos; i <= epos; i++)
            {
                if (seg[i] < min)
                {
                    min = seg[i];
                }
            }
            return (min);
        }

        /// <summary>
        /// Returns number of possible offsets to make within complete signal of a given window size
        /// </summary>
        /// <param name="totsize"></param>
        /// <param name="winsize"></param>
        /// <param name="stepsize"></param>
        /// <returns></returns>
        public static int GetNSteps(int totsize, int winsize, int stepsize)
        {
            // Number of window starts 0, stepsize, 2 × stepsize, … while a full window fits, plus
            // one for a final partial window. Example: 20000 samples with 7680/7680 gives 3.
            int n = 0;
            int i = 0;
            while (i + winsize < totsize)
            {
                i += stepsize;
                n++;
            }
            if (i < totsize)
            {
                n++;
            }
            return n;
        }
        /// <summary>
        /// Returns the signal height, from lowest part of signal to highest
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double GetSignalHeight(double[] a)
        {
            // Peak-to-peak range of the whole array.
            return GetSignalHeight(a, 0, a.Length - 1);
        }

        /// <summary>
        /// Inclusive range max - min. NaN samples never update either bound.
        /// </summary>
        public static double GetSignalHeight(double[] a, int spos, int epos)
        {
            double max = -1000000000;
            double min = 1000000000;

            for (int i = spos; i <= epos; i++)
            {
                double p = a[i];
                if (p < min) min = p;
                if (p > max) max = p;
            }

            return max - min;
        }

        /// <summary>
        /// Gets signal max from spos to epos (inclusive)
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double GetSignalMax(double[] a, int spos, int epos)
        {
            // NaN for an empty array or a negative bound. NaN samples never win.
            if (a.Length == 0)
            {
                return Double.NaN;
            }

            if (spos < 0 || epos < 0)
            {
                return Double.NaN;
            }

            double max = -1000000000;

            for (int i = spos; i <= epos; i++)
            {
                double p = a[i];
                if (p > max) max = p;
            }

            return max;
        }

        /// <summary>
        /// Gets signal max from spos to epos (inclusive)
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static int GetSignalMaxInt(int[] a, int spos, int epos)
        {
            // Inclusive maximum, starting from -1e9.
            int max = -1000000000;

            for (int i = spos; i <= epos; i++)
            {
                int p = a[i];
                if (p > max) max = p;
            }

            return max;
        }

        /// <summary>
        /// Whole-array maximum.
        /// </summary>
        public static double GetSignalMax(double[] a)
        {
            return GetSignalMax(a, 0, a.Length - 1);
        }

        /// <summary>
        /// Whole-array minimum.
        /// </summary>
        public static double GetSignalMin(double[] a)
        {
            return GetSignalMin(a, 0, a.Length - 1);
        }

        /// <summary>
        /// Only the empty case returns NaN. Negative bounds are not checked here.
        /// </summary>
        public static double GetSignalMin(double[] a, int spos, int epos)
        {
            if (a.Length == 0)
            {
                return double.NaN;
            }

            double min = 1000000000;

            for (int i = spos; i <= epos; i++)
            {
                double p = a[i];
                if (p < min) min = p;
            }

            return min;
        }

        /// <summary>
        /// Whole-array minimum with its index.
        /// </summary>
        public static CI GetSignalMinCI(double[] a)
        {
            return GetSignalMinCI(a, 0, a.Length - 1);
        }

        /// <summary>
        /// I = -1 and C = NaN for an empty array. If nothing is below 1e9, I = 0 and C = 1e9 are
        /// returned. The first minimum wins ties.
        /// </summary>
        public static CI GetSignalMinCI(double[] a, int spos, int epos)
        {
            CI ret = new CI();
            if (a.Length == 0)
            {
                ret.I = -1;
                ret.C = double.NaN;
                return ret;
            }

            double min = 1000000000;

            int maxpos = 0;
            for (int i = spos; i <= epos; i++)
            {
                double p = a[i];

                if (p < min)
                {
                    min = p;
                    maxpos = i;
                }
            }

            ret.I = maxpos;
            ret.C = min;

            return ret;
        }

        /// <summary>
        /// Whole-array maximum with its index.
        /// </summary>
        public static CI GetSignalMaxCI(double[] a)
        {
            return GetSignalMaxCI(a, 0, a.Length - 1);
        }

        /// <summary>
        /// -1, 0 or 1. NaN gives 0 because both comparisons are false.
        /// </summary>
        public static int sign(double c)
        {
            if (c < 0d)
            {
                return -1;
            }
            else if (c > 0d)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Tracks crossings with a ±1 band. A negative state flips to positive once a sample
        /// exceeds -1, and a positive state flips once a sample drops below 1. Returns the crossing
        /// nearest to reff, the earlier one on ties, or -1 when there are none. If sig[0] is
        /// exactly 0 the state is 0 and never changes. Example: [-3, -2, 0.5, 2, 0] crosses at 2
        /// and 4; reff 4 returns 4.
        /// </summary>
        public static int GetNearestZeroCrossing(double[] sig, int reff)
        {
            double refup = 1;
            double refdown = -1;


            int len = sig.Length;

            if (len == 0)
            {
                return -1;
            }

            int state = sign(sig[0]);
            int newstate = state;

            List<int> cross = new List<int>();
            for (int i = 0; i < len; i++)
            {
                if (sig[i] > refdown && state == -1)
                {
                    newstate = 1;
                }
                if (sig[i] < refup && state == 1)
                {
                    newstate = -1;
                }
                if (newstate != state)
                {
                    cross.Add(i);
                    state = newstate;
                }
            }

            if (cross.Count > 0)
            {
                int[] cross_a = cross.ToArray();
                double[] mindist = new double[cross_a.Length];
                for (int i = 0; i < cross_a.Length; i++)
                {
                    mindist[i] = Math.Abs(cross_a[i] - reff);
                }

                CI mc = GetSignalMinCI(mindist);
                return (cross[mc.I]);
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Gets signal max from spos to epos (inclusive)
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static CI GetSignalMaxCI(double[] a, int spos, int epos)
        {
            // Same sentinel handling as GetSignalMinCI: I = -1 and C = NaN for an empty array, and
            // the first maximum wins ties.
            CI ret = new CI();
            if (a.Length == 0)
            {
                ret.I = -1;
                ret.C = double.NaN;
                return ret;
            }

            double max = -1000000000;

            int maxpos = 0;
            for (int i = spos; i <= epos; i++)
            {
                double p = a[i];

                if (p > max)
                {
                    max = p;
                    maxpos = i;
                }
            }

            ret.I = maxpos;
            ret.C = max;

            return ret;
        }


        /// <summary>
        /// Array of len NaN values.
        /// </summary>
        public static double[] CreateNaNArray(int len)
        {
            double[] ret = new double[len];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Double.NaN;
            }

            return ret;
        }

        /// <summary>
        /// Copy with NaN replaced by 0.
        /// </summary>
        public static double[] NansToZeros(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                if (double.IsNaN(a[i]))
                {
                    ret[i] = 0;
                }
                else
                {
                    ret[i] = a[i];
                }
            }
            return (ret);
        }
        /// <summary>
        /// Copy with exact zeros replaced by NaN.
        /// </summary>
        public static double[] ZerosToNans(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                if (a[i] == 0)
                {
                    ret[i] = double.NaN;
                }
                else
                {
                    ret[i] = a[i];
                }
            }
            return (ret);
        }

        /// <summary>
        /// Subtracts the mid-range (max + min) / 2, so the extremes become symmetric around 0. NaN
        /// entries stay NaN.
        /// </summary>
        public static double[] CenterAtZero(double[] a)
        {
            if (a.Length == 0)
            {
                return new double[0];
            }

            double[] ret = new double[a.Length];
            double sig_max = GetSignalMax(a);
            double sig_min = GetSignalMin(a);
            double center = (sig_max + sig_min) / 2;

            for (int i = 0; i < a.Length; i++)
            {
                if (!double.IsNaN(a[i]))
                {
                    ret[i] = a[i] - center;
                }
                else
                {
                    ret[i] = a[i];
                }
            }
            return (ret);
        }

        /// <summary>
        /// Sums in decimal for exactness. It divides by the full length, so NaN entries count as
        /// zeros in the mean. An Infinity or out-of-range value throws when cast to decimal.
        /// </summary>
        public static double[] SubtractMean(double[] a)
        {
            if (a.Length == 0)
            {
                return new double[0];
            }

            decimal suma = 0;

            for (int i = 0; i < a.Length; i++)
            {
                if (!double.IsNaN(a[i]))
                {
                    suma += (decimal)a[i];
                }
            }

            double meanval = (double)(suma / a.Length);

            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] - meanval;
            }
            return (ret);
        }
        /// <summary>
        /// First difference of length n - 1. An empty input asks for a negative array size and
        /// throws.
        /// </summary>
        public static double[] Diff(double[] x)
        {
            double[] ret = new double[x.Length - 1];
            for (int i = 1; i < x.Length; i++)
            {
                ret[i - 1] = x[i] - x[i - 1];
            }
            return (ret);
        }
        /// <summary>
        /// Element-wise absolute value.
        /// </summary>
        public static double[] Abs(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = System.Math.Abs(a[i]);
            }
            return (ret);
        }

        /// <summary>
        /// Element-wise sign flip.
        /// </summary>
        public static double[] FlipSign(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = -a[i];
            }
            return (ret);
        }

        /// <summary>
        /// Element-wise -1, 0 or 1. Math.Sign throws on NaN.
        /// </summary>
        public static double[] Sign(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = (double)Math.Sign(a[i]);
            }
            return (ret);
        }


        /// <summary>
        /// Element-wise square.
        /// </summary>
        public static double[] Square(double[] a)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = a[i] * a[i];
            }
            return (ret);
        }

        /// <summary>
        /// Marks flat stretches stuck near the signal's extremes. A run of more than 11 consecutive
        /// samples within 1 of the run's first value, sitting within 25 of the overall maximum or
        /// minimum, is set to 1 together with pad samples on each side.
        /// </summary>
        public static double[] RemoveClippingAreas(double[] y, int pad)
        {
            //Get signal min and max

            //Remove clipping areas - these will inhibit the detection of true spindles
            double sigmax = Misc.GetSignalMax(y, 0, y.Length - 1) - 25;
            double sigmin = Misc.GetSignalMin(y, 0, y.Length - 1) + 25;
            const int contiguous_margin = 11;

            double[] ret = new double[y.Length];
            double lastval = y[0];
            int ASUM = 0;
            int start_a = 1;
            int end_a = 0;
            for (int i = 1; i < y.Length; i++)
            {
                if ((Math.Abs(y[i] - lastval) < 1))
                {
                    if (ASUM == 0) start_a = i;
                    ASUM++;
                }
                if (Math.Abs(y[i] - lastval) > 1 || i == y.Length - 1)
                {
                    if (ASUM > contiguous_margin)
                    {
                        end_a = Math.Min(y.Length - 1, i + pad);
                        start_a = Math.Max(0, start_a - pad);

                        if (lastval >= sigmax || lastval <= sigmin)
                        {
                            for (int j = start_a; j <= end_a; j++)
                            {
                                ret[j] = 1;
                            }
                        }
                    }
                    ASUM = 0;
                    lastval = y[i];

                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the start of the first window (starting at index 1, winSize samples) where at
        /// least pass_factor of the samples are below threshold, or -1.
        /// </summary>
        public static int maxenvelope_medianpass(double[] sig, int winSize, int stepSize, double pass_factor, double threshold)
        {
            int sigLen = sig.Length;
            double[] ret = new double[GetNSteps(sigLen, winSize, stepSize)];
            int s = 1;
            int e = s + winSize;
            while (e < sigLen)
            {
                int totalpass = 0;
                for (int i = s; i < e; i++)
                {
                    if (sig[i] < threshold)
                    {
                        totalpass++;
                    }
                }

                if (((double)totalpass / (double)winSize) >= pass_factor)
                {
                    return s;
                }

                s += stepSize;
                e = s + winSize;
            }
            return -1;
        }

        /// <summary>
        /// Rotates right by n: element i lands at (i + n) wrapped. Example: [1, 2, 3] with n = 1
        /// gives [3, 1, 2]. n must be 0..Length - 1.
        /// </summary>
        public static double[] circshift(double[] a, int n)
        {
            if (n < 0)
            {
                throw new ArgumentOutOfRangeException("n");
            }

            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[n] = a[i];
                n++;
                if (n > a.Length - 1)
                {
                    n = 0;
                }

            }

            return ret;
        }

        /// <summary>
        /// Maximum over the inclusive range s..s + winSize, with windows starting at 1. Slots that
        /// GetNSteps counts but the loop never reaches stay 0.
        /// </summary>
        public static double[] maxenvelope_tiny(double[] sig, int winSize, int stepSize)
        {
            int sigLen = sig.Length;
            double[] ret = new double[GetNSteps(sigLen, winSize, stepSize)];
            int s = 1;
            int e = s + winSize;
            int i = 0;
            while (e < sigLen)
            {
                double max = Misc.maxOfSegment(sig, s, e);
                ret[i] = max;
                s += stepSize;
                e = s + winSize;
                i++;
            }
            return ret;
        }
        /// <summary>
        /// Sum per window starting at 0. Example: 20000 samples with 7680/7680 fill two slots and
        /// leave the third at 0.
        /// </summary>
        public static double[] sumenvelope_tiny(double[] sig, int winSize, int stepSize)
        {
            int sigLen = sig.Length;
            double[] ret = new double[GetNSteps(sigLen, winSize, stepSize)];
            int s = 0;
            int e = s + winSize;
            int i = 0;
            while (e < sigLen)
            {
                double max = Misc.Sum(Misc.GetSegment(sig, s, e));
                ret[i] = max;
                s += stepSize;
                e = s + winSize;
                i++;
            }
            return ret;
        }
        /// <summary>
        /// Mean per window starting at 0, reading winSize + 1 samples inclusively.
        /// </summary>
        public static double[] meanenvelope_tiny(double[] sig, int winSize, int stepSize)
        {
            int sigLen = sig.Length;
            double[] ret = new double[GetNSteps(sigLen, winSize, stepSize)];
            int s = 0;
            int e = s + winSize;
            int i = 0;
            while (e < sigLen)
            {
                double max = Misc.meanOfSegment(Misc.GetSegment(sig, s, e));
                ret[i] = max;
                s += stepSize;
                e = s + winSize;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Returns a vector with a local maximum envelope where winSize is the size of the window for finding local maxima, stepSize is the jump along the sig vector
        /// </summary>
        /// <param name="sig"></param>
        /// <param name="winSize"></param>
        /// <param name="stepSize"></param>
        /// <returns></returns>
        public static double[] maxenvelope(double[] sig, int winSize, int stepSize)
        {
            // Each sample gets the largest maximum of any window covering it. Samples after the
            // last full window stay 0.
            int sigLen = sig.Length;
            double[] ret = new double[sig.Length];
            int s = 0;
            int e = s + winSize;
            while (e < sigLen)
            {
                double max = Misc.maxOfSegment(sig, s, e);
                for (int j = s; j <= e; j++)
                {
                    ret[j] = Math.Max(ret[j], max);
                }
                s += stepSize;
                e = s + winSize;
            }
            return ret;
        }

        /// <summary>
        /// Adds vector j into column x of a, row by row.
        /// </summary>
        public static void addColumn(ref double[][] a, double[] j, int x)
        {
            for (int i = 0; i < j.Length; i++)
            {
                a[i][x] += j[i];
            }
        }

        /// <summary>
        /// Exact-equality count. NaN never matches.
        /// </summary>
        public static int occurrences(double[] c, double val)
        {
            int i = 0;
            for (int j = 0; j < c.Length; j++)
            {
                if (c[j] == val)
                {
                    i++;
                }
            }
            return i;
        }

        /// <summary>
        /// Row-major flattening using row 0's length.
        /// </summary>
        public static double[] ToVector(double[][] a)
        {
            double[] ret = new double[a.Length * a[0].Length];
            int j = 0;
            for (int x = 0; x < a.Length; x++)
            {
                for (int y = 0; y < a[0].Length; y++)
                {
                    ret[j] = a[x][y];
                    j++;
                }
            }
            return ret;
        }


        /// <summary>
        /// Returns a vector with a local minimum envelope where winSize is the size of the window for finding local minima, stepSize is the jump along the sig vector
        /// </summary>
        /// <param name="sig"></param>
        /// <param name="winSize"></param>
        /// <param name="stepSize"></param>
        /// <returns></returns>
        public static double[] minenvelope(double[] sig, int winSize, int stepSize)
        {
            // Each window's span s..s + winSize gets the minimum of a window shifted back by
            // winSize / 2, clamped to start at index 1. Later windows overwrite earlier spans.
            int sigLen = sig.Length;
            double[] ret = new double[sig.Length];
            int s = 0;
            int e = s + winSize;
            while (e < sigLen)
            {
                int insd = (int)Math.Floor((double)s - (double)(winSize / 2));
                if (insd < 1)
                {
                    insd = 1;
                }
                int e2 = insd + winSize;
                double min = Misc.minOfSegment(sig, insd, e2);
                for (int j = s; j <= e; j++)
                {
                    ret[j] = min;
                }
                s += stepSize;
                e = s + winSize;
            }
            return ret;
        }

        /// <summary>
        /// Returns a vector with the sum of each window filled across that window
        /// </summary>
        /// <param name="sig"></param>
        /// <param name="winSize"></param>
        /// <param name="stepSize"></param>
        /// <returns></returns>
        public static double[] sumenvelope(double[] sig, int winSize, int stepSize = -1)
        {
            // Each block of winSize samples is replaced by its sum. Example: [1, 2, 3, 4, 5] with
            // winSize 2 gives [3, 3, 7, 7, 5]. With stepSize below winSize, later blocks overwrite
            // the overlap.
            if (stepSize == -1)
            {
                stepSize = winSize;
            }

            int nwind = (int)Math.Ceiling((double)sig.Length / (double)stepSize);

            double[] ret = new double[sig.Length];
            for (int i = 0; i < nwind; i++)
            {
                int s = i * stepSize;
                int e = s + winSize - 1;
                e = Math.Min(e, sig.Length - 1);
                double sum = (Misc.Sum(Misc.GetSegment(sig, s, e)));

                Misc.fill(ref ret, s, e, sum);
            }
            return ret;
        }

        /// <summary>
        /// Inclusive fill. An empty range (endpos &lt; startpos) writes nothing.
        /// </summary>
        public static void fill(ref double[] a, int startpos, int endpos, double val)
        {
            for (int i = startpos; i <= endpos; i++)
            {
                a[i] = val;
            }
        }

        /// <summary>
        /// Inclusive rectangle fill of rows x1..x2 and columns y1..y2.
        /// </summary>
        public static void fill(ref double[][] a, int x1, int x2, int y1, int y2, double val)
        {
            for (int x = x1; x <= x2; x++)
            {
                for (int y = y1; y <= y2; y++)
                {
                    a[x][y] = val;
                }
            }
        }

        /// <summary>
        /// Writes dst[spos..epos] from src starting at sspos. sepos does not limit the copy, so src
        /// must hold enough entries.
        /// </summary>
        public static void Replace(ref double[] dst, int spos, int epos, double[] src, int sspos = -1, int sepos = -1)
        {
            if (sspos == -1) sspos = 0;
            if (sepos == -1) sepos = src.Length;

            int j = sspos;
            for (int i = spos; i <= epos; i++)
            {
                dst[i] = src[j];
                j++;
            }
        }

        /// <summary>
        /// Integers start..end inclusive.
        /// </summary>
        public static int[] sequence(int start, int end)
        {
            int[] ret = new int[(end - start + 1)];
            int j = 0;
            for (int i = start; i <= end; i++)
            {
                ret[j] = i;
                j++;
            }
            return ret;
        }

        /// <summary>
        /// size evenly spaced values including both ends. Example: (0, 1, 5) gives 0, 0.25, 0.5,
        /// 0.75, 1. size 1 returns just v2.
        /// </summary>
        public static double[] linspace(double v1, double v2, int size)
        {
            if (size == 1)
            {
                return new double[] { v2 };
            }
            double[] ret = new double[size];
            double rr = (v2 - v1) / (double)(size - 1);
            for (int i = 0; i < size; i++)
            {
                ret[i] = v1 + (i * rr);
            }
            return (ret);
        }
        /// <summary>
        /// Returns an int vector that is the same as a double vector
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static int[] DoubleToIntArray(double[] o)
        {
            // Truncating cast of each element.
            int[] ret = o.Select(x => (int)x).ToArray();
            return (ret);
        }

        /// <summary>
        /// Gathers sig at the given indices, in order.
        /// </summary>
        public static double[] valuesAtIndices(double[] sig, int[] i)
        {
            double[] ret = new double[i.Length];
            for (int j = 0; j < i.Length; j++)
            {
                ret[j] = sig[i[j]];
            }
            return ret;
        }

        /// <summary>
        /// New matrix minus one value.
        /// </summary>
        public static double[][] subtract(double[][] a, double b)
        {
            double[][] ret = new double[a.Length][];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = new double[a[0].Length];
            }
            for (int y = 0; y < a.Length; y++)
            {
                for (int x = 0; x < a[0].Length; x++)
                {
                    ret[y][x] = a[y][x] - b;
                }
            }
            return ret;
        }

        /// <summary>
        /// Element-wise difference with a's length.
        /// </summary>
        public static double[] subtract(double[] a, double[] b)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = a[i] - b[i];
            }
            return (ret);
        }
        /// <summary>
        /// Every element minus one value.
        /// </summary>
        public static double[] subtract(double[] a, double b)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = a[i] - b;
            }
            return (ret);
        }
        /// <summary>
        /// One value minus every element.
        /// </summary>
        public static double[] subtract(double a, double[] b)
        {
            double[] ret = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                ret[i] = a - b[i];
            }
            return (ret);
        }

        /// <summary>
        /// Element-wise minimum with a's length.
        /// </summary>
        public static double[] min(double[] a, double[] b)
        {
            double[] ret = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = Math.Min(a[i], b[i]);
            }
            return ret;
        }

        /// <summary>
        /// Element-wise sum trimmed to the shorter input.
        /// </summary>
        public static double[] add(double[] a, double[] b)
        {
            int l = Math.Min(a.Length, b.Length);
            double[] ret = new double[l];
            for (int i = 0; i < l; i++)
            {
                ret[i] = a[i] + b[i];
            }
            return (ret);
        }
        /// <summary>
        /// Sum of three vectors, trimmed to the shortest.
        /// </summary>
        public static double[] add(double[] a, double[] b, double[] c)
        {
            return add(add(a, b), c);
        }
        /// <summary>
        /// Element-wise matrix sum using a's shape.
        /// </summary>
        public static double[][] add(double[][] a, double[][] b)
        {
            double[][] ret = new double[a.Length][];
            for (int i = 0; i < a.Length; i++)
            {
                ret[i] = new double[a[0].Length];
                for (int j = 0; j < a[0].Length; j++)
                {
                    ret[i][j] = a[i][j] + b[i][j];
                }
            }
            return ret;
        }

        /// <summary>
        /// Centred moving average of odd width (even steps drop by 1, so 10 becomes 9). The first
        /// and last (step - 1) / 2 outputs use shrinking odd windows. Example with step 5: ret[0] =
        /// a0, ret[1] = mean(a0..a2), and the end mirrors this. Inputs shorter than 4, or steps
        /// under 3, are returned as the same array object.
        /// </summary>
        public static double[] Smooth(double[] a, int step)
        {
            if (step % 2 == 0)
            {
                step--;
            }
            if (step < 3 || a.Length < 4)
            {
                return a;
            }

            var fb = FilterBuilder.SmoothingFilter(step);
            double[] ret = FilterBuilder.Process(fb, a);

            int realr = a.Length;
            // Shifts the filter output left by (step - 1) / 2 positions so each average lines up
            // with its centre sample.
            Array.Copy(ret, step - 1, ret, (step - 1) / 2, realr - step + 1);

            double[] br = new double[step - 2];
            br[0] = a[0];

            for (int i = 1; i < step - 2; i++)
            {
                br[i] = br[i - 1] + a[i];
            }

            double[] br1 = new double[br.Length];
            int j = 0;
            for (int i = 0; i < br.Length; i += 2)
            {
                br1[j] = br[i] / (i + 1);
                j++;
            }

            Array.Resize(ref br1, j);

            j = 0;
            double[] rdr = new double[step - 2];
            rdr[0] = a[realr - 1];
            j++;

            for (int i = realr - 2; i > realr - step + 3 - 2; i--)
            {
                rdr[j] = rdr[j - 1] + a[i];
                j++;
            }
            double[] rdr2 = new double[rdr.Length];

            j = 0;
            int den = step - 2;
            for (int i = rdr.Length - 1; i >= 0; i -= 2)
            {
                rdr2[j] = rdr[i] / den;
                den -= 2;
                j++;
            }
            Array.Resize(ref rdr2, j);

            for (int i = 0; i < br1.Length; i++)
            {
                ret[i] = br1[i];
            }

            j = 0;
            for (int i = ret.Length - br1.Length; i < ret.Length; i++)
            {
                ret[i] = rdr2[j];
                j++;
            }

            return (ret);
        }

        /// <summary>
        /// 2D Convolution from Matlab (mostly)
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        public static double[][] Conv2(double[][] A, double[][] B)
        {
            // Full 2-D convolution into an (ax + bx + 1) × (ay + by + 1) matrix, then a window of
            // A's size is cut out. The window starts (bx - 1) / 2 rows and (by - 1) / 2 + 1
            // columns in; for a 3 × 3 kernel that is 1 and 2.
            int ax = A.Length;
            int ay = A[0].Length;

            int bx = B.Length;
            int by = B[0].Length;

            int cx = ax + bx + 1;
            int cy = ay + by + 1;

            double[][] C = Misc.GetBlankMatrix(cx, cy);

            int zy = 0;
            for (int x = 0; x < cx; x++)
            {
                for (int y = 0; y < cy; y++)
                {
                    for (int i1 = 0; i1 < ax; i1++)
                    {
                        int yzy = x - i1;

                        if (yzy >= 0 && yzy < bx)
                        {
                            for (int zzrrow = 0; zzrrow < ay; zzrrow++)
                            {
                                zy = y - zzrrow;
                                if (zy >= 0 && zy < by)
                                {
                                    C[x][y] += A[i1][zzrrow] * B[yzy][zy];
                                }
                            }
                        }
                    }
                }
            }

            int ax2 = A.Length;
            int ay2 = A[0].Length;

            int cx2 = C.Length;
            int cy2 = C[0].Length;

            int dif_x = cx2 - ax2;       //  extra padding on axes
            int dif_y = cy2 - ay2;

            int offsetxl = (int)Math.Floor((double)dif_x / 2.0);
            int offsetyl = (int)Math.Floor((double)dif_y / 2.0);

            offsetxl = (B.Length - 1) / 2;
            offsetyl = (int)((B[0].Length - 1) / 2L) + 1;

            C = Misc.Cut(C, offsetxl, offsetxl + ax2 - 1, offsetyl, offsetyl + ay2 - 1); //Remove pointless entries that have been added

            return C;
        }

        /// <summary>
        /// Element-wise magnitude of a complex 2-D array.
        /// </summary>
        public static double[,] Abs2D(System.Numerics.Complex[,] a2d)
        {
            int h = a2d.GetLength(0);
            int w = a2d.GetLength(1);
            double[,] ret = new double[h, w];
            for (int i = 0; i < h; i++)
            {
                for (int j2 = 0; j2 < w; j2++)
                {
                    ret[i, j2] = System.Numerics.Complex.Abs(a2d[i, j2]);
                }
            }
            return ret;
        }


        /// <summary>
        /// For each column i, compares the mean profile over rows cut_lo..cut_hi for the 10 columns
        /// up to i against the 10 from i onward, both smoothed. Column i belongs to both sides and
        /// edges are clamped. A high value marks a change in the spectrum at i.
        /// </summary>
        public static double[] GetSpectralCutPoints(double[][] ag, int cut_lo = 79, int cut_hi = 343, int xstep = 20)
        {
            int half_step = xstep / 2;

            double[] ret = new double[ag[0].Length];

            for (int i = 0; i < ag[0].Length; i++)
            {
                int lo = i - half_step;
                int hi = i + half_step;

                if (lo < 0) lo = 0;
                if (hi > ag[0].Length - 1) hi = ag[0].Length - 1;

                double[] beforea = Misc.Smooth(Misc.MeanAcross2(Misc.Cut(ag, cut_lo, cut_hi, lo, i)), 20);
                double[] afterb = Misc.Smooth(Misc.MeanAcross2(Misc.Cut(ag, cut_lo, cut_hi, i, hi)), 20);

                ret[i] = Misc.SpecDiff(beforea, afterb);

            }

            return ret;
        }

        /// <summary>
        /// Both inputs are first scaled to 0..1, so only shape matters. The result is 0 for
        /// identical shapes and at most 1 for non-negative inputs. A constant input gives NaN.
        /// </summary>
        public static double SpecDiff(double[] a, double[] b)
        {
            double[] an = Misc.NormMatrix(a);
            double[] bn = Misc.NormMatrix(b);

            return Misc.Sum(Misc.Abs(Misc.subtract(an, bn))) / Misc.Sum(Misc.Abs(Misc.add(an, bn)));
        }

        /// <summary>
        /// Ascending indices strictly above threshold.
        /// </summary>
        public static int[] FindIndicesAbove(double[] d, double threshold)
        {
            List<int> ret = new List<int>();
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i] > threshold)
                {
                    ret.Add(i);
                }
            }
            return ret.ToArray();
        }

        // Method to compute the absolute value of a complex vector.
        public static double[] Abs(Complex[] c)
        {
            // Magnitude of each complex value.
            double[] ret = new double[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                ret[i] = Complex.Abs(c[i]);
            }
            return ret;
        }

        /// <summary>
        /// Magnitude matrix using row 0's length.
        /// </summary>
        public static double[][] Abs(Complex[][] c)
        {
            double[][] ret = Misc.GetBlankMatrix(c.Length, c[0].Length);

            for (int i = 0; i < c.Length; i++)
            {
                for (int j = 0; j < c[0].Length; j++)
                {
                    ret[i][j] = Complex.Abs(c[i][j]);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same ratio as SpecDiff without scaling. Two all-zero inputs give 0 / 0 = NaN.
        /// </summary>
        public static double SpecDiffNonNorm(double[] an, double[] bn)
        {
            return Misc.Sum(Misc.Abs(Misc.subtract(an, bn))) / Misc.Sum(Misc.Abs(Misc.add(an, bn)));
        }


        /// <summary>
        /// Draws the inclusive rectangle outline, keeping the larger of the existing value and col.
        /// </summary>
        public static void DrawRect(double[][] bmp, int y1, int y2, int x1, int x2, double col)
        {
            for (int y = y1; y <= y2; y++)
            {
                bmp[y][x1] = Math.Max(bmp[y][x1], col);
                bmp[y][x2] = Math.Max(bmp[y][x2], col);
            }
            for (int x = x1; x <= x2; x++)
            {
                bmp[y1][x] = Math.Max(bmp[y1][x], col);
                bmp[y2][x] = Math.Max(bmp[y2][x], col);
            }
        }

        /// <summary>
        /// Mean of all cells, counted as rows × row 0's length.
        /// </summary>
        public static double Mean2D(double[][] a2d)
        {
            int h = a2d.Length;
            int w = a2d[0].Length;
            double r = 0;

            for (int y = 0; y < h; y++)
            {
                for (int x2 = 0; x2 < w; x2++)
                {
                    r += a2d[y][x2];
                }
            }

            return r / (h * w);
        }


        /// <summary>
        /// Inclusive mean over rows x1..x2 and columns y1..y2.
        /// </summary>
        public static double Mean2D(double[][] a2d, int x1, int x2, int y1, int y2)
        {
            double r = 0;

            for (int x = x1; x <= x2; x++)
            {
                for (int y = y1; y <= y2; y++)
                {
                    r += a2d[x][y];
                }
            }

            int cnt = (x2 - x1 + 1) * (y2 - y1 + 1);

            return r / cnt;
        }


        /// <summary>
        /// Mean of a rectangular 2-D array.
        /// </summary>
        public static double Mean2D(double[,] a2d)
        {
            int h = a2d.GetLength(0);
            int w = a2d.GetLength(1);

            double r = 0;

            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    r += a2d[i, j];
                }
            }

            return r / (h * w);
        }

        /// <summary>
        /// Runs LFSuperFilter_seg on chunks of fs × 30 + 1 samples, starting every fs × 24. From
        /// each filtered chunk only the middle is kept, dropping fs × 3 samples at each edge.
        /// Example with fs 256: the first chunk 0..7680 writes 768..6912 and the next chunk
        /// 6144..13824 writes 6912..13056, so kept parts meet at one shared sample. The head before
        /// fs × 3 and any uncovered tail stay 0.
        /// </summary>
        public static double[] LFSuperFilter_seg_windowed(double[] a, int fs, int threshold, bool isparallel)
        {
            int siglen = a.Length;

            int chunksize_total = fs * 30;

            int spos = 0;
            int chunkstep = (int)(fs * 24);

            int chunkedges = (int)(fs * 3);

            int epos = spos + chunksize_total;

            double[] ret = new double[a.Length];

            if (isparallel)
            {
                List<segment> segs = new List<segment>();

                while (epos < siglen)
                {
                    segment s = new segment(spos, epos);
                    segs.Add(s);
                    spos += chunkstep;
                    epos = spos + chunksize_total;
                }

                // In parallel mode the chunks write disjoint ranges except the shared boundary
                // samples, and which chunk writes those last is not fixed.
                System.Threading.Tasks.Parallel.For(0, segs.Count, (i) =>
                {
                    double[] retone = LFSuperFilter_seg(GetSegment(a, segs[i].startpos, segs[i].endpos), fs, threshold);
                    Misc.Replace(ref ret, chunkedges + segs[i].startpos, segs[i].endpos - chunkedges, GetSegment(retone, chunkedges, retone.Length - chunkedges));
                });
            }
            else
            {
                while (epos < siglen)
                {
                    double[] retone = LFSuperFilter_seg(GetSegment(a, spos, epos), fs, threshold);
                    Misc.Replace(ref ret, chunkedges + spos, epos - chunkedges, GetSegment(retone, chunkedges, retone.Length - chunkedges));
                    spos += chunkstep;
                    epos = spos + chunksize_total;
                }
            }
            return ret;
        }

        /// <summary>
        /// Keeps a value only when neither vertical neighbour (x - 1 or x + 1) is greater.
        /// Everything else becomes 0. Only theta = 0 is accepted.
        /// </summary>
        public static double[][] nonmax(double[][] _im, double _theta)
        {
            double[][] dest = GetBlankMatrix(_im.Length, _im[0].Length);
            double[][] cd = GetBlankMatrix(_im.Length, _im[0].Length);

            if (_theta != 0)
            {
                throw new System.NotSupportedException("Only handled theta=0 case!");
            }

            for (int x = 0; x < _im.Length; x++)
            {
                for (int y = 0; y < _im[0].Length; y++)
                {
                    if (x > 0 && _im[x - 1][y] > _im[x][y])
                    {
                        cd[x][y] = 1;
                    }
                    if (x < _im.Length - 1 && _im[x + 1][y] > _im[x][y])
                    {
                        cd[x][y] = 1;
                    }
                }
            }

            for (int x = 0; x < _im.Length; x++)
            {
                for (int y = 0; y < _im[0].Length; y++)
                {
                    if (cd[x][y] == 0)
                    {
                        dest[x][y] = _im[x][y];
                    }
                }
            }
            return dest;
        }

        /// <summary>
        /// Grid of w × h holding the row index when o is 0, else the column index.
        /// </summary>
        public static double[][] meshgrid(int w, int h, int o)
        {
            double[][] ir = GetBlankMatrix(w, h);
            if (o == 0)
            {
                for (int i = 0; i < w; i++)
                {
                    for (int j = 0; j < h; j++)
                    {
                        ir[i][j] = i;
                    }
                }
            }
            else
            {
                for (int i = 0; i < w; i++)
                {
                    for (int j = 0; j < h; j++)
                    {
                        ir[i][j] = j;
                    }
                }
            }

            return ir;
        }

        /// <summary>
        /// NaNs are inpainted, then the short-time spectrum is computed. Frames where bins 0 and 1
        /// together reach 20000 are grouped into runs. Within a run, bins 0..2 whose magnitude is
        /// at or above threshold × the mean of bins 3..4 are set to the real value 20000. The
        /// spectrum is then inverted, original NaN positions are restored, and the result is
        /// trimmed to the input length.
        /// </summary>
        public static double[] LFSuperFilter_seg(double[] bit, int fs, int threshold)
        {
            double[] r = inpaint_nans(bit);

            //STFT operations

            int win = 16;
            STFT_Result stft = FFT.stft(r, fs * 2, win, fs * 2, fs);

            double[,] a = Abs2D(stft.stft);

            int bottom = 1 + 1;
            int w = a.GetLength(1);
            int h = a.GetLength(0);

            int brth = 20000;

            double[] top = new double[w];

            System.Numerics.Complex[,] stft2 = stft.stft;

            for (int j = 0; j < w; j++)
            {
                // Frame selection uses only the two lowest bins.
                double sum = Complex.Abs(stft2[0, j]) + Complex.Abs(stft2[1, j]);

                if (sum >= brth)
                {
                    top[j] = sum;
                }
            }

            List<segment> toptop = GetNonZeroSegments(top).nzs;


            for (int i = 0; i < toptop.Count; i++)
            {
                int spos2 = toptop[i].startpos;
                int epos2 = toptop[i].endpos;

                int len = epos2 - spos2 + 1;
                double[] Ms = new double[len];
                double[] Ts = new double[len];
                double[] Ind = new double[len];
                int bottom_plus_1 = bottom + 1;
                int bottom_times_2 = bottom * 2;
                // B = 4 - 3 + 1 = 2, so AAA holds bins 3 and 4 of each frame in the run.
                int B = bottom_times_2 - bottom_plus_1 + 1;
                double[,] AAA = new double[len, B];
                double[,] XR = new double[len, h];
                System.Numerics.Complex[,] XK = new System.Numerics.Complex[len, h];
                double sum_Ms = 0;
                double sum_Ind = 0;
                double sum_Ts = 0;
                int cp = 0;

                for (int j = spos2; j <= epos2; j++)
                {
                    Ms[cp] = a[0, j];
                    Ind[cp] = a[1, j];
                    Ts[cp] = a[2, j];
                    sum_Ms += Ms[cp];
                    sum_Ind += Ind[cp];
                    sum_Ts += Ts[cp];
                    int CC = 0;
                    for (int l = bottom_plus_1; l <= bottom_times_2; l++)
                    {
                        AAA[cp, CC] = a[l, j];
                        CC++;
                    }

                    for (int k = 0; k < h; k++)
                    {
                        XR[cp, k] = a[k, j];
                        XK[cp, k] = stft.stft[k, j];
                    }
                    cp++;
                }
                sum_Ms /= len;
                sum_Ind /= len;
                sum_Ts /= len;

                double ai_minus_ti = sum_Ms - sum_Ind;
                double ti_minus_tind = sum_Ind - sum_Ts;

                double TopVal = Math.Max(ai_minus_ti, ti_minus_tind);

                double exampleval = Mean2D(AAA) * threshold;
                for (int ii = 0; ii < XR.GetLength(0); ii++)
                {
                    for (int j = 0; j < XR.GetLength(1); j++)
                    {
                        if (XR[ii, j] >= exampleval && j <= bottom)
                        {
                            // XK / (XK / 20000) = 20000, so the bin becomes 20000 with zero phase.
                            // Example: 30000 + 40000i → n1 = 1.5 + 2i → result 20000.
                            System.Numerics.Complex n1 = XK[ii, j] / (System.Numerics.Complex)brth;
                            XK[ii, j] = XK[ii, j] / n1;
                        }
                    }
                }

                cp = 0;
                for (int j = spos2; j < epos2; j++)
                {
                    for (int k = 0; k < h; k++)
                    {
                        stft.stft[k, j] = XK[cp, k];
                    }
                    cp++;
                }
            }

            // The inverse is given the same window and step values as the forward transform.
            double[] y1 = FFT.istft(stft.stft, win, fs * 2, fs).x;

            for (int i = 0; i < bit.Length; i++)
            {
                if (double.IsNaN(bit[i]))
                {
                    y1[i] = double.NaN;
                }
            }

            if (y1.Length > bit.Length)
            {
                Array.Resize(ref y1, bit.Length);
            }

            return y1;
        }

        #endregion

        /// <summary>
        /// For Medfilt1Sliding
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct medianFilter
        {
            /// <summary>
            /// Counts per distinct value, kept in ascending key order for the median walk.
            /// </summary>
            public SortedDictionary<double, int> window;
            /// <summary>
            /// Nominal window length used for the median rank.
            /// </summary>
            public int n;
        }
    }
}
