// Stand-in for KSP's parts: Part, PartModule (KSPField/KSPEvent reflection into Fields/Events,
// Load/Save, the OnStart/OnStartFinished calls Part.Start makes), AttachNode, PartResource,
// AvailablePart and the mass/cost modifier interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }
public enum ModifierStagingSituation { DEFAULT, UNSTAGED, CURRENT }
public enum ModifierChangeWhen { CONSTANTLY, FIXED, STAGED }
public enum SymmetryMethod { Radial, Mirror }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

public class AvailablePart
{
    public string name, title;
    public float cost;
    public Part partPrefab;
    public ConfigNode partConfig;
    public AvailablePart(string name) { this.name = name; title = name; }
}

[Serializable]
public class AttachNode
{
    public enum NodeType { Stack, Surface, Dock }
    public string id = "";
    public Vector3 position, originalPosition, orientation, originalOrientation;
    public int size = 1;
    public NodeType nodeType = NodeType.Stack;
    public Part owner, attachedPart;
    public float radius = 0.4f;
    public override string ToString() { return id; }
}

[Serializable]
public class PartResourceDefinition
{
    public string name;
    public float density, unitCost;
}

[Serializable]
public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public Part part;
    public PartResourceDefinition info;
}

[Serializable]
public class PartResourceList : IEnumerable<PartResource>
{
    public List<PartResource> list = new List<PartResource>();
    public int Count { get { return list.Count; } }
    public PartResource this[int index] { get { return list[index]; } }
    public PartResource this[string name] { get { return Get(name); } }
    public PartResource Get(string name) { return list.Find(r => r.resourceName == name); }
    public bool Contains(string name) { return Get(name) != null; }
    public IEnumerator<PartResource> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> modules = new List<PartModule>();
    public int Count { get { return modules.Count; } }
    public PartModule this[int index] { get { return modules[index]; } }
    public PartModule this[string className] { get { return modules.Find(m => m.moduleName == className || m.GetType().Name == className); } }
    public bool Contains(string className) { return this[className] != null; }
    public IEnumerator<PartModule> GetEnumerator() { return ((IEnumerable<PartModule>)modules.ToArray()).GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class Part : MonoBehaviour
{
    public enum HighlightType { Disabled, OnMouseOver, AlwaysOn }

    public AvailablePart partInfo;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public PartResourceList Resources = new PartResourceList();
    public float mass;
    public int CrewCapacity;
    public List<Part> symmetryCounterparts = new List<Part>();
    public SymmetryMethod symMethod;
    public string partName;
    [NonSerialized] public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    [NonSerialized] public InternalModel internalModel;
    [NonSerialized] public Vessel vessel;
    [NonSerialized] public UIPartActionWindow PartActionWindow;
    [NonSerialized] private PartModuleList modules;
    [NonSerialized] internal bool modulesStarted;
    public HighlightType highlightType = HighlightType.OnMouseOver;
    public Color highlightColor = Color.green;
    public bool HighlightActive { get; private set; }

    public PartModuleList Modules { get { return modules ?? (modules = new PartModuleList()); } }

    public string InternalModelName
    {
        get
        {
            ConfigNode internalNode = partInfo != null && partInfo.partConfig != null ? partInfo.partConfig.GetNode("INTERNAL") : null;
            return internalNode != null ? internalNode.GetValue("name") : null;
        }
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T) return m as T;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        List<T> list = new List<T>();
        foreach (PartModule m in Modules) if (m is T) list.Add(m as T);
        return list;
    }

    /// <summary>The first transform of that name under the part's model.</summary>
    public Transform FindModelTransform(string childName)
    {
        Transform model = transform.Find("model");
        return model != null ? Search(model, childName) : null;
    }

    private static Transform Search(Transform root, string childName)
    {
        if (root.name == childName) return root;
        foreach (Transform child in root)
        {
            Transform found = Search(child, childName);
            if (found != null) return found;
        }
        return null;
    }

    public AttachNode FindAttachNode(string nodeId) { return attachNodes.Find(n => n.id == nodeId); }


    /// <summary>Calls the [KSPEvent] of that name on every module of the part.</summary>
    public void SendEvent(string eventName) { SendEvent(eventName, null); }
    public void SendEvent(string eventName, BaseEventDetails data, int depth = 0)
    {
        foreach (PartModule m in Modules)
        {
            BaseEvent e = m.Events != null ? m.Events[eventName] : null;
            if (e != null) e.Invoke(data);
        }
    }

    /// <summary>
    /// Only the flag is stored, so nothing is highlighted on screen, unlike KSP, which lights up
    /// the part's renderers.
    /// </summary>
    public void SetHighlight(bool active, bool recursive)
    {
        HighlightActive = active;
        if (recursive) foreach (Part child in children) child.SetHighlight(active, true);
    }
    public void SetHighlightColor(Color color) { highlightColor = color; }
    public void SetHighlightType(HighlightType type) { highlightType = type; }

    /// <summary>The mass KSP sums: the part's own plus every module's modifier.</summary>
    internal float ModifiedMass()
    {
        float total = mass;
        foreach (PartModule m in Modules) { IPartMassModifier mm = m as IPartMassModifier; if (mm != null) total += mm.GetModuleMass(mass, ModifierStagingSituation.CURRENT); }
        return total;
    }

    private void Awake()
    {
        modules = null;
        foreach (PartModule m in GetComponents<PartModule>()) if (!Modules.modules.Contains(m)) { m.part = this; Modules.modules.Add(m); }
    }

    /// <summary>KSP starts the modules from the part: OnStart on each, then OnStartFinished on each.</summary>
    private void Start()
    {
        if (modulesStarted) return;
        modulesStarted = true;
        // In flight this stub always passes PreLaunch, unlike KSP, which picks the state from the
        // vessel's situation, such as Landed, Flying or Orbital.
        StartState state = HighLogic.LoadedSceneIsEditor ? StartState.Editor : HighLogic.LoadedSceneIsFlight ? StartState.PreLaunch : StartState.None;
        foreach (PartModule m in Modules) { try { m.OnStart(state); } catch (Exception ex) { Debug.LogException(ex); } }
        foreach (PartModule m in Modules) { try { m.OnStartFinished(state); } catch (Exception ex) { Debug.LogException(ex); } }
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    [NonSerialized] private BaseFieldList fields;
    [NonSerialized] private BaseEventList events;

    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }
    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }
    public Vessel vessel { get { return part != null ? part.vessel : null; } }

