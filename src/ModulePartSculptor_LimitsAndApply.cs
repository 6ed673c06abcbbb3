/*
 * Limits requested stretch scales and applies accepted ones to a part, then refreshes the editor
 * display text that describes the result. ValidateScaleChange clamps scaleX/Y/Z against a
 * restriction, a no-growth rule, career facility limits and a volume cap, saves the result in
 * lastX/Y/Z and sets changeAlreadyValidated. Apply then checks any change that was not validated,
 * rebuilds attach nodes and the model scale from stored native geometry times Target*BaseFactor,
 * and passes the volume to the helper modules. In the editor it also shifts this part and its
 * children so joints stay together. A node history keeps native node geometry and adopts nodes
 * that other code rewrote when Apply runs with the Foreign reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Read-only access to the static controlsWindowVisible flag.
        /// </summary>
        internal static bool ControlsWindowVisible
        {
            get { return controlsWindowVisible; }
        }

        /// <summary>
        /// Rebuilds every display string from current scale, mass, cost, resources and limits, and
        /// marks resources dirty when any visible string changed.
        /// </summary>
        private void UpdateCalculatedValues()
        {
            // The signature holds the eight display values before they are recomputed. It is
            // compared again at the end, so a change in any one of them sets resourceDisplayDirty.
            string resourceDisplaySignature = displayVolume + "|" + displayDryMass + "|" + displayDryCost + "|" + displayCapacity + "|" + displayScaleSafety + "|" + displayCareerLimits + "|" + displayBottomFaceTilt + "|" + displayTopFaceTilt;
            displayBottomFaceTilt = GetFaceTiltDisplay(0);
            displayTopFaceTilt = GetFaceTiltDisplay(1);
            // Numeric tilt is reloaded from the face only in the editor and only when no numeric
            // tilt edit is pending, so a value being typed is not overwritten.
            if (!numericTiltPending && HighLogic.LoadedSceneIsEditor) LoadNumericTiltFromFace(true);
            // Volume text is set before the part check, so it still updates when part is null;
            // everything after needs the part.
            displayVolume = StretchVolumeFactor.ToString("0.###", CultureInfo.InvariantCulture) + "x";
            if (part == null) return;

            float nativeMass = NativeDryMass(part.mass);
            float nativeCost = BaseDryCost(0f);
            const ModifierStagingSituation cs = ModifierStagingSituation.DEFAULT;
            // Mass is the scaled dry target plus other modifier adjustments and the B9 and fuel
            // switch extras, all taken at the DEFAULT staging situation.
            double m = ScaledDryMassTarget(nativeMass, cs);
            float otherMass = OtherMassAdjustments(nativeMass, cs);
            m += otherMass + B9ExtraMass(nativeMass, cs) + FuelSwitchExtraMass(nativeMass, cs);
            // The TweakScale adjustment is scaled with the native cost by the cost exponent
            // (default 3). The other, B9 and fuel switch costs are added unscaled.
            double c = (nativeCost + TweakScaleCostAdjustment(nativeCost, cs)) * ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3d);
            c += OtherCostAdjustments(nativeCost, cs) + B9ExtraCost(nativeCost, cs) + FuelSwitchExtraCost(nativeCost, cs);
            if (ScaleDebug.Enabled)
            {
                ScaleDebug.Computed(this, part, "mass", "display dry mass", m, "native=" + ScaleDebug.Format(nativeMass) + "; other modifiers=" + ScaleDebug.Format(otherMass));
                ScaleDebug.Computed(this, part, "cost", "display dry cost", c, "native=" + ScaleDebug.Format(nativeCost));
            }
            displayDryMass = m.ToString("0.###", CultureInfo.InvariantCulture) + " t";
            displayDryCost = c.ToString("N0", CultureInfo.InvariantCulture) + " funds";

            // Lists at most three resources; a fourth non-null resource adds "..." and stops. For
            // example, five tanks give "A 100, B 50, C 10, ...".
            List<string> resources = new List<string>();
            foreach (PartResource resource in part.Resources)
            {
                if (resource == null) continue;
                if (resources.Count >= 3) { resources.Add("..."); break; }
                resources.Add(resource.resourceName + " " + resource.maxAmount.ToString("0.##", CultureInfo.InvariantCulture));
            }
            // "None" is shown when the part has no non-null resources.
            displayCapacity = resources.Count == 0 ? "None" : string.Join(", ", resources.ToArray());
            UpdateSafetyStatus();
            CareerScaleLimit careerLimits;
            if (TryGetCareerLimits(out careerLimits))
                displayCareerLimits = string.Format(CultureInfo.InvariantCulture, "{0} level {1}: axes {2:0.###}-{3:0.###}x; volume <= {4:0.###}x", careerLimits.facility, careerLimits.level, careerLimits.minAxis, careerLimits.maxAxis, careerLimits.maxVolume);
            else displayCareerLimits = "Not restricted";
            // The career limits row is shown only in career games, with career limits enabled and
            // PAW controls not hidden.
            if (Fields != null && Fields["displayCareerLimits"] != null)
                Fields["displayCareerLimits"].guiActiveEditor = !Settings.HidePartSculptorPAWControls && Settings.EnableCareerLimits && HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER;
            // Only marks dirty after initialization and in the editor.
            if (initialized && HighLogic.LoadedSceneIsEditor && resourceDisplaySignature != displayVolume + "|" + displayDryMass + "|" + displayDryCost + "|" + displayCapacity + "|" + displayScaleSafety + "|" + displayCareerLimits + "|" + displayBottomFaceTilt + "|" + displayTopFaceTilt) resourceDisplayDirty = true;
        }

        /// <summary>
        /// Stretch scale is model.localScale divided first by BaseFactor and then by the prefab
        /// scale per axis. For example, localScale x 3 with BaseFactor 1.5 and prefab x 1 gives 2.
        /// A near-zero prefab axis yields 1 through Div.
        /// </summary>
        private Vector3 CurrentScale()
        {
            Vector3 total = model.localScale / BaseFactor;
            return new Vector3(Div(total.x, prefabModelScale.x), Div(total.y, prefabModelScale.y), Div(total.z, prefabModelScale.z));
        }

        /// <summary>
        /// Returns false when career limits are off, outside the editor, or when the game is not a
        /// career game. Otherwise it picks the hangar or assembly building limits by facility
        /// level.
        /// </summary>
        private static bool TryGetCareerLimits(out CareerScaleLimit limits)
        {
            limits = default(CareerScaleLimit);
            if (!Settings.EnableCareerLimits || !HighLogic.LoadedSceneIsEditor || HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode != Game.Modes.CAREER) return false;
            bool spaceplaneHangar = EditorDriver.editorFacility == EditorFacility.SPH;
            SpaceCenterFacility facility = spaceplaneHangar ? SpaceCenterFacility.SpaceplaneHangar : SpaceCenterFacility.VehicleAssemblyBuilding;
            limits.facility = spaceplaneHangar ? "SPH" : "VAB";
            // Level stays 1 when the facility scenario is missing or reading it throws.
            int level = 1;
            try
            {
                // A disabled upgrade scenario counts as fully upgraded, level 3.
                if (ScenarioUpgradeableFacilities.Instance != null && !ScenarioUpgradeableFacilities.Instance.enabled) level = 3;
                else if (ScenarioUpgradeableFacilities.Instance != null)
                {
                    double normalized = ScenarioUpgradeableFacilities.GetFacilityLevel(facility);
                    double levels = ScenarioUpgradeableFacilities.GetFacilityLevelCount(facility);
                    // A zero, negative or NaN level count falls back to 2, so the formula below
                    // still produces a level.
                    if (levels <= 0 || double.IsNaN(levels)) levels = 2;
                    // The normalized level is clamped to 0..1, multiplied by the count, rounded
                    // and offset by one. With a count of 2, normalized 0 gives 1, 0.5 gives 2 and
                    // 1 gives 3.
                    if (!double.IsNaN(normalized) && !double.IsInfinity(normalized)) level = (int)Math.Round(Math.Max(0, Math.Min(1, normalized)) * levels) + 1;
                }
            }
            catch (Exception ex) { RegisterToolbar.Log.Warning("Could not read Career building level: " + ex.Message); }
            // Clamped to 1..3, so any larger count still maps onto the three configured level
            // tables.
            limits.level = Math.Max(1, Math.Min(3, level));
            switch (limits.level)
            {
                case 1: limits.minAxis = Settings.CareerLevel1MinScale; limits.maxAxis = Settings.CareerLevel1MaxScale; limits.maxVolume = Settings.CareerLevel1MaxVolume; break;
                case 2: limits.minAxis = Settings.CareerLevel2MinScale; limits.maxAxis = Settings.CareerLevel2MaxScale; limits.maxVolume = Settings.CareerLevel2MaxVolume; break;
                default: limits.minAxis = Settings.CareerLevel3MinScale; limits.maxAxis = Settings.CareerLevel3MaxScale; limits.maxVolume = Settings.CareerLevel3MaxVolume; break;
            }
            // The career minimum is forced inside the global scale range and the maximum is capped
            // at the global maximum. If max ends up below min it is raised to min, so the range is
            // never inverted.
            limits.minAxis = Mathf.Clamp(limits.minAxis, Settings.MinScale, Settings.MaxScale);
            limits.maxAxis = Mathf.Min(Settings.MaxScale, limits.maxAxis);
            if (limits.maxAxis < limits.minAxis) limits.maxAxis = limits.minAxis;
            return true;
        }

        /// <summary>
        /// Limits one axis to [min, max] but never forces an out-of-range axis back in. An axis
        /// outside the range may only move toward it. With min 0.5, max 2 and before 0.3: desired
        /// 0.2 stays 0.3, desired 0.4 passes, and desired 3 becomes 2.
        /// </summary>
        private static float LimitCareerAxis(float before, float desired, float min, float max)
        {
            if (Mathf.Approximately(before, desired)) return desired;
            if (before < min) return desired < before ? before : Mathf.Min(desired, max);
            if (before > max) return desired > before ? before : Mathf.Max(desired, min);
            return Mathf.Clamp(desired, min, max);
        }

        /// <summary>
        /// Adjusts scaleX/Y/Z in place and returns false only when the change is reverted. Target
        /// is read again after each set of writes, so comparing it to the earlier copy shows
        /// whether a limit changed the request.
        /// </summary>
        private bool ValidateScaleChange(Vector3 before, string preferredAxis)
        {
            // An unchanged request is accepted without touching limitWarning.
            if ((Target - before).sqrMagnitude < 1e-10f) return true;
            // Clears the old warning so a limit that no longer applies stops showing.
            limitWarning = "";
            // A restricted part reverts every axis and its last value to before and rejects the
            // change.
            if (!string.IsNullOrEmpty(restrictedReason))
            {
                scaleX = before.x; scaleY = before.y; scaleZ = before.z;
                lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
                limitWarning = "Restricted: " + restrictedReason;
                WarnOnce(limitWarning);
                return false;
            }
            // Without growth, each axis is capped at max(1, before). A part already above 1x may
            // stay there but not grow, and one below 1x may rise only to 1. For example, before
            // 1.5 and requested 2 gives 1.5.
            if (exponentScaler != null && !exponentScaler.AllowGrow)
            {
                Vector3 desiredGrowthScale = Target;
                scaleX = Mathf.Min(scaleX, Mathf.Max(1f, before.x));
                scaleY = Mathf.Min(scaleY, Mathf.Max(1f, before.y));
                scaleZ = Mathf.Min(scaleZ, Mathf.Max(1f, before.z));
                if ((desiredGrowthScale - Target).sqrMagnitude > 1e-10f)
                {
                    limitWarning = "Behavior prohibits growth above 1x";
                    WarnOnce(limitWarning);
                }
            }
            CareerScaleLimit careerLimits;
            bool hasCareer = TryGetCareerLimits(out careerLimits);
            if (hasCareer)
            {
                Vector3 desired = Target;
                // Career limits are applied per axis after the growth cap, so both rules hold.
                scaleX = LimitCareerAxis(before.x, scaleX, careerLimits.minAxis, careerLimits.maxAxis);
                scaleY = LimitCareerAxis(before.y, scaleY, careerLimits.minAxis, careerLimits.maxAxis);
                scaleZ = LimitCareerAxis(before.z, scaleZ, careerLimits.minAxis, careerLimits.maxAxis);
                // The warning is set only if career limits actually changed the request;
                // UpdateSafetyStatus logs it later.
                if ((desired - Target).sqrMagnitude > 1e-10f) limitWarning = "Limited by " + careerLimits.facility + " Career level " + careerLimits.level;
            }
            // Stretch volume is relative to BaseFactor, so the global volume multiplier is divided
            // by BaseFactor cubed. For example, a multiplier of 64 with BaseFactor 2 leaves a
            // stretch volume of 8.
            double baseVolume = Math.Pow(BaseFactor, 3);
            double massExponent = exponentScaler != null ? exponentScaler.MassExponent : 3;
            // Mass grows as volume^(exponent/3), so the mass cap becomes a volume cap of
            // MaxMassMultiplier^(3/exponent). Exponent 3 leaves it equal, and exponent 2 with
            // multiplier 8 gives about 22.6. A zero or negative exponent means no mass-based cap.
            double maxMassVolume = massExponent > 0 ? Math.Pow(Settings.MaxMassMultiplier, 3 / massExponent) : double.MaxValue;
            double maxVolume = Math.Min(maxMassVolume, Settings.MaxVolumeMultiplier / baseVolume);
            if (hasCareer) maxVolume = Math.Min(maxVolume, careerLimits.maxVolume);
            double beforeVolume = (double)before.x * before.y * before.z;
            // A part already above the cap keeps its current volume as the cap, so it is never
            // forced to shrink.
            if (beforeVolume > maxVolume) maxVolume = beforeVolume;
            // A non-positive or NaN cap becomes 0, which the minimum-volume check below then
            // rejects.
            if (!(maxVolume > 0) || double.IsNaN(maxVolume)) maxVolume = 0;
            double desiredVolume = StretchVolumeFactor;
            // The small tolerance keeps float rounding from triggering the limit at exactly the
            // cap.
            if (desiredVolume > maxVolume * 1.00000001)
            {
                // The lowest allowed axis is the career minimum, or before if that is lower, and
                // never below Settings.MinScale.
                double minX = hasCareer ? Math.Min(before.x, careerLimits.minAxis) : Settings.MinScale;
                double minY = hasCareer ? Math.Min(before.y, careerLimits.minAxis) : Settings.MinScale;
                double minZ = hasCareer ? Math.Min(before.z, careerLimits.minAxis) : Settings.MinScale;
                minX = Math.Max(Settings.MinScale, minX); minY = Math.Max(Settings.MinScale, minY); minZ = Math.Max(Settings.MinScale, minZ);
                double minVolume = minX * minY * minZ;
                // If even the smallest allowed box exceeds the cap, the change is reverted and
                // rejected.
                if (maxVolume < minVolume)
                {
                    scaleX = before.x; scaleY = before.y; scaleZ = before.z;
                    lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
                    limitWarning = "Configured limit prevents resizing"; WarnOnce(limitWarning); return false;
                }
                bool adjusted = false;
                // When a slider axis is known, only that axis is solved: cap divided by the other
                // two axes. With cap 8 and Y = Z = 2, X becomes 2. The result is capped at the
                // career max, or before if larger, or at Settings.MaxScale.
                if (preferredAxis == "scaleX")
                {
                    double value = maxVolume / (scaleY * (double)scaleZ);
                    if (value >= minX) { scaleX = Clamp((float)Math.Min(value, hasCareer ? Math.Max(before.x, careerLimits.maxAxis) : Settings.MaxScale)); adjusted = true; }
                }
                else if (preferredAxis == "scaleY")
                {
                    double value = maxVolume / (scaleX * (double)scaleZ);
                    if (value >= minY) { scaleY = Clamp((float)Math.Min(value, hasCareer ? Math.Max(before.y, careerLimits.maxAxis) : Settings.MaxScale)); adjusted = true; }
                }
                else if (preferredAxis == "scaleZ")
                {
                    double value = maxVolume / (scaleX * (double)scaleY);
                    if (value >= minZ) { scaleZ = Clamp((float)Math.Min(value, hasCareer ? Math.Max(before.z, careerLimits.maxAxis) : Settings.MaxScale)); adjusted = true; }
                }
                // This fallback runs when no preferred axis fits, when Apply passes null, or when
                // the volume is still too big. Bisection over 48 steps finds the largest uniform
                // factor in 0..1 that fits, with each axis held at its minimum. For example,
                // (4,2,2) against a cap of 8 shrinks to about (3.17,1.59,1.59).
                if (!adjusted || StretchVolumeFactor > maxVolume * 1.000001)
                {
                    Vector3 desired = Target; double low = 0, high = 1;
                    for (int iteration = 0; iteration < 48; iteration++)
                    {
                        double mid = (low + high) * 0.5;
                        double sx = Math.Max(minX, desired.x * mid), sy = Math.Max(minY, desired.y * mid), sz = Math.Max(minZ, desired.z * mid);
                        if (sx * sy * sz <= maxVolume) low = mid; else high = mid;
                    }
                    scaleX = Clamp((float)Math.Max(minX, desired.x * low));
                    scaleY = Clamp((float)Math.Max(minY, desired.y * low));
                    scaleZ = Clamp((float)Math.Max(minZ, desired.z * low));
                }
                // Career wording is used when the career volume limit equals the effective cap,
                // meaning it was the binding one.
                limitWarning = hasCareer && careerLimits.maxVolume <= maxVolume * 1.0000001 ? "Limited by " + careerLimits.facility + " Career level " + careerLimits.level + " volume" : "Limited by maximum mass/volume multiplier";
                WarnOnce(limitWarning);
            }
            // The accepted values are saved, and the flag tells the next Apply to skip validating
            // them again.
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
            changeAlreadyValidated = true;
            return true;
        }

        /// <summary>
        /// Logs a warning only when it differs from the last one. Passing an empty string resets
        /// it, so the same warning is logged again after an OK state.
        /// </summary>
        private void WarnOnce(string warning)
        {
            if (warning == lastLoggedWarning) return;
            lastLoggedWarning = warning;
            if (!string.IsNullOrEmpty(warning)) RegisterToolbar.Log.Warning(part.name + ": " + warning);
        }

        /// <summary>
        /// Priority is restriction, then the last limit warning, then an extreme-scale check on
        /// mass and total volume, including BaseFactor.
        /// </summary>
        private void UpdateSafetyStatus()
        {
            if (!string.IsNullOrEmpty(restrictedReason)) displayScaleSafety = "Restricted: " + restrictedReason;
            else if (!string.IsNullOrEmpty(limitWarning)) displayScaleSafety = limitWarning;
            else
            {
                double mass = ExponentFactor(exponentScaler != null ? exponentScaler.MassExponent : 3);
                double volume = StretchVolumeFactor * Math.Pow(BaseFactor, 3);
                // Thresholds are symmetric. With a warn multiplier of 10, a factor of 10 or more,
                // or 0.1 or less, is flagged.
                if (mass >= Settings.WarnMassMultiplier || mass <= 1 / Settings.WarnMassMultiplier || volume >= Settings.WarnVolumeMultiplier || volume <= 1 / Settings.WarnVolumeMultiplier)
                    displayScaleSafety = "Warning: extreme scale (mass " + mass.ToString("G4", CultureInfo.InvariantCulture) + "x; volume " + volume.ToString("G4", CultureInfo.InvariantCulture) + "x)";
                else displayScaleSafety = "OK";
            }
            // "OK" clears the logged warning instead of logging it.
            if (displayScaleSafety == "OK") WarnOnce("");
            else WarnOnce(displayScaleSafety);
        }

        /// <summary>
        /// A near-zero divisor gives 1, so a ratio counts as unchanged rather than infinite.
        /// </summary>
        private static float Div(float a, float b)
        {
            return Mathf.Abs(b) < 1e-9f ? 1f : a / b;
        }

        private static int ScaledNodeSize(int originalSize, Vector3 normal, Vector3 totalScale)
        {
            // KSP compares semantic position distances against node.size, so we must
            // scale the original tier rather than only scaling the cached offset.
            return ScaleMath.NodeSizeTier(originalSize, normal.x, normal.y, normal.z, totalScale.x, totalScale.y, totalScale.z);
        }

        /// <summary>
        /// For each node not yet known, captures its native geometry by dividing by BaseFactor,
        /// then seeds the history. A record the history has already written overrides these stored
        /// values. The surface node uses the "$surface" key.
        /// </summary>
        private void InitializeNodeHistory()
        {
            foreach (AttachNode node in part.attachNodes)
            {
                if (node == null || string.IsNullOrEmpty(node.id)) continue;
                Vector3 nativePos;
                if (!prefabNodePos.TryGetValue(node.id, out nativePos))
                {
                    // For example, position (0,1.5,0) with BaseFactor 1.5 is stored natively as
                    // (0,1,0).
                    float factor = BaseFactor;
                    nativePos = node.position / factor;
                    prefabNodePos[node.id] = nativePos;
                    prefabNodeOrigPos[node.id] = node.originalPosition / factor;
                    prefabNodeOrientation[node.id] = node.orientation;
                    prefabNodeSize[node.id] = node.size;
                }
                Vector3 storedOrigPos = prefabNodeOrigPos[node.id];
                Vector3 storedOrientation = prefabNodeOrientation[node.id];
                int storedSize = prefabNodeSize[node.id];
                NodeGeometryHistory.Record record = nodeHistory.Seed(node.id, nativePos, storedOrigPos, storedOrientation, storedSize);
                if (record.HasWritten)
                {
                    prefabNodePos[node.id] = record.NativePosition;
                    prefabNodeOrigPos[node.id] = record.NativeOriginal;
                    prefabNodeOrientation[node.id] = record.NativeOrientation;
                    prefabNodeSize[node.id] = record.NativeSize;
                }
            }
            if (hasSrfNode && part.srfAttachNode != null)
            {
                NodeGeometryHistory.Record record = nodeHistory.Seed("$surface", prefabSrfPos, prefabSrfPos, prefabSrfOrientation, prefabSrfSize);
                if (record.HasWritten)
                {
                    prefabSrfPos = record.NativePosition;
                    prefabSrfOrientation = record.NativeOrientation;
                    prefabSrfSize = record.NativeSize;
                }
            }
        }

        /// <summary>
        /// Copies native geometry from the history's adopted record into the node tables. A null
        /// record leaves everything unchanged.
        /// </summary>
        private void AdoptExternalNode(string id, AttachNode node, float baseFactor)
        {
            NodeGeometryHistory.Record record = nodeHistory.Adopt(id, node, baseFactor);
            if (record == null) return;
            if (id == "$surface")
            {
                prefabSrfPos = record.NativePosition;
                prefabSrfOrientation = record.NativeOrientation;
                prefabSrfSize = record.NativeSize;
            }
            else
            {
                prefabNodePos[id] = record.NativePosition;
                prefabNodeOrigPos[id] = record.NativeOriginal;
                prefabNodeOrientation[id] = record.NativeOrientation;
                prefabNodeSize[id] = record.NativeSize;
            }
            ScaleDebug.Info(part, "node", "foreign native node " + id + " updated to " + ScaleDebug.Format(record.NativePosition));
        }

        /// <summary>
        /// Returns the position that attached-part movement is measured from. It is the current
        /// node position unless the node is foreign and has a written record. Then it is the last
        /// written position, but only if the node still sits where native × base predicts.
        /// </summary>
        private Vector3 PreviousNodeAnchor(string id, AttachNode node, float baseFactor, bool foreign)
        {
            NodeGeometryHistory.Record record = nodeHistory.Find(id);
            if (!foreign || record == null || !record.HasWritten) return node.position;
            Vector3 expected = record.NativePosition * baseFactor;
            // If B9 changed the base, the current geometry is the new baseline.
            // The old record still supplies the native memory for conversion.
            return NodeGeometryHistory.Near(node.position, expected) ? record.WrittenPosition : node.position;
        }
        private void Apply(bool moveNeighbours, bool moveChildren, bool fireModified = true, NodeApplyReason reason = NodeApplyReason.User)
        {
            // Ignored parts and parts without a model are never rescaled.
            if (IsIgnoredPart || model == null) return;
            // This catches changes that bypass the slider event callbacks (for example, future
            // keyboard or script-driven edits). Re-entry is guarded by changeAlreadyValidated.
            if (!changeAlreadyValidated && initialized && (Target - lastAcceptedScale).sqrMagnitude > 1e-10f)
                ValidateScaleChange(lastAcceptedScale, null);
            // Cleared every time, so each validation covers only one Apply.
            changeAlreadyValidated = false;

            float factor = BaseFactor;
            Vector3 oldScale = CurrentScale();
            Vector3 newScale = Target;
            // Any real scale change in the editor after initialization switches the preset label
            // to "Custom".
            if (HighLogic.LoadedSceneIsEditor && initialized && (newScale - oldScale).sqrMagnitude > 1e-10f)
                SetPresetDisplay("Custom");
            Vector3 totalScale = newScale * factor;
            // A foreign apply at unit stretch with no face morph leaves nodes and model as other
            // code wrote them, and only records the positions.
            bool foreignUnity = reason == NodeApplyReason.Foreign && (newScale - Vector3.one).sqrMagnitude < 1e-10f && !HasFaceMorph;
            // deltaScale is the per-axis ratio of new to old stretch. It is used for
            // surface-attached children.
            Vector3 deltaScale = new Vector3(Div(newScale.x, oldScale.x), Div(newScale.y, oldScale.y), Div(newScale.z, oldScale.z));

            // Attached parts are moved only in the editor.
            bool moveAttachedParts = HighLogic.LoadedSceneIsEditor && moveNeighbours;
            if (ScaleDebug.Enabled && ((newScale - oldScale).sqrMagnitude > 1e-10f || !Mathf.Approximately(factor, lastBase)))
                ScaleDebug.Info(part, "apply", "scale " + ScaleDebug.Format(oldScale) + " -> " + ScaleDebug.Format(newScale) + "; base TweakScale=" + ScaleDebug.Format(factor) + "; volume=" + ScaleDebug.Format(StretchVolumeFactor) + "; move neighbours=" + moveNeighbours + "; move children=" + moveChildren);
            ScaleDebug.Change(part, "geometry", "stretch axes", oldScale, newScale, "TweakScale=" + ScaleDebug.Format(factor) + "; volume=" + ScaleDebug.Format(StretchVolumeFactor));
            Vector3 parentAdjustment = Vector3.zero;
            // Adjustments are collected first and applied after all geometry and face morph
            // changes.
            List<KeyValuePair<Part, Vector3>> childAdjustments = new List<KeyValuePair<Part, Vector3>>();

            foreach (AttachNode node in part.attachNodes)
            {
                if (node == null || string.IsNullOrEmpty(node.id)) continue;
                // Nodes added after initialization get their native geometry captured here, in the
                // same way as InitializeNodeHistory.
                if (!prefabNodePos.TryGetValue(node.id, out Vector3 nativePos))
                {
                    prefabNodePos[node.id] = node.position / factor;
                    prefabNodeOrigPos[node.id] = node.originalPosition / factor;
                    prefabNodeOrientation[node.id] = node.orientation;
                    prefabNodeSize[node.id] = node.size;
                    nativePos = prefabNodePos[node.id];
                }
                nodeHistory.Seed(node.id, nativePos, prefabNodeOrigPos[node.id], prefabNodeOrientation[node.id], prefabNodeSize[node.id]);
                // A node is foreign when the reason is Foreign and the history shows this module
                // did not write its current state.
                bool foreign = reason == NodeApplyReason.Foreign && !nodeHistory.WasWritten(node.id, node);
                // The anchor is taken before adoption, so the delta is measured from where
                // attached parts currently sit.
                Vector3 anchor = PreviousNodeAnchor(node.id, node, factor, foreign);
                // Nodes listed in b9ConfiguredStackNodes are never adopted.
                if (foreign && !b9ConfiguredStackNodes.Contains(node.id)) AdoptExternalNode(node.id, node, factor);
                if (foreignUnity) { nodeHistory.RecordStretched(node.id, node.position); continue; }
                nativePos = prefabNodePos[node.id];
                Vector3 nativeOriginal = prefabNodeOrigPos[node.id];
                // For example, native (0,1,0) with Target (1,2,1) and BaseFactor 1.5 gives
                // totalScale (1.5,3,1.5) and position (0,3,0).
                Vector3 newPosition = Vector3.Scale(nativePos, totalScale);
                Vector3 oldPosition = node.position;
                Vector3 deltaPosition = newPosition - anchor;
                Vector3 oldOriginalPosition = node.originalPosition;
                int oldSize = node.size;
                node.position = newPosition;
                node.originalPosition = Vector3.Scale(nativeOriginal, totalScale);
                node.orientation = prefabNodeOrientation[node.id];
                // The size tier is recomputed from the native size and orientation each time, so
                // repeated applies do not compound.
                node.size = ScaledNodeSize(prefabNodeSize[node.id], prefabNodeOrientation[node.id], totalScale);
                nodeHistory.RecordStretched(node.id, node.position);
                ScaleDebug.Change(part, "attach node", node.id + ".position", oldPosition, node.position); ScaleDebug.Change(part, "attach node", node.id + ".originalPosition", oldOriginalPosition, node.originalPosition); ScaleDebug.Change(part, "attach node", node.id + ".size", oldSize, node.size);

                // This part moves opposite the delta to stay against its parent, while children
                // move by the delta. Deltas below 1e-12 are ignored.
                if (moveAttachedParts && node.attachedPart != null && deltaPosition.sqrMagnitude >= 1e-12f)
                {
                    if (node.attachedPart == part.parent)
                    {
                        parentAdjustment -= deltaPosition;
                    }
                    else if (moveChildren && node.attachedPart.parent == part)
                    {
                        childAdjustments.Add(new KeyValuePair<Part, Vector3>(node.attachedPart, deltaPosition));
                    }
                }
            }
            if (hasSrfNode && part.srfAttachNode != null)
            {
                AttachNode srf = part.srfAttachNode;
                nodeHistory.Seed("$surface", prefabSrfPos, prefabSrfPos, prefabSrfOrientation, prefabSrfSize);
                bool foreign = reason == NodeApplyReason.Foreign && !nodeHistory.WasWritten("$surface", srf);
                Vector3 anchor = PreviousNodeAnchor("$surface", srf, factor, foreign);
                if (foreign) AdoptExternalNode("$surface", srf, factor);
                if (foreignUnity) nodeHistory.RecordStretched("$surface", srf.position);
                else
                {
                    Vector3 newPosition = Vector3.Scale(prefabSrfPos, totalScale);
                    Vector3 oldPosition = srf.position; Vector3 oldOriginalPosition = srf.originalPosition; int oldSize = srf.size;
                    Vector3 deltaPosition = newPosition - anchor;
                    part.srfAttachNode.position = newPosition;
                    // Both surface positions come from prefabSrfPos, so originalPosition is set
                    // equal to position.
                    part.srfAttachNode.originalPosition = newPosition;
                    part.srfAttachNode.orientation = prefabSrfOrientation;
                    part.srfAttachNode.size = ScaledNodeSize(prefabSrfSize, prefabSrfOrientation, totalScale);
                    nodeHistory.RecordStretched("$surface", srf.position);
                    ScaleDebug.Change(part, "attach node", "surface.position", oldPosition, part.srfAttachNode.position); ScaleDebug.Change(part, "attach node", "surface.originalPosition", oldOriginalPosition, part.srfAttachNode.originalPosition); ScaleDebug.Change(part, "attach node", "surface.size", oldSize, part.srfAttachNode.size);
                    // The surface node can only push this part away from its parent; children are
                    // handled below.
                    if (moveAttachedParts && part.parent != null && part.srfAttachNode.attachedPart == part.parent)
                    {
                        parentAdjustment -= deltaPosition;
                    }
                }
            }

            // Lateral/surface parts are cached against this part's Unity transform. When
            // this part is resized in the editor, those child attachment points move with
            // it. Compensate them explicitly.
            if (moveAttachedParts && moveChildren && !foreignUnity)
            {
                foreach (Part child in part.children)
                {
                    if (child == null || child.srfAttachNode == null || child.srfAttachNode.attachedPart != part) continue;
                    // Each child's surface attach point is converted into this part's local space
                    // and scaled by deltaScale, and the difference becomes the correction. For
                    // example, local (1,0,0) with an x ratio of 2 gives (1,0,0).
                    Vector3 childWorldSrfPosition = child.transform.TransformPoint(child.srfAttachNode.position);
                    Vector3 childLocalSrfPosition = part.transform.InverseTransformPoint(childWorldSrfPosition);
                    Vector3 correction = Vector3.Scale(childLocalSrfPosition, deltaScale) - childLocalSrfPosition;
                    if (correction.sqrMagnitude > 1e-12f) childAdjustments.Add(new KeyValuePair<Part, Vector3>(child, correction));
                }
            }

            Vector3 oldModelScale = model.localScale;
            // Model scale is the prefab scale times totalScale; it is skipped for foreign unity
            // applies.
            if (!foreignUnity) model.localScale = Vector3.Scale(prefabModelScale, totalScale);
            ScaleDebug.Change(part, "geometry", "model.localScale", oldModelScale, model.localScale, "prefab=" + ScaleDebug.Format(prefabModelScale));
            // The next Apply compares Target with this value to spot unvalidated changes.
            lastAcceptedScale = Target;
            if (visualEffects != null) visualEffects.Apply(newScale);
            // Helpers receive the new volume before resources are rescaled. B9 then reconciles its
            // managed capacities, and a change there refreshes the display.
            if (b9Support != null) b9Support.ApplyBaseVolumes(part, StretchVolumeFactor, HighLogic.LoadedSceneIsEditor);
            if (mftVolumeSupport != null && mftVolumeSupport.Apply(part, StretchVolumeFactor, Math.Pow(BaseFactor, 3), HighLogic.LoadedSceneIsEditor)) resourceDisplayDirty = true;
            ApplyResourceScaling(false);
            if (b9Support != null && b9Support.ReconcileManagedCapacities(part))
            {
                resourceDisplayDirty = true;
                if (HighLogic.LoadedSceneIsEditor && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
            }
            if (ScaleDebug.Enabled && ((newScale - oldScale).sqrMagnitude > 1e-10f || !Mathf.Approximately(factor, lastBase)))
            {
                float nativeMass = NativeDryMass(part.mass);
                double targetMass = ScaledDryMassTarget(nativeMass, ModifierStagingSituation.DEFAULT);
                double nativeCost = BaseDryCost(0f);
                double targetCost = (nativeCost + TweakScaleCostAdjustment((float)nativeCost, ModifierStagingSituation.DEFAULT)) * ExponentFactor(exponentScaler != null ? exponentScaler.CostExponent : 3d);
                ScaleDebug.Info(part, "mass", "prefab=" + ScaleDebug.Format(nativeMass) + "; live Part.mass=" + ScaleDebug.Format(part.mass) + "; target=" + ScaleDebug.Format(targetMass) + "; exponent=" + ScaleDebug.Format(exponentScaler != null ? exponentScaler.MassExponent : 3d));
                ScaleDebug.Info(part, "cost", "prefab dry cost=" + ScaleDebug.Format(nativeCost) + "; target=" + ScaleDebug.Format(targetCost) + "; exponent=" + ScaleDebug.Format(exponentScaler != null ? exponentScaler.CostExponent : 3d));
            }

            bool crewScaleChanged = false;
            // Display values are recomputed here only when an exponent scaler exists, after
            // exponent and crew scaling are applied.
            if (exponentScaler != null)
            {
                exponentScaler.Apply(scaleX, scaleY, scaleZ);
                if (crewCapacityScaling != null) crewScaleChanged = crewCapacityScaling.Apply(scaleX, scaleY, scaleZ);
                UpdateCalculatedValues();
            }

            // Docking ports receive the full scale, including BaseFactor.
            if (dockingPorts != null) dockingPorts.Apply(Target * BaseFactor, b9Support != null);
            if (faceMorph != null && faceMorph.Valid)
            {
                // Node positions are saved before the face morph, so its shifts become extra
                // parent and child adjustments, the same as stretch deltas.
                Dictionary<AttachNode, Vector3> beforeFaceMorph = new Dictionary<AttachNode, Vector3>();
                if (moveAttachedParts)
                {
                    foreach (AttachNode node in part.attachNodes) if (node != null) beforeFaceMorph[node] = node.position;
                    if (part.srfAttachNode != null) beforeFaceMorph[part.srfAttachNode] = part.srfAttachNode.position;
                }
                // Nodes are rebased before the morph is applied to the bottom and top faces.
                faceMorph.RebaseNodes();
                faceMorph.Apply(GetMorphFace(0), GetMorphFace(1), false);
                if (moveAttachedParts)
                    foreach (KeyValuePair<AttachNode, Vector3> item in beforeFaceMorph)
                    {
                        if (item.Key == null || item.Key.attachedPart == null) continue;
                        Vector3 correction = item.Key.position - item.Value;
                        if (correction.sqrMagnitude < 1e-12f) continue;
                        if (item.Key.attachedPart == part.parent) parentAdjustment -= correction;
                        else if (moveChildren && item.Key.attachedPart.parent == part) childAdjustments.Add(new KeyValuePair<Part, Vector3>(item.Key.attachedPart, correction));
                    }
            }
            // Recorded after every write, including the face morph, so the next foreign check
            // compares against the final positions.
            nodeHistory.RecordFinal(part);
            // Without attached-part movement, the ship-modified event fires only when crew
            // capacity changed; fireModified is not used.
            if (!moveAttachedParts)
            {
                if (crewScaleChanged) FireEditorShipModified();
                return;
            }

            if (parentAdjustment.sqrMagnitude > 0f)
            {
                Vector3 oldPosition = part.transform.position;
                // parentAdjustment is in this part's local space; TransformVector converts it to
                // world space using this part's rotation and scale.
                part.transform.position += part.transform.TransformVector(parentAdjustment);
                ScaleDebug.Change(part, "position", "self world position", oldPosition, part.transform.position, "attachment move");
            }
            foreach (KeyValuePair<Part, Vector3> item in childAdjustments)
            {
                Vector3 oldPosition = item.Key.transform.position;
                // Child deltas are also local to this part, so they are converted with this part's
                // transform.
                item.Key.transform.position += part.transform.TransformVector(item.Value);
                ScaleDebug.Change(item.Key, "position", "child world position", oldPosition, item.Key.transform.position, "moved by parent " + part.name);
            }

            // The event fires when the caller asked for it or when crew capacity changed.
            if (fireModified || crewScaleChanged) FireEditorShipModified();
        }
    }
}
