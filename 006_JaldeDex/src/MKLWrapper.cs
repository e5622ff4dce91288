using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace JaldeDex
{
    /// <summary>The FFTs FFT.fft and FFT.ifft call; MathNet.Numerics does the transform, the result is multiplied by scale.</summary>
    public static class MKLWrapper
    {
        public static Complex[] MKL_FFT(Complex[] A, double scale)
        {
            var X = (Complex[])A.Clone();
            Fourier.Forward(X, FourierOptions.NoScaling);
            return X.Select(v => v * scale).ToArray();
        }

        public static Complex[] MKL_FFT_Inv(Complex[] A, double scale)
        {
            var X = (Complex[])A.Clone();
            Fourier.Inverse(X, FourierOptions.NoScaling);
            return X.Select(v => v * scale).ToArray();
        }
    }
}
