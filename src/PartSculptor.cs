/*
 * Scales a part's numeric, vector and curve members by exponent rules when the part is resized,
 * and limits crew capacity to seats that can be verified. PartExponentScaler merges exponent rules
 * from the resolved behaviors, the prefab config and the module's own config into a root "Part"
 * rule, a "TweakScale" rule and named custom rules. It then walks the part and each eligible
 * module by reflection, making one binding per matched member and recovering that member's
 * unscaled native value. Apply and RebaseExternallyChangedFields reduce per-axis scale to one
 * linear factor and pass it to every binding. CrewCapacityScaling gets its capacity from
 * CrewCapacityMath, and NodeAttachWatcher tracks parent changes so attach work runs once a parent
 * exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PartSculptor
{
    internal sealed class PartExponentScaler
    {
        /// <summary>
        /// Baselines previously written by SaveBaselines, keyed by property path such as
        /// "Part.field" or "TypeName[0].field". When a path is found, its saved native value is
        /// used instead of one inferred from the current value.
        /// </summary>
        private readonly Part part;
        private readonly IDictionary<string, ConfigNode> savedBaselines;
        /// <summary>
        /// Per-axis scale at construction. It is only used to recover native part offsets when no
        /// prefab vector exists.
        /// </summary>
        private readonly Vector3 initialAxes;
        internal readonly double CrewExponent;
        internal readonly bool HasCrewRule;
        internal readonly double MassExponent;
        internal readonly double CostExponent;
        internal readonly double CapacityExponent;
        internal readonly double AmountExponent;
        internal readonly bool ScaleResources;
        internal readonly bool AllowGrow;
        internal readonly string ActiveBehaviors;
        /// <summary>
        /// Cube root of the last applied volume factor. It stays 1 until Apply has run.
        /// </summary>
        internal float LastAppliedLinear = 1f;
        private readonly List<ExponentBinding> bindings = new List<ExponentBinding>();

        internal PartExponentScaler(Part part, ModulePartSculptor owner, float initialStretchLinear, float tweakFactor)
        {
            this.part = part;
            savedBaselines = owner.SavedExponentBaselines;
            initialAxes = new Vector3(owner.scaleX, owner.scaleY, owner.scaleZ);
            ExponentDatabase.Load();
            ConfigNode prefab = part.partInfo != null ? part.partInfo.partConfig : null;
            ExponentRule rootRule = ExponentDatabase.ForName("Part");
            ExponentRule tweakRule = ExponentDatabase.ForName("TweakScale");
            Dictionary<string, ExponentRule> customRules = new Dictionary<string, ExponentRule>(StringComparer.OrdinalIgnoreCase);
            ResolvedScaleBehavior behavior = ExponentDatabase.Resolve(part, owner, owner.behavior, owner.inheritBehavior);
            ActiveBehaviors = string.Join(", ", behavior.Applied.ToArray());
            bool allowGrow;
            // A missing or unparsable allowGrow value leaves growth allowed; only a value that
            // parses as false disables it.
            AllowGrow = !bool.TryParse(behavior.Get("allowGrow"), out allowGrow) || allowGrow;
            // Rules are merged in a fixed order: scale-type exponents, a square-type mass default,
            // behavior exponents, legacy exponents, the prefab's TWEAKSCALEEXPONENTS, then this
            // module's own TWEAKSCALEEXPONENTS.
            foreach (ConfigNode node in behavior.TypeExponents) MergeScaleTypeInline(node, rootRule, tweakRule, customRules);
            // Square scale types default the mass exponent to 2, so mass follows area. This
            // happens only when no explicit scale type node supplied exponents.
            if (!behavior.FoundScaleType)
            {
                string scaleType = behavior.Get("type");
                if (string.Equals(scaleType, "stack_square", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(scaleType, "free_square", StringComparison.OrdinalIgnoreCase))
                    rootRule.Fields["mass"] = 2.0;
            }
            foreach (ConfigNode node in behavior.BehaviorExponents) MergeInline(node, rootRule, tweakRule, customRules);
            foreach (ConfigNode node in behavior.LegacyExponents) MergeInline(node, rootRule, tweakRule, customRules);
            if (prefab != null) foreach (ConfigNode node in prefab.GetNodes("TWEAKSCALEEXPONENTS")) MergeInline(node, rootRule, tweakRule, customRules);
            ConfigNode ownConfig = ExponentDatabase.OwnModuleConfig(part, owner);
            if (ownConfig != null) foreach (ConfigNode node in ownConfig.GetNodes("TWEAKSCALEEXPONENTS")) MergeInline(node, rootRule, tweakRule, customRules);
            if (behavior.Applied.Count > 0)
                RegisterToolbar.Log.Info(part.name + " uses behavior(s): " + ActiveBehaviors + "; scale type: " + (behavior.Get("type") ?? "none") + ".");
            // The mass exponent is the root "mass" field, else TweakScale's MassScale, else 3. For
            // example, a stack_square part with no other mass setting ends up with 2.
            MassExponent = rootRule.Get("mass", tweakRule.Get("MassScale", 3.0));
            CostExponent = tweakRule.Get("DryCost", 3.0);
            ExponentRule resourceRule = rootRule.Child("Resources");
            CapacityExponent = resourceRule.Get("maxAmount", 3.0);
            // When no amount exponent is given, it defaults to the capacity exponent, so stored
            // amounts keep the same fill ratio.
            AmountExponent = resourceRule.Get("amount", CapacityExponent);
            ScaleResources = !resourceRule.Ignored(part);
            Part prefabPart = part.partInfo != null ? part.partInfo.partPrefab : null;
            double crew;
            // HasCrewRule tells an explicit exponent of 0 apart from having no CrewCapacity rule
            // at all.
            HasCrewRule = rootRule.Fields.TryGetValue("CrewCapacity", out crew);
            CrewExponent = HasCrewRule ? crew : 0;
            // The root binding runs with partRoot true. This skips mass, cost, CrewCapacity and
            // the Resources child, because those use the exponents exposed above.
            BindProperties(part, prefabPart, rootRule, "Part", initialStretchLinear, tweakFactor, true);
            Dictionary<string, int> typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (PartModule module in part.Modules)
            {
                // These modules are never bound: null entries, this module, TweakScale-named
                // types, B9PartSwitch and ModuleFuelTanks, matched by either module name or type
                // name.
                if (module == null || module is ModulePartSculptor ||
                    ExponentRule.IsNamedType(module.GetType(), "TweakScale") ||
                    string.Equals(module.moduleName, "ModuleB9PartSwitch", StringComparison.Ordinal) ||
                    string.Equals(module.GetType().Name, "ModuleB9PartSwitch", StringComparison.Ordinal) ||
                    string.Equals(module.moduleName, "ModuleFuelTanks", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(module.GetType().Name, "ModuleFuelTanks", StringComparison.OrdinalIgnoreCase))
                    continue;
                Type type = module.GetType();
                string key = type.Name;
                // duplicate is how many earlier non-skipped modules share this type name. The
                // second ModuleEngines therefore gets the path "ModuleEngines[1]".
                int duplicate;
                if (!typeCounts.TryGetValue(key, out duplicate)) duplicate = 0;
                typeCounts[key] = duplicate + 1;
                PartModule prefabModule = null;
                if (prefabPart != null)
                {
                    int index = 0;
                    // The prefab module is the duplicate-th prefab module of exactly this type.
                    // index++ runs only after the type check passes, so modules of other types are
                    // not counted.
                    foreach (PartModule candidate in prefabPart.Modules)
                    {
                        if (candidate != null && candidate.GetType() == type && index++ == duplicate) { prefabModule = candidate; break; }
                    }
                }
                ExponentRule moduleRule = ExponentDatabase.ForModule(module);
                // Custom rules from inline exponent nodes are merged into the database rule for
                // each rule name the module answers to.
                foreach (string ruleName in ExponentDatabase.ModuleRuleNames(module))
                {
                    ExponentRule custom;
                    if (customRules.TryGetValue(ruleName, out custom)) moduleRule.Merge(custom);
                }
                if (moduleRule.Ignored(part)) continue;
                // A solar panel's chargeRate exponent is copied to outputResources.rate unless
                // that child is already defined. The child branch of BindProperties then reaches
                // the rate through the module's resHandler.
                if (ExponentRule.IsNamedType(type, "ModuleDeployableSolarPanel") &&
                    moduleRule.Fields.ContainsKey("chargeRate") && !moduleRule.Children.ContainsKey("outputResources"))
                    moduleRule.Child("outputResources").Fields["rate"] = moduleRule.Fields["chargeRate"];
                BindProperties(module, prefabModule, moduleRule, type.Name + "[" + duplicate + "]", initialStretchLinear, tweakFactor, false);
            }
            ScaleDebug.Info(part, "exponent", "resolved " + bindings.Count + " property bindings; behavior(s)=" +
                (string.IsNullOrEmpty(ActiveBehaviors) ? "none" : ActiveBehaviors) + "; mass=" + ScaleDebug.Format(MassExponent) +
                "; cost=" + ScaleDebug.Format(CostExponent) + "; capacity=" + ScaleDebug.Format(CapacityExponent) +
                "; amount=" + ScaleDebug.Format(AmountExponent) + "; resources enabled=" + ScaleResources);
        }

        /// <summary>
        /// Unnamed scale-type nodes are treated as TweakScale rules, but their "mass" entry is
        /// moved to the root Part rule and removed before the merge. Named nodes are routed as
        /// usual.
        /// </summary>
        private static void MergeScaleTypeInline(ConfigNode node, ExponentRule part, ExponentRule tweak,
            IDictionary<string, ExponentRule> custom)
        {
            if (!string.IsNullOrEmpty(node.GetValue("name"))) { MergeInline(node, part, tweak, custom); return; }
            ExponentRule tweakRule = new ExponentRule();
            tweakRule.Merge(node);
            double legacyMass;
            if (tweakRule.Fields.TryGetValue("mass", out legacyMass)) { part.Fields["mass"] = legacyMass; tweakRule.Fields.Remove("mass"); }
            tweak.Merge(tweakRule);
        }

        private static void MergeInline(ConfigNode node, ExponentRule part, ExponentRule tweak, IDictionary<string, ExponentRule> custom)
        {
            // A node with no name counts as TweakScale. Name matching ignores case, and any other
            // name creates its custom rule the first time it is seen.
            string name = node.GetValue("name"); if (string.IsNullOrEmpty(name)) name = "TweakScale";
            if (string.Equals(name, "Part", StringComparison.OrdinalIgnoreCase)) part.Merge(node);
            else if (string.Equals(name, "TweakScale", StringComparison.OrdinalIgnoreCase)) tweak.Merge(node);
            else { ExponentRule rule; if (!custom.TryGetValue(name, out rule)) custom[name] = rule = new ExponentRule(); rule.Merge(node); }
        }

        /// <summary>
        /// Recursive binder. Each field in the rule is matched to a member of target. Numbers,
        /// Vector3 values and FloatCurves become bindings, and collections are expanded into
        /// per-element Ratio or rate rules. Each child rule then descends into the member of the
        /// same name. path builds the baseline key, and prefab supplies the reference values used
        /// to tell scaled values from native ones.
        /// </summary>
        private void BindProperties(object target, object prefab, ExponentRule rule, string path, float oldStretch, float tweakFactor, bool partRoot)
        {
            if (target == null || rule.Ignored(part)) return;
            foreach (KeyValuePair<string, double> entry in rule.Fields)
            {
                string field = entry.Key;
                if (partRoot && (field.Equals("mass", StringComparison.OrdinalIgnoreCase) ||
                    field.Equals("cost", StringComparison.OrdinalIgnoreCase) ||
                    field.Equals("CrewCapacity", StringComparison.OrdinalIgnoreCase))) continue;
                // A field with no matching member, or a member that throws on read, is skipped
                // without a binding.
                MemberInfo member = ExponentBinding.FindMember(target.GetType(), field); if (member == null) continue;
                Type memberType = ExponentBinding.MemberType(member); object value, prefabValue;
                try { value = ExponentBinding.Read(member, target); prefabValue = prefab != null ? ExponentBinding.Read(member, prefab) : null; }
                catch { continue; }
                string propertyPath = path + "." + field; ConfigNode saved; if (!savedBaselines.TryGetValue(propertyPath, out saved)) saved = null;
                ExponentBinding binding = new ExponentBinding { Target = target, Member = member, Exponent = entry.Value, Description = propertyPath,
                    IsCrewCapacity = partRoot && field.Equals("CrewCapacity", StringComparison.OrdinalIgnoreCase) };
                double number;
                // Native recovery for numbers. Take oldStretch 2 and exponent 3, so factor is 8,
                // with prefab 10 and tweakFactor 1, so expected is 10. A current value of 10 stays
                // native. A current value of 80 matches expected×factor, so the native is 10. A
                // current value of 40 matches neither, so the native is 40/8 = 5.
                if (ExponentBinding.Number(value, out number))
                {
                    double saved_native, prefabNumber;
                    if (saved != null && saved.GetValue("kind") == "number" && ExponentBinding.ReadDouble(saved, "value", out saved_native))
                    { binding.Native = saved_native; }
                    else
                    {
                        double factor = Math.Pow(oldStretch, entry.Value);
                        binding.Native = number;
                        // With no prior stretch, or a factor that is zero or infinite, the current
                        // number is taken as native as it stands.
                        if (oldStretch != 1f && factor > 0 && !double.IsInfinity(factor))
                        {
                            if (ExponentBinding.Number(prefabValue, out prefabNumber))
                            {
                                double expected = prefabNumber * Math.Pow(tweakFactor, entry.Value);
                                if (Near(number, expected) || Near(number, prefabNumber))
                                    binding.Native = number;
                                else if (Near(number, expected * factor))
                                    binding.Native = expected;
                                else
                                    binding.Native = number / factor;
                            }
                            else
                            {
                                binding.Native = number / factor;
                            }
                        }
                    }
                    bindings.Add(binding);
                    continue;
                }
                // Non-string collections bind each non-null element's Ratio, or failing that its
                // rate, with this field's exponent. The index also counts null elements, so paths
                // keep the element's position.
                if (value is IEnumerable && !(value is string))
                {
                    int collectionIndex = 0;
                    foreach (object child in (IEnumerable)value)
                    {
                        if (child == null) { collectionIndex++; continue; }
                        ExponentRule childRule = new ExponentRule();
                        if (ExponentBinding.FindMember(child.GetType(), "Ratio") != null) childRule.Fields["Ratio"] = entry.Value;
                        else if (ExponentBinding.FindMember(child.GetType(), "rate") != null) childRule.Fields["rate"] = entry.Value;
                        if (childRule.Fields.Count > 0) BindProperties(child, null, childRule, path + "." + field + "[" + collectionIndex + "]", oldStretch, tweakFactor, false);
                        collectionIndex++;
                    }
                    continue;
                }
                // Vector3 native recovery. A vector equal to the prefab or to the
                // prefab×tweakFactor is kept. A part CoM, CoP or CoL offset otherwise becomes
                // prefab×tweakFactor, or the current value divided per axis by the initial axes,
                // each clamped to at least 1e-8. Any other vector is divided by
                // oldStretch^exponent.
                if (memberType == typeof(Vector3) && value is Vector3)
                {
                    binding.Vector = true; binding.NativeVector = (Vector3)value;
                    Vector3 savedVector;
                    binding.IsPartOffset = partRoot && (field.Equals("CoMOffset", StringComparison.OrdinalIgnoreCase) || field.Equals("CoPOffset", StringComparison.OrdinalIgnoreCase) || field.Equals("CoLOffset", StringComparison.OrdinalIgnoreCase));
                    if (ExponentBinding.ReadNativeVector(saved, out savedVector)) binding.NativeVector = savedVector;
                    else if (oldStretch != 1f)
                    {
                        Vector3 currentVector = (Vector3)value;
                        Vector3 prefabVector = prefabValue is Vector3 ? (Vector3)prefabValue : Vector3.zero;
                        if (prefabValue is Vector3 && (Near((currentVector - prefabVector).sqrMagnitude, 0) || Near((currentVector - prefabVector * tweakFactor).sqrMagnitude, 0))) binding.NativeVector = currentVector;
                        else if (binding.IsPartOffset) binding.NativeVector = prefabValue is Vector3 ? (Vector3)prefabValue * tweakFactor : new Vector3(currentVector.x / Math.Max(1e-8f, initialAxes.x), currentVector.y / Math.Max(1e-8f, initialAxes.y), currentVector.z / Math.Max(1e-8f, initialAxes.z));
                        else binding.NativeVector = currentVector / (float)Math.Pow(oldStretch, entry.Value);
                    }
                    bindings.Add(binding); continue;
                }
                // A curve that still matches the prefab keeps its keys. A stretched curve
                // otherwise has its values unscaled. If no keys come from the saved data or the
                // curve, NativeKeys stays unset, but the binding is still added.
                if (value is FloatCurve)
                {
                    binding.Curve = true; FloatCurve curve = (FloatCurve)value;
                    Keyframe[] savedKeys;
                    if (ExponentBinding.ReadNativeCurve(saved, out savedKeys)) binding.NativeKeys = savedKeys;
                    else if (curve.Curve != null)
                    {
                        Keyframe[] keys = curve.Curve.keys;
                        if (oldStretch != 1f && prefabValue is FloatCurve && ((FloatCurve)prefabValue).Curve != null &&
                            CurvesMatch(keys, ((FloatCurve)prefabValue).Curve.keys)) binding.NativeKeys = keys;
                        else if (oldStretch != 1f) binding.NativeKeys = UnscaleCurve(keys, Math.Pow(oldStretch, entry.Value));
                        else binding.NativeKeys = keys;
                    }
                    bindings.Add(binding);
                }
            }
            foreach (KeyValuePair<string, ExponentRule> entry in rule.Children)
            {
                // The root's Resources child is skipped here; resources use CapacityExponent and
                // AmountExponent.
                if (partRoot && entry.Key.Equals("Resources", StringComparison.OrdinalIgnoreCase)) continue;
                MemberInfo member = ExponentBinding.FindMember(target.GetType(), entry.Key);
                object childTarget = target;
                object childPrefab = prefab;
                // inputResources and outputResources are looked up on the target's resHandler when
                // the target itself has no such member. The prefab's resHandler is read in
                // parallel.
                if (member == null && (entry.Key.Equals("inputResources", StringComparison.OrdinalIgnoreCase) || entry.Key.Equals("outputResources", StringComparison.OrdinalIgnoreCase)))
                {
                    MemberInfo resHandler = ExponentBinding.FindMember(target.GetType(), "resHandler");
                    if (resHandler != null)
                    {
                        childTarget = ExponentBinding.Read(resHandler, target);
                        childPrefab = prefab != null ? ExponentBinding.Read(resHandler, prefab) : null;
                        if (childTarget != null) member = ExponentBinding.FindMember(childTarget.GetType(), entry.Key);
                    }
                }
                if (member == null || childTarget == null) continue; // unknown members are ignored
                object child, prefabChild;
                try { child = ExponentBinding.Read(member, childTarget); prefabChild = childPrefab != null ? ExponentBinding.Read(member, childPrefab) : null; } catch { continue; }
                if (child == null) continue;
                // For collection children, each element that the rule's Matches accepts is bound
                // with its prefab counterpart at the same index. A counterpart is only used when
                // the prefab value is an IList long enough to hold that index.
                if (child is IEnumerable && !(child is string))
                {
                    IList prefabList = prefabChild as IList; int childIndex = 0;
                    foreach (object grandchild in (IEnumerable)child)
                    {
                        object prefabGrandchild = prefabList != null && childIndex < prefabList.Count ? prefabList[childIndex] : null;
                        if (grandchild != null && entry.Value.Matches(grandchild)) BindProperties(grandchild, prefabGrandchild, entry.Value, path + "." + entry.Key + "[" + childIndex + "]", oldStretch, tweakFactor, false);
                        childIndex++;
                    }
                    continue;
                }
                BindProperties(child, prefabChild, entry.Value, path + "." + entry.Key, oldStretch, tweakFactor, false);
            }
        }

        /// <summary>
        /// Curves match only when they have the same key count and every key's time, value and both
        /// tangents are Near.
        /// </summary>
        private static bool CurvesMatch(Keyframe[] a, Keyframe[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!Near(a[i].time, b[i].time) || !Near(a[i].value, b[i].value) ||
                    !Near(a[i].inTangent, b[i].inTangent) || !Near(a[i].outTangent, b[i].outTangent)) return false;
            return true;
        }

        /// <summary>
        /// Values and tangents are divided but times are not. For example, factor 4 turns value 8
        /// with tangent 2 into 2 and 0.5. A zero, infinite or NaN factor returns the input array
        /// unchanged.
        /// </summary>
        private static Keyframe[] UnscaleCurve(Keyframe[] keys, double factor)
        {
            if (factor == 0 || double.IsInfinity(factor) || double.IsNaN(factor)) return keys;
            Keyframe[] converted = new Keyframe[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                Keyframe key = keys[i];
                converted[i] = new Keyframe(key.time, (float)(key.value / factor), (float)(key.inTangent / factor), (float)(key.outTangent / factor));
            }
            return converted;
        }

        /// <summary>
        /// Writes each binding's native value so a later construction can read it back through
        /// savedBaselines under the same property path.
        /// </summary>
        internal void SaveBaselines(ConfigNode node, string nodeName)
        {
            if (node == null) return;
            foreach (ExponentBinding binding in bindings) binding.SaveNative(node, nodeName);
        }

        /// <summary>
        /// Tolerance is the larger of 1e-6 and 0.01% of the larger magnitude. For example, 1000 and
        /// 1000.05 differ by 0.05, which is within 0.1, so they count as near.
        /// </summary>
        private static bool Near(double a, double b)
        { return Math.Abs(a - b) <= Math.Max(1e-6, Math.Max(Math.Abs(a), Math.Abs(b)) * 0.0001); }

        internal void CollectScaledValues(List<ScaledValue> values)
        {
            foreach (ExponentBinding binding in bindings) binding.CollectScaledValues(values);
        }

        /// <summary>
        /// Linear factor is the cube root of x·y·z, clamped at 1e-12. For example, (1, 1, 8) gives
        /// 2. Each binding decides whether its value was replaced from outside, and each
        /// replacement is logged.
        /// </summary>
        internal void RebaseExternallyChangedFields(float x, float y, float z)
        {
            float factor = (float)Math.Pow(Math.Max(1e-12, (double)x * y * z), 1.0 / 3.0);
            Vector3 scale = new Vector3(x, y, z);
            foreach (ExponentBinding binding in bindings)
                if (binding.RebaseExternalValue(factor, scale))
                    ScaleDebug.Info(part, "B9", "external subtype replaced " + binding.Description);
        }

        /// <summary>
        /// Uses the same cube-root factor as the rebase. empty is true only in the editor with no
        /// crew, and each binding receives it. LastAppliedLinear is updated after every binding has
        /// been applied.
        /// </summary>
        internal void Apply(float x, float y, float z)
        {
            float factor = (float)Math.Pow(Math.Max(1e-12, (double)x * y * z), 1.0 / 3.0);
            bool empty = HighLogic.LoadedSceneIsEditor && (part.protoModuleCrew == null || part.protoModuleCrew.Count == 0);
            Vector3 vector = new Vector3(x, y, z);
            foreach (ExponentBinding binding in bindings) binding.Apply(part, factor, vector, empty);
            LastAppliedLinear = factor;
        }
    }

    /// <summary>
    /// Sets editor crew capacity from the prefab's capacity, the volume and the crew exponent. The
    /// result is capped by the seats that can be verified, and it leaves parts whose crew is driven
    /// by animation alone.
    /// </summary>
    internal sealed class CrewCapacityScaling
    {
        internal CrewCapacityMath.Result Last { get; private set; }
        private readonly Part part;
        private readonly int nativeCapacity;
        private readonly double exponent;
        private readonly bool dynamicallyManaged;
        private int verifiedSeatCount;
        private bool seatLayoutChecked;
        private string lastWarning;

        internal CrewCapacityScaling(Part part, double exponent)
        {
            this.part = part;
            this.exponent = exponent;
            Part prefab = part != null && part.partInfo != null ? part.partInfo.partPrefab : null;
            // Native capacity comes from the prefab when one is available, otherwise from the part
            // itself.
            nativeCapacity = prefab != null ? prefab.CrewCapacity : part != null ? part.CrewCapacity : 0;
            // Any ModuleAnimateGeneric with a nonzero CrewCapacity marks the part dynamically
            // managed. Apply then never writes capacity, and the report says so.
            if (part != null) foreach (PartModule module in part.Modules) { ModuleAnimateGeneric animation = module as ModuleAnimateGeneric; if (animation != null && animation.CrewCapacity != 0) { dynamicallyManaged = true; return; } }
        }

        internal bool Apply(float x, float y, float z)
        {
            // Capacity is written only in the editor, for crewed parts that are not dynamically
            // managed.
            if (part == null || nativeCapacity <= 0 || dynamicallyManaged || !HighLogic.LoadedSceneIsEditor) return false;
            int seats = ReadIvaSeatCount(); int occupied = part.protoModuleCrew != null ? part.protoModuleCrew.Count : 0;
            CrewCapacityMath.Result result = CrewCapacityMath.Calculate(nativeCapacity, (double)x * y * z, exponent, seats, occupied, part.CrewCapacity);
            Last = result;
            // An over-limit warning is logged once for each distinct status, not on every Apply.
            if (result.Requested > result.Applied && result.Status != lastWarning)
            {
                lastWarning = result.Status;
                RegisterToolbar.Log.Warning(part.name + ": requested crew capacity " + result.Requested + " but safe capacity is " + result.Applied + ". " + result.Status);
            }
            // Returns true only when capacity actually changed, and it marks the part action
            // window for redraw.
            if (result.Applied == part.CrewCapacity) return false;
            int previous = part.CrewCapacity;
            part.CrewCapacity = result.Applied;
            ScaleDebug.Change(part, "crew", "CrewCapacity", previous, result.Applied, "requested=" + result.Requested + "; IVA seats=" + seats + "; " + result.Status);
            if (part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
            return true;
        }

        internal void AppendReport(List<ScaledValue> values)
        {
            if (values == null || nativeCapacity <= 0) return;
            if (dynamicallyManaged)
            { values.Add(new ScaledValue("Crew", "Crew capacity", nativeCapacity, part.CrewCapacity, "Managed by ModuleAnimateGeneric; PartSculptor does not override")); return; }
            // Nothing is reported before the first Apply has produced a result.
            if (Last == null) return;
            values.Add(new ScaledValue("Crew", "Crew capacity", nativeCapacity, part.CrewCapacity, Last.Status));
            values.Add(new ScaledValue("Crew", "Requested scaled capacity", nativeCapacity, Last.Requested, "Exponent=" + exponent + "; may be limited by IVA"));
            values.Add(new ScaledValue("Crew", "Available IVA seat definitions", nativeCapacity, verifiedSeatCount, "0 means an IVA seat count could not be verified"));
        }

        /// <summary>
        /// Seats in a live internal model are recounted on every call. Otherwise a one-time lookup
        /// tries the prefab's internal model, then the named INTERNAL config. That config's
        /// InternalSeat modules are counted, plus those of each referenced PROP definition. The
        /// result is cached, and 0 means the count could not be verified.
        /// </summary>
        private int ReadIvaSeatCount()
        {
            if (part.internalModel != null && part.internalModel.seats != null && part.internalModel.seats.Count > 0) { verifiedSeatCount = part.internalModel.seats.Count; return verifiedSeatCount; }
            // After the first lookup, the cached count is returned even if it is 0.
            if (seatLayoutChecked) return verifiedSeatCount; seatLayoutChecked = true;
            try
            {
                Part prefabPart = part.partInfo != null ? part.partInfo.partPrefab : null;
                if (prefabPart != null && prefabPart.internalModel != null && prefabPart.internalModel.seats != null && prefabPart.internalModel.seats.Count > 0)
                { verifiedSeatCount = prefabPart.internalModel.seats.Count; return verifiedSeatCount; }
                string model = part.InternalModelName;
                if (string.IsNullOrEmpty(model) && part.partInfo != null && part.partInfo.partConfig != null) { ConfigNode node = part.partInfo.partConfig.GetNode("INTERNAL"); if (node != null) model = node.GetValue("name"); }
                if (string.IsNullOrEmpty(model) || GameDatabase.Instance == null) return verifiedSeatCount;
                foreach (ConfigNode config in GameDatabase.Instance.GetConfigNodes("INTERNAL"))
                {
                    if (!string.Equals(config.GetValue("name"), model, StringComparison.OrdinalIgnoreCase)) continue;
                    int count = CountSeatModules(config);
                    foreach (ConfigNode prop in config.GetNodes("PROP"))
                    {
                        string propName = prop.GetValue("name"); if (string.IsNullOrEmpty(propName)) continue;
                        foreach (ConfigNode propConfig in GameDatabase.Instance.GetConfigNodes("PROP"))
                        {
                            // Only the first PROP config whose name matches is counted for each
                            // prop reference.
                            if (string.Equals(propConfig.GetValue("name"), propName, StringComparison.OrdinalIgnoreCase)) { count += CountSeatModules(propConfig); break; }
                        }
                    }
                    verifiedSeatCount = count; return verifiedSeatCount;
                }
            }
            catch (Exception exception) { RegisterToolbar.Log.Warning("IVA seat check failed: " + exception.Message); }
            return verifiedSeatCount;
        }

        private static int CountSeatModules(ConfigNode node)
        {
            int count = 0;
            foreach (ConfigNode module in node.GetNodes("MODULE"))
                if (string.Equals(module.GetValue("name"), "InternalSeat", StringComparison.OrdinalIgnoreCase)) count++;
            return count;
        }
    }

    internal static class CrewCapacityMath
    {
        /// <summary>
        /// Requested is the rounded scaled capacity, Applied is what is written, SeatLimit is the
        /// cap for an empty part, and Status explains the choice.
        /// </summary>
        internal sealed class Result { internal int Requested; internal int Applied; internal int SeatLimit; internal string Status; }

        internal static Result Calculate(int nativeCapacity, double volumeFactor, double exponent, int availableIvaSeats, int occupied, int currentCapacity)
        {
            Result result = new Result();
            nativeCapacity = Math.Max(0, nativeCapacity); occupied = Math.Max(0, occupied);
            if (nativeCapacity == 0) { result.Status = "Not a crewed part"; result.Applied = currentCapacity; return result; }
            // The volume factor is raised to exponent/3. For example, native 2 with every axis
            // doubled gives volume 8, and exponent 3 gives factor 8, raw 16 and Requested 16. With
            // 4 IVA seats, SeatLimit is 4 and Applied is 4, with the status "Limited by real IVA
            // seats".
            double factor = Math.Pow(Math.Max(1e-12, volumeFactor), exponent / 3.0);
            double raw = nativeCapacity * factor;
            if (double.IsNaN(raw) || double.IsInfinity(raw)) raw = nativeCapacity;
            // Rounds half up and clamps to 1..128. For example, native 4 at volume 0.125 gives raw
            // 0.5 and Requested 1.
            result.Requested = (int)Math.Max(1, Math.Min(128, Math.Floor(raw + 0.5)));
            // The seat limit is never below the native capacity, so with no verified seats an
            // empty part is held to its original crew limit.
            result.SeatLimit = Math.Max(nativeCapacity, availableIvaSeats > 0 ? availableIvaSeats : 0);
            int emptyLimit = Math.Min(result.Requested, result.SeatLimit);
            // With crew aboard, capacity never drops below the current capacity or the number of
            // occupants.
            if (occupied > 0) { result.Applied = Math.Max(currentCapacity, occupied); result.Status = "Crew aboard: capacity unchanged until empty"; }
            else { result.Applied = emptyLimit; result.Status = availableIvaSeats <= 0 ? "IVA seat layout unavailable; using original crew limit" : result.Requested > emptyLimit ? "Limited by real IVA seats; no synthetic seats created" : "IVA seat capacity verified"; }
            return result;
        }
    }

    /// <summary>
    /// Decides when attach-related work should run. Work is pending after a placement or after the
    /// parent object changes to a non-null one. The watcher gives up after 90 retries.
    /// </summary>
    internal sealed class NodeAttachWatcher
    {
        private object observedParent;
        private bool pending;
        private bool placedEventPending;
        private int attempts;

        internal void Seed(object initialParent)
        {
            observedParent = initialParent;
            // Seeding does not clear a pending placement.
            if (!placedEventPending) { pending = false; attempts = 0; }
        }

        internal void Placed(object parent)
        {
            observedParent = parent; placedEventPending = true; pending = true; attempts = 0;
        }

        internal bool Observe(object parent)
        {
            // Parents are compared by reference. A change resets attempts and becomes pending when
            // the new parent exists or a placement is still awaited. The result is true only while
            // pending and a parent is present.
            if (parent != observedParent) { observedParent = parent; pending = parent != null || placedEventPending; attempts = 0; }
            return pending && parent != null;
        }

        internal void Complete() { pending = false; placedEventPending = false; }
        /// <summary>
        /// Every failed attempt counts, and the 90th calls Complete, which clears both pending
        /// flags.
        /// </summary>
        internal void Retry() { if (++attempts >= 90) Complete(); }
    }
}
