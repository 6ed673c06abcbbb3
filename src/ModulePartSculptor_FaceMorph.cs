/*
 * Handles editor face morphing for a part: reading and applying numeric X/Z tilt angles on its
 * bottom and top faces, committing face pairs with limit checks, and passing changes on to
 * symmetry counterparts and stack-connected neighbours. A numeric request goes from the PAW fields
 * through ApplyNumericFaceTilt into SetMorphFaces, which clamps the faces, checks volume and
 * Career axis limits, writes the morph fields on every target and applies the geometry. When
 * linking is on, connected-face snapshots are taken before that write and replayed afterwards by
 * MatchConnectedFaces, which either maps the driver's delta through a cached side map or matches
 * the face directly. Face index 0 is bottom and 1 is top throughout, and changed faces travel as a
 * bitmask where 1 is bottom and 2 is top. EnsureFaceMorph must succeed before any geometry is
 * touched; it keeps a valid FaceMorphSupport in faceMorph, or records why it failed in
 * morphFailure and leaves the field null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Converts the stored raw tilt of face 0 (bottom) or 1 (top) into X, Z and total angles in
        /// degrees, using the face's own width and depth; ApplyNumericFaceTilt converts back with
        /// the same width, depth and unit-scale arguments, so the two directions agree.
        /// </summary>
        internal FaceTiltAngles GetFaceTiltDegrees(int face)
        {
            MorphFace current = GetMorphFace(face);
            // The morph is laid on the already stretched part, so its angle needs unit scales.
            return FaceMorphCore.GetTiltDegrees(current.Width, current.Depth,
                current.TiltX, current.TiltZ, 1, 1, 1);
        }

        /// <summary>
        /// Builds the PAW label: the total with one decimal, then signed X and Z components, where
        /// the third format section prints zero without a sign, so 3 shows as +3.0 and 0 as 0.0.
        /// Invariant culture keeps a period as the decimal mark whatever the player's locale.
        /// </summary>
        internal string GetFaceTiltDisplay(int face)
        {
            FaceTiltAngles tilt = GetFaceTiltDegrees(face);
            return tilt.Total.ToString("0.0", CultureInfo.InvariantCulture) + "° (X " +
                tilt.X.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "°, Z " +
                tilt.Z.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "°)";
        }

        /// <summary>
        /// Switching the selected face drops any typed but unapplied angles. Because the pending
        /// flag is cleared first, the load below overwrites the inputs with the new face's angles
        /// unless they already match it.
        /// </summary>
        void OnNumericTiltFaceChanged(BaseField field, object oldValue)
        {
            numericTiltPending = false;
            numericTiltStatus = "Select a face, enter X/Z angles, then Apply";
            LoadNumericTiltFromFace(true);
        }

        /// <summary>
        /// Any edit to the X or Z field only marks the request pending; nothing is applied until
        /// the Apply face tilt event runs. While pending, LoadNumericTiltFromFace skips its early
        /// return and overwrites the inputs.
        /// </summary>
        void OnNumericTiltInputChanged(BaseField field, object oldValue)
        {
            numericTiltPending = true;
            numericTiltStatus = "Pending — click Apply face tilt";
        }

        /// <summary>
        /// Asks the part action window to redraw; it does nothing when the part or its window is
        /// null, for example when the window is closed.
        /// </summary>
        void MarkNumericTiltPAWDirty()
        {
            if (part != null && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
        }

        /// <summary>
        /// Copies the selected face's current angles into the numeric input fields. Any face string
        /// other than "Bottom" reads face 1 here. When refreshPAW is set, the open float editors
        /// are also pushed to show the new values.
        /// </summary>
        void LoadNumericTiltFromFace(bool refreshPAW)
        {
            FaceTiltAngles tilt = GetFaceTiltDegrees(numericTiltFace == "Bottom" ? 0 : 1);
            float targetX = (float)tilt.X;
            float targetZ = (float)tilt.Z;
            // The early return skips the rewrite when nothing is pending and both fields already
            // match within 0.0001 degrees; an X input of 5.00005 against a face at 5.0 differs by
            // 0.00005 and is left alone.
            if (!numericTiltPending &&
                Mathf.Abs(numericTiltXDegrees - targetX) < 0.0001f &&
                Mathf.Abs(numericTiltZDegrees - targetZ) < 0.0001f) return;
            numericTiltXDegrees = targetX;
            numericTiltZDegrees = targetZ;
            numericTiltPending = false;
            if (refreshPAW)
            {
                // The reflection lookup runs once per module; the flag stops a lookup that
                // returned null from being repeated on every refresh.
                if (!updateDisplayLooked)
                {
                    updateDisplayLooked = true;
                    // The method is found by name on UIPartActionFloatEdit, whether public or not.
                    updateDisplay = typeof(UIPartActionFloatEdit).GetMethod(
                        "UpdateDisplay",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                try
                {
                    // Field refresh is attempted only when the reflected method exists. A failure
                    // is logged as a warning and not rethrown, so the values already written to
                    // the fields stand.
                    if (updateDisplay != null)
                    {
                        RefreshField("numericTiltXDegrees", numericTiltXDegrees);
                        RefreshField("numericTiltZDegrees", numericTiltZDegrees);
                    }
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("Numeric tilt PAW refresh failed: " + ex.Message);
                }
                // The window is marked dirty whether or not the field refresh worked.
                MarkNumericTiltPAWDirty();
            }
        }

        /// <summary>
        /// Editor button that converts the entered X/Z degrees for the selected face into raw tilt
        /// and commits it through SetMorphFaces with linking, editor notification and symmetry all
        /// on. It then reads the face back, because SetMorphFaces can reject a change without
        /// reporting it. Each failure path sets the status text and posts an on-screen message.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Apply face tilt",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ApplyNumericFaceTilt()
        {
            // Ignored parts return here with no message at all.
            if (IsIgnoredPart) return;
            // Short-circuit evaluation means EnsureFaceMorph runs only when the gizmo is usable.
            // The message prefers the recorded morphFailure and falls back to the generic
            // selection reason.
            if (!CanUseScaleGizmo || !EnsureFaceMorph())
            {
                NumericTiltError("Face morph unavailable: " +
                    (!string.IsNullOrEmpty(morphFailure) ? morphFailure : MorphSelectionFailure));
                return;
            }

            // Here "Bottom" maps to 0, "Top" to 1, and any other string to -1, which is reported
            // as an error below.
            int face = numericTiltFace == "Bottom" ? 0 :
                numericTiltFace == "Top" ? 1 : -1;
            if (face < 0)
            {
                NumericTiltError("Select Top or Bottom face");
                return;
            }
            MorphFace currentFace = GetMorphFace(face);
            double rawTiltX, rawTiltZ;
            // Degrees are converted to raw tilt using the face size alone, as GetFaceTiltDegrees
            // reads it. A result past MaxFaceTilt, or one from unusable dimensions, fails.
            if (!FaceMorphCore.TryTiltFromDegrees(currentFace.Width, currentFace.Depth,
                1, 1, 1, numericTiltXDegrees, numericTiltZDegrees,
                Settings.MaxFaceTilt, out rawTiltX, out rawTiltZ))
            {
                NumericTiltError("Angle exceeds maxFaceTilt or has invalid face dimensions");
                return;
            }
            // Only the tilt components are replaced. Width, depth and offsets are taken from the
            // current face.
            MorphFace target = currentFace;
            target.TiltX = (float)rawTiltX;
            target.TiltZ = (float)rawTiltZ;
            // If no component moves by more than 0.00001, nothing is applied. The inputs are
            // reloaded so the typed values snap to what the face actually holds.
            if (!MorphFacesDiffer(currentFace, target))
            {
                numericTiltStatus = "Face already has those X/Z angles";
                numericTiltPending = false;
                LoadNumericTiltFromFace(true);
                MarkNumericTiltPAWDirty();
                return;
            }

            // The undo state is recorded only once a real change is about to be made, so an undo
            // step holds the face as it was before the tilt.
            EditorUndoSupport.RecordBeforeChange();
            // SetMorphFaces always takes both faces, so the face that is not being edited is
            // passed through with its current values.
            MorphFace bottom = face == 0 ? target : GetMorphFace(0);
            MorphFace top = face == 1 ? target : GetMorphFace(1);
            SetMorphFaces(bottom, top, true, true, true, null);
            // SetMorphFaces returns without a result when a limit check fails, and clamping can
            // also alter the request. Comparing the stored face with the target is therefore the
            // only way to detect either outcome.
            if (MorphFacesDiffer(GetMorphFace(face), target))
            {
                NumericTiltError("Change rejected by morph, volume or Career limits");
                return;
            }
            numericTiltPending = false;
            // The inputs are reloaded from the stored face, so the status below reports the angles
            // that were actually applied.
            LoadNumericTiltFromFace(true);
            numericTiltStatus = "Applied " + (face == 0 ? "Bottom" : "Top") +
                " face: X " + numericTiltXDegrees.ToString("0.##", CultureInfo.InvariantCulture) +
                "°, Z " + numericTiltZDegrees.ToString("0.##", CultureInfo.InvariantCulture) + "°";
            MarkNumericTiltPAWDirty();
        }

        /// <summary>
        /// Shows a failure reason both in the PAW status field and as an upper-left screen message
        /// tagged with the "NumericTiltError" identifier.
        /// </summary>
        void NumericTiltError(string reason)
        {
            numericTiltStatus = reason;
            MarkNumericTiltPAWDirty();
            PartSculptorScreenMessages.Post(part, "PartSculptor: " + reason,
                Settings.screenMessageTime, ScreenMessageStyle.UPPER_LEFT,
                "NumericTiltError");
        }

        /// <summary>
        /// Returns whether this part can be face-morphed, building FaceMorphSupport on the first
        /// successful call. Failures found in the module scan do not create anything, so they are
        /// checked again on every call.
        /// </summary>
        internal bool EnsureFaceMorph()
        {
            if (IsIgnoredPart) return false;
            // Once built, the support object is reused and only its Valid flag is reported.
            if (faceMorph != null) return faceMorph.Valid;
            if (part == null || model == null)
            {
                morphFailure = "Part is missing a model transform";
                return false;
            }
            // Scans the part's other modules. Each B9 module is judged by the compatibility check,
            // and the first incompatible one fails. Any other module whose name contains "Robotic"
            // or "B9DisableTransform", in any letter case, also fails.
            if (part.Modules != null)
            {
                foreach (PartModule pm in part.Modules)
                {
                    if (pm == null || pm == this) continue;
                    // moduleName can be null, so the type name is used for the name test in that
                    // case.
                    string name = pm.moduleName ?? pm.GetType().Name;
                    if (B9FaceMorphCompatibility.IsB9(pm))
                    {
                        string b9Reason;
                        // A compatible B9 module is skipped here and is never tested against the
                        // name patterns below.
                        if (B9FaceMorphCompatibility.AllowsFaceMorph(part, pm, out b9Reason)) continue;
                        morphFailure = "B9 switcher incompatible with face morph: " + b9Reason;
                        return false;
                    }
                    if (name.IndexOf("Robotic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("B9DisableTransform", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        morphFailure = "Robotic / transform-switching geometry unsupported: " + name;
                        return false;
                    }
                }
            }
            // The support object is built from the part and its model transform, and its Valid
            // flag decides whether it is kept.
            faceMorph = new FaceMorphSupport(part, model);
            if (faceMorph.Valid)
            {
                morphFailure = "";
                return true;
            }
            // An invalid support object is disposed and the field set back to null, so a later
            // call tries to build it again.
            morphFailure = faceMorph.Error;
            faceMorph.Dispose();
            faceMorph = null;
            return false;
        }

        /// <summary>
        /// Commits a bottom/top face pair to this part and, when updateSymmetry is set, to every
        /// symmetry counterpart, after clamping and limit checks. Every failed check returns with
        /// nothing changed and no message, so callers detect rejection by reading the faces back.
        /// updateConnectedFaces drives the linked neighbour updates, notifyEditor fires the
        /// ship-modified event, and stationaryConnectedChild reaches Apply only for this part.
        /// </summary>
        internal void SetMorphFaces(MorphFace bottom, MorphFace top, bool updateConnectedFaces = true,
            bool notifyEditor = true, bool updateSymmetry = true, Part stationaryConnectedChild = null)
        {
            if (!CanUseScaleGizmo) return;

            bottom = FaceMorphMath.Clamp(bottom);
            top = FaceMorphMath.Clamp(top);
            CareerScaleLimit careerLimits;
            bool hasCareerLimits = TryGetCareerLimits(out careerLimits);
            // Requested volume is the product of the three scales and the pair's volume factor;
            // scales 2, 1, 1 with a factor of 1.5 give 3.
            double requestedVolume = (double)scaleX * scaleY * scaleZ * FaceMorphMath.VolumeFactor(bottom, top);
            // The reachable maximum divides MaxVolumeMultiplier by BaseFactor cubed, and the 1e-8
            // floor keeps the divisor away from zero; a multiplier of 8 with BaseFactor 2 gives 1.
            double reachableMaximumVolume = Settings.MaxVolumeMultiplier /
                Math.Max(1e-8, Math.Pow(BaseFactor, 3));
            // A Career limit can only lower the maximum, never raise it.
            double maximumVolume = hasCareerLimits ?
                Math.Min(reachableMaximumVolume, careerLimits.maxVolume) : reachableMaximumVolume;
            // A pre-existing extreme part may already be outside the current Career maximum.
            // Allow only downward movement in that case; never permit further enlargement.
            if (requestedVolume > maximumVolume * 1.000001 &&
                requestedVolume > StretchVolumeFactor * 1.000001)
            {
                // For example, with a maximum of 4 and a StretchVolumeFactor of 6, a request of 5
                // is allowed because it is below the current value, while 7 exceeds both and is
                // rejected. The 1.000001 factor lets a request landing exactly on a limit through
                // despite rounding.
                return;
            }
            // Under Career limits each face's scaled width and depth are checked on their own. A
            // value over maxAxis is rejected only if it also grows compared with that face now.
            // With scaleX 2, maxAxis 3 and a current width of 1.6 (3.2), a width of 1.7 (3.4) is
            // rejected, while 1.55 (3.1) is allowed because it shrinks.
            if (hasCareerLimits)
            {
                MorphFace[] requestedFaces = { bottom, top };
                // The loop index doubles as the morph face index, because the array is ordered
                // bottom then top.
                for (int face = 0; face < requestedFaces.Length; face++)
                {
                    MorphFace requestedFace = requestedFaces[face];
                    double nextWidth = scaleX * requestedFace.Width;
                    double nextDepth = scaleZ * requestedFace.Depth;
                    if ((nextWidth > careerLimits.maxAxis && nextWidth > scaleX * GetMorphFace(face).Width) ||
                        (nextDepth > careerLimits.maxAxis && nextDepth > scaleZ * GetMorphFace(face).Depth))
                    {
                        return;
                    }
                }
            }

            // EnsureFaceMorph runs only after the cheap limit checks have passed.
            if (!EnsureFaceMorph()) return;
            List<ModulePartSculptor> targets = new List<ModulePartSculptor> { this };
            // If any counterpart lacks the module or cannot morph, the whole call returns before
            // any part is changed, so symmetry sets never end up half-updated.
            if (updateSymmetry)
            {
                foreach (Part counterpart in part.symmetryCounterparts)
                {
                    ModulePartSculptor target = counterpart != null ?
                        counterpart.FindModuleImplementing<ModulePartSculptor>() : null;
                    if (target == null || !target.EnsureFaceMorph()) return;
                    targets.Add(target);
                }
            }

            List<int> changedFaceTargets = new List<int>(targets.Count);
            List<List<ConnectedFaceSnapshot>> mirroredConnectionTargets =
                new List<List<ConnectedFaceSnapshot>>(targets.Count);
            // Each target gets a bitmask of the faces that actually change; if only the top
            // differs it is 2. Snapshots are taken before the write, and only in copy-steps mode,
            // in the editor, and when something changes, because MirrorFaceStepFromNeighbor needs
            // the state before the morph.
            foreach (ModulePartSculptor target in targets)
            {
                int changedFaces = (MorphFacesDiffer(target.GetMorphFace(0), bottom) ? 1 : 0) |
                    (MorphFacesDiffer(target.GetMorphFace(1), top) ? 2 : 0);
                changedFaceTargets.Add(changedFaces);
                mirroredConnectionTargets.Add(updateConnectedFaces && CopyAttachedMorphStepsGlobal &&
                    HighLogic.LoadedSceneIsEditor && changedFaces != 0 ?
                    target.CaptureConnectedFaceSnapshots(changedFaces) : null);
            }
            // Every target receives the same bottom and top values, then has its geometry, node
            // history, preset label, switcher volumes, resources, exponent scaling and calculated
            // values refreshed.
            foreach (ModulePartSculptor target in targets)
            {
            target.morphBottomX = bottom.Width;
            target.morphBottomZ = bottom.Depth;
            target.morphBottomTiltX = bottom.TiltX;
            target.morphBottomTiltZ = bottom.TiltZ;
            target.morphBottomOffsetX = bottom.OffsetX;
            target.morphBottomOffsetZ = bottom.OffsetZ;
            target.morphTopX = top.Width;
            target.morphTopZ = top.Depth;
            target.morphTopTiltX = top.TiltX;
            target.morphTopTiltZ = top.TiltZ;
            target.morphTopOffsetX = top.OffsetX;
            target.morphTopOffsetZ = top.OffsetZ;
                // Only this part passes the stationary child to Apply; counterparts get null.
                target.faceMorph.Apply(bottom, top, true,
                    target == this ? stationaryConnectedChild : null);
                target.nodeHistory.RecordFinal(target.part);
                target.SetPresetDisplay("Custom");
                if (target.b9Support != null)
                {
                    // Switcher fields must follow the morph so the base volumes stay consistent.
                    target.b9Support.ApplyBaseVolumes(target.part, target.StretchVolumeFactor, true);
                }
                target.ApplyResourceScaling(false);
                if (target.exponentScaler != null) target.exponentScaler.Apply(target.scaleX, target.scaleY, target.scaleZ);
                target.UpdateCalculatedValues();
            }

            if (updateConnectedFaces && (MatchAttachedFacesGlobal || CopyAttachedMorphStepsGlobal))
            {
                // Link only the editor's reciprocal stack joints; arbitrary surface contacts at an end are not
                // mechanical stack connections and must remain independent.
                if (HighLogic.LoadedSceneIsEditor)
                {
                    // One set is shared across all targets, so a neighbour updated through one
                    // target is not updated again through another.
                    HashSet<Part> mirroredUpdated = new HashSet<Part>();
                    for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
                    {
                        // Targets whose faces did not change skip neighbour linking altogether.
                        if (changedFaceTargets[targetIndex] == 0) continue;
                        targets[targetIndex].MatchConnectedFaces(changedFaceTargets[targetIndex], mirroredUpdated,
                            mirroredConnectionTargets[targetIndex]);
                    }
                }
            }
            if (notifyEditor) FireEditorShipModified();
        }

        /// <summary>
        /// Two faces count as different when any of the six components differs by more than
        /// 0.00001; a width of 1.000005 against 1 does not.
        /// </summary>
        static bool MorphFacesDiffer(MorphFace a, MorphFace b)
        {
            return Mathf.Abs(a.Width - b.Width) > 0.00001f || Mathf.Abs(a.Depth - b.Depth) > 0.00001f ||
                Mathf.Abs(a.TiltX - b.TiltX) > 0.00001f || Mathf.Abs(a.TiltZ - b.TiltZ) > 0.00001f ||
                Mathf.Abs(a.OffsetX - b.OffsetX) > 0.00001f || Mathf.Abs(a.OffsetZ - b.OffsetZ) > 0.00001f;
        }

        /// <summary>
        /// Returns the map that turns the neighbour's local side axes into this part's local side
        /// axes at a joint. A cached map is reused only while it refers to the same neighbour and
        /// node and both nodes still point at each other; otherwise it is rebuilt from the dot
        /// products of the two parts' axes. Two parts facing the same way give XFromX, ZFromZ and
        /// YFromY of 1 and cross terms of 0. A neighbour turned 180° about X gives XFromX 1, ZFromZ
        /// -1 and YFromY -1.
        /// </summary>
        ConnectedSideMap GetOrRememberConnectedSideMap(AttachNode node, Part neighbor, AttachNode neighborNode, ModulePartSculptor other)
        {
            ConnectedSideMap cached;
            if (connectedSideMaps.TryGetValue(node, out cached) && cached.Other == neighbor &&
                cached.OtherNode == neighborNode && node.attachedPart == neighbor &&
                neighborNode.attachedPart == part)
            {
                return cached;
            }
            connectedSideMaps.Remove(node);
            Vector3 ownerX = part.transform.right, ownerY = part.transform.up, ownerZ = part.transform.forward;
            Vector3 otherX = neighbor.transform.right, otherY = neighbor.transform.up, otherZ = neighbor.transform.forward;
            // Directional map from the OTHER part's local sides into THIS part's local sides. Axis occupancy is
            // enough to distinguish side-by-side, same-side, and opposite-side stacking semantics.
            ConnectedSideMap sideMap = new ConnectedSideMap
            {
                Other = neighbor,
                OtherNode = neighborNode,
                XFromX = Vector3.Dot(otherX, ownerX),
                XFromZ = Vector3.Dot(otherX, ownerZ),
                ZFromX = Vector3.Dot(otherZ, ownerX),
                ZFromZ = Vector3.Dot(otherZ, ownerZ),
                YFromY = Vector3.Dot(otherY, ownerY)
            };
            // A zero step is used as a probe. When TryMapMirrored refuses the orientation, the map
            // is still returned but not cached, so it is worked out again on the next call.
            MorphStep mappedZeroStep;
            if (!FaceMorphStepCore.TryMapMirrored(new MorphStep(0, 0, 0, 0, 0, 0),
                sideMap.XFromX, sideMap.XFromZ, sideMap.ZFromX, sideMap.ZFromZ,
                sideMap.YFromY, out mappedZeroStep)) return sideMap;
            connectedSideMaps[node] = sideMap;
            if (other != null)
            {
                // The neighbour's cache gets the reverse map, with the two cross terms swapped,
                // which is the transpose of this map.
                other.connectedSideMaps[neighborNode] = new ConnectedSideMap
                {
                    Other = part,
                    OtherNode = node,
                    XFromX = sideMap.XFromX,
                    XFromZ = sideMap.ZFromX,
                    ZFromX = sideMap.XFromZ,
                    ZFromZ = sideMap.ZFromZ,
                    YFromY = sideMap.YFromY
                };
            }
            return sideMap;
        }

        static MorphStep ToMorphStep(MorphFace face)
        {
            return new MorphStep(face.Width, face.Depth, face.TiltX, face.TiltZ,
                face.OffsetX, face.OffsetZ);
        }

        /// <summary>
        /// Before a morph, records every direct parent or child stack neighbour whose joint lies on
        /// a changed end face and whose reciprocal node lies on one of its own end faces. Each
        /// record keeps the joint's world normals and anchors, both faces' morph steps and the side
        /// map, for MirrorFaceStepFromNeighbor and ApplyMirroredChildEditorRotation to use later.
        /// </summary>
        List<ConnectedFaceSnapshot> CaptureConnectedFaceSnapshots(int changedFaces)
        {
            List<ConnectedFaceSnapshot> snapshots = new List<ConnectedFaceSnapshot>();
            if (part == null || part.attachNodes == null || !EnsureFaceMorph()) return snapshots;
            foreach (AttachNode node in part.attachNodes)
            {
                Part neighbor = node != null ? node.attachedPart : null;
                // Only the direct parent or a direct child counts; other attachments at the same
                // node are skipped.
                if (neighbor == null || (neighbor != part.parent && neighbor.parent != part)) continue;
                int changedFace;
                // The bit test keeps only joints on a face that changes; with changedFaces 2 (top
                // only), a joint on face 0 tests 2 & 1 = 0 and is skipped.
                if (!faceMorph.TryGetEndFace(node, out changedFace) ||
                    (changedFaces & (1 << changedFace)) == 0) continue;
                ModulePartSculptor other = neighbor.FindModuleImplementing<ModulePartSculptor>();
                if (other == null || !other.initialized || !other.EnsureFaceMorph()) continue;
                AttachNode neighborNode = FindReciprocalStackNode(part, node, neighbor);
                int neighborFace;
                if (neighborNode == null || !other.faceMorph.TryGetEndFace(neighborNode, out neighborFace)) continue;

                ConnectedSideMap sideMap = GetOrRememberConnectedSideMap(node, neighbor, neighborNode, other);

                // Capture the complete parent-child joint before the directionally mapped relative morph begins.
                bool neighborIsChild = neighbor.parent == part;
                Part jointParent = neighborIsChild ? part : neighbor;
                Part jointChild = neighborIsChild ? neighbor : part;
                AttachNode parentNode = neighborIsChild ? node : neighborNode;
                AttachNode childNode = neighborIsChild ? neighborNode : node;
                snapshots.Add(new ConnectedFaceSnapshot
                {
                    JointParent = jointParent,
                    JointChild = jointChild,
                    ParentNode = parentNode,
                    ChildNode = childNode,
                    ParentNormalBefore = jointParent.transform.TransformDirection(parentNode.orientation),
                    ChildNormalBefore = jointChild.transform.TransformDirection(childNode.orientation),
                    ParentAnchorBefore = jointParent.transform.TransformPoint(parentNode.position),
                    ChildAnchorBefore = jointChild.transform.TransformPoint(childNode.position),
                    SourceNode = node,
                    NeighborNode = neighborNode,
                    Neighbor = neighbor,
                    SourceFace = changedFace,
                    NeighborFace = neighborFace,
                    SourceBefore = ToMorphStep(GetMorphFace(changedFace)),
                    NeighborBefore = ToMorphStep(other.GetMorphFace(neighborFace)),
                    RecipientXSourceX = sideMap.XFromX,
                    RecipientXSourceZ = sideMap.XFromZ,
                    RecipientZSourceX = sideMap.ZFromX,
                    RecipientZSourceZ = sideMap.ZFromZ,
                    RecipientYSourceY = sideMap.YFromY
                });
            }
            return snapshots;
        }

        /// <summary>
        /// After a morph, passes the change on to each direct parent or child whose joint lies on a
        /// changed face. In copy-steps mode the matching snapshot is looked up by node identity and
        /// neighbour, and the step is mirrored from it; otherwise the neighbour matches the face
        /// directly. An exception for one neighbour is logged and the loop goes on to the next.
        /// </summary>
        void MatchConnectedFaces(int changedFaces, HashSet<Part> updated, List<ConnectedFaceSnapshot> mirroredConnections)
        {
            if (part == null || part.attachNodes == null || !EnsureFaceMorph()) return;
            foreach (AttachNode node in part.attachNodes)
            {
                Part neighbor = node != null ? node.attachedPart : null;
                // Neighbours already in the shared set were updated through another target and are
                // skipped.
                if (neighbor == null || updated.Contains(neighbor)) continue;
                if (neighbor != part.parent && neighbor.parent != part) continue;
                int changedFace;
                if (!faceMorph.TryGetEndFace(node, out changedFace) || (changedFaces & (1 << changedFace)) == 0) continue;
                ModulePartSculptor other = neighbor.FindModuleImplementing<ModulePartSculptor>();
                if (other == null || !other.initialized) continue;
                AttachNode neighborNode = FindReciprocalStackNode(part, node, neighbor);
                if (neighborNode == null) continue;
                try
                {
                    string status;
                    bool changed;
                    if (CopyAttachedMorphStepsGlobal)
                    {
                        ConnectedFaceSnapshot before = null;
                        if (mirroredConnections != null)
                        {
                            foreach (ConnectedFaceSnapshot candidate in mirroredConnections)
                            {
                                if (ReferenceEquals(candidate.SourceNode, node) &&
                                    ReferenceEquals(candidate.NeighborNode, neighborNode) &&
                                    candidate.Neighbor == neighbor)
                                {
                                    before = candidate;
                                    break;
                                }
                            }
                        }
                        // Without a snapshot taken before the morph there is no delta to mirror,
                        // so this neighbour is reported as skipped.
                        if (before == null)
                        {
                            status = "Could not snapshot touching faces before the morph";
                            changed = false;
                        }
                        else changed = other.MirrorFaceStepFromNeighbor(this, before, out status);
                    }
                    else changed = other.MatchFaceFromNeighbor(this, neighborNode, node, out status, false);
                    if (changed)
                    {
                        updated.Add(neighbor);
                        ScaleDebug.Info(part, "linked face morph", neighbor.name + ": " + status);
                    }
                    else ScaleDebug.Info(part, "linked face morph", "skipped " + neighbor.name + ": " + status);
                }
                catch (Exception ex)
                {
                    RegisterToolbar.Log.Warning("Mirrored attached face failed for " + neighbor.name + ": " + ex);
                }
            }
        }

        /// <summary>
        /// Runs on the receiving part, with driver being the part that just morphed. It maps the
        /// driver's face delta since the snapshot onto this part's touching face, reshapes it for
        /// inclination, validates it and commits it. It then rotates the child subtree to follow
        /// the joint.
        /// </summary>
        bool MirrorFaceStepFromNeighbor(ModulePartSculptor driver, ConnectedFaceSnapshot before, out string status)
        {
            status = "Mirrored morph step unavailable";
            if (driver == null || before == null || !driver.initialized || !initialized ||
                !CanUseScaleGizmo || !driver.EnsureFaceMorph() || !EnsureFaceMorph())
            {
                status = "One of the connected parts cannot be morphed";
                return false;
            }
            int sourceFace, neighborFace;
            // The joint must still have the same end faces, and both nodes must still point at
            // each other; otherwise the snapshot no longer describes it.
            if (!driver.faceMorph.TryGetEndFace(before.SourceNode, out sourceFace) ||
                !faceMorph.TryGetEndFace(before.NeighborNode, out neighborFace) ||
                sourceFace != before.SourceFace || neighborFace != before.NeighborFace ||
                before.Neighbor != part || before.SourceNode.attachedPart != part ||
                before.NeighborNode.attachedPart != driver.part)
            {
                status = "Stack joint changed during the morph";
                return false;
            }

            // Map the actual driver delta, NOT mere scale ratios. Correct part orientation encodes both the
            // joint-point and same-side/opposite-side rules.
            MorphStep sourceDelta = MorphStep.Subtract(ToMorphStep(driver.GetMorphFace(sourceFace)),
                before.SourceBefore);
            MorphStep mappedDelta;
            if (!FaceMorphStepCore.TryMapMirrored(sourceDelta, before.RecipientXSourceX,
                before.RecipientXSourceZ, before.RecipientZSourceX, before.RecipientZSourceZ,
                before.RecipientYSourceY, out mappedDelta))
            {
                status = "Connected faces have an unsupported relative orientation";
                return false;
            }
            // The mapped delta is added to the neighbour face as it was before the morph, so a
            // mapped width delta of 0.2 on a neighbour width of 1.1 gives 1.3.
            MorphStep target = MorphStep.Add(before.NeighborBefore, mappedDelta);
            // Choose the target which best turns the same number of opposing faces into the source morph.
            // This keeps useful double-taper/both-face directions while avoiding real-scale direction reversal.
            MorphStep shapedTarget;
            if (!FaceMorphStepCore.TryMirrorInclinationStep(before.SourceBefore,
                ToMorphStep(driver.GetMorphFace(sourceFace)), before.NeighborBefore, target,
                1, 1, 1, 1, 1, 1,
                before.RecipientXSourceX, before.RecipientXSourceZ, before.RecipientZSourceX,
                before.RecipientZSourceZ, before.RecipientYSourceY, out shapedTarget))
            {
                status = "Cannot map connected face inclinations";
                return false;
            }
            target = shapedTarget;
            // The shaped step must pass the face-morph limits, including MaxFaceTilt, before
            // anything is written.
            if (!MorphStep.Valid(target, Settings.MaxFaceTilt))
            {
                status = "Mirrored step exceeds face morph limits";
                return false;
            }
            MorphFace targetFace = new MorphFace(
                (float)target.Width, (float)target.Depth, (float)target.TiltX, (float)target.TiltZ,
                (float)target.OffsetX, (float)target.OffsetZ);
            MorphFace targetBottom = GetMorphFace(0), targetTop = GetMorphFace(1);
            if (neighborFace == 0) targetBottom = targetFace; else targetTop = targetFace;
            // When the face already holds the mirrored step, only the child joint rotation is
            // applied, and the call still counts as a change.
            if (!MorphFacesDiffer(GetMorphFace(neighborFace), targetFace))
            {
                bool jointUpdated = ApplyMirroredChildEditorRotation(before);
                status = jointUpdated ? "Attached face already has the mirrored step; child joint updated" :
                    "Attached face already has the mirrored step";
                return true;
            }
            // Exclude only this exact parent-child joint from neighbor collision checking. Other trusses,
            // pistons and neighboring attached parts at the same end still block the mirrored deformation.
            Part stationaryConnectedChild = driver.part.parent == part ? driver.part : null;
            // Connected faces, editor notification and symmetry are all off, so this receiver does
            // not start its own round of neighbour linking or fire another editor event.
            SetMorphFaces(targetBottom, targetTop, false, false, false, stationaryConnectedChild);
            // SetMorphFaces reports nothing, so a limit rejection shows up only as the stored face
            // differing from the target.
            if (MorphFacesDiffer(GetMorphFace(neighborFace), targetFace))
            {
                status = "Mirrored step rejected by Career, volume or geometry limits";
                return false;
            }
            // The angle before rotation is captured only for the debug line below.
            FaceTiltAngles beforeRotation = GetFaceTiltDegrees(neighborFace);
            bool childRotated = ApplyMirroredChildEditorRotation(before);
            if (ScaleDebug.Enabled)
            {
                FaceTiltAngles sourceTilt = driver.GetFaceTiltDegrees(sourceFace);
                FaceTiltAngles receivedTilt = GetFaceTiltDegrees(neighborFace);
                ScaleDebug.Info(part, "mirrored face inclination", "source=" +
                    sourceTilt.Total.ToString("0.0", CultureInfo.InvariantCulture) + " deg; receiver before rotation=" +
                    beforeRotation.Total.ToString("0.0", CultureInfo.InvariantCulture) + " deg; receiver after rotation=" +
                    receivedTilt.Total.ToString("0.0", CultureInfo.InvariantCulture) + " deg; source scales=" +
                    ScaleDebug.Format(new Vector3(driver.scaleX, driver.scaleY, driver.scaleZ)) +
                    "; receiver scales=" +
                    ScaleDebug.Format(new Vector3(scaleX, scaleY, scaleZ)) + "; source face width/depth=" +
                    driver.GetMorphFace(sourceFace).Width.ToString("0.000", CultureInfo.InvariantCulture) + "/" +
                    driver.GetMorphFace(sourceFace).Depth.ToString("0.000", CultureInfo.InvariantCulture) +
                    "; receiver width/depth=" +
                    GetMorphFace(neighborFace).Width.ToString("0.000", CultureInfo.InvariantCulture) + "/" +
                    GetMorphFace(neighborFace).Depth.ToString("0.000", CultureInfo.InvariantCulture));
            }
            status = "Mirrored incremental morph on attached " + (neighborFace == 0 ? "bottom" : "top") +
                " face" + (childRotated ? "; child body rotated to follow the joint" :
                "; child joint rotation unavailable");
            return true;
        }

        /// <summary>
        /// Rotates and moves the joint's child subtree so that, after the parent's end face has
        /// tilted, the child sits on it the way it did before. It returns false if the joint is no
        /// longer the same parent-child pair, if any normal is degenerate, or if the needed
        /// correction exceeds 150 degrees.
        /// </summary>
        static bool ApplyMirroredChildEditorRotation(ConnectedFaceSnapshot before)
        {
            if (before == null || before.JointParent == null || before.JointChild == null ||
                before.ParentNode == null || before.ChildNode == null ||
                before.JointChild.parent != before.JointParent ||
                before.ParentNode.attachedPart != before.JointChild ||
                before.ChildNode.attachedPart != before.JointParent) return false;

            // Moves the whole child subtree rather than a single body, preserving multi-child assemblies
            // attached beyond the mirrored face.
            Vector3 parentNormalBefore = before.ParentNormalBefore;
            Vector3 childNormalBefore = before.ChildNormalBefore;
            Vector3 parentNormalAfter = before.JointParent.transform.TransformDirection(before.ParentNode.orientation);
            Vector3 childNormalAfter = before.JointChild.transform.TransformDirection(before.ChildNode.orientation);
            // A squared length under 1e-8 means a node orientation too close to zero to give a
            // usable direction.
            if (parentNormalBefore.sqrMagnitude < 1e-8f || childNormalBefore.sqrMagnitude < 1e-8f ||
                parentNormalAfter.sqrMagnitude < 1e-8f || childNormalAfter.sqrMagnitude < 1e-8f)
            {
                return false;
            }

            // parentAlign turns the parent's old joint normal into its new one. Applying it to the
            // child's old normal gives where that normal should now point. correction turns the
            // child's current normal onto that direction.
            Quaternion parentAlign = Quaternion.FromToRotation(parentNormalBefore, parentNormalAfter);
            Vector3 alignedChildNormalBefore = parentAlign * childNormalBefore;
            Quaternion correction = Quaternion.FromToRotation(childNormalAfter, alignedChildNormalBefore);
            if (Quaternion.Angle(Quaternion.identity, correction) > 150f) return false;

            Vector3 jointPosition = before.JointParent.transform.TransformPoint(before.ParentNode.position);
            Vector3 childPosition = before.JointChild.transform.TransformPoint(before.ChildNode.position);
            Vector3 logicalAnchorBefore = before.ChildAnchorBefore - before.ParentAnchorBefore;
            // The child's old offset from the parent anchor is turned by parentAlign and added to
            // the parent's current joint point. If the parent normal did not change, parentAlign
            // is identity and the child keeps its old offset from the joint.
            Vector3 logicalAnchorAfter = jointPosition + parentAlign * logicalAnchorBefore;
            return EditorPartMorphRotation.RotateJointSubtree(before.JointChild, correction,
                childPosition, logicalAnchorAfter);
        }

        static AttachNode FindReciprocalStackNode(Part owner, AttachNode ownerNode, Part neighbor)
        {
            // Match only a joint carrying this exact part. When several nodes of the neighbour reference this part,
            // the one closest in world position to the owner's node is chosen.
            if (owner == null || ownerNode == null || neighbor == null || neighbor.attachNodes == null) return null;
            // Distances are compared squared. Because the test is strict, the first candidate wins
            // a tie, and null is returned when no node of the neighbour refers to the owner.
            Vector3 ownerWorld = owner.transform.TransformPoint(ownerNode.position);
            AttachNode best = null;
            float bestDistance = float.MaxValue;
            foreach (AttachNode candidate in neighbor.attachNodes)
            {
                if (candidate == null || candidate.attachedPart != owner) continue;
                float distance = (neighbor.transform.TransformPoint(candidate.position) - ownerWorld).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Hides the handles if they are shown for this part; otherwise shows them when the part
        /// can morph, or logs and displays the failure reason. When CanUseScaleGizmo is false and
        /// the handles are not shown for this part, nothing happens.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Show face morph handles",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ToggleFaceMorphGizmo()
        {
            if (FaceMorphGizmo.IsFor(this)) FaceMorphGizmo.Hide();
            else if (CanUseScaleGizmo)
            {
                if (EnsureFaceMorph()) FaceMorphGizmo.Show(this);
                else
                {
                    RegisterToolbar.Log.Warning("Face morph unavailable: " + morphFailure);
                    PartSculptorScreenMessages.Post(part, "Face morph unavailable: " + morphFailure,
                        Settings.screenMessageTime, ScreenMessageStyle.UPPER_LEFT,
                        "ToggleFaceMorphGizmo");
                }
            }
        }

        /// <summary>
        /// Sends width and depth 1 with zero tilt for both faces through SetMorphFaces, so the
        /// reset goes through the same limit checks, symmetry and linked-face updates as any other
        /// change.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Reset face morph",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ResetFaceMorph()
        {
            SetMorphFaces(new MorphFace(1, 1, 0, 0), new MorphFace(1, 1, 0, 0), true, true, true);
        }

        /// <summary>
        /// True only in the editor, after initialization, with a part and model present and no
        /// restriction reason set.
        /// </summary>
        internal bool CanUseScaleGizmo
        {
            get
            {
                return initialized && part != null && model != null &&
                    string.IsNullOrEmpty(restrictedReason) && HighLogic.LoadedSceneIsEditor;
            }
        }

        /// <summary>
        /// Gives the first failing condition as text, checked in a fixed order. The last line is
        /// returned only when every listed condition passes.
        /// </summary>
        internal string MorphSelectionFailure
        {
            get
            {
                if (part == null) return "Part is unavailable";
                if (!HighLogic.LoadedSceneIsEditor) return "Editor mode is required";
                if (!initialized) return "PartSculptor has not initialized on this part";
                if (model == null) return "Part has no model transform";
                if (!string.IsNullOrEmpty(restrictedReason)) return restrictedReason;
                return "Morph gizmo is unavailable";
            }
        }

        internal Vector3 GizmoScale
        {
            get
            {
                return Target;
            }
        }

        /// <summary>
        /// Shorthand for the four-argument overload, with both trailing flags false.
        /// </summary>
        internal void SetGizmoAxis(int axis, float value)
        {
            SetGizmoAxis(axis, value, false, false);
        }
    }
}
