/*
 * Keeps a sliding window of the ten most recent packets and derives new packets from them.
 * pushPacket copies each incoming packet in, appends it and drops the oldest under a lock on the
 * list, so the window length stays at PREPROCESSOR_BUFFER_SIZE and getLastPacket reads the newest
 * entry. interpolate builds an in-between packet by linearly blending big-endian 16-bit fields of
 * two packets. fillEEGBuffer rewrites the first two 16-bit fields of a packet by subtracting
 * summed rows of an offset table and relabels the packet type.
 */
using System;
using System.Collections.Generic;
using SelreRex;

namespace SelreRex
{
    class PacketPreprocessor
    {
        /* number of bytes per output packet (after preprocessing) */
        public const int OUTPUT_BUFFER_BYTES = 40;
        /* number of packets to save for preprocessing */
        public const int PREPROCESSOR_BUFFER_SIZE = 10;
        /// <summary>
        /// Oldest packet at index 0 and newest last; pushPacket and Smooth lock on this list
        /// object.
        /// </summary>
        public List<byte[]> ppbuf;
        int received_packets;
        public PacketPreprocessor()
        {
            RecreatePpbuf();
        }
        /// <summary>
        /// Replaces the window with ten zeroed 40-byte buffers, so isPpbufValid holds and
        /// getLastPacket returns zeros until real packets arrive.
        /// </summary>
        public void RecreatePpbuf()
        {
            ppbuf = new List<byte[]>();
            for (int n = 0; n < PREPROCESSOR_BUFFER_SIZE; n++)
            {
                byte[] buf = new byte[OUTPUT_BUFFER_BYTES];
                Array.Clear(buf, 0, OUTPUT_BUFFER_BYTES);
                ppbuf.Add(buf);
            }

        }
        /// <summary>
        /// The copy keeps later changes to the caller's buffer out of the window, and it keeps the
        /// caller's length, which need not be 40. Appending before removing index 0 keeps the count
        /// constant.
        /// </summary>
        public void pushPacket(byte[] packetBuffer)
        {
            byte[] newbuf = new byte[packetBuffer.Length];
            Array.Copy(packetBuffer, newbuf, packetBuffer.Length);

            lock (ppbuf)
            {
                ppbuf.Add(newbuf);
                ppbuf.RemoveAt(0);
            }
            received_packets++;
        }
        /// <summary>
        /// Replaces the 16-bit value at byteloc1/byteloc2 in the newest packet with the integer
        /// mean of that value over the last usesamples packets, newest included. E.g. usesamples 3
        /// with values 100, 110 and 121 gives 331 / 3 = 110. usesamples must be 1..10, and 0
        /// divides by zero.
        /// </summary>
        void Smooth(int byteloc1, int byteloc2, int usesamples)
        {
            lock(ppbuf)
            {
                int avg = 0;
                for(int i=PREPROCESSOR_BUFFER_SIZE-usesamples;i<PREPROCESSOR_BUFFER_SIZE;i++)
                {
                    avg += ((int)ppbuf[i][byteloc1] * 256 + ppbuf[i][byteloc2]);
                }
                avg /= usesamples;
                ppbuf[9][byteloc1] = (byte)(avg >> 8);
                ppbuf[9][byteloc2] = (byte)(avg & 255);
            }
        }

        public bool isPpbufValid()
        {
            if (ppbuf.Count != PREPROCESSOR_BUFFER_SIZE)
                return false;
            for(int i=0;i<ppbuf.Count;i++)
            {
                if (ppbuf[i] == null)
                    return false;
            }
            return true;
        }
        public byte[] getLastPacket()
        {
            return ppbuf[PREPROCESSOR_BUFFER_SIZE - 1];
        }
        /// <summary>
        /// Returns a copy of orig with one 16-bit field moved the fraction (pos + 1) / maxpos of
        /// the way toward dest's value, so pos = maxpos - 1 lands exactly on dest. E.g. orig 1000,
        /// dest 2000, pos 0 and maxpos 4 give 1000 + 1000 * 0.25 = 1250, stored as bytes 0x04,
        /// 0xE2.
        /// </summary>
        public byte[] interpolate_single(byte[] orig, byte[] dest, int pos, int maxpos, int location1, int location2)
        {
            byte[] ret_buf = new byte[orig.Length];
            Array.Copy(orig, ret_buf, orig.Length);

            int origstate = ((int)orig[location1] * 256 + orig[location2]);
            int deststate = ((int)dest[location1] * 256 + dest[location2]);

            int newstate = (int)(origstate + ((deststate - origstate) * ((float)(pos + 1) / maxpos)));

            ret_buf[location1] = (byte)(newstate >> 8);
            ret_buf[location2] = (byte)(newstate & 255);
            return ret_buf;
        }
        
