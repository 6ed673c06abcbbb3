/*
 * Part of a KSP part module for the editor that stretches a part along three axes (scaleX, scaleY,
 * scaleZ) and can tilt and offset its top and bottom faces. This portion hides or restores the
 * module's part action window controls for every editor instance, and declares the editor toggles
 * and persistent morph values. It reads the TweakScale factor through reflection and saves several
 * baseline tables into the part's ConfigNode, then reads them back. OnLoad clears each dictionary
 * and refills it from child nodes, dropping bad records; OnSave removes old child nodes before
 * writing. Static fields hold state shared by all instances, and OnDestroy removes the shared
 * GameEvents listeners when the last editor module goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        private const string GROUP = "PartSculptor";
        private const string GROUP_TITLE = "PartSculptor";

        /// <summary>
        /// True while pawFieldsBeforeHide and pawEventsBeforeHide hold the visibility values that a
        /// later show has to restore.
        /// </summary>
        private bool pawControlsHidden;

        /// <summary>
        /// Writes the setting first, because each module's ApplyPAWControlsVisibility reads it from
        /// Settings. It then pushes the change to every module in editorModules and skips null
        /// entries.
        /// </summary>
        internal static void SetPAWControlsHidden(bool hidden)
        {
            Settings.HidePartSculptorPAWControls = hidden;
            foreach (ModulePartSculptor m in editorModules)
            {
                if (m != null) m.ApplyPAWControlsVisibility();
            }
        }

        /// <summary>
        /// Hiding records each field's and event's guiActiveEditor and then turns it off; showing
        /// writes those records back. pawControlsHidden lets each branch run only on a real change,
        /// so a second hide can't overwrite the records with all-false values.
        /// </summary>
        private void ApplyPAWControlsVisibility()
        {
            // Leaves pawControlsHidden unchanged when it returns early here, so a later call after
            // initialization still applies the current setting.
            if (!initialized || !HighLogic.LoadedSceneIsEditor || Fields == null || Events == null) return;
            bool hide = Settings.HidePartSculptorPAWControls;
            if (hide && !pawControlsHidden)
            {
                pawFieldsBeforeHide.Clear(); pawEventsBeforeHide.Clear();
                foreach (BaseField f in Fields)
                {
                    pawFieldsBeforeHide[f] = f.guiActiveEditor;
                    f.guiActiveEditor = false;
                }
                foreach (BaseEvent ev in Events)
                {
                    // The ToggleControlsWindow event is kept out of the records and is never
                    // hidden, so the controls window can still be opened while every other entry
                    // is hidden.
                    if (ev != Events["ToggleControlsWindow"])
                    {
                        pawEventsBeforeHide[ev] = ev.guiActiveEditor;
                        ev.guiActiveEditor = false;
                    }
                }
                pawControlsHidden = true;
            }
            else if (!hide && pawControlsHidden)
            {
                foreach (KeyValuePair<BaseField, bool> kv in pawFieldsBeforeHide) kv.Key.guiActiveEditor = kv.Value;
                foreach (KeyValuePair<BaseEvent, bool> kv in pawEventsBeforeHide) kv.Key.guiActiveEditor = kv.Value;
                pawFieldsBeforeHide.Clear(); pawEventsBeforeHide.Clear(); pawControlsHidden = false;
                // displayCareerLimits is recomputed after the restore rather than taken from the
                // records. It shows only when career limits are enabled and the current game is in
                // career mode.
                BaseField cap = Fields["displayCareerLimits"];
                if (cap != null)
                    cap.guiActiveEditor = Settings.EnableCareerLimits &&
                        HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER;
            }
            // Runs in both branches and when nothing changed, so the window button is visible
            // whenever the method gets past its early return.
            BaseEvent open = Events["ToggleControlsWindow"];
            if (open != null) open.guiActiveEditor = true;
            // Marks the part action window dirty so it redraws with the new visibility.
            if (part != null && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
        }

        /// <summary>
        /// Persistent, and applied to symmetry counterparts in the editor. The toggles that follow
        /// are not persisted, don't affect counterparts, and suppress the editor ship-modified
        /// event when flipped.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Lock proportions",
            groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off", affectSymCounterparts = UI_Scene.Editor)]
        public bool lockAxes = false;

        /// <summary>
        /// OnScaleChildrenModified copies this value into the static ScaleChildrenGlobal whenever
        /// it changes.
        /// </summary>
        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Stretch children",
            groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off", affectSymCounterparts = UI_Scene.None, suppressEditorShipModified = true)]
        public bool scaleChildren = false;

        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Match node sizes",
            groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off", affectSymCounterparts = UI_Scene.None, suppressEditorShipModified = true)]
        public bool matchNodeSizes = false;

        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Match attached faces",
            groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off", affectSymCounterparts = UI_Scene.None, suppressEditorShipModified = true)]
        public bool matchAttachedFaces = false;

        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Copy attached morph steps",
            groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off", affectSymCounterparts = UI_Scene.None, suppressEditorShipModified = true)]
        public bool copyAttachedMorphSteps = false;

        /// <summary>
        /// Eight persistent morph values, a tilt and an offset on X and Z for each of the bottom
        /// and top faces. They have no PAW entry and are stored only in the saved part node.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float morphBottomTiltX = 0f;

        [KSPField(isPersistant = true)]
        public float morphBottomTiltZ = 0f;
        [KSPField(isPersistant = true)]
        public float morphBottomOffsetX = 0f;
        [KSPField(isPersistant = true)]
        public float morphBottomOffsetZ = 0f;
        [KSPField(isPersistant = true)]
        public float morphTopTiltX = 0f;
        [KSPField(isPersistant = true)]
        public float morphTopTiltZ = 0f;
        [KSPField(isPersistant = true)]
        public float morphTopOffsetX = 0f;
        [KSPField(isPersistant = true)]
        public float morphTopOffsetZ = 0f;
        /// <summary>
        /// Not persisted. The editor control limits typed input to -89 to 89 degrees and steps by
        /// 5, 0.5 or 0.1.
        /// </summary>
        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Tilt X (degrees)",
            guiFormat = "F2", groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_FloatEdit(scene = UI_Scene.Editor, minValue = -89f, maxValue = 89f, incrementLarge = 5f,
            incrementSmall = 0.5f, incrementSlide = 0.1f, sigFigs = 3, affectSymCounterparts = UI_Scene.None)]
        public float numericTiltXDegrees = 0f;

        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Tilt Z (degrees)",
            guiFormat = "F2", groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_FloatEdit(scene = UI_Scene.Editor, minValue = -89f, maxValue = 89f, incrementLarge = 5f,
            incrementSmall = 0.5f, incrementSlide = 0.1f, sigFigs = 3, affectSymCounterparts = UI_Scene.None)]
        public float numericTiltZDegrees = 0f;

        private bool numericTiltPending;
        private static string controlsLastTiltFace;

        private const float MIN = 0.05f;  // Generous bounds, minimum is still effectively limited
        private const float MAX = 100f;   // by attach nodes no longer being able to attach.
        private const bool PAW_START_COLLAPSED = true;

        /// <summary>
        /// Static mirrors of the per-part toggles, shared by all instances; the OnValueModified
        /// handlers below write them.
        /// </summary>
        public static bool ScaleChildrenGlobal;
        public static bool MatchNodeSizesGlobal;
        public static bool MatchAttachedFacesGlobal;
        public static bool CopyAttachedMorphStepsGlobal;
        private static bool globalInit;

        private bool lastAppliedRelative;
        private bool hasSavedLockAxes;
        private bool hasSavedLockMorphXZ;
        private bool lastLoggedLockAxes;
        private Transform model;
        private Vector3 prefabSrfPos;
        private Vector3 prefabSrfOrientation;
        private int prefabSrfSize;
        private bool hasSrfNode;
        private int geometryInitializedFrame;
        private bool initialized;
        private bool resourcesInitialized;
        private bool resourceCheckPending;
        private bool resourceDisplayDirty;
        private bool hasDynamicResourceProvider;
        private float nextResourceCheckTime;
        private int nextGeometryCheckFrame;
        private string restrictedReason;
        private bool writingResources;
        private bool changeAlreadyValidated;
        private PartExponentScaler exponentScaler;
        private CrewCapacityScaling crewCapacityScaling;
        private EngineEffectScaling visualEffects;
        private DockingPortScaling dockingPorts;
        private FaceMorphSupport faceMorph;
        /// <summary>
        /// Mesh instances this module owns; OnDestroy destroys each of them and clears the list.
        /// </summary>
        private List<Mesh> copiedMorphMeshInstances;
        private static bool shipNotificationPending;
        private static bool dispatchingShipNotification;
        private static int shipNotificationQueuedFrame;
        private static bool editorShipListenerRegistered;
        private static bool editorPlacedListenerRegistered;

        internal string LastAppliedPreset { get { return lastAppliedPreset; } }
        // True when the last applied value was relative (+5%), false when it was a number typed as-is.
        internal bool LastAppliedRelative { get { return lastAppliedRelative; } }

        internal AttachmentLoadFix AttachmentFix { get { return attachmentFix; } }

        /// <summary>
        /// True when there is no model to wait for. False before initialization or while a B9
        /// subtype change is pending. Otherwise true only if nodeHistory reports that the part's
        /// nodes were not changed from outside.
        /// </summary>
        internal bool AttachmentReady
        {
            get
            {
                if (model == null) return true;
                if (!initialized || b9SubtypeChangePending) return false;
                return !nodeHistory.ChangedExternally(part);
            }
        }

        /// <summary>
        /// An axis counts as stretched only when it differs from 1 by more than 0.0001, so scaleY =
        /// 1.00005 still reads as unstretched. Before initialization the value is false.
        /// </summary>
        internal bool HasStretchedGeometry
        {
            get { return initialized && (Mathf.Abs(scaleX - 1f) > 0.0001f || Mathf.Abs(scaleY - 1f) > 0.0001f || Mathf.Abs(scaleZ - 1f) > 0.0001f); }
        }
        // B9 subtypes can add/remove parent-declared attach nodes and FuelSwitch can change content resources.
        private const string RESOURCE_NODE = "PARTSCULPTOR_RESOURCE";
        /// <summary>
        /// Names of the ConfigNode children that OnSave writes and OnLoad reads back; each child
        /// holds one baseline record.
        /// </summary>
        private const string B9_RESOURCE_NODE = "PARTSCULPTOR_B9_RESOURCE";
        private const string B9_VOLUME_NODE = "PARTSCULPTOR_B9_BASE_VOLUME";
        private const string B9_PARENT_VOLUME_NODE = "PARTSCULPTOR_B9_PARENT_VOLUME";
        private const string B9_NODE_BASELINE = "PARTSCULPTOR_B9_NODE";
        private B9PartSwitchSupport b9Support;
        private string b9Signature;
        private bool b9SubtypeChangePending;
        private float nextB9CapacityRecheck;
        private bool b9ResourceRebasePending;
        private int b9SubtypeChangedFrame;
        private const string FUEL_SWITCH_RESOURCE_NODE = "PARTSCULPTOR_FUEL_SWITCH_RESOURCE";
        private FuelSwitchSupport fuelSwitchSupport;
        private const string MFT_VOLUME_NODE = "PARTSCULPTOR_MFT_VOLUME";
        private MFTVolumeSupport mftVolumeSupport;
        private float nextMFTVolumeCheck;
        private string fuelSwitchSignature;
        private bool fuelSwitchChangePending;
        private bool fuelSwitchResourceRebasePending;
        private int fuelSwitchChangedFrame;

        private const string EXPONENT_BASE_NODE = "PARTSCULPTOR_EXPONENT_BASE";

        private PartModule tsModule;
        private FieldInfo tsFactorField;
        private bool ignoredPart;
        private static MethodInfo updateDisplay;
        private static bool updateDisplayLooked;
        private bool calculatingMass;
        private bool calculatingCost;
        /// <summary>
        /// Static, so only one module at a time owns the controls window; OnDestroy closes the
        /// window for the module being destroyed.
        /// </summary>
        private static ModulePartSculptor controlsWindowOwner;
        private static Part controlsWindowSelectedPart;
        private static bool controlsWindowVisible;
        private static Vector2 controlsWindowScroll;
        private static string controlsTiltXText = "0";
        private static string controlsTiltZText = "0";
        private static bool controlsTiltDirty;
        private static string controlsSelectedPreset;
        private static bool controlsPresetDirty;
        internal static bool controlsSelectionQueued;
        internal static Part queuedControlsPart;

        /// <summary>
        /// B9 node baselines use the same composite key format as B9 resources, so OnSave can split
        /// them with SplitResourceKey.
        /// </summary>
        private static string B9NodeKey(string signature, string name)
        {
            return B9PartSwitchSupport.ResourceKey(signature, name);
        }

        /// <summary>
        /// Writes each component with the round-trip "R" format and the invariant culture, so it
        /// parses back to the same float whatever the machine's locale.
        /// </summary>
        private static void SaveB9Vector(ConfigNode node, string prefix, Vector3 value)
        {
            node.AddValue(prefix + "X", value.x.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(prefix + "Y", value.y.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(prefix + "Z", value.z.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns false and a zero vector if any component is missing, unparsable, infinite or
        /// NaN. The &amp;&amp; chain short-circuits, which is why y and z start at 0 to satisfy
        /// definite assignment.
        /// </summary>
        private static bool ReadB9Vector(ConfigNode node, string prefix, out Vector3 result)
        {
            result = Vector3.zero;
            float x, y = 0f, z = 0f;
            bool parsed = float.TryParse(node.GetValue(prefix + "X"), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(node.GetValue(prefix + "Y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(node.GetValue(prefix + "Z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            if (!parsed) return false;
            if (float.IsInfinity(x) || float.IsNaN(x) || float.IsInfinity(y) || float.IsNaN(y)
                || float.IsInfinity(z) || float.IsNaN(z)) return false;
            result = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Joins the B9 and FuelSwitch signatures with "@", so the same FuelSwitch signature under
        /// two different B9 subtypes gives two separate keys.
        /// </summary>
        private string FuelSwitchKeySignature()
        {
            return b9Signature + "@" + fuelSwitchSignature;
        }

        internal IDictionary<string, ConfigNode> SavedExponentBaselines { get { return savedExponentBaselines; } }

        private Vector3 Target { get { return new Vector3(scaleX, scaleY, scaleZ); } }

        /// <summary>
        /// Falls back to 1 when no TweakScale module was found, or when the factor is zero,
        /// negative, NaN or infinite; for example, 0 or -2 both give 1. The !(factor &gt; 0f) test
        /// already rejects NaN.
        /// </summary>
        private float BaseFactor
        {
            get
            {
                if (tsModule == null || tsFactorField == null) return 1f;
                float factor = (float)tsFactorField.GetValue(tsModule);
                if (!(factor > 0f) || float.IsNaN(factor) || float.IsInfinity(factor)) return 1f;
                return factor;
            }
        }

        /// <summary>
        /// Walks each module's class chain up to PartModule, looking for a type named TweakScale
        /// with a float currentScaleFactor. The first match ends the search; a TweakScale type
        /// without that field is skipped.
        /// </summary>
        private void FindTweakScale()
        {
            // Found by type name and reflection so there is no hard dependency on TweakScale.
            foreach (PartModule m in part.Modules)
            {
                for (Type t = m.GetType(); t != null && t != typeof(PartModule); t = t.BaseType)
                {
                    if (t.Name != "TweakScale") continue;
                    FieldInfo f = t.GetField("currentScaleFactor",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f == null || f.FieldType != typeof(float)) continue;
                    tsModule = m;
                    tsFactorField = f;
                    // Give TweakScale the prefab model scale when it has none of its own.
                    FieldInfo dts = t.GetField("defaultTransformScale",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // A zero x is treated as "not set", so the prefab model scale is written only
                    // then and any existing value is kept.
                    if (dts != null && dts.FieldType == typeof(Vector3)
                        && ((Vector3)dts.GetValue(m)).x == 0f)
                    {
                        dts.SetValue(m, prefabModelScale);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Hidden event that never appears in the PAW. It is ignored before initialization, and
        /// exceptions are logged instead of propagating to the caller.
        /// </summary>
        [KSPEvent(guiActive = false, guiActiveEditor = false, active = true)]
        public void OnPartScaleChanged(BaseEventDetails data)
        {
            if (!initialized) return;
            try { AfterTweakScale(); }
            catch (Exception ex) { RegisterToolbar.Log.Error("Error handling TweakScale change on " + part.name + ": " + ex); }
        }

        /// <summary>
        /// Copies the field, which already holds the new value, into the static global; the value
        /// argument is not used.
        /// </summary>
        private void OnMatchNodeSizesModified(object value)
        {
            MatchNodeSizesGlobal = matchNodeSizes;
        }

        private void OnMatchAttachedFacesModified(object value)
        {
            MatchAttachedFacesGlobal = matchAttachedFaces;
        }

        private void OnCopyAttachedMorphStepsModified(object value)
        {
            CopyAttachedMorphStepsGlobal = copyAttachedMorphSteps;
        }

        /// <summary>
        /// Logs the old global value against the new one before overwriting it.
        /// </summary>
        private void OnScaleChildrenModified(object value)
        {
            ScaleDebug.Change(part, "ui", "Stretch children", ScaleChildrenGlobal, scaleChildren);
            ScaleChildrenGlobal = scaleChildren;
        }

        /// <summary>
        /// If both modules reference the same faceMorph object, the source's reference is cleared
        /// so only one of them disposes it. If the source still has a valid morph, nothing else
        /// happens. Otherwise its earlier detached meshes are released, fresh copies are detached,
        /// and they are added to its copiedMorphMeshInstances for OnDestroy to destroy.
        /// </summary>
        public override void OnWasCopied(PartModule copyPartModule, bool asSymCounterpart)
        {
            base.OnWasCopied(copyPartModule, asSymCounterpart);
            if (IsIgnoredPart) return;
            ModulePartSculptor source = copyPartModule as ModulePartSculptor;
            if (source == null || source == this || source.part == null
                || source.part == part || source.IsIgnoredPart) return;
            if (source.faceMorph == faceMorph) source.faceMorph = null;
            if (source.faceMorph != null && source.faceMorph.Valid) return;
            FaceMorphSupport.ReleaseDetachedMorphMeshes(source.part, source.copiedMorphMeshInstances);
            List<Mesh> duplicates = FaceMorphSupport.DetachCopiedMorphMeshes(source.part);
            if (source.copiedMorphMeshInstances == null) source.copiedMorphMeshInstances = duplicates;
            else source.copiedMorphMeshInstances.AddRange(duplicates);
        }

        /// <summary>
        /// Closes every gizmo and window tied to this module, disposes the face morph, destroys the
        /// owned mesh copies, and unsubscribes the four toggle handlers by field name. Fields can
        /// be null at this point, so each lookup is guarded.
        /// </summary>
        private void OnDestroy()
        {
            ScaleGizmo.HideFor(this);
            FaceMorphGizmo.HideFor(this);
            ScalePresetEditor.CloseFor(this);
            ScalePresetsWindow.CloseFor(this);
            scaledValuesWindow.Close();
            CloseControlsWindowFor(this);
            if (faceMorph != null) { faceMorph.Dispose(); faceMorph = null; }
            if (copiedMorphMeshInstances != null)
            {
                foreach (Mesh m in copiedMorphMeshInstances)
                    if (m != null) Destroy(m);
                copiedMorphMeshInstances.Clear();
            }

            BaseField scf = Fields != null ? Fields["scaleChildren"] : null;
            if (scf != null) scf.OnValueModified -= OnScaleChildrenModified;
            BaseField mnf = Fields != null ? Fields["matchNodeSizes"] : null;
            if (mnf != null) mnf.OnValueModified -= OnMatchNodeSizesModified;
            BaseField maf = Fields != null ? Fields["matchAttachedFaces"] : null;
            if (maf != null) maf.OnValueModified -= OnMatchAttachedFacesModified;
            BaseField mms = Fields != null ? Fields["copyAttachedMorphSteps"] : null;
            if (mms != null) mms.OnValueModified -= OnCopyAttachedMorphStepsModified;
            editorModules.Remove(this);
            dynamicEditorModules.Remove(this);
            // The GameEvents listeners are shared statics, so they are removed only once no editor
            // module remains. Their flags are reset so the next module can register again. Any
            // pending ship notification is dropped so none fires with no module left.
            if (editorModules.Count == 0)
            {
                if (editorShipListenerRegistered)
                {
                    if (GameEvents.onEditorShipModified != null)
                        GameEvents.onEditorShipModified.Remove(editorShipModifiedListener.OnShipModified);
                    editorShipListenerRegistered = false;
                }
                if (editorPlacedListenerRegistered)
                {
                    if (GameEvents.onEditorPartPlaced != null)
                        GameEvents.onEditorPartPlaced.Remove(editorShipModifiedListener.OnPartPlaced);
                    editorPlacedListenerRegistered = false;
                }
                shipNotificationPending = false;
            }
        }

        /// <summary>
        /// Logs the old and new TweakScale factor and stores it in lastBase, then reapplies the
        /// scale with NodeApplyReason.TweakScale.
        /// </summary>
        private void AfterTweakScale()
        {
            ScaleDebug.Change(part, "tweakscale", "base scale", lastBase, BaseFactor);
            lastBase = BaseFactor;
            Apply(true, false, false, NodeApplyReason.TweakScale);
        }

        /// <summary>
        /// Case-insensitive checks, and a null or empty name is not excluded. For example,
        /// "FlagSite (1)" matches the "flagSite" prefix and "flag" matches exactly.
        /// </summary>
        private static bool IsExcludedPartName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.StartsWith("kerbalEVA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "flag", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("flag (", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("flag(", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("flagSite", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("flagPart", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A part is excluded if its instance name or its part-info name matches, or if any of its
        /// modules is KerbalEVA or FlagSite.
        /// </summary>
        private static bool IsExcludedPart(Part candidate)
        {
            if (candidate == null) return false;
            if (IsExcludedPartName(candidate.name) || (candidate.partInfo != null && IsExcludedPartName(candidate.partInfo.name))) return true;
            if (candidate.Modules != null)
            {
                foreach (PartModule pm in candidate.Modules)
                    if (pm is KerbalEVA || pm is FlagSite) return true;
            }
            return false;
        }

        /// <summary>
        /// After initialization only ignoredPart counts; before that, the name and module check
        /// runs on every read.
        /// </summary>
        private bool IsIgnoredPart
        {
            get { return ignoredPart || (!initialized && IsExcludedPart(part)); }
        }

        /// <summary>
        /// Records whether lockAxes and lockMorphXZ were present in the saved node. It then
        /// rebuilds each baseline dictionary: every dictionary is cleared first, and a record with
        /// a missing key or an invalid number is dropped on its own without affecting the others.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            if (IsIgnoredPart) return;
            if (node != null && node.HasValue("lockAxes")) hasSavedLockAxes = true;
            if (node != null && node.HasValue("lockMorphXZ")) hasSavedLockMorphXZ = true;
            // attachmentFix and nodeHistory receive the node even when it is null; the return that
            // follows skips only the local tables.
            attachmentFix.Load(node);
            nodeHistory.Load(node);
            if (node == null) return;
            double parsedVolume;
            if (double.TryParse(node.GetValue("lastAppliedResourceVolume"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsedVolume) && Valid(parsedVolume))
                lastAppliedResourceVolume = parsedVolume;
            // Keeps the whole ConfigNode for each path. A later node with the same path replaces
            // the earlier one, and nodes with no path are ignored.
            savedExponentBaselines.Clear();
            foreach (ConfigNode cn in node.GetNodes(EXPONENT_BASE_NODE))
            {
                string path = cn.GetValue("path");
                if (!string.IsNullOrEmpty(path)) savedExponentBaselines[path] = cn;
            }
            b9BaseVolumes.Clear();
            foreach (ConfigNode cn in node.GetNodes(B9_VOLUME_NODE))
            {
                string key = cn.GetValue("key");
                double value;
                // A base volume must be finite and not negative; zero is accepted.
                if (!string.IsNullOrEmpty(key) && double.TryParse(cn.GetValue("nativeBaseVolume"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    && value >= 0d && !double.IsInfinity(value) && !double.IsNaN(value)) b9BaseVolumes[key] = value;
            }
            b9ParentVolumes.Clear();
            foreach (ConfigNode cn in node.GetNodes(B9_PARENT_VOLUME_NODE))
            {
                string switchKey = cn.GetValue("switchKey"), type = cn.GetValue("subtype");
                double value;
                // Unlike base volumes, a parent volume may be negative, but it must be finite and
                // within float range.
                if (!string.IsNullOrEmpty(switchKey) && !string.IsNullOrEmpty(type) && double.TryParse(
                        cn.GetValue("nativeVolumeAddedToParent"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value) && !double.IsNaN(value)
                    && !double.IsInfinity(value) && value >= -float.MaxValue && value <= float.MaxValue)
                    b9ParentVolumes[B9PartSwitchSupport.ResourceKey(switchKey, type)] = value;
            }
            b9NodeBaselines.Clear();
            b9ConfiguredStackNodes.Clear();
            foreach (ConfigNode cn in node.GetNodes(B9_NODE_BASELINE))
            {
                string signature = cn.GetValue("signature"), id = cn.GetValue("id");
                Vector3 position, original, orientation; int size;
                // A node baseline needs a signature, an id, three complete vectors and an integer
                // size; if any one is missing, the whole record is dropped.
                if (!string.IsNullOrEmpty(signature) && !string.IsNullOrEmpty(id)
                    && ReadB9Vector(cn, "position", out position) && ReadB9Vector(cn, "original", out original)
                    && ReadB9Vector(cn, "orientation", out orientation)
                    && int.TryParse(cn.GetValue("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                    b9NodeBaselines[B9NodeKey(signature, id)] = new B9NodeData { position = position, original = original, orientation = orientation, size = size };
            }
            b9ResourceBaselines.Clear();
            foreach (ConfigNode cn in node.GetNodes(B9_RESOURCE_NODE))
            {
                string sig = cn.GetValue("signature"), name = cn.GetValue("name");
                double capacity;
                if (!string.IsNullOrEmpty(sig) && !string.IsNullOrEmpty(name)
                    && double.TryParse(cn.GetValue("nativeCapacity"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out capacity) && Valid(capacity))
                    b9ResourceBaselines[B9PartSwitchSupport.ResourceKey(sig, name)] = capacity;
            }
            mftNativeVolumes.Clear();
            foreach (ConfigNode cn in node.GetNodes(MFT_VOLUME_NODE))
            {
                string id = cn.GetValue("id");
                double volume;
                // The native MFT volume must pass ScaleMath.PositiveFinite, so a record with a
                // zero volume is not loaded.
                if (!string.IsNullOrEmpty(id)
                    && double.TryParse(cn.GetValue("nativeVolume"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out volume) && ScaleMath.PositiveFinite(volume))
                    mftNativeVolumes[id] = volume;
            }
            fuelSwitchResourceBases.Clear();
            foreach (ConfigNode cn in node.GetNodes(FUEL_SWITCH_RESOURCE_NODE))
            {
                string sig = cn.GetValue("signature"), name = cn.GetValue("name");
                double capacity;
                if (!string.IsNullOrEmpty(sig) && !string.IsNullOrEmpty(name)
                    && double.TryParse(cn.GetValue("nativeCapacity"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out capacity) && FuelSwitchMath.FinitePositive(capacity))
                    fuelSwitchResourceBases[FuelSwitchSupport.Key(sig, name)] = capacity;
            }
            savedResourceBases.Clear();
            foreach (ConfigNode cn in node.GetNodes(RESOURCE_NODE))
            {
                string name = cn.GetValue("name");
                double capacity;
                if (!string.IsNullOrEmpty(name)
                    && double.TryParse(cn.GetValue("nativeCapacity"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out capacity) && Valid(capacity))
                    savedResourceBases[name] = capacity;
            }
        }

        /// <summary>
        /// Each block removes any existing children with its name before writing, so saving twice
        /// into the same node does not duplicate records. Keys that fail to split are skipped
        /// rather than written whole.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            if (IsIgnoredPart) return;
            if (node == null) return;
            attachmentFix.Save(node, part, initialized);
            nodeHistory.Save(node);
            node.SetValue("lastAppliedResourceVolume", lastAppliedResourceVolume.ToString("R", CultureInfo.InvariantCulture), true);
            // A live scaler writes its own baselines. Without one, the baselines loaded in OnLoad
            // are written back unchanged. If there is neither, existing EXPONENT_BASE_NODE
            // children are left in place.
            if (exponentScaler != null)
            {
                node.RemoveNodes(EXPONENT_BASE_NODE);
                exponentScaler.SaveBaselines(node, EXPONENT_BASE_NODE);
            }
            if (exponentScaler == null && savedExponentBaselines.Count > 0)
            {
                node.RemoveNodes(EXPONENT_BASE_NODE);
                foreach (ConfigNode baseline in savedExponentBaselines.Values) node.AddNode(baseline);
            }
            node.RemoveNodes(B9_VOLUME_NODE);
            // B9 base volume keys are written whole under "key", matching how OnLoad reads them.
            foreach (var kv in b9BaseVolumes)
            {
                ConfigNode n = node.AddNode(B9_VOLUME_NODE);
                n.AddValue("key", kv.Key);
                n.AddValue("nativeBaseVolume", kv.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            node.RemoveNodes(B9_PARENT_VOLUME_NODE);
            foreach (var volume in b9ParentVolumes)
            {
                string switchKey, type;
                // Splits the composite key into switch key and subtype; OnLoad joins them again
                // with ResourceKey, so the key round-trips.
                if (B9PartSwitchSupport.SplitResourceKey(volume.Key, out switchKey, out type))
                {
                    ConfigNode n = node.AddNode(B9_PARENT_VOLUME_NODE);
                    n.AddValue("switchKey", switchKey);
                    n.AddValue("subtype", type);
                    n.AddValue("nativeVolumeAddedToParent", volume.Value.ToString("R",
                        CultureInfo.InvariantCulture));
                }
            }
            node.RemoveNodes(B9_NODE_BASELINE);
            foreach (var kv in b9NodeBaselines)
            {
                string signature, id;
                if (!B9PartSwitchSupport.SplitResourceKey(kv.Key, out signature, out id)) continue;
                ConfigNode n = node.AddNode(B9_NODE_BASELINE);
                n.AddValue("signature", signature); n.AddValue("id", id);
                SaveB9Vector(n, "position", kv.Value.position);
                SaveB9Vector(n, "original", kv.Value.original);
                SaveB9Vector(n, "orientation", kv.Value.orientation);
                n.AddValue("size", kv.Value.size.ToString(CultureInfo.InvariantCulture));
            }
            node.RemoveNodes(B9_RESOURCE_NODE);
            foreach (var kv in b9ResourceBaselines)
            {
                string sig, name;
                if (!B9PartSwitchSupport.SplitResourceKey(kv.Key, out sig, out name)) continue;
                ConfigNode n = node.AddNode(B9_RESOURCE_NODE);
                n.AddValue("signature", sig); n.AddValue("name", name);
                n.AddValue("nativeCapacity", kv.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            node.RemoveNodes(MFT_VOLUME_NODE);
            foreach (var volume in mftNativeVolumes)
            {
                ConfigNode n = node.AddNode(MFT_VOLUME_NODE);
                n.AddValue("id", volume.Key);
                n.AddValue("nativeVolume", volume.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            node.RemoveNodes(FUEL_SWITCH_RESOURCE_NODE);
            foreach (var kv in fuelSwitchResourceBases)
            {
                string sig, name;
                if (!FuelSwitchSupport.SplitKey(kv.Key, out sig, out name)) continue;
                ConfigNode n = node.AddNode(FUEL_SWITCH_RESOURCE_NODE);
                n.AddValue("signature", sig); n.AddValue("name", name);
                n.AddValue("nativeCapacity", kv.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            // Records come from liveResourceScale, not from savedResourceBases. If
            // liveResourceScale is empty, resource records loaded earlier are removed and not
            // written back. Entries without a resource or with an invalid native capacity are
            // skipped.
            node.RemoveNodes(RESOURCE_NODE);
            // Save the last-scaled declarations, not the switcher's current registry.
            foreach (var r in liveResourceScale.Values)
            {
                if (r.resource == null || !Valid(r.nativeCapacity)) continue;
                ConfigNode n = node.AddNode(RESOURCE_NODE);
                n.AddValue("name", r.name);
                n.AddValue("nativeCapacity", r.nativeCapacity.ToString("R", CultureInfo.InvariantCulture));
            }
        }
    }
}
