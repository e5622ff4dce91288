/*
 * Reads the first signal of an EDF file through EDF.EDFFile and returns its samples as doubles, or
 * an empty array if reading fails.
 */
using System;
using System.Linq;

namespace JaldeDex
{
    public class TelnerixEDF
    {
        public static double[] ReadSingleSignal(string filename)
        {
            try
            {
                var f = new EDF.EDFFile();
                f.readFile(filename);

                var header = f.Header;
                var record = f.DataRecords[0];

                var values = f.retrieveSignalSampleValues(header.Signals[0]).ToArray();







                return Array.ConvertAll(values, x => (double)x); 
            }
            catch(Exception ex)
            {
                if(ex is FormatException)
                {
                    Console.WriteLine(filename + " : FORMAT EXCEPTION");
                }
            }

            return new double[0];
        }


    }
}
