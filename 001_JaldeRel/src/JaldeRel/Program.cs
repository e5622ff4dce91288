using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JaldeRel
{
    internal static class ConsoleHelper
    {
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

        public static void Ok(string msg)
        {
            Info(msg);
        }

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

    internal class FileHeader
    {
        public int FileVersion { get; set; }
        public DateTime RecordingStart { get; set; }
        public int TzOffsetMinutes { get; set; }
        public string DeviceIdHex { get; set; }
        public int HeaderLength { get; set; }
    }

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
}
