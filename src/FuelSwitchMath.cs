using System;

namespace PartSculptor
{
    // Unity-free capacity maths. Absolute capacity is native * tweak * stretch;
    // native capacity comes from a saved value, the previous native value, or
    // the live capacity divided by the tweak.
    internal static class FuelSwitchMath
    {
        internal static bool FinitePositive(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Relative tolerance of 1e-7 with an absolute floor of 1e-7. For example, 1000 and
        /// 1000.00005 are close.
        /// </summary>
        internal static bool Close(double a, double b)
        {
            return Math.Abs(a - b) <= Math.Max(0.0000001, Math.Max(Math.Abs(a), Math.Abs(b)) * 0.0000001);
        }

        internal static double AbsoluteCapacity(double native, double tweak, double stretch)
        {
            return native * tweak * stretch;
        }

        /// <summary>
        /// Priority: a positive saved value, then the previous native value, then the live value
        /// divided by the tweak.
        /// </summary>
        internal static double NativeCapacity(double live, double tweak, double saved, bool hasSaved,
            double previousStretch, double previousNative, bool sameLiveAsLastWritten)
        {
            if (hasSaved && FinitePositive(saved))
                return saved;
            if (sameLiveAsLastWritten && FinitePositive(previousNative))
                return previousNative;
            // A non-positive or non-finite tweak is treated as 1.
            if (!FinitePositive(tweak))
                tweak = 1.0;
            // Example: previous native 100, tweak 2, previous stretch 1.5 gives 300. A live value
            // of 300 keeps 100, while 360 gives 180.
            if (FinitePositive(previousNative) && Close(live, previousNative * tweak * previousStretch))
                return previousNative;
            return live / tweak;
        }
    }
}
