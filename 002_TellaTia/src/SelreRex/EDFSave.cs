/*
 * Writes single-channel EDF recordings. CreateEDF lays down a fixed 512-byte ASCII header.
 * AppendData appends 16-bit samples to a stream the caller opened on that file.
 * WriteEDFRecordingTime patches one 8-byte header field in place. The three methods share no state
 * and rely only on the byte layout CreateEDF writes, so every header field must keep its width for
 * the hard-coded seek offset to stay valid.
 */
using System;
using System.Text;
using System.IO;

namespace SelreRex
{
    public class EDFSave
    {
        /// <summary>
        /// Overwrites the 8-byte field at offset 236 with secs, left-aligned and space-padded to 8
        /// characters. Any characters past the eighth are not written. FileMode.Open throws if the
        /// file does not exist.
        /// </summary>
        public static void WriteEDFRecordingTime(string filename, int secs)
        {
            string recordingTimeStr = string.Format("{0,-8}", secs);
            FileStream fs = new FileStream(filename, FileMode.Open);
            // 236 is the sum of the fields CreateEDF writes before numDataRecordsStr
            // (8+80+80+8+8+8+44), so this overwrites the declared number of data records.
            fs.Seek(236, SeekOrigin.Begin);
            fs.Write(new ASCIIEncoding().GetBytes(recordingTimeStr), 0, 8);
            fs.Close();
        }

        /// <summary>
        /// Encodes each sample as two bytes, low byte first, and writes them in one call followed
        /// by Flush. The stream stays open and is still the caller's to close. Only the low 16 bits
        /// of each value survive the byte casts.
        /// </summary>
        public static void AppendData(FileStream fs, int[] buf, bool use_2_complement)
        {
            byte[] out_buffer = new byte[buf.Length * 2];

            for (int n = 0; n < buf.Length; n++)
            {
                int v = buf[n];

                if (use_2_complement)
                {
                    // Shifts an unsigned 0..65535 sample into the signed range -32768..32767,
                    // matching the digital min/max shift in CreateEDF. Example: 0 becomes -32768,
                    // stored as 0x8000 (bytes 00 80); 40000 becomes 7232 = 0x1C40 (bytes 40 1C).
                    v -= 32768;

                    if (v < 0)
                    {
                        // 65536 - |v| is the 16-bit two's complement of a negative v, e.g. -1
                        // becomes 65535 = 0xFFFF.
                        v = 65536 - Math.Abs(v);

                        byte high = (byte)(v >> 8);
                        byte low = (byte)(v & 0xFF);

                        out_buffer[(n * 2) + 1] = high;
                        out_buffer[(n * 2) + 0] = low;
                    }
                    else
                    {
	                    byte high = (byte)(v >> 8);
	                    byte low = (byte)(v & 0xFF);
                        out_buffer[(n * 2) + 1] = high;
                        out_buffer[(n * 2) + 0] = low;
                    }
                }
                else
                {
	                // Without the shift the value is written as is. A negative input still comes
	                // out as its low 16 bits, because >> keeps the sign and the unchecked byte
	                // cast truncates: -1 gives bytes FF FF.
	                byte high = (byte)(v >> 8);
	                byte low = (byte)(v & 0xFF);
    
                    out_buffer[(n * 2) + 1] = high;
                    out_buffer[(n * 2) + 0] = low;
                }

            }

            fs.Write(out_buffer, 0, out_buffer.Length);
            fs.Flush();
        }

