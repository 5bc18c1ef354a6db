/*
 * Turns raw ADC vibration records into per-channel acceleration, velocity and displacement signals
 * with their spectra, then answers single-value queries against those spectra.
 * LoadSample_WithOriginalSampleObject reads a Sample and creates one CalculatedSampleChannel for
 * each non-empty direction array. It scales, de-means and de-spikes each array, then alternates
 * fft and IntegrateWithFilter so that velocity is built from acceleration and displacement from
 * velocity. calcValue later selects a channel by bearing index and axis, can fill an envelope
 * spectrum through bpf, hilbert and fft, and finds the shaft peak near the passport speed. It
 * turns a harmonic code into a frequency with getFreq and dispatches to a search helper through
 * findAll. Apart from the filter coefficients the class holds no static state, so the helpers
 * communicate only through their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AP;
using Localization;

namespace ExpertMath
{
    /// <summary>
    /// Every member is static, and the results of one call reach the next only through the arrays
    /// passed in or returned.
    /// </summary>
    public static class MathLib
    {
        /// <summary>
        /// Records which sensor axis a channel came from. The loader assigns Vertical, Horizontal
        /// or Axial according to which array was read, and calcValue maps position letters onto the
        /// same three values to find its channel.
        /// </summary>
        public enum Direction
        {
            NotSelected,
            Vertical,
            Horizontal,
            Axial
        }

        #region Filtration

        // Коэффициенты фильтра Баттерворта 4-го порядка, частота среза 1Hz
        private const double b_0 = 0.9996716788192337;
        /// <summary>
        /// The numerator is symmetric: its taps run b_0, b_1, b_2, b_1, b_0. b_3 equals b_1, and
        /// b_0 is reused for the newest tap in the loop, so four constants describe five taps.
        /// </summary>
        private const double b_1 = -3.9986867152769348;
        private const double b_2 = 5.998030072915403;
        private const double b_3 = -3.9986867152769348;
        /// <summary>
        /// The feedback terms are added in the difference equation, so their signs already include
        /// the minus of the usual denominator form; a_o weights the output four samples back.
        /// </summary>
        private const double a_1 = 3.9993432498229335;
        private const double a_2 = -5.998029965120606;
        private const double a_3 = 3.998030180730934;
        private const double a_o = -0.9993434654332651;

        // Коэффициенты фильтра Баттерворта 4-го порядка, частота среза 2Hz
        private const double b1_0 = 0.999343465427194;
        private const double b1_1 = -3.997373861708776;
        private const double b1_2 = 5.9960607925631635;
        private const double b1_3 = -3.997373861708776;
        private const double a1_1 = 3.9986864996509;
        private const double a1_2 = -5.99606036152555;
        private const double a1_3 = 3.99606122376662;
        private const double a1_o = -0.9986873618920332;

        // Коэффициенты фильтра Баттерворта 3-го порядка, частота среза 1Hz
        private const double c_0 = 0.9997487041671399;
        /// <summary>
        /// The third-order numerator is c_0, -c_1, c_1, -c_0. The filter code applies the sign
        /// flips, so only two magnitudes are stored.
        /// </summary>
        private const double c_1 = 2.9992461125014196;
        private const double d_1 = 2.9994973451767484;
        private const double d_2 = -2.998994816676495;
        private const double d_3 = 0.9994974714838754;

        // Коэффициенты фильтра Бесселя 3-го порядка, частота среза 2Hz
        private const double _c_0 = 0.9989741467288882;
        /// <summary>
        /// Same layout as the c_/d_ set: the filter code builds the numerator _c_0, -_c_1, _c_1,
        /// -_c_0, and _d_1 to _d_3 weight the three previous outputs.
        /// </summary>
        private const double _c_1 = 2.9969224401866645;
        private const double _d_1 = 2.998777225346027;
        private const double _d_2 = -2.997555073619358;
        private const double _d_3 = 0.9987778481464069;

        /// <summary>
        /// Фильтрация по наивысшей частоте. Параметры настроены для фильтра четвёртого порядка. Частота среза 1Hz
        /// </summary>
        /// <param name="x">Не окончательный сигнал</param>
        /// <returns>Окончательный сигнал</returns>
        public static double[] hpf_butter_4ord_1Hz(double[] x)
        {
            // Fourth-order recursive filter: each output sums five weighted inputs and four
            // weighted earlier outputs. The first four outputs are written unconditionally, so x
            // needs at least four samples or indexing throws.
            double[] y = new double[x.Length];

            // Start-up rows use the same equation with every sample before x[0] and y[0] taken as
            // zero, which is why each row drops the terms that would reach before the start.
            y[0] = b_0 * x[0];
            y[1] = b_0 * x[1] + b_1 * x[0] + a_1 * y[0];
            y[2] = b_0 * x[2] + b_1 * x[1] + b_2 * x[0] + a_1 * y[1] + a_2 * y[0];
            y[3] = b_0 * x[3] + b_1 * x[2] + b_2 * x[1] + b_3 * x[0] + a_1 * y[2] + a_2 * y[1] + a_3 * y[0];

            // From index 4 onward the full history exists, and each output needs the four
            // preceding outputs, so the loop must run in ascending order.
            for (int i = 4; i < x.Length; i++)
            {
                // Terms run oldest first: b_0 weights both x[i-4] and x[i], and a_o to a_1 weight
                // y[i-4] to y[i-1].
                y[i] = b_0 * x[i - 4] + b_1 * x[i - 3] + b_2 * x[i - 2] + b_3 * x[i - 1] + b_0 * x[i] + a_o * y[i - 4] + a_3 * y[i - 3] + a_2 * y[i - 2] + a_1 * y[i - 1];
            }

            return y;
        }// hpf_butter_4ord_1Hz

        /// <summary>
        /// Фильтрация по наивысшей частоте. Параметры настроены для фильтра четвёртого порядка. Частота среза 2Hz
        /// </summary>
        /// <param name="x">Не окончательный сигнал</param>
        /// <returns>Окончательный сигнал</returns>
        public static double[] hpf_butter_4ord_2Hz(double[] x)
        {
            // Same recursion and four-sample minimum as the 1 Hz variant, using the b1_/a1_
            // coefficient set.
            double[] y = new double[x.Length];

            // Start-up rows again treat samples before the first as zero.
            y[0] = b1_0 * x[0];
            y[1] = b1_0 * x[1] + b1_1 * x[0] + a1_1 * y[0];
            y[2] = b1_0 * x[2] + b1_1 * x[1] + b1_2 * x[0] + a1_1 * y[1] + a1_2 * y[0];
            y[3] = b1_0 * x[3] + b1_1 * x[2] + b1_2 * x[1] + b1_3 * x[0] + a1_1 * y[2] + a1_2 * y[1] + a1_3 * y[0];

            for (int i = 4; i < x.Length; i++)
            {
                // Oldest-first terms, with b1_0 used for both the oldest and the newest input.
                y[i] = b1_0 * x[i - 4] + b1_1 * x[i - 3] + b1_2 * x[i - 2] + b1_3 * x[i - 1] + b1_0 * x[i] + a1_o * y[i - 4] + a1_3 * y[i - 3] + a1_2 * y[i - 2] + a1_1 * y[i - 1];
            }

            return y;
        }// hpf_butter_4ord_2Hz

        /// <summary>
        /// Фильтрация по наивысшей частоте. Параметры настроены для фильтра третьего порядка. Частота среза 1Hz
        /// </summary>
        /// <param name="x">Не окончательный сигнал</param>
        /// <returns>Окончательный сигнал</returns>
        public static double[] hpf_butter_3ord_1Hz(double[] x)
        {
            // Third-order recursion: four weighted inputs and three earlier outputs per sample.
            // The three start-up rows index x[2], so x needs at least three samples.
            double[] y = new double[x.Length];

            // Start-up rows assume zero history; the unary minus on c_1 gives the second numerator
            // tap its negative sign.
            y[0] = c_0 * x[0];
            y[1] = c_0 * x[1] + -c_1 * x[0] + d_1 * y[0];
            y[2] = c_0 * x[2] + -c_1 * x[1] + c_1 * x[0] + d_1 * y[1] + d_2 * y[0];

            // From index 3 the complete three-sample history is available.
            for (int i = 3; i < x.Length; i++)
            {
                // Numerator from oldest to newest is -c_0, c_1, -c_1, c_0; d_3 to d_1 weight
                // y[i-3] to y[i-1].
                y[i] = -c_0 * x[i - 3] + c_1 * x[i - 2] + -c_1 * x[i - 1] + c_0 * x[i] + d_3 * y[i - 3] + d_2 * y[i - 2] + d_1 * y[i - 1];
            }

            return y;
        }// hpf_butter_3ord_1Hz
        /// <summary>
        /// Same third-order recursion and three-sample minimum as hpf_butter_3ord_1Hz, using the
        /// _c/_d coefficients.
        /// </summary>
        public static double[] hpf_bessel_3ord_2Hz(double[] x)
        {
            double[] y = new double[x.Length];

            y[0] = _c_0 * x[0];
            y[1] = _c_0 * x[1] + -_c_1 * x[0] + _d_1 * y[0];
            y[2] = _c_0 * x[2] + -_c_1 * x[1] + _c_1 * x[0] + _d_1 * y[1] + _d_2 * y[0];

            for (int i = 3; i < x.Length; i++)
            {
                y[i] = -_c_0 * x[i - 3] + _c_1 * x[i - 2] + -_c_1 * x[i - 1] + _c_0 * x[i] + _d_3 * y[i - 3] + _d_2 * y[i - 2] + _d_1 * y[i - 1];
            }

            return y;
        }// hpf_bessel_3ord_2Hz
        #endregion

        /// <summary>
        /// Returns a new array with the arithmetic mean subtracted and leaves x unchanged. Example:
        /// {1, 2, 6} has mean 3 and becomes {-2, -1, 3}.
        /// </summary>
        static double[] removeDC(double[] x)
        {
            double[] output = new double[x.Length];
            double mid;
            double sum = 0;
            foreach (var el in x)
                sum += el;
            // An empty array gives 0/0 here, but the loop then has nothing to write, so an empty
            // array is returned.
            mid = sum / x.Length;
            for (int i = 0; i < x.Length; i++)
                output[i] = x[i] - mid;
            return output;
        }

        /// <summary>
        /// normalize divides every raw count by this value; for example, a count of 150 becomes
        /// 0.5.
        /// </summary>
        private const double ENGINEERING_CONST = 300.0;

        /// <summary>
        /// Циферное -> g
        /// </summary>
        /// <param name="accel">Выходной массив</param>
        /// <param name="value">Входной массив</param>
        public static void normalize(ref double[] accel, ref short[] value)
        {
            // A fresh array is assigned to accel, so any array the caller passed in is left
            // untouched. value is read but never reassigned.
            int len = value.Length;
            accel = new double[len];

            for (int i = 0; i < len; i++)
                accel[i] = value[i] / ENGINEERING_CONST;
        }//normalize
        /// <summary>
        /// Интегрирование.
        /// </summary>
        /// <param name="y">Результат работы функции</param>
        /// <param name="x">Входной массив</param>
        /// <param name="val"></param>
        public static void integral(ref double[] y, ref double[] x, double val)
        {
            // Computes a running sum of x with no time step, high-passes it at 1 Hz to remove the
            // drift the sum builds up, then scales it by val × 1.414 / 30. y must already be at
            // least as long as x because it is written before the filter replaces it, and x needs
            // at least three samples for the filter.
            y[0] = x[0];

            for (int i = 1; i < x.Length; i++)
            {
                y[i] = y[i - 1] + x[i];
            }

            // The filter returns a new array; because y is a ref parameter, the caller's variable
            // ends up pointing to it.
            y = hpf_butter_3ord_1Hz(y);
            for (int i = 0; i < x.Length; i++)
                y[i] = y[i] * val * 1.414 / 30.0;
        }
        /// <summary>
        /// Интегрирование ускорений массива с фильтром. 
        /// </summary>        
        /// <param name="input">Ускорения</param>
        /// <param name="samplingFreq">Частота дискретизации(аналого-цифрового преобразования)</param>
        /// <returns>Скорости в мм/с</returns>
        public static double[] IntegrateWithFilter(double[] input, int samplingFreq)
        {
            // Writes the input twice, back to back, so the filter start-up and the integration
            // start-up both settle during the first copy, and only the second copy is returned.
            // Example: 25000 samples become a 50000-sample buffer, and Skip(25000).Take(25000)
            // keeps the later half. The input needs at least two samples so that the doubled
            // buffer meets the filter's four-sample minimum.
            var Extended = new double[input.Length * 2];
            Array.Copy(input,0, Extended,0,input.Length);
            Array.Copy(input, 0, Extended, input.Length, input.Length);
            // High-passing before integration keeps the offset and slow components of the input
            // out of the running sum, where they would otherwise grow into a ramp.
            Extended = hpf_butter_4ord_2Hz(Extended);
            var Integrated = Integrate(Extended, samplingFreq);
            // The integration constant and leftover low frequencies still shift the result, so the
            // mean is removed and the signal is high-passed a second time.
            Integrated = removeDC(Integrated);
            Integrated = hpf_butter_4ord_2Hz(Integrated);
            // The result has the same length as the input and lines up with it sample for sample.
            Integrated = Integrated.Skip(input.Length).Take(input.Length).ToArray();
            return Integrated;
        }
        /// <summary>
        /// Интегрирование ускорения методом трапеций. 
        /// V(i) = V(i-1) - (A(i-1) + A(i)) * 1000 / (2 * samplingFreq)
        /// </summary>        
        /// <param name="input">Ускорения</param>
        /// <param name="samplingFreq">Частота дискретизации(аналого-цифрового преобразования)</param>
        /// <returns>Скорости в мм/с</returns>
        static double[] Integrate(double[] input, int samplingFreq)
        {
            // Trapezoid rule with a negated result and a factor of 1000: every step subtracts
            // 1000·dt·(A[i-1] + A[i]) / 2. Example: samplingFreq 25000 gives dt = 0.00004 and
            // coeff = 0.02, and A = {1, 1} yields {-0.02, -0.06}.
            var result = new double[input.Length];
            double dt = 1 / (double)samplingFreq;
            double coeff = 1000 * dt / 2.0;
            // The first value assumes a zero sample before the start, so only half of that
            // trapezoid is counted.
            result[0] = -coeff * input[0];
            for (int i = 1; i < input.Length; i++)
            {
                // Each value builds on the one before it, so the loop has to run in order. An
                // empty input throws at result[0] before reaching this loop.
                result[i] = result[i - 1] - (coeff * input[i - 1]) - (coeff * input[i]);
            }
            return result;
        }

        #region Огибающая
        /// <summary>
        /// Огибающая
        /// </summary>
        /// <param name="s">Выходной массив, после вычисления преобразования Гильберта</param>
        /// <param name="a">Входной массив, до вычисления преобразования Гильберта</param>
        public static void hilbert(ref double[] s, ref double[] a)
        {
            // Takes the real FFT of a, keeps and doubles the lower half of the bins while zeroing
            // the upper half, and inverse-transforms the result into a complex sequence h. Each
            // output sample is sqrt(|h[i]|² + a[i]²).
            Complex[] h = null;

            alglib.fft.fftr1d(ref a, a.Length, ref h);

            // For a length of 8, bins 4 to 7 are zeroed. With an odd length, h.Length / 2 rounds
            // down, so the middle bin falls in the zeroed half.
            for (int i = h.Length / 2; i < h.Length; i++)
            {
                h[i].x = 0.0;
                h[i].y = 0.0;
            }

            // Bin 0 is doubled too, because the loop starts at 0.
            for (int i = 0; i < h.Length / 2; i++)
            {
                h[i].x *= 2.0;
                h[i].y *= 2.0;
            }

            // The inverse transform works in place, so h now holds time-domain values of the same
            // length.
            alglib.fft.fftc1dinv(ref h, h.Length);

            // Only the overlap of s and h is written; any longer tail of s keeps whatever it held
            // before.
            int minLen = Math.Min(s.Length, h.Length);
            for (int i = 0; i < minLen; i++)
            {
                double r1 = Math.Sqrt(h[i].x * h[i].x + h[i].y * h[i].y);
                double r2 = a[i];
                s[i] = Math.Sqrt(r1 * r1 + r2 * r2);
            }
        }


        // Данный способ основан на БПФ. Их смысл в том, что преобразуемая последовательность 
        // с действительными отсчётами дополняется мнимыми отсчётами. 
        // Потом с помощью прямого БПФ вычисляется обратное Фурье-преобразование и определяются огибающие -
        // модули комплексных последовательностей, исходной и преобразованной.
        #endregion

        /// <summary>
        /// Расчет мощностей в выходном массиве.
        /// </summary>
        /// <param name="b">Выходной массив мощностей</param>
        /// <param name="a">Входной массив сигнала в времени</param>
        public static void power(ref double[] b, ref double[] a)
        {
            // b must be at least as long as a; each entry becomes the square of the matching
            // sample.
            for (int i = 0; i < a.Length; i++)
                b[i] = a[i] * a[i];
        }

        /// <summary>
        /// Быстрое преобразование Фурье
        /// </summary>
        /// <param name="a">Ампл</param>
        /// <param name="accel">Ускорение</param>
        public static void fft(ref double[] a, ref double[] accel, ref double[] phase, bool log)
        {
            // Fills a.Length bins of magnitude divided by a.Length, and the matching phases in
            // degrees. Callers pass a half the signal length, so a sine of amplitude 1 on an exact
            // bin of an 8-sample signal gives |X| = 4, and 4 / 4 reports 1. a and phase must be no
            // longer than the transform output.
            Complex[] yp = null;
            alglib.fft.fftr1d(ref accel, accel.Length, ref yp);

            // In log mode the same normalised magnitude is expressed as 10·log10; the phase is
            // computed the same way in both branches.
            if (log)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    // An amplitude of 0.01 becomes 10·log10(0.01) = -20.
                    a[i] = 10 * Math.Log10(Math.Sqrt(yp[i].x * yp[i].x + yp[i].y * yp[i].y) / a.Length);
                    phase[i] = Math.Atan(yp[i].y / yp[i].x) * 180.0 / Math.PI;
                }
            }
            else
            {
                for (int i = 0; i < a.Length; i++)
                {
                    a[i] = Math.Sqrt(yp[i].x * yp[i].x + yp[i].y * yp[i].y) / a.Length;
                    // Phase comes from Atan of imaginary over real rather than a two-argument
                    // form, so it lies between -90 and 90 degrees.
                    phase[i] = Math.Atan(yp[i].y / yp[i].x) * 180.0 / Math.PI;
                }
            }

            // The DC bin is cleared in both modes, so bin 0 never wins the later peak searches.
            a[0] = 0;
        }//fft

        /// <summary>
        /// Runs the same load and processing but discards the raw Sample object.
        /// </summary>
        public static CalculatedSampleData LoadSample(string sampleFileAbsPath)
        {
            Sample sample;
            return LoadSample_WithOriginalSampleObject(sampleFileAbsPath, out sample);
        }
        public static CalculatedSampleData LoadSample_WithOriginalSampleObject(string sampleFileAbsPath, out Sample sample)        
        {
            #region LoadSample
            // A loader failure is rethrown as a plain Exception carrying only the original
            // message; the inner exception is not attached.
            try
            {
                sample = CommonUtils.loadSample(sampleFileAbsPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            
            
            // A sample without a channel list is rejected before anything is allocated.
            if (sample.channel == null)            
            {
                throw new Exception(Properties.Resources.ФайлНеСодержитДанных);
            }
            #endregion
            CalculatedSampleData sampleData;
            try
            {
                // The first pass counts the non-null, non-empty direction arrays so the result
                // array is sized exactly. The second pass must apply the same three tests in the
                // same order, or chIdx would run past the end or leave slots unfilled. Example: if
                // channel 0 has vertical and horizontal data and channel 1 has only axial data,
                // channelCount is 3 and the bearing indices are 0, 0 and 1.
                int channelCount=0;
                foreach (var channel in sample.channel)
                {
                    if (channel.v_value != null && channel.v_value.Length != 0) channelCount++;
                    if (channel.h_value != null && channel.h_value.Length != 0) channelCount++;
                    if (channel.a_value != null && channel.a_value.Length != 0) channelCount++;
                }
                sampleData = new CalculatedSampleData(channelCount);
                // bear_index counts source channels, including those with no data, so it equals
                // the channel's position in sample.channel, starting from 0.
                int bear_index = 0;
                int chIdx = 0;
                //По всем каналам измерения, присутствующим у всех подшипников. У каждого каналка есть 3 или меньше структур, которые должны быть определены в MathLib.Direction
                foreach (var channel in sample.channel)
                {
                    if (channel.v_value != null && channel.v_value.Length != 0)
                    {
                        // Every channel gets the fixed sampling rate 25000, and all later
                        // bin-resolution and integration arithmetic reads this field.
                        sampleData.channels[chIdx].freq = 25000;
                        sampleData.channels[chIdx].channel_index = chIdx;
                        sampleData.channels[chIdx].bear_index = bear_index;
                        sampleData.channels[chIdx].point = channel.name;
                        sampleData.channels[chIdx].direction = MathLib.Direction.Vertical;
                        // normalize allocates a separate accel array for each channel, so later
                        // in-place edits stay within that channel.
                        MathLib.normalize(ref sampleData.channels[chIdx].accel, ref channel.v_value);
                        chIdx++;
                    }
                    if (channel.h_value != null && channel.h_value.Length != 0)
                    {
                        sampleData.channels[chIdx].freq = 25000;
                        sampleData.channels[chIdx].channel_index = chIdx;
                        sampleData.channels[chIdx].bear_index = bear_index;
                        sampleData.channels[chIdx].point = channel.name;
                        sampleData.channels[chIdx].direction = MathLib.Direction.Horizontal;
                        MathLib.normalize(ref sampleData.channels[chIdx].accel, ref channel.h_value);
                        chIdx++;
                    }
                    if (channel.a_value != null && channel.a_value.Length != 0)
                    {
                        sampleData.channels[chIdx].freq = 25000;
                        sampleData.channels[chIdx].channel_index = chIdx;
                        sampleData.channels[chIdx].bear_index = bear_index;
                        sampleData.channels[chIdx].point = channel.name;
                        sampleData.channels[chIdx].direction = MathLib.Direction.Axial;
                        MathLib.normalize(ref sampleData.channels[chIdx].accel, ref channel.a_value);
                        chIdx++;
                    }
                    bear_index++;
                }

                MathLib.CalculatedSampleChannel sampleChannel;
                for (int i = 0; i < sampleData.channels.Length; i++)
                {
                    // x is the same array as sampleChannel.accel, so the corrections below change
                    // the stored acceleration directly.
                    sampleChannel = sampleData.channels[i];
                    double[] x = sampleChannel.accel;
                    int count = x.Length;
                    
                    // Remove DC;
                    double DC = 0;
                    // count is at least 1 here because empty arrays were skipped during loading,
                    // so the mean is always defined.
                    for (int j = 0; j < count; j++ )
                        DC += x[j];
                    DC = DC / count;
                    for (int j = 0; j < count; j++)
                        x[j] = x[j] - DC;

                    // Last value fix
                    
                    if (count > 1)
                        x[count - 1] = x[count - 2];

                    // Anomalies fix (sudden jumps));

                    double mod = 0;

                    // Spike removal works from the mean absolute value. Every sample after the
                    // first whose magnitude exceeds ten times that mean is replaced by its
                    // predecessor. Example: a mean of 0.2 gives a threshold of 2.0, so a sample of
                    // 3.5 takes the value before it.
                    for (int j = 0; j < count; j++)
                        mod += Math.Abs(x[j]);
                    mod = mod / count;
                    
                    // The loop starts at index 1, so x[0] is never replaced. A replaced sample is
                    // then copied onward, so a run of spikes flattens to the last normal value.
                    for (int j = 1; j < count; j++)
                    {
                        if (Math.Abs(x[j]) > mod * 10)
                            x[j] = x[j - 1];
                    }
                }

                for (int i = 0; i < sampleData.channels.Length; i++)
                {
                    sampleChannel = sampleData.channels[i];
                    double[] x = sampleChannel.accel;
                    // The spectra hold half the samples, which matches the bins fft fills. For
                    // 25000 samples count is 12500, and the search helpers' spacing, 25000 /
                    // (12500 · 2), works out to 1.
                    int count = x.Length / 2;
                    // These two arrays are replaced by the IntegrateWithFilter results a few lines
                    // below.
                    sampleChannel.saccel = new double[x.Length]; //Скорость
                    sampleChannel.paccel = new double[x.Length];
                    // Spektral analysis
                    sampleChannel.sp = new double[count]; //Спектр ускорения
                    sampleChannel.phase = new double[count]; //Фаза спектра ускорения
                    // The envelope arrays start at zero and are filled by calcValue when an
                    // envelope query is made for that signal kind.
                    sampleChannel.filter = new double[count]; //Спектр огибающей ускорения
                    sampleChannel.ssp = new double[count]; //Спектр скорости
                    sampleChannel.sphase = new double[count]; //Фаза спектра скорости
                    sampleChannel.sfilter = new double[count]; //Спектр огибающей скорости
                    sampleChannel.psp = new double[count];
                    sampleChannel.pphase = new double[count];
                    sampleChannel.pfilter = new double[count];
                    // The order matters: velocity is integrated from the corrected acceleration,
                    // and displacement from that velocity, so each step depends on the one before
                    // it.
                    MathLib.fft(ref sampleChannel.sp, ref sampleChannel.accel, ref sampleChannel.phase, false);
                    sampleChannel.saccel = IntegrateWithFilter(sampleChannel.accel, sampleChannel.freq);
                    MathLib.fft(ref sampleChannel.ssp, ref sampleChannel.saccel, ref sampleChannel.sphase, false);
                    sampleChannel.paccel = IntegrateWithFilter(sampleChannel.saccel, sampleChannel.freq);
                    MathLib.fft(ref sampleChannel.psp, ref sampleChannel.paccel, ref sampleChannel.pphase, false);
                }
            }
            catch (Exception ex)
            {
                // The heap is collected on both the failure and the success path. The failure
                // message prefixes the resource text to the inner message.
                GC.Collect();
                throw new Exception(Properties.Resources.ОшибкаПреобразованияДанных + ex.Message);
            }
            GC.Collect();
            return sampleData;
        }//loadSample
        
        /// <summary>
        /// The maximum starts at 0, so an empty array, or one with no positive value, returns 0.
        /// </summary>
        static double findHarmonicMax(ref double[] a)
        {
            double max = 0;
            //для каждого амплитуды
            for (int i = 0; i < a.Length; i++)
                if (a[i] > max)
                    max = a[i];
            return max;
        }
        /// <summary>
        /// Returns the index of the first strict maximum times the bin spacing adc_freq /
        /// (2·length). Example: with adc_freq 25000, 12500 bins and a peak at bin 50, the result is
        /// 50. The result is 0 when no value is positive.
        /// </summary>
        public static double findHarmonicMaxFreq(ref double[] a, double adc_freq)
        {
            double freq = adc_freq / (a.Length * 2);

            double mid = 0;
            double max = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > max)
                {
                    max = a[i];
                    mid = i;
                }
            }
            return mid * freq;
        }

        /// <summary>
        /// Searches a window of ±percent around freq × harm_num, with the edges converted to bins
        /// by truncation, and returns the largest bin that also exceeds present percent of the
        /// global maximum. It returns 0 when no bin qualifies or when the window lies beyond the
        /// array.
        /// </summary>
        public static double findHarmonicA(ref double[] a, double adc_freq, double harm_num, double freq, double percent, double present)
        {

            #region findHarmA

            // Bin spacing assumes a holds the single-sided half of a transform of length
            // 2·a.Length.
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            //Округление
            int freq_start = (int)((freq * harm_num - percent) / resol);//для суб и супергармоник
            int freq_stop = (int)((freq * harm_num + percent) / resol);
            
            double max = 0;

            // Example: present 10 with a global maximum of 0.5 sets the threshold at 0.05. A value
            // of 0 admits every positive bin.
            double present_result = findHarmonicMax(ref a) * (present / 100);

            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            // Example: freq 24.6, harm_num 2, percent 1 and spacing 1 give start (int)48.2 = 48
            // and stop (int)50.2 = 50, so bins 48 to 50 are checked.
            for (int i = freq_start; i <= freq_stop; i++)
            {
                if (a[i] > present_result && a[i] > max)
                    max = a[i];

            }

            return max;

            #endregion
        }
        /// <summary>
        /// Uses the same window as findHarmonicA but returns a frequency: the index of the first
        /// strict maximum in the window times the bin spacing. It returns 0 when no bin in the
        /// window is positive.
        /// </summary>
        public static double findHarmonicF(ref double[] a, double adc_freq, double harm_num, double freq, double percent, double present)
        {
            #region findHarmF
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            //Округление
            int freq_start = (int)((freq * harm_num - percent) / resol);//для суб и супергармоник
            int freq_stop = (int)((freq * harm_num + percent) / resol);
            double max = 0;//макс амплитуда
            double mid = 0;

            double present_result = findHarmonicMax(ref a) * (present / 100);

            //Проверка пределов
            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            //выделяем диапазон максимальных амплитуд в искомом диапазоне
            for (int i = freq_start; i <= freq_stop; i++)
            {
                if (a[i] > max)
                {

                    max = a[i];
                    // The frequency is quantised to the bin grid, so with a spacing of 1 a peak at
                    // bin 49 reports exactly 49.
                    mid = i * resol;
                }
            }

            return mid;

            #endregion
        }//findHarmonicF

        /// <summary>
        /// Searches a window of ±percent around freq itself, with no harmonic multiplier and no
        /// relative threshold, and returns the largest positive bin or 0.
        /// </summary>
        public static double findHarmonicC(ref double[] a, double adc_freq, double freq, double percent)
        {
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            //Округление
            int freq_start = (int)((freq - percent) / resol);//для суб и супергармоник
            int freq_stop = (int)((freq + percent) / resol);
            double max = 0;

            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            //выделяем диапазон максимальных амплитуд в искомом диапазоне
            for (int i = freq_start; i <= freq_stop; i++)
                if (a[i] > max)
                    max = a[i];

            return max;
        }

        /// <summary>
        /// Compares the harmonic peak with the energy of the third-octave band that contains freq.
        /// The result is (1 − |A − R| / (A + R)) · 100, capped at 100. Example: A = 1 and R = 3
        /// give 1 − 2/4 = 0.5, so 50; equal values give 100.
        /// </summary>
        public static double findHarmonicR(ref double[] a, double adc_freq, double harm_num, double freq, double percent, double present)
        {
            #region getR

            double band_start;
            double band_stop;

            // findPeriods supplies the band edges in the same frequency units as freq.
            findPeriods(freq, adc_freq, out band_start, out band_stop);//ищем третьоктавную полосу

            double[] filtered; //Отфильтрованный сигнал
            double[] fftResult; //Спектр
            double[] fftPhase; //Фаза спектра

            filtered = new double[a.Length];
            fftResult = new double[a.Length / 2];
            fftPhase = new double[a.Length / 2];

            // bpf writes only a.Length − 1000 outputs and leaves the rest of filtered at zero; if
            // a has 1000 or fewer entries, filtered stays all zero.
            bpf(ref filtered, ref a, adc_freq, band_start, band_stop, 1000);//полосовой фильтр, 1000 отводов
            fft(ref fftResult, ref filtered, ref fftPhase, false);

            // The band's RMS is doubled before the comparison. fftResult is half the length of a,
            // so the spacing inside these calls is adc_freq / a.Length.
            double bandRMS = findRMSPeriod(ref fftResult, adc_freq, band_start, band_stop) * 2;
            double harmonicA = findHarmonicA(ref fftResult, adc_freq, harm_num, freq, percent, present);
            // If both values are zero this becomes 0/0, and the resulting NaN passes the cap below
            // unchanged.
            double ratio = (1 - Math.Abs((harmonicA - bandRMS) / (harmonicA + bandRMS))) * 100;

            return ratio > 100 ? 100 : ratio;
            #endregion
        }

        /// <summary>
        /// Returns the phase stored at the strongest bin that clears the present threshold within
        /// the harmonic window, or 0 when no bin qualifies. p must be at least as long as a.
        /// </summary>
        static double findHarmonicP(ref double[] a, ref double[] p, double adc_freq, double harm_num, double freq, double percent, double present)
        {
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            //Округление
            int freq_start = (int)((freq * harm_num - percent) / resol);//для суб и супергармоник
            int freq_stop = (int)((freq * harm_num + percent) / resol);
            double max = 0;
            double mid = 0;
            double present_result = findHarmonicMax(ref a) * (present / 100);

            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            //выделяем диапазон максимальных амплитуд в искомом диапазоне
            for (int i = freq_start; i <= freq_stop; i++)
            {
                if (a[i] > present_result && a[i] > max)
                {
                    max = a[i];
                    mid = p[i];
                }
            }
            return mid;
        }

        /// <summary>
        /// Time-domain RMS: the square root of the mean square. Example: {3, -3, 3, -3} gives 3. An
        /// empty array gives 0/0.
        /// </summary>
        public static double findRMS(ref double[] a)
        {
            double sum = 0;
            //для каждого амплитуды
            for (int i = 0; i < a.Length; i++)
                sum += a[i] * a[i];
            return Math.Sqrt(sum / a.Length);
        }

        /// <summary>
        /// Sums the squares of the bins from f_start to f_stop inclusive, with the edges truncated
        /// to bins and clamped to the array.
        /// </summary>
        public static double findRMSPeriod(ref double[] a, double freq, double f_start, double f_stop)
        {
            double resol = freq / (a.Length * 2);
            int freq_start = (int)(f_start / resol);
            int freq_stop = (int)(f_stop / resol);
            double result = 0;

            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            for (int i = freq_start; i <= freq_stop; i++)
            {
                result += a[i] * a[i];
            }

            // Spectrum values are peak amplitudes, so halving the sum of squares turns them into
            // RMS. A single bin of amplitude 2 gives sqrt(4 / 2) ≈ 1.414.
            return Math.Sqrt(result / 2);
        }

        /// <summary>
        /// Excess kurtosis: the sum of fourth powers of deviations divided by n·σ⁴, minus 3.
        /// Example: {-1, 1, -1, 1} has mean 0 and σ² = 4/3, giving 4 / (4 · 16/9) − 3 = −2.4375.
        /// </summary>
        public static double findExcess(ref double[] a)
        {
            double result = 0;

            double average = 0;
            double sigma = 0;

            for (int i = 0; i < a.Length; i++)
                average += a[i];
            average = average / a.Length;
            for (int i = 0; i < a.Length; i++)
                sigma += (a[i] - average) * (a[i] - average);
            // σ uses the n − 1 divisor while the fourth-moment term below divides by n. A constant
            // input makes σ zero, so the final division is by zero.
            sigma = sigma / (a.Length - 1);
            sigma = Math.Pow(sigma, .5);
            for (int i = 0; i < a.Length; i++)
            {
                result += Math.Pow((a[i] - average), 4);
            }
            // Subtracting 3 makes a normally distributed signal come out near zero.
            result = (result / (a.Length * Math.Pow(sigma, 4))) - 3;
            return result;
        }

        /// <summary>
        /// Windowed-sinc FIR band-pass. It builds ideal band-pass taps with edges normalised to
        /// half of freq, applies a Hamming window, then convolves a into f. f must be at least
        /// a.Length − numTaps long.
        /// </summary>
        public static void bpf(ref double[] f, ref double[] a, double freq, double f_start, double f_stop, int numTaps)
        {
            // http://dsplib.org/?p=13
            // http://www.dsplib.ru/content/firwin/firwin.html

            double[] h = new double[numTaps];
            // Example: freq 25000 with a 4471 to 5634 band gives Fc 12500, m 0.35768 and n
            // 0.45072.
            double Fc = freq / 2;
            double m = f_start / Fc;
            double n = f_stop / Fc;
            int max = ((numTaps - 1) / 2);

            // With an odd tap count the centre tap takes n − m, the limit of the sinc difference
            // at zero offset. With an even count there is no centre tap, so one more symmetric
            // pair is generated instead.
            if ((numTaps & 1) == 1)
                h[max] = n - m; // центральная точка
            else
                max++;

            double m_Pi = m * Math.PI;
            double n_Pi = n * Math.PI;
            // For 1000 taps the centre falls at 499.5, so fi is never zero and the division below
            // is defined.
            double IndCenter = (numTaps - 1.0) / 2.0;
            int lower = 0, upper = numTaps - 1;

            for (int i = 0; i < max; i++)
            {
                double fi = i - IndCenter;
                // Taps are symmetric and written from both ends at once, so 500 iterations fill
                // all 1000 positions.
                h[lower + i] = h[upper - i] = (Math.Sin(fi * n_Pi) - Math.Sin(fi * m_Pi)) / (fi * Math.PI);
            }

            // Window setup: for 1000 taps, half is 499, fact is 499.5 and halfM is 500, so every
            // tap pair is scaled exactly once.
            int half = (numTaps - 1) / 2;
            double fact, halfM;
            if ((numTaps & 1) == 1)
            {
                fact = half;
                halfM = half;
            }
            else
            {
                fact = 0.5 + half;
                halfM = half + 1;
            }
            lower = 0;
            upper = numTaps - 1;

            for (int i = 0; i < halfM; i++)
            {
                // alpha runs from 0 at the outer taps towards 1 at the centre, so the weight grows
                // from 0.08 at the ends to almost 1 in the middle.
                double alpha = i / fact;
                double fi = Math.PI * alpha;
                double val = 0.54 - 0.46 * Math.Cos(fi);
                h[lower] *= val; // Hamming
                h[upper] *= val;
                lower++;
                upper--;
            }
            // Each output i combines a[i + 1] through a[i + numTaps], so f is shifted by the
            // filter length relative to a. Entries past a.Length − numTaps are not written.
            for (int i = 0; i < a.Length - numTaps; i++)
            {
                f[i] = 0;

                for (int j = 0; j < numTaps; j++)
                    f[i] = f[i] + h[j] * a[numTaps + i - j];

                // Each output is scaled by 2 and then by 0.75, a total gain of 1.5.
                f[i] *= 2;
                f[i] *= 0.75;
            }
        }//bpf
        /// <summary>
        /// Расчет амплитуд по полосам  
        /// </summary>
        /// <param name="b">Выходной массив уровней по полосам</param>
        /// <param name="a">Массив амплитуд</param>
        /// <param name="adc_freq">Частота дискретизации АЦП</param>
        /// <param name="period">Множитель ширины полосы</param>
        public static void powerPeriods(ref double[] b, ref double[] a, double adc_freq, double period)
        {
            // Splits the spectrum into bands that start at 22 and grow geometrically by the factor
            // period, up to half of adc_freq, and writes one level across each band's bins in b.
            // period must exceed 1, otherwise period_f_stop never grows and the loop never ends.
            double prewperiod;
            double period_f_stop = 22;
            double resol = adc_freq / (a.Length * 2);

            while (true)
            {
                prewperiod = period_f_stop;
                period_f_stop *= period;
                // The band that would reach half of adc_freq is dropped. Example: period 2 and
                // adc_freq 25000 give bands 22–44, 44–88, and so on up to 5632–11264, because the
                // next edge, 22528, stops the loop.
                if (period_f_stop >= adc_freq / 2)
                    break;

                int freq_start1 = (int)(prewperiod / resol);
                int freq_stop1 = (int)(period_f_stop / resol);

                // The level takes the mean of the two edge values, adds the squares of the
                // interior bins start+1 to stop−2, and divides by stop − start − 2. For the 22–44
                // band that is 20 interior bins divided by 20.
                double midle = (a[freq_start1] + a[freq_stop1]) / 2;
                for (int i = freq_start1 + 1; i < freq_stop1 - 1; i++)
                    midle += a[i] * a[i];
                midle = Math.Sqrt(midle / (freq_stop1 - freq_start1 - 2));

                for (int i = freq_start1; i < freq_stop1; i++)
                    b[i] = midle;
            }
        }

        /// <summary>
        /// Level between two harmonics, using the same formula as powerPeriods over the bins of
        /// freq × harm_num and add_freq × add_harm_num. Neither edge is clamped, so a frequency
        /// beyond the spectrum throws when indexed.
        /// </summary>
        static double findMP(ref double[] a, double adc_freq, double harm_num, double freq, double add_harm_num, double add_freq)
        {
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            int freq_start = (int)((freq * harm_num) / resol);//для суб и супергармоник
            int freq_stop = (int)((add_freq * add_harm_num) / resol);

            // The edges are swapped so the scan always runs upwards, whichever harmonic is higher.
            if (freq_start > freq_stop)
            {
                int tmp = freq_stop;
                freq_stop = freq_start;
                freq_start = tmp;
            }

            double midle = (a[freq_start] + a[freq_stop]) / 2;
            for (int i = freq_start + 1; i < freq_stop - 1; i++)
                midle += a[i] * a[i];

            // Example: bins 25 and 100 give interior bins 26 to 98, 73 terms, and a divisor of 73.
            // Edges two bins apart make the divisor zero.
            return Math.Sqrt(midle / (freq_stop - freq_start - 2));
        }

        /// <summary>
        /// Sideband amplitude: searches around freq − k and freq + k, where k = add_freq ×
        /// add_harm_num, and returns the larger of the enabled sides. A disabled side counts as 0.
        /// </summary>
        static double findB(ref double[] a, double adc_freq, double harm_num, double freq, double add_harm_num, double add_freq, double percent, bool left, bool right)
        {
            double freq1 = freq - add_freq * add_harm_num;
            double freq2 = freq + add_freq * add_harm_num;

            if (freq1 < 0)
                freq1 = 0;
            if (freq2 > adc_freq)
                freq2 = adc_freq;

            double a1 = 0;
            double a2 = 0;

            // findHarmonicA multiplies the sideband frequency by harm_num and uses no threshold.
            // Example: freq 50, add_freq 2, add_harm_num 1 and harm_num 2 search around 96 and
            // 104, each ±percent.
            if (left)
                a1 = findHarmonicA(ref a, adc_freq, harm_num, freq1, percent, 0);
            if (right)
                a2 = findHarmonicA(ref a, adc_freq, harm_num, freq2, percent, 0);

            if (a1 > a2)
                return a1;
            else
                return a2;
        }

        /// <summary>
        /// Finds the third-octave band around freq by stepping from 22 in factors of 2^(1/3), then
        /// rounds both edges up.
        /// </summary>
        static void findPeriods(double freq, double adc_freq, out double start, out double end)
        {
            double midle = Math.Pow(2, 1.0 / 3.0);

            // Below 22 the first band is always used: 22 × 1.2599 = 27.72, which gives the band 22
            // to 28.
            if (freq < 22)
            {
                start = 22;
                end = Math.Ceiling(start * midle);
            }
            else
            {
                start = 22;
                end = adc_freq / 2;
                double prew_start;
                do
                {
                    prew_start = start;
                    start *= midle;
                    // Both comparisons are strict, so a freq that lands exactly on an edge matches
                    // no band. The loop then runs until start reaches adc_freq / 2, and the last
                    // step taken becomes the band.
                    if (freq > prew_start && freq < start) break;
                }
                while (start < end);
                // Example: freq 30 lies between 27.72 and 34.92, so the band is 28 to 35.
                end = Math.Ceiling(start);
                start = Math.Ceiling(prew_start);
            }
        }

        #region Получение амплитуд. И Т Д
        /// <summary>
        /// Расчет параметра по типу преобразования
        /// </summary>
        static double findAll(Passport passport,string trans_type, ref double[] accel, ref double[] phase, double adc_freq, double harm_num, double freq, double add_harm_num, double add_freq, double percent)
        {
            // Dispatches on the upper-cased code, which may be Latin or Cyrillic. Codes S and С
            // are handled in calcValue before this call; any other code that matches nothing
            // throws after the try block. Errors from the helpers are rethrown with a resource
            // prefix added to their message.
            try
            {
                if (trans_type.ToUpper() == "C" || trans_type.ToUpper() == "К")
                {
                    #region Поиск максимальной на заданной частоте в заданном направлении
                    return findHarmonicC(ref accel, adc_freq, freq, percent);
                    #endregion
                }
                // определяем за что вернуть результат
                if (trans_type.ToUpper() == "R" || trans_type.ToUpper() == "Р")
                {
                    #region Поиск R
                    // percent comes from getFreq and sets the search width in frequency units.
                    // passport.CF is the relative threshold in percent of the spectrum maximum.
                    return findHarmonicR(ref accel, adc_freq, harm_num, freq, percent, passport.CF);
                    #endregion
                }
                if (trans_type.ToUpper() == "A" || trans_type.ToUpper() == "А")
                {
                    #region Поиск максимальной амплитуды в спектре
                    return findHarmonicA(ref accel, adc_freq, harm_num, freq, percent, passport.CF);
                    #endregion
                }
                if (trans_type.ToUpper() == "F" || trans_type.ToUpper() == "Ч")
                {
                    #region Поиск максим частоты
                    return findHarmonicF(ref accel, adc_freq, harm_num, freq, percent, passport.CF);
                    #endregion
                }
                if (trans_type.ToUpper() == "P" || trans_type.ToUpper() == "Ф")
                {
                    #region Фаза максимальной амплитуды в спектре
                    return findHarmonicP(ref accel, ref phase, adc_freq, harm_num, freq, percent, passport.CF);
                    #endregion
                }
                if (trans_type.ToUpper() == "M" || trans_type.ToUpper() == "М")
                {
                    #region Удвоенная амплитуда
                    // M reports twice the amplitude that A would return for the same window.
                    return findHarmonicA(ref accel, adc_freq, harm_num, freq, percent, passport.CF) * 2;
                    #endregion
                }
                if (trans_type.ToUpper() == "MP" || trans_type.ToUpper() == "МП")
                {
                    #region Мощность амплитуд
                    return findMP(ref accel, adc_freq, harm_num, freq, add_harm_num, add_freq);
                    #endregion
                }
                if (trans_type.ToUpper() == "B" || trans_type.ToUpper() == "Б")
                {
                    #region Боковые полосы
                    return findB(ref accel, adc_freq, harm_num, freq, add_harm_num, add_freq, percent, true, true);
                    #endregion
                }
                if (trans_type.ToUpper() == "BL" || trans_type.ToUpper() == "БЛ")
                {
                    #region Боковая полоса слева
                    return findB(ref accel, adc_freq, harm_num, freq, add_harm_num, add_freq, percent, true, false);
                    #endregion
                }
                if (trans_type.ToUpper() == "BR" || trans_type.ToUpper() == "БП")
                {
                    #region Боковая полоса справа
                    return findB(ref accel, adc_freq, harm_num, freq, add_harm_num, add_freq, percent, false, true);
                    #endregion
                }
                if (trans_type.ToUpper() == "D" || trans_type.ToUpper() == "Д")
                {
                    #region Коэффициент огибающей спектра
                    // The envelope coefficient uses a fixed −4 to +5 window and ignores percent
                    // and passport.
                    return findEnvelope(ref accel, adc_freq, harm_num, freq);
                    #endregion
                }
                
            }
            catch (Exception ex)
            {
                throw new Exception(Properties.Resources.ОшибкаВРасчетахГармоник + ex.Message);
            }
            throw new Exception(Properties.Resources.НеизвестныйПараметрПоискаГармоник);
        }
        
        /// <summary>
        /// Compares the peak in the window (freq × harm_num − 4, + 5) with the bins around it, in
        /// decibels relative to 1e-6, and returns 100 · (max − av) / (max + av). Example: with
        /// spacing 1 and centre 50, bins 46 to 55 are scanned.
        /// </summary>
        public static double findEnvelope(ref double[] a, double adc_freq, double harm_num, double freq)
        {
            double resol = adc_freq / (a.Length * 2);//коэффициент разрешения (разрешение 1 гц или 0.5 гц)
            //Округление
            int freq_start = (int)((freq * harm_num - 4) / resol);//для суб и супергармоник
            int freq_stop = (int)((freq * harm_num + 5) / resol);

            double max;
            double av = 0;
            int ind = 0;

            if (freq_start < 0)
                freq_start = 0;
            if (freq_stop > a.Length - 1)
                freq_stop = a.Length - 1;

            // The maximum starts at the first bin of the window. If no later bin is strictly
            // larger, ind stays 0 rather than pointing into the window.
            max = a[freq_start];

            for (int i = freq_start; i <= freq_stop; i++)
            {
                if (a[i] > max)
                {
                    max = a[i];
                    // ind is one below the peak, so bins ind to ind + 2 cover the peak and its two
                    // neighbours.
                    ind = i - 1;
                }
            }
            for (int i = freq_start; i <= freq_stop; i++)
            {
                // Only bins outside that three-bin block are averaged. With a peak at 50, bins 49
                // to 51 are skipped and the other seven of 46 to 55 are each added as a sixth.
                if (!(i < ind || i > ind + 2))
                    continue;
                if (a[i] == max)
                    continue;

                av += a[i] / 6;
            }
            // 20·log10(x / 1e-6) expresses both values in decibels relative to 1e-6, so an
            // amplitude of 1e-3 becomes 60.
            max = 20 * Math.Log10(max / Math.Pow(10, -6));
            av = 20 * Math.Log10(av / Math.Pow(10, -6));
            return 100 * (max - av) / (max + av);
        }
        /// <summary>
        /// Turns a harmonic type code into a frequency from fo, the shaft frequency measured by
        /// calcValue, and returns the search width through percent. need_filtered is always
        /// returned false. A result of 0 means the frequency could not be found.
        /// </summary>
        public static double getFreq(List<BearingParam> bearingLib, Passport passport, string harm_type, int bear_index, int unit_num, double fo, out double percent, out bool need_filtered)
        {
            #region проверка наличия типа подшипника
            percent = 0;
            need_filtered = false;
            double res;
            BearingParam bearing_type = null;
            try
            {
                // An empty mark needs no library entry. A mark absent from bearingLib makes the
                // result 0, and so does any exception during the lookup, such as one from indexing
                // passport.bearing.
                bool noBearing = false;
                bool bearLibFounded = false;
                Bearing bearing = passport.bearing[bear_index];
                if (bearing.mark == "")
                    noBearing = true;
                else
                {
                    foreach (var bItem in bearingLib)
                    {
                        if (bItem.name == bearing.mark)
                        {
                            bearing_type = bItem;
                            bearLibFounded = true;
                            break;
                        }
                    }
                }
                // Codes that don't use bearing_type still return 0 when a named bearing is missing
                // from the library.
                if (!noBearing && !bearLibFounded)
                    return 0;
            }
            catch
            {
                return 0;
            }
            #endregion

            try
            {
                // Codes are upper-cased and accepted in Latin or Cyrillic form. An unknown code
                // falls out of the switch and returns 0.
                switch (harm_type.ToUpper())
                {
                    case "О":
                    case "O":
                        percent = passport.RF;
                        return fo;
                    //******************************************
                    case "М":
                    case "M":
                        // The width doesn't depend on fo: 0.42 / 0.45 = 0.9333, so percent is
                        // always about 6.67. Example: fo 25 gives 11.25.
                        res = 0.45 * fo;
                        percent = (1 - 0.42 * fo / res) * 100;
                        return res;
                    //******************************************
                    case "Л":
                    case "L":
                        // Frequency is the unit's shovel factor times fo, with passport.KF as the
                        // width.
                        double shovel = passport.bearing[bear_index].unit.shovel;
                        percent = passport.KF;
                        return shovel * fo;
                    //******************************************
                    case "З":
                    case "Z":
                        // Uses the first reducer factor times fo. An empty reducer list returns 0,
                        // which calcValue treats as not found.
                        if (passport.bearing[bear_index].unit.reducer.Length != 0)
                        {
                            double reducer = passport.bearing[bear_index].unit.reducer[0];
                            percent = passport.KF;
                            return reducer * fo;
                        }
                        else
                            return 0;
                    //******************************************
                    case "Э":
                    case "E":
                        percent = passport.NKF;
                        // A stator value of 0 falls back to the rotor factor; both are multiplied
                        // by fo.
                        if (passport.bearing[bear_index].unit.stator == 0)
                            return fo * passport.bearing[bear_index].unit.rotor;
                        else
                            return fo * passport.bearing[bear_index].unit.stator;
                    //*********************************************
                    case "S":
                    case "C":
                        // A fixed frequency of 1.75 independent of fo, with percent (1 − 0.5 /
                        // 1.75) · 100 ≈ 71.43.
                        res = 1.75;
                        percent = (1 - 0.5 / res) * 100;
                        return res;
                    //******************************************
                    case "ПВ":
                    case "PV":
                        // Each bearing-defect code multiplies its library factor (BPFI, BPFO, BSF
                        // or FTF) by fo, uses passport.NKF as the width, and returns 0 when the
                        // bearing has no library entry.
                        if (bearing_type == null)
                            return 0;

                        res = bearing_type.BPFI * fo;
                        percent = passport.NKF;
                        return res;
                    //******************************************
                    case "ПН":
                    case "PN":
                        if (bearing_type == null)
                            return 0;

                        res = bearing_type.BPFO * fo;
                        percent = passport.NKF;
                        return res;
                    //******************************************
                    case "ПК":
                    case "PK":
                        if (bearing_type == null)
                            return 0;

                        res = bearing_type.BSF * fo;
                        percent = passport.NKF;
                        return res;
                    //******************************************
                    case "ПС":
                    case "PS":
                        if (bearing_type == null)
                            return 0;

                        res = bearing_type.FTF * fo;
                        percent = passport.NKF;
                        return res;
                }

            }
            catch
            { }

            return 0;
        }
        /// <summary>
        /// Computes one diagnostic value for a bearing, axis and signal kind: either the
        /// time-domain RMS, or a spectral search around a frequency derived from the measured shaft
        /// speed. Preconditions are checked first, so an empty sample, a non-positive harm_num or
        /// unit_num, or a negative bear_index throws before any search is made.
        /// </summary>
        public static double calcValue(CalculatedSampleData sampleData, List<BearingParam> bearingLib, Passport passport,  string trans_type, double harm_num, string harm_type, int bear_index, string pos, int unit_num, string sig_type, double add_harm_num, string add_harm_type)
        {
            #region Параметры
            if (sampleData.channels == null || sampleData.channels.Length == 0)
                throw new Exception(Properties.Resources.ВыборкаНеСодержитДанных);
            if (harm_num <= 0)
            {
                throw new Exception("harm_num <= 0");
            }
            if (bear_index < 0)
            {
                throw new Exception("bear_index < 0");
            }
            if (unit_num <= 0)
            {
                throw new Exception("unit_num <= 0");
            }
            #endregion
            #region Позиция. Выбор вертикально, горизонтально или осевое
            Direction direction;
            // Position letters may be Latin or Cyrillic and are upper-cased; anything else throws.
            switch (pos.ToUpper())
            {
                case "В":
                case "V":
                    direction = Direction.Vertical;
                    break;
                case "Г":
                case "G":
                    direction = Direction.Horizontal;
                    break;
                case "О":
                case "O":
                    direction = Direction.Axial;
                    break;
                default:
                    throw new Exception(Properties.Resources.НекорректноеЗначениеНаправления);
            }
            #endregion


            double add_freq = 0;
            double freq;
            double percent;
            double add_percent;
            double[] accelToProcess = null;
            double[] sp = null, phase = null, filter = null;
            double adc_freq=0;
            #region Поиск канала
            // The first channel that matches both bear_index and direction wins, and the loop
            // stops at the break below.
            for (int channel = 0; channel < sampleData.channels.Length; channel++)
            {
                if (sampleData.channels[channel].bear_index == bear_index && sampleData.channels[channel].direction == direction)
                {
                    // The signal kind selects one consistent set of signal, spectrum, phase and
                    // envelope arrays: acceleration, the velocity integrated from it, or the
                    // displacement integrated from that velocity.
                    switch (sig_type.ToUpper())
                    {
                        case "У":
                            accelToProcess = sampleData.channels[channel].accel;
                            sp = sampleData.channels[channel].sp;
                            phase = sampleData.channels[channel].phase;
                            filter = sampleData.channels[channel].filter;
                            break;
                        case "С":
                            accelToProcess = sampleData.channels[channel].saccel;
                            sp = sampleData.channels[channel].ssp;
                            phase = sampleData.channels[channel].sphase;
                            filter = sampleData.channels[channel].sfilter;
                            break;
                        case "П":
                            accelToProcess = sampleData.channels[channel].paccel;
                            sp = sampleData.channels[channel].psp;
                            phase = sampleData.channels[channel].pphase;
                            filter = sampleData.channels[channel].pfilter;
                            break;
                        default:
                            throw new Exception(Properties.Resources.НекорректныйТипВибропараметра);
                    }

                    // Envelope queries rebuild the envelope spectrum from the time signal on every
                    // call, before the frequency search.
                    if (trans_type.ToUpper() == "D" || trans_type.ToUpper() == "Д")
                    {
                        double[] a_input_filter = new double[accelToProcess.Length];
                        double[] filter_input = new double[accelToProcess.Length];
                        // add_harm_num is truncated to an integer and selects the pass band;
                        // values other than 5, 6 and 8 use the same band as 8.
                        switch ((int)add_harm_num)
                        {
                            case 5:
                                bpf(ref a_input_filter, ref accelToProcess, sampleData.channels[channel].freq, 4471, 5634, 1000);
                                hilbert(ref filter_input, ref a_input_filter);
                                // fft writes into the array that filter already refers to, which
                                // is the channel's stored envelope array, so the result stays in
                                // sampleData after the call. a_input_filter is reused as scratch
                                // space for the phase output.
                                fft(ref filter, ref filter_input, ref a_input_filter, false);
                                break;
                            case 6:
                                bpf(ref a_input_filter, ref accelToProcess, sampleData.channels[channel].freq, 5633, 7098, 1000);
                                hilbert(ref filter_input, ref a_input_filter);
                                fft(ref filter, ref filter_input, ref a_input_filter, false);
                                break;
                            case 8:
                                bpf(ref a_input_filter, ref accelToProcess, sampleData.channels[channel].freq, 7096, 8941, 1000);
                                hilbert(ref filter_input, ref a_input_filter);
                                fft(ref filter, ref filter_input, ref a_input_filter, false);
                                break;
                            // The default branch repeats the 8 branch exactly.
                            default:
                                bpf(ref a_input_filter, ref accelToProcess, sampleData.channels[channel].freq, 7096, 8941, 1000);
                                hilbert(ref filter_input, ref a_input_filter);
                                fft(ref filter, ref filter_input, ref a_input_filter, false);
                                break;
                        }
                    }
                    // The matched channel's sampling rate sets the bin spacing for every search
                    // below.
                    adc_freq = sampleData.channels[channel].freq;
                    break;
                }
            }

            // Reached when no channel has this bearing index and axis; an invalid signal kind
            // would already have thrown inside the loop.
            if (accelToProcess == null)
            {
                throw new Exception(Properties.Resources.СигналНеНайден);
            }
            #endregion

            #region Вычисление общей СКЗ
            // Total RMS uses the selected time signal directly and needs no frequency lookup.
            if (trans_type.ToUpper() == "S" || trans_type.ToUpper() == "С")
                return findRMS(ref accelToProcess);
            #endregion
            #region Расчёт по спектру
            else
            {
                // Measures the actual shaft frequency as the strongest bin within ±passport.RF of
                // passport.F / 60. Example: F 1500 searches around 25.
                double shaft_freq = findHarmonicF(ref sp, adc_freq, 1, passport.F / 60, passport.RF, passport.CF);
                bool need_filtered = false, need_filtered_add = false;

                // Harmonic frequencies are derived from the measured value, not from the nominal
                // one.
                freq = getFreq(bearingLib, passport, harm_type, bear_index, unit_num, shaft_freq, out percent, out need_filtered);
                if (freq == 0)
                    throw new Exception(Properties.Resources.ЧастотаFreqНеНайдена);

                // Without an additional harmonic type, add_freq stays 0, so the MP and sideband
                // searches then use 0 for it.
                if (add_harm_type != null)
                {
                    add_freq = getFreq(bearingLib, passport, add_harm_type, bear_index, unit_num, shaft_freq, out add_percent, out need_filtered_add);
                    if (add_freq == 0)
                        throw new Exception(Properties.Resources.ЧастотаAdd_freqНеНайдена);
                }

                // Envelope queries always search the envelope spectrum built above.
                if (trans_type.ToUpper() == "D" || trans_type.ToUpper() == "Д")
                {
                    need_filtered = true;
                }
                #region Запуск расчёта
                // The phase array always comes from the ordinary spectrum, even when the envelope
                // spectrum is searched.
                if (need_filtered || need_filtered_add)
                    return findAll(passport, trans_type, ref filter, ref phase, adc_freq, harm_num, freq, add_harm_num, add_freq, percent);
                else
                    return findAll(passport, trans_type, ref sp, ref phase, adc_freq, harm_num, freq, add_harm_num, add_freq, percent);
                #endregion
            }
            #endregion
        }
        #endregion
        #region misc
        /// <summary>
        /// Converts an axis to its localized resource name; NotSelected and any other value give
        /// the literal text "NotSelected".
        /// </summary>
        public static string DirectionToString(Direction direction, bool firstLetterCapital = true)
        {
            string ret;
            switch (direction)
            {
                case Direction.Vertical:
                    ret = Resources.Вертикальный;
                    break;
                case Direction.Horizontal:
                    ret = Resources.Горизонтальный;
                    break;
                case Direction.Axial:
                    ret = Resources.Осевой;
                    break;
                default:
                    ret = "NotSelected";
                    break;
            }
            // Lower-casing uses the current culture's rules.
            return firstLetterCapital ? ret : ret.ToLower();
        }

        #endregion
        /// <summary>
        /// Raw record for one measurement point. The loader treats an axis as present when its
        /// array is non-null and non-empty.
        /// </summary>
        [Serializable]
        public class Channel
        {
            public string name;//экранное имя канала
            public bool v_exists;//существование значения по вертикали
            public bool h_exists;//существование значения по горизонтали
            public bool a_exists;//существование значения по осевой
            public short[] v_value;//значения вертиальной в сыром коде АЦП
            public short[] h_value;//значения горизонтальной 
            public short[] a_value;//значения осевой
        }//Channel

        /// <summary>
        /// The position of each entry in channel becomes the bear_index of every processed channel
        /// built from it.
        /// </summary>
        [Serializable]
        public class Sample
        {
            public double F; // обороты генератора

            public List<MathLib.Channel> channel; // массив каналов
        }

        /// <summary>
        /// The constructor fills every slot with a new channel so the loader can assign fields
        /// straight away. A count of 0 gives an empty array, which calcValue rejects.
        /// </summary>
        public class CalculatedSampleData//Набор обработанных каналов
        {
            public CalculatedSampleChannel[] channels;
            /// <summary>
            /// channelsCount must match the number of non-empty axis arrays, because the loader
            /// writes one slot per array.
            /// </summary>
            public CalculatedSampleData(int channelsCount)
            {
                channels = new CalculatedSampleChannel[channelsCount];
                for (int i = 0; i < channels.Length; i++)
                    channels[i] = new CalculatedSampleChannel();
            }
        }

        /// <summary>
        /// Посчитываемые после обработки (расчётные) данные для канала
        /// </summary>
        public class CalculatedSampleChannel
        {
            /// <summary>
            /// freq is the sampling rate, channel_index is this channel's slot in the array,
            /// bear_index is the position of its source entry, and point copies that entry's name.
            /// </summary>
            public int freq;
            public int channel_index, bear_index;
            public string point;
            public Direction direction;
            public double[] accel;//переконвертированные значения ускорения
            public double[] sp; // спектр амплитуд ускорения
            public double[] phase; //фаза спектра ускорения
            public double[] filter; //спектр огибающей
            /// <summary>
            /// The s-prefixed arrays mirror the acceleration set for velocity: signal, amplitude
            /// spectrum, phase and envelope spectrum.
            /// </summary>
            public double[] saccel;
            public double[] ssp;
            public double[] sphase;
            public double[] sfilter;
            /// <summary>
            /// The p-prefixed arrays mirror that set for the signal integrated from saccel.
            /// </summary>
            public double[] paccel;
            public double[] psp;
            public double[] pphase;
            public double[] pfilter;
        }
    }
}
