using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibEDF_DotNet;

namespace BrimeZo
{
    /// <summary>A recording folder's EDF files (one signal each, as the recorder writes them) as the viewer's signals.</summary>
    public static class RecordingFolder
    {
        public static List<myEDFSignal> ReadSignals(string folder, out DateTime start)
        {
            var signals = new List<myEDFSignal>();
            start = DateTime.MinValue;
            foreach (string file in Directory.GetFiles(folder, "*.edf").OrderBy(f => f))
            {
                var edf = new EDF.EDFFile();
                edf.readFile(file);
                var h = edf.Header.Signals[0];
                start = edf.Header.StartDateTime;
                var signal = new myEDFSignal
                {
                    name = h.Label,
                    sps = (float)(h.NumberOfSamplesPerDataRecord / edf.Header.DurationOfDataRecord),
                    dSamples = edf.retrieveSignalSampleValues(h).ToArray()
                };
                signal.PhysicalMinimum.Value = new[] { h.PhysicalMinimum };
                signal.PhysicalMaximum.Value = new[] { h.PhysicalMaximum };
                signals.Add(signal);
            }
            return signals;
        }

        /// <summary>"AIRMAX" when the signals carry AirMax names (a_T1, ...), else "ZMAX".</summary>
        public static string DeviceType(List<myEDFSignal> signals)
        {
            return signals.Any(s => s.name.StartsWith("a_")) ? "AIRMAX" : "ZMAX";
        }
    }
}
