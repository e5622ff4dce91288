using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeDex;
using Xunit;

public class JaldeDexTests
{
    const int fs = 256;

    internal static double[] Sine(int n, double f, double amp = 1, double from = 0, double to = double.MaxValue)
    {
        var x = new double[n];
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / fs;
            if (t >= from && t < to) x[i] = amp * Math.Sin(2 * Math.PI * f * t);
        }
        return x;
    }

    static double Rms(double[] x, int from, int to) => Math.Sqrt(x.Skip(from).Take(to - from).Select(v => v * v).Average());

    static double[] Noise(int n, double amp, int seed)
    {
        var r = new Random(seed);
        return Enumerable.Range(0, n).Select(_ => amp * (r.NextDouble() - 0.5)).ToArray();
    }

    [Fact]
    public void SpectrogramPeakRowIsTheSineFrequency()
    {
        var res = FFT.Spectrogram(Sine(fs * 20, 10), FFT.hamming_periodic(512), 256, 512, fs);
        var column = res.P.Select(row => row[5]).ToArray();
        int peak = Array.IndexOf(column, column.Max());
        Assert.Equal(10.0, res.F[peak], 1);
    }

    static double SpindleScore(double[] signal)
    {
        // the viewer's path (SimpleViewer.DrawSTFT)
        var spec = FFT.Spectrogram(Misc.SubtractMean(signal), FFT.hamming_periodic(512), 512 - 16, 512, fs);
        var magnitude = Misc.Abs(spec.Y);
        var padded = Misc.GetBlankMatrix(spec.Y.Length + 32, spec.Y[0].Length);
        for (int i = 0; i < spec.Y.Length; i++)
            for (int j = 0; j < spec.Y[0].Length; j++) padded[i + 16][j] = magnitude[i][j];
        padded = Misc.multiply(Misc.Rotate(padded), 2.5);
        return FFT.ConvSTFT(padded, 310).spindlescore;
    }

    [Fact]
    public void SpindleBurstIsFoundByConvSTFT()
    {
        var background = Misc.add(Sine(fs * 30, 2, 20), Noise(fs * 30, 10, 1));
        var withSpindle = Misc.add(background, Sine(fs * 30, 12, 40, 12, 13.5));
        Assert.True(SpindleScore(withSpindle) > SpindleScore(background));
    }

    static double[] PulseTrain(int n, double bpm, double dc, int jumpAt = int.MaxValue)
    {
        var x = new double[n];
        for (int i = 0; i < n; i++)
        {
            double ph = (i / (double)fs * bpm / 60.0) % 1.0;
            x[i] = dc + 100 * Math.Exp(-Math.Pow((ph - 0.3) / 0.08, 2)) + (i >= jumpAt ? 3000 : 0);
        }
        return x;
    }

    [Fact]
    public void CombFilterFindsTheHeartRateAcrossAStitchedJump()
    {
        var r = JaldeDex.HR.GetHRFromCombFilter(PulseTrain(2560, 60, 5000, jumpAt: 1300));
        Assert.InRange(r.BPM, 57, 64);
        Assert.True(r.strength > 50);
        var env = JaldeDex.HR.GetHREnvelopeFromCombFilter(PulseTrain(2560 * 4, 75, 5000));
        Assert.All(env.BPM, b => Assert.InRange(b, 71, 80));
    }

    [Fact]
    public void KComplexWidthIsMeasuredOnBothSidesOfTheZeroCrossing()
    {
        // a positive wave 120 samples wide, then a negative one 180 wide, crossing zero at 200
        var k = new double[400];
        for (int i = 80; i < 200; i++) k[i] = 100 - Math.Abs(i - 140) * 100.0 / 60;
        for (int i = 200; i < 380; i++) k[i] = -(150 - Math.Abs(i - 290) * 150.0 / 90);
        var w = KComplex.GetRealKComplexWidth(k, 200);
        Assert.InRange(w.leftpeaksize, 90, 150);
        Assert.InRange(w.rightpeaksize, 150, 210);
    }

    [Fact]
    public void GravityVectorGivesHeadAngle()
    {
        var lyingOnBack = XYZ.GetAngleXYZ(0, 0, 4);
        Assert.Equal(180, lyingOnBack.head_top_angle, 3);
        Assert.Equal(-90, lyingOnBack.head_side_angle, 3);
        var onSide = XYZ.GetAngleXYZ(-4, 0, 0);
        Assert.Equal(0, onSide.head_side_angle, 3);
    }

    [Fact]
    public void HeadTurnedOnceShowsOneChangeAndNoneAtTheEnd()
    {
        int n = fs * 40, turn = fs * 20;
        var dy = Enumerable.Range(0, n).Select(i => i < turn ? 0.0 : 4).ToArray();
        var dz = Enumerable.Range(0, n).Select(i => i < turn ? 4.0 : 0).ToArray();
        var changes = XYZ.GetBodyMovements(new double[n], dy, dz).BodyPositionChanges;
        Assert.Equal(90, changes.Max(), 3);
        Assert.All(changes.Skip(21), c => Assert.Equal(0, c, 3));
    }

    [Fact]
    public void EdfWrittenBySelreRexReadsBack()
    {
        var file = Path.GetTempFileName();
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
        try { SelreRex.EDFSave.CreateEDF(file, 0, 65535, "EEG L", "uV", -100, 100, "\u00e9" + new string('p', 100), new DateTime(2026, 1, 2, 3, 4, 5)); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        Assert.Equal(512, new FileInfo(file).Length);
        Assert.StartsWith("Startdate 02-Jan-2026", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 88, 80));
        using (var fs = new FileStream(file, FileMode.Append))
            for (int s = 0; s < 3; s++)
                SelreRex.EDFSave.AppendData(fs, Enumerable.Range(0, 256).Select(i => i * 256).ToArray(), true);
        SelreRex.EDFSave.WriteEDFRecordingTime(file, 3);
        var values = TelnerixEDF.ReadSingleSignal(file);
        Assert.Equal(3 * 256, values.Length);
        Assert.Equal(-100, values[0], 2);
        Assert.Equal(100 * (255 * 256 - 32767.5) / 32767.5, values[255], 2);
    }

    [Fact]
    public void MatFileHoldsHeaderAndDimensions()
    {
        var file = Path.GetTempFileName();
        FileIO.SaveToMatlabFile(new[] { new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 } }, "grid", file);
        var bytes = File.ReadAllBytes(file);
        Assert.StartsWith("MATLAB 5.0 MAT-file", System.Text.Encoding.ASCII.GetString(bytes, 0, 19));
        Assert.Equal("IM", System.Text.Encoding.ASCII.GetString(bytes, 126, 2));
        Assert.Equal(14, BitConverter.ToInt32(bytes, 128)); // miMATRIX
        Assert.Equal(6, bytes[128 + 16]);                     // mxDOUBLE_CLASS
        Assert.Equal(2, BitConverter.ToInt32(bytes, 128 + 32)); // rows
        Assert.Equal(3, BitConverter.ToInt32(bytes, 128 + 36)); // columns
        Assert.Equal(4.0, BitConverter.ToDouble(bytes, 128 + 64 + 8)); // column-major: 1, 4, 2, ...

        var seg = new SketchSegment { x1 = 1, x2 = 9, y1 = 2, y2 = 3, source = SketchSource.Left };
        FileIO.SaveToMatlabFile(new[] { new[] { new List<SketchSegment> { seg }, new List<SketchSegment>() } }, "segs", file);
        bytes = File.ReadAllBytes(file);
        Assert.Equal(1, bytes[128 + 16]); // mxCELL_CLASS

        var pair = new[] { new List<SketchSegment> { seg }, new List<SketchSegment>() };
        FileIO.SaveToMatlabFile(new[] { pair, null, pair }, "segs", file);
        bytes = File.ReadAllBytes(file);
        Assert.Equal(2, BitConverter.ToInt32(bytes, 128 + 36)); // two cells: the null entry is skipped
    }

    [Fact]
    public void MedianFiltersKeepTheirWindowAndSpreadNaN()
    {
        var ramp = Enumerable.Range(0, 20).Select(i => (double)i).ToArray();
        Assert.Equal(ramp.Skip(1).Take(18), Misc.Medfilt1Sliding(ramp, 3).Skip(1).Take(18));
        ramp[10] = double.NaN;
        var med = Misc.Medfilt1(ramp, 3);
        Assert.All(new[] { 9, 10, 11 }, i => Assert.True(double.IsNaN(med[i])));
        Assert.Equal(12, med[12]);
    }

    [Fact]
    public void StretchInterpolatedFillsTheLastSpan()
    {
        Assert.Equal(new double[] { 1, 2, 2, 2 }, Misc.StretchInterpolated(new double[] { 1, 2 }, 4));
    }

    [Fact]
    public void PeakFitAndValleyOfABumpAboveZero()
    {
        var bump = Enumerable.Range(0, 100).Select(i => 1 + 10 * Math.Exp(-Math.Pow((i - 50) / 5.0, 2))).ToArray();
        Assert.InRange(Misc.FitPeaks(bump).peak.peakHeight, 10, 11.01);
        var fall = Enumerable.Range(0, 400).Select(i => i < 200 ? 100 * Math.Pow(1 - i / 200.0, 2) : 0.01 * Math.Sin(i)).ToArray();
        Assert.InRange(Misc.FindPeakValley(fall, 0), 150, 210);
    }

    [Fact]
    public void FftPadsToNfftAndIstftInvertsAShorterWindow()
    {
        Assert.Equal(8, FFT.fft(FFT.ToComplex(new double[] { 1, 1, 1, 1 }), 8).Length);
        var x = Sine(fs * 8, 5);
        var st = FFT.stft(x, 256, 64, 256, fs);
        var back = FFT.istft(st.stft, 64, 256, fs).x;
        Assert.InRange(Rms(Misc.subtract(back.Take(x.Length).ToArray(), x), 512, 1536), 0, 0.05);
    }

    [Fact]
    public void CorrelationWaveZeroesAWindowOfMostlyNaN()
    {
        var a = Sine(fs * 10, 3);
        var b = Misc.multiply(a, 0.5);
        for (int i = 520; i < 720; i++) a[i] = double.NaN;
        var r = Correlation.CorrelationWave(a, b, 256, 128);
        Assert.Equal(0, r[5]);
        Assert.True(r[1] > 0);
    }

    [Fact]
    public void AirMaxSpectrogramRowsAreAllFilled()
    {
        var rows = FFT.Ann_CreateSpectro_AirMax(Sine(fs * 60, 2), 128, 25, 20, 0, fs * 60, 1, 0);
        Assert.All(rows, row => Assert.Equal(20, row.Length));
    }

    [Fact]
    public void FilterBankPassesItsBandAndStopsTheRest()
    {
        int n = fs * 20;
        var bp = FilterBuilder.BPF_0_5to30_0();
        Assert.InRange(Rms(FilterBuilder.ProcessZeroPhase(bp, Sine(n, 10)), fs, n - fs), 0.68, 0.75);
        Assert.True(Rms(FilterBuilder.ProcessZeroPhase(bp, Sine(n, 80)), 3 * fs, n - 3 * fs) < 0.02);
        var notch = FilterBuilder.BSF_48to52();
        Assert.True(Rms(FilterBuilder.ProcessZeroPhase(notch, Sine(n, 50)), fs, n - fs) < 0.02);
        Assert.InRange(Rms(FilterBuilder.ProcessZeroPhase(notch, Sine(n, 20)), fs, n - fs), 0.68, 0.73);
        Assert.True(Rms(FilterBuilder.ProcessZeroPhase(FilterBuilder.LPF_8(), Sine(n, 40)), fs, n - fs) < 0.02);
        Assert.InRange(Rms(FilterBuilder.ProcessZeroPhase(FilterBuilder.HPF_0_2(), Misc.add(Sine(n, 5), Enumerable.Repeat(100.0, n).ToArray())), fs, n - fs), 0.68, 0.75);
        Assert.Empty(FilterBuilder.ProcessZeroPhase(bp, new double[0]));
    }

    [Fact]
    public void BandPassGainAtItsCentreIsOne()
    {
        double centre = Math.Atan(Math.Sqrt(Math.Tan(Math.PI * 0.5 / fs) * Math.Tan(Math.PI * 30 / fs))) * fs / Math.PI;
        int n = fs * 60;
        var y = FilterBuilder.Process(FilterBuilder.BPF_0_5to30_0(), Sine(n, centre));
        Assert.InRange(Rms(y, fs * 20, n) * Math.Sqrt(2), 0.995, 1.005);
    }

    [Fact]
    public void SmoothAndCausalFilterKeepTheirTiming()
    {
        var step = new double[50];
        for (int i = 25; i < 50; i++) step[i] = 1;
        var causal = FilterBuilder.Process(FilterBuilder.SmoothingFilter(5), step);
        Assert.Equal(0.2, causal[25], 9);
        Assert.Equal(1.0, causal[29], 9);
        var centred = Misc.Smooth(step, 5);
        Assert.Equal(0.6, centred[25], 9);
        Assert.Equal(0.4, centred[24], 9);
    }

    [Fact]
    public void AsciiAndGZipRoundTrip()
    {
        var data = new[] { 1.5, -2.25, 1e-3 };
        var file = Path.GetTempFileName();
        FileIO.SaveToASCII(data, file);
        Assert.Equal(data, FileIO.LoadFromASCII(file));
        FileIO.SaveToGZip(data, file);
        using var gz = new System.IO.Compression.GZipStream(File.OpenRead(file), System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal(data.Select(v => (float)v), (float[])new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(gz));
    }
    [Fact]
    public void OpposedEyeMovementsCorrelateNegatively()
    {
        var eog = Misc.add(Sine(fs * 4, 0.7, 80), Noise(fs * 4, 5, 3));
        Assert.True(Bubbler.BubbleCorrelationEnvelope(eog, Misc.multiply(eog, -1)).corr < -0.9);
        Assert.True(Bubbler.BubbleCorrelationEnvelope(eog, eog).corr > 0.9);
        var alpha = Sine(300, 10.24, 50);
        var turned = alpha.Select((v, t) => t < 150 ? -v : v).ToArray();
        Assert.Equal(155, Bubbler.BubbleCorrelationEnvelope(alpha, turned).epos);
    }

    [Fact]
    public void FlatEpochIsAnArtifact()
    {
        var eeg = Misc.add(Sine(7680 * 2, 10, 40), new double[7680 * 2]);
        for (int i = 7680; i < eeg.Length; i++) eeg[i] = 0.5;
        Assert.Equal(new double[] { 0, 1 }, Artifacts.DetectFlatSignal(eeg));
    }

    [Fact]
    public void SegmentsAndExtremaOfArrays()
    {
        var runs = Misc.GetNonZeroSegments(new double[] { 0, 1, 1, 0, 0, 1, 1, 1, 0 }, 3);
        var run = Assert.Single(runs.nzs);
        Assert.Equal((5, 7), (run.startpos, run.endpos));
        var ci = Misc.GetSignalMaxCI(new double[] { 3, 9, 2 });
        Assert.Equal((1, 9.0), (ci.I, ci.C));
        var empty = Misc.GetSignalMinCI(new double[0]);
        Assert.Equal(-1, empty.I);
        Assert.True(double.IsNaN(empty.C));
    }
}
