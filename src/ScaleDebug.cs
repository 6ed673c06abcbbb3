using System;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// The change log behind the debugLogChanges setting. Every line starts with "ScaleDebug",
    /// names the part and goes to RegisterToolbar.Log; nothing is written while the setting is off.
    /// </summary>
    internal static class ScaleDebug
    {
        internal static bool Enabled { get { return Settings.DebugLogChanges; } }

        internal static void Info(Part part, string category, string message)
        {
            if (!Enabled) return;
            Write(part, category, message);
        }

        /// <summary>
        /// Logs a value going from before to after. Values that format the same are no change and
        /// write nothing.
        /// </summary>
        internal static void Change(Part part, string category, string name, object before, object after, string details = null)
        {
            if (!Enabled) return;
            string from = Format(before), to = Format(after);
            if (from == to) return;
            Write(part, category, name + ": " + from + " -> " + to + (string.IsNullOrEmpty(details) ? "" : " (" + details + ")"));
        }

        /// <summary>
        /// Logs a value worked out for KSP, such as a mass or cost modifier, with the module that
        /// reported it.
        /// </summary>
        internal static void Computed(PartModule module, Part part, string category, string label, double value, string details)
        {
            if (!Enabled) return;
            string source = module != null ? (module.moduleName ?? module.GetType().Name) : "part";
            Write(part, category, source + " " + label + " = " + Format(value) + (string.IsNullOrEmpty(details) ? "" : " (" + details + ")"));
        }

        private static void Write(Part part, string category, string message)
        {
            if (RegisterToolbar.Log == null) return;
            string name = part != null ? part.name : "no part";
            RegisterToolbar.Log.Info("ScaleDebug " + name + " [" + category + "] " + message);
        }

        /// <summary>
        /// Culture-invariant text for the values the log shows. Floats keep 7 significant digits
        /// and doubles 10, so float noise in the last digit does not show as a change.
        /// </summary>
        internal static string Format(object value)
        {
            if (value == null) return "null";
            if (value is double) return ((double)value).ToString("G10", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("G7", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is string) return "\"" + value + "\"";
            if (value is Vector3)
            {
                Vector3 v = (Vector3)value;
                return "(" + Format(v.x) + ", " + Format(v.y) + ", " + Format(v.z) + ")";
            }
            FloatCurve curve = value as FloatCurve;
            if (curve != null)
            {
                Keyframe[] keys = curve.Curve != null ? curve.Curve.keys : new Keyframe[0];
                string[] points = new string[keys.Length];
                for (int i = 0; i < keys.Length; i++) points[i] = Format(keys[i].time) + ":" + Format(keys[i].value);
                return "curve[" + string.Join("; ", points) + "]";
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }
}
