// Stand-in for the "EDF" C# reader library (not served here): EDFFile.readFile, Header.Signals, DataRecords and
// retrieveSignalSampleValues, the members JaldeDex.TelnerixEDF and the viewer call. It reads real EDF files (16-bit samples).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EDF
{
    public class EDFSignal
    {
        public string Label;
        public double PhysicalMinimum, PhysicalMaximum, DigitalMinimum, DigitalMaximum;
        public int NumberOfSamplesPerDataRecord;
        internal int Index;
    }

    public class EDFHeader
    {
        public int NumberOfBytes, NumberOfDataRecords;
        public double DurationOfDataRecord;
        public DateTime StartDateTime;
        public List<EDFSignal> Signals = new List<EDFSignal>();
    }

    public class EDFFile
    {
        public EDFHeader Header { get; private set; }
        /// <summary>Digital samples: one short[] per signal in each data record.</summary>
        public List<short[][]> DataRecords { get; } = new List<short[][]>();

        public void readFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            int pos = 0;
            string Field(int len) { var s = Encoding.ASCII.GetString(bytes, pos, len).Trim(); pos += len; return s; }
            double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

            var h = new EDFHeader();
            Field(8 + 80 + 80);
            DateTime.TryParseExact(Field(8) + Field(8), "dd.MM.yyHH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out h.StartDateTime);
            h.NumberOfBytes = (int)Num(Field(8));
            Field(44);
            h.NumberOfDataRecords = (int)Num(Field(8));
            h.DurationOfDataRecord = Num(Field(8));
            int ns = (int)Num(Field(4));
            var cols = new string[10][];
            int[] widths = { 16, 80, 8, 8, 8, 8, 8, 80, 8, 32 };
            for (int c = 0; c < 10; c++)
            {
                cols[c] = new string[ns];
                for (int s = 0; s < ns; s++) cols[c][s] = Field(widths[c]);
            }
            for (int s = 0; s < ns; s++)
                h.Signals.Add(new EDFSignal
                {
                    Index = s,
                    Label = cols[0][s],
                    PhysicalMinimum = Num(cols[3][s]), PhysicalMaximum = Num(cols[4][s]),
                    DigitalMinimum = Num(cols[5][s]), DigitalMaximum = Num(cols[6][s]),
                    NumberOfSamplesPerDataRecord = (int)Num(cols[8][s])
                });
            Header = h;

            int recordBytes = 2 * h.Signals.Sum(s => s.NumberOfSamplesPerDataRecord);
            pos = h.NumberOfBytes;
            DataRecords.Clear();
            while (recordBytes > 0 && pos + recordBytes <= bytes.Length && (h.NumberOfDataRecords < 0 || DataRecords.Count < h.NumberOfDataRecords))
            {
                var rec = new short[ns][];
                for (int s = 0; s < ns; s++)
                {
                    rec[s] = new short[h.Signals[s].NumberOfSamplesPerDataRecord];
                    Buffer.BlockCopy(bytes, pos, rec[s], 0, rec[s].Length * 2);
                    pos += rec[s].Length * 2;
                }
                DataRecords.Add(rec);
            }
        }

        /// <summary>The signal's samples in physical units.</summary>
        public List<float> retrieveSignalSampleValues(EDFSignal signal)
        {
            double scale = (signal.PhysicalMaximum - signal.PhysicalMinimum) / (signal.DigitalMaximum - signal.DigitalMinimum);
            return DataRecords.SelectMany(r => r[signal.Index])
                .Select(d => (float)(signal.PhysicalMinimum + (d - signal.DigitalMinimum) * scale)).ToList();
        }
    }
}
