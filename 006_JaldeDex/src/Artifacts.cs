/*
 * Builds artifact masks for EEG channels. Each detector cuts a signal into fixed windows and
 * scores every window against a threshold. The signal may be raw, filtered, differenced or from
 * the accelerometer, and the score is a height, a total variation or a peak. The disconnection,
 * electrical and flat detectors return one value per window; the spike, EMG, XYZ and
 * DetectAllEEGArtifacts detectors return one value per sample. GetArtifactsByEpoch combines them:
 * it adds the clipping, spike and DetectAllEEGArtifacts masks for each channel, binarizes them,
 * joins left and right, and averages the result into 30-second epochs. All methods are static and
 * share no state.
 */
using System;
using System.Linq;

namespace JaldeDex
{
    public class Artifacts
    {
        /// <summary>
        /// Walks the signal in blocks of fs*30 samples, the last cut at the final sample, and
        /// returns one entry per block. An entry is 1 when the mean-removed block's
        /// Misc.GetSignalHeight is below 22, else 0. E.g. fs=256 and 20000 samples give step 7680
        /// and ceil(20000/7680)=3 blocks, the third covering 15360 to 19999.
        /// </summary>
        public static double[] DetectDisconnectionArtifacts(double[] eegl, int fs)
        {
            // find segments with low hight (30 seconds in time domain)
            int threshold = 22; // below 22 magic numbers for signal height which is left/right sensor disconnection
            int step = fs * 30;

            int sigLen = eegl.Length;
            int nSteps = (int)Math.Ceiling((double)sigLen / step);
            double[] artifacts = new double[nSteps];

            int step_c = 0;
            for (int startposArtifact = 0; startposArtifact < nSteps; startposArtifact++)
            {
                int sposArtifact = startposArtifact * step;
                int eposArtifact = Math.Min(sigLen - 1, sposArtifact + step - 1);

                double[] leg = Misc.GetSegment(eegl, sposArtifact, eposArtifact);
                double mean = Misc.meanOfSegment(leg);

                double[] tleg = Misc.subtract(leg, mean);
                double signalHeight = Misc.GetSignalHeight(tleg);

                bool hypRemovalAlgo = false;
                if (signalHeight < threshold)
                {
                    artifacts[step_c] = 1;
                    hypRemovalAlgo = true;
                }

                if (!hypRemovalAlgo)
                    artifacts[step_c] = 0;
                step_c++;
            }

            return artifacts;
        }




        /// <summary>
        /// The spike mask is computed from both channels at once and added to each side, so a spike
        /// on either sensor marks both channels.
        /// </summary>
        public static double[] GetArtifactsByEpoch(double[] eegl, double[] eegr, int fs)
        {
            // remove clipping areas
            var eegLClip = Misc.RemoveClippingAreas(eegl, fs);
            var eegRClip = Misc.RemoveClippingAreas(eegr, fs);

            // remove spike artifacts
            var eegSpike = DetectSpikeArtifacts(eegl, eegr, fs);

            var eegLInter = DetectAllEEGArtifacts(eegl,fs);
            var eegRInter = DetectAllEEGArtifacts(eegr, fs);

            var eegLArt = Misc.add(eegLClip, eegSpike, eegLInter);
            var eegRArt = Misc.add(eegRClip, eegSpike, eegRInter);
            
            // The summed masks mix marker values (DetectAllEEGArtifacts writes 3, the spike mask
            // 1), so they go through Misc.ToBinary with 0 before the channels are joined and
            // averaged.
            Misc.ToBinary(ref eegLArt, 0);
            Misc.ToBinary(ref eegRArt, 0);

            // Join artifacts from left and right sensors
            var eegArt = Misc.min(eegRArt, eegLArt); // using min for ceiling

            // Average in 30 seconds epochs and compute percentage of artifacts
            var artepochs = Misc.meanenvelope_tiny(eegArt, fs * 30, fs * 30);
            
            return artepochs;
        }

