/*
 * Starts the sculpting module and handles editing of its three scale axes in the editor. OnStart
 * copies node, surface-node and resource baselines from the part prefab, loads settings, detects
 * other modules and wires the editor controls. OnStartFinished then builds the scaling helpers,
 * applies the saved axes once, restores any face morph and sets initialized last. An axis edit
 * runs OnAxisChanged, then CommitChange, then ValidateScaleChange; on acceptance it pushes the
 * axes to symmetry counterparts, applies each of them and can recurse into children through
 * ScaleDescendants and ScaleBy. Static state is shared by all modules: the editorModules and
 * dynamicEditorModules lists, the listener flags, and one queued ship-modified notification that
 * FireEditorShipModified sets and LateUpdate fires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        // A single editor hook flags a resource check on every module with
        // dynamic resources.
        private static void OnAnyEditorShipModified(ShipConstruct ship)
        {
            // While LateUpdate is firing its own queued notification, dispatchingShipNotification
            // is true and this handler returns without flagging anything.
            if (dispatchingShipNotification) return;
            // Only modules in dynamicEditorModules are flagged. A module that is not yet
            // initialized is skipped until OnStartFinished sets initialized.
            foreach (ModulePartSculptor module in dynamicEditorModules)
            {
                if (module != null && module.initialized)
                    module.resourceCheckPending = true;
            }
        }

        /// <summary>
        /// Outside the editor, for a null part, or for a placed part with no sculptor module or an
        /// ignored one, nothing is cleared or queued.
        /// </summary>
        private static void OnAnyEditorPartPlaced(Part placed)
        {
            if (!HighLogic.LoadedSceneIsEditor || placed == null) return;
            ModulePartSculptor child = placed.FindModuleImplementing<ModulePartSculptor>();
            if (child == null || child.IsIgnoredPart) return;
            // Drop cached side maps for the placed part and for the parent node
            // it attaches to, then queue a face match for the new attachment.
            child.connectedSideMaps.Clear();
            if (placed.parent != null)
            {
                ModulePartSculptor parent = placed.parent.FindModuleImplementing<ModulePartSculptor>();
                if (parent != null && placed.parent.attachNodes != null)
                {
                    // Only the parent's nodes whose attachedPart is the placed part lose their
                    // cached map; the parent's other nodes keep theirs.
                    foreach (AttachNode node in placed.parent.attachNodes)
                        if (node != null && node.attachedPart == placed) parent.connectedSideMaps.Remove(node);
                }
            }
            // The parent passed here is null when the placed part has none; the watcher receives
            // it either way.
            child.nodeAttachWatcher.Placed(placed.parent);
            ScaleDebug.Info(placed, "face match", "editor placement queued");
        }

        /// <summary>
        /// The registration flags are static, so each GameEvents handler is added once for all
        /// modules. Nothing is added until at least one editor module exists and the editor scene
        /// is loaded.
        /// </summary>
        private static void EnsureEditorListener()
        {
            if (editorModules.Count == 0 || !HighLogic.LoadedSceneIsEditor) return;
            if (!editorShipListenerRegistered && GameEvents.onEditorShipModified != null)
            {
                GameEvents.onEditorShipModified.Add(editorShipModifiedListener.OnShipModified);
                editorShipListenerRegistered = true;
            }
            if (!editorPlacedListenerRegistered && GameEvents.onEditorPartPlaced != null)
            {
                GameEvents.onEditorPartPlaced.Add(editorShipModifiedListener.OnPartPlaced);
                editorPlacedListenerRegistered = true;
            }
        }

        private void RegisterEditorListener()
        {
            // Being in editorModules is what lets RefreshPresetOptionsAll and EnsureEditorListener
            // see this module.
            editorModules.Add(this);
            // hasDynamicResourceProvider is computed earlier in OnStart, before this is called, so
            // the order of OnStart's steps decides whether the module joins dynamicEditorModules.
            if (hasDynamicResourceProvider || Settings.CheckAllResourcesPeriodically)
                dynamicEditorModules.Add(this);
            EnsureEditorListener();
        }

        [KSPEvent(guiActive = false, guiActiveEditor = false, active = true)]
        public void OnPartResourceChanged(BaseEventDetails details)
        {
            // While writingResources is set, resource-change events do not flag a recheck; before
            // initialization they are also ignored.
            if (!writingResources && initialized) resourceCheckPending = true;
        }

        /// <summary>
        /// Accepts only finite values above zero. For example, a maxAmount of 0, a negative value,
        /// NaN or infinity all return false.
        /// </summary>
        private static bool Valid(double n) { return n > 0 && !double.IsNaN(n) && !double.IsInfinity(n); }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Ignored parts hide every field and event and disable both the module and its
            // MonoBehaviour. OnStartFinished and LateUpdate also return early for them, so they
            // never become initialized.
            if (IsIgnoredPart)
            {
                ignoredPart = true;
                HideFields();
                // Ignored parts keep no UI and no update hooks.
                foreach (BaseField hideField in Fields) hideField.guiActive = false;
                foreach (BaseEvent hideEvent in Events) { hideEvent.guiActive = false; hideEvent.active = false; }
                isEnabled = false;
                enabled = false;
                return;
            }
            model = part.transform.Find("model");
            Part prefab = (part.partInfo != null) ? part.partInfo.partPrefab : null;
            // Without a "model" transform or a prefab, the module returns here. OnStartFinished
            // then also returns because model is null, so initialized stays false and edits are
            // never applied.
            if (model == null || prefab == null)
            {
                RegisterToolbar.Log.Warning("No 'model' transform or prefab on " + part.name + "; disabling.");
                HideFields();
                return;
            }
            Transform prefabModel = prefab.transform.Find("model");
            // Falls back to a unit scale when the prefab has no model transform.
            prefabModelScale = (prefabModel != null) ? prefabModel.localScale : Vector3.one;
            prefabNodePos.Clear();
            prefabNodeOrigPos.Clear();
            prefabNodeOrientation.Clear();
            prefabNodeSize.Clear();
            // These dictionaries hold the prefab's unscaled node data keyed by id. Nodes with a
            // null or empty id are skipped, and for a repeated id only the first node is kept.
            foreach (AttachNode node in prefab.attachNodes)
            {
                if (node != null && !string.IsNullOrEmpty(node.id) && !prefabNodePos.ContainsKey(node.id))
                {
                    prefabNodePos[node.id] = node.position;
                    prefabNodeOrigPos[node.id] = node.originalPosition;
                    prefabNodeOrientation[node.id] = node.orientation;
                    prefabNodeSize[node.id] = node.size;
                }
            }
            // Surface-node baselines are kept only when both the prefab and the live part have a
            // surface node.
            hasSrfNode = (prefab.srfAttachNode != null && part.srfAttachNode != null);
            if (hasSrfNode)
            {
                prefabSrfPos = prefab.srfAttachNode.originalPosition;
                prefabSrfOrientation = prefab.srfAttachNode.orientation;
                prefabSrfSize = prefab.srfAttachNode.size;
            }
            Settings.Load();
            ScalePresetRegistry.EnsureLoaded();
            if (ScaleDebug.Enabled)
                ScaleDebug.Info(part, "load", "axes=" + ScaleDebug.Format(Target) + "; saved resource baselines=" + savedResourceBases.Count + "; saved exponent baselines=" + savedExponentBaselines.Count + "; last resource volume=" + ScaleDebug.Format(lastAppliedResourceVolume));
            // globalInit is static: the first module to reach this seeds the four shared toggles
            // from Settings, and later modules inherit whatever the toggles hold by then.
            if (!globalInit)
            {
                globalInit = true;
                ScaleChildrenGlobal = Settings.ScaleChildrenDefault;
                MatchNodeSizesGlobal = Settings.MatchNodeSizesDefault;
                MatchAttachedFacesGlobal = Settings.MatchAttachedFacesDefault;
                CopyAttachedMorphStepsGlobal = Settings.CopyAttachedMorphStepsDefault;
            }
            // The four per-part choices follow the shared editor toggles.
            scaleChildren = ScaleChildrenGlobal;
            matchNodeSizes = MatchNodeSizesGlobal;
            matchAttachedFaces = MatchAttachedFacesGlobal;
            copyAttachedMorphSteps = CopyAttachedMorphStepsGlobal;
            // The lock settings fall back to the configured defaults only when no saved value was
            // loaded.
            if (!hasSavedLockAxes) lockAxes = Settings.LockProportionsDefault;
            if (!hasSavedLockMorphXZ) lockMorphXZ = Settings.LockMorphXZDefault;
            nodeAttachWatcher.Seed(part.parent);
            foreach (string axis in new[] { "scaleX", "scaleY", "scaleZ" })
            {
                // The editor limits and increments for each axis come from Settings. A control
                // that is not a UI_FloatEdit is left as it is.
                UI_FloatEdit f = Fields[axis].uiControlEditor as UI_FloatEdit;
                if (f != null)
                {
                    f.minValue = Settings.MinScale;
                    f.maxValue = Settings.MaxScale;
                    f.incrementLarge = Settings.IncrementLarge;
                    f.incrementSmall = Settings.IncrementSmall;
                    f.incrementSlide = Settings.IncrementSlide;
                }
            }
            // Clamp turns NaN or non-positive saved axes into 1 and clamps the rest into the
            // configured range. The last values become the baseline that OnAxisChanged measures
            // ratios against.
            scaleX = Clamp(scaleX); scaleY = Clamp(scaleY); scaleZ = Clamp(scaleZ);
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
            lastLoggedLockAxes = lockAxes;
            // Resource state is rebuilt from scratch, and resourceCheckPending is set so the first
            // resource check always runs.
            prefabResourceCapacity.Clear();
            liveResourceScale.Clear();
            resourcesInitialized = false;
            resourceCheckPending = true;
            resourceDisplayDirty = false;
            hasDynamicResourceProvider = false;
            // Only named prefab resources with a finite positive capacity are recorded; a repeated
            // name overwrites the earlier entry.
            foreach (PartResource r in prefab.Resources)
            {
                if (r != null && Valid(r.maxAmount) && !string.IsNullOrEmpty(r.resourceName))
                    prefabResourceCapacity[r.resourceName] = r.maxAmount;
            }
            // Any other module whose type name contains Switch, FuelTank or TankManager, in any
            // letter case, marks the part as having a dynamic resource provider.
            foreach (PartModule module in part.Modules)
            {
                if (module == this) continue;
                string type = module.GetType().Name;
                if (type.IndexOf("Switch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("FuelTank", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("TankManager", StringComparison.OrdinalIgnoreCase) >= 0)
                    hasDynamicResourceProvider = true;
            }
            // Create can return null, so the signature and the debug log depend on a null check.
            // The signature is kept alongside the support object.
            b9Support = B9PartSwitchSupport.Create(part, b9BaseVolumes, b9ParentVolumes,
                StretchVolumeFactor);
            b9Signature = (b9Support != null) ? b9Support.Signature : null;
            if (b9Support != null)
                ScaleDebug.Info(part, "B9", "detected B9PartSwitch; selected=" +
                    b9Support.SelectedSubtypes + "; saved resource variants=" +
                    b9ResourceBaselines.Count + "; saved node variants=" + b9NodeBaselines.Count);
            b9SubtypeChangePending = false;
            fuelSwitchSupport = FuelSwitchSupport.Create(part);
            fuelSwitchSignature = (fuelSwitchSupport != null) ? fuelSwitchSupport.Signature : null;
            fuelSwitchChangePending = false;
            fuelSwitchResourceRebasePending = false;
            if (fuelSwitchSupport != null)
                ScaleDebug.Info(part, "fuel switch", "detected " + fuelSwitchSupport.Description +
                    "; saved variant capacities=" + fuelSwitchResourceBases.Count);
            // Resource checks are staggered: (instance id & 31) gives 0 to 31 steps of MIN after
            // the fallback delay, even for a negative id.
            nextResourceCheckTime = Time.realtimeSinceStartup + Settings.ResourceFallbackSeconds +
                (part.GetInstanceID() & 31) * MIN;
            // The first geometry check comes 12 to 19 frames after start. For example, an id of -5
            // gives -5 & 7 = 3, so 15 frames.
            nextGeometryCheckFrame = Time.frameCount + 12 + (part.GetInstanceID() & 7);
            // restrictedReason stays null when no blocking module is found. A non-empty value
            // hides the editing controls below, blocks ShowPresets and makes ScaleDescendants skip
            // this part.
            restrictedReason = FindRestriction();
            FindTweakScale();
            // The volume passed on is the stretch volume times the cube of BaseFactor; for
            // example, a BaseFactor of 2 multiplies it by 8.
            mftVolumeSupport = MFTVolumeSupport.Create(part, mftNativeVolumes,
                StretchVolumeFactor * Math.Pow(BaseFactor, 3.0));
            // Check the MFT volume once more a second later.
            nextMFTVolumeCheck = Time.realtimeSinceStartup + 1.0f;
            // UI callbacks are wired only in the editor. Symmetry edits get their own handler,
            // which only syncs the last values.
            if (HighLogic.LoadedSceneIsEditor)
            {
                Fields["scaleX"].uiControlEditor.onFieldChanged = OnAxisChanged;
                Fields["scaleY"].uiControlEditor.onFieldChanged = OnAxisChanged;
                Fields["scaleZ"].uiControlEditor.onFieldChanged = OnAxisChanged;
                Fields["scaleX"].uiControlEditor.onSymmetryFieldChanged = OnSymAxisChanged;
                Fields["scaleY"].uiControlEditor.onSymmetryFieldChanged = OnSymAxisChanged;
                Fields["scaleZ"].uiControlEditor.onSymmetryFieldChanged = OnSymAxisChanged;
                Fields["scaleChildren"].OnValueModified += OnScaleChildrenModified;
                Fields["matchNodeSizes"].OnValueModified += OnMatchNodeSizesModified;
                Fields["matchAttachedFaces"].OnValueModified += OnMatchAttachedFacesModified;
                Fields["copyAttachedMorphSteps"].OnValueModified += OnCopyAttachedMorphStepsModified;
                Fields["scalePreset"].uiControlEditor.onFieldChanged = OnPresetChanged;
                Fields["numericTiltFace"].uiControlEditor.onFieldChanged = OnNumericTiltFaceChanged;
                Fields["numericTiltXDegrees"].uiControlEditor.onFieldChanged = OnNumericTiltInputChanged;
                Fields["numericTiltZDegrees"].uiControlEditor.onFieldChanged = OnNumericTiltInputChanged;
                // Called after hasDynamicResourceProvider is known, so the module joins
                // dynamicEditorModules correctly.
                RegisterEditorListener();
                RefreshPresetOptions();
                if (!string.IsNullOrEmpty(restrictedReason)) HideRestrictedControls();
            }
        }

        public override void OnStartFinished(StartState state)
        {
            base.OnStartFinished(state);
            if (IsIgnoredPart) return;
            // Returns early under the same condition that made OnStart return, so such a part
            // never becomes initialized.
            if (model == null || prefabNodePos == null) return;
            lastBase = BaseFactor;
            // The cube root turns the axes' volume factor into a linear one, for example 8 into 2.
            // The morph's volume is left out, as in every Apply of the scaler.
            exponentScaler = new PartExponentScaler(part, this, (float)Math.Pow(Math.Max(1e-12, (double)scaleX * scaleY * scaleZ), 1.0 / 3.0), BaseFactor);
            // Crew capacity scaling is created only when the exponent scaler reports a crew rule.
            if (exponentScaler.HasCrewRule) crewCapacityScaling = new CrewCapacityScaling(part, exponentScaler.CrewExponent);
            ScaleDebug.Info(part, "startup", "axes=" + ScaleDebug.Format(Target) + "; prefab mass=" +
                ScaleDebug.Format(NativeDryMass(part.mass)) + "; prefab dry cost=" + ScaleDebug.Format(BaseDryCost(0f)) +
                "; TweakScale factor=" + ScaleDebug.Format(BaseFactor) + "; dynamic resources=" + hasDynamicResourceProvider +
                "; mass exponent=" + ScaleDebug.Format(exponentScaler.MassExponent) + "; cost exponent=" + ScaleDebug.Format(exponentScaler.CostExponent));
            if (b9Support != null) RefreshB9NodeBaselines(true);
            InitializeNodeHistory();
            visualEffects = new EngineEffectScaling(part, model);
            Part prefab = part.partInfo != null ? part.partInfo.partPrefab : null;
            dockingPorts = DockingPortScaling.Create(part, prefab);
            // The loaded axes are applied to the geometry first, so a restored face morph is laid
            // over the scaled model.
            Apply(false, false, false, NodeApplyReason.Load);
            // Restore a saved face morph, or one whose morphed meshes were
            // already present on this part.
            bool preExistingMorphMeshes = FaceMorphSupport.ContainsMorphMeshes(part);
            if (HasFaceMorph || preExistingMorphMeshes)
            {
                // If EnsureFaceMorph fails, the morph is not applied and the reason in
                // morphFailure is logged.
                if (EnsureFaceMorph())
                    faceMorph.Apply(GetMorphFace(0), GetMorphFace(1), false, null);
                else RegisterToolbar.Log.Warning("Cannot restore copied face morph on " + part.name + ": " + morphFailure);
            }
            // Start the first edit history after saved/default geometry has been restored.
            nodeHistory.RecordFinal(part);
            geometryInitializedFrame = Time.frameCount;
            FaceMorphSupport.ReleaseDetachedMorphMeshes(part, copiedMorphMeshInstances);
            // lastAcceptedScale starts at the loaded axes.
            lastAcceptedScale = Target;
            // initialized is set last, so the resource and ship handlers, CommitChange's
            // counterpart loop and ScaleDescendants ignore this module until startup is done.
            initialized = true;
            UpdateCalculatedValues();
            ApplyPAWControlsVisibility();
            // In flight, a stretch volume that differs from 1 by more than 1e-6 marks the resource
            // display dirty, provided the part has at least one non-null resource; the loop stops
            // at the first one.
            if (HighLogic.LoadedSceneIsFlight && part.Resources != null &&
                Math.Abs(StretchVolumeFactor - 1.0) > 0.000001)
            {
                foreach (PartResource resource in part.Resources)
                    if (resource != null) { resourceDisplayDirty = true; break; }
            }
            // Parts with stretched or morphed geometry get a deferred attachment
            // fix in the editor.
            if (HasStretchedGeometry || HasFaceMorph)
            {
                if (HighLogic.LoadedSceneIsEditor) AttachmentLoadFix.Schedule();
            }
        }

        /// <summary>
        /// Hides editor visibility only; the flight guiActive flags are left unchanged here.
        /// </summary>
        private void HideFields()
        {
            foreach (BaseField f in Fields) f.guiActiveEditor = false;
            foreach (BaseEvent e in Events) e.guiActiveEditor = false;
        }

        // Returns a description of another module that would make geometry or node scaling unsafe, or null.
        private string FindRestriction()
        {
            // Returns the first match found, checking each module in order for wheel, docking and
            // then animation rules, each gated by its own setting. A null moduleName falls back to
            // the type name. For example, ModuleAnimateGeneric gives "Animation:
            // ModuleAnimateGeneric" when RestrictAnimatedParts is on.
            if (part == null || part.Modules == null) return null;
            foreach (PartModule m in part.Modules)
            {
                if (m == null || m == this) continue;
                string name = m.moduleName ?? m.GetType().Name;
                if (Settings.RestrictWheels &&
                    (name.StartsWith("ModuleWheel", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("KSPWheel", StringComparison.OrdinalIgnoreCase)))
                    return "Wheel module: " + name;
                if (Settings.RestrictDockingPorts &&
                    (name.IndexOf("DockingNode", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "Docking port: " + name;
                if (Settings.RestrictAnimatedParts &&
                    (name.StartsWith("ModuleAnimate", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("ModuleAnimation", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("ModuleDeployable", StringComparison.OrdinalIgnoreCase)))
                    return "Animation: " + name;
            }
            return null;
        }

        private void HideRestrictedControls()
        {
            // Hides the axis, lock and preset fields and the editing events; missing events are
            // skipped.
            if (Events["ToggleScalingGizmo"] != null) Events["ToggleScalingGizmo"].guiActiveEditor = false;
            foreach (string n in new[] { "scaleX", "scaleY", "scaleZ", "lockAxes", "scalePreset" }) Fields[n].guiActiveEditor = false;
            foreach (string eventName in new[] { "ShowPresets", "RepeatPreset", "ResetScale", "SwapXZ" })
            {
                var evt = Events[eventName];
                if (evt != null) evt.guiActiveEditor = false;
            }
            RegisterToolbar.Log.Warning("Editing disabled on " + part.name + ": " + restrictedReason);
        }

        private static float Clamp(float v)
        {
            // Non-positive and NaN inputs become 1, not MinScale. For example, 0 and -2 both give
            // 1, and a value above MaxScale gives MaxScale.
            if (float.IsNaN(v) || v <= 0f) return 1f;
            return Mathf.Clamp(v, Settings.MinScale, Settings.MaxScale);
        }

        // ----- editor UI -----

        private void OnAxisChanged(BaseField field, object oldValue)
        {
            // The control has already written the new value into the field, so this reads what the
            // user asked for before any lock logic rewrites it.
            float requested = (float)field.GetValue(this);
            ScaleDebug.Info(part, "ui", "axis edit " + field.name + " requested=" + ScaleDebug.Format(requested) +
                "; old=" + ScaleDebug.Format(oldValue) + "; lock proportions=" + lockAxes);
            Vector3 before = new Vector3(lastX, lastY, lastZ);
            if (lockAxes)
            {
                float f; float v;
                // f is the edited axis's previous value and v its new value.
                switch (field.name) { case "scaleX": f = lastX; v = scaleX; break; case "scaleY": f = lastY; v = scaleY; break; default: f = lastZ; v = scaleZ; break; }
                // A zero previous value would make the ratio undefined, and an unchanged value
                // needs no proportional edit.
                if (f > 0f && !Mathf.Approximately(f, v))
                {
                    float ratio = v / f;
                    // Reduce a proportional edit by the single largest factor that
                    // keeps every axis within its limits, so the changed axis lands
                    // on its limit while the others keep their proportion to it --
                    // rather than stopping early as soon as any axis hits its limit.
                    float up = Mathf.Max(field.name == "scaleX" ? 0f : lastX,
                                         field.name == "scaleY" ? 0f : lastY,
                                         field.name == "scaleZ" ? 0f : lastZ);
                    float down = Mathf.Min(field.name == "scaleX" ? Settings.MaxScale : lastX,
                                           field.name == "scaleY" ? Settings.MaxScale : lastY,
                                           field.name == "scaleZ" ? Settings.MaxScale : lastZ);
                    // Example with MinScale 0.1 and MaxScale 4: the last axes are (1,2,1) and X is
                    // set to 3. The ratio is 3, up is 2 so the upper bound is 4/2 = 2, and the
                    // result is (2,4,2).
                    ratio = Mathf.Clamp(ratio, Settings.MinScale / down, Settings.MaxScale / up);
                    scaleX = Clamp(lastX * ratio); scaleY = Clamp(lastY * ratio); scaleZ = Clamp(lastZ * ratio);
                }
            }
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
            // In that example the field now holds 2 but 3 was requested, so limited is true. No
            // axis is then skipped, and the X control is rewritten as well.
            bool limited = !Mathf.Approximately((float)field.GetValue(this), requested);
            CommitChange(before, limited ? null : field.name);
        }

        private void OnSymAxisChanged(BaseField field, object oldValue)
        {
            ScaleDebug.Change(part, "symmetry", field.name, oldValue, field.GetValue(this), "symmetry counterpart");
            // No commit here: the originating part's CommitChange already applies every
            // initialized counterpart.
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
        }

        private void RefreshDisplays(string skip = null)
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            // The UpdateDisplay method is looked up once by reflection and cached in
            // updateDisplay.
            if (!updateDisplayLooked)
            {
                updateDisplayLooked = true;
                updateDisplay = typeof(UIPartActionFloatEdit).GetMethod("UpdateDisplay",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            bool ok = updateDisplay != null;
            if (ok)
            {
                try
                {
                    if (skip != "scaleX") RefreshField("scaleX", scaleX);
                    if (skip != "scaleY") RefreshField("scaleY", scaleY);
                    if (skip != "scaleZ") RefreshField("scaleZ", scaleZ);
                }
                catch (Exception e)
                {
                    RegisterToolbar.Log.Warning("PAW refresh failed, rebuilding window: " + e.Message);
                    ok = false;
                }
            }
            // If the method is missing or a field refresh throws, the whole part action window is
            // rebuilt instead, when one is open.
            if (!ok && part.PartActionWindow != null)
            {
                MonoUtilities.RefreshPartContextWindow(part);
            }
        }

        private void RefreshField(string name, float value)
        {
            UI_Control c = Fields[name].uiControlEditor;
            UIPartActionFloatEdit w = c != null ? c.partActionItem as UIPartActionFloatEdit : null;
            // Only active widgets are updated; the method is invoked with the value and null.
            if (w != null && w.gameObject.activeInHierarchy) updateDisplay.Invoke(w, new object[] { value, null });
        }

        // `before` is this part's axes before the edit; `skipLocal` names an axis
        // whose control is asynchronously filtering the typed value.
        private void CommitChange(Vector3 before, string skipLocal = null)
        {
            // Ignored parts never commit.
            if (IsIgnoredPart) return;
            ScaleDebug.Change(part, "axes", "requested", before, Target,
                "proportions locked=" + lockAxes + "; children=" + scaleChildren);
            // Rejected edits still refresh all three displays so the controls show the stored
            // axes.
            // With proportions locked every axis moved, so none is solved alone for the cap.
            if (!ValidateScaleChange(before, lockAxes ? null : skipLocal))
            {
                ScaleDebug.Info(part, "axes", "edit rejected; reason=" + limitWarning);
                RefreshDisplays();
                UpdateCalculatedValues();
                return;
            }
            ScaleDebug.Change(part, "axes", "accepted", before, Target,
                string.IsNullOrEmpty(limitWarning) ? "unclamped" : limitWarning);
            // A squared change above 1e-10 marks the preset as Custom on this part and its
            // counterparts.
            if ((Target - before).sqrMagnitude > 1e-10f) SetPresetDisplay("Custom");
            // Per-axis ratio of new to old axes, used later for child scaling.
            Vector3 ratio = new Vector3(Div(scaleX, before.x), Div(scaleY, before.y), Div(scaleZ, before.z));
            // When validation produced a limit warning, no axis is skipped, so the local control
            // also shows the limited value.
            PushToSymmetry(string.IsNullOrEmpty(limitWarning) ? skipLocal : null);
            // Only counterparts that are initialized and have a model are applied with this part.
            List<ModulePartSculptor> modified = new List<ModulePartSculptor> { this };
            foreach (Part sym in part.symmetryCounterparts)
            {
                ModulePartSculptor sm = sym != null ? sym.FindModuleImplementing<ModulePartSculptor>() : null;
                if (sm != null && sm.initialized && sm.model != null) modified.Add(sm);
            }
            foreach (ModulePartSculptor m in modified)
                m.Apply(true, true, false, NodeApplyReason.User);
            // Children scale only when the ratio differs from (1,1,1) by a squared length of at
            // least 1e-12. Each modified part drives its own subtree with the same ratio.
            if (scaleChildren)
            {
                if ((ratio - Vector3.one).sqrMagnitude >= 1e-12f)
                    foreach (ModulePartSculptor m in modified) ScaleDescendants(m.part, m.part.transform, ratio);
            }
            // Only queues the notification; LateUpdate fires it once.
            FireEditorShipModified();
        }

        private static void ScaleDescendants(Part p, Transform frame, Vector3 ratio)
        {
            // Depth-first. frame stays the edited part's transform at every depth, so the ratio is
            // always read along that part's axes. An uninitialized or restricted child is skipped
            // together with its whole subtree.
            foreach (Part child in p.children)
            {
                if (child == null) continue;
                ModulePartSculptor m = child.FindModuleImplementing<ModulePartSculptor>();
                if (m == null || !m.initialized || m.model == null) continue;
                if (!string.IsNullOrEmpty(m.restrictedReason)) continue; // leave restricted parts alone
                if (!m.ScaleBy(frame, ratio)) continue;
                // Deeper levels are evaluated in the same frame.
                ScaleDescendants(child, frame, ratio);
            }
        }

        // Multiplies stored scale by the change of ratio along each parent axis.  Returns
        // false when any axis is clamped, in which case further descendants are not driven.
        private bool ScaleBy(Transform frame, Vector3 ratio)
        {
            Transform t = part.transform;
            Vector3 before = Target;
            // Each child axis is multiplied by the parent ratio measured along that axis.
            Vector3 tri = new Vector3(scaleX * AxisFactor(frame, t.right, ratio),
                scaleY * AxisFactor(frame, t.up, ratio), scaleZ * AxisFactor(frame, t.forward, ratio));
            scaleX = Clamp(tri.x); scaleY = Clamp(tri.y); scaleZ = Clamp(tri.z);
            // Stored-scale limits apply to every propagated child edit.
            if (!ValidateScaleChange(before, null))
            {
                RefreshDisplays();
                return false;
            }
            // tri holds the axes before clamping and validation. Any change Clamp or
            // ValidateScaleChange makes counts as limited and stops the descent below this part.
            bool proportional = (Target - tri).sqrMagnitude < 1e-10f;
            lastX = scaleX; lastY = scaleY; lastZ = scaleZ;
            if ((Target - before).sqrMagnitude > 1e-10f) SetPresetDisplay("Custom");
            // The accepted child axes are applied and its controls refreshed.
            Apply(true, true, false, NodeApplyReason.User);
            RefreshDisplays();
            return proportional;
        }

        // Stretch along the parent axis that points down the child axis: a child scaled
        // along its own axis lines up with the parent ratio along that parent axis.
        private static float AxisFactor(Transform frame, Vector3 worldAxis, Vector3 ratio)
        {
            // The child's world axis is expressed in the parent's frame, scaled by the ratio, and
            // its length taken. For example, an axis along the parent's right with ratio (2,1,1)
            // gives 2. A diagonal (0.707,0.707,0) gives sqrt(2 + 0.5), about 1.58.
            Vector3 a = frame.InverseTransformDirection(worldAxis);
            return Vector3.Scale(a, ratio).magnitude;
        }

        // skipLocal names an axis whose float control is mid-drag and must not be
        // rewritten on this part; its own OnAxisChanged reads the value back.
        private void PushToSymmetry(string skipLocal = null)
        {
            // Copies the axes and last values to every non-ignored counterpart and refreshes all
            // of its displays; only the local display may skip an axis.
            foreach (Part sym in part.symmetryCounterparts)
            {
                if (sym == null) continue;
                ModulePartSculptor sm = sym.FindModuleImplementing<ModulePartSculptor>();
                if (sm == null || sm.IsIgnoredPart) continue;
                sm.scaleX = scaleX; sm.scaleY = scaleY; sm.scaleZ = scaleZ;
                sm.lastX = scaleX; sm.lastY = scaleY; sm.lastZ = scaleZ;
                sm.RefreshDisplays(null);
            }
            RefreshDisplays(skipLocal);
        }

        private static void FireEditorShipModified()
        {
            // Outside the editor, or without a ship, nothing is queued.
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return;
            // Draining a spinner can run several artificial Update passes before
            // Unity reaches LateUpdate. Coalesce that run into one assembler pass.
            if (!shipNotificationPending) shipNotificationQueuedFrame = Time.frameCount;
            shipNotificationPending = true;
        }

        // Dispatches a queued ship-modified notification once.
        public void LateUpdate()
        {
            // The pending flag and the guard are static, so whichever module's LateUpdate runs
            // first fires the notification and the others see it cleared.
            if (IsIgnoredPart) return;
            if (!shipNotificationPending || dispatchingShipNotification ||
                !HighLogic.LoadedSceneIsEditor || Time.frameCount < shipNotificationQueuedFrame) return;
            // The flag is cleared before the null checks, so a notification queued while the ship
            // or event is missing is dropped.
            shipNotificationPending = false;
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null ||
                GameEvents.onEditorShipModified == null) return;
            // The finally block resets the guard even if a handler throws, so later notifications
            // are not suppressed.
            try
            {
                dispatchingShipNotification = true;
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            }
            finally { dispatchingShipNotification = false; }
        }

        internal static void RefreshPresetOptionsAll()
        {
            // Null entries in editorModules are skipped.
            foreach (ModulePartSculptor module in editorModules)
                if (module != null) module.RefreshPresetOptions();
        }

        // Keep the visible preset value synchronized anywhere this part's scale changes.
        private void SetPresetDisplay(string name)
        {
            // Also sets the name on counterparts and marks every open window dirty so the dropdown
            // redraws.
            if (part == null) return;
            scalePreset = name;
            if (part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
            foreach (Part sym in part.symmetryCounterparts)
            {
                ModulePartSculptor module = sym != null ? sym.FindModuleImplementing<ModulePartSculptor>() : null;
                if (module == null) continue;
                module.scalePreset = name;
                if (sym.PartActionWindow != null) sym.PartActionWindow.displayDirty = true;
            }
        }
        private void RefreshPresetOptions()
        {
            // The option list is rebuilt from the registry's absolute presets. A stored name that
            // is no longer listed falls back to "1x uniform" when present, otherwise to the first
            // option.
            if (!HighLogic.LoadedSceneIsEditor || Fields == null) return;
            BaseField field = Fields["scalePreset"];
            UI_ChooseOption control = field != null ? field.uiControlEditor as UI_ChooseOption : null;
            if (control == null) return;
            string[] options = ScalePresetRegistry.AbsoluteOptionNames();
            control.options = options;
            if (Array.IndexOf(options, scalePreset) < 0)
                scalePreset = Array.IndexOf(options, "1x uniform") >= 0 ? "1x uniform" : options[0];
            if (part != null && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
        }

        private void OnPresetChanged(BaseField field, object oldValue)
        {
            // Only absolute presets are applied from the dropdown; relative presets and unknown
            // names do nothing here.
            ScalePresetDefinition preset = ScalePresetRegistry.Find(scalePreset);
            if (preset != null && !preset.Relative) ApplyPreset(scalePreset);
        }

        [KSPEvent(guiActiveEditor = true, guiName = "Browse presets", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public void ShowPresets()
        {
            // The window is not opened before initialization, outside the editor, or on a
            // restricted part.
            if (!initialized || !HighLogic.LoadedSceneIsEditor || !string.IsNullOrEmpty(restrictedReason)) return;
            ScalePresetsWindow.Toggle(this);
        }
        internal string FaceMorphFailure { get { return morphFailure; } }
        internal FaceMorphSupport FaceMorph { get { return faceMorph; } }
        internal bool HasFaceMorph
        {
            get
            {
                // Ignored parts never report a morph. Otherwise a morph exists when either face
                // differs from identity.
                return !IsIgnoredPart && (!FaceMorphMath.IsIdentity(GetMorphFace(0)) ||
                    !FaceMorphMath.IsIdentity(GetMorphFace(1)));
            }
        }
        internal MorphFace GetMorphFace(int face)
        {
            // Face 0 is the bottom; any other value, for example 2, returns the top face.
            return face == 0
                ? new MorphFace(morphBottomX, morphBottomZ, morphBottomTiltX, morphBottomTiltZ,
                    morphBottomOffsetX, morphBottomOffsetZ)
                : new MorphFace(morphTopX, morphTopZ, morphTopTiltX, morphTopTiltZ,
                    morphTopOffsetX, morphTopOffsetZ);
        }

    }
}
