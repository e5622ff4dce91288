/*
 * Turns a compact radio packet into a 40-byte buffer of big-endian 16-bit fields. UnpackBuffer
 * keys on buf[0] modulo 9: the residue modulo 3 picks which sensor fields bytes 9-13 carry, and
 * the full residue picks extra fields and which of three button flags bit 0 of buf[13] updates.
 * rxbuf, the button flags and soundpressure persist between calls, so fields a packet does not
 * carry keep their last values. UnpackBuffer_previous decodes an older layout keyed on buf[0]
 * modulo 6. UnpackEEGData splits ten bytes into six signed 6-bit values per channel.
 */
using System.Linq;
using SelreRex;

namespace SelreRex
{
    class PacketUnpacker
    {
        public const int OUTPUT_BUFFER_BYTES = 40;
        /// <summary>
        /// The same array is returned by every unpack call, so a caller that keeps a returned array
        /// sees it change on the next call.
        /// </summary>
        private byte[] rxbuf = new byte[OUTPUT_BUFFER_BYTES];
        int wDacVal_ac_red = 0;
        int wDacVal_ac_ir = 0;
        int wOldDacVal_ac_red = 0;
        int wOldDacVal_ac_ir = 0;
        int wOldDacVal_nasal_r = 0;
        int bodytemp = 0;
        /// <summary>
        /// Built from two 5-bit halves: accelType 1 packets set bits 5-9 and accelType 2 packets
        /// set bits 0-4, and each keeps the other half.
        /// </summary>
        int soundpressure = 0;
        int wDacVal_nasal_r = 0;
        /// <summary>
        /// Set from type 3 or 6 packets in UnpackBuffer_previous and subtracted from the fields
        /// decoded by later type 1, 2, 4 and 5 packets of that layout; it is 0 before any such
        /// packet.
        /// </summary>
        int dark_dc = 0;
        int dark_ac = 0;
        int dummy = 0;
        bool button1;
        bool button2;
        bool button3;