        /// <summary>
        /// Returns a per-sample mask. The raw input is cut into 12-second blocks (fs*12 samples),
        /// and each block is mean-removed and measured with Misc.GetSignalHeight. A block below 22
        /// writes 3 over itself plus one block length on each side. E.g. fs=256 gives wLen=3072; if
        /// block k=2 (6144 to 9216) is flagged, samples 3072 through 12288 become 3, clamped to the
        /// array.
        /// </summary>
        public static double[] DetectAllEEGArtifacts(double[] eegl, int fs)
        {
            int EMG_POWER_THR = 22;
            double maxeegl = eegl.Max();
            double mineegl = eegl.Min();
            double[] emgl = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_40to50(), eegl);

            // Power EMG W horizontal
            int wLen_induced_seconds = 1;
            int sigLen = emgl.Length;

            // (1 / wLen_induced_seconds) is integer division, so this equals fs only while the
            // value is 1; wLen, step and nSteps are all recomputed for the 12-second window before
            // the loop uses them.
            int wLen = (int)((1 / wLen_induced_seconds) * fs);
            int step = wLen;
            int nSteps = (int)Math.Ceiling((double)sigLen / step);
            double[] PowerEMGh = new double[sigLen];
            int startpos = 0;
            int endpos = startpos + step;

            wLen = (int)(fs / wLen_induced_seconds) * 12;
            step = wLen;
            nSteps = (int)Math.Ceiling((double)sigLen / step);
            for (int k = 0; k < nSteps; k++)
            {
                startpos = k * step;
                endpos = Math.Min(sigLen - 1, startpos + wLen);
                double[] tseg = new double[endpos - startpos];
                Array.Copy(eegl, startpos, tseg, 0, tseg.Length);
                tseg = Misc.SubtractMean(tseg);
                double signal_height = Misc.GetSignalHeight(tseg);

                if (signal_height < EMG_POWER_THR)
                {
                    double val = 3;
                    // The flag reaches one full window before and after, so one low block can mark
                    // up to three windows' worth of samples.
                    int sposNeighbour = Math.Max(0, startpos - wLen);
                    int eposNeighbour = Math.Min(sigLen - 1, endpos + wLen);
                    for (int z = sposNeighbour; z <= eposNeighbour; z++)
                    {
                        PowerEMGh[z] = val;
                    }
                }
            }
            return PowerEMGh;
        }

        /// <summary>
        /// Scores fixed 7680-sample windows on the twice low-pass-filtered signal. Each window's
        /// score is the sum of absolute sample-to-sample differences (its total variation), and a
        /// score of at least 50000 flags it 1. Returns one entry per window, the last window ending
        /// at the final sample; consecutive windows share their boundary index.
        /// </summary>
        public static double[] DetectElectricalArtifacts(double[] eegl)
        {
            int sigLen = eegl.Length;

            int winSize = 7680;

            int step = winSize;

            int nSteps = (int)Math.Ceiling((double)sigLen / step);

            FilterWeights lpf = FilterBuilder.LPF_40();

            // Low pass filter emi left signal
            var eegl_filtered = FilterBuilder.ProcessZeroPhase(lpf, eegl);
            // Running the zero-phase filter a second time compounds its attenuation before
            // differencing.
            eegl_filtered = FilterBuilder.ProcessZeroPhase(lpf, eegl_filtered);

            // Threshold
            double ampl_thr = 50000;

            // Process artifact signal
            int sposArtifact = 0;
            int eposArtifact = sposArtifact + winSize;


            double[] artifacts = new double[nSteps];

            for (int startposArtifact = 0; startposArtifact < nSteps; startposArtifact++)
            {
                eposArtifact = Math.Min(sigLen - 1, sposArtifact + winSize);
                double[] artLague = Misc.GetSegment(eegl_filtered, sposArtifact, eposArtifact);
                double[] artLaguewin = Misc.Diff(artLague);
                artLaguewin = Misc.Abs(artLaguewin);

                double artLAgueampl = Misc.Sum(artLaguewin);

                if (artLAgueampl >= ampl_thr)
                {
                    artifacts[startposArtifact] = 1;
                }
                sposArtifact = eposArtifact;
            }
            return artifacts;
        }