        /// <summary>
        /// Replaces any existing file with a header only; no data records are written here. Returns
        /// true on success, and any exception from deleting or writing reaches the caller.
        /// </summary>
        public static bool CreateEDF(string filename, int digitalmin, int digitalmax, string label, string physicalDimensions, double physicalmin, double physicalmax, string patientid, DateTime creationDate)
        {
            try
            {
                if (File.Exists(filename))
                    File.Delete(filename);

                using (StreamWriter sw = new StreamWriter(filename, false, Encoding.ASCII))
                {
                    // creation. write header
                    float secondsperrecord = 43200f;

                    DateTime recDate = creationDate;

                    //total length of header, must be number
                    //80 bytes total per header line

                    string fileheader = ""; //add to this as we go along, ASCII format

                    string recordingTimeStr = string.Format("{0,-8}", 0);
                    // Fields that take caller input are padded to width and then cut with
                    // Substring, so an over-long value cannot shift later fields. The ten fields
                    // of this first block total 256 bytes.
                    string patientIDStr = string.Format("{0,-80}", patientid).Substring(0, 80);
                    string recordingIDStr = string.Format("{0,-80}", "Startdate " + recDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + " [SeldaRel]");
                    string startdateStr = string.Format("{0,-8}", recDate.ToString("dd.MM.yy"));
                    string startTimeStr = string.Format("{0,-8}", recDate.ToString("HH.mm.ss"));
                    // 512 is 256 bytes of general header plus 256 bytes for the single signal
                    // declared in numChannelsStr.
                    string headerSizeStr = string.Format("{0,-8}", "512");
                    string reservedStr = string.Format("{0,-44}", "");
                    // Declares 43200 data records (secondsperrecord cast to int). With the
                    // one-second record duration below, that stands for 12 hours until
                    // WriteEDFRecordingTime overwrites this field.
                    string numDataRecordsStr = string.Format("{0,-8}", (int)secondsperrecord); //number of records * seconds per record
                    string recordDurationStr = string.Format("{0,-8}", 1); //seconds per record
                    string numChannelsStr = string.Format("{0,-4}", 1); //channels

                    fileheader += recordingTimeStr;
                    fileheader += patientIDStr;
                    fileheader += recordingIDStr;
                    fileheader += startdateStr;
                    fileheader += startTimeStr;
                    fileheader += headerSizeStr;
                    fileheader += reservedStr;
                    fileheader += numDataRecordsStr;
                    fileheader += recordDurationStr;
                    fileheader += numChannelsStr;

                    //ready to write first part of header now

                    string labelStr = string.Format("{0,-16}", label).Substring(0, 16);
                    string transducerStr = string.Format("{0,-80}", "Ag/AgCl Electrode"); //transducer type
                    string physicalDimensionsStr = string.Format("{0,-8}", physicalDimensions).Substring(0, 8); //uV or g, etc
                    // Invariant culture keeps '.' as the decimal separator regardless of the
                    // machine locale. The text is then cut to 8 characters, so long fractions lose
                    // digits.
                    string physicalMinimumStr = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,-8}", physicalmin).Substring(0, 8);
                    string physicalMaximumStr = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,-8}", physicalmax).Substring(0, 8);

                    //need to represent digital min and max as -32767 to +32767
                    if (digitalmax > 32767)
                    {
                        digitalmin -= 32768;
                        digitalmax -= 32768;
                    }

                    string digitalMinimumStr = string.Format("{0,-8}", digitalmin);
                    string digitalMaximumStr = string.Format("{0,-8}", digitalmax);

                    string prefilteringStr = string.Format("{0,-80}", "HP:0.1Hz LP:75Hz");
                    // Declares 256 samples per one-second record, so the data appended by
                    // AppendData has to come in blocks of 256 samples per record to match this
                    // header.
                    string numberOfSamplesStr = string.Format("{0,-8}", 256); //buffersize that we send each time
                    string otherStr = string.Format("{0,-32}", "");

                    fileheader += labelStr;
                    fileheader += transducerStr;
                    fileheader += physicalDimensionsStr;
                    fileheader += physicalMinimumStr;
                    fileheader += physicalMaximumStr;
                    fileheader += digitalMinimumStr;
                    fileheader += digitalMaximumStr;
                    fileheader += prefilteringStr;
                    fileheader += numberOfSamplesStr;
                    fileheader += otherStr;

                    // The ASCII encoding writes one byte per character and replaces any non-ASCII
                    // character with '?', so the 512-byte layout holds.
                    sw.Write(fileheader);
                    sw.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }

        }

    }
}
