// Stand-in for LibEDF_DotNet (not served here): the field types EDFField and VariableLengthDouble, and myEDFSignal,
// one EDF signal as the viewer holds it (name, samples a second, physical samples and range).
namespace LibEDF_DotNet
{
    public class EDFField
    {
        public string Name;
        public int AsciiLength;

        public EDFField(string name, int asciiLength)
        {
            Name = name;
            AsciiLength = asciiLength;
        }
    }

    public class VariableLengthDouble
    {
        public EDFField Field;
        public double[] Value = new double[0];

        public VariableLengthDouble(EDFField field)
        {
            Field = field;
        }
    }

    public class myEDFSignal
    {
        public string name;
        public float sps;
        public float[] dSamples;
        public VariableLengthDouble PhysicalMinimum = new VariableLengthDouble(new EDFField("PhysicalMinimum", 8));
        public VariableLengthDouble PhysicalMaximum = new VariableLengthDouble(new EDFField("PhysicalMaximum", 8));
    }
}
