// The stand-in host: plays the game's part so that a run or a test drives the plug-in the way a
// player does. It loads configs and parts, loads scenes and creates their [KSPAddon] classes,
// places parts in the editor, edits PAW fields, presses buttons, moves the mouse, ticks frames,
// and saves and loads craft. Nothing here knows the plug-in's own types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ToolbarControl_NS;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StandIn
{
    public static partial class Host
    {
        private static readonly Dictionary<string, AvailablePart> library = new Dictionary<string, AvailablePart>();
        private static readonly HashSet<Type> onceCreated = new HashSet<Type>();
        private static string root = "";

        /// <summary>The game folder: KSPUtil.ApplicationRootPath; GameData/PartSculptor/... lives below it.</summary>
        public static string Root
        {
            get { return root; }
            set
            {
                root = Path.GetFullPath(value);
                gameTypes = null;
                KSPUtil.ApplicationRootPath = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>Lines written to the game log (KSP_Log and Debug), oldest first.</summary>
        public static IReadOnlyList<string> Log { get { return UnityEngine.Debug.Lines; } }

        /// <summary>Screen messages posted, oldest first.</summary>
        public static IReadOnlyList<string> Messages { get { return ScreenMessages.posted; } }

        /// <summary>Text of the last OnGUI pass.</summary>
        public static string Screen { get { return GuiRecorder.LastScreen; } }

        /// <summary>Undo backups the editor took since the scene loaded.</summary>
        public static int Backups { get { return EditorLogic.fetch != null ? EditorLogic.fetch.backups.Count : 0; } }

        /// <summary>The ship as the last undo backup kept it, or null.</summary>
        public static ConfigNode LastBackup
        {
            get { return EditorLogic.fetch != null && EditorLogic.fetch.backups.Count > 0 ? EditorLogic.fetch.backups[EditorLogic.fetch.backups.Count - 1] : null; }
        }

        /// <summary>Ends everything of an earlier run: objects, configs, parts, input, logs.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Runtime.GameObjects()) go.keepOnLoad = false;
            Runtime.UnloadScene();
            library.Clear();
            onceCreated.Clear();
            GameDatabase.Instance.configs.Clear();
            UnityEngine.Debug.Lines.Clear();
            ScreenMessages.posted.Clear();
            ScreenMessages.active.Clear();
            ToolbarControl.registered.Clear();
            InputLockManager.locks.Clear();
            Input.held.Clear(); Input.downFrame.Clear(); Input.upFrame.Clear();
            GuiRecorder.PendingClick = null; GuiRecorder.PendingTypeLabel = null; GuiRecorder.LastScreen = "";
            HighLogic.LoadedScene = GameScenes.LOADING;
            HighLogic.CurrentGame = new Game(Game.Modes.SANDBOX);
            EditorDriver.editorFacility = EditorFacility.VAB;
            ScenarioUpgradeableFacilities.levels.Clear();
            EditorLogic.fetch = null; EditorLogic.SelectedPart = null; FlightGlobals.ActiveVessel = null;
        }

        /// <summary>Reads a .cfg into GameDatabase: each top-level node.</summary>
        public static void LoadConfig(string path)
        {
            ConfigNode file = ConfigNode.Load(path);
            if (file == null) throw new FileNotFoundException("No config file", path);
            GameDatabase.Instance.configs.AddRange(file.GetNodes());
        }

        public static AvailablePart LoadPart(string path)
        {
            ConfigNode file = ConfigNode.Load(path);
            if (file == null) throw new FileNotFoundException("No part config", path);
            ConfigNode part = file.GetNode("PART");
            if (part == null) throw new InvalidDataException("No PART node in " + path);
            foreach (ConfigNode other in file.GetNodes()) if (other != part) GameDatabase.Instance.configs.Add(other);
            return LoadPart(part);
        }

        private static float Float(string text, float fallback)
        {
            float value;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static float[] Floats(string text)
        {
            return text.Split(',').Select(t => float.Parse(t.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        private static AttachNode Node(string id, string text, Part owner, AttachNode.NodeType type)
        {
            float[] v = Floats(text);
            Vector3 position = new Vector3(v[0], v[1], v[2]);
            Vector3 orientation = v.Length >= 6 ? new Vector3(v[3], v[4], v[5]) : Vector3.up;
            return new AttachNode
            {
                id = id, position = position, originalPosition = position, orientation = orientation,
                originalOrientation = orientation, size = v.Length >= 7 ? (int)v[6] : 1, nodeType = type, owner = owner
            };
        }

        private static List<Type> gameTypes;

        /// <summary>
        /// The game's own types (this stand-in) and every plug-in DLL under GameData, as the game
        /// loads them once at start. A plug-in the application already references is taken from
        /// there, so it is loaded once.
        /// </summary>
        private static List<Type> GameTypes()
        {
            if (gameTypes != null) return gameTypes;
            List<Assembly> assemblies = new List<Assembly> { typeof(Host).Assembly };
            string gameData = Path.Combine(root, "GameData");
            if (Directory.Exists(gameData))
                foreach (string dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories))
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(dll);
                    Assembly assembly;
                    try { assembly = Assembly.Load(name); }
                    catch (IOException) { assembly = System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(dll); }
                    if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                }
            gameTypes = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                try { gameTypes.AddRange(assembly.GetTypes()); }
                catch (ReflectionTypeLoadException ex) { gameTypes.AddRange(ex.Types.Where(t => t != null)); }
            }
            return gameTypes;
        }

        private static Type ModuleType(string name)
        {
            return GameTypes().FirstOrDefault(t => t.Name == name && typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract);
        }

        /// <summary>
        /// PartLoader: an AvailablePart and its prefab from a PART node. The model is a box whose
        /// height spans the stack nodes and whose width is the largest node's diameter.
        /// </summary>
        public static AvailablePart LoadPart(ConfigNode config)
        {
            string name = config.GetValue("name");
            if (string.IsNullOrEmpty(name)) throw new InvalidDataException("PART without a name");
            AvailablePart info = new AvailablePart(name) { partConfig = config };
            info.title = config.GetValue("title") ?? name;
            info.cost = Float(config.GetValue("cost"), 0f);
            GameObject go = new GameObject(name);
            Part part = go.AddComponent<Part>();
            part.partInfo = info;
            part.partName = name;
            part.mass = Float(config.GetValue("mass"), 0f);
            part.CrewCapacity = (int)Float(config.GetValue("CrewCapacity"), 0f);
            foreach (ConfigNode.Value value in config.values)
            {
                if (value.name.StartsWith("node_stack_"))
                    part.attachNodes.Add(Node(value.name.Substring("node_stack_".Length), value.value, part, AttachNode.NodeType.Stack));
                else if (value.name == "node_attach")
                    part.srfAttachNode = Node("srfAttach", value.value, part, AttachNode.NodeType.Surface);
            }
            // KSP builds the prefab from the part's own model, but here the body is a box sized
            // from the stack nodes. Nodes at y 0.9375 and -0.9375 with size 1 give a box 1.875
            // high and 1.25 wide, centred at 0. A lone node, or nodes less than 0.1 apart, are
            // padded half a unit each way. A size-0 node counts as 0.625 wide.
            float top = 0.5f, bottom = -0.5f, width = 1.25f;
            if (part.attachNodes.Count > 0)
            {
                top = part.attachNodes.Max(n => n.position.y);
                bottom = part.attachNodes.Min(n => n.position.y);
                width = part.attachNodes.Max(n => n.size == 0 ? 0.625f : n.size * 1.25f);
                if (top - bottom < 0.1f) { top += 0.5f; bottom -= 0.5f; }
            }
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            GameObject body = new GameObject(name + " body");
            body.transform.SetParent(model.transform, false);
            body.transform.localPosition = new Vector3(0f, (top + bottom) * 0.5f, 0f);
            Mesh mesh = Mesh.Box(new Vector3(width, top - bottom, width));
            mesh.name = name + " mesh";
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            BoxCollider collider = body.AddComponent<BoxCollider>();
            collider.size = mesh.bounds.size;
            foreach (ConfigNode resource in config.GetNodes("RESOURCE"))
            {
                string resourceName = resource.GetValue("name");
                part.Resources.list.Add(new PartResource
                {
                    resourceName = resourceName, part = part, info = PartResourceLibrary.Instance.GetDefinition(resourceName),
                    amount = Float(resource.GetValue("amount"), 0f), maxAmount = Float(resource.GetValue("maxAmount"), 0f)
                });
            }
            foreach (ConfigNode moduleNode in config.GetNodes("MODULE"))
            {
                string moduleName = moduleNode.GetValue("name");
                Type type = ModuleType(moduleName);
                if (type == null) { UnityEngine.Debug.LogWarning("PartLoader: cannot find module " + moduleName + " on " + name); continue; }
                PartModule module = (PartModule)go.AddComponent(type);
                try { module.Load(moduleNode); } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
            }
            info.partPrefab = part;
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            library[name] = info;
            return info;
        }

        /// <summary>
        /// An effect object under the part (or under the transform given, such as its model), as
        /// an engine creates when it lights: a particle system renderer, or with a shader name a
        /// mesh renderer using that shader.
        /// </summary>
        public static Transform AddEffect(Part part, string name, string shader = null, Transform under = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(under ?? part.transform, false);
            Renderer renderer = shader == null ? (Renderer)go.AddComponent<ParticleSystemRenderer>() : go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find(shader ?? "KSP/Particles/Additive"));
            return go.transform;
        }

        public static IEnumerable<AvailablePart> Parts { get { return library.Values; } }

        private static IEnumerable<Type> AddonTypes()
        {
            return GameTypes().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<KSPAddon>(false) != null);
        }

        private static bool StartsIn(KSPAddon.Startup startup, GameScenes scene)
        {
            switch (startup)
            {
                case KSPAddon.Startup.EveryScene: return true;
                case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
                case KSPAddon.Startup.EditorVAB: return scene == GameScenes.EDITOR && EditorDriver.editorFacility == EditorFacility.VAB;
                case KSPAddon.Startup.EditorSPH: return scene == GameScenes.EDITOR && EditorDriver.editorFacility == EditorFacility.SPH;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.FlightAndEditor: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR;
                case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
                default: return false;
            }
        }

        /// <summary>
        /// Ends the scene's objects, sets the new scene up as the game does (the editor with an
        /// empty ship, its camera and construction-mode row; flight with the camera), then creates
        /// every [KSPAddon] for it.
        /// </summary>
        public static void LoadScene(GameScenes scene)
        {
            Runtime.UnloadScene();
            EditorLogic.fetch = null; EditorLogic.SelectedPart = null; EditorDriver.fetch = null; FlightCamera.fetch = null;
            FlightGlobals.ActiveVessel = null; ScenarioUpgradeableFacilities.Instance = null;
            HighLogic.LoadedScene = scene;
            GameObject system = new GameObject("EventSystem");
            EventSystem.current = system.AddComponent<EventSystem>();
            GameObject facilities = new GameObject("ScenarioUpgradeableFacilities");
            ScenarioUpgradeableFacilities.Instance = facilities.AddComponent<ScenarioUpgradeableFacilities>();
            if (scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT)
            {
                GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
                Camera camera = cameraObject.AddComponent<Camera>();
                cameraObject.transform.position = new Vector3(0f, 0f, -10f);
                if (scene == GameScenes.EDITOR)
                {
                    GameObject editor = new GameObject("EditorLogic");
                    EditorLogic.fetch = editor.AddComponent<EditorLogic>();
                    EditorLogic.fetch.editorCamera = camera;
                    EditorLogic.fetch.toolsUI = EditorToolsRow();
                    EditorDriver.fetch = editor.AddComponent<EditorDriver>();
                    if (EditorDriver.editorFacility == EditorFacility.SPH) EditorDriver.fetch.sphCamera = cameraObject.AddComponent<SPHCamera>();
                    else EditorDriver.fetch.vabCamera = cameraObject.AddComponent<VABCamera>();
                }
                else
                {
                    FlightCamera.fetch = cameraObject.AddComponent<FlightCamera>();
                    FlightCamera.fetch.mainCamera = camera;
                }
            }
            foreach (Type type in AddonTypes())
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>(false);
                if (!StartsIn(addon.startup, scene) || (addon.once && onceCreated.Contains(type))) continue;
                GameObject go = new GameObject(type.Name);
                if (addon.once) { onceCreated.Add(type); UnityEngine.Object.DontDestroyOnLoad(go); }
                go.AddComponent(type);
            }
        }

        /// <summary>n passes of the player loop.</summary>
        public static void Frame(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                // Each frame advances real time by a fixed 0.02 seconds, so time runs at 50 frames
                // per second whatever the wall clock does. In Unity, real time follows the clock.
                Time.frame++;
                Time.realtime += 0.02f;
                PressQueuedButton();
                Runtime.RunUpdates();
                Vector2 mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
                // One Layout pass here comes before all the GUI events of the frame. Unity sends a
                // Layout event before each MouseDown, MouseUp and Repaint, so OnGUI code that
                // redoes its layout per event runs that layout only once here.
                GuiRecorder.BeginPass(EventType.Layout, mouse); Runtime.RunGUI(); GuiRecorder.EndPass();
                if (GuiRecorder.PendingClick != null)
                {
                    GuiRecorder.BeginPass(EventType.MouseDown, mouse); Runtime.RunGUI(); GuiRecorder.EndPass();
                    GuiRecorder.BeginPass(EventType.MouseUp, mouse); Runtime.RunGUI(); GuiRecorder.EndPass();
                }
                GuiRecorder.BeginPass(EventType.Repaint, mouse); Runtime.RunGUI(); GuiRecorder.EndPass();
                GuiRecorder.PendingClick = null;
                GuiRecorder.PendingTypeLabel = null;
                Runtime.FlushDestroyed();
            }
        }

        /// <summary>A queued click that names a toolbar button (by tooltip) or a uGUI button (by its object's name).</summary>
        private static void PressQueuedButton()
        {
            string caption = GuiRecorder.PendingClick;
            if (caption == null) return;
            ToolbarControl toolbar = ToolbarControl.buttons.FirstOrDefault(b => b != null && b.toolTip == caption);
            if (toolbar != null) { GuiRecorder.PendingClick = null; toolbar.Press(); return; }
            foreach (UnityEngine.UI.Selectable widget in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Selectable>())
            {
                if (widget.name != caption || !widget.interactable) continue;
                GuiRecorder.PendingClick = null;
                if (widget is UnityEngine.UI.Button) ((UnityEngine.UI.Button)widget).onClick.Invoke();
                else if (widget is UnityEngine.UI.Toggle) ((UnityEngine.UI.Toggle)widget).isOn = true;
                KSP.UI.UIStateToggleButton state = widget.GetComponent<KSP.UI.UIStateToggleButton>();
                if (state != null) { state.onClick.Invoke(); state.onTrue.Invoke(); }
                return;
            }
        }

        /// <summary>On the next frame the first button, toggle or grid item with that caption is clicked.</summary>
        public static void Click(string caption) { Click(caption, null); }

        /// <summary>On the next frame the text field after that label gets the text.</summary>
        public static void Type(string label, string text) { GuiRecorder.PendingTypeLabel = label; GuiRecorder.PendingTypeText = text; }

        /// <summary>The mouse position in screen pixels, from the bottom left.</summary>
        public static void Mouse(float x, float y) { Input.mousePosition = new Vector3(x, y, 0f); }
        public static void Button(int button, bool down) { Input.Set(KeyCode.Mouse0 + button, down); }
        public static void Key(KeyCode key, bool down) { Input.Set(key, down); }

        private static List<Part> Ship()
        {
            if (EditorLogic.fetch != null) return EditorLogic.fetch.ship.parts;
            if (FlightGlobals.ActiveVessel != null) return FlightGlobals.ActiveVessel.parts;
            throw new InvalidOperationException("No ship in scene " + HighLogic.LoadedScene);
        }

        private static Part Spawn(AvailablePart info, Part source)
        {
            Part part = UnityEngine.Object.Instantiate(source ?? info.partPrefab);
            part.gameObject.name = info.name;
            part.partInfo = info;
            part.gameObject.SetActive(true);
            return part;
        }

        private static void Join(Part child, Part parent, AttachNode parentNode, AttachNode childNode)
        {
            child.parent = parent;
            parent.children.Add(child);
            child.transform.SetParent(parent.transform, true);
            if (parentNode != null) parentNode.attachedPart = child;
            if (childNode != null) childNode.attachedPart = parent;
        }

        /// <summary>
        /// Editor placement: a copy of the prefab, joined node to node so the two nodes meet,
        /// added to the ship; onEditorPartPlaced is fired. OnStart and OnStartFinished run on the
        /// next frame. Without a parent the part becomes the root at the origin.
        /// </summary>
        public static Part AddPart(AvailablePart info, Part parent = null, string parentNode = null, string childNode = null)
        {
            if (EditorLogic.fetch == null) throw new InvalidOperationException("Parts are placed in the editor");
            Part part = Spawn(info, null);
            part.transform.position = Vector3.zero;
            if (parent != null)
            {
                AttachNode pn = parent.FindAttachNode(parentNode) ?? throw new ArgumentException("No node " + parentNode + " on " + parent.name);
                AttachNode cn = childNode == "srfAttach" ? part.srfAttachNode : part.FindAttachNode(childNode);
                if (cn == null) throw new ArgumentException("No node " + childNode + " on " + part.name);
                part.transform.rotation = parent.transform.rotation;
                // A stack node is turned to point against the parent's node, as the editor snaps it.
                if (cn != part.srfAttachNode)
                    part.transform.rotation = Quaternion.FromToRotation(part.transform.TransformDirection(cn.orientation),
                        -parent.transform.TransformDirection(pn.orientation)) * part.transform.rotation;
                part.transform.position += parent.transform.TransformPoint(pn.position) - part.transform.TransformPoint(cn.position);
                Join(part, parent, pn, cn);
            }
            EditorLogic.fetch.ship.parts.Add(part);
            GameEvents.onEditorPartPlaced.Fire(part);
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            return part;
        }

        /// <summary>
        /// Radial symmetry: count - 1 copies of the part around its parent's up axis, each joined
        /// at the same parent node; all of them list the others in symmetryCounterparts.
        /// </summary>
        public static List<Part> AddSymmetry(Part part, int count)
        {
            List<Part> group = new List<Part> { part };
            Part parent = part.parent;
            for (int i = 1; i < count; i++)
            {
                Part copy = Spawn(part.partInfo, part);
                Quaternion turn = Quaternion.AngleAxis(360f * i / count, parent != null ? parent.transform.up : Vector3.up);
                Vector3 center = parent != null ? parent.transform.position : Vector3.zero;
                copy.transform.position = center + turn * (part.transform.position - center);
                copy.transform.rotation = turn * part.transform.rotation;
                copy.parent = null; copy.children.Clear();
                foreach (AttachNode node in copy.attachNodes) node.attachedPart = null;
                if (copy.srfAttachNode != null) copy.srfAttachNode.attachedPart = null;
                if (parent != null) Join(copy, parent, null, part.srfAttachNode != null && part.srfAttachNode.attachedPart == parent ? copy.srfAttachNode : null);
                for (int m = 0; m < copy.Modules.Count && m < part.Modules.Count; m++) copy.Modules[m].OnWasCopied(part.Modules[m], true);
                EditorLogic.fetch.ship.parts.Add(copy);
                group.Add(copy);
            }
            foreach (Part member in group)
            {
                member.symMethod = SymmetryMethod.Radial;
                member.symmetryCounterparts = group.Where(p => p != member).ToList();
            }
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            return group;
        }

        private static bool Shown(BaseField field) { return HighLogic.LoadedSceneIsEditor ? field.guiActiveEditor : field.guiActive; }
        private static bool Shown(BaseEvent e) { return e.active && (HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor : e.guiActive); }

        /// <summary>The part's PAW opens: EditorLogic.SelectedPart, its window and widgets, onPartActionUICreate.</summary>
        public static void Select(Part part)
        {
            if (EditorLogic.fetch != null) EditorLogic.SelectedPart = part;
            foreach (UIPartActionWindow open in UnityEngine.Object.FindObjectsOfType<UIPartActionWindow>())
            {
                if (open.part != null) open.part.PartActionWindow = null;
                UnityEngine.Object.DestroyImmediate(open.gameObject);
            }
            if (part == null) return;
            GameObject window = new GameObject("UIPartActionWindow");
            part.PartActionWindow = window.AddComponent<UIPartActionWindow>();
            part.PartActionWindow.part = part;
            foreach (PartModule module in part.Modules)
                foreach (BaseField field in module.Fields)
                {
                    UI_Control control = HighLogic.LoadedSceneIsEditor ? field.uiControlEditor : field.uiControlFlight;
                    GameObject item = new GameObject(field.name);
                    item.transform.SetParent(window.transform, false);
                    UIPartActionItem widget = control is UI_FloatEdit ? item.AddComponent<UIPartActionFloatEdit>() : item.AddComponent<UIPartActionItem>();
                    widget.field = field;
                    widget.UpdateItem();
                    if (control != null) control.partActionItem = widget;
                }
            GameEvents.onPartActionUICreate.Fire(part);
        }

        private static object Clamp(UI_Control control, object value)
        {
            UI_FloatEdit edit = control as UI_FloatEdit;
            if (edit != null && value is float) return Mathf.Clamp((float)value, edit.minValue, edit.maxValue);
            UI_ChooseOption choose = control as UI_ChooseOption;
            if (choose != null && Array.IndexOf(choose.options, value) < 0) throw new ArgumentException(value + " is not an option of this control");
            return value;
        }

        private static void Edit(PartModule module, BaseField field, object value, bool symmetry)
        {
            UI_Control control = HighLogic.LoadedSceneIsEditor ? field.uiControlEditor : field.uiControlFlight;
            object old = field.GetValue(module);
            field.SetValue(Clamp(control, BaseField.Convert(value, field.FieldInfo.FieldType)), module);
            if (control != null)
            {
                Callback<BaseField, object> changed = symmetry ? control.onSymmetryFieldChanged : control.onFieldChanged;
                if (changed != null) changed(field, old);
            }
            field.FireValueModified(field.GetValue(module));
        }

        /// <summary>
        /// A PAW edit of a shown field: the value is set (float edits clamped to the control's
        /// range), onFieldChanged and OnValueModified run, and counterparts follow when the
        /// control's affectSymCounterparts covers this scene. The editor ship then counts as
        /// modified unless the control suppresses it.
        /// </summary>
        public static void SetField(PartModule module, string name, object value)
        {
            BaseField field = module.Fields[name] ?? throw new ArgumentException("No field " + name);
            if (!Shown(field)) throw new InvalidOperationException(field.guiName + " is not shown in the PAW");
            UI_Control control = HighLogic.LoadedSceneIsEditor ? field.uiControlEditor : field.uiControlFlight;
            if (control != null && !control.controlEnabled) throw new InvalidOperationException(field.guiName + " is disabled");
            Edit(module, field, value, false);
            UI_Scene scene = HighLogic.LoadedSceneIsEditor ? UI_Scene.Editor : UI_Scene.Flight;
            if (control != null && (control.affectSymCounterparts & scene) != 0)
            {
                int index = module.part.Modules.modules.IndexOf(module);
                foreach (Part counterpart in module.part.symmetryCounterparts)
                    if (index < counterpart.Modules.Count)
                    {
                        PartModule other = counterpart.Modules[index];
                        Edit(other, other.Fields[name], field.GetValue(module), true);
                    }
            }
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && (control == null || !control.suppressEditorShipModified))
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        /// <summary>A PAW button: the [KSPEvent] runs when it is active and shown in this scene.</summary>
        public static void ClickEvent(PartModule module, string name)
        {
            BaseEvent e = module.Events[name] ?? throw new ArgumentException("No event " + name);
            if (!Shown(e)) throw new InvalidOperationException(e.guiName + " is not shown in the PAW");
            e.Invoke();
        }

        /// <summary>Text of the part's PAW: each shown field's guiName and value, each shown event's guiName.</summary>
        public static string PAW(Part part)
        {
            StringBuilder text = new StringBuilder();
            foreach (PartModule module in part.Modules)
            {
                foreach (BaseField field in module.Fields)
                    if (Shown(field)) text.Append(field.guiName).Append(": ").Append(field.Display(module)).Append('\n');
                foreach (BaseEvent e in module.Events)
                    if (Shown(e)) text.Append('[').Append(e.guiName).Append("]\n");
            }
            foreach (PartResource r in part.Resources)
                text.Append(r.resourceName).Append(": ").Append(r.amount.ToString("0.##", CultureInfo.InvariantCulture)).Append(" / ")
                    .Append(r.maxAmount.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
            return text.ToString();
        }

        private static string Vector(Vector3 v) { return BaseField.Text(v); }
        private static string Rotation(Quaternion q) { return string.Join(",", new[] { q.x, q.y, q.z, q.w }.Select(f => BaseField.Text(f))); }

        /// <summary>The ship as a craft file: each part's place, links, modules and resources.</summary>
        public static ConfigNode SaveShip()
        {
            List<Part> parts = Ship();
            ConfigNode craft = new ConfigNode("SHIP");
            craft.AddValue("ship", EditorLogic.fetch != null ? EditorLogic.fetch.ship.shipName : FlightGlobals.ActiveVessel.vesselName);
            foreach (Part part in parts)
            {
                ConfigNode node = craft.AddNode("PART");
                // The suffix after the part name is the part's index in this list, where KSP
                // writes the part's flight id and refers to linked parts by that name. The parent,
                // attN, srfN and sym values are indices too. LoadShip parses them as integers, so
                // it reads only craft written by SaveShip.
                node.AddValue("part", part.partInfo.name + "_" + parts.IndexOf(part));
                node.AddValue("pos", Vector(part.transform.position));
                node.AddValue("rot", Rotation(part.transform.rotation));
                if (part.parent != null) node.AddValue("parent", parts.IndexOf(part.parent));
                foreach (AttachNode an in part.attachNodes)
                    if (an.attachedPart != null) node.AddValue("attN", an.id + "," + parts.IndexOf(an.attachedPart));
                if (part.srfAttachNode != null && part.srfAttachNode.attachedPart != null)
                    node.AddValue("srfN", "srfAttach," + parts.IndexOf(part.srfAttachNode.attachedPart));
                foreach (Part other in part.symmetryCounterparts) node.AddValue("sym", parts.IndexOf(other));
                foreach (PartModule module in part.Modules) module.Save(node.AddNode("MODULE"));
                foreach (PartResource r in part.Resources)
                {
                    ConfigNode rn = node.AddNode("RESOURCE");
                    rn.AddValue("name", r.resourceName);
                    rn.AddValue("amount", r.amount);
                    rn.AddValue("maxAmount", r.maxAmount);
                }
            }
            return craft;
        }

        /// <summary>
        /// Loads the scene and rebuilds the craft's parts in it: copies of the prefabs, placed and
        /// linked as saved, modules loaded from their saved nodes, resources as saved. The parts
        /// start on the next frame.
        /// </summary>
        public static List<Part> LoadShip(ConfigNode craft, GameScenes scene)
        {
            LoadScene(scene);
            ConfigNode[] nodes = craft.GetNodes("PART");
            List<Part> parts = new List<Part>();
            foreach (ConfigNode node in nodes)
            {
                string id = node.GetValue("part");
                string name = id.Substring(0, id.LastIndexOf('_'));
                AvailablePart info;
                if (!library.TryGetValue(name, out info)) throw new InvalidDataException("Unknown part " + name);
                Part part = Spawn(info, null);
                float[] pos = Floats(node.GetValue("pos")), rot = Floats(node.GetValue("rot"));
                part.transform.position = new Vector3(pos[0], pos[1], pos[2]);
                part.transform.rotation = new Quaternion(rot[0], rot[1], rot[2], rot[3]);
                parts.Add(part);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                Part part = parts[i];
                string parentIndex = nodes[i].GetValue("parent");
                if (parentIndex != null)
                {
                    Part parent = parts[int.Parse(parentIndex, CultureInfo.InvariantCulture)];
                    part.parent = parent; parent.children.Add(part);
                    part.transform.SetParent(parent.transform, true);
                }
                foreach (string link in nodes[i].GetValues("attN").Concat(nodes[i].GetValues("srfN")))
                {
                    string[] pieces = link.Split(',');
                    AttachNode an = pieces[0] == "srfAttach" ? part.srfAttachNode : part.FindAttachNode(pieces[0]);
                    if (an != null) an.attachedPart = parts[int.Parse(pieces[1], CultureInfo.InvariantCulture)];
                }
                part.symmetryCounterparts = nodes[i].GetValues("sym").Select(s => parts[int.Parse(s, CultureInfo.InvariantCulture)]).ToList();
                ConfigNode[] modules = nodes[i].GetNodes("MODULE");
                for (int m = 0; m < modules.Length && m < part.Modules.Count; m++)
                {
                    try { part.Modules[m].Load(modules[m]); } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
                }
                foreach (ConfigNode rn in nodes[i].GetNodes("RESOURCE"))
                {
                    PartResource r = part.Resources.Get(rn.GetValue("name"));
                    if (r == null) continue;
                    r.maxAmount = double.Parse(rn.GetValue("maxAmount"), CultureInfo.InvariantCulture);
                    r.amount = double.Parse(rn.GetValue("amount"), CultureInfo.InvariantCulture);
                }
            }
            if (scene == GameScenes.FLIGHT)
            {
                GameObject vesselObject = new GameObject(craft.GetValue("ship") ?? "Vessel");
                Vessel vessel = vesselObject.AddComponent<Vessel>();
                vessel.vesselName = craft.GetValue("ship");
                vessel.parts.AddRange(parts);
                foreach (Part part in parts) part.vessel = vessel;
                FlightGlobals.ActiveVessel = vessel;
            }
            else if (EditorLogic.fetch != null)
            {
                EditorLogic.fetch.ship.parts.AddRange(parts);
                EditorLogic.fetch.ship.shipName = craft.GetValue("ship");
            }
            return parts;
        }
    }
}
