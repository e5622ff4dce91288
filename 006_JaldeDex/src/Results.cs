using System;
using System.Collections.Generic;
using System.Numerics;

namespace JaldeDex
{
    /// <summary>An inclusive index range; i is the slice level in PeakSlicer.</summary>
    public class segment
    {
        public int startpos;
        public int endpos;
        public int i;

        public segment(int startpos, int endpos)
        {
            this.startpos = startpos;
            this.endpos = endpos;
        }
    }

    public class NZSResult
    {
        public double[] map;
        public List<segment> nzs;
    }

    /// <summary>A value and its index.</summary>
    public class CI
    {
        public int I;
        public double C;
    }

    public class PeakSlicerSegment : segment
    {
        public int len;
        public double minp;
        public double area;
        public bool suppressed;

        public PeakSlicerSegment(segment s) : base(s.startpos, s.endpos)
        {
            i = s.i;
        }
    }

    public class PeakSlice
    {
        public double area, minp, max;
        public int len, x1, x2;
        public bool suppressed;
    }

    [Serializable]
    public class Peak
    {
        public int xpos;
        public double peakHeight;
        public double width;
        public double area;
    }

    public class PeakDestroyerResult
    {
        public List<Peak> peaks;
        public double[] peaksig;
    }

    public class FitPeakResult
    {
        public Peak peak;
        public double[] peakshapeout;
        public double[] sigout;
    }

    /// <summary>Spindle band low, high and centre frequency in Hz.</summary>
    public class SpindleEdgeResult
    {
        public double f1, f2, fc;
    }

    public class CutFFTResult
    {
        public double[] f;
        public double[] X;
    }

    public class FFTResult
    {
        public double[] f;
        public double[] X;
    }

    public class SpectrogramResult
    {
        public double[] F;
        public double[] T;
        public Complex[][] Y;
        public double[][] P;
    }

    /// <summary>A spindle-like blob in the spectrogram: time columns x1..x2, frequency rows y1..y2.</summary>
    public class Blob
    {
        public int x1, x2, y1, y2;
        public double yc;
        public double intensity;
    }

    public class ConvSTFTResult
    {
        public List<Blob> blobsout;
        public double spindlescore;
        public double[][] s2;
    }

    public class ZeroCrossing
    {
        public int pos;
        public int sign;
    }

    public class HRDetectionResult
    {
        public double BPM;
        public double strength;
    }

    public class HRDetectionResultArray
    {
        public double[] BPM;
        public double[] strength;
    }

    public class HRAndSpo2Results
    {
        public double[] spo2;
        public double[] hr_red;
        public double[] hr_ir;
        public double[] hr_bad;
    }

    /// <summary>One line piece fitted to an EOG epoch.</summary>
    public class SketchSegment
    {
        public int x1, x2;
        public double y1, y2;
        public double angle;
        public double length;
        public SketchSource source;

        public double[] ToArray()
        {
            return new double[] { x1, x2, y1, y2, angle, length, (double)source };
        }
    }

    public class MergeSegmentsResult
    {
        public List<SketchSegment> segments;
        public List<int> sk;
    }

    /// <summary>Eye movement scores of one 30 s epoch.</summary>
    public class TriResult
    {
        public double nblinks, nbadblinks, ndeltas, nbaddeltas, nrems, nbadrems, nsems;
    }

    /// <summary>Eye movement scores, one value per epoch.</summary>
    public class SketcherResults
    {
        public double[] blinks, badblinks, deltas, baddeltas, rems, badrems, sems;
    }

    /// <summary>A whole-night recording (h) and its analysis (l).</summary>
    public class HypRec
    {
        public HypRecSignals h = new HypRecSignals();
        public HypRecAnalysis l = new HypRecAnalysis();
    }

    public class HypRecSignals
    {
        public double[] eegl, eegr;
        public double[] eegl_noa, eegr_noa;
        public double[] eegl_noa_processed1, eegr_noa_processed1;
        public double[] LFadjustments;
        public double[] eegl_emg, eegr_emg;
        public double[] MovementMap;
        public List<SketchSegment>[][] AllSegments;
    }

    public class HypRecAnalysis
    {
        public CorrelationMap eeg_corr;
        public double[][] ag;
    }

    /// <summary>A 64-entry colour map, values 0..1.</summary>
    public class ColorPalette
    {
        public double[] r, g, b;

        public ColorPalette(double[] r, double[] g, double[] b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        /// <summary>A MATLAB colour map by name ("hsv").</summary>
        public ColorPalette(string name) : this(new double[64], new double[64], new double[64])
        {
            if (name != "hsv") throw new ArgumentException("unknown palette " + name);
            for (int i = 0; i < 64; i++)
            {
                double h = 6.0 * i / 64;
                int k = (int)h;
                double f = h - k;
                r[i] = new[] { 1, 1 - f, 0, 0, f, 1 }[k];
                g[i] = new[] { f, 1, 1, 1 - f, 0, 0 }[k];
                b[i] = new[] { 0, 0, f, 1, 1, 1 - f }[k];
            }
        }

        public void multiply(double factor)
        {
            for (int i = 0; i < r.Length; i++)
            {
                r[i] *= factor;
                g[i] *= factor;
                b[i] *= factor;
            }
        }

        /// <summary>64 entries graded from low through mid to high.</summary>
        public static ColorPalette FromColors(System.Drawing.Color low, System.Drawing.Color mid, System.Drawing.Color high)
        {
            var p = new ColorPalette(new double[64], new double[64], new double[64]);
            for (int i = 0; i < 64; i++)
            {
                double t = i / 63.0 * 2;
                var (c1, c2) = t < 1 ? (low, mid) : (mid, high);
                double f = t < 1 ? t : t - 1;
                p.r[i] = (c1.R + f * (c2.R - c1.R)) / 255;
                p.g[i] = (c1.G + f * (c2.G - c1.G)) / 255;
                p.b[i] = (c1.B + f * (c2.B - c1.B)) / 255;
            }
            return p;
        }
    }
}
