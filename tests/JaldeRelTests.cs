using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[Collection("console")]
public class JaldeRelTests
{
    static string Run(string[] args, out int code)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { code = (int)typeof(JaldeRel.ConsoleHelper).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    // a pulse train at 50 Hz made by repeating one beat of PpgProcessor's own template (46 samples: 65.2 bpm)
    static string WriteRecording(int packets, int cutBytes = 0, int skipPacket = -1, long start = 1700000000L)
    {
        var kbase = (double[])typeof(PpgProcessor).GetField("KBase", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var beat = kbase.Skip(10).Take(46).ToArray();
        var file = Path.GetTempFileName();
        using (var bw = new BinaryWriter(File.Create(file)))
        {
            bw.Write(1); bw.Write(start); bw.Write(60);
            bw.Write(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 1, 2, 3, 4 });
            bw.Write(28);
            int k = 0;
            for (int p = 0; p < packets; p++)
            {
                var ir = new long[4]; var red = new long[4];
                for (int i = 0; i < 4; i++, k++)
                {
                    ir[i] = 100000 + (long)(2000 * beat[k % beat.Length]);
                    red[i] = 80000 + (long)(1000 * beat[k % beat.Length]);
                }
                if (p == skipPacket) continue;
                bw.Write(p);
                for (int i = 0; i < 11; i++) bw.Write(0.5 * i);
                foreach (var v in ir) bw.Write(v);
                foreach (var v in red) bw.Write(v);
            }
        }
        if (cutBytes > 0)
            using (var fs = File.OpenWrite(file)) fs.SetLength(fs.Length - cutBytes);
        return file;
    }

    [Fact]
    public void MainPrintsBeatsAndBpmOfTheRecording()
    {
        var file = WriteRecording(1500, skipPacket: 100); // 120 s at 12.5 packets/s
        var output = Run(new[] { file }, out int code);
        Assert.Equal(0, code);
        Assert.Contains("DEADBEEF01020304", output);
        Assert.Contains("recording start 2023-11-14 23:13:20 (UTC+1)", output);
        Assert.Contains("packets lost: 1", output);
        int beats = int.Parse(output.Split(new[] { "beats: " }, StringSplitOptions.None)[1].Split('\n')[0]);
        Assert.InRange(beats, 125, 134);
        double bpm = double.Parse(output.Split(new[] { "mean BPM: " }, StringSplitOptions.None)[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(bpm, 63, 67);
    }

    [Fact]
    public void MainReportsCutShortFileAndUsage()
    {
        var output = Run(new[] { WriteRecording(50, cutBytes: 10) }, out int code);
        Assert.NotEqual(0, code);
        Assert.Contains("cannot read", output);
        output = Run(new[] { WriteRecording(50, start: long.MaxValue) }, out code);
        Assert.NotEqual(0, code);
        Assert.Contains("cannot read", output);
        output = Run(new string[0], out code);
        Assert.NotEqual(0, code);
        Assert.Contains("usage", output);
    }
}

public class PpgProcessorTests
{
    [Fact]
    public void TooFewBeatsGiveNaNSeries()
    {
        var flat = new double[500];
        var r = PpgProcessor.Process(flat, flat);
        Assert.Empty(r.PeakLocs);
        Assert.All(r.BpmFull, v => Assert.True(double.IsNaN(v)));
        Assert.All(r.Spo2Full, v => Assert.True(double.IsNaN(v)));
    }

    [Fact]
    public void SmoothOfWidthFourAveragesThreeSamples()
    {
        var smooth = typeof(PpgProcessor).GetMethod("Smooth", BindingFlags.NonPublic | BindingFlags.Static);
        var impulse = new double[11];
        impulse[5] = 3;
        var o = (double[])smooth.Invoke(null, new object[] { impulse, 4 });
        Assert.Equal(new double[] { 0, 0, 0, 0, 1, 1, 1, 0, 0, 0, 0 }, o);
    }

    [Fact]
    public void UnequalLengthsThrow()
    {
        Assert.Throws<ArgumentException>(() => PpgProcessor.Process(new double[100], new double[99]));
    }
}
