// Stand-in for KSP's game-wide services: scenes (HighLogic), the editor (EditorLogic,
// EditorDriver), GameEvents, GameDatabase, the part library, screen messages, input locks,
// facilities, flight globals and the PAW widgets. StandIn.Host fills them as the game would.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10 }
public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }
public enum SpaceCenterFacility { Administration, AstronautComplex, LaunchPad, MissionControl, ResearchAndDevelopment, Runway, SpaceplaneHangar, TrackingStation, VehicleAssemblyBuilding }
public enum ConstructionMode { Place = 0, Move = 1, Rotate = 2, Root = 3 }
public enum ConstructionEventType { Unknown, PartCreated, PartDeleted, PartAttached, PartDetached, PartRootSelected, PartPicked, PartDropped, PartOffset, PartRotated, PartCopied, PartTweaked }
public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    EDITOR_PAD_PICK_PLACE = 1UL << 40,
    EDITOR_PAD_PICK_COPY = 1UL << 41,
    EDITOR_GIZMO_TOOLS = 1UL << 42,
    EDITOR_ROOT_REFLOW = 1UL << 43,
    EDITOR_SYM_SNAP_UI = 1UL << 44,
    EDITOR_UNDO_REDO = 1UL << 45,
    EDITOR_LOCK = EDITOR_PAD_PICK_PLACE | EDITOR_PAD_PICK_COPY | EDITOR_GIZMO_TOOLS | EDITOR_ROOT_REFLOW | EDITOR_SYM_SNAP_UI | EDITOR_UNDO_REDO
}

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCIENCE_SANDBOX = 2 }
    public Modes Mode = Modes.SANDBOX;
    public Game(Modes mode) { Mode = mode; }
}

public class HighLogic : MonoBehaviour
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static Game CurrentGame { get; set; }
    /// <summary>KSP's own IMGUI skin, which the game has loaded before any scene.</summary>
    public static GUISkin Skin { get; set; } = new GUISkin { name = "KSP window" };
}

public static class KSPUtil
{
    /// <summary>The game folder, with a trailing separator; StandIn.Host.Root sets it.</summary>
    public static string ApplicationRootPath { get; internal set; } = "";
}

/// <summary>The editor's construction-mode row; its state toggles are its children.</summary>
public class EditorToolsUI : MonoBehaviour
{
    /// <summary>
    /// updateUI is ignored here, and only the editor's construction mode is set. In KSP, SetMode
    /// also brings the mode toggles of the tools row into line with the new mode.
    /// </summary>
    public void SetMode(ConstructionMode mode, bool updateUI)
    {
        if (EditorLogic.fetch != null) EditorLogic.fetch.EditorConstructionMode = mode;
    }
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; internal set; }
    public static Part SelectedPart { get; internal set; }
    public static bool editorLocked;
    public static Part RootPart { get { return fetch != null && fetch.ship != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; } }

    public ShipConstruct ship = new ShipConstruct();
    public Camera editorCamera;
    public EditorToolsUI toolsUI;
    public ConstructionMode EditorConstructionMode { get; internal set; }
    /// <summary>Undo backups, oldest first: the ship as it was, each part's modules saved.</summary>
    internal readonly List<ConfigNode> backups = new List<ConfigNode>();

    /// <summary>Keeps the ship as it is now for undo, saving every module as a craft save does.</summary>
    public void SetBackup()
    {
        ConfigNode backup = new ConfigNode("SHIP");
        foreach (Part part in ship.parts)
        {
            ConfigNode node = backup.AddNode("PART");
            node.AddValue("part", part.partInfo != null ? part.partInfo.name : part.name);
            foreach (PartModule module in part.Modules) module.Save(node.AddNode("MODULE"));
        }
        backups.Add(backup);
    }
    public bool AnyTextFieldHasFocus() { return GUIUtility.keyboardControl != 0; }
}

public class VABCamera : MonoBehaviour { }
public class SPHCamera : MonoBehaviour { }

public class EditorDriver : MonoBehaviour
{
    public static EditorDriver fetch { get; internal set; }
    public static EditorFacility editorFacility { get; internal set; } = EditorFacility.VAB;
    public VABCamera vabCamera;
    public SPHCamera sphCamera;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; internal set; }
    public Camera mainCamera;
}

public static class MapView
{
    public static bool MapIsEnabled { get; internal set; }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; internal set; }
}

public class ScenarioUpgradeableFacilities : MonoBehaviour
{
    public static ScenarioUpgradeableFacilities Instance { get; internal set; }
    /// <summary>Each facility's level, 0-based, and how many levels there are.</summary>
    internal static readonly Dictionary<SpaceCenterFacility, int> levels = new Dictionary<SpaceCenterFacility, int>();
    internal static int levelCount = 3;

    /// <summary>The level as KSP normalises it: 0 for the first, 1 for the last.</summary>
    public static float GetFacilityLevel(SpaceCenterFacility facility)
    {
        int level;
        if (!levels.TryGetValue(facility, out level)) level = 0;
        return levelCount > 1 ? (float)level / (levelCount - 1) : 0f;
    }

