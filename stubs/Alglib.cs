// Stand-in for ALGLIB's old FFT API (AP.Complex, alglib.fft), which no package serves.
// Only the members ExpertMath calls; the transforms are handed on to MathNet.Numerics.
using MathNet.Numerics.IntegralTransforms;

namespace AP
{
    public struct Complex
    {
        public double x;
        public double y;
    }
}

namespace alglib
{
    public static class fft
    {
        /// <summary>
        /// Forward transform of a real array, unscaled, with all n outputs.
        /// </summary>
        public static void fftr1d(ref double[] a, int n, ref AP.Complex[] f)
        {
            System.Numerics.Complex[] c = new System.Numerics.Complex[n];
            for (int i = 0; i < n; i++)
                c[i] = a[i];
            Fourier.Forward(c, FourierOptions.NoScaling);
            f = ToAP(c);
        }

        /// <summary>
        /// Inverse transform in place, scaled by 1/n.
        /// </summary>
        public static void fftc1dinv(ref AP.Complex[] a, int n)
        {
            System.Numerics.Complex[] c = new System.Numerics.Complex[n];
            for (int i = 0; i < n; i++)
                c[i] = new System.Numerics.Complex(a[i].x, a[i].y);
            Fourier.Inverse(c, FourierOptions.AsymmetricScaling);
            a = ToAP(c);
        }

        static AP.Complex[] ToAP(System.Numerics.Complex[] c)
        {
            AP.Complex[] r = new AP.Complex[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                r[i].x = c[i].Real;
                r[i].y = c[i].Imaginary;
            }
            return r;
        }
    }
}
