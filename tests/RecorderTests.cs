extern alias TellaTiaAsm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TellaTiaAsm::TellaTia;
using Xunit;
using Rex = TellaTiaAsm::SelreRex;

[Collection("server")]
public class RecorderTests
{
    readonly ServerFixture server;
    public RecorderTests(ServerFixture server) { this.server = server; }

    static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "rec" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static void WaitFor(Func<bool> condition, int ms = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!condition() && DateTime.Now < end) Thread.Sleep(50);
        Assert.True(condition());
    }

    Recorder Dial()
    {
        var rec = new Recorder(true);
        long before = rec.totalsamples;
        rec.DialIP("127.0.0.1", server.Port);
        WaitFor(() => rec.totalsamples > before + 256);
        return rec;
    }

    static string Label(string edf) => Encoding.ASCII.GetString(File.ReadAllBytes(edf), 256, 16).Trim();

    [Fact]
    public void RecordingTheServerStreamWritesNineteenEdfFiles()
    {
        var rec = Dial();
        string folder = NewFolder();
        rec.StartRecording(folder, "P1" + new string('x', 98)); // longer than the 80 characters of its field
        WaitFor(() => rec.totalsamples >= 1400);
        rec.StopRecording();
        rec.StopListener();

        var files = Directory.GetFiles(folder, "*.edf");
        Assert.Equal(19, files.Length);
        foreach (var file in files)
        {
            var edf = new EDF.EDFFile();
            edf.readFile(file);
            Assert.Equal(Path.GetFileNameWithoutExtension(file), Label(file));
            Assert.Equal(5, edf.Header.NumberOfDataRecords);
            Assert.Equal(256, edf.Header.Signals[0].NumberOfSamplesPerDataRecord);
            Assert.Equal(512 + 5 * 512, new FileInfo(file).Length);
        }
        Assert.Equal(4, File.ReadAllLines(Path.Combine(folder, "zmaxsync.txt")).Length);

        string copy = NewFolder();
        rec.SaveCopy(copy);
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "EEG L.edf")), File.ReadAllBytes(Path.Combine(copy, "EEG L.edf")));
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "zmaxsync.txt")), File.ReadAllText(Path.Combine(copy, "zmaxsync.txt")));
    }

    [Fact]
    public void HeadbandCommandIsAcknowledgedThroughItsCallback()
    {
        var rec = Dial();
        var acked = new ManualResetEventSlim();
        var ackEvent = new ManualResetEventSlim();
        rec.AckReceived += o => ackEvent.Set();
        rec.rmc.LiveMode_Vibrate(2, (isAck, reply, dbg) => { if (isAck) acked.Set(); });
        Assert.True(acked.Wait(5000));
        Assert.True(ackEvent.Wait(1000));
        rec.StopListener();
    }

    [Fact]
    public void ReplayOfAFolderGivesItsSecondsAndEpochs()
    {
        string folder = NewFolder();
        foreach (var name in new[] { "EEG L", "EEG R", "dX", "dY", "dZ", "NASAL L", "NASAL R" })
        {
            string file = Path.Combine(folder, name + ".edf");
            Rex.EDFSave.CreateEDF(file, 0, 1024, name, "none", 0, 1024, "P1", DateTime.Now);
            using (var fs = new FileStream(file, FileMode.Append))
                Rex.EDFSave.AppendData(fs, Enumerable.Range(0, 65 * 256).Select(i => 512 + (i / 128 % 2) * 100).ToArray(), false);
            Rex.EDFSave.WriteEDFRecordingTime(file, 65);
        }
        var rec = new Recorder(true);
        var seconds = new List<double>();
        var epochs = new List<int>();
        rec.NewSecondReceived += (s, dx, dy, dz, nl, nr) => seconds.Add(nl);
        rec.NewEpochReceived += e => epochs.Add(e.epochN);
        rec.ReadFile(folder);
        string copy = NewFolder();
        rec.SaveCopy(copy);
        Assert.Equal("65", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(copy, "EEG L.edf")), 236, 8).Trim());
        Assert.Equal(65, seconds.Count);
        Assert.All(seconds, range => Assert.Equal(100, range, 6));
        Assert.Equal(new[] { 1, 2 }, epochs);
    }

    static byte[] SdPacket(int i)
    {
        var p = new byte[16];
        p[0] = (byte)(i % 252);
        p[1] = 0x01; // EEG R: 256 digital steps above zero
        return p;
    }

    static readonly byte[] Packets = Enumerable.Range(0, 2560).SelectMany(SdPacket).ToArray();

    static byte[] WithHeader(byte[] packets)
    {
        var header = new byte[512];
        Encoding.ASCII.GetBytes("TELNE").CopyTo(header, 0);
        header[5] = 1;
        header[9] = 41; // 41 blocks of 512 bytes with this one: 1280 packets
        return header.Concat(packets).ToArray();
    }

    static string Convert(byte[] dump, Recorder rec = null)
    {
        string src = Path.Combine(NewFolder(), "card.dat"), dest = NewFolder();
        File.WriteAllBytes(src, dump);
        rec = rec ?? new Recorder(true);
        var done = new ManualResetEventSlim();
        rec.SDConversionProgress += p => { if ((double)p == 100.0) done.Set(); };
        rec.ConvertSDFile(src, dest, new DateTime(2026, 1, 2));
        Assert.True(done.Wait(20000));
        return dest;
    }

    [Fact]
    public void SdCardDumpConvertsUpToItsHeaderLengthOrToTheEndOfTheFile()
    {
        string plain = Convert(Packets);
        var edf = new EDF.EDFFile();
        edf.readFile(Path.Combine(plain, "EEG R.edf"));
        Assert.Equal(10, edf.Header.NumberOfDataRecords);
        Assert.All(edf.retrieveSignalSampleValues(edf.Header.Signals[0]), v => Assert.Equal(256 * 988.0 / 16384, v, 3));
        Assert.Equal(new DateTime(2026, 1, 2), File.GetLastWriteTime(Path.Combine(plain, "EEG R.edf")));

        string withHeader = Convert(WithHeader(Packets));
        edf.readFile(Path.Combine(withHeader, "EEG R.edf"));
        Assert.Equal(5, edf.Header.NumberOfDataRecords);
    }

    [Fact]
    public void ConversionAfterARecordingWhileTheStreamGoesOn()
    {
        var rec = Dial();
        rec.StartRecording(NewFolder(), "P1");
        WaitFor(() => rec.totalsamples >= 600);
        rec.StopRecording();
        var edf = new EDF.EDFFile();
        edf.readFile(Path.Combine(Convert(WithHeader(Packets), rec), "EEG R.edf"));
        Assert.Equal(5, edf.Header.NumberOfDataRecords);
        Assert.All(edf.retrieveSignalSampleValues(edf.Header.Signals[0]), v => Assert.Equal(256 * 988.0 / 16384, v, 3));
        rec.StopListener();
    }

    [Fact]
    public void SdRecordingIdlesTheHeadbandAndIsGivenASlot()
    {
        var rec = Dial();
        string slot = null;
        var beginAcked = new ManualResetEventSlim();
        rec.ReceivedSlotN += o =>
        {
            slot = (string)o;
            rec.AckReceived += a => beginAcked.Set();
            rec.AcceptSlotN(true);
        };
        try
        {
            rec.StartSDRecording();
            WaitFor(() => slot != null, 15000);
            Assert.Matches("^[0-9]{2}$", slot);
            Assert.True(beginAcked.Wait(5000));
        }
        finally
        {
            long before = rec.totalsamples;
            rec.rmc.IdleMode_StartRFAcquisition();
            WaitFor(() => rec.totalsamples > before + 256);
            rec.StopListener();
        }
    }

    [Fact]
    public void SlotAcknowledgedWithoutBytesIsReportedAsUnknown()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var client = new Rex.AsyncClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var rmc = new Rex.RetriableMessageClient();
        rmc.SetClientObject(client);
        var connected = new ManualResetEventSlim();
        client.Connected += a => { connected.Set(); a.Receive(); };
        client.MessageReceived += (a, msg) => a.Receive();
        string error = null;
        Rex.RetriableMessageClient.SlotResultHandler handler = (ok, err, slot) => error = err;
        Rex.RetriableMessageClient.ReceivedSlotResult += handler;
        try
        {
            client.StartClient();
            using var peer = listener.AcceptTcpClient();
            Assert.True(connected.Wait(5000));
            rmc.IdleMode_GetSlot();
            string id = new StreamReader(peer.GetStream()).ReadLine().Split(' ')[2];
            var ack = Encoding.ASCII.GetBytes("IDLEMODE_ACKBYTES " + id + "\r\n");
            peer.GetStream().Write(ack, 0, ack.Length);
            WaitFor(() => error != null, 5000);
            Assert.Equal("UNKNOWN", error);
        }
        finally
        {
            Rex.RetriableMessageClient.ReceivedSlotResult -= handler;
            client.StopClient();
            listener.Stop();
        }
    }

    [Fact]
    public void TypedPathMistakesAreAnsweredAndTheHostReadsOn()
    {
        string missing = Path.Combine(NewFolder(), "missing");
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        Console.SetIn(new StringReader("record " + missing + " P1\nconvert " + missing + ".dat " + NewFolder() + "\nvibrate 300\ncopy " + missing + "\nquit\n"));
        Console.SetOut(output);
        try { TellaTiaAsm::TellaTia.Program.Main(new string[0]); }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        Assert.Contains("record: no folder " + missing, output.ToString());
        Assert.Contains("convert: no file " + missing + ".dat", output.ToString());
        Assert.Contains("usage: see README", output.ToString());
        Assert.False(Directory.Exists(missing));
    }
}

