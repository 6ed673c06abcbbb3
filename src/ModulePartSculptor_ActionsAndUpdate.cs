/*
 * Handles the editor actions, window lifetime and per-frame polling of the PartSculptor part
 * module. Gizmo drags, presets, reset and X/Z swap all follow one pattern: capture the old Target,
 * write clamped scaleX/Y/Z, then pass the old Target to CommitChange. Update watches B9 and
 * fuel-switch signatures and marks a change as pending, then handles it on a later frame. It also
 * runs staggered timers for capacity, volume, geometry and resource checks, with flight scenes
 * returning before the editor-only work. When a part is stack-attached in the editor, it can match
 * node sizes and fit the attached face to the parent's face, projected through world space.
 */
using System;
using UnityEngine;


namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Convenience overload that never applies the X/Z lock.
        /// </summary>
        internal void SetGizmoAxis(int axis, float value, bool temporaryLockProportions)
            => SetGizmoAxis(axis, value, temporaryLockProportions, false);

        /// <summary>
        /// The proportion lock takes precedence over the X/Z lock; the module's lockAxes field is
        /// used only when neither temporary lock is requested.
        /// </summary>
        internal void SetGizmoAxis(int axis, float value, bool temporaryLockProportions, bool temporaryLockXZ)
        {
            // Rejects any axis outside 0..2 (x, y, z) and does nothing when the gizmo is not
            // allowed on this part.
            if (!CanUseScaleGizmo || axis < 0 || axis > 2) return;
            var oldTarget = Target;
            // ScaleMath works in doubles from the current Target and returns all three axes, so a
            // locked drag can move axes other than the one dragged.
            ScaleMath.Axes updated = temporaryLockProportions
                ? ScaleMath.GizmoAxes(oldTarget.x, oldTarget.y, oldTarget.z, axis, value, true, Settings.MinScale, Settings.MaxScale)
                : temporaryLockXZ
                    ? ScaleMath.GizmoXZAxes(oldTarget.x, oldTarget.y, oldTarget.z, axis, value, Settings.MinScale, Settings.MaxScale)
                    : ScaleMath.GizmoAxes(oldTarget.x, oldTarget.y, oldTarget.z, axis, value, lockAxes, Settings.MinScale, Settings.MaxScale);
            // The double results become floats and go through SetGizmoScale, which clamps them and
            // decides whether to commit.
            SetGizmoScale(new Vector3((float)updated.X, (float)updated.Y, (float)updated.Z));
        }

        /// <summary>
        /// Writes the clamped axes unconditionally, but commits only when the resulting Target
        /// really moved.
        /// </summary>
        internal void SetGizmoScale(Vector3 target)
        {
            if (!CanUseScaleGizmo) return;
            var oldTarget = Target;
            scaleX = Clamp(target.x); scaleY = Clamp(target.y); scaleZ = Clamp(target.z);
            // A squared distance below 1e-10 (about 1e-5 in length) counts as no change; for
            // example, a drag that moves one axis by 0.000001 is not committed.
            if ((Target - oldTarget).sqrMagnitude < 1e-10f) return;
            CommitChange(oldTarget);
        }

        /// <summary>
        /// The PAW button text follows whether the shared ScaleGizmo currently belongs to this
        /// module; displayDirty forces the window to redraw the new label.
        /// </summary>
        internal void UpdateGizmoPAWLabel()
        {
            if (Events == null) return;
            var evt = Events[nameof(ToggleScalingGizmo)];
            if (evt == null) return;
            evt.guiName = ScaleGizmo.IsFor(this) ? "Hide scaling gizmo" : "Show scaling gizmo";
            if (part != null && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
        }

        /// <summary>
        /// The face-morph gizmo is hidden before the scale gizmo is toggled, so this button never
        /// leaves both open together.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Show scaling gizmo", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ToggleScalingGizmo()
        {
            if (IsIgnoredPart) return;
            FaceMorphGizmo.Hide();
            ScaleGizmo.Toggle(this);
        }

        /// <summary>
        /// Has no effect until the module is initialized or outside the editor.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Show scaled values", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ShowScaledValues()
        {
            if (!initialized || !HighLogic.LoadedSceneIsEditor) return;
            scaledValuesWindow.Toggle(part);
        }

        /// <summary>
        /// Runs every GUI pass; outside the editor it closes this module's windows and stops, and
        /// in the editor it draws the scaled-values window only once initialized.
        /// </summary>
        private void OnGUI()
        {
            if (IsIgnoredPart) return;
            if (!HighLogic.LoadedSceneIsEditor)
            {
                scaledValuesWindow.Close();
                CloseControlsWindowFor(this);
                return;
            }
            if (initialized && part != null)
                scaledValuesWindow.Draw(this);
            ScalePresetEditor.DrawFor(this);
            ScalePresetsWindow.DrawFor(this);
        }

        private void OnDisable()
        {
            // Close every window and gizmo tied to this module so that immediate-mode windows
            // do not reference destroyed part/UI objects during the next OnGUI pass.
            ScaleGizmo.HideFor(this);
            FaceMorphGizmo.HideFor(this);
            scaledValuesWindow.Close();
            CloseControlsWindowFor(this);
            ScalePresetsWindow.CloseFor(this);
        }

        /// <summary>
        /// Looks up the last preset with its stored relative flag; if it no longer exists,
        /// ApplyPreset receives null and returns at once.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Repeat preset", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void RepeatPreset() => ApplyPreset(ScalePresetRegistry.Find(lastAppliedPreset, lastAppliedRelative));

        /// <summary>
        /// This overload takes the relative flag from the registry's entry for the name, so an
        /// unknown name does nothing.
        /// </summary>
        internal void ApplyNamedPresetFromEditor(string name)
        {
            var found = ScalePresetRegistry.Find(name);
            if (found != null)
                ApplyNamedPresetFromEditor(name, found.Relative);
        }

        internal void ApplyNamedPresetFromEditor(string name, bool relative)
        {
            // Presets are refused outside the editor and whenever restrictedReason holds text.
            if (!HighLogic.LoadedSceneIsEditor || !string.IsNullOrEmpty(restrictedReason)) return;
            var preset = ScalePresetRegistry.Find(name, relative);
            if (preset == null) return;
            ApplyPreset(preset);
        }

        /// <summary>
        /// The string overload always looks the preset up as absolute.
        /// </summary>
        private void ApplyPreset(string preset) => ApplyPreset(ScalePresetRegistry.Find(preset, false));

        /// <summary>
        /// Validates the preset, remembers it for RepeatPreset, computes the requested axes from
        /// the current Target, clamps them, commits, and then sets the displayed preset name.
        /// </summary>
        private void ApplyPreset(ScalePresetDefinition definition)
        {
            if (IsIgnoredPart) return;
            if (definition == null || !ScalePresetMath.Valid(definition)) return;
            // The preset is recorded as last applied even when clamping later changes the result.
            lastAppliedPreset = definition.Name;
            lastAppliedRelative = definition.Relative;
            ScaleDebug.Info(part, "ui", "preset requested: " + definition.Name + (definition.Relative ? " [relative]" : " [absolute]"));
            var oldTarget = Target;
            var requested = ScalePresetMath.Apply(definition, oldTarget.x, oldTarget.y, oldTarget.z);
            scaleX = Clamp((float)requested.X); scaleY = Clamp((float)requested.Y); scaleZ = Clamp((float)requested.Z);
            // lastX/Y/Z are kept in step with the new scale, as in ResetScale and SwapXZ.
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
            CommitChange(oldTarget);
            // Only an absolute preset whose values survive clamping unchanged keeps its name. If
            // Clamp raises a requested 0.05 to a larger minimum, the display shows "Custom";
            // relative presets always show "Custom".
            bool exact = !definition.Relative
                && Mathf.Approximately(scaleX, (float)requested.X)
                && Mathf.Approximately(scaleY, (float)requested.Y)
                && Mathf.Approximately(scaleZ, (float)requested.Z);
            SetPresetDisplay(exact ? definition.Name : "Custom");
        }

        /// <summary>
        /// Resets to 1,1,1 and commits, then resets the preset label and repeat state on this part
        /// and on each symmetry counterpart.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Reset scale", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ResetScale()
        {
            if (IsIgnoredPart) return;
            ScaleDebug.Info(part, "ui", "reset scale requested");
            var oldTarget = Target;
            scaleX = scaleY = scaleZ = 1f;
            lastX = lastY = lastZ = 1f;
            CommitChange(oldTarget);
            scalePreset = "1x uniform"; lastAppliedPreset = "1x uniform"; lastAppliedRelative = false; RefreshPresetOptions();
            // The null check comes after CommitChange, so only the counterpart loop depends on
            // part.
            if (part == null) return;
            foreach (var counterpart in part.symmetryCounterparts)
            {
                // Counterparts that are null, lack the module or are ignored are skipped; only
                // their preset fields are changed here.
                var module = counterpart != null ? counterpart.FindModuleImplementing<ModulePartSculptor>() : null;
                if (module == null || module.IsIgnoredPart) continue;
                module.scalePreset = "1x uniform"; module.lastAppliedPreset = "1x uniform"; module.lastAppliedRelative = false;
                module.RefreshPresetOptions();
            }
        }

        /// <summary>
        /// Exchanges only X and Z; for example (2, 1, 0.5) becomes (0.5, 1, 2). Y and lastY stay
        /// untouched, and no clamp is needed because both values were already stored axes.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Swap X / Z", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void SwapXZ()
        {
            if (IsIgnoredPart) return;
            ScaleDebug.Info(part, "ui", "swap X/Z requested");
            var oldTarget = Target;
            float oldX = scaleX;
            scaleX = scaleZ;
            scaleZ = oldX;
            lastX = scaleX; lastZ = scaleZ;
            CommitChange(oldTarget);
        }

        /// <summary>
        /// Called from Update at least one frame after a new B9 signature is seen. It rebases
        /// exponent-scaled fields, rebuilds node baselines and then re-applies geometry as a
        /// foreign change.
        /// </summary>
        private void OnB9SubtypeChanged()
        {
            if (!b9SubtypeChangePending) return;
            // Clearing the pending flag first means the handler runs once per detected signature
            // change.
            b9SubtypeChangePending = false; b9ResourceRebasePending = true;
            if (exponentScaler != null) exponentScaler.RebaseExternallyChangedFields(scaleX, scaleY, scaleZ);
            RefreshB9NodeBaselines();
            resourceCheckPending = true;
            // Proportions are maintained only in the editor and only more than 30 frames after
            // geometry initialization, so a subtype switch during load is applied without them.
            bool maintainProportions = HighLogic.LoadedSceneIsEditor && Time.frameCount - geometryInitializedFrame > 30;
            Apply(maintainProportions, maintainProportions, false, NodeApplyReason.Foreign); if (HighLogic.LoadedSceneIsEditor) FireEditorShipModified();
        }
        /// <summary>
        /// Runs once per detected fuel-switch signature change. It re-applies MFT volume and then
        /// resource scaling, without rebuilding geometry.
        /// </summary>
        private void OnFuelSwitchChanged()
        {
            if (!fuelSwitchChangePending) return;
            fuelSwitchChangePending = false; fuelSwitchResourceRebasePending = true; resourceCheckPending = true;
            if (mftVolumeSupport != null)
                mftVolumeSupport.Apply(part, StretchVolumeFactor, Math.Pow(BaseFactor, 3), HighLogic.LoadedSceneIsEditor);
            ApplyResourceScaling(false);
            if (HighLogic.LoadedSceneIsEditor) FireEditorShipModified();
        }

        /// <summary>
        /// Rebuilds native (unscaled) node baselines after a B9 subtype change or on load. Each
        /// baseline is stored under a key built from the B9 signature and the node id, so each
        /// subtype keeps its own set.
        /// </summary>
        private void RefreshB9NodeBaselines(bool onLoad = false)
        {
            if (part == null || b9Support == null) return;
            // The expected node geometry is the native value times these dimensions; for example,
            // Target (2,1,1) with BaseFactor 1.5 gives (3,1.5,1.5), and a native node at y=1 is
            // expected at y=1.5.
            var basisDimensions = Target * BaseFactor;
            // True when Target differs from unit scale by more than about 1e-4 in length.
            bool morphedShape = (Target - Vector3.one).sqrMagnitude > 1e-8f;
            foreach (var node in part.attachNodes)
            {
                if (node == null || string.IsNullOrEmpty(node.id)) continue;
                // A node id not seen before gets a zero native position, with its current
                // orientation and size as the baseline.
                if (!prefabNodePos.TryGetValue(node.id, out var nativePosition))
                {
                    nativePosition = Vector3.zero;
                    prefabNodePos[node.id] = nativePosition;
                    prefabNodeOrigPos[node.id] = nativePosition;
                    prefabNodeOrientation[node.id] = node.orientation;
                    prefabNodeSize[node.id] = node.size;
                }
                var nativeOriginal = prefabNodeOrigPos[node.id];
                string key = B9NodeKey(b9Signature, node.id);
                // Nodes that B9 reports as configured take B9's position and size as their native
                // values. The node history record is updated too, so later written-node checks
                // compare against the new baseline.
                if (b9Support.TryGetConfiguredStackNode(part, node.id, out var configuredPosition, out int configuredSize))
                {
                    b9ConfiguredStackNodes.Add(node.id);
                    prefabNodePos[node.id] = configuredPosition;
                    prefabNodeOrigPos[node.id] = configuredPosition;
                    prefabNodeSize[node.id] = configuredSize;
                    var record = nodeHistory.Find(node.id);
                    if (record != null)
                    {
                        record.NativePosition = configuredPosition;
                        record.NativeOriginal = configuredPosition;
                        record.NativeSize = configuredSize;
                    }
                    // Keeps the orientation saved earlier under the same subtype key, if one
                    // exists.
                    if (b9NodeBaselines.TryGetValue(key, out var existing))
                        prefabNodeOrientation[node.id] = existing.orientation; // B9 CoMQuery does not expose orientation.
                    b9NodeBaselines[key] = new B9NodeData {
                        position = configuredPosition, original = configuredPosition,
                        orientation = prefabNodeOrientation[node.id], size = prefabNodeSize[node.id]
                    };
                    continue;
                }
                // The node is not configured by B9 in this subtype, so it leaves the configured
                // set.
                b9ConfiguredStackNodes.Remove(node.id);

                // On load, a saved baseline for this subtype is restored as-is, without any
                // comparison.
                if (onLoad && b9NodeBaselines.TryGetValue(key, out var saved))
                {
                    prefabNodePos[node.id] = saved.position;
                    prefabNodeOrigPos[node.id] = saved.original;
                    prefabNodeOrientation[node.id] = saved.orientation;
                    prefabNodeSize[node.id] = saved.size;
                    continue;
                }

                var expectedPosition = Vector3.Scale(nativePosition, basisDimensions);
                var expectedOriginal = Vector3.Scale(nativeOriginal, basisDimensions);
                int expectedSize = ScaledNodeSize(prefabNodeSize[node.id], prefabNodeOrientation[node.id], basisDimensions);
                // A node counts as changed externally only if this module did not write its
                // current state, and it sits more than 1 mm (squared 1e-6) from the expected
                // position or original, or has a different size.
                bool hasWrittenNode = nodeHistory.WasWritten(node.id, node);
                bool externalChange = !hasWrittenNode
                    && ((expectedPosition - node.position).sqrMagnitude > 1e-6f
                        || (expectedOriginal - node.originalPosition).sqrMagnitude > 1e-6f
                        || expectedSize != node.size);
                // On load with a non-unit Target, a node without a saved baseline keeps its
                // current baseline and gets no b9NodeBaselines entry in this pass.
                if (onLoad && morphedShape) continue;
                if (externalChange)
                {
                    var record = nodeHistory.Find(node.id);
                    bool writtenPosition = record != null && record.HasWritten && NodeGeometryHistory.Near(node.position, record.WrittenPosition);
                    bool writtenOriginal = record != null && record.HasWritten && NodeGeometryHistory.Near(node.originalPosition, record.WrittenOriginal);
                    bool writtenOrientation = record != null && record.HasWritten && NodeGeometryHistory.Near(node.orientation, record.WrittenOrientation);
                    bool writtenSize = record != null && record.HasWritten && node.size == record.WrittenSize;
                    prefabNodePos[node.id] = writtenPosition ? record.NativePosition : node.position / BaseFactor;
                    prefabNodeOrigPos[node.id] = writtenOriginal ? record.NativeOriginal : node.originalPosition / BaseFactor;
                    prefabNodeOrientation[node.id] = writtenOrientation ? record.NativeOrientation : node.orientation;
                    prefabNodeSize[node.id] = writtenSize ? record.NativeSize : node.size;
                }
                b9NodeBaselines[key] = new B9NodeData {
                    position = prefabNodePos[node.id], original = prefabNodeOrigPos[node.id],
                    orientation = prefabNodeOrientation[node.id], size = prefabNodeSize[node.id]
                };
            }

            // The surface node follows the same rules under the "$surface" key and stores its
            // position as both position and original.
            if (hasSrfNode && part.srfAttachNode != null)
            {
                var srf = part.srfAttachNode;
                string key = B9NodeKey(b9Signature, "$surface");
                if (onLoad && b9NodeBaselines.TryGetValue(key, out var saved))
                {
                    prefabSrfPos = saved.position; prefabSrfOrientation = saved.orientation; prefabSrfSize = saved.size;
                    return;
                }
                // Returning here is possible because the surface node is handled last.
                if (onLoad && morphedShape) return;
                var expected = Vector3.Scale(prefabSrfPos, basisDimensions);
                // Preserve one-shot follower moves without stairstepping repeated readings.
                if (!nodeHistory.WasWritten("$surface", srf) && ((expected - srf.position).sqrMagnitude > 1e-6f || ScaledNodeSize(prefabSrfSize, prefabSrfOrientation, basisDimensions) != srf.size))
                {
                    var record = nodeHistory.Find("$surface");
                    bool written = record != null && record.HasWritten;
                    prefabSrfPos = written && NodeGeometryHistory.Near(srf.position, record.WrittenPosition) ? record.NativePosition : srf.position / BaseFactor;
                    prefabSrfOrientation = written && NodeGeometryHistory.Near(srf.orientation, record.WrittenOrientation) ? record.NativeOrientation : srf.orientation;
                    prefabSrfSize = written && srf.size == record.WrittenSize ? record.NativeSize : srf.size;
                }
                b9NodeBaselines[key] = new B9NodeData {
                    position = prefabSrfPos, original = prefabSrfPos,
                    orientation = prefabSrfOrientation, size = prefabSrfSize
                };
            }
        }

        /// <summary>
        /// Per-frame driver. Ignored or uninitialized modules stop at once. Windows and gizmos are
        /// updated next, followed by signature polling and throttled checks. Flight scenes return
        /// after their own short geometry watch, and only the editor reaches the rest.
        /// </summary>
        public void Update()
        {
            if (IsIgnoredPart) return;

            if (!initialized || model == null) return;
            ScalePresetsWindow.ProcessPendingFor(this);
            ScaleGizmo.UpdateFor(this);
            FaceMorphGizmo.UpdateFor(this);

            if (b9Support != null)
            {
                string newSignature = b9Support.Signature;
                // An ordinal compare detects any change in the B9 signature. The frame stamp makes
                // the handler wait until a later frame.
                if (!string.Equals(newSignature, b9Signature, StringComparison.Ordinal))
                {
                    ScaleDebug.Change(part, "B9", "subtype", b9Signature, newSignature);
                    b9Signature = newSignature;
                    b9SubtypeChangePending = true; b9SubtypeChangedFrame = Time.frameCount; resourceCheckPending = true;
                }
                // Handling happens only once frameCount exceeds the stamp, which is the next frame
                // at the earliest.
                if (b9SubtypeChangePending && Time.frameCount > b9SubtypeChangedFrame)
                    OnB9SubtypeChanged();
            }
            if (fuelSwitchSupport != null)
            {
                string newSignature = fuelSwitchSupport.Signature;
                if (!string.Equals(newSignature, fuelSwitchSignature, StringComparison.Ordinal))
                {
                    ScaleDebug.Change(part, "fuel switch", "configuration", fuelSwitchSignature, newSignature);
                    fuelSwitchSignature = newSignature;
                    fuelSwitchChangePending = true;
                    fuelSwitchChangedFrame = Time.frameCount;
                    resourceCheckPending = true;
                }
                // Same one-frame delay as for B9 subtypes.
                if (fuelSwitchChangePending && Time.frameCount > fuelSwitchChangedFrame)
                    OnFuelSwitchChanged();
            }
            // Capacity reconciliation runs every 0.75 s plus a 0 to 0.28 s stagger from the low
            // three bits of the instance ID, and is skipped while a subtype change is pending. For
            // example, bits equal to 5 give 0.95 s.
            if (b9Support != null && !b9SubtypeChangePending && Time.realtimeSinceStartup >= nextB9CapacityRecheck)
            {
                nextB9CapacityRecheck = Time.realtimeSinceStartup + 0.75f + (part.GetInstanceID() & 7) * 0.04f;
                if (b9Support.ReconcileManagedCapacities(part))
                {
                    resourceDisplayDirty = true;
                    if (HighLogic.LoadedSceneIsEditor && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
                }
            }
            // The MFT volume check uses a 1.25 s period with the same stagger and waits while a
            // fuel-switch change is pending.
            if (mftVolumeSupport != null && !fuelSwitchChangePending && Time.realtimeSinceStartup >= nextMFTVolumeCheck)
            {
                nextMFTVolumeCheck = Time.realtimeSinceStartup + 1.25f + (part.GetInstanceID() & 7) * 0.04f;
                if (mftVolumeSupport.Apply(part, StretchVolumeFactor, Math.Pow(BaseFactor, 3), HighLogic.LoadedSceneIsEditor))
                {
                    resourceDisplayDirty = true;
                    resourceCheckPending = true;
                }
            }
            if (visualEffects != null) visualEffects.Update();

            // In flight, geometry is re-checked only during the first 120 frames after
            // initialization, at most every 8 frames.
            if (HighLogic.LoadedSceneIsFlight)
            {
                RefreshFlightResourceDisplay();

                if (Time.frameCount - geometryInitializedFrame < 120
                    && Time.frameCount >= nextGeometryCheckFrame)
                {
                    nextGeometryCheckFrame = Time.frameCount + 8;
                    // Reads as ChangedExternally OR ((non-unit Target OR face morph) AND current
                    // scale off Target), because && binds tighter than ||.
                    if (nodeHistory.ChangedExternally(part)
                        || ((Target - Vector3.one).sqrMagnitude > 1e-10f || HasFaceMorph) && (CurrentScale() - Target).sqrMagnitude > 1e-10f)
                        Apply(false, false, false, NodeApplyReason.Foreign);
                }
                // The editor-only work below never runs in flight.
                return;
            }
            if (!HighLogic.LoadedSceneIsEditor) return;
            AttachmentLoadFix.Poll();
            if (lockAxes != lastLoggedLockAxes)
            { ScaleDebug.Change(part, "ui", "Lock proportions", lastLoggedLockAxes, lockAxes); lastLoggedLockAxes = lockAxes; }
            // Keeps trying to register until both editor listeners are in place.
            if (!editorShipListenerRegistered || !editorPlacedListenerRegistered) EnsureEditorListener();
            if (resourceDisplayDirty)
            {
                resourceDisplayDirty = false;
                if (part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
            }
            // Each per-part toggle mirrors its global setting. When they differ, the field is
            // copied and its PAW item refreshed so the window shows the new value.
            if (matchNodeSizes != MatchNodeSizesGlobal)
            {
                matchNodeSizes = MatchNodeSizesGlobal;
                var control = Fields["matchNodeSizes"].uiControlEditor;
                if (control != null && control.partActionItem != null) control.partActionItem.UpdateItem();
            }
            if (matchAttachedFaces != MatchAttachedFacesGlobal)
            {
                matchAttachedFaces = MatchAttachedFacesGlobal;
                var control = Fields["matchAttachedFaces"].uiControlEditor;
                if (control != null && control.partActionItem != null) control.partActionItem.UpdateItem();
            }
            if (copyAttachedMorphSteps != CopyAttachedMorphStepsGlobal)
            {
                copyAttachedMorphSteps = CopyAttachedMorphStepsGlobal;
                var control = Fields["copyAttachedMorphSteps"].uiControlEditor;
                if (control != null && control.partActionItem != null) control.partActionItem.UpdateItem();
            }
            CheckForNewStackAttachment();
            if (scaleChildren != ScaleChildrenGlobal)
            {
                scaleChildren = ScaleChildrenGlobal;
                var control = Fields["scaleChildren"].uiControlEditor;
                if (control != null && control.partActionItem != null) control.partActionItem.UpdateItem();
            }
            // The geometry check runs every 12 to 19 frames, staggered per part by the instance
            // ID.
            if (Time.frameCount >= nextGeometryCheckFrame)
            {
                nextGeometryCheckFrame = Time.frameCount + 12 + (part.GetInstanceID() & 7);
                // A changed base factor takes the AfterTweakScale path instead of the node checks.
                if (!Mathf.Approximately(BaseFactor, lastBase))
                    AfterTweakScale();
                else
                {
                    bool external = nodeHistory.ChangedExternally(part);
                    if (external)
                    {
                        // Proportions are maintained only once more than 30 frames have passed
                        // since geometry initialization.
                        bool maintainProportions = Time.frameCount - geometryInitializedFrame > 30;
                        if (b9Support != null) RefreshB9NodeBaselines();
                        Apply(maintainProportions, maintainProportions, maintainProportions, NodeApplyReason.Foreign);
                    }
                    else
                    {
                        // Re-applies geometry when the part is scaled or face-morphed but its
                        // current scale is off Target. Otherwise the exponent, crew-capacity and
                        // docking-port scaling is refreshed every check.
                        bool changed = (Target - Vector3.one).sqrMagnitude > 1e-10f || HasFaceMorph;
                        if (changed && (CurrentScale() - Target).sqrMagnitude > 1e-10f)
                        {
                            bool maintainProportions = Time.frameCount - geometryInitializedFrame > 30;
                            Apply(maintainProportions, maintainProportions, maintainProportions, NodeApplyReason.Load);
                        }
                        else if (exponentScaler != null)
                        {
                            exponentScaler.Apply(scaleX, scaleY, scaleZ);
                            // FireEditorShipModified runs only when crew capacity actually
                            // changed.
                            if (crewCapacityScaling != null && crewCapacityScaling.Apply(scaleX, scaleY, scaleZ)) FireEditorShipModified();
                            if (dockingPorts != null) dockingPorts.Apply(Target * BaseFactor, b9Support != null);
                        }
                    }
                }
            }

            // Resources are rescaled at once when a check is pending. Otherwise they are rescaled
            // periodically, but only for parts with a dynamic provider or when the setting enables
            // checks for all parts.
            bool needsPeriodicResourceCheck = hasDynamicResourceProvider || Settings.CheckAllResourcesPeriodically;
            if (resourceCheckPending || (needsPeriodicResourceCheck && Time.realtimeSinceStartup >= nextResourceCheckTime))
            {
                resourceCheckPending = false;
                // The next periodic check is the fallback interval plus 0 to 31 steps of MIN,
                // chosen by the low five bits of the instance ID.
                nextResourceCheckTime = Time.realtimeSinceStartup + Settings.ResourceFallbackSeconds + (part.GetInstanceID() & 31) * MIN;
                ApplyResourceScaling();
            }
        }

        /// <summary>
        /// Refreshes the flight PAW only when the resource display is dirty and the window is
        /// active in the hierarchy.
        /// </summary>
        private void RefreshFlightResourceDisplay()
        {
            if (!resourceDisplayDirty
                || part == null
                || part.PartActionWindow == null
                || !part.PartActionWindow.gameObject.activeInHierarchy) return;
            // The flag is cleared before the refresh, so a refresh that throws is logged once
            // rather than retried every frame.
            resourceDisplayDirty = false;
            try
            {
                part.PartActionWindow.displayDirty = true;
                MonoUtilities.RefreshPartContextWindow(part);
            }
            catch (Exception e)
            {
                RegisterToolbar.Log.Warning("Failed to refresh flight resource display: " + e.Message);
            }
        }

        /// <summary>
        /// Proceeds only when nodeAttachWatcher.Observe reports something for the current parent.
        /// The watcher is completed when matching is off or restricted, or once nodes are found. It
        /// is told to retry while the parent module is uninitialized or no connecting nodes are
        /// found.
        /// </summary>
        private void CheckForNewStackAttachment()
        {
            if (!HighLogic.LoadedSceneIsEditor || part == null) return;
            if (!nodeAttachWatcher.Observe(part.parent)) return;
            if (!initialized) return;
            if (!MatchNodeSizesGlobal && !MatchAttachedFacesGlobal
                || !string.IsNullOrEmpty(restrictedReason))
            { nodeAttachWatcher.Complete(); return; }
            if (MatchAttachedFacesGlobal && part.parent != null)
            {
                var parentState = part.parent.FindModuleImplementing<ModulePartSculptor>();
                if (parentState != null && !parentState.initialized)
                { nodeAttachWatcher.Retry(); return; }
            }
            if (!FindConnectionNodes(part.parent, out var source, out var destination))
            { nodeAttachWatcher.Retry(); return; }
            nodeAttachWatcher.Complete();

            // When both options are enabled, the node size is matched before the face.
            if (MatchNodeSizesGlobal) MatchNewStackNodeSize(source, destination);
            if (MatchAttachedFacesGlobal) MatchNewStackFace(source, destination);
        }

        /// <summary>
        /// Scales the part so its attach-node diameter equals the parent's. For example, a 2.5
        /// target against a 1.25 original gives a multiplier of 2, which ScaleMath splits into
        /// per-axis multipliers from the source node's orientation.
        /// </summary>
        private void MatchNewStackNodeSize(AttachNode source, AttachNode destination)
        {
            float targetDiameter = (float)EffectiveNodeDiameter(part.parent, destination);
            float originalDiameter = (float)EffectiveNodeDiameter(part, source);
            // The negated comparisons also reject NaN diameters, not just zero or negative ones.
            if (!(targetDiameter > 0f) || !(originalDiameter > 0f)) return;
            double multiplier = targetDiameter / originalDiameter;
            // Ratios within 0.5% of 1 are left alone.
            if (multiplier < 1.005 && multiplier > 0.995) return;

            var applied = ScaleMath.NodeMatchMultipliers(source.orientation.x,
                source.orientation.y, source.orientation.z, targetDiameter,
                originalDiameter);
            var oldTarget = Target;
            scaleX = Clamp((float)(oldTarget.x * applied.X));
            scaleY = Clamp((float)(oldTarget.y * applied.Y));
            scaleZ = Clamp((float)(oldTarget.z * applied.Z));
            // Nothing is committed when clamping leaves Target unchanged.
            if ((Target - oldTarget).sqrMagnitude < 1e-10f) return;
            ScaleDebug.Info(part, "node match", "attached to " + part.parent.name + "; target diameter=" + ScaleDebug.Format(targetDiameter) + "; original diameter=" + ScaleDebug.Format(originalDiameter) + "; requested axes=" + ScaleDebug.Format(Target));
            CommitChange(oldTarget);
        }

        /// <summary>
        /// Manual face match for the editor. The result, success or failure, is posted as a
        /// 4-second screen message.
        /// </summary>
        [KSPEvent(guiActiveEditor = true, guiName = "Match face to parent now", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void MatchFaceToParentNow()
        {
            if (IsIgnoredPart) return;
            if (!HighLogic.LoadedSceneIsEditor || part == null) return;
            string message;
            if (!FindConnectionNodes(part.parent, out var source, out var destination))
                message = "No stack-node attachment to a parent";
            else
                MatchNewStackFace(source, destination, out message);
            PartSculptorScreenMessages.Post(part, "PartSculptor: " + message, 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void MatchNewStackFace(AttachNode source, AttachNode destination)
            => MatchNewStackFace(source, destination, out _);

        /// <summary>
        /// The ship-modified event fires only when a face was actually changed, not when it already
        /// matched.
        /// </summary>
        private bool MatchNewStackFace(AttachNode source, AttachNode destination, out string status)
        {
            var parentMorph = part.parent != null ? part.parent.FindModuleImplementing<ModulePartSculptor>() : null;
            bool fitted = MatchFaceFromNeighbor(parentMorph, source, destination, out status, true);
            if (fitted && status != "Attached face already matches") FireEditorShipModified();
            return fitted;
        }

        // Projects the parent's connected end face into this part's local space
        // (parent local -> world -> child local) and fits the child's matching face to it.
        private bool MatchFaceFromNeighbor(ModulePartSculptor parentMorph, AttachNode source,
            AttachNode destination, out string status, bool requireMorphedSource)
        {
            // The checks run in order and each sets its own status before returning false, so the
            // message names the first check that failed.
            status = "Face matching unavailable";
            if (parentMorph == null || !parentMorph.initialized)
            { status = "Connected part has no initialized PartSculptor module"; return false; }
            // Automatic matching passes true here, so a parent without a face morph is skipped;
            // the fallback status is kept only if no later check sets one.
            if (requireMorphedSource && !parentMorph.HasFaceMorph)
            { status = "Parent has no morphed face"; return false; }
            if (!CanUseScaleGizmo) { status = "This part cannot be edited here"; return false; }
            if (!parentMorph.EnsureFaceMorph())
            { status = "Parent geometry: " + parentMorph.FaceMorphFailure; return false; }
            if (!EnsureFaceMorph()) { status = "Child geometry: " + FaceMorphFailure; return false; }
            // The parent's face is resolved through its destination node and the child's through
            // its source node. The child's native node position anchors the fit.
            if (!parentMorph.faceMorph.TryGetEndFace(destination, out int parentFace)
                || !faceMorph.TryGetEndFace(source, out int childFace)
                || !faceMorph.TryGetNativeNodePosition(source, out var nativeConnectionPosition))
            { status = "Connection is not between compatible end-face stack nodes"; return false; }

            // Index 0 is the bottom face and 1 is the top, as the status text below also assumes.
            var parentBottom = parentMorph.GetMorphFace(0);
            var parentTop = parentMorph.GetMorphFace(1);
            var requested = new MorphPoint[4];
            // Each of the four corners goes from parent local space to world space to child local
            // space.
            for (int corner = 0; corner < 4; corner++)
            {
                var parentLocal = parentMorph.faceMorph.Corner(parentFace, corner, parentBottom, parentTop);
                var world = parentMorph.part.transform.TransformPoint(parentLocal);
                var childLocal = part.transform.InverseTransformPoint(world);
                // Corners are made relative to the child's attach node before fitting.
                var desired = childLocal - source.position;
                requested[corner] = new MorphPoint(desired.x, desired.y, desired.z);
            }
            var childBottom = GetMorphFace(0);
            var childTop = GetMorphFace(1);
            var localMin = faceMorph.Min; var localMax = faceMorph.Max;
            // Fits the child's face within its local bounds and the MaxFaceTilt limit. A failure
            // leaves the geometry untouched.
            if (!FaceAttachmentMatchCore.TryFit(requested,
                new MorphPoint(localMin.x, localMin.y, localMin.z),
                new MorphPoint(localMax.x, localMax.y, localMax.z),
                new MorphPoint(nativeConnectionPosition.x, nativeConnectionPosition.y, nativeConnectionPosition.z),
                childFace, ToMatchShape(childBottom), ToMatchShape(childTop),
                out var fitted, out double cornerError, true, Settings.MaxFaceTilt))
            {
                status = "Face shape cannot safely fit this join";
                // The status includes the corner error only when one was computed.
                if (cornerError != double.MaxValue)
                    status += " (corner error " + cornerError.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m)";
                ScaleDebug.Info(part, "face match", "skipped " + parentMorph.part.name + ": " + status);
                return false;
            }

            // The fit is computed in doubles and stored as a float MorphFace.
            var match = new MorphFace((float)fitted.Width, (float)fitted.Depth, (float)fitted.TiltX, (float)fitted.TiltZ,
                (float)fitted.OffsetX, (float)fitted.OffsetZ);
            var before = childFace == 0 ? childBottom : childTop;
            // A face that already matches returns true with a status that MatchNewStackFace
            // recognizes, so no ship-modified event fires.
            if (!MorphFacesDiffer(before, match)) { status = "Attached face already matches"; return true; }
            // Only the attached face is replaced. The final argument passes the parent part only
            // when that parent is attached to this part; otherwise it passes null.
            if (childFace == 0) childBottom = match; else childTop = match;
            // SetMorphFaces may change the requested face, so the result is read back and
            // compared. A child whose face is matched stays where it is.
            SetMorphFaces(childBottom, childTop, false, false, requireMorphedSource,
                parentMorph.part.parent == part ? parentMorph.part : null);
            // Reading back catches changes that SetMorphFaces made to the requested face.
            var after = GetMorphFace(childFace);
            if (MorphFacesDiffer(after, match))
            {
                status = "Face match rejected by size limits or symmetry";
                ScaleDebug.Info(part, "face match", status);
                return false;
            }
            status = "Attached " + (childFace == 0 ? "bottom" : "top") + " face matched";
            // A corner error over 1 mm is still accepted but reported as a closest fit.
            if (cornerError > .001) status += " (closest fit; " + cornerError.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m corner error)";
            ScaleDebug.Info(part, "face match", status + " to " + parentMorph.part.name);
            return true;
        }

        /// <summary>
        /// Copies the six face parameters, in the same order, into the shape type used by the
        /// fitter.
        /// </summary>
        private static AttachmentFaceShape ToMatchShape(MorphFace face)
            => new AttachmentFaceShape(face.Width, face.Depth, face.TiltX, face.TiltZ, face.OffsetX, face.OffsetZ);
    }
}