        /// <summary>
        /// Each interpolate_single call works on the previous result, so every blended field
        /// accumulates in one buffer. Bytes that are in no listed pair keep orig's values.
        /// </summary>
        public byte[] interpolate(byte[] orig, byte[] dest, int pos, int maxpos)
        {
            byte[] newbuf = new byte[OUTPUT_BUFFER_BYTES];
            Array.Copy(orig, newbuf, OUTPUT_BUFFER_BYTES);

            newbuf = interpolate_single(orig, dest, pos, maxpos, 1, 2);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 3, 4);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 5, 6);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 7, 8);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 9, PREPROCESSOR_BUFFER_SIZE);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 11, 12);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 13, 14);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 15, 16);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 17, 18);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 19, 20);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 21, 22);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 23, 24);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 25, 26);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 27, 28);
            newbuf = interpolate_single(newbuf, dest, pos, maxpos, 31, 32);

            // Packet type 10 marks this packet as an interpolation
            newbuf[0] = 10;

            return newbuf;
        }
        /// <summary>
        /// Returns the array object held as the newest window entry itself, so a caller writing to
        /// it changes the window.
        /// </summary>
        public byte[] getSmoothedPacket() {
            return getLastPacket();
        }

        /// <summary>
        /// Copies rxbuf and subtracts the sum of the first 6 - p rows of EEGOffsets from its first
        /// two big-endian fields: column 0 goes to bytes 1-2 and column 1 to bytes 3-4. E.g. p = 4
        /// subtracts rows 0 and 1, and p = 0 subtracts all six. A p outside 0..5 subtracts nothing.
        /// </summary>
        internal byte[] fillEEGBuffer(byte[] rxbuf, int p, int[,] EEGOffsets)
        {
            byte[] newbuf = new byte[rxbuf.Length];
            Array.Copy(rxbuf, newbuf, rxbuf.Length);

            int TPsensor = (int)rxbuf[1] * 256 + rxbuf[2];
            int TPgyro = (int)rxbuf[3] * 256 + rxbuf[4];

            int use_eeg0 = 0;
            int use_eeg1 = 0;
            newbuf[0] = 7; /* override type since EEG starts in different places now */
            if (p == 5)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
            }
            if (p == 4)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
                use_eeg0 -= EEGOffsets[1, 0];
                use_eeg1 -= EEGOffsets[1, 1];
            }
            if (p == 3)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
                use_eeg0 -= EEGOffsets[1, 0];
                use_eeg1 -= EEGOffsets[1, 1];
                use_eeg0 -= EEGOffsets[2, 0];
                use_eeg1 -= EEGOffsets[2, 1];
            }
            if (p == 2)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
                use_eeg0 -= EEGOffsets[1, 0];
                use_eeg1 -= EEGOffsets[1, 1];
                use_eeg0 -= EEGOffsets[2, 0];
                use_eeg1 -= EEGOffsets[2, 1];
                use_eeg0 -= EEGOffsets[3, 0];
                use_eeg1 -= EEGOffsets[3, 1];
            }
            if (p == 1)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
                use_eeg0 -= EEGOffsets[1, 0];
                use_eeg1 -= EEGOffsets[1, 1];
                use_eeg0 -= EEGOffsets[2, 0];
                use_eeg1 -= EEGOffsets[2, 1];
                use_eeg0 -= EEGOffsets[3, 0];
                use_eeg1 -= EEGOffsets[3, 1];
                use_eeg0 -= EEGOffsets[4, 0];
                use_eeg1 -= EEGOffsets[4, 1];
            }
            if (p == 0)
            {
                use_eeg0 -= EEGOffsets[0, 0];
                use_eeg1 -= EEGOffsets[0, 1];
                use_eeg0 -= EEGOffsets[1, 0];
                use_eeg1 -= EEGOffsets[1, 1];
                use_eeg0 -= EEGOffsets[2, 0];
                use_eeg1 -= EEGOffsets[2, 1];
                use_eeg0 -= EEGOffsets[3, 0];
                use_eeg1 -= EEGOffsets[3, 1];
                use_eeg0 -= EEGOffsets[4, 0];
                use_eeg1 -= EEGOffsets[4, 1];
                use_eeg0 -= EEGOffsets[5, 0];
                use_eeg1 -= EEGOffsets[5, 1];
            }
            // E.g. bytes 1-2 holding 500 with column-0 offsets summing to 12 give 488. Results are
            // not clamped, so a negative value or one above 65535 wraps when split into bytes.
            int usegyroz = TPgyro + use_eeg1;
            int usegyrox = TPsensor + use_eeg0;

            newbuf[1] = (byte)(usegyrox >> 8);
            newbuf[2] = (byte)(usegyrox & 255);
            newbuf[3] = (byte)(usegyroz >> 8);
            newbuf[4] = (byte)(usegyroz & 255);
            return newbuf;
        }
    }
}
