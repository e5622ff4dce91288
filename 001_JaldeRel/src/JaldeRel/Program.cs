/*
 * Reads one binary recording, given as the only command-line argument, and prints a short summary
 * of it. Read checks the fixed 28-byte header and the packet area, then decodes each 156-byte
 * packet in order. It appends every packet's channels to the shared Samples lists and records gaps
 * in the packet numbering. Main sets the console palette, calls Read and reports the device and
 * start time, then passes the Red and IR lists to PpgProcessor.Process. It prints beat count and
 * NaN-free means, and returns 0, 1 or 2 as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace JaldeRel
{
    internal static class ConsoleHelper
    {
        /// <summary>
        /// -11 is the Win32 STD_OUTPUT_HANDLE value that GetStdHandle takes to return the console's
        /// output buffer handle.
        /// </summary>
        private const int STD_OUTPUT_HANDLE = -11;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [StructLayout(LayoutKind.Sequential)]
        private struct COORD
        {
            public short X;
            public short Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SMALL_RECT
        {
            public short Left;
            public short Top;
            public short Right;
            public short Bottom;
        }

        /// <summary>
        /// Sequential layout keeps the native Win32 field order; the 16-entry ColorTable is
        /// marshalled inline, and Win32 requires cbSize to hold the structure's size before a Get
        /// or Set call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CONSOLE_SCREEN_BUFFER_INFOEX
        {
            public uint cbSize;
            public COORD dwSize;
            public COORD dwCursorPosition;
            public ushort wAttributes;
            public SMALL_RECT srWindow;
            public COORD dwMaximumWindowSize;
            public ushort wPopupAttributes;
            public bool bFullscreenSupported;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public uint[] ColorTable;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleScreenBufferInfoEx(
            IntPtr hConsoleOutput,
            ref CONSOLE_SCREEN_BUFFER_INFOEX csbi);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleScreenBufferInfoEx(
            IntPtr hConsoleOutput,
            ref CONSOLE_SCREEN_BUFFER_INFOEX csbi);

        /// <summary>
        /// Writes xterm OSC 4 sequences (ESC ] 4 ; index ; rgb:… BEL) that redefine palette entries
        /// 0, 1, 2, 4 and 6 in terminals that honour them; SGR 41 and 30 then select entry 1 as
        /// background and entry 0 as foreground before the screen is cleared.
        /// </summary>
        public static void ApplyTheme()
        {
            Console.Write("\x1b]4;1;rgb:71/c6/df\x07");
            Console.Write("\x1b]4;0;rgb:1a/1a/2e\x07");
            Console.Write("\x1b]4;2;rgb:4e/c9/4e\x07");
            Console.Write("\x1b]4;4;rgb:e0/55/55\x07");
            Console.Write("\x1b]4;6;rgb:c8/a8/4b\x07");

            Console.Write("\x1b[41m");
            Console.Write("\x1b[30m");
            Console.Clear();
        }
    }

    internal static class Log
    {
        public static void Info(string msg)
        {
            Console.WriteLine($"[*] {msg}");
        }

        /// <summary>
        /// Success lines print exactly like Info lines, with the "[*]" prefix.
        /// </summary>
        public static void Ok(string msg)
        {
            Info(msg);
        }

        /// <summary>
        /// Only the "[!]" tag gets the coloured background; ResetColor runs before the message, so
        /// the text prints in default colours. Error below follows the same pattern in red.
        /// </summary>
        public static void Warn(string msg)
        {
            Console.BackgroundColor = ConsoleColor.Yellow;
            Console.Write("[!]");
            Console.ResetColor();
            Console.WriteLine($" {msg}");
        }

        public static void Error(string msg)
        {
            Console.BackgroundColor = ConsoleColor.Red;
            Console.Write("[!]");
            Console.ResetColor();
            Console.WriteLine($" {msg}");
        }
    }

    /// <summary>
    /// DeviceIdHex holds the 8 raw id bytes as 16 uppercase hex characters, with the dashes from
    /// BitConverter.ToString removed.
    /// </summary>
    internal class FileHeader
    {
        public int FileVersion { get; set; }
        public DateTime RecordingStart { get; set; }
        public int TzOffsetMinutes { get; set; }
        public string DeviceIdHex { get; set; }
        public int HeaderLength { get; set; }
    }

    /// <summary>
    /// One decoded packet; the constructor sizes the arrays to the per-packet counts Read fills: 2
    /// values for each T channel and 4 for each optical channel.
    /// </summary>
    internal class RawPacket
    {
        public int PacketNum { get; set; }
        public double[] T1 { get; set; }
        public double[] T2 { get; set; }
        public double Battery { get; set; }
        public double Temp { get; set; }
        public double AccelX { get; set; }
        public double AccelY { get; set; }
        public double AccelZ { get; set; }
        public double Noise { get; set; }
        public double Light { get; set; }
        public long[] IR { get; set; }
        public long[] Red { get; set; }

        public RawPacket()
        {
            T1 = new double[2];
            T2 = new double[2];
            IR = new long[4];
            Red = new long[4];
        }
    }

    /// <summary>
    /// Channels concatenated across packets in file order: T1 and T2 grow by 2 per packet, IR and
    /// Red by 4, and the other lists by 1, so IR.Count is 4 × PacketCount.
    /// </summary>
    internal class Samples
    {
        public List<double> T1 = new List<double>();
        public List<double> T2 = new List<double>();
        public List<long> IR = new List<long>();
        public List<long> Red = new List<long>();
        public List<double> AccelX = new List<double>();
        public List<double> AccelY = new List<double>();
        public List<double> AccelZ = new List<double>();
        public List<double> Noise = new List<double>();
        public List<double> Battery = new List<double>();
        public List<double> Temp = new List<double>();
        public List<double> Light = new List<double>();
    }

    /// <summary>
    /// PacketLoss lists the missing packet numbers; PacketCount counts only packets actually read
    /// from the file.
    /// </summary>
    internal class ReadResult
    {
        public string DeviceID { get; set; }
        public Samples Samples { get; set; }
        public List<int> PacketLoss { get; set; }
        public int PacketCount { get; set; }
        public DateTime RecordingStart { get; set; }
        public int TzOffsetMinutes { get; set; }
        public List<double> stimTimes { get; set; }
    }
    internal static class Program
    {
        /// <summary>
        /// 4 + 16 + 16 + 56 + 32 + 32 = 156 bytes: an int32 number, four doubles for T1/T2, seven
        /// scalar doubles and eight int64 optical samples.
        /// </summary>
        const int PacketSize = 4 + 8 * 2 + 8 * 2 + 8 * 7 + 8 * 4 + 8 * 4;

        /// <summary>
        /// Exit codes: 1 when no file argument is given, 2 when Read fails with one of the caught
        /// exception types, 0 after a summary is printed.
        /// </summary>
        static int Main(string[] args)
        {
            ConsoleHelper.ApplyTheme();
            if (args.Length < 1)
            {
                Log.Info("usage: JaldeRel.exe <recording file>");
                return 1;
            }
            ReadResult rec;
            // Only the listed exception types are caught. EndOfStreamException derives from
            // IOException, and ArgumentOutOfRangeException can come from AddSeconds when the
            // stored timestamp falls outside DateTime's range. Anything else propagates.
            try { rec = Read(args[0]); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentOutOfRangeException)
            {
                Log.Error($"cannot read {args[0]}: {e.Message}");
                return 2;
            }
            // Local start is the UTC start plus the offset. The offset is shown in hours: 90
            // minutes prints "+1.5", -300 prints "-5" and 0 prints "+0".
            Log.Info($"device {rec.DeviceID}, recording start {rec.RecordingStart.AddMinutes(rec.TzOffsetMinutes):yyyy-MM-dd HH:mm:ss} (UTC{rec.TzOffsetMinutes / 60.0:+0.##;-0.##;+0})");
            Log.Info($"packets: {rec.PacketCount}");
            if (rec.PacketLoss.Count > 0)
                Log.Warn($"packets lost: {rec.PacketLoss.Count}");
            else
                Log.Ok("packets lost: 0");

            // Red goes first to match Process(r, ir). The long samples are widened to double, and
            // each packet contributes four samples per channel.
            var res = PpgProcessor.Process(rec.Samples.Red.Select(v => (double)v).ToArray(), rec.Samples.IR.Select(v => (double)v).ToArray());
            Log.Info($"beats: {res.PeakLocs.Length}");
            Log.Info($"mean BPM: {Mean(res.BpmRaw):0.0}, HRV: {Mean(res.HrvRaw):0.0}, SpO2: {Mean(res.Spo2Raw):0.0}");
            return 0;
        }

        /// <summary>
        /// NaN entries are dropped before averaging, so {60, NaN, 70} gives 65. An empty or all-NaN
        /// input gives NaN.
        /// </summary>
        static double Mean(double[] v)
        {
            var ok = v.Where(x => !double.IsNaN(x)).ToArray();
            return ok.Length == 0 ? double.NaN : ok.Average();
        }

        // layout, little-endian: int32 FileVersion, int64 RecordingStart (Unix seconds, UTC), int32 TzOffsetMinutes,
        // 8 device id bytes, int32 HeaderLength; from HeaderLength on, packets of int32 PacketNum, double T1[2], T2[2],
        // Battery, Temp, AccelX, AccelY, AccelZ, Noise, Light, int64 IR[4], Red[4]
        internal static ReadResult Read(string file)
        {
            // The using declaration disposes the reader and its file stream on every exit from
            // Read, including thrown exceptions.
            using var br = new BinaryReader(File.OpenRead(file));
            long length = br.BaseStream.Length;
            // 28 = 4 + 8 + 4 + 8 + 4, the bytes of the fixed header fields read next.
            if (length < 28) throw new InvalidDataException("file too short for its header");
            var header = new FileHeader
            {
                FileVersion = br.ReadInt32(),
                RecordingStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(br.ReadInt64()),
                TzOffsetMinutes = br.ReadInt32(),
                DeviceIdHex = BitConverter.ToString(br.ReadBytes(8)).Replace("-", ""),
                HeaderLength = br.ReadInt32()
            };
            // HeaderLength may exceed 28, and the seek below skips the extra bytes, but it may not
            // pass the file end. The rest must be whole packets: a 340-byte file with HeaderLength
            // 28 leaves 312 = 2 × 156, so two packets. This check means the loop never reaches end
            // of file mid-packet.
            if (header.HeaderLength < 28 || header.HeaderLength > length || (length - header.HeaderLength) % PacketSize != 0)
                throw new InvalidDataException("file is cut short or its header length is wrong");

            var result = new ReadResult
            {
                DeviceID = header.DeviceIdHex,
                RecordingStart = header.RecordingStart,
                TzOffsetMinutes = header.TzOffsetMinutes,
                Samples = new Samples(),
                PacketLoss = new List<int>(),
                stimTimes = new List<double>()
            };
            br.BaseStream.Position = header.HeaderLength;
            // -1 means no packet has been read yet, so the first packet's number, whatever it is,
            // never produces gap entries.
            int last = -1;
            while (br.BaseStream.Position < length)
            {
                // Reads must follow the exact layout order; a single read out of place shifts
                // every later field of every packet.
                var p = new RawPacket { PacketNum = br.ReadInt32() };
                for (int i = 0; i < 2; i++) p.T1[i] = br.ReadDouble();
                for (int i = 0; i < 2; i++) p.T2[i] = br.ReadDouble();
                p.Battery = br.ReadDouble(); p.Temp = br.ReadDouble();
                p.AccelX = br.ReadDouble(); p.AccelY = br.ReadDouble(); p.AccelZ = br.ReadDouble();
                p.Noise = br.ReadDouble(); p.Light = br.ReadDouble();
                for (int i = 0; i < 4; i++) p.IR[i] = br.ReadInt64();
                for (int i = 0; i < 4; i++) p.Red[i] = br.ReadInt64();

                // Every number strictly between the previous and current packet numbers is
                // recorded: 5 followed by 9 adds 6, 7 and 8. A repeated or decreasing number adds
                // nothing but becomes the new reference.
                if (last >= 0)
                    for (int n = last + 1; n < p.PacketNum; n++) result.PacketLoss.Add(n);
                last = p.PacketNum;
                result.PacketCount++;
                var s = result.Samples;
                s.T1.AddRange(p.T1); s.T2.AddRange(p.T2); s.IR.AddRange(p.IR); s.Red.AddRange(p.Red);
                s.Battery.Add(p.Battery); s.Temp.Add(p.Temp); s.AccelX.Add(p.AccelX); s.AccelY.Add(p.AccelY);
                s.AccelZ.Add(p.AccelZ); s.Noise.Add(p.Noise); s.Light.Add(p.Light);
            }
            return result;
        }
    }
}
