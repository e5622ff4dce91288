/*
 * Derives heart rate, SpO2 and a movement flag from pulse-oximetry and accelerometer EDF channels
 * in a recording folder, and estimates heart rate for single windows by spectral or correlation
 * search. GetHRAndSpo2 reads the IR, red and dark channels and marks pulse turns on an 8-fold
 * decimated IR signal. It then cleans the resulting beat intervals and refines each beat's ends on
 * the full-rate red and IR signals. Finally it turns beat lengths and pulse heights into HR and
 * SpO2 series. Sample indices are converted to time at 256 samples per second throughout.
 * GetHREnvelopeFromCombFilter slides windows over a signal, runs GetHRFromCombFilter on each
 * window in parallel and raises ReportProgress as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JaldeDex
{
    public class HR
    {
        public delegate void ProgessHandler(double progress);
        /// <summary>
        /// Raised inside the parallel loop of GetHREnvelopeFromCombFilter with the fraction of
        /// windows done, so handlers can be called from several worker threads at once.
        /// </summary>
        public static event ProgessHandler ReportProgress;

        /// <summary>
        /// The folder path must end with a separator because the file name is appended directly.
        /// The result has one value per 3 seconds.
        /// </summary>
        public static double[] GetBodyTempShort(string folder)
        {
            return GetEDFShort(folder + "BODY TEMP.edf", 3);
        }

        public static double[] GetEDFShort(string filename, int secondspersample)
        {
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            var d = TelnerixEDF.ReadSingleSignal(filename);

            // The target length is samples / 256 / secondspersample with integer division: 76800
            // samples at 3 seconds per value give 100 values.
            return Misc.ShrinkFast(d, d.Length / 256 / secondspersample);
        }

        /// <summary>
        /// Accelerometer axes can be passed in to avoid rereading them; any left null are loaded
        /// from dX/dY/dZ.edf in the folder, which must end with a separator. The four output series
        /// hold one value per second and are padded or cut to whole 30-second epochs.
        /// </summary>
        public static HRAndSpo2Results GetHRAndSpo2(string folder,double[] dx = null,double[] dy = null,double[] dz = null)
        {
          
            HRAndSpo2Results myresults = new HRAndSpo2Results();
            var PPG_ir_ac_fn = folder + "OXY_IR_AC.edf";
            
            var PPG_red_ac_fn = folder + "OXY_R_AC.edf";
             var PPG_red_dc_fn = folder + "OXY_R_DC.edf";
             var dx_fn = folder + "dX.edf";
            var dy_fn = folder + "dY.edf";
            var dz_fn = folder + "dZ.edf";
            if (dx == null)
            {
                dx = TelnerixEDF.ReadSingleSignal(dx_fn);
            }
            if (dy == null)
            {
                dy = TelnerixEDF.ReadSingleSignal(dy_fn);
            }
            if (dz == null)
            {
                dz = TelnerixEDF.ReadSingleSignal(dz_fn);
            }

          
            

            var PPG_ir_dc_fn = folder + "OXY_IR_DC.edf";
            var PPG_dark_ac_fn = folder + "OXY_DARK_AC.edf";

            var PPG_dark_dc_fn = folder + "OXY_DARK_DC.edf";


            var PPG_ir_ac = TelnerixEDF.ReadSingleSignal(PPG_ir_ac_fn);
            var PPG_ir_dc = TelnerixEDF.ReadSingleSignal(PPG_ir_dc_fn);
            var PPG_red_ac = TelnerixEDF.ReadSingleSignal(PPG_red_ac_fn);
            var PPG_red_dc = TelnerixEDF.ReadSingleSignal(PPG_red_dc_fn);
            var PPG_dark_ac = TelnerixEDF.ReadSingleSignal(PPG_dark_ac_fn);
            // If the dark DC file is missing this stays all zeros at the IR DC length, so the dark
            // subtraction in the SpO2 loop leaves the red and IR DC levels unchanged.
            var PPG_dark_dc = new double[PPG_ir_dc.Length];
            if (File.Exists(PPG_dark_dc_fn))
            {
                PPG_dark_dc = TelnerixEDF.ReadSingleSignal(PPG_dark_dc_fn);
            }

            PPG_ir_ac = Misc.PPG_Stitcher(PPG_ir_ac);
            PPG_red_ac = Misc.PPG_Stitcher(PPG_red_ac);
            PPG_dark_ac = Misc.PPG_Stitcher(PPG_dark_ac);


            FilterWeights HPF = FilterBuilder.BPF_0_1to20_0();
            PPG_ir_ac = FilterBuilder.ProcessZeroPhase(HPF, PPG_ir_ac);
            PPG_red_ac = FilterBuilder.ProcessZeroPhase(HPF, PPG_red_ac);
            PPG_dark_ac = FilterBuilder.ProcessZeroPhase(HPF, PPG_dark_ac);

            // Beat detection runs on signals shrunk to 1/8 of their length. Positions found there
            // are later multiplied by this factor to get back to full-rate indices.
            int amp_movemnentsample = 8;

            var detect_source = Misc.Shrink(PPG_red_ac, PPG_red_ac.Length / amp_movemnentsample);

            var det = Misc.Smooth(Misc.Medfilt1(Misc.Shrink(PPG_ir_ac, PPG_ir_ac.Length / amp_movemnentsample), 4), 5);

            
            // This is the sign of the first difference: +1 on rising steps and -1 on falling ones.
            var det2 = Misc.Sign(Misc.Diff(det));
            var det2_copy = (double[])det2.Clone();
         

            var imin = 1;
            var window = 3;
           

            // Runs of +1 picked out by GetNonZeroSegments are overwritten with -1 in the copy, and
            // the next pass does the reverse for runs of -1. The cleaned slope sequence is then
            // differenced again so that only its sign changes remain.
            var nonzerosegs = Misc.GetNonZeroSegments(Misc.OneIfEqual(det2, 1), imin, window);

            for(int i = 0; i < nonzerosegs.map.Length; i++)
            {
                if(nonzerosegs.map[i] == 1)
                {
                    det2_copy[i] = -1;
                }
            }

            imin = 1;
            window = 3;
            nonzerosegs = Misc.GetNonZeroSegments(Misc.OneIfEqual(det2_copy, -1), imin, window);

            for (int i = 0; i < nonzerosegs.map.Length; i++)
            {
                if (nonzerosegs.map[i] == 1)
                {
                    det2_copy[i] = 1;
                }
            }

            det2 = Misc.Sign(Misc.Diff(det2_copy));


            // A +1 here is a step up in the slope sign, such as from falling to rising. Maximums
            // therefore marks those turns in decimated samples, and both passes below take their
            // beat boundaries from it.
            var Maximums = Misc.OneIfEqual(det2, 1);
            var Minimums = Misc.OneIfEqual(det2, -1);

            var hrs_new = new double[PPG_ir_ac.Length];

            var hrs2_new_red = Misc.GetBlankMatrix(2,PPG_ir_ac.Length);

            var redamps2 = Misc.GetBlankMatrix(2, PPG_ir_ac.Length);

            var movementFound = false;
            double[] hr_bad = new double[0];
            List<int[]> myTupleList = new List<int[]>();
            // Pass 0 measures on the red AC signal and snaps beat ends to local minima; pass 1
            // uses the IR AC signal and snaps to local maxima. movementFound only selects between
            // the min and max search.
            for (int q = 0; q < 2; q++)
            {
                
                double[] positions;
                double[] amps;
                if (q == 0)
                {
                    positions = Maximums;
                    amps = PPG_red_ac;
                    movementFound = true;
                }
                else
                {
                    positions = Maximums;
                    amps = PPG_ir_ac;
                    movementFound = false;
                }
 
                // Each tuple is {length, start, end} between consecutive marks: marks at 10, 35
                // and 62 give {25,10,35} and {27,35,62}.
                myTupleList = new List<int[]>();
                int lastpos = -1;
                for (int i = 0; i < positions.Length; i++)
                {
                    if (positions[i] == 1)
                    {
                        if (lastpos > -1)
                        {
                            var gradient = i - lastpos;

                            myTupleList.Add(new int[] { gradient, lastpos, i });

                        }
                        lastpos = i;


                    }
                }




                // This is the relative change between neighbouring beat lengths, |a-b|/(a+b): 25
                // and 27 give 2/52, about 0.04. Element k compares tuples k+2 and k+1.
                var blah2 = new List<double>();
                for (int i = 2; i < myTupleList.Count; i++)
                {
                    double grad1 = myTupleList[i][0];
                    double grad2 = myTupleList[i - 1][0];

                    blah2.Add(Math.Abs(grad1 - grad2) / (grad1 + grad2));

                }

              

                // Every entry starts at 2, which is above any possible ratio. For each start i,
                // the maximum of the window beginning at i is folded with Math.Min into the 5
                // entries from i. An entry therefore ends low only if some window covering it is
                // all low. The last entry is never covered and stays at 2.
                var medianorder = 5;
                var blah = new double[blah2.Count];
                Misc.fill(ref blah, 0, blah.Length -1, 2);
                var buoth = blah2.ToArray();
                for (int i = 0; i < blah.Length - medianorder; i++)
                {

                    var x = Misc.maxOfSegment(buoth, i, i + medianorder);

                    for(var j = i; j < i + medianorder; j++)
                    {
                        blah[j] = Math.Min(blah[j],x);
                    }

                }
               
                
              

              



                // A 1 marks a regular beat, one whose length changed by under 15%.
                blah = Misc.OneIfBelow(blah, 0.15);
                 nonzerosegs = Misc.GetNonZeroSegments(blah, medianorder, 1000000);


                // t10 holds each regular beat's length across its decimated span and 0 elsewhere.
                // Its nonzero stretches are the reference segments used to judge split beats
                // below.
                var t9 = new double[det.Length];

                var t10 = new double[det.Length];
                for (int j = 0; j < nonzerosegs.map.Length; j++)
                {
                    if (nonzerosegs.map[j] > 0)
                    {
                        var s1 = myTupleList[j][1];
                        var s2 = myTupleList[j][2];



                        Misc.fill(ref t9, s1, s2, 1);
                        Misc.fill(ref t10, s1, s2, myTupleList[j][0]);



                    }
                }

                var nonzerosegs2 = Misc.GetNonZeroSegments(t10, medianorder, 1000000);

                var tuplecount = myTupleList.Count;
                // Merges beats split by a spurious mark. The two newest lengths count as halves of
                // one beat when both are under 70% of the length before them, or either is under
                // 40%, and their sum lies within 70% to 130% of it. For example, with 30, 12 and
                // 17, both 12 and 17 are under 21, and 29 lies between 21 and 39.
                for (var i = 3; i < tuplecount - 1; i++,i = Math.Max(i,3))
                {

                    int grad1 = myTupleList[i][0];
                    int grad2 = myTupleList[i - 1][0];
                    int grad3 = myTupleList[i - 2][0];

                    var gradsum = grad1 + grad2;
                    if (grad2 < grad3 * 0.7 && grad1 < grad3 * 0.7 || (grad2 < grad3 * 0.4 || grad1 < grad3 * 0.4))
                    {
                        if (gradsum > grad3 * 0.7 && gradsum < grad3 * 1.3)
                        {
                            var restoreit = false;
                            
                            
                            
                            var s1 = myTupleList[i - 2][1];

                            
                            // Finds the reference segment whose start or end lies nearest the
                            // start of the older beat. The merge only goes ahead if that segment's
                            // mean length is within 0.2 relative difference of the older beat; a
                            // mean of 28 against 30 gives 2/58.
                            var t11 = -1;
                            var t12 = 10000000;
                            for (var k = 0; k < nonzerosegs2.nzs.Count; k++)
                            {
                                var t13 = Math.Abs(s1 - nonzerosegs2.nzs[k].startpos);
                                if(t13 < t12)
                                {
                                    t12 = t13;
                                    t11 = k;
                                }

                                t13 = Math.Abs(s1 - nonzerosegs2.nzs[k].endpos);
                                if (t13 < t12)
                                {
                                    t12 = t13;
                                    t11 = k;
                                }
                            }

                            if(t11 > -1)
                            {
                                var seg = nonzerosegs2.nzs[t11];
                                var mean = Misc.meanOfSegment(t10, seg.startpos, seg.endpos);

                                if(Math.Abs(mean - grad3)/(mean + grad3) < 0.2)
                                {
                                    restoreit = true;
                                }
                            }

                            if (restoreit == true)
                            {
                                var makesure = myTupleList[i - 1][1];
                                var s2 = myTupleList[i][2];
                                // The merged tuple spans from the start of the first half to the
                                // end of the second. Stepping i back by 3, together with the loop
                                // increment and the clamp at 3, re-examines the merged beat
                                // against its predecessors. tuplecount is refreshed because the
                                // list shrank.
                                myTupleList[i - 1] = new int[] { (int)gradsum, makesure, s2 };
                                myTupleList.RemoveAt(i);
                                i -= 3;
                            }
                        }
                    }

                    tuplecount = myTupleList.Count;
                }

                var t21 = new double[Maximums.Length];

                for (var i = 0; i < myTupleList.Count; i++)
                {
                    t21[myTupleList[i][1]] = 1;
                }


                // hr_bad is rebuilt on every pass, so only the IR pass's values reach the movement
                // check. Each beat's span receives the relative change to the next beat's length.
                var blah3 = new List<double>();
                hr_bad = new double[det.Length];

                for (int i = 1; i < myTupleList.Count; i++)
                {
                    double grad1 = myTupleList[i][0];
                    double grad2 = myTupleList[i - 1][0];
                    var grad3 = Math.Abs(grad1 - grad2) / (grad1 + grad2);
                    blah3.Add(grad3);

                    Misc.fill(ref hr_bad, myTupleList[i-1][1], myTupleList[i-1][2], grad3);

                    
                }

                var detamp2 = new double[amps.Length];

                for (int i = 0; i < myTupleList.Count; i++)
                {
                    // Decimated positions are scaled by 8 to full rate, and 256*60/length turns
                    // samples per beat into beats per minute: 25 decimated samples are 200
                    // full-rate samples, or 76.8 bpm.
                    var start = myTupleList[i][1] * amp_movemnentsample;
                    var end = myTupleList[i][2] * amp_movemnentsample;
                    var temp = myTupleList[i][0];
                    temp *= amp_movemnentsample;
                    var newHR = 256d*60d / (temp);
                    Misc.fill(ref detamp2, start, end, newHR);

                    var searchwindow = 16;
                    CI min1;
                    CI min2;

                    // Beat ends move to the signal minimum or maximum within 16 full-rate samples
                    // of the scaled position, and the tuple is overwritten in place. After this
                    // loop myTupleList is in full-rate indices, which the shape comparison further
                    // down relies on.
                    if (movementFound == true)
                    {
                        min1 = Misc.GetSignalMinCI(amps, Math.Max(0, start - searchwindow), start + searchwindow);
                        min2 = Misc.GetSignalMinCI(amps, end - searchwindow, end + searchwindow);
                    }
                    else
                    {
                        min1 = Misc.GetSignalMaxCI(amps, Math.Max(0, start - searchwindow), start + searchwindow);
                        min2 = Misc.GetSignalMaxCI(amps, end - searchwindow, end + searchwindow);
                    }

                     temp = (min2.I - min1.I);
                    start = min1.I;
                    end = min2.I;

                    myTupleList[i][1] = start;
                    myTupleList[i][2] = end;
                    myTupleList[i][0] = end - start;



                    var seg = Misc.GetSegment(amps, start,end);
                    var aux_seg = Misc.GetSegment(PPG_dark_ac, start, end);

                    var signalheight = Misc.GetSignalHeight(seg);


                    // Row q receives the pulse height across each refined beat. On the red pass,
                    // the dark channel's height over the same span goes into hrs_new, to be taken
                    // off both AC values.
                    Misc.fill(ref hrs2_new_red[q], start, end, signalheight);

                    if (q == 0)
                    {
                        Misc.fill(ref hrs_new, start, end, Misc.GetSignalHeight(aux_seg));
                    }

                    // Heart rate from the refined length fills row q of redamps2, which later
                    // becomes hr_red (row 0) and hr_ir (row 1).
                    newHR = 256d*60d / (temp);
                    Misc.fill(ref redamps2[q], start, end, newHR);
                }
            }
            
            // Row 0 came from the red pass and row 1 from the IR pass, so these names are crossed
            // over relative to their contents. The DC variables below are crossed the same way, so
            // AC1 and DC1 are both red, AC2 and DC2 are both IR, and def is the red-to-IR ratio of
            // DC-normalised pulse heights.
            var redamps_ir_ideal = hrs2_new_red[0];
            var redamps_red_ideal = hrs2_new_red[1];


            var minlen = Math.Min(redamps_red_ideal.Length, redamps_ir_ideal.Length);

            var HPFreq = FilterBuilder.LPF_0_1();
            var oxy_ir_xl = FilterBuilder.ProcessZeroPhase(HPFreq, PPG_red_dc);
            var oxy_red_xl = FilterBuilder.ProcessZeroPhase(HPFreq, PPG_ir_dc);
            var oxy_dark_xl = FilterBuilder.ProcessZeroPhase(HPFreq, PPG_dark_dc);

              minlen = Math.Min(minlen, oxy_ir_xl.Length);
            minlen = Math.Min(minlen, oxy_red_xl.Length);
            minlen = Math.Min(minlen, oxy_dark_xl.Length);
            
            // This is a linear calibration, SpO2 = 109 - 16.89 * ratio, so a ratio of 0.6 gives
            // about 98.9.
            var beta1 = 109.0;
            var beta2 = 16.89;
            var Beta = new double[minlen];

            var prevspo2 = 0.0;

            for (int i = 0; i < minlen; i++)
            {
                var AC1 = redamps_ir_ideal[i] - hrs_new[i];
                var AC2 = redamps_red_ideal[i] - hrs_new[i];

                var DC1 = oxy_ir_xl[i] - oxy_dark_xl[i];
                var DC2 = oxy_red_xl[i] - oxy_dark_xl[i];

                // When either dark-corrected DC level is not positive, or the result is NaN, the
                // previous value is held. Before the first valid sample that value is 0, which
                // lies below the 50 bound applied next.
                if (DC1 > 0 && DC2 > 0)
                {
                    AC1 /= DC1;
                    AC2 /= DC2;

                    var def = AC1 / AC2;
                    var temp = beta1 - (beta2 * def);

                    if (!Double.IsNaN(temp))
                    {
                        Beta[i] = temp;
                        prevspo2 = temp;
                    }
                    else
                    {
                        Beta[i] = prevspo2;
                    }




                }
                else
                {
                    Beta[i] = prevspo2;
                }
            }

           var spo2 = (double[])Beta.Clone();
            
            // Values are limited by Misc.SetBelow and SetAbove with bounds 50 and 120, then shrunk
            // by 8 to the decimated rate.
            Misc.SetBelow(ref spo2,50,50);
            
            Misc.SetAbove(ref spo2, 120, 120);
            spo2 = Misc.Shrink(spo2, spo2.Length / 8);

            // Compares each IR beat's shape with the previous one. The longer segment is shrunk to
            // the shorter's length, and each is shifted so its minimum is 0 before Misc.SpecDiff
            // scores them. The score covers the previous beat's span, cut at the array end.
            var specdiffs = new double[minlen];
            for (var i = 1; i < myTupleList.Count; i++)
            {
                var prevseg = Misc.GetSegment(PPG_ir_ac,myTupleList[i-1][1], myTupleList[i-1][2]);
                var curseg = Misc.GetSegment(PPG_ir_ac, myTupleList[i][1], myTupleList[i][2]);

                var minlength = Math.Min(prevseg.Length, curseg.Length);

                if (prevseg.Length != minlength)
                {
                    prevseg = Misc.Shrink(prevseg, minlength);
                }
                if (curseg.Length != minlength)
                {
                    curseg = Misc.Shrink(curseg, minlength);
                }

                prevseg = Misc.subtract(prevseg, Misc.minOfSegment(prevseg));
                curseg = Misc.subtract(curseg, Misc.minOfSegment(curseg));

                var specdiff = Misc.SpecDiff(prevseg, curseg);

                var start1 = myTupleList[i - 1][1];
                var end1 = myTupleList[i - 1][2];

                end1 = Math.Min(specdiffs.Length - 1, end1);
                Misc.fill(ref specdiffs, start1, end1, specdiff);
            }



            // Shape scores and accelerometer axes are brought to the same 1/8 rate as hr_bad, so
            // all three movement tests index the same positions.
            amp_movemnentsample = 8;
            specdiffs = Misc.Shrink(specdiffs, specdiffs.Length / amp_movemnentsample);
            var xs3 = Misc.Shrink(dx, dx.Length / amp_movemnentsample);
            var ys3= Misc.Shrink(dy, dy.Length / amp_movemnentsample);
            var zs3 = Misc.Shrink(dz, dz.Length / amp_movemnentsample);
            
                HPF = FilterBuilder.HPF_0_2();

            xs3 = FilterBuilder.ProcessZeroPhase(HPF, xs3);
            ys3 = FilterBuilder.ProcessZeroPhase(HPF, ys3);
            zs3 = FilterBuilder.ProcessZeroPhase(HPF, zs3);
            
            xs3 = Misc.Abs(xs3);
            ys3 = Misc.Abs(ys3);
            zs3 = Misc.Abs(zs3);

            // This is the sum of the three high-pass-filtered axes after taking absolute values.
            var sum = Misc.add(xs3, Misc.add(ys3, zs3));

            // A decimated sample is flagged as movement if any of three tests fires: beat length
            // change above 0.3 (20 against 40 gives 0.33), shape score above 0.5, or accelerometer
            // sum above 0.2.
            var finalmovement = new double[det.Length];
            {
                var Maxlen5 = Math.Min(specdiffs.Length, finalmovement.Length);
                for (var r = 0; r < Maxlen5; r++)
                {
                    if (hr_bad[r] > 0.3)
                    {
                        finalmovement[r] = 1;
                    }

                    if (specdiffs[r] > 0.5)
                    {
                        finalmovement[r] = 1;
                    }

                    if (sum[r] > 0.2)
                    {
                        finalmovement[r] = 1;
                    }
                }
            }

          

            // The flags go through Misc.maxenvelope with a window of 96 decimated samples, which
            // is 3 seconds at 32 samples per second.
            var maxmovementwindow = 96;
            finalmovement = Misc.maxenvelope(finalmovement, maxmovementwindow, 1);

            var finalspo2 = (double[])spo2.Clone();

            finalspo2 = Misc.Medfilt1(finalspo2, 50);
            finalspo2 = FilterBuilder.ProcessZeroPhase(FilterBuilder.LPF_0_5(),finalspo2);

            // Shrinking to total samples / 256 leaves one value per second.
            myresults.spo2 = Misc.Shrink(finalspo2, PPG_ir_ac.Length / 256);

            var finalhr_red = redamps2[0];
            finalhr_red = Misc.Shrink(finalhr_red, finalhr_red.Length / 8);
            // Median and smoothing windows of 250 decimated samples each span about 7.8 seconds.
            finalhr_red = Misc.Medfilt1(finalhr_red, 250);
            finalhr_red = Misc.Smooth(finalhr_red, 250);
            myresults.hr_red = Misc.Shrink(finalhr_red, PPG_ir_ac.Length / 256);

            var finalhr_ir = redamps2[1];
            finalhr_ir = Misc.Shrink(finalhr_ir, finalhr_ir.Length / 8);
            finalhr_ir = Misc.Medfilt1(finalhr_ir, 250);
            finalhr_ir = Misc.Smooth(finalhr_ir, 250);
            myresults.hr_ir = Misc.Shrink(finalhr_ir, PPG_ir_ac.Length / 256);


      myresults.hr_bad = Misc.Shrink(finalmovement, PPG_ir_ac.Length / 256);

// The number of 30-second epochs comes from the accelerometer length, rounded up: 1,000,000
// samples / 7680 is 130.2, giving 131 epochs and 3930 values. Array.Resize pads with zeros or
// truncates so that all four series have that length.
var thenumberofepochs = (int)Math.Ceiling(dx.Length / 30d / 256d);

            Array.Resize<double>(ref myresults.hr_bad, thenumberofepochs*30);
            Array.Resize<double>(ref myresults.hr_ir, thenumberofepochs * 30);
            Array.Resize<double>(ref myresults.hr_red, thenumberofepochs * 30);
            Array.Resize<double>(ref myresults.spo2, thenumberofepochs * 30);
            
            return myresults;
        }


        /// <summary>
        /// Splits the signal into windows of winSize samples starting every stepSize samples (10 s
        /// and 5 s at 256 per second by default) and estimates HR and strength for each. A window
        /// is kept only while its end is below total-1: with 6000 samples the windows are [0,2560],
        /// [1280,3840] and [2560,5120]. Signals of 2561 samples or fewer give empty arrays.
        /// </summary>
        public static HRDetectionResultArray GetHREnvelopeFromCombFilter(double[] oxy_ir_ac, int winSize = 2560, int stepSize = 1280)
        {
            var lowbound = 0;
            var hightbound = lowbound + winSize;

           
            var total = oxy_ir_ac.Length;

            var segz = new List<segment>();

            while (hightbound < total - 1)
            {
                

                var me = new segment(lowbound, hightbound);
                segz.Add(me);

                lowbound += stepSize;
                hightbound = lowbound + winSize;

                if (hightbound > total - 1)
                {
                    
                    hightbound = total - 1;
                }
            }

            var BPM = new double[segz.Count];
            var strength = new double[segz.Count];

            double progress = 0;
            var myt = Parallel.For(0, segz.Count, i =>
            {
                
                // Each worker writes only its own index of BPM and strength, so those arrays need
                // no lock. The length passed is endpos - startpos - 1.
                var temp = GetHRFromCombFilter(Arrays.SubArray(oxy_ir_ac, segz[i].startpos, segz[i].endpos - segz[i].startpos - 1));
                BPM[i] = temp.BPM;
                strength[i] = temp.strength;

                // The lock keeps the shared progress sum consistent across threads. Progress is
                // reported on every tenth window index.
                lock (BPM) progress += 1.0 / segz.Count;
              if(i % 10 == 0)
                {
                    ReportProgress?.Invoke(progress);
                }

            });

      
            return new HRDetectionResultArray() {  BPM = BPM, strength = strength };
        }

        public static HRDetectionResult GetHRFromCombFilter(double[] a)
        {


            // Only the values matter here: 41 and 160 beats per minute become candidate beat
            // periods p from 96 to 373 samples, since 256 / (41/60) is about 374.6 and 256 /
            // (160/60) is 96.
            var maxHR = 41.0;
            var minHR = 160.0;

            var bps_min = maxHR / 60.0;
            var bps_max = minHR / 60.0;

            var freq_min = 256.0 / bps_min;
            var freq_max = 256.0 / bps_max;

            // A copy of the window is stitched, centred and Hamming-windowed, then median-filtered
            // and band-passed before the DFT. DFT bins above 13 Hz are dropped.
            var a2 = Misc.CenterAtZero(Misc.PPG_Stitcher((double[])a.Clone()));

            a2 = Misc.multiply(a2, FFT.hamming_periodic(a2.Length));
           var fft_results = FFT.mydft(FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_1to10_0(), Misc.Medfilt1(a2,15)), 256) ;



            var mags = Misc.Abs(fft_results.X);
            var tempindex2 = Misc.FindFirstIndexAbove(fft_results.f, 13.0);
            mags = Misc.GetSegment(mags, 0, tempindex2 - 1);
            var tempfreqs = Misc.GetSegment(fft_results.f, 0, tempindex2 - 1);

            var magssmooth = Misc.Smooth(mags, 5);
            magssmooth = Misc.NormMatrix(magssmooth);

            var gradients = new List<double>();
            var freqslocs = new List<double>();
            


            for (var temp = 3; temp <= 4; temp++)
            {
              
                // For each period p, the fundamental at 256/p Hz and its 2nd and 3rd harmonics are
                // matched to the nearest DFT bins. A bin's prominence is its normalised smoothed
                // magnitude minus the larger of the bins winsize away on either side. A
                // candidate's score is the fundamental's prominence capped by the better
                // harmonic's. Both winsize 3 and 4 are tried, so a period can appear twice.
                for (var p = (int)freq_max; p < (int)freq_min; p++)
                {
                    var currbpm = 256.0 / p;

                    var currloc_min = Misc.GetSignalMinCI(Misc.Abs(Misc.subtract(tempfreqs, currbpm))).I;
                    var currloc_min_2 = Misc.GetSignalMinCI(Misc.Abs(Misc.subtract(tempfreqs, currbpm * 2.0))).I;
                    var currloc_min_3 = Misc.GetSignalMinCI(Misc.Abs(Misc.subtract(tempfreqs, currbpm * 3.0))).I;



                    var winsize = temp;

                    // Candidates whose fundamental bin lies within winsize of index 0 are skipped,
                    // since their lower neighbour would fall before the start of the spectrum.
                    if (currloc_min > winsize)
                    {
                        var currgrad = magssmooth[currloc_min] - (Math.Max(magssmooth[currloc_min - winsize], magssmooth[currloc_min + winsize]));
                        var currgrad2 = magssmooth[currloc_min_2] - (Math.Max(magssmooth[currloc_min_2 - winsize], magssmooth[currloc_min_2 + winsize]));
                        var currgrad3 = magssmooth[currloc_min_3] - (Math.Max(magssmooth[currloc_min_3 - winsize], magssmooth[currloc_min_3 + winsize]));

                        freqslocs.Add(p);
                        gradients.Add(Math.Min(currgrad, Math.Max(currgrad2, currgrad3)));
                    }


                }
                
            }
            var first_att = Misc.GetSignalMaxCI(gradients.ToArray());

            if (first_att.I > -1)
            {
                var first_bpm_est_grad = first_att.C;
                var first_bpm_est_freq = freqslocs[first_att.I];

                first_att = Misc.GetSignalMaxCI(magssmooth);
                if (first_att.I > -1)
                {
                    var first_bpm_est_mag = tempfreqs[first_att.I];

                    var bpmfreq1 = 256.0 / first_bpm_est_mag;
                    var bpsfreq1 = 15360.0 / first_bpm_est_freq;
                    var bpmfreq2 = 15360.0 / bpmfreq1;
                    // BPM is 15360 / p, that is 60 * 256 / p, so p = 200 gives 76.8. Strength is
                    // (score * 10000 / 80 - 20), floored at 0, multiplied by 5 and capped at 100,
                    // so a score of 0.2 gives 25.
                    var final_bpm = (bpsfreq1);

                    return new HRDetectionResult() { BPM = final_bpm, strength = Math.Min(100,Math.Max(0,(first_bpm_est_grad * 10000.0) / 80.0 - 20.0)*5.0)};

                }

            }





                // When no candidate or no spectral peak is found, the result is BPM 0 with
                // strength 0.
                return new HRDetectionResult() { BPM = 0, strength = 0 };
     

        }
        
        /// <summary>
        /// Estimates HR for one window by correlation. A coarse search covers periods from 102 to
        /// 307 samples (150 to 50 bpm) in steps of 10. A fine search then steps by 1 within 5
        /// samples of the best coarse period.
        /// </summary>
        public static double GetHRNew(ArraySegment<double> single_window_segment_raw)
        {
            var mymax = 50.0;
            var mymin = 150.0;
            var min_w = (int)Math.Floor(60.0 / mymax * 256.0);
            var max_w = (int)Math.Floor(60.0 / mymin * 256.0);
         
            var window_step = 10;

            var neighbour = 40;

            var myresult = Correlation.GetCorrelationGoodnessWave(ref single_window_segment_raw,max_w, min_w, window_step,neighbour);

            var max = myresult.corr_goodness.Max();

            var maxindex = Array.IndexOf(myresult.corr_goodness, max);

            // If the best coarse score sits at the first candidate, index 0 is zeroed after
            // Misc.non_max_sup_1d and the largest remaining score is used instead, provided it is
            // positive.
            if (maxindex == 0)
            {
                var blah = Misc.non_max_sup_1d(myresult.corr_goodness, 5, 0);
                blah[0] = 0;
                var max2 = blah.Max();

                var index2 = Array.IndexOf(blah, max2);

                if (max2 > 0)
                {
                    max = max2;
                    maxindex = index2;
                }
            }

            var window = myresult.corr_w[maxindex];

            var n_min = (int)Math.Floor(window - (window_step / 2d));
            var n_max = (int)Math.Ceiling(window + (window_step / 2d));




            var myresult2 = Correlation.GetCorrelationGoodnessWave(ref single_window_segment_raw, n_min, n_max, 1, 10);

            max = myresult2.corr_goodness.Max();

            maxindex = Array.IndexOf(myresult2.corr_goodness, max);
      
            // The best period in samples divided by 256 gives seconds per beat: 200 samples is
            // 0.78125 s, or 76.8 bpm.
            var window2 = myresult2.corr_w[maxindex] / 256.0;
            return (1.0 / window2) * 60.0;
        }

    }
}
