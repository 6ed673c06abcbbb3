/*
 * Declares the state of the sculptor part module. This covers persisted scale, morph and behavior
 * settings with their editor slider and toggle controls, read-only editor readout strings, and
 * private caches keyed by node, resource and third-party names. Static members are shared by all
 * instances in the editor: the controls window's position, text buffers and status, the module
 * registries, and one listener that forwards ship-modified and part-placed events to static
 * handlers. Small nested classes hold per-resource, per-node and per-connection snapshots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PartSculptor
{
    public partial class ModulePartSculptor : PartModule, IPartMassModifier, IPartCostModifier
    {
        private readonly Dictionary<BaseField, bool> pawFieldsBeforeHide =
            new Dictionary<BaseField, bool>();
        private readonly Dictionary<BaseEvent, bool> pawEventsBeforeHide =
            new Dictionary<BaseEvent, bool>();

        /* ── X width, + extends out (+X) ── */
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Scale X (width)",
            guiFormat = "F3", groupName = "PartSculptor", groupDisplayName = "PartSculptor",
            groupStartCollapsed = true)]
        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = MIN, maxValue = MAX,
            incrementLarge = 0.25f, incrementSmall = 0.05f, incrementSlide = 0.001f,
            sigFigs = 3, affectSymCounterparts = UI_Scene.Editor)]
        public float scaleX = 1f;

        /* ── Y up/down, + extends up (+Y) ── */
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Scale Y (height)",
            guiFormat = "F3", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = MIN, maxValue = MAX,
            incrementLarge = 0.25f, incrementSmall = 0.05f, incrementSlide = 0.001f,
            sigFigs = 3, affectSymCounterparts = UI_Scene.Editor)]
        public float scaleY = 1f;

        /* ── Z depth, + extends out (+Z) ── */
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Scale Z (depth)",
            guiFormat = "F3", groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        [UI_FloatEdit(scene = UI_Scene.Editor, minValue = MIN, maxValue = MAX,
            incrementLarge = 0.25f, incrementSmall = 0.05f, incrementSlide = 0.001f,
            sigFigs = 3, affectSymCounterparts = UI_Scene.Editor)]
        public float scaleZ = 1f;


        /* ── Lock X/Z — couples the two sliders 1:1 ── */
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Lock X/Z",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        [UI_Toggle(scene = UI_Scene.Editor, enabledText = "On", disabledText = "Off",
            affectSymCounterparts = UI_Scene.Editor)]
        public bool lockMorphXZ = true;

        /// <summary>
        /// Persisted morph factors with no action window control, so only code sets them; each
        /// starts at 1, like the scale sliders.
        /// </summary>
        [KSPField(isPersistant = true)] public float morphBottomX = 1f;
        [KSPField(isPersistant = true)] public float morphBottomZ = 1f;
        [KSPField(isPersistant = true)] public float morphTopX = 1f;
        [KSPField(isPersistant = true)] public float morphTopZ = 1f;

        /// <summary>
        /// Persisted and empty by default. When given to ExponentDatabase.Resolve, a blank or
        /// whitespace value counts as absent and the behavior value from this module's part config
        /// node is used instead; inheritBehavior below works the same way.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string behavior = "";

        [KSPField(isPersistant = true)]
        public string inheritBehavior = "";



        /* ── Tilt readouts, expressed exactly as compound X/Z/total spins ── */
        [KSPField(guiActiveEditor = true, guiName = "Bottom face tilt",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayBottomFaceTilt = "0.0° (X 0.0°, Z 0.0°)";

        [KSPField(guiActiveEditor = true, guiName = "Top face tilt",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayTopFaceTilt = "0.0° (X 0.0°, Z 0.0°)";

        /* ── Face selector for type-numeric tilt input ── */
        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Tilt face",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        [UI_ChooseOption(scene = UI_Scene.Editor, options = new[] { "Bottom", "Top" })]
        public string numericTiltFace = "Top";

        /// <summary>
        /// Not persisted, so this status, like the chosen tilt face, returns to its initial text
        /// whenever the module is created.
        /// </summary>
        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "Numeric tilt status",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string numericTiltStatus = "Select a face, enter X/Z angles, then Apply";

        /* ── Volume readout ── */
        [KSPField(guiActiveEditor = true, guiName = "Volume multiplier",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayVolume = "1x";

        /// <summary>
        /// Like the tilt readouts, these strings have no isPersistant flag, so they are not saved
        /// with the craft and start from the text shown here.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "Dry mass",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayDryMass = "";

        [KSPField(guiActiveEditor = true, guiName = "Dry cost",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayDryCost = "";

        [KSPField(guiActiveEditor = true, guiName = "Tank capacity",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayCapacity = "";

        [KSPField(guiActiveEditor = true, guiName = "Scale safety",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayScaleSafety = "OK";

        [KSPField(guiActiveEditor = true, guiName = "Career scale limits",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        public string displayCareerLimits = "";

        /* ── Preset chooser ── */
        [KSPField(guiActiveEditor = true, guiName = "Scale preset",
            groupName = "PartSculptor", groupDisplayName = "PartSculptor")]
        [UI_ChooseOption(scene = UI_Scene.Editor,
            options = new[] { "1x uniform" })]
        public string scalePreset = "1x uniform";

        /// <summary>
        /// Starts equal to scalePreset's default, which is the only option listed in its chooser.
        /// </summary>
        private string lastAppliedPreset = "1x uniform";

        /// <summary>
        /// Previous scale values, starting at 1 to match the sliders' defaults.
        /// </summary>
        private float lastX = 1f;
        private float lastY = 1f;
        private float lastZ = 1f;

        private Vector3 prefabModelScale = Vector3.one;

        /// <summary>
        /// Node baselines are spread over separate dictionaries keyed by node name, one each for
        /// position, original position, orientation and size.
        /// </summary>
        private readonly Dictionary<string, Vector3> prefabNodePos =
            new Dictionary<string, Vector3>();

        private readonly Dictionary<string, Vector3> prefabNodeOrigPos =
            new Dictionary<string, Vector3>();
        private readonly Dictionary<string, Vector3> prefabNodeOrientation =
            new Dictionary<string, Vector3>();
        private readonly Dictionary<string, int> prefabNodeSize =
            new Dictionary<string, int>();
        private readonly NodeGeometryHistory nodeHistory = new NodeGeometryHistory();
        private readonly NodeAttachWatcher nodeAttachWatcher = new NodeAttachWatcher();
        private readonly AttachmentLoadFix attachmentFix = new AttachmentLoadFix();

        private sealed class ResourceScaleData
        {
            public PartResource resource;
            public string name;
            public double nativeCapacity;
            public double lastWrittenCapacity;
        }

        /// <summary>
        /// Keyed by the PartResource object itself, unlike the two name-keyed resource maps below.
        /// </summary>
        private readonly Dictionary<PartResource, ResourceScaleData> liveResourceScale =
            new Dictionary<PartResource, ResourceScaleData>();

        private readonly Dictionary<string, double> savedResourceBases =
            new Dictionary<string, double>();

        private readonly Dictionary<string, double> prefabResourceCapacity =
            new Dictionary<string, double>();

        private Vector3 lastAcceptedScale = Vector3.one;

        private string limitWarning = "";
        private string lastLoggedWarning = "";

        private readonly ScaledValuesWindow scaledValuesWindow =
            new ScaledValuesWindow(false);

        public double lastAppliedResourceVolume = 1.0;

        /// <summary>
        /// Static, so these sets are shared by every module instance and outlive any one part; a
        /// HashSet holds each module at most once.
        /// </summary>
        private static readonly HashSet<ModulePartSculptor> editorModules =
            new HashSet<ModulePartSculptor>();
        private static readonly HashSet<ModulePartSculptor> dynamicEditorModules =
            new HashSet<ModulePartSculptor>();
        /// <summary>
        /// One static listener serves all modules; its instance methods give event subscriptions a
        /// single target that forwards to the static handlers.
        /// </summary>
        private static readonly EditorShipModifiedListener editorShipModifiedListener =
            new EditorShipModifiedListener();
        /// <summary>
        /// Static, so the controls window keeps its position and size (x 180, y 105, 560 by 655)
        /// across parts and reopenings while the class stays loaded.
        /// </summary>
        private static Rect controlsWindowRect = new Rect(180, 105, 560, 655);
        /// <summary>
        /// Three slots, used in step with controlsScaleDirty.
        /// </summary>
        private static readonly string[] controlsScaleText = new string[3];
        private static readonly bool[] controlsScaleDirty = new bool[3];
        private static string controlsStatus = "";

        private sealed class EditorShipModifiedListener
        {
            public void OnShipModified(ShipConstruct ship)
            {
                ModulePartSculptor.OnAnyEditorShipModified(ship);
            }

            public void OnPartPlaced(Part placed)
            {
                ModulePartSculptor.OnAnyEditorPartPlaced(placed);
            }
        }

        private sealed class B9NodeData
        {
            public Vector3 position;
            public Vector3 original;
            public Vector3 orientation;
            public int size;
        }

        /// <summary>
        /// Links one of this part's nodes to a neighbor part and node, with five float coefficients
        /// named by which axis feeds which.
        /// </summary>
        private sealed class ConnectedSideMap
        {
            internal Part Other;
            internal AttachNode OtherNode;
            internal float XFromX, XFromZ, ZFromX, ZFromZ, YFromY;
        }

        private sealed class ConnectedFaceSnapshot
        {
            internal AttachNode SourceNode, NeighborNode;
            internal Part Neighbor;
            internal int SourceFace, NeighborFace;
            internal MorphStep SourceBefore, NeighborBefore;
            /// <summary>
            /// These five coefficients parallel ConnectedSideMap's, named as recipient axis from
            /// source axis.
            /// </summary>
            internal float RecipientXSourceX, RecipientXSourceZ;
            internal float RecipientZSourceX, RecipientZSourceZ;
            internal float RecipientYSourceY;

            internal Part JointParent, JointChild;
            internal AttachNode ParentNode, ChildNode;
            internal Vector3 ParentNormalBefore, ChildNormalBefore;
            internal Vector3 ParentAnchorBefore, ChildAnchorBefore;
        }

        private enum NodeApplyReason
        {
            User,
            Load,
            TweakScale,
            Foreign
        }

        private readonly Dictionary<AttachNode, ConnectedSideMap> connectedSideMaps =
            new Dictionary<AttachNode, ConnectedSideMap>();

        /// <summary>
        /// The B9, fuel switch and MFT maps compare keys case-sensitively (Ordinal), while
        /// savedExponentBaselines ignores case, so names differing only in case are separate
        /// entries in the former but one entry in the latter.
        /// </summary>
        private readonly Dictionary<string, double> b9ParentVolumes =
            new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> b9BaseVolumes =
            new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, B9NodeData> b9NodeBaselines =
            new Dictionary<string, B9NodeData>(StringComparer.Ordinal);
        private readonly HashSet<string> b9ConfiguredStackNodes =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> b9ResourceBaselines =
            new Dictionary<string, double>(StringComparer.Ordinal);

        private readonly Dictionary<string, double> fuelSwitchResourceBases =
            new Dictionary<string, double>(StringComparer.Ordinal);

        private readonly Dictionary<string, double> mftNativeVolumes =
            new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, ConfigNode> savedExponentBaselines =
            new Dictionary<string, ConfigNode>(StringComparer.OrdinalIgnoreCase);
        private float lastBase = 1f;
        private string morphFailure = "";

        /// <summary>
        /// Explicit public parameterless constructor; all field initializers above run before its
        /// empty body.
        /// </summary>
        public ModulePartSculptor()
        {
        }
    }
}