        /// <summary>
        /// Uses the same window chaining as DetectElectricalArtifacts, with a single low-pass pass
        /// and a max-minus-min test. A window whose filtered range is under 35 is flagged 1; e.g.
        /// values spanning -10 to 20 give 30 and are flagged.
        /// </summary>
        public static double[] DetectFlatSignal(double[] eegl)
        {
            FilterWeights lpf = FilterBuilder.LPF_40();
            int sigLen = eegl.Length;


            int winSize = 7680;

            int step = winSize;

            int nSteps = (int)Math.Ceiling((double)sigLen / step);
            
            // Low pass filter emi left signal
            var eegl_filtered = FilterBuilder.ProcessZeroPhase(lpf, eegl);


            // Process artifact signal
            int sposArtifact = 0;
            int eposArtifact = sposArtifact + winSize;
            double[] artifacts = new double[nSteps];

            for (int startposArtifact = 0; startposArtifact < nSteps; startposArtifact++)
            {
                eposArtifact = Math.Min(sigLen - 1, sposArtifact + winSize);
                double[] ch1AragueFiltered_artifactwin = Misc.GetSegment(eegl_filtered, sposArtifact, eposArtifact);
                double sigHeightLague = Misc.maxOfSegment(ch1AragueFiltered_artifactwin) - Misc.minOfSegment(ch1AragueFiltered_artifactwin);

                if (sigHeightLague < 35)
                {
                    artifacts[startposArtifact] = 1;
                }
                sposArtifact = eposArtifact;
            }
            return artifacts;
        }

        /// <summary>
        /// Returns a mask over the accelerometer length. Each 1-second window (fs samples) is
        /// flagged when the absolute heights of dx, dy and dz sum above 0.3. The flag is written
        /// from the window start to an end that moves forward while |eegl| stays above 20. eegl
        /// must have at least dx.Length samples, and dy and dz must cover the same indices.
        /// </summary>
        public static double[] DetectXYZArtifacts(double[] eegl, double[] dx, double[] dy, double[] dz, int fs)
        {
            int dxDim = dx.Length;

            int step = fs;  // segments of 1 second
            int nSteps = (int)Math.Ceiling((double)dxDim / step);           
            double threshold = 0.1;

            int startPos = 0;
            int endPos = startPos + step;
            double[] artifacts = new double[dxDim];

            for (int i = 0; i < nSteps; i++)
            {
                endPos = Math.Min(dxDim - 1, startPos + step);
                double mov = Math.Abs(Misc.GetSignalHeight(dx, startPos, endPos)); // dx is one second of data
                double mov2 = Math.Abs(Misc.GetSignalHeight(dy, startPos, endPos));
                double mov3 = Math.Abs(Misc.GetSignalHeight(dz, startPos, endPos));
                double da = 0;
                if (mov + mov2 + mov3 > threshold * 3)
                {
                    da = 1;
                }
                int startposNaN = Math.Max(0, startPos);
                int endposNaN = Math.Min(dxDim - 1, endPos);

                // avoid overstep EEGL boudaries
                bool l = false;
                // Moves the end one sample at a time while |eegl| there exceeds 20, stopping at
                // the last index. E.g. window 256..512 with |eegl[512]|=30 and |eegl[513]|=10 ends
                // at 513, so samples 256..512 are marked.
                while (!l)
                {
                    if (endposNaN >= dxDim - 1)
                        l = true;
                    if (Math.Abs(eegl[endposNaN]) > 20)
                    {
                        endposNaN = endposNaN + 1;
                    }
                    else
                        l = true;
                }
                for (int j = startposNaN; j < endposNaN; j++)
                {
                    // Math.Max keeps earlier flags, so a quiet window (da=0) never clears samples
                    // set by a previous window's extension.
                    artifacts[j] = Math.Max(artifacts[j], da); // activate artifact
                }
                startPos = endPos;
            }
            return artifacts;

        }