    private void Awake()
    {
        if (string.IsNullOrEmpty(moduleName)) moduleName = GetType().Name;
        Part owner = GetComponent<Part>();
        if (part == null) part = owner;
        if (owner != null && !owner.Modules.modules.Contains(this)) owner.Modules.modules.Add(this);
        OnAwake();
    }

    /// <summary>KSP copies every [KSPField], private ones included, when a part is copied.</summary>
    internal override void CopyFrom(Component source)
    {
        foreach (BaseField f in ((PartModule)source).Fields)
            if (!f.FieldInfo.IsPublic) f.FieldInfo.SetValue(this, f.FieldInfo.GetValue(source));
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnWasCopied(PartModule copyPartModule, bool asSymCounterpart) { }

    /// <summary>Every KSPField the node names, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        OnLoad(node);
    }

    /// <summary>The module's name and persistent fields, then OnSave.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        Fields.Save(node);
        OnSave(node);
    }
}

public class ProtoCrewMember
{
    public string name;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class InternalSeat { }

public class InternalModel : MonoBehaviour
{
    public List<InternalSeat> seats = new List<InternalSeat>();
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public string vesselName;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public string shipName = "Untitled Space Craft";
}

public class KerbalEVA : PartModule { }

public class FlagSite : PartModule { }

public class ModuleAnimateGeneric : PartModule
{
    [KSPField] public int CrewCapacity;
}

/// <summary>Stock docking port: its node type, capture distances and the transform it faces along.</summary>
public class ModuleDockingNode : PartModule
{
    [KSPField] public string nodeType = "size1";
    [KSPField] public float acquireRange = 0.5f;
    [KSPField] public float captureRange = 0.06f;
    [KSPField] public string nodeTransformName = "dockingNode";
    [KSPField] public string referenceAttachNode = "";
}
