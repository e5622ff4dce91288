using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrabeZa;
using MonoLibUsb;
using Xunit;

/// <summary>The TalraZo server started by its own Main, on the stand-in dongle, until the fixture closes its standard input.</summary>
public class ServerFixture : IDisposable
{
    public readonly int Port = TestPorts.Free();
    readonly Thread main;
    readonly StreamWriter stdin;

    public ServerFixture()
    {
        var options = new TalraZoOptions { TCP_SOCKET_PORT = Port, NO_LOG = 1, CLIENT_WRITE_LATENCY = 5, LOCAL_IP_PROBE_ADDRESS = "127.0.0.1" };
        using (var f = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalraZo.xml")))
            new System.Xml.Serialization.XmlSerializer(typeof(TalraZoOptions)).Serialize(f, options);
        var pipe = new System.IO.Pipes.AnonymousPipeServerStream();
        stdin = new StreamWriter(pipe);
        Console.SetIn(new StreamReader(new System.IO.Pipes.AnonymousPipeClientStream(pipe.GetClientHandleAsString())));
        main = new Thread(() => typeof(BrabeZa.TalraZo).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
        main.Start();
        for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
    }

    public bool Listening()
    {
        try { using (new TcpClient("127.0.0.1", Port)) return true; } catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        stdin.Dispose();
        main.Join(10000);
    }
}

public class ServerClient : IDisposable
{
    readonly TcpClient tcp;
    readonly StreamReader reader;
    readonly StreamWriter writer;
    public readonly string Greeting;

    public ServerClient(int port)
    {
        tcp = new TcpClient("127.0.0.1", port);
        tcp.ReceiveTimeout = 5000;
        reader = new StreamReader(tcp.GetStream());
        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        Greeting = reader.ReadLine();
    }

    public void Send(string line) => writer.Write(line + "\r\n");

    public void Authenticate() => Send(Hello(Greeting));

    public static string Hello(string greeting)
    {
        double r = double.Parse(greeting.Substring(greeting.LastIndexOf('.') + 1));
        return "HELLO " + (int)Math.Abs(Math.Tan((r - 80224) * r) * r);
    }

    /// <summary>Lines read until one matches or the time runs out.</summary>
    public List<string> ReadUntil(Func<string, bool> stop, int ms = 5000)
    {
        var lines = new List<string>();
        var end = DateTime.Now.AddMilliseconds(ms);
        try
        {
            while (DateTime.Now < end)
            {
                var l = reader.ReadLine();
                if (l == null) break;
                lines.Add(l);
                if (stop(l)) break;
            }
        }
        catch (IOException) { }
        return lines;
    }

    public static int Bytes(string dline) => dline.Substring(dline.IndexOf('.') + 1).Split('-').Length;

    public void Dispose() => tcp.Close();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

[Collection("server")]
public class ServerTests
{
    readonly ServerFixture server;
    public ServerTests(ServerFixture server) { this.server = server; }

    [Fact]
    public void AnsweredClientGetsDataLinesAndUnansweredNone()
    {
        using var silent = new ServerClient(server.Port);
        using var client = new ServerClient(server.Port);
        Assert.StartsWith("TalraZo v", client.Greeting);
        client.Authenticate();
        var data = client.ReadUntil(l => l.StartsWith("D")).Last();
        Assert.StartsWith("D01.", data);
        Assert.Equal(42, ServerClient.Bytes(data));
        var unanswered = System.Threading.Tasks.Task.Run(() => silent.ReadUntil(l => l.StartsWith("D")));
        Assert.False(unanswered.Wait(1500) && unanswered.Result.Any(l => l.StartsWith("D")));
    }

    [Fact]
    public void GapInTheCounterGivesReconstructedAndInterpolatedLines()
    {
        using var client = new ServerClient(server.Port);
        client.Authenticate();
        client.ReadUntil(l => l.StartsWith("D01."));
        MonoUsbApi.SkipPackets = 10;
        var lines = client.ReadUntil(l => false, 1500);
        var gap = lines.Where(l => l.StartsWith("D01.0A") || l.StartsWith("D01.0B")).ToList();
        Assert.Equal(11, gap.Count);
        Assert.All(gap, l => Assert.Equal(42, ServerClient.Bytes(l)));
        Assert.Equal(4, gap.Count(l => l.Substring(4, 2) == "0B"));
        Assert.Equal(7, gap.Count(l => l.Substring(4, 2) == "0A"));
    }

    [Fact]
    public void IdleModeSendIsTriedSentAndAcknowledgedOrRefused()
    {
        using var client = new ServerClient(server.Port);
        client.Authenticate();
        client.Send("IDLEMODE_SENDBYTES 3 7 500 1 0A-0B-0C");
        var lines = client.ReadUntil(l => l.StartsWith("IDLEMODE_ACKBYTES"));
        Assert.Contains("IDLEMODE_TRYSENDBYTES 7 2", lines);
        Assert.Equal("IDLEMODE_ACKBYTES 7 0A-0B-0C", lines.Last());

        client.Send("IDLEMODE_SENDBYTES 0 8 100 1 01");
        Assert.Equal("IDLEMODE_NACKBYTES 8", client.ReadUntil(l => l.StartsWith("IDLEMODE_NACKBYTES")).Last());
        client.Send("IDLEMODE_SENDBYTES 2 9 500 1 02");
        Assert.StartsWith("IDLEMODE_ACKBYTES 9", client.ReadUntil(l => l.StartsWith("IDLEMODE_ACKBYTES")).Last());
    }

    [Fact]
    public void TimingClientGrantedLaterGetsTimeLinesNotData()
    {
        using var timing = new ServerClient(server.Port);
        using var other = new ServerClient(server.Port);
        other.Authenticate();
        timing.Send("TIMING");
        Thread.Sleep(300);
        MonoUsbApi.DongleVersion = 6;
        try
        {
            Thread.Sleep(300);
            other.Send("STARTREC");
            var lines = timing.ReadUntil(l => l.StartsWith("TIME "), 6000);
            Assert.Contains("STARTREC", lines);
            Assert.StartsWith("TIME ", lines.Last());
            Assert.DoesNotContain(lines, l => l.StartsWith("D"));
            other.Send("STOPREC");
        }
        finally { MonoUsbApi.DongleVersion = 0xFF; }
    }

    [Fact]
    public void UploaderModeNeuroServerFeedAndStop()
    {
        using var vendor = new VendorServer(TestPorts.Free());
        var proxy = WebRequest.DefaultWebProxy;
        WebRequest.DefaultWebProxy = new WebProxy(vendor.ProxyAddress);
        var link = new USBHIDLink("04D8", "003F", true);
        var options = new TalraZoOptions { TCP_SOCKET_PORT = TestPorts.Free(), NO_LOG = 1, CLIENT_WRITE_LATENCY = 5, LOCAL_IP_PROBE_ADDRESS = "127.0.0.1", UPLOADER_USERNAME = "user", UPLOADER_PASSWORD = "secret" };
        var talrazo = new BrabeZa.TalraZo(link, options);
        try
        {
            Assert.Equal(ServerError.NONE, talrazo.LastError);
            Assert.True(talrazo.StartServer());

            var ns = new TcpListener(IPAddress.Loopback, 0);
            ns.Start();
            Assert.True(talrazo.AddOutboundSocket("127.0.0.1", ((IPEndPoint)ns.LocalEndpoint).Port, true));
            using (var peer = ns.AcceptTcpClient())
            {
                var reader = new StreamReader(peer.GetStream());
                var lines = Enumerable.Range(0, 6).Select(_ => reader.ReadLine()).ToList();
                Assert.Contains("eeg", lines);
                var header = lines.Single(l => l.StartsWith("setheader "));
                Assert.StartsWith("setheader 0 ", header);
                Assert.Equal(3 * 256, header.Length - "setheader ".Length);
                Assert.Matches(@"^! \d+ 2 \d+ \d+$", lines.Last());
            }
            ns.Stop();

            for (int i = 0; i < 30 && vendor.Uploads.Count == 0; i++) Thread.Sleep(100);
            Assert.Matches("^[0-9A-F]{2}(-[0-9A-F]{2}){41}$", vendor.Uploads[0].Split('\n')[0]);
        }
        finally
        {
            talrazo.StopServer();
            WebRequest.DefaultWebProxy = proxy;
        }
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", options.TCP_SOCKET_PORT));

        var refused = new BrabeZa.TalraZo(link, new TalraZoOptions { TCP_SOCKET_PORT = TestPorts.Free(), NO_LOG = 1, CLIENT_WRITE_LATENCY = 5, LOCAL_IP_PROBE_ADDRESS = "127.0.0.1", UPLOADER_USERNAME = "user" });
        Assert.Equal(ServerError.UPLOADER_AUTH, refused.LastError);
        refused.StopServer(); // its link reads the shared stand-in dongle until it stops
    }

    [Fact]
    public void WebsocketClientsFramesAreReadAndItGetsFramedLines()
    {
        using var tcp = new TcpClient("127.0.0.1", server.Port);
        tcp.ReceiveTimeout = 5000;
        var stream = tcp.GetStream();
        string ReadTo(string end)
        {
            var text = new System.Text.StringBuilder();
            while (!text.ToString().EndsWith(end)) text.Append((char)stream.ReadByte());
            return text.ToString();
        }
        var greeting = ReadTo("\n").Trim();
        var upgrade = System.Text.Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nUpgrade: websocket\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
        stream.Write(upgrade, 0, upgrade.Length);
        Assert.Contains("101 Switching Protocols", ReadTo("\r\n\r\n"));

        var hello = System.Text.Encoding.ASCII.GetBytes(ServerClient.Hello(greeting) + "\r\n");
        var mask = new byte[] { 1, 2, 3, 4 };
        IEnumerable<byte> Frame(IEnumerable<byte> payload) =>
            new byte[] { 0x81, (byte)(0x80 + payload.Count()) }.Concat(mask).Concat(payload.Select((b, i) => (byte)(b ^ mask[i % 4])));
        var twoFrames = Frame(hello.Take(4)).Concat(Frame(hello.Skip(4))).ToArray();
        stream.Write(twoFrames, 0, twoFrames.Length);

        string payloadText = "";
        for (int i = 0; i < 50 && !payloadText.Contains("D01."); i++)
        {
            Assert.Equal(0x81, stream.ReadByte());
            int len = stream.ReadByte();
            if (len == 126) len = (stream.ReadByte() << 8) + stream.ReadByte();
            var payload = new byte[len];
            for (int got = 0; got < len; ) got += stream.Read(payload, got, len - got);
            payloadText = System.Text.Encoding.ASCII.GetString(payload);
        }
        Assert.Contains("D01.", payloadText);
    }

    [Fact]
    public void AsyncReadStartsAgainAfterAStop()
    {
        var link = new USBHIDLink("04D8", "003F", true);
        link.connectIfPresent();
        int packets = 0;
        link.usbHandler += (code, data) => { if (code == (int)USBHIDLink.USBEvent.TIMED_ASYNC_PACKET_RECEIVED) Interlocked.Increment(ref packets); };
        link.BeginAsyncRead();
        for (int i = 0; i < 50 && packets == 0; i++) Thread.Sleep(20);
        link.StopAsyncRead();
        Thread.Sleep(100);
        packets = 0;
        link.BeginAsyncRead();
        Thread.Sleep(500);
        link.StopAsyncRead();
        link.destroy();
        Assert.True(packets > 0);
    }

    [Fact]
    public void OlderUnpackerTakesAThirtyBytePacket()
    {
        var unpacked = new SelreRex.PacketUnpacker().UnpackBuffer_previous(new byte[30]);
        Assert.NotEmpty(unpacked);
    }

    [Fact]
    public void ByeClosesTheConnection()
    {
        using var client = new ServerClient(server.Port);
        client.Send("BYE");
        var lines = client.ReadUntil(l => false, 3000);
        Assert.True(lines.Count < 5);
    }
}
