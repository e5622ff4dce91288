// Stand-in for csmatio (not served here): MatFileWriter, MLArray, MLDouble and MLCell, the members JaldeDex.FileIO
// calls. It writes real, uncompressed MAT level-5 files (double, complex double and cell arrays).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using csmatio.io;
using csmatio.types;

namespace csmatio.types
{
    public abstract class MLArray
    {
        public string Name { get; }
        public int[] Dimensions { get; }
        protected MLArray(string name, int[] dims) { Name = name ?? ""; Dimensions = dims; }
        public int M => Dimensions[0];
        internal abstract int ClassType { get; }
        internal virtual bool IsComplex => false;
        internal abstract void WriteContent(BinaryWriter w);
    }

    public class MLDouble : MLArray
    {
        readonly double[] re, im; // column-major

        public MLDouble(string name, int[] dims) : base(name, dims) { re = new double[dims[0] * dims[1]]; }
        public MLDouble(string name, double[] vals, int m) : base(name, new[] { m, m == 0 ? 0 : vals.Length / m }) { re = (double[])vals.Clone(); }
        public MLDouble(string name, double[] real, double[] imag, int m) : this(name, real, m) { im = (double[])imag.Clone(); }
        public MLDouble(string name, double[][] vals) : base(name, new[] { vals.Length, vals.Length == 0 ? 0 : vals[0].Length }) { re = ColumnMajor(vals); }
        public MLDouble(string name, double[][] real, double[][] imag) : this(name, real) { im = ColumnMajor(imag); }

        static double[] ColumnMajor(double[][] rows)
        {
            int m = rows.Length, n = m == 0 ? 0 : rows[0].Length;
            var d = new double[m * n];
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++) d[j * m + i] = rows[i][j];
            return d;
        }

        public void Set(double val, int m, int n) => re[n * M + m] = val;

        internal override int ClassType => 6;
        internal override bool IsComplex => im != null;
        internal override void WriteContent(BinaryWriter w)
        {
            MatFileWriter.WriteDoubles(w, re);
            if (im != null) MatFileWriter.WriteDoubles(w, im);
        }
    }

    public class MLCell : MLArray
    {
        readonly MLArray[] cells;
        public MLCell(string name, int[] dims) : base(name, dims) { cells = new MLArray[dims[0] * dims[1]]; }
        public MLArray this[int m, int n] { set => cells[n * M + m] = value; }
        public MLArray this[int index] { set => cells[index] = value; }

        internal override int ClassType => 1;
        internal override void WriteContent(BinaryWriter w)
        {
            foreach (var c in cells) MatFileWriter.WriteMatrix(w, c ?? new MLDouble("", new[] { 0, 0 }));
        }
    }
}

namespace csmatio.io
{
    public class MatFileWriter
    {
        const int miINT8 = 1, miINT32 = 5, miUINT32 = 6, miDOUBLE = 9, miMATRIX = 14;

        public MatFileWriter(string fileName, ICollection<MLArray> data, bool compress)
        {
            using var w = new BinaryWriter(File.Create(fileName));
            var text = $"MATLAB 5.0 MAT-file, Platform: .NET, Created on: {DateTime.Now:ddd MMM dd HH:mm:ss yyyy}".PadRight(116);
            w.Write(Encoding.ASCII.GetBytes(text.Substring(0, 116)));
            w.Write(new byte[8]);
            w.Write((short)0x0100);
            w.Write(Encoding.ASCII.GetBytes("IM"));
            foreach (var a in data) WriteMatrix(w, a);
        }

        internal static void WriteMatrix(BinaryWriter w, MLArray a)
        {
            var ms = new MemoryStream();
            var b = new BinaryWriter(ms);
            WriteElement(b, miUINT32, new byte[] { (byte)a.ClassType, (byte)(a.IsComplex ? 0x08 : 0), 0, 0, 0, 0, 0, 0 });
            var dims = new byte[a.Dimensions.Length * 4];
            Buffer.BlockCopy(a.Dimensions, 0, dims, 0, dims.Length);
            WriteElement(b, miINT32, dims);
            WriteElement(b, miINT8, Encoding.ASCII.GetBytes(a.Name));
            a.WriteContent(b);
            b.Flush();
            w.Write(miMATRIX);
            w.Write((int)ms.Length);
            w.Write(ms.ToArray());
        }

        internal static void WriteDoubles(BinaryWriter w, double[] d)
        {
            var bytes = new byte[d.Length * 8];
            Buffer.BlockCopy(d, 0, bytes, 0, bytes.Length);
            WriteElement(w, miDOUBLE, bytes);
        }

        static void WriteElement(BinaryWriter w, int type, byte[] data)
        {
            w.Write(type);
            w.Write(data.Length);
            w.Write(data);
            w.Write(new byte[(8 - data.Length % 8) % 8]);
        }
    }
}
