/*
 * Scales one numeric, Vector3 or FloatCurve member of an object, reached by reflection, by a power
 * of a linear stretch factor. Apply writes the stored native value times stretchLinear raised to
 * Exponent; a part offset is instead scaled per axis. RebaseExternalValue rebuilds what Apply
 * would have written and, if the live member differs, adopts the live value as the new native.
 * SaveNative writes the native value into a ConfigNode record with a "kind" key, which
 * ReadNativeVector and ReadNativeCurve parse back. The static helpers let the instance methods
 * treat fields and properties alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace PartSculptor {
/// <summary>
/// Vector, Curve and neither select which baseline (NativeVector, NativeKeys or Native) is used.
/// Apply and CollectScaledValues test Vector before Curve, while SaveNative tests Curve first.
/// Description is the path key in saved records and log lines.
/// </summary>
internal sealed class ExponentBinding {
    internal object Target;
    internal MemberInfo Member;
    internal double Exponent, Native;
    internal Vector3 NativeVector;
    internal bool Vector;
    internal Keyframe[] NativeKeys;
    internal bool Curve, IsCrewCapacity, IsPartOffset;
    internal string Description;

    /// <summary>
    /// Yields null when the member is neither a field nor a property.
    /// </summary>
    internal static object Read(MemberInfo member, object target) {
        FieldInfo field = member as FieldInfo;
        if (field != null) return field.GetValue(target);
        PropertyInfo property = member as PropertyInfo;
        return property != null ? property.GetValue(target, null) : null;
    }
    /// <summary>
    /// Returns false instead of throwing for readonly or const fields, properties without a setter,
    /// or any exception from SetValue, such as a type mismatch. Apply logs a change only when this
    /// returns true.
    /// </summary>
    internal static bool Write(MemberInfo member, object target, object value) {
        try {
            FieldInfo field = member as FieldInfo;
            if (field != null) {
                if (field.IsInitOnly || field.IsLiteral) return false;
                field.SetValue(target, value);
                return true;
            }
            PropertyInfo property = member as PropertyInfo;
            if (property == null || !property.CanWrite) return false;
            property.SetValue(target, value, null);
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Walks from the given type up to, but not including, object, searching one level at a time
    /// with DeclaredOnly, so a member on a derived class is found before a base one. Matching
    /// ignores case, a field beats a property at the same level, and indexers are skipped.
    /// </summary>
    internal static MemberInfo FindMember(Type type, string name) {
        for (Type current = type; current != null && current != typeof(object); current = current.BaseType) {
            FieldInfo field = current.GetField(name, BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field;
            PropertyInfo property = current.GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.GetIndexParameters().Length == 0) return property;
        }
        return null;
    }
    internal static Type MemberType(MemberInfo member) {
        FieldInfo field = member as FieldInfo;
        if (field != null) return field.FieldType;
        PropertyInfo property = member as PropertyInfo;
        return property != null ? property.PropertyType : null;
    }
    internal static bool Number(object boxed, out double value) {
        value = 0.0;
        // Enums are rejected here because GetTypeCode reports an enum's underlying integer code,
        // which would pass the list below.
        if (boxed == null || boxed is bool || boxed is Enum) return false;
        TypeCode code = Type.GetTypeCode(boxed.GetType());
        if (code != TypeCode.Single && code != TypeCode.Double && code != TypeCode.Int16 && code != TypeCode.Int32 &&
            code != TypeCode.Int64 && code != TypeCode.UInt16 && code != TypeCode.UInt32 && code != TypeCode.UInt64 &&
            code != TypeCode.Byte && code != TypeCode.SByte && code != TypeCode.Decimal) return false;
        try { value = Convert.ToDouble(boxed, CultureInfo.InvariantCulture); } catch { return false; }
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
    /// <summary>
    /// Integer targets round half away from zero and clamp to their range, so 4.5 becomes 5, -2.5
    /// becomes -3, and -7 written to a uint becomes 0. Other types go through Convert.ChangeType,
    /// which can throw, for example on 300 for a byte.
    /// </summary>
    internal static object ConvertNumber(double value, Type type) {
        if (type == typeof(float)) return (float)value;
        if (type == typeof(double)) return value;
        if (type == typeof(int)) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(value, MidpointRounding.AwayFromZero)));
        if (type == typeof(uint)) return (uint)Math.Max(0.0, Math.Min(uint.MaxValue, Math.Round(value, MidpointRounding.AwayFromZero)));
        if (type == typeof(long)) return (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, Math.Round(value, MidpointRounding.AwayFromZero)));
        if (type == typeof(short)) return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value, MidpointRounding.AwayFromZero)));
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// False on a null node, a missing or unparseable key, NaN or infinity; the invariant culture
    /// means "1.5" parses the same under any locale.
    /// </summary>
    internal static bool ReadDouble(ConfigNode node, string key, out double value) {
        value = 0.0;
        return node != null && double.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               !double.IsNaN(value) && !double.IsInfinity(value);
    }
    /// <summary>
    /// Returns true only when the live value was adopted. The live value is stored unchanged as the
    /// new native, not divided by factor. With Native 2, Exponent 3 and linear 1.5, factor is 3.375
    /// and expected is 6.75; a live 10 makes Native 10.
    /// </summary>
    internal bool RebaseExternalValue(float linear, Vector3 axes) {
        if (Target == null || Member == null) return false;
        double factor = Math.Pow(linear, Exponent);
        // A negative linear with a fractional exponent makes Math.Pow return NaN, which ends the
        // check with no change.
        if (double.IsNaN(factor) || double.IsInfinity(factor)) return false;
        try {
            object current = Read(Member, Target);
            double currentNumber;
            if (Vector && current is Vector3) {
                // Part offsets use the per-axis scale and ignore Exponent, matching Apply.
                Vector3 expected = IsPartOffset ? Vector3.Scale(NativeVector, axes) : NativeVector * (float)factor;
                Vector3 actual = (Vector3)current;
                // A squared distance under 1e-8 means the vectors are within 1e-4 of each other.
                if ((actual - expected).sqrMagnitude < 0.00000001f) return false;
                NativeVector = actual;
                return true;
            }
            if (Curve && current is FloatCurve runtimeCurve && NativeKeys != null) {
                if (runtimeCurve.Curve == null) return false;
                Keyframe[] actual = runtimeCurve.Curve.keys;
                // A different key count counts as a change without comparing keys.
                if (actual.Length == NativeKeys.Length) {
                    bool equal = true;
                    for (int index = 0; index < actual.Length; index++) {
                        Keyframe a = actual[index], n = NativeKeys[index];
                        // Compared with the floats Apply wrote, so the rounding of a large value is no change.
                        if (Math.Abs(a.time - n.time) > 0.00001f || Math.Abs(a.value - (float)(n.value * factor)) > 0.0001f ||
                            Math.Abs(a.inTangent - (float)(n.inTangent * factor)) > 0.0001f || Math.Abs(a.outTangent - (float)(n.outTangent * factor)) > 0.0001f) { equal = false; break; }
                    }
                    if (equal) return false;
                }
                // Stores its own copy, so the baseline is not shared with the live curve's array.
                NativeKeys = (Keyframe[])actual.Clone();
                return true;
            }
            if (Number(current, out currentNumber)) {
                // Apply's converted value, so an integer member's rounding (4.5 written as 5) is
                // not taken for an outside change.
                double expected;
                // If the converted value is not a plain number, the raw product is the
                // expectation.
                if (!Number(ConvertNumber(Native * factor, MemberType(Member)), out expected)) expected = Native * factor;
                // Relative tolerance of 1e-5 with a floor of 1e-5. For example, an expected 2000
                // tolerates 0.02, while an expected 0.5 tolerates only 0.00001, which absorbs
                // float rounding.
                if (Math.Abs(currentNumber - expected) <= Math.Max(0.00001, Math.Abs(expected) * 0.00001)) return false;
                Native = currentNumber;
                return true;
            }
        } catch { }
        return false;
    }
    internal void SaveNative(ConfigNode root, string nodeName) {
        // Entries without a Description, and curves that have no keys, write no record.
        if (root == null || string.IsNullOrEmpty(Description) || (Curve && NativeKeys == null)) return;
        ConfigNode node = root.AddNode(nodeName);
        node.AddValue("path", Description);
        if (Curve) {
            node.AddValue("kind", "curve");
            if (NativeKeys != null)
                foreach (Keyframe key in NativeKeys) {
                    ConfigNode point = node.AddNode("KEY");
                    // The "R" format round-trips, so a reloaded value parses to the same float or
                    // double.
                    point.AddValue("time", key.time.ToString("R", CultureInfo.InvariantCulture));
                    point.AddValue("value", key.value.ToString("R", CultureInfo.InvariantCulture));
                    point.AddValue("inTangent", key.inTangent.ToString("R", CultureInfo.InvariantCulture));
                    point.AddValue("outTangent", key.outTangent.ToString("R", CultureInfo.InvariantCulture));
                }
        } else if (Vector) {
            node.AddValue("kind", "vector");
            node.AddValue("x", NativeVector.x.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("y", NativeVector.y.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("z", NativeVector.z.ToString("R", CultureInfo.InvariantCulture));
        } else {
            node.AddValue("kind", "number");
            node.AddValue("value", Native.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Components beyond float range are rejected so that the cast cannot produce infinity.
    /// </summary>
    internal static bool ReadNativeVector(ConfigNode record, out Vector3 result) {
        result = Vector3.zero;
        double x, y, z;
        if (record == null || record.GetValue("kind") != "vector" || !ReadDouble(record, "x", out x) ||
            !ReadDouble(record, "y", out y) || !ReadDouble(record, "z", out z) ||
            Math.Abs(x) > float.MaxValue || Math.Abs(y) > float.MaxValue || Math.Abs(z) > float.MaxValue) return false;
        result = new Vector3((float)x, (float)y, (float)z);
        return true;
    }
    /// <summary>
    /// One malformed KEY rejects the whole curve rather than dropping that key; a curve record with
    /// no KEY nodes yields an empty array and true.
    /// </summary>
    internal static bool ReadNativeCurve(ConfigNode record, out Keyframe[] keys) {
        keys = null;
        if (record == null || record.GetValue("kind") != "curve") return false;
        List<Keyframe> values = new List<Keyframe>();
        foreach (ConfigNode point in record.GetNodes("KEY")) {
            double time, value, inTangent, outTangent;
            if (!ReadDouble(point, "time", out time) || !ReadDouble(point, "value", out value) ||
                !ReadDouble(point, "inTangent", out inTangent) || !ReadDouble(point, "outTangent", out outTangent) ||
                Math.Abs(time) > float.MaxValue || Math.Abs(value) > float.MaxValue || Math.Abs(inTangent) > float.MaxValue || Math.Abs(outTangent) > float.MaxValue) return false;
            values.Add(new Keyframe((float)time, (float)value, (float)inTangent, (float)outTangent));
        }
        keys = values.ToArray();
        return true;
    }
    /// <summary>
    /// Pairs each baseline with the member's current value. An exponent of 2.5 gives the context
    /// "exponent 2.5", and 0.33333 gives "exponent 0.333". Any failure adds nothing.
    /// </summary>
    internal void CollectScaledValues(List<ScaledValue> values) {
        if (Target == null || Member == null || values == null) return;
        try {
            object current = Read(Member, Target);
            string context = "exponent " + Exponent.ToString("0.###", CultureInfo.InvariantCulture);
            if (Vector) values.Add(new ScaledValue("Module fields", Description, NativeVector, current, context));
            else if (Curve) {
                if (NativeKeys == null) return;
                // Builds a fresh FloatCurve from a copy of the native keys, so the report's
                // baseline is kept apart from the live curve.
                FloatCurve native = new FloatCurve();
                native.Curve.keys = (Keyframe[])NativeKeys.Clone();
                values.Add(new ScaledValue("Module curves", Description, native, current, context));
            } else values.Add(new ScaledValue("Module fields", Description, Native, current, context));
        } catch { }
    }

    /// <summary>
    /// With stretchLinear 2 and Exponent 3, factor is 8, so a Native of 1.25 is written as 10. A
    /// part offset of (1,2,0) with axes (2,1,1) becomes (2,2,0).
    /// </summary>
    internal void Apply(Part part, float stretchLinear, Vector3 axes, bool allowCrewChange) {
        if (Target == null || Member == null) return;
        double factor = Math.Pow(stretchLinear, Exponent);
        if (double.IsNaN(factor) || double.IsInfinity(factor)) return;
        try {
            if (Vector) {
                Vector3 scaled = IsPartOffset ? Vector3.Scale(NativeVector, axes) : NativeVector * (float)factor;
                // The old value is read only when debug logging is on.
                object before = ScaleDebug.Enabled ? Read(Member, Target) : null;
                if (Write(Member, Target, scaled) && ScaleDebug.Enabled)
                    ScaleDebug.Change(part, "exponent", Description, before, scaled,
                        "native=" + ScaleDebug.Format(NativeVector) + "; exponent=" + ScaleDebug.Format(Exponent) + "; factor=" + ScaleDebug.Format(factor));
            } else if (Curve) {
                if (NativeKeys == null) return;
                // A new curve is built on each call from NativeKeys, so repeated calls do not
                // compound the factor. Times stay fixed while values and both tangents scale
                // together, keeping slopes consistent with the scaled values.
                FloatCurve curve = new FloatCurve();
                Keyframe[] keys = new Keyframe[NativeKeys.Length];
                for (int index = 0; index < keys.Length; index++) {
                    Keyframe key = NativeKeys[index];
                    keys[index] = new Keyframe(key.time, (float)(key.value * factor), (float)(key.inTangent * factor), (float)(key.outTangent * factor));
                }
                curve.Curve.keys = keys;
                object before = ScaleDebug.Enabled ? Read(Member, Target) : null;
                if (Write(Member, Target, curve) && ScaleDebug.Enabled)
                    ScaleDebug.Change(part, "exponent", Description, before, curve,
                        "curve keys=" + NativeKeys.Length + "; exponent=" + ScaleDebug.Format(Exponent) + "; factor=" + ScaleDebug.Format(factor));
            } else {
                // Crew capacity is left untouched unless the caller allows the change.
                if (IsCrewCapacity && !allowCrewChange) return;
                double value = Native * factor;
                // A float member skips values beyond float range, which would otherwise become
                // infinity.
                if (double.IsNaN(value) || double.IsInfinity(value) || (MemberType(Member) == typeof(float) && Math.Abs(value) > float.MaxValue)) return;
                object converted = ConvertNumber(value, MemberType(Member));
                object before = ScaleDebug.Enabled ? Read(Member, Target) : null;
                if (Write(Member, Target, converted) && ScaleDebug.Enabled)
                    ScaleDebug.Change(part, "exponent", Description, before, converted,
                        "native=" + ScaleDebug.Format(Native) + "; exponent=" + ScaleDebug.Format(Exponent) + "; factor=" + ScaleDebug.Format(factor));
            }
        } catch (Exception exc) {
            // Exceptions, including overflow from Convert.ChangeType, are logged as a warning and
            // the member keeps its old value.
            RegisterToolbar.Log.Warning("Could not scale " + Description + ": " + exc.Message);
        }
    }
}
}
