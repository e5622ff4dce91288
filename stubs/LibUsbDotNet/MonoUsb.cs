// Stand-in for LibUsbDotNet's MonoLibUsb (not served here), and for the headband's USB radio dongle behind it, which
// can't be had. The dongle answers register reads and writes, acknowledges the packets it is asked to send, and emits
// a radio report about 256 times a second: a counter 0..251, a slow wave in the EEG bytes and its hardware ticks.
// Report layout (41 bytes): [0] 0x01 radio packet or 0x00 register reply, [1..29] radio payload, [30] rssi,
// [31] dongle version, [33..40] ticks of 0.0106667 ms, big-endian.
// The headband goes idle on the live command GOTOIDLE (its reports stop, reads time out) and is live again on the
// packet STARTRFACQUISITION. It answers GETFREESLOT with 00 00 and its card's next free slot as two ASCII digits;
// BEGINSDRECORD takes that slot.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LibUsbDotNet { public static class Placeholder { } }
namespace LibUsbDotNet.Main { public static class Placeholder { } }
namespace MonoLibUsb.Profile { public static class Placeholder { } }

namespace MonoLibUsb
{
    public class MonoUsbSessionHandle { }

    public class MonoUsbDeviceHandle
    {
        public bool IsInvalid { get; internal set; }
        // the state of the dongle opened through this handle
        internal readonly Dictionary<byte, ushort> registers = new Dictionary<byte, ushort> { [0x1F] = 0x1002 };
        internal readonly Queue<byte[]> replies = new Queue<byte[]>();
        internal readonly Stopwatch clock = Stopwatch.StartNew();
        internal long sent;
        internal int counter;
        internal byte liveId, liveLen, liveCmd;
        internal bool idle;
        internal int freeSlot, offeredSlot;
    }

    public static class MonoUsbApi
    {
        const byte REG_RD = 0x01, REG_WR = 0x02, SENDPACKET = 0x39, SEND_LIVE = 0x42, SEND_LIVE_CANCEL = 0x47;
        const byte LIVECMD_GOTOIDLE = 0x00, IDLECMD_STARTRFACQUISITION = 0x00, IDLECMD_GETFREESLOT = 0x04, IDLECMD_BEGINSDRECORD = 0x05;

        /// <summary>The version byte the dongle reports (6 is the OEM dongle).</summary>
        public static byte DongleVersion = 0xFF;
        /// <summary>Counter values the dongle skips before its next radio packet, as if they were lost on air.</summary>
        public static int SkipPackets;

        public static MonoUsbDeviceHandle OpenDeviceWithVidPid(MonoUsbSessionHandle session, short vendorId, short productId)
            => new MonoUsbDeviceHandle();

        public static int ClaimInterface(MonoUsbDeviceHandle deviceHandle, int interfaceNumber) => deviceHandle.IsInvalid ? -4 : 0;

        /// <summary>Endpoint 0x81 reads a report, 0x01 writes a command. Returns 0, -7 on timeout, -4 without a device.</summary>
        public static int InterruptTransfer(MonoUsbDeviceHandle deviceHandle, byte endpoint, IntPtr pData, int length, out int actual_length, int timeout)
        {
            actual_length = 0;
            if (deviceHandle.IsInvalid) return -4;
            var d = deviceHandle;
            var buf = new byte[length];
            if ((endpoint & 0x80) == 0)
            {
                Marshal.Copy(pData, buf, 0, length);
                Command(d, buf);
                actual_length = length;
                return 0;
            }
            byte[] report;
            lock (d.replies)
                report = d.replies.Count > 0 ? d.replies.Dequeue() : null;
            if (report == null && d.idle)
            {
                Thread.Sleep(Math.Min(timeout, 20));
                return -7;
            }
            if (report == null)
            {
                long due = (long)(d.sent * 1000 / 256.0);
                int wait = (int)(due - d.clock.ElapsedMilliseconds);
                if (wait > timeout) { Thread.Sleep(timeout); return -7; }
                if (wait > 0) Thread.Sleep(wait);
                report = RadioPacket(d);
            }
            Array.Copy(report, buf, Math.Min(length, report.Length));
            Marshal.Copy(buf, 0, pData, length);
            actual_length = length;
            return 0;
        }

        static void Command(MonoUsbDeviceHandle d, byte[] cmd)
        {
            lock (d.replies)
                switch (cmd[0])
                {
                    case REG_RD:
                        d.registers.TryGetValue(cmd[1], out ushort value);
                        d.replies.Enqueue(new byte[] { 0x00, (byte)(value >> 8), (byte)value });
                        break;
                    case REG_WR:
                        d.registers[cmd[1]] = (ushort)(cmd[2] << 8 | cmd[3]);
                        break;
                    case SENDPACKET: // the headband acknowledges with the payload it received, or its slot reply
                        var reply = new byte[cmd[2]];
                        Array.Copy(cmd, 3, reply, 0, Math.Min(reply.Length, 26));
                        if (d.idle && reply.Length > 0 && reply[0] == IDLECMD_GETFREESLOT)
                        {
                            d.offeredSlot = d.freeSlot;
                            reply = new byte[] { 0x00, 0x00, (byte)('0' + d.freeSlot / 10 % 10), (byte)('0' + d.freeSlot % 10) };
                        }
                        else if (d.idle && reply.Length > 0 && reply[0] == IDLECMD_BEGINSDRECORD)
                            d.freeSlot = d.offeredSlot + 1;
                        else if (d.idle && reply.Length > 0 && reply[0] == IDLECMD_STARTRFACQUISITION)
                        {
                            d.idle = false;
                            d.sent = (long)(d.clock.ElapsedMilliseconds * 256 / 1000.0);
                        }
                        var ack = new byte[41];
                        ack[0] = 0x01;
                        ack[1] = 0xFD;
                        ack[2] = (byte)(reply.Length + 1);
                        ack[3] = cmd[1];
                        Array.Copy(reply, 0, ack, 4, Math.Min(reply.Length, 26));
                        d.replies.Enqueue(ack);
                        break;
                    case SEND_LIVE:
                        d.liveId = cmd[1];
                        d.liveLen = cmd[2];
                        d.liveCmd = cmd[3];
                        break;
                    case SEND_LIVE_CANCEL:
                        d.liveId = 0;
                        break;
                }
        }

        static byte[] RadioPacket(MonoUsbDeviceHandle d)
        {
            var r = new byte[41];
            d.counter = (d.counter + 1 + SkipPackets) % 252;
            d.sent += 1 + SkipPackets;
            SkipPackets = 0;
            r[0] = 0x01;
            r[1] = (byte)d.counter;
            short eeg = (short)(1000 * Math.Sin(2 * Math.PI * 0.5 * d.sent / 256.0));
            r[2] = r[4] = (byte)(eeg >> 8);
            r[3] = r[5] = (byte)eeg;
            lock (d.replies)
                if (d.liveId != 0 && d.counter % 9 + 1 == 4)
                {
                    r[1 + 13] = (byte)(d.liveId & 0x3F);
                    r[1 + 28] = (byte)(0x40 | d.liveLen);
                    d.liveId = 0;
                    d.idle = d.liveCmd == LIVECMD_GOTOIDLE;
                }
            r[30] = 200;
            r[31] = DongleVersion;
            ulong ticks = (ulong)(d.sent * 3.90625 / 0.0106667);
            for (int i = 0; i < 8; i++) r[40 - i] = (byte)(ticks >> (8 * i));
            return r;
        }
    }
}