        /// <summary>
        /// Each channel passes through the three FilterBuilder filters in series and is
        /// differenced. Half-second windows (fs/2 samples) are then marked 1 over [startPos,
        /// endPos) when either channel's derivative there rises above 100 or falls below -100.
        /// </summary>
        public static double[] DetectSpikeArtifacts(double[] eegl, double[] eegr, int fs)
        {
            double[] ch1A_83to86_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_83to86(), eegl);
            double[] ch2A_83to86_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_83to86(), eegr);

            double[] ch1A_48to52_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_48to52(), ch1A_83to86_filtered);
            double[] ch2A_48to52_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_48to52(), ch2A_83to86_filtered);

            double[] ch1A_58to62_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_58to62(), ch1A_48to52_filtered);
            double[] ch2A_58to62_filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_58to62(), ch2A_48to52_filtered);

            double[] ch1A_differentiated = Misc.Diff(ch1A_58to62_filtered);
            double[] ch2A_differentiated = Misc.Diff(ch2A_58to62_filtered);

            int dxDim = ch1A_differentiated.Length;
            int step = fs / 2;
            int nSteps = (int)Math.Ceiling((double)dxDim / step);            

            double threshold = 100;

            int startPos = 0;
            int endPos = startPos + step;
            double[] artifacts = new double[dxDim + 1];

            for (int i = 0; i < nSteps; i++)
            {
                endPos = Math.Min(dxDim - 1, startPos + step);
                double ch1a_ABS_max = Misc.GetSignalMax(ch1A_differentiated, startPos, endPos);
                double ch1a_ABS_min = Misc.GetSignalMin(ch1A_differentiated, startPos, endPos);
                bool ch1aART = ch1a_ABS_max > threshold || ch1a_ABS_min < -threshold;


                double ch2a_ABS_max = Misc.GetSignalMax(ch2A_differentiated, startPos, endPos);
                double ch2a_ABS_min = Misc.GetSignalMin(ch2A_differentiated, startPos, endPos);                

                bool ch2aART = ch2a_ABS_max  > threshold || ch2a_ABS_min < -threshold;

                if (ch1aART || ch2aART)
                {
                    for (int j = startPos; j < endPos; j++)
                    {
                        artifacts[j] = 1; // activate artifact
                    }
                }
                startPos = endPos;

            }
            return artifacts;
        }

        /// <summary>
        /// Rectifies the band-passed signal and checks 4-second windows (fs*4 samples); a window
        /// whose maximum exceeds the caller's threshold sets samples [startPos, endPos) to 1.
        /// Windows chain end to start with the end clamped to sigLen-1.
        /// </summary>
        public static double[] DetectEMGArtifacts(double[] eegl, int fs, double threshold)
        {
           

            double[] rel_sign = Misc.Abs(FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_35to45(), eegl));
            
            int sigLen = eegl.Length;
            int step = fs * 4;  // segments of 4 seconds
            int nSteps = (int)Math.Ceiling((double)sigLen / step);            

            int startPos = 0;
            int endPos = startPos + step;
            double[] artifacts = new double[sigLen];

            for (int i = 0; i < nSteps; i++)
            {        
                endPos = startPos + step;
                endPos = Math.Min(endPos , sigLen-1);// avoid stepping over signal boundaries
                double mov = Misc.GetSignalMax(rel_sign,startPos,endPos);
                if (mov > threshold)
                {
                    for (int j = startPos; j < endPos; j++)
                    {
                        artifacts[j] = 1; // activate artifact
                    }
                }
                startPos = endPos;
            }

            return artifacts;
        }
    }
}
