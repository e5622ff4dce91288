/*
 * Moves numeric arrays and objects between memory and disk in three formats: MATLAB .mat files
 * built with csmatio, BinaryFormatter streams (gzip-compressed or plain), and text files with one
 * number per line. Each SaveToMatlabFile overload turns its input into one named MLDouble or
 * MLCell, puts it in a one-item list and hands it to MatFileWriter, so each call writes a file
 * holding a single variable. The QuickSave overloads route into those writers with a fixed
 * variable name and path. The text and gzip loaders return null when the file is missing instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization.Formatters.Binary;
using csmatio.io;
using csmatio.types;

namespace JaldeDex
{
    public class FileIO
    {
        /// <summary>
        /// Every QuickSave overload writes variable "myc" to the same fixed path on drive Z:, so
        /// each call replaces whatever the previous call saved there.
        /// </summary>
        public static void QuickSave(double[] a)
        {
            FileIO.SaveToMatlabFile(a, "myc", "z:\\mat_file.mat");
        }
        /// <summary>
        /// Integer data goes through Misc.IntToDouble first, because the .mat writers here take
        /// double values.
        /// </summary>
        public static void QuickSave(int[] a)
        {
            FileIO.SaveToMatlabFile(Misc.IntToDouble(a), "myc", "z:\\mat_file.mat");
        }

        public static void QuickSave(double[][] a)
        {
            FileIO.SaveToMatlabFile(a, "myc", "z:\\mat_file.mat");
        }

        public static void QuickSave(double[,] a)
        {
            FileIO.SaveToMatlabFile(a, "myc", "z:\\mat_file.mat");
        }

        public static void QuickSave(Complex[,] a)
        {
            FileIO.SaveToMatlabFile(a, "myc", "z:\\mat_file.mat");
        }
        public static void QuickSave(Complex[][] a)
        {
            FileIO.SaveToMatlabFile(a, "myc", "z:\\mat_file.mat");
        }

        /// <summary>
        /// Writes a 1-by-N cell array where N counts only the non-null outer entries. Each entry
        /// becomes a 1-by-2 cell holding two count-by-7 matrices built from inner lists [0] and
        /// [1]. Each inner array needs at least two lists, and each SketchSegment's ToArray must
        /// yield at least seven values, of which only the first seven are stored.
        /// </summary>
        public static void SaveToMatlabFile(List<SketchSegment>[][] AllSegments, string varname, string filename)
        {
            int numNulls = 0;
            // Nulls are counted first because the cell's size is fixed when it is constructed: 5
            // entries with 2 nulls give a 1-by-3 cell.
            for (int ij = 0; ij < AllSegments.Length; ij++) { if (AllSegments[ij] == null) { numNulls++; } }

            var f8da = new MLCell(varname, new int[] { 1, AllSegments.Length - numNulls });

            // The separate output index keeps skipped nulls from leaving gaps, so input entries 0,
            // 2 and 3 land in cells 0, 1 and 2.
            int cell = 0;
            for (var sk = 0; sk < AllSegments.Length; sk++)
            {
                if (AllSegments[sk] == null) continue;
                var t1 = AllSegments[sk][0];
                var t2 = AllSegments[sk][1];

                // Row i of each matrix is one segment, and column j holds its j-th value.
                var f8das = new MLDouble("", new int[] { t1.Count, 7 });
                var f8dd = new MLDouble("", new int[] { t2.Count, 7 });
                var t3 = new double[t1.Count][];
                var t4 = new double[t2.Count][];
                for (var i = 0; i < t1.Count; i++)
                {
                    t3[i] = t1[i].ToArray();
                    for (var j = 0; j < 7; j++)
                    {
                        f8das.Set(t3[i][j], i, j);
                    }
                }
                for (var i = 0; i < t2.Count; i++)
                {
                    t4[i] = t2[i].ToArray();
                    for (var j = 0; j < 7; j++)
                    {
                        f8dd.Set(t4[i][j], i, j);
                    }
                }

                var f8daa = new MLCell("", new int[] { 1, 2 });
                f8daa[0, 0] = f8das;
                f8daa[0, 1] = f8dd;
                f8da[cell++] = f8daa;
            }

            var list = new List<MLArray>();
            list.Add(f8da);

            // Constructing the writer is the only call made on it, so construction is what writes
            // the file; false is passed as its compression flag.
            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }
        public static void SaveToMatlabFile(double[] pout, string varname, string filename)
        {
            // Passing 1 as the row count stores the data as a 1-by-N row vector.
            var pout1 = new MLDouble(varname, pout, 1);


            var list = new List<MLArray>();
            list.Add(pout1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }

        public static void SaveToMatlabFile(Complex[] pout, string varname, string filename)
        {
            // MLDouble takes real and imaginary parts as separate arrays, so the complex values
            // are split element by element.
            var poutreal = new double[pout.Length];
            var poutimg = new double[pout.Length];

            for (var i = 0; i < poutreal.Length; i++)
            {
                poutreal[i] = pout[i].Real;
                poutimg[i] = pout[i].Imaginary;
            }

            var in1 = new MLDouble(varname, poutreal, poutimg, 1);

            var list = new List<MLArray>();
            list.Add(in1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);

        }


        public static void SaveToMatlabFile(double[][] pout, string varname, string filename)
        {
            var in1 = new MLDouble(varname, pout);


            var list = new List<MLArray>();
            list.Add(in1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }

        public static void SaveToMatlabFile(Complex[,] pout, string varname, string filename)
        {
            // The rectangular array is copied into jagged real and imaginary arrays of the same
            // shape, because the MLDouble constructor used here takes jagged arrays.
            var rows = pout.GetLength(0);
            var cols = pout.GetLength(1);

            var images = new double[rows][];
            var reals = new double[rows][];
            for (var i = 0; i < rows; i++)
            {
                reals[i] = new double[cols];
                images[i] = new double[cols];

                for (var j = 0; j < cols; j++)
                {
                    reals[i][j] = pout[i, j].Real;
                    images[i][j] = pout[i, j].Imaginary;
                }
            }

            var in1 = new MLDouble(varname, reals, images);


            var list = new List<MLArray>();
            list.Add(in1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }

        public static void SaveToMatlabFile(double[,] pout, string varname, string filename)
        {
            var rows = pout.GetLength(0);
            var cols = pout.GetLength(1);

            // This is the same rectangular-to-jagged copy as the complex overload, without the
            // imaginary part.
            var data = new double[rows][];

            for (var i = 0; i < rows; i++)
            {
                data[i] = new double[cols];
                for (var j = 0; j < cols; j++)
                {
                    data[i][j] = pout[i, j];
                }
            }

            var in1 = new MLDouble(varname, data);


            var list = new List<MLArray>();
            list.Add(in1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }
        public static void SaveToMatlabFile(Complex[][] pout, string varname, string filename)
        {
            // The column count comes from the first row, so there must be at least one row and
            // every row must have at least that many elements; longer rows are cut to the first
            // row's length.
            var rows = pout.Length;
            var cols = pout[0].Length;

            var images = new double[rows][];
            var reals = new double[rows][];
            for (var i = 0; i < rows; i++)
            {
                reals[i] = new double[cols];
                images[i] = new double[cols];

                for (var j = 0; j < cols; j++)
                {
                    reals[i][j] = pout[i][j].Real;
                    images[i][j] = pout[i][j].Imaginary;
                }
            }

            var in1 = new MLDouble(varname, reals, images);


            var list = new List<MLArray>();
            list.Add(in1);

            MatFileWriter mfw = new MatFileWriter(filename, list, false);
        }
        /// <summary>
        /// Values are narrowed to float before serializing, so the file holds a single-precision
        /// float[], and a reader must cast the result to float[], not double[].
        /// </summary>
        public static void SaveToGZip(double[] array, string filename)
        {
            BinaryFormatter binFormatter = new BinaryFormatter();

            var array2 = Array.ConvertAll<double, float>(array.ToArray(), item => (float)item);

            using (FileStream fileStream = File.Create(filename))
            {
                // The gzip stream is disposed inside the file stream's using, so its final
                // compressed block is flushed before the file is closed.
                using (GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Compress))
                {
                    binFormatter.Serialize(gzipStream, array2);
                }
            }
        }
        /// <summary>
        /// Returns the immediate subfolders of root that contain a file named "EEG L.edf". Each
        /// path gets a trailing backslash so callers can append file names directly, as the HR
        /// methods do.
        /// </summary>
        public static List<string> GetEDFFolders(string root)
        {
            var subded = System.IO.Directory.GetDirectories(root, "*");
            var actualfolders = new List<string>();

            foreach (var sub in subded)
            {
                if (File.Exists(sub + "\\EEG L.edf"))
                {
                    actualfolders.Add(sub + "\\");
                }

            }

            return actualfolders;
        }
        /// <summary>
        /// This is the same gzip-wrapped BinaryFormatter write as SaveToGZip, applied to any
        /// serializable object without conversion.
        /// </summary>
        public static void SaveObjectToGZip(object o, string filename)
        {
            BinaryFormatter binFormatter = new BinaryFormatter();



            using (FileStream fileStream = File.Create(filename))
            {
                using (GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Compress))
                {
                    binFormatter.Serialize(gzipStream, o);
                }
            }
        }
        /// <summary>
        /// Lets callers treat a missing file as no data: it returns an empty array where
        /// LoadFromASCII would return null.
        /// </summary>
        public static double[] LoadFromASCIIOrEmpty(string filename)
        {
            if (File.Exists(filename))
            {
                return LoadFromASCII(filename);
            }
            return new double[0];
        }
        /// <summary>
        /// Reads one number per line with the invariant culture, so the decimal separator is a dot.
        /// It returns null if the file does not exist. A blank or non-numeric line makes
        /// Double.Parse throw FormatException.
        /// </summary>
        public static double[] LoadFromASCII(string filename)
        {
            if (!File.Exists(filename))
            {
                return null;
            }

            var double_list = new List<double>();

            using (StreamReader file = new StreamReader(filename))
            {
                while (!file.EndOfStream)
                {
                    double_list.Add(Double.Parse(file.ReadLine(), System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
            }
            return double_list.ToArray();
        }

        public static void SaveToASCII(double[] a, string filename)
        {

            using (StreamWriter file = new StreamWriter(filename))
            {
                for (int i = 0; i < a.Length; i++)
                {
                    // The invariant culture here matches LoadFromASCII, so a file written on a
                    // machine that uses comma decimal separators still reads back the same.
                    file.WriteLine(a[i].ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                }
            }
        }

        public static void SaveToASCII(int[] a, string filename)
        {

            using (StreamWriter file = new StreamWriter(filename))
            {
                for (int i = 0; i < a.Length; i++)
                {
                    file.WriteLine(a[i].ToString());
                }
            }
        }
        /// <summary>
        /// FileMode.Create truncates an existing file, and FileShare.None keeps other handles off
        /// the file while it is being written.
        /// </summary>
        public static void SaveObjectToBinary(object o, string filename)
        {
            BinaryFormatter bf = new BinaryFormatter();
            using Stream fs = new FileStream(filename,
               FileMode.Create,
               FileAccess.Write, FileShare.None);

            bf.Serialize(fs, o);
            fs.Close();
        }
        /// <summary>
        /// There is no existence check here, so a missing file makes FileMode.Open throw instead of
        /// returning null. The caller casts the returned object to the type that was saved.
        /// </summary>
        public static object LoadObjectFromBinary(string filename)
        {
            using Stream fs = new FileStream(filename,
                FileMode.Open,
                FileAccess.Read, FileShare.None);

            BinaryFormatter bf = new BinaryFormatter();
            // Deserialize the data.
            var o = bf.Deserialize(fs);
            fs.Close();
            return o;
        }
        /// <summary>
        /// Reads the format written by SaveObjectToGZip and returns null when the file is missing.
        /// Returning from inside both usings still disposes the gzip and file streams.
        /// </summary>
        public static object LoadObjectFromGZip(string filename)
        {


            if (!File.Exists(filename))
            {
                return null;
            }

            BinaryFormatter binFormatter = new BinaryFormatter();

            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
            {


                using (GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                {
                    return binFormatter.Deserialize(gzipStream);
                }
            }
        }

        public static void ziptest()
        {
        }





    }
}
