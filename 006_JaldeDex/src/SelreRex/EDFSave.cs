/*
 * Builds and fills a single-signal EDF file. CreateEDF writes a 512-byte header that declares
 * 43200 one-second records of 256 samples each. AppendData adds 16-bit little-endian samples to a
 * stream the caller holds open. WriteEDFRecordingTime patches the record count in place. When the
 * digital range goes above 32767, the header shifts it down by 32768, the same shift AppendData
 * applies when use_2_complement is true.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;




namespace SelreRex
{
    public class EDFSave
    {

        /// <summary>
        /// Overwrites the 8-byte record-count field with secs; that field starts at byte 236, the
        /// sum of the fields before it (8+80+80+8+8+8+44). Since each record lasts one second, secs
        /// is also the number of records. FileMode.Open requires the file to exist already.
        /// </summary>
        public static void WriteEDFRecordingTime(string filename, int secs)
        {

            // "{0,-8}" pads with spaces to 8 characters but does not cut longer text; the Write
            // call below copies only the first 8 bytes.
            var s = String.Format("{0,-8}", secs);
            var stream = new FileStream(filename, FileMode.Open);

            stream.Seek(236, SeekOrigin.Begin);
            stream.Write(new ASCIIEncoding().GetBytes(s), 0, 8);

            stream.Close();

        }

        /// <summary>
        /// Turns each sample into two bytes, low byte first, and writes them at the stream's
        /// current position, flushing after every call. Only the low 16 bits of each value are
        /// kept.
        /// </summary>
        public static void AppendData(FileStream fs, int[] buf, bool use_2_complement)
        {

            byte[] wr_buf = new byte[buf.Length * 2];
            for (int i = 0; i < buf.Length; i++)
            {
                int val =buf[i];
                if (use_2_complement)
                {
                    // With use_2_complement, an unsigned 0..65535 sample becomes signed: 0 becomes
                    // -32768, stored as bytes 00 80; 40000 becomes 7232, stored as bytes 40 1C.
                    val = val - 32768; // minus 32768 to center


                    if (val < 0)
                    {
                        // For negative val, 65536 - |val| equals 65536 + val, the 16-bit
                        // two's-complement pattern; -1 becomes 65535, written as bytes FF FF.
                        val = 65536 - Math.Abs(val); // get the complement (calc from signed to unsigned)
                        byte b_h = (byte)((val >> 8) & 0xFF);
                        byte b_l = (byte)(val & 0xFF);
                        wr_buf[i * 2 + 1] = b_h;
                        wr_buf[i * 2 + 0] = b_l;
                    }
                    else
                    {
                        byte b_h = (byte)((val >> 8) & 0xFF);
                        byte b_l = (byte)(val & 0xFF);

                        wr_buf[i * 2 + 1] = b_h;
                        wr_buf[i * 2 + 0] = b_l;
                    }
                }
                else
                {
                    // Without the flag, the value's low 16 bits are written unchanged, so -1 and
                    // 65535 produce the same bytes.
                    byte b_h = (byte)((val >> 8) & 0xFF);
                    byte b_l = (byte)(val & 0xFF);

                    wr_buf[i * 2 + 1] = b_h;
                    wr_buf[i * 2 + 0] = b_l;
                }

            }

            // Flushing after each block pushes the samples to disk, so the file grows with every
            // call.
            fs.Write(wr_buf, 0, buf.Length * 2);
            fs.Flush();
        }

        /// <summary>
        /// 创建空白的EDF文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="digitalmin"></param>
        /// <param name="digitalmax"></param>
        /// <param name="label"></param>
        /// <param name="physicalDimensions"></param>
        /// <param name="physicalmin"></param>
        /// <param name="physicalmax"></param>
        /// <returns></returns>
        public static bool CreateEDF(string filename, int digitalmin, int digitalmax, string label, string physicalDimensions, double physicalmin, double physicalmax, string patientid, DateTime creationDate)
        {
            try
            {
                // Any existing file is removed first, so a new header never mixes with old data.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                // ASCII gives one byte per character, so the header's string length equals its
                // byte count: 256 for the general part plus 256 for the one signal.
                using (StreamWriter Sw = new StreamWriter(filename, false, Encoding.ASCII))
                {


                    // Declares 43200 one-second records up front; WriteEDFRecordingTime can later
                    // replace this count.
                    float _recordingLength = 12 * 3600; // 12 hours


                    int _height = 1;
                    int _width = 256;

                    string header = "";



                    string version_format = String.Format("{0,-8}", 0);
                    // Substring(0, 80) cuts longer ids to the fixed field width; shorter ones are
                    // padded with spaces.
                    string patient_id = String.Format("{0,-80}", patientid).Substring(0, 80);
                    string recordingCharacterisitc = String.Format("{0,-80}", "Startdate " + creationDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + " [SeldaRel]");
                    string startdataRecording = String.Format("{0,-8}", creationDate.ToString("dd.MM.yy"));
                    string startTimeRecording = String.Format("{0,-8}", creationDate.ToString("HH.mm.ss"));
                    // With one signal this is (1+1)*256 = 512, the length of the header written
                    // below.
                    string  numberOfBytesInHeader = String.Format("{0,-8}", (_height + 1) * 256);
                    string reserved = String.Format("{0,-44}", "");
                    string numberOfDataInRecord = String.Format("{0,-8}", (int)_recordingLength);  // since each PSG record is 1 second
                    string durationOfDataRecord = String.Format("{0,-8}", 1);
                    string numberOfSignalsInDataRecord = String.Format("{0,-4}", 1);

                    header += version_format;
                    header += patient_id;
                    header += recordingCharacterisitc;
                    header += startdataRecording;
                    header += startTimeRecording;
                    header += numberOfBytesInHeader;
                    header += reserved;
                    header += numberOfDataInRecord;
                    header += durationOfDataRecord;
                    header += numberOfSignalsInDataRecord;

                    // signal 1

                    // label								16
                    // transducerType						80
                    // physicalDimension				8
                    // physicalMin							8
                    // physicalMax							8
                    // digitalMin							8
                    // digitalMax							8
                    // prefiltering						    80
                    // nrs								    8
                    // reserved							    32
                    string _label = String.Format("{0,-16}", label).Substring(0, 16);
                    string _transducertype = String.Format("{0,-80}", "Ag/AgCl Electrode");
                    string _physicalDimensions = String.Format("{0,-8}", physicalDimensions).Substring(0, 8);
                    string _physicalMin = String.Format(CultureInfo.InvariantCulture, "{0,-8}", physicalmin).Substring(0, 8);
                    string _physicalMax = String.Format(CultureInfo.InvariantCulture, "{0,-8}", physicalmax).Substring(0, 8);
                    

                    // When the range exceeds signed 16 bits, both ends move down by 32768; for
                    // example, 0..65535 becomes -32768..32767.
                    if (digitalmax>32767)
                    {
                        digitalmin = digitalmin - 32768;
                        digitalmax = digitalmax - 32768;
                    }

                    string _digitalmin = String.Format("{0,-8}", digitalmin);
                    string _digitalmax = String.Format("{0,-8}", digitalmax);
                    string _prefiltering = String.Format("{0,-80}","HP:0.1Hz LP:75Hz");
                    // 256 samples per one-second record, so each data record takes 512 bytes.
                    string _nrs = String.Format("{0,-8}", _width);
                    string _reserved = String.Format("{0,-32}", "");

                    header += _label;
                    header += _transducertype;
                    header += _physicalDimensions;
                    header += _physicalMin;
                    header += _physicalMax;
                    header += _digitalmin;
                    header += _digitalmax;
                    header += _prefiltering;
                    header += _nrs;
                    header += _reserved;



                    // Only the header is written; the file holds no data records until AppendData
                    // adds them.
                    Sw.Write(header);

                    Sw.Close();
                }
                // Returns true on success; exceptions are rethrown, so false is never returned.
                return true;
            }
            catch (Exception err)
            {
                throw (err);
            }
        }
    }
}