        DACArtifactRemover R_dacArtifactRemover;
        DACArtifactRemover IR_dacArtifactRemover;
        DACArtifactRemover nasalL_dacArtifactRemover;
        DACArtifactRemover nasalR_dacArtifactRemover;
        public PacketUnpacker()
        {
            R_dacArtifactRemover = new DACArtifactRemover(2, 5, 15, 16);
            IR_dacArtifactRemover = new DACArtifactRemover(1, 4, 17, 18);
            nasalL_dacArtifactRemover = new DACArtifactRemover(1, 4, 11, 12);
            nasalR_dacArtifactRemover = new DACArtifactRemover(2, 5, 13, 14);
            button1 = false;
            button2 = false;
            button3 = false;
        }
        /// <summary>
        /// Takes the top 12 bits of a big-endian pair and reads them as two's complement: e.g.
        /// 0xFFF0 gives 4095, then 4095 - 4096 = -1, while 0x7FF0 gives 2047 unchanged.
        /// </summary>
        public int Accel_fixdata_12bit(byte p, byte p2) {
            int temp = ((int)p * 256 + p2) >> 4;
            if (temp > 2047)
		        temp = (-4096 + temp);
            return temp;
        }
        /// <summary>
        /// Same sign conversion for a 12-bit value that is already extracted: 2048 maps to -2048
        /// and 2047 stays 2047. Callers add 0x800 to get an unsigned 0..4095 value.
        /// </summary>
        public int Accel_fixdata_12bit(int q) {
            if (q>2047)
                q=-4096+q;
            return q;
        }
        /// <summary>
        /// Reads the pair as signed 16-bit, divides by 8 truncating toward zero, and adds 512. E.g.
        /// 0xFFF0 is -16, giving -2 + 512 = 510, and 0x7FFF gives 4095 + 512 = 4607.
        /// </summary>
        public int ADS_fixdata_16bit(byte p, byte p2)
        {
            int temp = ((int)p * 256 + p2);

            if (temp >= 32768)
            {
                temp -= 65536;
            }

            temp /= 8;
            temp += 512;
            return temp;
        }
        public bool isButton1()
        {
            return button1;
        }
        public bool isButton2()
        {
            return button2;
        }
        public bool isButton3()
        {
            return button3;
        }
        public byte[] UnpackBuffer(byte[] buf)
        {
            // Output types run 1..9. E.g. buf[0] = 20 gives residue 2, type 3 and accelType 2.
            rxbuf[0] = (byte)(buf[0] % 9 + 1);

            int accelType = buf[0] % 3;

            int thisAccelMagic = buf[0] % 9;

            /* T/P only get updated every packet */
            rxbuf[1] = buf[1];
            rxbuf[2] = buf[2];
            int temp9dofX = rxbuf[1] * 256 + rxbuf[2];

            rxbuf[3] = buf[3];
            rxbuf[4] = buf[4];
            int temp9dofZ = rxbuf[3] * 256 + rxbuf[4];

            // Bytes 1-4 hold two signed 16-bit values. Adding 0x8000 after sign conversion shifts
            // them to offset binary, e.g. 0xFFFF (-1) becomes 0x7FFF and 0x0000 becomes 0x8000.
            if(temp9dofX >= 32768)
            {
                temp9dofX -= 65536;
            }
            if(temp9dofZ >= 32768)
            {
                temp9dofZ -= 65536;
            }

            temp9dofX += 0x8000;
            temp9dofZ += 0x8000;

            rxbuf[1] = (byte)(temp9dofX >> 8);
            rxbuf[2] = (byte)(temp9dofX & 255);
            rxbuf[3] = (byte)(temp9dofZ >> 8);
            rxbuf[4] = (byte)(temp9dofZ & 255);

            /* Acceleration mods 11/15/12 */
            int tempx = (int)(buf[5] * 16 + (byte)(buf[6] >> 4));
            int tempy = (int)((buf[6] & 15) * 256 + buf[7]);
            int tempz = (int)(buf[8] * 16 + (byte)(buf[9] >> 4));

            // Bytes 5-9 pack three 12-bit values: x in buf[5] and the high nibble of buf[6], y in
            // the low nibble of buf[6] and buf[7], and z in buf[8] and the high nibble of buf[9].
            // E.g. 0xFFF becomes -1 and then 0x7FF.
            tempx = Accel_fixdata_12bit(tempx) + 0x800;
            tempy = Accel_fixdata_12bit(tempy) + 0x800;
            tempz = Accel_fixdata_12bit(tempz) + 0x800;

            rxbuf[5] = (byte)(tempx >> 8);
            rxbuf[6] = (byte)(tempx & 255);
            rxbuf[7] = (byte)(tempy >> 8);
            rxbuf[8] = (byte)(tempy & 255);
            rxbuf[9] = (byte)(tempz >> 8);
            rxbuf[10] = (byte)(tempz & 255);

            /* Determined from test data (low light Fs) */
            /* IR value types: 0xA 0xA 0x9 0x9 0x9 0xA 0xA 0x9 */
            /* Low light Fs: 0xA 0x9 0xA 0xA 0x9 0xA 0x9 0xA */
            /* so we have the following for accelType 0 */
            /* 0: r1, r2 */
            /* 1: r, ir */
            /* 2: ir, r */

            switch (accelType)
            {
                case 0: /* r1 r2 */
                    // The low nibble of buf[9] and the top six bits of buf[10] form a 10-bit
                    // value, e.g. 0x3 and 0xFC give 3 * 64 + 63 = 255; case 1 uses the same split.
                    int difflow2 = (((buf[9] & 15) * 64 + (buf[10] >> 2)));
                    rxbuf[11] = (byte)(difflow2 >> 8);
                    rxbuf[12] = (byte)(difflow2 & 255);

                    int temp2 = ((int)(buf[10] & 3742 >> 10) * 256 + buf[11]);
                    rxbuf[27] = (byte)(temp2 >> 8);
                    rxbuf[28] = (byte)(temp2 & 255);

                    // All of buf[12] plus the top two bits of buf[13] give ten bits, e.g. 0x80 and
                    // 0xC0 give 512 + 3 = 515.
                    int temp1 = ((int)buf[12] * 4 + (buf[13] >> 6));
                    rxbuf[17] = (byte)(temp1 >> 8);
                    rxbuf[18] = (byte)(temp1 & 255);

                    switch (thisAccelMagic)
                    { /* types: 0x9 0x9 0xA 0x9 0xA 0xA */
                        case 0:
                            /* thisAccelMagic: 0x0 - snr/battery */
                            dummy = (buf[13] >> 1) & 31;
                            // Bits 1-5 of buf[13] land in the low five bits of byte 39, which
                            // survive the masking before the button bits are added.
                            rxbuf[39] = (byte)dummy;
                            break;
                        case 3: /* type 3,3,3 - never see so what is it */
                            dummy = (buf[13]);
                            break;
                        case 6: /* type 6,6,6 - never see so what is it */
                            dummy = (buf[13]);

                            break;

                    }
                    break;
                case 1:
                    {
                        int temp1_ = (((int)(buf[9] & 15)) * 64 + (buf[10] >> 2));
                        rxbuf[13] = (byte)(temp1_ >> 8);
                        rxbuf[14] = (byte)(temp1_ & 255);

                        int temp2_ = ((int)((buf[10] & 3)) * 256 + buf[11]);
                        rxbuf[25] = (byte)(temp2_ >> 8);
                        rxbuf[26] = (byte)(temp2_ & 255);

                        int temp3_ = ((int)(buf[12]) * 4 + (buf[13] >> 6));
                        rxbuf[15] = (byte)(temp3_ >> 8);
                        rxbuf[16] = (byte)(temp3_ & 255);

                        soundpressure &= 0x1f;
                        soundpressure += ((buf[13] & 62) << 4);

                        break;
                    }
                case 2:
                    {
                        switch (thisAccelMagic)
                        {
                            case 2:
                                {
                                    int temp1_ = (((int)(buf[9] & 15))) * 256 + buf[10] >> 2;
                                    rxbuf[36] = (byte)(temp1_ >> 8);
                                    rxbuf[37] = (byte)(temp1_ & 255);
                                    break;
                                }
                            case 5:
                                {
                                    int temp1_ = (((int)(buf[9] & 15))) * 256 + buf[10] >> 2;
                                    rxbuf[23] = (byte)(temp1_ >> 8);
                                    rxbuf[24] = (byte)(temp1_ & 255);
                                    break;
                                }
                            case 8:
                                {
                                    int temp1_ = (((int)(buf[9] & 15))) * 256 + buf[10] >> 2;
                                    rxbuf[21] = (byte)(temp1_ >> 8);
                                    rxbuf[22] = (byte)(temp1_ & 255);
                                    break;
                                }
                        }
                        // soundpressure is written out only in this branch, so a half set by an
                        // accelType 1 packet reaches bytes 19-20 only on the next accelType 2
                        // packet.
                        soundpressure &= 0x3e0;
                        soundpressure += (int)(buf[13] & 62) >> 1;
                        rxbuf[19] = (byte)(soundpressure >> 8);
                        rxbuf[20] = (byte)(soundpressure & 255);
                        int temp1_2 = ((int)(buf[10] & 3) * 256 + buf[11]);
                        rxbuf[34] = (byte)(temp1_2 >> 8);
                        rxbuf[35] = (byte)(temp1_2 & 255);

                        int temp2_2 = ((int)(buf[12]) * 4 + (buf[13] >> 6));
                        rxbuf[32] = (byte)(temp2_2 >> 8);
                        rxbuf[33] = (byte)(temp2_2 & 255);

                        break;
                    }
            }
            // Only residues 0, 1 and 2 update a flag. A 0 in bit 0 of buf[13] sets the flag true;
            // other residues leave all three flags unchanged.
            switch (thisAccelMagic)
            {
                case 0: button1 = (buf[13] & 1) == 0 ? true : false; break;
                case 1: button2 = (buf[13] & 1) == 0 ? true : false; break;
                case 2: button3 = (buf[13] & 1) == 0 ? true : false; break;
            }
            /* packets from v3 modem only use 28 bytes */
            if (buf.Length > 31)
            {
                // Bytes 29-31 are copied only from packets longer than 31 bytes; otherwise they
                // keep the values from an earlier packet.
                rxbuf[29] = buf[29];
                rxbuf[30] = buf[30];
                rxbuf[31] = buf[31];
            }
            // Clearing the top three bits lets the flags be added as bits 7, 6 and 5 without
            // carrying; e.g. 5 with button1 and button3 set gives 5 + 128 + 32 = 165.
            rxbuf[39] &= 31;
            if (button1)
                rxbuf[39] += 128;
            if (button2)
                rxbuf[39] += 64;
            if (button3)
                rxbuf[39] += 32;
            return rxbuf;
             
        }
        /// <summary>
        /// Older layout: buf[0] with its top bit cleared, modulo 6, plus one gives type 1..6. Types
        /// 1/4, 2/5 and 3/6 pair up and select which fields bytes 9-14 fill.
        /// </summary>
        public byte[] UnpackBuffer_previous(byte[] buf)
        {
            rxbuf[0] = (byte)((buf[0] & 127) % 6 + 1);

            // Splits a 10-bit value across two bytes: rxbuf[1] gets the top two bits of buf[1] and
            // rxbuf[2] the remaining eight bits. E.g. buf[1] 0xFF and buf[2] 0xC0 give 0x03, 0xFF.
            rxbuf[1] = (byte)((buf[1]) >> 6);
            rxbuf[2] = (byte)((buf[1] << 2) + (buf[2] >> 6));

            rxbuf[3] = (byte)((buf[2] >> 4) & 3);
            rxbuf[4] = (byte)((buf[2] << 4) + (buf[3] >> 4));

            // The three 12-bit values are stored left-aligned in the top 12 bits of each pair, so
            // the shift by four in Accel_fixdata_12bit below recovers them before sign conversion.
            rxbuf[5] = (byte)((buf[3] << 4) + (buf[4] >> 4));
            rxbuf[6] = (byte)(buf[4] << 4);

            rxbuf[7] = (byte)(buf[5]);
            rxbuf[8] = (byte)(buf[6] & 0xf0);
            rxbuf[9] = (byte)((buf[6] << 4) + (buf[7] >> 4));
            rxbuf[10] = (byte)(buf[7] << 4);

            if (rxbuf[0] == 1 || rxbuf[0] == 4)
            {
                rxbuf[11] = (byte)((buf[9] >> 4) & 3);
                rxbuf[12] = (byte)((buf[9] << 4) + (buf[10] >> 4));
                rxbuf[19] = (byte)(buf[10] & 15);
                rxbuf[20] = (byte)(buf[11]);
                rxbuf[27] = (byte)(buf[12] >> 6);
                rxbuf[28] = (byte)((buf[12] << 2) + (buf[13] >> 6));

                rxbuf[17] = (byte)((buf[13] >> 4) & 3);
                rxbuf[18] = (byte)((buf[13] << 4) + (buf[14] >> 4));

                // A result below zero wraps when split into bytes.
                int tempval = (rxbuf[17] * 256) + rxbuf[18];
                tempval = tempval - this.dark_dc;
                rxbuf[17] = (byte)(tempval >> 8);
                rxbuf[18] = (byte)(tempval & 0xff);
            }

            if (rxbuf[0] == 2 || rxbuf[0] == 5)
            {
                rxbuf[13] = (byte)((buf[9] >> 4) & 3);
                rxbuf[14] = (byte)((buf[9] << 4) + (buf[10] >> 4));

                rxbuf[25] = (byte)((buf[12] >> 6));
                rxbuf[26] = (byte)((buf[12] << 2) + (buf[13] >> 6));

                rxbuf[15] = (byte)((buf[13] >> 4) & 3);
                rxbuf[16] = (byte)((buf[13] << 4) + (buf[14] >> 4));

                var tempval = (rxbuf[15] * 256) + rxbuf[16];
                tempval = tempval - this.dark_dc;
                rxbuf[15] = (byte)(tempval >> 8);
                rxbuf[16] = (byte)(tempval & 0xff);


            }

            if (rxbuf[0] == 3 || rxbuf[0] == 6)
            {
                rxbuf[33] = (byte)((buf[9] >> 4) & 3);
                rxbuf[34] = (byte)((buf[9] << 4) + (buf[10] >> 4));

                this.dark_dc = (rxbuf[33] * 256) + rxbuf[34];


                //DTEMP
                rxbuf[21] = (byte)((buf[10] >> 2) & 0x3);
                rxbuf[22] = (byte)((buf[10] << 6) + (buf[11] >> 2));

                //Body temperature
                if (rxbuf[0] == 3)
                {
                    // Type 3 keeps this 10-bit value in bodytemp, which reaches bytes 37-38 on
                    // every later call; type 6 writes the same bits straight to bytes 23-24.
                    bodytemp = 0;
                    bodytemp += (byte)(buf[11] & 0x3) * 256;
                    bodytemp += (buf[12]);
                }
                else
                {
                    rxbuf[23] = (byte)((buf[11] & 0x3));
                    rxbuf[24] = (byte)(buf[12]);
                }

                // VS3 packet
                //Dark Ambient
                this.dark_ac = (byte)((buf[13] >> 6)) * 256;
                this.dark_ac += (byte)((buf[13] << 2) + (buf[14] >> 6));
            }

            if (buf.Length >= 32)
            {
                rxbuf[29] = buf[29];
                rxbuf[30] = buf[30];
                rxbuf[31] = buf[31];
            }

            wOldDacVal_ac_ir = wDacVal_ac_ir;
            wOldDacVal_ac_red = wDacVal_ac_red;
            wOldDacVal_nasal_r = wDacVal_nasal_r;

            int tempx = Accel_fixdata_12bit(rxbuf[5], rxbuf[6]) + 0x800;
            int tempy = Accel_fixdata_12bit(rxbuf[7], rxbuf[8]) + 0x800;
            int tempz = Accel_fixdata_12bit(rxbuf[9], rxbuf[10]) + 0x800;
            rxbuf[5] = (byte)(tempx >> 8);
            rxbuf[6] = (byte)(tempx & 255);
            rxbuf[7] = (byte)(tempy >> 8);
            rxbuf[8] = (byte)(tempy & 255);
            rxbuf[9] = (byte)(tempz >> 8);
            rxbuf[10] = (byte)(tempz & 255);

            // Emitted on every call, so bytes 35-36 repeat dark_ac from the latest type 3 or 6
            // packet, and bytes 37-38 repeat the latest type 3 body temperature.
            rxbuf[35] = (byte)(dark_ac >> 8);
            rxbuf[36] = (byte)(dark_ac & 255);
            rxbuf[37] = (byte)(bodytemp >> 8);
            rxbuf[38] = (byte)(bodytemp & 255);

            return rxbuf;
        }
        /// <summary>
        /// Column 0 comes from the even bytes 14-22 and column 1 from the odd bytes 15-23. Each
        /// column's first 36 bits hold six 6-bit values back to back. Bit 5 marks a negative in
        /// sign-magnitude form, e.g. 0x21 gives -1 and 0x05 gives 5, so results run -31..31.
        /// </summary>
        internal int[,] UnpackEEGData(byte[] buf)
        {
            byte[,] eeg = new byte[5,2];
            eeg[0, 0] = buf[14];
            eeg[0, 1] = buf[15];
            eeg[1, 0] = buf[16];
            eeg[1, 1] = buf[17];
            eeg[2, 0] = buf[18];
            eeg[2, 1] = buf[19];
            eeg[3, 0] = buf[20];
            eeg[3, 1] = buf[21];
            eeg[4, 0] = buf[22];
            eeg[4, 1] = buf[23];

            int[,] ret_vals = new int[6, 2];

            for (int i = 0; i < 2; i++)
            {
                /* first channel in number, but altohugh we're in column major, the first array index determines memory order */
                ret_vals[0, i] = (eeg[0, i] >> 2);
                // E.g. eeg[0] 0b00000111 and eeg[1] 0b1010xxxx give value 0 = 1 and value 1 = (3
                // << 4) + 10 = 58, which has bit 5 set and becomes -26.
                ret_vals[1, i] = ((eeg[0, i] & 3) << 4) + (eeg[1, i] >> 4);
                ret_vals[2, i] = ((eeg[1, i] & 15) << 2) + (eeg[2, i] >> 6);
                ret_vals[3, i] = (eeg[2, i] & 63);
                ret_vals[4, i] = (eeg[3, i] >> 2);
                ret_vals[5, i] = ((eeg[3, i] & 3) << 4) + (eeg[4, i] >> 4);

                for(int numch=0;numch < 6;numch++)
                {
                    if((ret_vals[numch,i]&32)>0)
                    {
                        ret_vals[numch, i] = -(ret_vals[numch, i] & 31);
                    }
                }
            }
            return ret_vals;
        }
    }
}