public class AsyncClientTests
{
    [Fact]
    public void LineSentInThreeReadsArrivesWhole()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var client = new Rex.AsyncClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var received = new StringBuilder();
        client.MessageReceived += (a, msg) => { lock (received) received.Append(msg); a.Receive(); };
        client.Connected += a => a.Receive();
        client.StartClient();
        using (var server = listener.AcceptTcpClient())
            foreach (var chunk in new[] { "JPG AAAA", "BBBB", "CCCC\r\nTEMPHUM 1,2\r\n" })
            {
                server.GetStream().Write(Encoding.ASCII.GetBytes(chunk), 0, chunk.Length);
                Thread.Sleep(300);
            }
        client.StopClient();
        listener.Stop();
        var lines = received.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "JPG AAAABBBBCCCC", "TEMPHUM 1,2" }, lines);
    }
}

public class OnlineMathTests
{
    const int N = OnlineMath.epochSamples;
    readonly Random random = new Random(1);
    readonly Recorder rec = new Recorder(true);
    readonly List<EpochData> epochs = new List<EpochData>();

    public OnlineMathTests() { rec.NewEpochReceived += e => epochs.Add(e); }

    double Noise() => (random.NextDouble() - 0.5) * 20;
    static double Sine(int i, double hz, double uv) => uv * Math.Sin(2 * Math.PI * hz * i / OnlineMath.fs);
    // A one-second eye movement every five seconds: left and right move in opposite directions.
    static double Eyes(int i) => i / OnlineMath.fs % 5 == 0 ? Sine(i, 0.5, 100) : 0;

