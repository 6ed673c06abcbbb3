/*
 * Builds one report row from a before value and an after value of any type. The constructor turns
 * each value into short cell text and full-precision text once, and it decides Changed from the
 * raw values rather than from that text. Text formats numbers, vectors and curves, and it calls
 * itself for vector components and curve keys. Differ compares numbers with a tolerance through
 * Near, checks vectors component by component and curves key by key, and compares anything else by
 * its full text.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// One row of the scaled-values report: a value before PartSculptor and now, as short text
    /// for the cells and full-precision text for tooltips and the copied report.
    /// </summary>
    internal sealed class ScaledValue
    {
        internal readonly string Group, Name, Details;
        internal readonly string Original, OriginalFull, Current, CurrentFull;
        /// <summary>
        /// True when original and current differ beyond rounding: a relative 1e-6, so float
        /// noise in a value that was only copied does not count.
        /// </summary>
        internal readonly bool Changed;

        internal ScaledValue(string group, string name, object original, object current, string details)
        {
            Group = group ?? "";
            Name = name ?? "";
            Details = details ?? "";
            Original = Text(original, false);
            OriginalFull = Text(original, true);
            Current = Text(current, false);
            CurrentFull = Text(current, true);
            Changed = Differ(original, current);
        }

        private static string Number(double value, bool full)
        {
            // R gives round-trip text, while the short form keeps at most four decimals and drops
            // trailing zeros, so 1.23456 shows as 1.2346 and 2.0 shows as 2.
            return value.ToString(full ? "R" : "0.####", CultureInfo.InvariantCulture);
        }

        private static string Text(object value, bool full)
        {
            if (value == null) return "";
            if (value is double) return Number((double)value, full);
            // Full float text uses the float's own round-trip form, so 0.1f reads 0.1 rather than
            // the widened double 0.100000001490116; short float text goes through Number like a
            // double.
            if (value is float) return full ? ((float)value).ToString("R", CultureInfo.InvariantCulture) : Number((float)value, false);
            if (value is int) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (value is Vector3)
            {
                Vector3 v = (Vector3)value;
                return "(" + Text(v.x, full) + ", " + Text(v.y, full) + ", " + Text(v.z, full) + ")";
            }
            FloatCurve curve = value as FloatCurve;
            if (curve != null)
            {
                Keyframe[] keys = Keys(curve);
                if (!full) return keys.Length + " keys";
                string[] points = new string[keys.Length];
                for (int i = 0; i < keys.Length; i++) points[i] = Text(keys[i].time, true) + ":" + Text(keys[i].value, true);
                return string.Join("; ", points);
            }
            return value.ToString();
        }

        private static Keyframe[] Keys(FloatCurve curve)
        {
            // A curve with no inner curve counts as having zero keys, so it shows as 0 keys and
            // equals another empty curve.
            return curve.Curve != null ? curve.Curve.keys : new Keyframe[0];
        }

        private static bool Near(double a, double b)
        {
            // The tolerance is 1e-6 of the larger magnitude, with a floor of 1e-9 near zero; 0.1f
            // widened to 0.100000001490116 differs from 0.1 by about 1.5e-9, which is under 1e-7,
            // so it is not a change.
            return Math.Abs(a - b) <= Math.Max(1e-9, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-6);
        }

        private static bool Differ(object a, object b)
        {
            double x, y;
            // Any mix of int, float and double compares as numbers, so an int 3 and a double 3.0
            // count as equal.
            if (ToDouble(a, out x) && ToDouble(b, out y)) return !Near(x, y);
            if (a is Vector3 && b is Vector3)
            {
                Vector3 u = (Vector3)a, v = (Vector3)b;
                return !Near(u.x, v.x) || !Near(u.y, v.y) || !Near(u.z, v.z);
            }
            if (a is FloatCurve && b is FloatCurve)
            {
                Keyframe[] k = Keys((FloatCurve)a), l = Keys((FloatCurve)b);
                if (k.Length != l.Length) return true;
                for (int i = 0; i < k.Length; i++)
                    if (!Near(k[i].time, l[i].time) || !Near(k[i].value, l[i].value)) return true;
                return false;
            }
            // Other types, and mixed pairs such as a number against a vector, compare by full
            // text; two nulls both give empty text and count as unchanged.
            return !string.Equals(Text(a, true), Text(b, true), StringComparison.Ordinal);
        }

        private static bool ToDouble(object value, out double result)
        {
            result = 0;
            if (value is double) result = (double)value;
            else if (value is float) result = (float)value;
            else if (value is int) result = (int)value;
            else return false;
            return true;
        }
    }
}