    /// <summary>
    /// The facility argument is ignored here, and every facility reports levelCount - 1. With the
    /// default 3 levels that is 2 for all of them. In KSP, the count comes from each facility's own
    /// levels.
    /// </summary>
    public static int GetFacilityLevelCount(SpaceCenterFacility facility) { return levelCount - 1; }
}

public class EventVoid
{
    private readonly List<Callback> listeners = new List<Callback>();
    public void Add(Callback evt) { listeners.Add(evt); }
    public void Remove(Callback evt) { listeners.Remove(evt); }
    public void Fire() { foreach (Callback c in listeners.ToArray()) c(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> listeners = new List<OnEvent>();
    public void Add(OnEvent evt) { if (!listeners.Contains(evt)) listeners.Add(evt); }
    public void Remove(OnEvent evt) { listeners.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent c in listeners.ToArray()) c(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T data0, U data1);
    private readonly List<OnEvent> listeners = new List<OnEvent>();
    public void Add(OnEvent evt) { if (!listeners.Contains(evt)) listeners.Add(evt); }
    public void Remove(OnEvent evt) { listeners.Remove(evt); }
    public void Fire(T data0, U data1) { foreach (OnEvent c in listeners.ToArray()) c(data0, data1); }
}

public static class GameEvents
{
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static EventData<Part> onEditorPartPlaced = new EventData<Part>();
    public static EventData<Part> onPartActionUICreate = new EventData<Part>();
    public static EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>();
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    internal readonly List<ConfigNode> configs = new List<ConfigNode>();

    /// <summary>Every loaded top-level node of that name, in load order.</summary>
    public ConfigNode[] GetConfigNodes(string typeName) { return configs.FindAll(n => n.name == typeName).ToArray(); }
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();

    /// <summary>The RESOURCE_DEFINITION of that name in GameDatabase.</summary>
    public PartResourceDefinition GetDefinition(string name)
    {
        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION"))
        {
            if (node.GetValue("name") != name) continue;
            PartResourceDefinition definition = new PartResourceDefinition { name = name };
            float value = 0f;
            if (node.TryGetValue("density", ref value)) definition.density = value;
            if (node.TryGetValue("unitCost", ref value)) definition.unitCost = value;
            return definition;
        }
        return null;
    }
}

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public ScreenMessage(string message, float duration, ScreenMessageStyle style) { this.message = message; this.duration = duration; this.style = style; }
}

public class ScreenMessages : MonoBehaviour
{
    /// <summary>Messages on screen, oldest first; StandIn.Host.Messages reads them.</summary>
    internal static readonly List<ScreenMessage> active = new List<ScreenMessage>();
    internal static readonly List<string> posted = new List<string>();

    /// <summary>
    /// A message posted here stays in active until RemoveMessage is called, and its duration is
    /// only stored. In KSP, a screen message is removed on its own once its duration has run out.
    /// </summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        ScreenMessage m = new ScreenMessage(message, duration, style);
        active.Add(m);
        posted.Add(message);
        return m;
    }

    public static ScreenMessage PostScreenMessage(ScreenMessage message)
    {
        active.Add(message);
        posted.Add(message.message);
        return message;
    }

    public static void RemoveMessage(ScreenMessage message) { active.Remove(message); }
}

public static class InputLockManager
{
    internal static readonly Dictionary<string, ControlTypes> locks = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes controls, string lockID) { locks[lockID] = controls; return controls; }
    public static void RemoveControlLock(string lockID) { locks.Remove(lockID); }
    public static bool IsLocked(ControlTypes controls)
    {
        foreach (ControlTypes held in locks.Values) if ((held & controls) != 0) return true;
        return false;
    }
}

/// <summary>A part's open PAW: one item for each shown field, kept by the PAW stand-in.</summary>
public class UIPartActionWindow : MonoBehaviour
{
    public Part part;
    public bool displayDirty;
}

public class UIPartActionItem : MonoBehaviour
{
    public BaseField field;
    internal string shown;
    /// <summary>Reads the field's value again for display.</summary>
    public void UpdateItem() { if (field != null) shown = field.Display(field.host); }
}

public class UIPartActionFloatEdit : UIPartActionItem
{
    internal float shownValue;
    private void UpdateDisplay(float value, BaseField source) { shownValue = value; }
}

public static class MonoUtilities
{
    /// <summary>Rebuilds the part's PAW, as KSP does when its window is refreshed.</summary>
    public static void RefreshPartContextWindow(Part part)
    {
        if (part != null && part.PartActionWindow != null) part.PartActionWindow.displayDirty = true;
    }
}

namespace KSP.UI
{
    public class UIStateToggleButton : MonoBehaviour
    {
        public UnityEngine.UI.Button Button;
        public UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent();
        public UnityEngine.Events.UnityEvent onTrue = new UnityEngine.Events.UnityEvent();
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
    }
}
