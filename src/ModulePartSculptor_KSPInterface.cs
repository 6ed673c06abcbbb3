/*
 * Lets this module act as a KSP mass and cost modifier, keeps part resource capacities in step
 * with the sculpted volume, and builds the report of native versus scaled values. The mass and
 * cost deltas start from the prefab dry value plus TweakScale's share. That sum is multiplied by
 * an exponent-based volume factor, and B9PartSwitch and fuel-switcher extras are added.
 * ApplyResourceScaling keeps one ResourceScaleData per live PartResource in liveResourceScale,
 * infers each native capacity once, and copies it into the B9 and fuel-switcher baseline tables.
 * It then writes capacity and amount, stores the applied factor for the next call to compare
 * against, and refreshes the editor. CollectScaledValues reads the same baselines and factors to
 * list baseline-versus-live rows.
 */
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor
    {
        // ---------------------------------------------------------------
        // IPartMassModifier
        // ---------------------------------------------------------------

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // An ignored part returns a zero delta, so KSP keeps defaultMass as it is.
            if (IsIgnoredPart) return 0f;
            float nativeMass = NativeDryMass(defaultMass);
            // The final false suppresses the TweakScale debug line on this path;
            // ScaledDryMassTarget computes the same sum with logging on.
            double tweakScaleAdjustment = TweakScaleMassAdjustment(nativeMass, sit, false);
            // Only the native mass plus TweakScale's share is raised by the mass exponent, which
            // defaults to 3.0 when there is no exponentScaler. Example: native 2 t, TweakScale
            // +0.5, factor 1.5 gives a target of 3.75 t.
            double targetMass = (nativeMass + tweakScaleAdjustment)
                * ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0);
            // ScaleMath.MassModifierDelta turns defaultMass, the target, the TweakScale share and
            // the switcher extras into the single value returned to KSP.
            double delta = ScaleMath.MassModifierDelta(
                defaultMass,
                targetMass,
                tweakScaleAdjustment,
                B9ExtraMass(nativeMass, sit),
                FuelSwitchExtraMass(nativeMass, sit));
            // A NaN, infinite or out-of-float-range delta becomes 0, meaning no change, rather
            // than being cast to an infinite float.
            return double.IsNaN(delta) || double.IsInfinity(delta) || System.Math.Abs(delta) > System.Math.Abs((double)float.MaxValue)
                ? 0f : (float)delta;
        }

        /// <summary>
        /// Reports FIXED for the mass delta rather than STAGED or CONSTANTLY.
        /// </summary>
        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        // ---------------------------------------------------------------
        // IPartCostModifier
        // ---------------------------------------------------------------

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            // Ignored parts add nothing to the cost, just as they add nothing to the mass.
            if (IsIgnoredPart) return 0f;
            // BaseDryCost gives the prefab's catalogue cost minus its resources, so the target
            // below is a dry cost.
            double nativeCost = BaseDryCost(defaultCost);
            double tsAdj = TweakScaleCostAdjustment((float)nativeCost, sit);
            double target = (nativeCost + tsAdj)
                * ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0);
            // KSP sums defaultCost (which holds the resources at full) and every module's delta,
            // and takes the cost of the resources the part now holds off for the dry cost, so that
            // cost is added back here. The TweakScale share is subtracted because that module
            // reports it to KSP itself. Example: native 100 with 50 of resources (defaultCost
            // 150), TweakScale +20, factor 2 gives target 240 and resources of 100. The delta is
            // 240 - 150 - 20 + 100 = 170, KSP sums 150 + 20 + 170 = 340, and the dry cost is 240.
            double capacityCost = 0;
            // Uses maxAmount of the resources the part carries now, which is the resource cost at
            // the current, possibly rescaled, capacity.
            foreach (PartResource r in part.Resources)
                if (r != null && r.info != null) capacityCost += r.maxAmount * r.info.unitCost;
            double delta = target
                - defaultCost
                - tsAdj
                + capacityCost
                + B9ExtraCost((float)nativeCost, sit)
                + FuelSwitchExtraCost((float)nativeCost, sit);
            // Applies the same finite and float-range guard as the mass path.
            float result = double.IsNaN(delta) || double.IsInfinity(delta) || System.Math.Abs(delta) > System.Math.Abs((double)float.MaxValue)
                ? 0f : (float)delta;
            // The debug line reports the already-clamped result, so a rejected delta shows up as
            // 0.
            if (ScaleDebug.Enabled)
                ScaleDebug.Computed(this, part, "cost", "KSP cost modifier delta", result,
                    "native=" + ScaleDebug.Format(nativeCost) + "; defaultCost=" + ScaleDebug.Format(defaultCost)
                    + "; TweakScale delta=" + ScaleDebug.Format(tsAdj) + "; target=" + ScaleDebug.Format(target)
                    + "; exponent=" + ScaleDebug.Format(exponentScaler != null ? exponentScaler.CostExponent : 3.0));
            return result;
        }

        /// <summary>
        /// Like the mass path, the cost delta is reported as FIXED.
        /// </summary>
        public ModifierChangeWhen GetModuleCostChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        // ---------------------------------------------------------------
        // Resource scaling
        // ---------------------------------------------------------------

        private static bool AlmostEqual(double a, double b)
        {
            // Relative tolerance of 1e-7 with an absolute floor of 1e-7. Example: 1000 and
            // 1000.00005 differ by 5e-5, which is within 1e-4, so they count as equal. 0 and 5e-8
            // also count as equal.
            return System.Math.Abs(a - b) <= System.Math.Max(1e-7, System.Math.Max(System.Math.Abs(a), System.Math.Abs(b)) * 1e-7);
        }

        /// <summary>
        /// notifyEditorShip only matters in the editor, and only when capacities or bindings
        /// actually changed.
        /// </summary>
        private void ApplyResourceScaling(bool notifyEditorShip = false)
        {
            if (part == null || part.Resources == null) return;
            // While a B9 or fuel-switcher change is pending, nothing is touched, including
            // lastAppliedResourceVolume, so the next pass still compares against the factor last
            // written.
            if (b9SubtypeChangePending || fuelSwitchChangePending) return;

            // visualFactor is BaseFactor cubed, the uniform-scale volume. Example: BaseFactor 2
            // gives 8.
            double visualFactor = System.Math.Pow(BaseFactor, 3.0);
            // When the exponent scaler turns resource scaling off, the method returns before any
            // state is recorded.
            if (exponentScaler != null && !exponentScaler.ScaleResources) return;
            double capacityFactor = ExponentFactor(exponentScaler != null ? exponentScaler.CapacityExponent : 3.0);
            // Example: visualFactor 8 and capacityFactor 1.5 give a targetFactor of 12, so a
            // native 100-unit tank becomes 1200.
            double targetFactor = visualFactor * capacityFactor;
            if (!Valid(targetFactor) || !Valid(capacityFactor)) return;

            // MFT owns capacity/current/active/enabled; do not enter through the
            // public resource-maxAmount setter at all.
            if (mftVolumeSupport != null) {
                // The factor is still recorded, so that baseline inference has the right previous
                // factor if MFT support goes away later.
                lastAppliedResourceVolume = targetFactor;
                resourcesInitialized = true;
                UpdateCalculatedValues();
                return;
            }

            // With no valid earlier factor the part is treated as unscaled, with a factor of 1.0.
            double previousTargetFactor = Valid(lastAppliedResourceVolume)
                ? lastAppliedResourceVolume : 1.0;
            bool changed = false;
            bool changedMetadata = false;
            // present collects every resource handled this pass; bindings missing from it are
            // pruned after the loop.
            var present = new System.Collections.Generic.HashSet<PartResource>();

            foreach (PartResource r in part.Resources)
            {
                // Resources skipped here are not added to present, so any binding they had is
                // dropped below.
                if (r == null || string.IsNullOrEmpty(r.resourceName) || !Valid(r.maxAmount))
                    continue;

                // Resources that B9 support scales itself are left alone and lose any binding they
                // had here.
                if (b9Support != null && b9Support.OwnsScaledResource(r.resourceName)) continue;
                present.Add(r);
                ResourceScaleData data;

                // A PartResource seen for the first time gets its native capacity inferred once.
                // Without a dynamic resource provider, the saved base wins, then the prefab
                // capacity. With a dynamic provider, either one counts only if the current
                // capacity equals it times the previous factor. Next comes a prefab capacity that
                // matches at the visual or target factor. Last, the current capacity is divided by
                // a factor.
                if (!liveResourceScale.TryGetValue(r, out data)) {
                    double nativeCapacity;
                    double savedBase, prefabBase;

                    if (!hasDynamicResourceProvider
                        && savedResourceBases.TryGetValue(r.resourceName, out savedBase)) {
                        // A saved base from persisted data is taken as it stands.
                        nativeCapacity = savedBase;
                    } else if (!hasDynamicResourceProvider
                        && prefabResourceCapacity.TryGetValue(r.resourceName, out prefabBase)) {
                        nativeCapacity = prefabBase;
                    } else if (savedResourceBases.TryGetValue(r.resourceName, out savedBase)
                        && AlmostEqual(r.maxAmount, savedBase * previousTargetFactor)) {
                        // Example: saved base 100, previous factor 8, current capacity 800
                        // matches, so the native capacity is 100.
                        nativeCapacity = savedBase;
                    } else if (prefabResourceCapacity.TryGetValue(r.resourceName, out prefabBase)
                        && AlmostEqual(r.maxAmount, prefabBase * previousTargetFactor)) {
                        nativeCapacity = prefabBase;
                    } else if (prefabResourceCapacity.TryGetValue(r.resourceName, out prefabBase)
                        && (AlmostEqual(r.maxAmount, prefabBase * visualFactor)
                            || AlmostEqual(r.maxAmount, prefabBase * targetFactor))) {
                        // This catches a tank that has already been scaled, whether by the volume
                        // factor alone or by the full target factor.
                        nativeCapacity = prefabBase;
                    } else if (!resourcesInitialized && previousTargetFactor > 1.000001
                        && savedResourceBases.Count == 0) {
                        // A first signal must not rescale an already-scaled
                        // value by its own multiplier.
                        nativeCapacity = r.maxAmount / previousTargetFactor;
                    } else {
                        // Fallback: the current capacity is treated as scaled by the visual
                        // factor. Example: 400 units at visualFactor 8 gives a native capacity of
                        // 50.
                        nativeCapacity = r.maxAmount / visualFactor;
                    }

                    // Switcher-recorded baselines override the inferred one.
                    double subtypeBase;
                    // The B9 baseline for the current subtype signature replaces whatever was
                    // inferred above.
                    if (b9Support != null && b9ResourceBaselines.TryGetValue(
                            B9PartSwitchSupport.ResourceKey(b9Signature, r.resourceName), out subtypeBase)
                        && Valid(subtypeBase))
                        nativeCapacity = subtypeBase;
                    double switcherBase;
                    // The fuel-switcher baseline is checked after B9, so it wins when both exist.
                    if (fuelSwitchSupport != null && fuelSwitchResourceBases.TryGetValue(
                            FuelSwitchSupport.Key(FuelSwitchKeySignature(), r.resourceName), out switcherBase)
                        && FuelSwitchMath.FinitePositive(switcherBase))
                        nativeCapacity = switcherBase;
                    // lastWrittenCapacity starts at the live value so later passes can tell
                    // whether something outside this module changed the capacity.
                    data = new ResourceScaleData {
                        resource = r,
                        name = r.resourceName,
                        nativeCapacity = nativeCapacity,
                        lastWrittenCapacity = r.maxAmount
                    };
                    liveResourceScale.Add(r, data);
                    // The inferred baseline is stored back under the current switcher key, so a
                    // later configuration switch can find it.
                    if (fuelSwitchSupport != null && FuelSwitchMath.FinitePositive(data.nativeCapacity))
                        fuelSwitchResourceBases[FuelSwitchSupport.Key(FuelSwitchKeySignature(), data.name)]
                            = data.nativeCapacity;
                    if (b9Support != null && Valid(data.nativeCapacity))
                        b9ResourceBaselines[B9PartSwitchSupport.ResourceKey(b9Signature, data.name)] = data.nativeCapacity;
                    if (ScaleDebug.Enabled)
                        ScaleDebug.Info(part, "resource", r.resourceName + " baseline captured="
                            + ScaleDebug.Format(nativeCapacity) + "; live capacity="
                            + ScaleDebug.Format(r.maxAmount) + "; volume factor=" + ScaleDebug.Format(targetFactor));
                    // Setting changedMetadata forces a display refresh even if no capacity gets
                    // rewritten.
                    changedMetadata = true;
                }
                else if (data.name != r.resourceName)
                {
                    // Here the same PartResource object now carries a different resource name, so
                    // the old baseline no longer applies.
                    string oldName = data.name;
                    double oldNative = data.nativeCapacity;
                    data.name = r.resourceName;
                    double nativeBase;
                    // The new name takes its B9 baseline if one exists, otherwise its current
                    // capacity divided by the visual factor.
                    data.nativeCapacity = b9Support != null && b9ResourceBaselines.TryGetValue(
                        B9PartSwitchSupport.ResourceKey(b9Signature, data.name), out nativeBase)
                        ? nativeBase : r.maxAmount / visualFactor;
                    if (fuelSwitchSupport != null) {
                        double family;
                        bool hasFamily = fuelSwitchResourceBases.TryGetValue(
                            FuelSwitchSupport.Key(FuelSwitchKeySignature(), data.name), out family);
                        // With fuel-switcher support, FuelSwitchMath.NativeCapacity decides the
                        // baseline, with exact set to false because the resource was replaced.
                        data.nativeCapacity = FuelSwitchMath.NativeCapacity(
                            r.maxAmount, visualFactor,
                            family, hasFamily, capacityFactor,
                            oldNative, false);
                        fuelSwitchResourceBases[FuelSwitchSupport.Key(
                            FuelSwitchKeySignature(), data.name)] = data.nativeCapacity;
                    }
                    if (b9Support != null)
                        b9ResourceBaselines[B9PartSwitchSupport.ResourceKey(b9Signature, data.name)] = data.nativeCapacity;
                    ScaleDebug.Info(part, "resource", "resource replaced " + oldName + " -> " + data.name);
                    ScaleDebug.Change(part, "resource", data.name + ".nativeCapacity", oldNative,
                        data.nativeCapacity, "switcher change");
                    changedMetadata = true;
                }
                else if (fuelSwitchSupport != null && fuelSwitchResourceRebasePending)
                {
                    // Rebase after a configuration switch before the capacity
                    // is compared or persisted as scaled.
                    double family;
                    // exact tells FuelSwitchMath.NativeCapacity whether the live capacity is still
                    // the value this module last wrote.
                    bool hasFamily = fuelSwitchResourceBases.TryGetValue(
                        FuelSwitchSupport.Key(FuelSwitchKeySignature(), data.name), out family);
                    bool exact = AlmostEqual(r.maxAmount, data.lastWrittenCapacity);
                    data.nativeCapacity = FuelSwitchMath.NativeCapacity(
                        r.maxAmount, visualFactor, family, hasFamily,
                        capacityFactor, data.nativeCapacity, exact);
                    fuelSwitchResourceBases[FuelSwitchSupport.Key(
                        FuelSwitchKeySignature(), data.name)] = data.nativeCapacity;
                }
                else if (b9Support != null && b9ResourceRebasePending)
                {
                    // B9 recreates resources after a subtype change.
                    if (!AlmostEqual(r.maxAmount, data.lastWrittenCapacity))
                    {
                        double nativeBase;
                        // A recreated resource keeps its recorded B9 baseline only if its capacity
                        // matches that baseline times the visual or previous factor. Otherwise the
                        // baseline becomes capacity divided by the visual factor.
                        if (b9ResourceBaselines.TryGetValue(B9PartSwitchSupport.ResourceKey(b9Signature, data.name), out nativeBase)
                            && (AlmostEqual(r.maxAmount, nativeBase * visualFactor)
                                || AlmostEqual(r.maxAmount, nativeBase * previousTargetFactor)))
                            data.nativeCapacity = nativeBase;
                        else
                            data.nativeCapacity = r.maxAmount / visualFactor;
                    }
                    b9ResourceBaselines[B9PartSwitchSupport.ResourceKey(b9Signature, data.name)]
                        = data.nativeCapacity;
                }
                else if (!AlmostEqual(r.maxAmount, data.lastWrittenCapacity)
                    && hasDynamicResourceProvider)
                {
                    // A dynamic switcher may replace the tank at its native size.
                    // Accept that only when the new size cannot be the previously
                    // authored value multiplied by the previously applied factor.
                    double expectedScaled = data.nativeCapacity * previousTargetFactor;
                    // Example: native 100 and previous factor 8. A capacity of 800 is expected and
                    // keeps the baseline. A capacity of 50 gives 6.25 by either factor when both
                    // are 8, which is not 100, so the baseline becomes 6.25.
                    if (!AlmostEqual(r.maxAmount, expectedScaled))
                    {
                        double visualNative = r.maxAmount / visualFactor;
                        double previousFactorNative = r.maxAmount / previousTargetFactor;
                        if (!AlmostEqual(visualNative, data.nativeCapacity)
                            && !AlmostEqual(previousFactorNative, data.nativeCapacity))
                        {
                            ScaleDebug.Change(part, "resource", data.name + ".nativeCapacity",
                                data.nativeCapacity, visualNative, "external tank-switcher value");
                            data.nativeCapacity = visualNative;
                        }
                    }
                }

                // Without fuel-switcher support, the target is simply the native capacity times
                // targetFactor.
                double target = fuelSwitchSupport != null
                    ? FuelSwitchMath.AbsoluteCapacity(data.nativeCapacity, visualFactor, capacityFactor)
                    : data.nativeCapacity * targetFactor;
                // An invalid target skips the write, but the resource stays in present, so its
                // binding is kept.
                if (!Valid(target)) continue;

                // Capacity and amount are written only when the target really differs, which
                // avoids needless resource events.
                if (!AlmostEqual(r.maxAmount, target)) {
                    double oldMax = r.maxAmount, oldAmount = r.amount;
                    r.maxAmount = target;
                    double amountExp = exponentScaler != null ? exponentScaler.AmountExponent : 3.0;
                    double capacityExp = exponentScaler != null ? exponentScaler.CapacityExponent : 3.0;
                    // With equal amount and capacity exponents the fill fraction is kept, clamped
                    // to between 0 and 1. Example: 400 of 800 then a target of 1200 gives an
                    // amount of 600.
                    if (System.Math.Abs(amountExp - capacityExp) < 1e-8) {
                        r.amount = target * System.Math.Max(0.0, System.Math.Min(1.0, oldAmount / oldMax));
                    } else {
                        // With different exponents, the amount is scaled by the ratio of the
                        // current linear dimension to the one implied by the previous factor,
                        // raised to the amount exponent. Example: visual and previous factors of
                        // 1, stretch volume 8, amount exponent 2 gives dimensions of 2 and 1 and a
                        // ratio of 4, so an amount of 10 becomes 40, capped at the target.
                        double targetRatio = previousTargetFactor / visualFactor;
                        double currentDimension = System.Math.Pow(StretchVolumeFactor, 1.0 / 3.0);
                        double appliedDimension = System.Math.Abs(capacityExp) > 1e-10
                            ? System.Math.Pow(System.Math.Max(1e-12, targetRatio), 1.0 / capacityExp)
                            : currentDimension;
                        double sourceScaleRatio = System.Math.Pow(
                            currentDimension / appliedDimension, amountExp);
                        r.amount = System.Math.Max(0.0, System.Math.Min(target, oldAmount * sourceScaleRatio));
                    }
                    if (ScaleDebug.Enabled) {
                        ScaleDebug.Change(part, "resource", r.resourceName + ".maxAmount", oldMax,
                            r.maxAmount, "native=" + ScaleDebug.Format(data.nativeCapacity)
                            + "; factor=" + ScaleDebug.Format(targetFactor));
                        ScaleDebug.Change(part, "resource", r.resourceName + ".amount", oldAmount,
                            r.amount, "amount exponent=" + ScaleDebug.Format(amountExp));
                    }
                    changed = true;
                }

                // This is recorded on every pass, even when nothing was written, so external
                // changes are detected against the latest capacity.
                data.lastWrittenCapacity = r.maxAmount;
                if (fuelSwitchSupport != null && FuelSwitchMath.FinitePositive(data.nativeCapacity))
                    fuelSwitchResourceBases[FuelSwitchSupport.Key(
                        FuelSwitchKeySignature(), data.name)] = data.nativeCapacity;
                if (b9Support != null && Valid(data.nativeCapacity))
                    b9ResourceBaselines[B9PartSwitchSupport.ResourceKey(b9Signature, data.name)] = data.nativeCapacity;
            }

            // A count mismatch means some bindings refer to resources that were not handled this
            // pass.
            if (liveResourceScale.Count != present.Count) {
                // Stale keys are gathered first and removed afterwards, because a Dictionary
                // cannot be changed while it is being enumerated.
                var removed = new System.Collections.Generic.List<PartResource>();
                foreach (PartResource resource in liveResourceScale.Keys)
                    if (!present.Contains(resource))
                        removed.Add(resource);
                foreach (PartResource resource in removed) {
                    ScaleDebug.Info(part, "resource", "removed resource binding: " + resource.resourceName);
                    liveResourceScale.Remove(resource);
                }
                changedMetadata |= removed.Count > 0;
            }
            // Both rebase requests are consumed by a single completed pass.
            b9ResourceRebasePending = false;
            fuelSwitchResourceRebasePending = false;

            // This becomes previousTargetFactor on the next call and drives the baseline matches
            // above.
            lastAppliedResourceVolume = targetFactor;
            resourcesInitialized = true;
            UpdateCalculatedValues();

            // When nothing changed, nothing is marked dirty and no event is sent.
            if (!changed && !changedMetadata) return;

            resourceDisplayDirty = true;
            // Outside the editor, only the dirty flag is set.
            if (!HighLogic.LoadedSceneIsEditor) return;

            // KSP's public part-event refresh path updates Editor/ResourceDisplay.
            if (changed) {
                try {
                    // writingResources is true only while the event is being sent, and the finally
                    // clears it even if a handler throws.
                    writingResources = true;
                    // The details carry the part's instance id and this module's type as issuer.
                    BaseEventDetails details = new BaseEventDetails(BaseEventDetails.Sender.USER);
                    details.Set<int>("InstanceID", part.GetInstanceID());
                    details.Set<System.Type>("issuer", GetType());
                    part.SendEvent("OnPartResourceChanged", details, 0);
                } finally {
                    writingResources = false;
                }
            }
            resourceDisplayDirty = true;
            // Marking the editor ship as modified is opt-in for the caller.
            if (notifyEditorShip)
                FireEditorShipModified();
        }

        /// <summary>
        /// Each row passes a section, a label, a baseline or expected value, the live or target
        /// value and a unit note. Nothing is added for ignored parts or when part or values is
        /// null.
        /// </summary>
        internal void CollectScaledValues(System.Collections.Generic.List<ScaledValue> values)
        {
            if (IsIgnoredPart) return;
            if (part == null || values == null) return;
            values.Add(new ScaledValue("Scale", "X axis", 1.0, scaleX, "×"));
            values.Add(new ScaledValue("Scale", "Y axis", 1.0, scaleY, "×"));
            values.Add(new ScaledValue("Scale", "Z axis", 1.0, scaleZ, "×"));
            // Volume multiplier is StretchVolumeFactor, the product of the axis scales and the
            // face-morph volume factor.
            values.Add(new ScaledValue("Scale", "Volume multiplier", 1.0, StretchVolumeFactor, "×"));
            if (HasFaceMorph) {
                // Face 0 is reported as the bottom and face 1 as the top. Widths and depths
                // default to 1, while tilts and offsets default to 0.
                MorphFace bottom = GetMorphFace(0), top = GetMorphFace(1);
                values.Add(new ScaledValue("Face morph", "Bottom face X", 1f, bottom.Width, "width multiplier"));
                values.Add(new ScaledValue("Face morph", "Bottom face Z", 1f, bottom.Depth, "depth multiplier"));
                values.Add(new ScaledValue("Face morph", "Bottom tilt X", 0f, bottom.TiltX, "planar shear"));
                values.Add(new ScaledValue("Face morph", "Bottom tilt Z", 0f, bottom.TiltZ, "planar shear"));
                values.Add(new ScaledValue("Face morph", "Bottom offset X", 0f, bottom.OffsetX, "half-width units"));
                values.Add(new ScaledValue("Face morph", "Bottom offset Z", 0f, bottom.OffsetZ, "half-depth units"));
                values.Add(new ScaledValue("Face morph", "Top face X", 1f, top.Width, "width multiplier"));
                values.Add(new ScaledValue("Face morph", "Top face Z", 1f, top.Depth, "depth multiplier"));
                values.Add(new ScaledValue("Face morph", "Top tilt X", 0f, top.TiltX, "planar shear"));
                values.Add(new ScaledValue("Face morph", "Top tilt Z", 0f, top.TiltZ, "planar shear"));
                values.Add(new ScaledValue("Face morph", "Top offset X", 0f, top.OffsetX, "half-width units"));
                values.Add(new ScaledValue("Face morph", "Top offset Z", 0f, top.OffsetZ, "half-depth units"));
                values.Add(new ScaledValue("Face morph", "Face-volume factor", 1.0,
                    FaceMorphMath.VolumeFactor(bottom, top), "approximate cross-section integral"));
            }

            if (b9Support != null) {
                // B9 rows use the prefab dry mass and a cost fallback of 0, evaluated in the
                // CURRENT staging situation.
                double massFactor = ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0);
                ModifierStagingSituation sit = ModifierStagingSituation.CURRENT;
                float nativeMass = NativeDryMass(part.mass);
                float nativeCost = BaseDryCost(0f);
                float subtypeMass = b9Support.GetMassModifier(nativeMass, sit);
                float subtypeCost = b9Support.GetCostModifier(nativeCost, sit);
                double costFactor = ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0);
                double extraMass = subtypeMass + b9Support.ExtraMass(nativeMass, sit, massFactor);
                double extraCost = subtypeCost + b9Support.ExtraCost(nativeCost, sit, costFactor);
                values.Add(new ScaledValue("B9PartSwitch", "Selected subtypes", "B9 native", b9Support.SelectedSubtypes, "Live variant selection"));
                b9Support.CollectVolumeValues(values);
                // The baseline column is the scaled extra divided by the factor. If the factor is
                // not positive, it falls back to the raw subtype modifier.
                values.Add(new ScaledValue("B9PartSwitch", "Subtype mass modifier",
                    massFactor > 0 ? extraMass / massFactor : subtypeMass, extraMass,
                    "tonnes; includes B9 baseVolume change"));
                values.Add(new ScaledValue("B9PartSwitch", "Subtype cost modifier",
                    costFactor > 0 ? extraCost / costFactor : subtypeCost, extraCost,
                    "funds; includes B9 baseVolume change"));
            }
            if (mftVolumeSupport != null) mftVolumeSupport.CollectVolumeValues(values);
            if (fuelSwitchSupport != null) {
                ModifierStagingSituation sit = ModifierStagingSituation.CURRENT;
                // Fuel-switcher rows show each native module value next to that value times the
                // mass or cost factor.
                float nativeMass = fuelSwitchSupport.NativeMass(NativeDryMass(part.mass), sit);
                float nativeCost = fuelSwitchSupport.NativeCost(BaseDryCost(0f), sit);
                values.Add(new ScaledValue("Fuel Switchers", "Selected setup", "native", fuelSwitchSupport.Description, "MFT / Firespitter / IFS"));
                values.Add(new ScaledValue("Fuel Switchers", "Module mass modifier", nativeMass, nativeMass * ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0), "tonnes"));
                values.Add(new ScaledValue("Fuel Switchers", "Module cost modifier", nativeCost, nativeCost * ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0), "funds"));
            }

            float massBase = NativeDryMass(part.mass);
            float costBase = BaseDryCost(0f);
            ModifierStagingSituation sitForReport = ModifierStagingSituation.CURRENT;
            float massTweak = TweakScaleMassAdjustment(massBase, sitForReport);
            float massOther = OtherMassAdjustments(massBase, sitForReport);
            // Track the current dry mass, not the saved default.
            double massLive = massBase + massTweak + massOther;
            // Other modules' adjustments and the switcher extras are added unscaled; only the
            // native mass plus TweakScale's share is multiplied.
            double massTarget = ScaledDryMassTarget(massBase, sitForReport)
                + massOther + B9ExtraMass(massBase, sitForReport)
                + FuelSwitchExtraMass(massBase, sitForReport);
            values.Add(new ScaledValue("Mass / Cost", "Dry mass", massLive, massTarget,
                "t; exponent " + (exponentScaler != null ? exponentScaler.MassExponent : 3.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

            float costTweak = TweakScaleCostAdjustment(costBase, sitForReport);
            float costOther = OtherCostAdjustments(costBase, sitForReport);
            // Like massLive, the live cost is the native dry cost plus TweakScale and every other
            // cost modifier.
            double costLive = costBase + costTweak + costOther;
            // Cost target: (base + TweakScale) * exponent volume + other + B9/Fuel Switchers.
            double costTarget = (costBase + costTweak)
                * ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0)
                + costOther + B9ExtraCost(costBase, sitForReport)
                + FuelSwitchExtraCost(costBase, sitForReport);
            values.Add(new ScaledValue("Mass / Cost", "Dry cost", costLive, costTarget,
                "funds; exponent " + (exponentScaler != null ? exponentScaler.CostExponent : 3.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

            // Capacity rows compare native times the visual factor with the live capacity, so the
            // gap shows the capacity exponent's effect.
            double visualFactor = System.Math.Pow(BaseFactor, 3.0);
            foreach (PartResource r in part.Resources) {
                ResourceScaleData data;
                if (r == null || !liveResourceScale.TryGetValue(r, out data)) continue;
                string label = r.resourceName + " ";
                double scaledCapacity = data.nativeCapacity * visualFactor;
                values.Add(new ScaledValue("Resources", label + "capacity", scaledCapacity, r.maxAmount, "units"));
                double amountFactor = ExponentFactor(exponentScaler != null ? exponentScaler.AmountExponent : 3.0);
                // The amount baseline divides the live amount by the amount factor, and the row is
                // skipped if that factor is not positive or not finite.
                if (amountFactor > 0 && !double.IsInfinity(amountFactor) && !double.IsNaN(amountFactor))
                    values.Add(new ScaledValue("Resources", label + "amount", r.amount / amountFactor, r.amount, "units; baseline inferred at current fill"));
            }

            // Geometry retains the sculpting factor: the target values below include it.
            Vector3 visual = prefabModelScale * BaseFactor;
            // The model row is skipped when there is no model.
            if (model != null)
                values.Add(new ScaledValue("Geometry", "Model local scale", visual, model.localScale, "X / Y / Z"));
            Vector3 visFactor = new Vector3(BaseFactor, BaseFactor, BaseFactor);
            // A node is reported only if all four prefab tables hold its id; nodes without an id
            // or added later are skipped.
            foreach (AttachNode n in part.attachNodes) {
                Vector3 prefabPos, prefabOrig, prefabOrient;
                int size;
                if (n == null || string.IsNullOrEmpty(n.id)
                    || !prefabNodePos.TryGetValue(n.id, out prefabPos)
                    || !prefabNodeOrigPos.TryGetValue(n.id, out prefabOrig)
                    || !prefabNodeOrientation.TryGetValue(n.id, out prefabOrient)
                    || !prefabNodeSize.TryGetValue(n.id, out size)) continue;
                values.Add(new ScaledValue("Attach nodes", n.id + " position", Vector3.Scale(prefabPos, visFactor), n.position, "local"));
                values.Add(new ScaledValue("Attach nodes", n.id + " original position", Vector3.Scale(prefabOrig, visFactor), n.originalPosition, "local"));
                // Expected node sizes come from ScaledNodeSize, using the prefab size and
                // orientation under the uniform factor.
                values.Add(new ScaledValue("Attach nodes", n.id + " size", ScaledNodeSize(size, prefabOrient, visFactor), n.size, "tier"));
            }
            // The surface node is reported only when one was recorded from the prefab and the part
            // still has one.
            if (hasSrfNode && part.srfAttachNode != null) {
                AttachNode sn = part.srfAttachNode;
                Vector3 visPos = Vector3.Scale(prefabSrfPos, visFactor);
                values.Add(new ScaledValue("Attach nodes", "Surface position", visPos, sn.position, "local"));
                values.Add(new ScaledValue("Attach nodes", "Surface original position", visPos, sn.originalPosition, "local"));
                values.Add(new ScaledValue("Attach nodes", "Surface size", ScaledNodeSize(prefabSrfSize, prefabSrfOrientation, visFactor), sn.size, "tier"));
            }
            // Optional helpers append their own rows last, each only when present.
            if (exponentScaler != null)
                exponentScaler.CollectScaledValues(values);
            if (crewCapacityScaling != null)
                crewCapacityScaling.AppendReport(values);
            if (dockingPorts != null)
                dockingPorts.AppendReport(values);
            if (visualEffects != null)
                visualEffects.AppendReport(values);
        }
    }
}