    EpochData Feed(Func<int, double> both, Func<int, double> eyes = null, bool moving = false)
    {
        for (int i = 0; i < N; i++)
        {
            double e = eyes == null ? 0 : eyes(i);
            double x = moving ? (i / OnlineMath.fs % 2) * 0.5 : 0;
            rec.om.DataIn(both(i) - e + Noise(), both(i) + e + Noise(), x, 0, 1, 0, 0, 0);
        }
        return epochs.Last();
    }

    Func<int, double> Alpha => i => Sine(i, 8, 10);
    Func<int, double> Spindle => i => Sine(i, 8, 10) + Sine(i, 13, 20);
    Func<int, double> SlowWaves => i => Sine(i, 1, 75);

    [Fact]
    public void NightModeFindsRemWithEyeMovementsWithoutSpindlesOrMovement()
    {
        Assert.False(Feed(Alpha, Eyes).isREM);
        Assert.Equal(1, epochs[0].epochN);
        Assert.Equal(N, epochs[0].e_eegl.Length);

        Assert.True(rec.StartRealTimeMode(new LDSettings { mode = "NIGHT" }));
        var rem = Feed(Alpha, Eyes);
        Assert.True(rem.isREM);
        Assert.True(rem.stimulationSent);
        Assert.False(Feed(Alpha).isREM);
        var nrem = Feed(Spindle, Eyes);
        Assert.True(nrem.NREMPeak);
        Assert.False(nrem.isREM);
        Assert.False(Feed(Alpha, Eyes, moving: true).isREM);

        rec.StopRealTimeMode();
        Assert.False(Feed(Alpha, Eyes).isREM);
    }

    [Fact]
    public void NapModeMatchesTheNightsRemPeaksAfterItsMinimumEpochs()
    {
        rec.StartRealTimeMode(new LDSettings { mode = "NIGHT" });
        Feed(Alpha, Eyes);
        string peaks = Path.GetTempFileName();
        Assert.True(rec.WriteREMReferencePeaks(peaks) > 0);

        Assert.False(rec.StartRealTimeMode(new LDSettings { mode = "NAP", peaksFileName = peaks + ".missing" }));
        Assert.True(rec.StartRealTimeMode(new LDSettings { mode = "NAP", peaksFileName = peaks }));
        Assert.True(Feed(Alpha).isREM);
        Assert.False(Feed(i => 0).isREM);

        rec.StartRealTimeMode(new LDSettings { mode = "NAP", peaksFileName = peaks, onlyStimAfterMins = 100 });
        Assert.False(Feed(Alpha).isREM);
    }

    [Fact]
    public void SwsProfileSortsSlowWaveEpochsFromOthers()
    {
        var noise = Enumerable.Range(0, N).Select(i => Noise()).ToArray();
        double[] Profile(Func<int, double> f) => OnlineMath.LogSpectrum(noise.Select((v, i) => v + f(i)).ToArray()).Take(80).ToArray();
        var profile = new JaldeDex.SWSProfile { threshold1 = 0.5, threshold2 = 0.05 };
        profile.sws_profiles.Add(Profile(SlowWaves));
        profile.nsws_profiles.Add(Profile(Alpha));

        Assert.Equal(-1, Feed(SlowWaves).SWSProfileResult);
        rec.StartRealTimeMode(new LDSettings { detectSWS = true, swsProfile = profile });
        var sws = Feed(SlowWaves);
        Assert.Equal(1, sws.SWSProfileResult);
        Assert.True(sws.SWSProfileConfidence);
        Assert.Equal(0, Feed(Alpha).SWSProfileResult);
    }
}
