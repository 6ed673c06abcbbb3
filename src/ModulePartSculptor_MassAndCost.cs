/*
 * Supplies the arithmetic behind the mass and cost modifiers and the report. It finds the nodes
 * joining this part to a parent and sizes node diameters from another part's sculptor state. The
 * stretched volume factor is turned into per-exponent factors. Native dry mass and cost come from
 * the part's prefab and catalogue entry. TweakScale and every other mass or cost modifier module
 * on the part are queried, with failures caught and logged as warnings. Each switcher extra is the
 * share added on top of the native value by scaling. Other modules are queried under reentrancy
 * flags, so a module that calls back into this one gets 0 instead of recursing.
 */
using System;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor
    {
        // ---------------------------------------------------------------
        // Connection node lookup
        // ---------------------------------------------------------------

        private bool FindConnectionNodes(Part parent, out AttachNode source, out AttachNode destination)
        {
            // Both out values are cleared first, so every false return leaves them null.
            source = null;
            destination = null;
            if (parent == null)
                return false;

            // Ownership check must be by attached part identity, not by string id.
            foreach (AttachNode node in part.attachNodes)
            {
                // The first of this part's nodes whose attached part is the parent becomes the
                // source.
                if (node == null || string.IsNullOrEmpty(node.id) || node.attachedPart != parent)
                    continue;
                source = node;
                break;
            }

            if (source == null)
                return false;

            // The destination is the parent's node attached back to this part that lies closest in
            // world space to the source. Squared distance is enough for the comparison, and on a
            // tie the first node is kept.
            float best = float.MaxValue;
            Vector3 sourceWorld = part.transform.TransformPoint(source.position);
            foreach (AttachNode candidate in parent.attachNodes)
            {
                if (candidate == null || candidate.attachedPart != part)
                    continue;
                float d = (parent.transform.TransformPoint(candidate.position) - sourceWorld).sqrMagnitude;
                if (d >= best)
                    continue;
                best = d;
                destination = candidate;
            }

            // This returns false when the parent has no node pointing back at this part.
            return destination != null;
        }

        // ---------------------------------------------------------------
        // Node diameter helpers
        // ---------------------------------------------------------------

        private double EffectiveNodeDiameter(Part owner, AttachNode node)
        {
            // Null input gives a diameter of 0.
            if (owner == null || node == null)
                return 0.0;
            ModulePartSculptor sculptor = owner.FindModuleImplementing<ModulePartSculptor>();
            // A part without an initialized sculptor, or a node unknown to its prefab tables,
            // falls back to the nominal diameter for node.size.
            if (sculptor == null || !sculptor.initialized)
                return ScaleMath.NominalNodeDiameter(node.size);
            int prefabSize;
            Vector3 prefabOrientation;
            if (!sculptor.prefabNodeSize.TryGetValue(node.id, out prefabSize)
                || !sculptor.prefabNodeOrientation.TryGetValue(node.id, out prefabOrientation))
                return ScaleMath.NominalNodeDiameter(node.size);
            // Uses the owner's sculptor state, not this module's, with the per-axis scale times
            // BaseFactor set against the prefab node orientation.
            Vector3 cross = sculptor.Target * sculptor.BaseFactor;
            return ScaleMath.NodeDiameter(
                prefabSize, prefabOrientation.x, prefabOrientation.y, prefabOrientation.z,
                cross.x,    cross.y,             cross.z);
        }

        // ---------------------------------------------------------------
        // Stretched-cube volume (used elsewhere for calculated values)
        // ---------------------------------------------------------------

        private double StretchVolumeFactor
        {
            get
            {
                // The cast makes the product double. Example: scales of 2, 1 and 1 with a morph
                // factor of 1 give 2.
                return (double)scaleX * scaleY * scaleZ
                    * FaceMorphMath.VolumeFactor(GetMorphFace(0), GetMorphFace(1));
            }
        }

        private double ExponentFactor(double exponent)
        {
            // All mass, cost, capacity and amount factors are derived from this one stretched
            // volume.
            return ScaleMath.ExponentFactor(StretchVolumeFactor, exponent);
        }

        private float NativeDryMass(float fallbackMass)
        {
            // Uses the prefab mass, so the result does not depend on part.mass as already
            // modified. fallbackMass is used only when no prefab is available.
            Part prefab = (part != null && part.partInfo != null) ? part.partInfo.partPrefab : null;
            return prefab != null ? prefab.mass : fallbackMass;
        }

        private float TweakScaleMassAdjustment(float nativeMass, ModifierStagingSituation sit,
                    bool logDebug = true)
        {
            if (tsModule == null || !tsModule.isEnabled)
                return 0f;
            IPartMassModifier modifier = tsModule as IPartMassModifier;
            if (modifier == null)
                return 0f;
            // A throwing TweakScale module is logged and counted as 0, so mass is still computed.
            try
            {
                float adjustment = modifier.GetModuleMass(nativeMass, sit);
                if (logDebug && ScaleDebug.Enabled)
                    ScaleDebug.Computed(tsModule, part, "mass", "TweakScale modifier", adjustment, "native=" + ScaleDebug.Format(nativeMass));
                return adjustment;
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("TweakScale mass modifier failed on " + part.name
                    + ": " + ex.Message);
                return 0f;
            }
        }

        private double ScaledDryMassTarget(float nativeMass, ModifierStagingSituation sit)
        {
            // Same target as in GetModuleMass, but TweakScale debug logging is left on.
            return (nativeMass + TweakScaleMassAdjustment(nativeMass, sit) )
                * ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0);
        }

        private float BaseDryCost(float fallbackCost)
        {
            if (part == null || part.partInfo == null)
                return fallbackCost;
            // Catalogue cost minus the prefab resources at their stored amounts. Example: cost 150
            // with 50 units at 1 fund each gives 100.
            double baseCost = part.partInfo.cost;
            Part prefab = part.partInfo.partPrefab;
            if (prefab != null && prefab.Resources != null)
            {
                foreach (PartResource r in prefab.Resources)
                {
                    if (r != null && r.info != null)
                        baseCost -= r.amount * r.info.unitCost;
                }
            }
            return (float)baseCost;
        }

        private float TweakScaleCostAdjustment(float nativeCost, ModifierStagingSituation sit)
        {
            if (tsModule == null || !tsModule.isEnabled)
                return 0f;
            IPartCostModifier modifier = tsModule as IPartCostModifier;
            if (modifier == null)
                return 0f;
            try
            {
                float adjustment = modifier.GetModuleCost(nativeCost, sit);
                if (ScaleDebug.Enabled)
                    ScaleDebug.Computed(tsModule, part, "cost", "TweakScale modifier", adjustment, "native=" + ScaleDebug.Format(nativeCost));
                return adjustment;
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("TweakScale cost modifier failed on " + part.name
                    + ": " + ex.Message);
                return 0f;
            }
        }

        private float OtherMassAdjustments(float baseMass, ModifierStagingSituation sit)
        {
            // calculatingMass makes a reentrant call return 0 instead of looping back through the
            // modules.
            if (calculatingMass || part == null)
                return 0f;
            calculatingMass = true;
            float extra = 0f;
            try
            {
                foreach (PartModule module in part.Modules)
                {
                    // This module and TweakScale are skipped because they are counted separately,
                    // and disabled modules are ignored.
                    if (module == this || module == tsModule || !module.isEnabled)
                        continue;
                    IPartMassModifier modifier = module as IPartMassModifier;
                    if (modifier == null)
                        continue;
                    try
                    {
                        float delta = modifier.GetModuleMass(baseMass, sit);
                        extra += delta;
                        if (ScaleDebug.Enabled)
                            ScaleDebug.Computed(module, part, "mass", "external module " + module.moduleName, delta, "base=" + ScaleDebug.Format(baseMass));
                    }
                    catch (Exception ex)
                    {
                        // A failing module is logged and left out of the sum, while the rest are
                        // still added.
                        RegisterToolbar.Log.Warning("Mass modifier failed on " + module.moduleName
                            + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                // The finally clears the flag even if something outside the per-module catch
                // throws.
                calculatingMass = false;
            }
            return extra;
        }

        private float OtherCostAdjustments(float baseCost, ModifierStagingSituation sit)
        {
            // This mirrors OtherMassAdjustments, with its own calculatingCost flag.
            if (calculatingCost || part == null)
                return 0f;
            calculatingCost = true;
            float extra = 0f;
            try
            {
                foreach (PartModule module in part.Modules)
                {
                    if (module == this || module == tsModule || !module.isEnabled)
                        continue;
                    IPartCostModifier modifier = module as IPartCostModifier;
                    if (modifier == null)
                        continue;
                    try
                    {
                        float delta = modifier.GetModuleCost(baseCost, sit);
                        extra += delta;
                        if (ScaleDebug.Enabled)
                            ScaleDebug.Computed(module, part, "cost", "external module " + module.moduleName, delta, "base=" + ScaleDebug.Format(baseCost));
                    }
                    catch (Exception ex)
                    {
                        RegisterToolbar.Log.Warning("Cost modifier failed on " + module.moduleName
                            + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                calculatingCost = false;
            }
            return extra;
        }

        private double FuelSwitchExtraMass(float nativeMass, ModifierStagingSituation sit)
        {
            if (fuelSwitchSupport == null)
                return 0.0;
            // Only the scaling surplus is returned. Example: native 2 t with a factor of 1.5 gives
            // +1 t, so the switcher's share totals 3 t.
            return fuelSwitchSupport.NativeMass(nativeMass, sit)
                * (ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0) - 1.0);
        }

        private double FuelSwitchExtraCost(float nativeCost, ModifierStagingSituation sit)
        {
            if (fuelSwitchSupport == null)
                return 0.0;
            return fuelSwitchSupport.NativeCost(nativeCost, sit)
                * (ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0) - 1.0);
        }

        private double B9ExtraMass(float nativeMass, ModifierStagingSituation sit)
        {
            if (b9Support == null)
                return 0.0;
            // b9Support receives the mass factor and computes the extra itself.
            return b9Support.ExtraMass(nativeMass, sit,
                ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3.0));
        }

        private double B9ExtraCost(float nativeCost, ModifierStagingSituation sit)
        {
            if (b9Support == null)
                return 0.0;
            // Like B9ExtraMass, but it passes the cost exponent factor.
            return b9Support.ExtraCost(nativeCost, sit,
                ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3.0));
        }
    }
}
