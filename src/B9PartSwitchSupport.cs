/*
 * Keeps the B9 Part Switch modules on one part consistent with a stretch volume factor. It reaches
 * every B9 field, property and method by reflection, by name. Create collects the switcher modules
 * on the live part and its prefab. It records each switcher's native baseVolume and each child
 * subtype's native volumeAddedToParent, and the saved dictionaries keep those values stable across
 * instances. ApplyBaseVolumes writes scaled values back and asks B9 to recompute.
 * ReconcileManagedCapacities resets resource maxima from the active subtype. The mass and cost
 * queries use re-entry flags, and the stack-node queries read authored NODE overrides from the
 * part config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;


namespace PartSculptor;


// ---------------------------------------------------------------------------
// B9 Part Switch support. Its subtypes change the same node positions and the
// same part-level volume/mass/cost inputs as stretching.
// ---------------------------------------------------------------------------
internal sealed class B9PartSwitchSupport
{
    /// <summary>
    /// Every module on the live part that IsB9 accepts, in part module order. The position in this
    /// list is the switcher index used in keys and paired with the prefab's and the config's
    /// switcher order.
    /// </summary>
    readonly List<PartModule> switchers = new List<PartModule>();
    /// <summary>
    /// Holds one binding per switcher that has a readable, finite, non-negative baseVolume and a
    /// usable native value. Switchers without baseVolume get no binding here.
    /// </summary>
    readonly List<VolumeBinding> volumes = new List<VolumeBinding>();
    /// <summary>
    /// Holds one binding per named subtype of a switcher that has a non-empty parentID, and only
    /// where the subtype exposes volumeAddedToParent and its native value is finite and in float
    /// range.
    /// </summary>
    readonly List<ParentVolumeBinding> parentVolumes = new List<ParentVolumeBinding>();
    /// <summary>
    /// These are re-entry guards. While a mass or cost query is running, a nested call to either
    /// query of the same kind returns zero instead of walking the switchers again.
    /// </summary>
    bool queryingMass, queryingCost;

    /// <summary>
    /// Cached reflection handles for one switcher. Native is the unscaled baseVolume and Key comes
    /// from VolumeKey. The two methods and ManagesResourcesMember are null when the module type
    /// lacks them, and every user checks for that before calling.
    /// </summary>
    sealed class VolumeBinding
    {
        internal PartModule Module;
        internal MemberInfo BaseVolumeMember;
        internal MethodInfo UpdateVolumeMethod;
        internal MethodInfo IsManagedResourceMethod;
        internal MemberInfo ManagesResourcesMember;
        internal string Key;
        internal double Native;
    }

    /// <summary>
    /// One child subtype's contribution to a parent switcher. ParentId is compared with the
    /// parent's moduleID. Subtype is the live subtype object, ValueMember is its
    /// volumeAddedToParent member, and Native is the unscaled signed value.
    /// </summary>
    sealed class ParentVolumeBinding
    {
        internal PartModule Child;
        internal object Subtype;
        internal MemberInfo ValueMember;
        internal string ParentId;
        internal string Key;
        internal double Native;
    }

    /// <summary>
    /// Both checks are exact ordinal comparisons. A module whose moduleName is ModuleB9PartSwitch
    /// counts even when its runtime type has another name, and the reverse case also counts.
    /// </summary>
    static bool IsB9(PartModule module)
    {
        return module != null &&
               (string.Equals(module.moduleName, "ModuleB9PartSwitch", StringComparison.Ordinal) ||
                string.Equals(module.GetType().Name, "ModuleB9PartSwitch", StringComparison.Ordinal));
    }

    /// <summary>
    /// Reads a named field or property and converts it with invariant culture. A null target, a
    /// missing member, a null value or any exception gives the fallback. Callers pass NaN as the
    /// fallback when they need to tell an unreadable value apart from a real zero.
    /// </summary>
    static double Number(object target, string name, double fallback = 0.0)
    {
        if (target == null)
        {
            return fallback;
        }
        try
        {
            MemberInfo m = ExponentBinding.FindMember(target.GetType(), name);
            if (m == null)
            {
                return fallback;
            }
            object v = ExponentBinding.Read(m, target);
            return v == null ? fallback : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Zero is accepted. It is used for baseVolume and capacities, which cannot be negative.
    /// </summary>
    static bool FiniteNonNegative(double value)
    {
        return value >= 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// The bound to the float range is needed because accepted values are later written back
    /// through Convert.ToSingle. For example, 1e39 is rejected here rather than becoming infinity
    /// on write.
    /// </summary>
    static bool FiniteSigned(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) &&
               value >= float.MinValue && value <= float.MaxValue;
    }

    /// <summary>
    /// Delegates to ScaleMath.B9ParentVolume. ApplyBaseVolumes calls it with the bound's native
    /// value and the stretch volume factor.
    /// </summary>
    internal static double ScaleParentVolume(double native, double volumeFactor)
    {
        return ScaleMath.B9ParentVolume(native, volumeFactor);
    }

    /// <summary>
    /// The subtype name is appended to the switcher's VolumeKey with the unit separator. For
    /// example, (1, "tank", "LFO") gives "1:4:tank" followed by U+001F and then "LFO".
    /// </summary>
    internal static string ParentVolumeKey(int index, string moduleId, string subtypeName)
    {
        return ResourceKey(VolumeKey(index, moduleId), subtypeName);
    }

    /// <summary>
    /// This is an iterator, so the reflection read happens only when the caller starts enumerating.
    /// A missing member, a failed read or a value that is not IEnumerable yields nothing. Null
    /// entries are dropped, so positions count only non-null subtypes.
    /// </summary>
    static IEnumerable<object> Subtypes(PartModule module)
    {
        if (module == null)
        {
            yield break;
        }
        MemberInfo m = ExponentBinding.FindMember(module.GetType(), "subtypes");
        if (m == null)
        {
            yield break;
        }
        IEnumerable values = null;
        try { values = ExponentBinding.Read(m, module) as IEnumerable; }
        catch { }
        if (values == null)
        {
            yield break;
        }
        foreach (object item in values)
        {
            if (item != null)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Tries "Name" first and then "subtypeName". Any failure returns "", which callers treat as a
    /// subtype to skip.
    /// </summary>
    static string SubtypeName(object subtype)
    {
        if (subtype == null)
        {
            return "";
        }
        try
        {
            MemberInfo m = ExponentBinding.FindMember(subtype.GetType(), "Name") ??
                           ExponentBinding.FindMember(subtype.GetType(), "subtypeName");
            object v = m == null ? null : ExponentBinding.Read(m, subtype);
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return "";
        }
    }

    // The authored part config, not the partPrefab, is the source for native parent-volume contributions.
    static bool NativeSubtypeVolume(Part part, int switchIndex, int subtypeIndex, string subtypeName,
                                    out double native)
    {
        // Finds the switchIndex-th MODULE named ModuleB9PartSwitch (the name check ignores case)
        // and its subtypeIndex-th SUBTYPE. It fails if either is missing or if that SUBTYPE's name
        // differs from subtypeName, so a positional mismatch between config and live subtypes is
        // not used. A missing or empty volumeAddedToParent counts as a native 0 and succeeds,
        // while an unparsable or out-of-range value fails.
        native = 0.0;
        ConfigNode config = part != null && part.partInfo != null ? part.partInfo.partConfig : null;
        if (config == null)
        {
            return false;
        }
        int switcherIndex = 0;
        foreach (ConfigNode module in config.GetNodes("MODULE"))
        {
            if (!string.Equals(module.GetValue("name"), "ModuleB9PartSwitch",
                               StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The post-increment compares the count before this module. For example, switchIndex 1
            // selects the second B9 MODULE.
            if (switcherIndex++ != switchIndex)
            {
                continue;
            }
            int index = 0;
            foreach (ConfigNode st in module.GetNodes("SUBTYPE"))
            {
                if (index++ != subtypeIndex)
                {
                    continue;
                }
                if (!string.Equals(st.GetValue("name") ?? "", subtypeName, StringComparison.Ordinal))
                {
                    return false;
                }
                string raw = st.GetValue("volumeAddedToParent");
                if (string.IsNullOrEmpty(raw))
                {
                    native = 0.0;
                    return true;
                }
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out native) && FiniteSigned(native);
            }
            // The subtype index ran past this switcher's SUBTYPE list, so the method fails without
            // looking at later modules.
            return false;
        }
        return false;
    }

    /// <summary>
    /// Walks the live subtypes of each switcher that has a parentID. subtypeIndex counts every
    /// yielded subtype, including skipped ones, so it keeps addressing the same position in the
    /// config and the prefab. The native value comes from the first source that works: the saved
    /// dictionary, the authored config, the prefab subtype at the same index with the same name, or
    /// the live value divided by the current stretch. The resolved value is written back into
    /// saved.
    /// </summary>
    void CaptureParentVolumes(Part part, IDictionary<string, double> saved,
                              double currentStretchVolume,
                              IList<PartModule> prefabSwitchers)
    {
        for (int switcherIndex = 0; switcherIndex < switchers.Count; switcherIndex++)
        {
            PartModule switcher = switchers[switcherIndex];
            string parentId = Value(switcher, "parentID");
            if (string.IsNullOrEmpty(parentId))
            {
                continue;
            }
            // The prefab subtypes are copied into a list so they can be read by index. The list
            // stays empty when the prefab has fewer switchers than the live part.
            List<object> prefabSubtypes = new List<object>();
            if (switcherIndex < prefabSwitchers.Count)
            {
                prefabSubtypes.AddRange(Subtypes(prefabSwitchers[switcherIndex]));
            }
            int subtypeIndex = 0;
            foreach (object subtype in Subtypes(switcher))
            {
                string name = SubtypeName(subtype);
                if (string.IsNullOrEmpty(name))
                {
                    subtypeIndex++;
                    continue;
                }
                MemberInfo valueMember = ExponentBinding.FindMember(subtype.GetType(), "volumeAddedToParent");
                if (valueMember == null)
                {
                    subtypeIndex++;
                    continue;
                }
                double liveValue;
                try { liveValue = Convert.ToDouble(ExponentBinding.Read(valueMember, subtype), CultureInfo.InvariantCulture); }
                catch { subtypeIndex++; continue; }
                if (!FiniteSigned(liveValue))
                {
                    subtypeIndex++;
                    continue;
                }
                string key = ParentVolumeKey(switcherIndex, Value(switcher, "moduleID"), name);
                double nativeValue;
                if (saved == null || !saved.TryGetValue(key, out nativeValue) || !FiniteSigned(nativeValue))
                {
                    if (!NativeSubtypeVolume(part, switcherIndex, subtypeIndex, name, out nativeValue))
                    {
                        // The prefab value is used only when the name at the same index matches
                        // and the value reads as finite. The NaN fallback makes an unreadable
                        // member fail this check.
                        if (subtypeIndex < prefabSubtypes.Count &&
                            string.Equals(SubtypeName(prefabSubtypes[subtypeIndex]), name, StringComparison.Ordinal) &&
                            FiniteSigned(Number(prefabSubtypes[subtypeIndex], "volumeAddedToParent", double.NaN)))
                        {
                            nativeValue = Number(prefabSubtypes[subtypeIndex], "volumeAddedToParent");
                        }
                        else
                        {
                            // Treats the live value as already scaled by the current stretch. For
                            // example, a live value of 600 at stretch 1.5 gives a native 400. A
                            // non-positive or non-finite stretch divides by 1 instead.
                            nativeValue = liveValue / (ScaleMath.PositiveFinite(currentStretchVolume) ? currentStretchVolume : 1.0);
                        }
                    }
                }
                // A native value that fails the range check is neither saved nor bound, so that
                // subtype is never rescaled.
                if (FiniteSigned(nativeValue))
                {
                    if (saved != null)
                    {
                        saved[key] = nativeValue;
                    }
                    parentVolumes.Add(new ParentVolumeBinding
                    {
                        Child = switcher,
                        Subtype = subtype,
                        ValueMember = valueMember,
                        ParentId = parentId,
                        Key = key,
                        Native = nativeValue
                    });
                }
                // This matches the increment on each early skip above, so every yielded subtype
                // advances the index exactly once.
                subtypeIndex++;
            }
        }
    }

    /// <summary>
    /// Returns NaN on any read or conversion failure. Callers reject NaN through FiniteNonNegative
    /// or PositiveFinite.
    /// </summary>
    static double CurrentVolume(VolumeBinding binding)
    {
        try
        {
            object v = ExponentBinding.Read(binding.BaseVolumeMember, binding.Module);
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// The length prefix keeps the key unambiguous even when moduleId contains ':'. For example,
    /// (0, "fuel") gives "0:4:fuel", and a null id gives "0:0:".
    /// </summary>
    internal static string VolumeKey(int index, string moduleId)
    {
        moduleId = moduleId ?? "";
        return index.ToString(CultureInfo.InvariantCulture) + ":" +
               moduleId.Length.ToString(CultureInfo.InvariantCulture) + ":" + moduleId;
    }

    /// <summary>
    /// Live and prefab switchers are paired by their position in the module list. After the
    /// parent-volume capture, each switcher's baseVolume is bound with its native value taken from
    /// the saved dictionary, then the prefab's baseVolume at the same index, then the live value
    /// divided by the current stretch.
    /// </summary>
    B9PartSwitchSupport(Part part, IDictionary<string, double> saved, IDictionary<string, double> savedParentVolumes, double currentStretchVolume)
    {
        if (part == null || part.Modules == null)
        {
            return;
        }
        foreach (PartModule module in part.Modules)
        {
            if (IsB9(module))
            {
                switchers.Add(module);
            }
        }
        List<PartModule> prefabSwitchers = new List<PartModule>();
        Part prefab = part.partInfo != null ? part.partInfo.partPrefab : null;
        if (prefab != null && prefab.Modules != null)
        {
            foreach (PartModule module in prefab.Modules)
            {
                if (IsB9(module))
                {
                    prefabSwitchers.Add(module);
                }
            }
        }
        CaptureParentVolumes(part, savedParentVolumes, currentStretchVolume, prefabSwitchers);
        for (int i = 0; i < switchers.Count; i++)
        {
            PartModule module = switchers[i];
            MemberInfo m = ExponentBinding.FindMember(module.GetType(), "baseVolume");
            if (m == null)
            {
                continue;
            }
            // A public, parameterless UpdateVolume is looked up. When it is absent,
            // ApplyBaseVolumes can still write baseVolume but cannot trigger B9's recompute, and
            // OwnsScaledResource ignores this binding.
            MethodInfo update = module.GetType().GetMethod(
                "UpdateVolume", BindingFlags.Instance | BindingFlags.Public,
                null, Type.EmptyTypes, null);
            string key = VolumeKey(i, Value(module, "moduleID"));
            double liveValue;
            try
            {
                object v = ExponentBinding.Read(m, module);
                liveValue = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch { continue; }
            // A negative or non-finite live volume skips the switcher, so it gets no VolumeBinding
            // at all.
            if (!FiniteNonNegative(liveValue))
            {
                continue;
            }
            double native;
            // A saved value wins over the prefab. For example, a saved "0:4:fuel" of 200 gives a
            // native 200 whatever the prefab holds now.
            if (saved == null || !saved.TryGetValue(key, out native) || !FiniteNonNegative(native))
            {
                if (i < prefabSwitchers.Count &&
                    FiniteNonNegative(Number(prefabSwitchers[i], "baseVolume", double.NaN)))
                {
                    native = Number(prefabSwitchers[i], "baseVolume");
                }
                else
                {
                    native = liveValue / (ScaleMath.PositiveFinite(currentStretchVolume) ? currentStretchVolume : 1.0);
                }
            }
            if (FiniteNonNegative(native))
            {
                if (saved != null)
                {
                    saved[key] = native;
                }
                volumes.Add(new VolumeBinding
                {
                    Module = module,
                    BaseVolumeMember = m,
                    UpdateVolumeMethod = update,
                    IsManagedResourceMethod = module.GetType().GetMethod(
                        "IsManagedResource", BindingFlags.Instance | BindingFlags.Public,
                        null, new[] { typeof(string) }, null),
                    ManagesResourcesMember = ExponentBinding.FindMember(module.GetType(), "ManagesResources"),
                    Key = key,
                    Native = native
                });
            }
        }
    }

    /// <summary>
    /// Returns null when the part has no switcher, so callers can use null to mean there is no B9
    /// here. A non-null result can still have empty binding lists.
    /// </summary>
    internal static B9PartSwitchSupport Create(Part part, IDictionary<string, double> savedVolumes, IDictionary<string, double> savedParentVolumes, double currentStretchVolume)
    {
        B9PartSwitchSupport result = new B9PartSwitchSupport(part, savedVolumes, savedParentVolumes, currentStretchVolume);
        return result.switchers.Count == 0 ? null : result;
    }

    /// <summary>
    /// The base position and size come from the prefab attach node with this id. scale is the
    /// prefab distance divided by the authored node_stack_ length, and it converts B9 NODE
    /// coordinates into prefab units. For example, authored 0,1,0 against a prefab 0,2,0 gives
    /// scale 2. The method fails when two switchers own the node, when the selected subtype has two
    /// matching NODEs, or on any bad value. A sole owner whose selected subtype has no override
    /// returns the prefab values.
    /// </summary>
    internal bool TryGetConfiguredStackNode(Part part, string id, out Vector3 nativePosition,
                                            out int nativeSize)
    {
        nativePosition = Vector3.zero;
        nativeSize = 0;
        if (part == null || part.partInfo == null || part.partInfo.partConfig == null || string.IsNullOrEmpty(id))
        {
            return false;
        }
        Part prefab = part.partInfo.partPrefab;
        if (prefab == null)
        {
            return false;
        }
        AttachNode baseNode = null;
        foreach (AttachNode candidate in prefab.attachNodes)
        {
            if (candidate != null && string.Equals(candidate.id, id, StringComparison.Ordinal))
            {
                baseNode = candidate;
                break;
            }
        }
        if (baseNode == null)
        {
            return false;
        }
        Vector3 nativeBase = baseNode.position;
        int nativeBaseSize = baseNode.size;
        ConfigNode partConfig = part.partInfo.partConfig;
        float scale = 1f;
        Vector3 authoredStack;
        if (TryReadNodeVector(partConfig.GetValue("node_stack_" + id), out authoredStack) &&
            authoredStack.sqrMagnitude > 1e-10f && nativeBase.sqrMagnitude > 1e-10f)
        {
            // The scale is a single ratio of lengths, not a per-axis ratio. It stays 1 when either
            // vector is near zero or the authored value is missing.
            scale = nativeBase.magnitude / authoredStack.magnitude;
        }
        bool found = false;
        int switcherIndex = 0;
        foreach (ConfigNode module in partConfig.GetNodes("MODULE"))
        {
            if (!string.Equals(module.GetValue("name"), "ModuleB9PartSwitch",
                               StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Config MODULE entries beyond the number of live switchers cannot be paired, so the
            // walk stops there.
            if (switcherIndex >= switchers.Count)
            {
                break;
            }
            PartModule switcher = switchers[switcherIndex++];
            string selected = SelectedSubtype(switcher);
            bool matched = false;
            ConfigNode detail = null;
            foreach (ConfigNode subtype in module.GetNodes("SUBTYPE"))
            {
                bool active = string.Equals(subtype.GetValue("name"), selected, StringComparison.Ordinal);
                foreach (ConfigNode node in subtype.GetNodes("NODE"))
                {
                    string selector = node.GetValue("name");
                    if (!NodeNameMatches(selector, id))
                    {
                        continue;
                    }
                    // A matching NODE counts as ownership only if it sets position, positionOffset
                    // or size. Any subtype's NODE counts, not only the selected subtype's.
                    if (node.HasValue("position") || node.HasValue("positionOffset") || node.HasValue("size"))
                    {
                        matched = true;
                        if (active)
                        {
                            if (detail != null)
                            {
                                return false; // Ambiguous identity within a subtype; do not guess.
                            }
                            detail = node;
                        }
                    }
                }
            }
            if (!matched)
            {
                continue;
            }
            if (found)
            {
                return false; // Multiple switchers own this authored node; leave stock behaviour untouched.
            }
            found = true;
            // The result resets to prefab values before the override, and the offset is added
            // after any absolute position. For example, position 0,1,0 plus offset 0,0.5,0 at
            // scale 2 gives 0,3,0. Without a position, the offset is added to the prefab base.
            nativePosition = nativeBase;
            nativeSize = nativeBaseSize;
            if (detail == null)
            {
                continue;
            }
            Vector3 value;
            if (detail.HasValue("position"))
            {
                if (!TryReadNodeVector(detail.GetValue("position"), out value))
                {
                    return false;
                }
                nativePosition = value * scale;
            }
            if (detail.HasValue("positionOffset"))
            {
                if (!TryReadNodeVector(detail.GetValue("positionOffset"), out value))
                {
                    return false;
                }
                nativePosition += value * scale;
            }
            if (detail.HasValue("size"))
            {
                // A negative or unparsable size fails the whole lookup instead of keeping the
                // prefab size.
                int size;
                if (!int.TryParse(detail.GetValue("size"), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out size) || size < 0)
                {
                    return false;
                }
                nativeSize = size;
            }
        }
        return found;
    }

    /// <summary>
    /// Same lookup as TryGetConfiguredStackNode, but the size is discarded.
    /// </summary>
    internal bool TryGetConfiguredStackNodePosition(Part part, string id, out Vector3 nativePosition)
    {
        int ignoredSize;
        return TryGetConfiguredStackNode(part, id, out nativePosition, out ignoredSize);
    }

    // Match the small, deterministic KSP selector language used in part configs, not merely exact text.
    internal static bool NodeNameMatches(string selector, string nodeId)
    {
        // There are three forms. "/pattern/" is an unanchored regex, so "/top/" also matches
        // "top2". A selector with * or ? is an anchored wildcard, so "bottom*" matches "bottom"
        // and "bottom2". Anything else is an exact ordinal match. An invalid regex, or a match
        // that runs past 50 ms, returns false.
        if (string.IsNullOrWhiteSpace(selector) || string.IsNullOrEmpty(nodeId))
        {
            return false;
        }
        selector = selector.Trim();
        // A backslash-slash is treated identically to slash-delimited syntax.
        if (selector.StartsWith(@"\/", StringComparison.Ordinal) && selector.EndsWith("/", StringComparison.Ordinal))
        {
            // Dropping the first character turns "\/top/" into "/top/".
            selector = selector.Substring(1);
        }
        try
        {
            // The length check stops a lone "/" from being read as a regex. "//" becomes an empty
            // pattern, which matches any id.
            if (selector.Length > 1 && selector[0] == '/' && selector[selector.Length - 1] == '/')
            {
                return Regex.IsMatch(nodeId, selector.Substring(1, selector.Length - 2),
                                     RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            }
            if (selector.IndexOf('*') >= 0 || selector.IndexOf('?') >= 0)
            {
                StringBuilder pattern = new StringBuilder("^");
                foreach (char c in selector)
                {
                    pattern.Append(c == '?' ? "." : c == '*' ? ".*" : Regex.Escape(c.ToString()));
                }
                pattern.Append('$');
                return Regex.IsMatch(nodeId, pattern.ToString(), RegexOptions.CultureInvariant,
                                     TimeSpan.FromMilliseconds(50));
            }
            return string.Equals(selector, nodeId, StringComparison.Ordinal);
        }
        catch (ArgumentException) { return false; }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>
    /// Needs at least three comma-separated fields, and any fields after the third are ignored. For
    /// example, "0, 1.5, 0, 0, 1, 0, 2" gives (0, 1.5, 0). NaN or infinite components fail.
    /// </summary>
    internal static bool TryReadNodeVector(string source, out Vector3 result)
    {
        result = Vector3.zero;
        if (string.IsNullOrEmpty(source))
        {
            return false;
        }
        string[] parts = source.Split(',');
        if (parts.Length < 3)
        {
            return false;
        }
        float x, y, z;
        if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
            !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
            !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
            float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) ||
            float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
        {
            return false;
        }
        result = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// Each switcher contributes "index:idLength:id:selectedLength:selected", and the parts are
    /// joined with '|'. For example, switcher 0 with id "fuel" and "LFO" selected gives
    /// "0:4:fuel:3:LFO". The length prefixes keep ids or names containing ':' or '|' from
    /// colliding.
    /// </summary>
    internal string Signature
    {
        get
        {
            List<string> list = new List<string>(switchers.Count);
            for (int i = 0; i < switchers.Count; i++)
            {
                PartModule m = switchers[i];
                string id = Value(m, "moduleID");
                // Include selected names, not merely ordinal/index.
                string selected = SelectedSubtype(m);
                list.Add(i.ToString(CultureInfo.InvariantCulture) + ":" + (id ?? "").Length + ":" + id + ":" +
                         (selected ?? "").Length + ":" + selected);
            }
            return string.Join("|", list.ToArray());
        }
    }

    /// <summary>
    /// Produces display text only, with no length prefixes. "B9" replaces an empty id, as in "fuel:
    /// LFO, B9: Structural".
    /// </summary>
    internal string SelectedSubtypes
    {
        get
        {
            List<string> list = new List<string>();
            foreach (PartModule m in switchers)
            {
                string id = Value(m, "moduleID");
                list.Add((string.IsNullOrEmpty(id) ? "B9" : id) + ": " + SelectedSubtype(m));
            }
            return string.Join(", ", list.ToArray());
        }
    }

    /// <summary>
    /// The fallback chain can end with the subtype index as text, or with "" when none of the three
    /// members reads.
    /// </summary>
    static string SelectedSubtype(PartModule module)
    {
        string selected = Value(module, "CurrentSubtypeName");
        if (string.IsNullOrEmpty(selected))
        {
            selected = Value(module, "currentSubtype");
        }
        if (string.IsNullOrEmpty(selected))
        {
            selected = Value(module, "currentSubtypeIndex");
        }
        return selected;
    }

    /// <summary>
    /// A null module, a missing member, a null value or any exception gives "". Callers treat "" as
    /// absent.
    /// </summary>
    static string Value(PartModule module, string key)
    {
        try
        {
            MemberInfo m = ExponentBinding.FindMember(module.GetType(), key);
            if (m == null)
            {
                return "";
            }
            object v = ExponentBinding.Read(m, module);
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Uses U+001F, the unit separator, as the delimiter.
    /// </summary>
    internal static string ResourceKey(string signature, string name)
    {
        return signature + "\u001F" + name;
    }

    internal static bool SplitResourceKey(string key, out string signature, out string name)
    {
        signature = name = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        // Splitting at the last separator means the signature may contain U+001F but the name may
        // not. Both halves must be non-empty, so a key ending in the separator fails.
        int index = key.LastIndexOf('\u001F');
        if (index < 0)
        {
            return false;
        }
        signature = key.Substring(0, index);
        name = key.Substring(index + 1);
        return !string.IsNullOrEmpty(signature) && !string.IsNullOrEmpty(name);
    }

    /// <summary>
    /// Negative contributions also count, since the test uses the absolute value. A parent with an
    /// empty moduleID never has children.
    /// </summary>
    bool HasChildVolume(PartModule parent)
    {
        string parentId = Value(parent, "moduleID");
        if (string.IsNullOrEmpty(parentId))
        {
            return false;
        }
        foreach (ParentVolumeBinding child in parentVolumes)
        {
            if (string.Equals(child.ParentId, parentId, StringComparison.Ordinal) &&
                Math.Abs(child.Native) > 1e-9)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when some eligible binding has ManagesResources set to true and its
    /// IsManagedResource(resourceName) returns true. A binding that throws is logged and the next
    /// binding is tried.
    /// </summary>
    internal bool OwnsScaledResource(string resourceName)
    {
        foreach (VolumeBinding binding in volumes)
        {
            // Skip a binding with no native volume unless a child subtype contributes volume to it.
            if (binding.Native <= 0.0 && !HasChildVolume(binding.Module))
            {
                continue;
            }
            if (binding.UpdateVolumeMethod == null || binding.IsManagedResourceMethod == null ||
                binding.ManagesResourcesMember == null)
            {
                continue;
            }
            try
            {
                object managed = ExponentBinding.Read(binding.ManagesResourcesMember, binding.Module);
                if (!(managed is bool) || !(bool)managed)
                {
                    continue;
                }
                object result = binding.IsManagedResourceMethod.Invoke(binding.Module, new object[] { resourceName });
                if (result is bool && (bool)result)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("B9 resource ownership check failed: " + ex.Message);
            }
        }
        return false;
    }

    /// <summary>
    /// The steps run in order: child contributions, then baseVolume, then the parents' non-public
    /// UpdateVolumeFromChildren, then (in the editor only) UpdateVolume on each changed module.
    /// Fill fractions of owned resources are kept across that last step. A non-positive or
    /// non-finite stretch does nothing.
    /// </summary>
    internal void ApplyBaseVolumes(Part part, double stretchVolume, bool editor)
    {
        if (!ScaleMath.PositiveFinite(stretchVolume))
        {
            return;
        }
        HashSet<PartModule> changed = new HashSet<PartModule>();
        HashSet<PartModule> parentChanged = new HashSet<PartModule>();
        foreach (ParentVolumeBinding binding in parentVolumes)
        {
            double scaled = ScaleParentVolume(binding.Native, stretchVolume);
            if (!FiniteSigned(scaled))
            {
                continue;
            }
            double current;
            try { current = Convert.ToDouble(ExponentBinding.Read(binding.ValueMember, binding.Subtype), CultureInfo.InvariantCulture); }
            catch { continue; }
            // The write is skipped when the value is within max(1e-5, 1e-6 of the scaled value);
            // for a scaled 1000 the tolerance is 0.001. A failed write is also skipped, so it is
            // neither logged nor passed to a parent refresh.
            if (Math.Abs(scaled - current) <= Math.Max(1e-5, Math.Abs(scaled) * 1e-6) ||
                !ExponentBinding.Write(binding.ValueMember, binding.Subtype, Convert.ToSingle(scaled, CultureInfo.InvariantCulture)))
            {
                continue;
            }
            ScaleDebug.Change(part, "B9", binding.Key + ".volumeAddedToParent", current, scaled,
                              "native=" + ScaleDebug.Format(binding.Native) +
                              "; stretch/morph volume=" + ScaleDebug.Format(stretchVolume));
            // The parent is found by moduleID, and only the first matching switcher is marked.
            foreach (PartModule parent in switchers)
            {
                if (string.Equals(Value(parent, "moduleID"), binding.ParentId, StringComparison.Ordinal))
                {
                    parentChanged.Add(parent);
                    break;
                }
            }
        }
        foreach (VolumeBinding binding in volumes)
        {
            double scaled = ScaleMath.B9BaseVolume(binding.Native, stretchVolume);
            // The float bound is needed because the value is written as a float.
            if (!FiniteNonNegative(scaled) || scaled > float.MaxValue)
            {
                continue;
            }
            double current = CurrentVolume(binding);
            // An unreadable or negative current volume skips the binding, since there is nothing
            // valid to compare or log against.
            if (!FiniteNonNegative(current) || Math.Abs(scaled - current) <= Math.Max(1e-5, scaled * 1e-6))
            {
                continue;
            }
            if (!ExponentBinding.Write(binding.BaseVolumeMember, binding.Module,
                                       Convert.ToSingle(scaled, CultureInfo.InvariantCulture)))
            {
                continue;
            }
            ScaleDebug.Change(part, "B9", binding.Key + ".baseVolume", current, scaled,
                              "native=" + ScaleDebug.Format(binding.Native) +
                              "; stretch volume=" + ScaleDebug.Format(stretchVolume));
            changed.Add(binding.Module);
        }
        // Parents are added to changed so they also get UpdateVolume in the editor. This only
        // happens for parents that have a VolumeBinding, because the invoke loop walks volumes.
        foreach (PartModule parent in parentChanged)
        {
            try
            {
                MethodInfo update = parent.GetType().GetMethod(
                    "UpdateVolumeFromChildren",
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null);
                if (update != null)
                {
                    update.Invoke(parent, null);
                }
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("B9 parent volume cache refresh failed: " + ex.Message);
            }
            changed.Add(parent);
        }
        // Outside the editor, or when nothing changed, the values are written but no UpdateVolume
        // runs and resource amounts are left alone.
        if (!editor || changed.Count == 0)
        {
            return;
        }
        // B9's subtype callbacks replace part-level resource maxima from subtype tables. The in-tank fraction
        // is a property of the player's tank, so capture owned fractions only across this explicit callback.
        Dictionary<string, double> fractions = new Dictionary<string, double>(StringComparer.Ordinal);
        if (part != null && part.Resources != null)
        {
            foreach (PartResource res in part.Resources)
            {
                if (res != null && res.maxAmount > 0.0 && OwnsScaledResource(res.resourceName))
                {
                    // The fraction is clamped to [0, 1]. For example, 30 of a maximum 120 is 0.25,
                    // and after UpdateVolume raises the maximum to 240 the amount becomes 60.
                    fractions[res.resourceName] = Math.Max(0.0, Math.Min(1.0, res.amount / res.maxAmount));
                }
            }
        }
        foreach (VolumeBinding binding in volumes)
        {
            // Only modules whose own volume or children changed are updated, and Remove makes each
            // one run at most once.
            if (!changed.Remove(binding.Module) || binding.UpdateVolumeMethod == null)
            {
                continue;
            }
            try
            {
                binding.UpdateVolumeMethod.Invoke(binding.Module, null);
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("B9 UpdateVolume failed on " + binding.Key + ": " + ex.Message);
            }
        }
        if (part == null || part.Resources == null)
        {
            return;
        }
        foreach (PartResource res in part.Resources)
        {
            double fraction;
            if (res != null && fractions.TryGetValue(res.resourceName, out fraction))
            {
                // Resources that were not captured keep whatever amount B9 set, either because
                // they are not owned or because their maximum was 0 before.
                res.amount = Math.Min(res.maxAmount, res.maxAmount * fraction);
            }
        }
    }

    /// <summary>
    /// For each eligible binding that manages resources, the target volume is
    /// GetTotalVolume(CurrentSubtype). Each tank resource in CurrentTankType that the module
    /// accepts gets ScaleMath.B9ManagedCapacity(volume, unitsPerVolume) as its maxAmount. Only the
    /// first part resource with that name is touched. Returns true if any maxAmount changed.
    /// </summary>
    internal bool ReconcileManagedCapacities(Part part)
    {
        if (part == null || part.Resources == null)
        {
            return false;
        }
        bool changed = false;
        foreach (VolumeBinding binding in volumes)
        {
            // Same rule as ownership capture: skip a switcher with no native volume unless a child
            // subtype contributes volume to it.
            if (binding.Native <= 0.0 && !HasChildVolume(binding.Module))
            {
                continue;
            }
            if (binding.IsManagedResourceMethod == null || binding.ManagesResourcesMember == null)
            {
                continue;
            }
            try
            {
                object managed = ExponentBinding.Read(binding.ManagesResourcesMember, binding.Module);
                if (!(managed is bool) || !(bool)managed)
                {
                    continue;
                }
                Type type = binding.Module.GetType();
                MemberInfo curMember = ExponentBinding.FindMember(type, "CurrentSubtype");
                MemberInfo tanksMember = ExponentBinding.FindMember(type, "CurrentTankType");
                if (curMember == null || tanksMember == null)
                {
                    continue;
                }
                object currentSubtype = ExponentBinding.Read(curMember, binding.Module);
                IEnumerable tanks = ExponentBinding.Read(tanksMember, binding.Module) as IEnumerable;
                if (currentSubtype == null || tanks == null)
                {
                    continue;
                }
                // The overload is chosen by the runtime type of the current subtype. If none
                // exists, the binding is skipped.
                MethodInfo getVolume = type.GetMethod("GetTotalVolume",
                    BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { currentSubtype.GetType() }, null);
                if (getVolume == null)
                {
                    continue;
                }
                double volume = Convert.ToDouble(getVolume.Invoke(binding.Module, new object[] { currentSubtype }),
                                                 CultureInfo.InvariantCulture);
                if (!FiniteNonNegative(volume))
                {
                    continue;
                }
                foreach (object tank in tanks)
                {
                    if (tank == null)
                    {
                        continue;
                    }
                    MemberInfo nameMember = ExponentBinding.FindMember(tank.GetType(), "ResourceName");
                    if (nameMember == null)
                    {
                        continue;
                    }
                    string resourceName = Convert.ToString(ExponentBinding.Read(nameMember, tank), CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(resourceName))
                    {
                        continue;
                    }
                    // An unreadable unitsPerVolume becomes NaN, and the capacity is used only if
                    // the result passes FiniteNonNegative.
                    double perVolume = Number(tank, "unitsPerVolume", double.NaN);
                    double target = ScaleMath.B9ManagedCapacity(volume, perVolume);
                    if (!FiniteNonNegative(target))
                    {
                        continue;
                    }
                    object allows = binding.IsManagedResourceMethod.Invoke(binding.Module, new object[] { resourceName });
                    if (!(allows is bool) || !(bool)allows)
                    {
                        continue;
                    }
                    foreach (PartResource res in part.Resources)
                    {
                        if (res == null || !string.Equals(res.resourceName, resourceName, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // Assign maxAmount directly and clamp an overfilled amount; never refill.
                        if (Math.Abs(res.maxAmount - target) <= Math.Max(1e-5, target * 1e-6))
                        {
                            break;
                        }
                        double oldMaximum = res.maxAmount;
                        res.maxAmount = target;
                        if (res.amount > target)
                        {
                            res.amount = target;
                        }
                        ScaleDebug.Change(part, "B9 resource", resourceName + ".maxAmount", oldMaximum, target,
                                          "active subtype capacity; no refill");
                        changed = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("B9 capacity reconciliation failed on " + binding.Key + ": " + ex.Message);
            }
        }
        return changed;
    }

    // Derive the native child contribution from the captured native values of the selected child subtypes
    // instead of sampling B9's live cache.
    double NativeVolumeFromChildren(PartModule parent)
    {
        // Sums Native over the child bindings for this parent whose child module's CurrentSubtype
        // is the very subtype object that was bound. For example, with two children of "fuel"
        // where only the selected one has native 50, the total is 50. A child whose CurrentSubtype
        // cannot be read contributes nothing.
        string parentId = Value(parent, "moduleID");
        if (string.IsNullOrEmpty(parentId))
        {
            return 0.0;
        }
        double total = 0.0;
        foreach (ParentVolumeBinding child in parentVolumes)
        {
            if (!string.Equals(child.ParentId, parentId, StringComparison.Ordinal))
            {
                continue;
            }
            MemberInfo selectedMember = ExponentBinding.FindMember(child.Child.GetType(), "CurrentSubtype");
            object selected = null;
            try { if (selectedMember != null) selected = ExponentBinding.Read(selectedMember, child.Child); }
            catch { }
            if (!ReferenceEquals(selected, child.Subtype))
            {
                continue;
            }
            total += child.Native;
        }
        return total;
    }

    /// <summary>
    /// The method falls back to scaling the live modifier by (exponentFactor - 1) when the binding
    /// has no volume of its own or from children, when no current subtype reads, or when the totals
    /// are invalid. Otherwise it computes volume times volumeMultiplier plus volumeAdded plus child
    /// volume, once with live values and once with native values. For example, with native 100,
    /// current 200, multiplier 1 and nothing added, the ratio passed on is 0.5.
    /// </summary>
    double ExtraForBinding(VolumeBinding binding, double liveModifier, double exponentFactor, bool cost)
    {
        if (binding.Native <= 0.0 && !HasChildVolume(binding.Module))
        {
            return liveModifier * (exponentFactor - 1.0);
        }
        object subtype = null;
        try
        {
            MemberInfo m = ExponentBinding.FindMember(binding.Module.GetType(), "CurrentSubtype");
            subtype = m == null ? null : ExponentBinding.Read(m, binding.Module);
        }
        catch { }
        if (subtype == null)
        {
            return liveModifier * (exponentFactor - 1.0);
        }
        double multiplier = Number(subtype, "volumeMultiplier", 1.0);
        double added = Number(subtype, "volumeAdded", 0.0);
        double childVolume = Number(binding.Module, "VolumeFromChildren", 0.0);
        double nativeChildVolume = NativeVolumeFromChildren(binding.Module);
        double volumeScale = Number(binding.Module, "VolumeScale", 1.0);
        // Native subtype masses and costs are stored unscaled; apply the module's VolumeScale.
        double nativeModifier = Number(subtype, cost ? "addedCost" : "addedMass", 0.0) * volumeScale;
        double currentVolume = CurrentVolume(binding);
        double currentTotal = currentVolume * multiplier + added + childVolume;
        double nativeTotal = binding.Native * multiplier + added + nativeChildVolume;
        if (!ScaleMath.PositiveFinite(currentTotal) || !FiniteNonNegative(nativeTotal))
        {
            return liveModifier * (exponentFactor - 1.0);
        }
        return ScaleMath.B9ModifierExtra(liveModifier, nativeModifier, nativeTotal / currentTotal, exponentFactor);
    }

    /// <summary>
    /// Sums, over enabled switchers that implement IPartMassModifier, the mass beyond B9's own
    /// report. For example, with exponentFactor 1.5 and a live modifier of 2, an unbound switcher
    /// adds 1. A switcher that throws is logged and adds nothing, and finally clears the guard even
    /// on an exception.
    /// </summary>
    internal double ExtraMass(float nativeMass, ModifierStagingSituation situation, double exponentFactor)
    {
        if (queryingMass)
        {
            return 0.0;
        }
        queryingMass = true;
        try
        {
            double extra = 0.0;
            foreach (PartModule module in switchers)
            {
                if (!module.isEnabled)
                {
                    continue;
                }
                IPartMassModifier query = module as IPartMassModifier;
                if (query == null)
                {
                    continue;
                }
                try
                {
                    double liveModifier = query.GetModuleMass(nativeMass, situation);
                    // The match is by module reference. It gives null when the switcher has no
                    // volume binding, which triggers the plain exponent fallback.
                    VolumeBinding binding = volumes.Find(delegate (VolumeBinding candidate) { return candidate.Module == module; });
                    extra += binding == null ? liveModifier * (exponentFactor - 1.0) : ExtraForBinding(binding, liveModifier, exponentFactor, false);
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("B9 mass delta failed: " + ex.Message);
                }
            }
            return extra;
        }
        finally
        {
            queryingMass = false;
        }
    }

    /// <summary>
    /// Mirrors ExtraMass for cost. It uses IPartCostModifier, queryingCost, and addedCost inside
    /// ExtraForBinding.
    /// </summary>
    internal double ExtraCost(float nativeCost, ModifierStagingSituation situation, double exponentFactor)
    {
        if (queryingCost)
        {
            return 0.0;
        }
        queryingCost = true;
        try
        {
            double extra = 0.0;
            foreach (PartModule module in switchers)
            {
                if (!module.isEnabled)
                {
                    continue;
                }
                IPartCostModifier query = module as IPartCostModifier;
                if (query == null)
                {
                    continue;
                }
                try
                {
                    double liveModifier = query.GetModuleCost(nativeCost, situation);
                    VolumeBinding binding = volumes.Find(delegate (VolumeBinding candidate) { return candidate.Module == module; });
                    extra += binding == null ? liveModifier * (exponentFactor - 1.0) : ExtraForBinding(binding, liveModifier, exponentFactor, true);
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("B9 cost delta failed: " + ex.Message);
                }
            }
            return extra;
        }
        finally
        {
            queryingCost = false;
        }
    }

    /// <summary>
    /// A plain float sum of the switchers' own mass modifiers with no exponent. It shares
    /// queryingMass with ExtraMass, so neither can nest inside the other.
    /// </summary>
    internal float GetMassModifier(float nativeMass, ModifierStagingSituation situation)
    {
        if (queryingMass)
        {
            return 0f;
        }
        queryingMass = true;
        try
        {
            float extra = 0f;
            foreach (PartModule module in switchers)
            {
                if (!module.isEnabled)
                {
                    continue;
                }
                IPartMassModifier query = module as IPartMassModifier;
                if (query == null)
                {
                    continue;
                }
                try
                {
                    extra += query.GetModuleMass(nativeMass, situation);
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("B9 mass modifier failed: " + ex.Message);
                }
            }
            return extra;
        }
        finally
        {
            queryingMass = false;
        }
    }

    /// <summary>
    /// A plain float sum of the switchers' cost modifiers, guarded by queryingCost like ExtraCost.
    /// </summary>
    internal float GetCostModifier(float nativeCost, ModifierStagingSituation situation)
    {
        if (queryingCost)
        {
            return 0f;
        }
        queryingCost = true;
        try
        {
            float extra = 0f;
            foreach (PartModule module in switchers)
            {
                if (!module.isEnabled)
                {
                    continue;
                }
                IPartCostModifier query = module as IPartCostModifier;
                if (query == null)
                {
                    continue;
                }
                try
                {
                    extra += query.GetModuleCost(nativeCost, situation);
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("B9 cost modifier failed: " + ex.Message);
                }
            }
            return extra;
        }
        finally
        {
            queryingCost = false;
        }
    }

    /// <summary>
    /// Appends a native and current pair for every volume binding, passing NaN through when the
    /// current value cannot be read. It also appends one for each parent binding whose current
    /// value reads, and skips those that do not.
    /// </summary>
    internal void CollectVolumeValues(List<ScaledValue> values)
    {
        foreach (VolumeBinding binding in volumes)
        {
            values.Add(new ScaledValue("B9PartSwitch", binding.Key + " baseVolume", binding.Native,
                                       CurrentVolume(binding), "B9 tank volume units"));
        }
        foreach (ParentVolumeBinding binding in parentVolumes)
        {
            double current;
            try { current = Convert.ToDouble(ExponentBinding.Read(binding.ValueMember, binding.Subtype), CultureInfo.InvariantCulture); }
            catch { continue; }
            values.Add(new ScaledValue("B9PartSwitch", binding.Key + " volumeAddedToParent",
                                       binding.Native, current,
                                       "B9 child subtype contribution to parent tank (signed)"));
        }
    }
}
