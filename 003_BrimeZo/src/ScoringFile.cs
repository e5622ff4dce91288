/*
 * Holds per-recording arrays, filter weights, a hypnogram and lights-off and lights-on values, and
 * saves or loads them with BinaryFormatter. Loading passes through a binder that resolves each
 * type named in the file and rejects any whose element type is outside this assembly and is
 * neither a primitive nor string.
 */
using System;
using System.Runtime.Serialization;

namespace BrimeZo
{
    [Serializable]
    class ScoringFile
    {
        public float[] sigZooms;
        public double[][] ann_grid;
        public double[][] ag;
        /// <summary>
        /// A loaded object gets its saved value, because BinaryFormatter does not run field
        /// initializers.
        /// </summary>
        public int epochn  = 1;
        public double[,] filterWeights;
        public int[] hypnogram;
        public int lights_out;
        public int lights_on;
        public static void WriteToBinaryFile<T>(string filePath, T objectToWrite, bool append = false)
        {
            // With append true the object is written after whatever the file already holds, yet
            // ReadFromBinaryFile reads back only the first object.
            using (System.IO.Stream stream = System.IO.File.Open(filePath, append ? System.IO.FileMode.Append : System.IO.FileMode.Create))
            {
                var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                binaryFormatter.Serialize(stream, objectToWrite);
            }
        }

        public static T ReadFromBinaryFile<T>(string filePath)
        {
            using (System.IO.Stream stream = System.IO.File.Open(filePath, System.IO.FileMode.Open))
            {
                var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                binaryFormatter.Binder = new ScoringFileBinder();
                return (T)binaryFormatter.Deserialize(stream);
            }
        }

        // Only lets this program's own types and arrays of primitive values be restored.
        sealed class ScoringFileBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes GetType return null instead of throwing on an unknown name,
                // so the check below raises its own SerializationException.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null)
                    throw new SerializationException("Unknown type in scoring file: " + typeName);

                Type elementType = type;
                // Strips array ranks, so float[], double[][] and double[,] are judged by their
                // element types, float or double.
                while (elementType.IsArray)
                    elementType = elementType.GetElementType();

                if (elementType.Assembly == typeof(ScoringFile).Assembly || elementType.IsPrimitive || elementType == typeof(string))
                    return type;

                throw new SerializationException("Type not allowed in scoring file: " + typeName);
            }
        }

    }

    public class DoubleAlphaRange
    {
        public int x1;
        public int x2;

        public bool hasSpindlePeak;
    }
}
