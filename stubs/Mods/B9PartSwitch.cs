// Stand-in for the B9PartSwitch mod's ModuleB9PartSwitch: subtypes chosen in the PAW, each with a
// tank type (a B9_TANK_TYPE config: resources in units per volume, tank mass and cost per volume),
// volume multiplier and additions, volume added to a parent switcher, added mass and cost, and
// NODE changes to attach nodes. The switcher sets the managed resources' maxAmount from its total
// volume (baseVolume x volumeMultiplier + volumeAdded + volume from child switchers).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ModuleB9PartSwitch : PartModule, IPartMassModifier, IPartCostModifier
{
    /// <summary>A NODE of a subtype: a new position, an offset and/or a size for an attach node.</summary>
    [Serializable]
    public class NodeChange
    {
        public string name;
        public bool hasPosition, hasSize;
        public Vector3 position, positionOffset;
        public int size;
    }

    [Serializable]
    public class PartSubtype
    {
        public string name = "", tankType = "";
        public float volumeMultiplier = 1f, volumeAdded, volumeAddedToParent, addedMass, addedCost;
        public List<NodeChange> nodes = new List<NodeChange>();
    }

    /// <summary>A resource of a tank type.</summary>
    public class TankResource
    {
        public string resourceName;
        public float unitsPerVolume;
    }

    [KSPField] public string moduleID = "";
    [KSPField] public string parentID = "";
    [KSPField] public string switcherDescription = "Subtype";
    [KSPField(guiActiveEditor = true, guiName = "Tank volume", guiFormat = "0.##")] public float baseVolume;

    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Subtype"), UI_ChooseOption(scene = UI_Scene.Editor)]
    public string currentSubtypeName = "";

    public List<PartSubtype> subtypes = new List<PartSubtype>();
    /// <summary>The volume the selected subtypes of child switchers add to this one.</summary>
    public float VolumeFromChildren;

    public PartSubtype CurrentSubtype
    {
        get { return subtypes.Find(s => s.name == currentSubtypeName) ?? (subtypes.Count > 0 ? subtypes[0] : null); }
    }

    public List<TankResource> CurrentTankType { get { return TankResources(CurrentSubtype != null ? CurrentSubtype.tankType : null); } }

    /// <summary>True when some subtype's tank holds resources.</summary>
    public bool ManagesResources { get { return subtypes.Exists(s => TankResources(s.tankType).Count > 0); } }

    /// <summary>A resource that some subtype's tank holds is this switcher's to add, size and remove.</summary>
    public bool IsManagedResource(string resourceName)
    {
        return subtypes.Exists(s => TankResources(s.tankType).Exists(t => t.resourceName == resourceName));
    }

    public float GetTotalVolume(PartSubtype subtype)
    {
        return baseVolume * subtype.volumeMultiplier + subtype.volumeAdded + VolumeFromChildren;
    }

    private static ConfigNode TankType(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("B9_TANK_TYPE"))
            if (node.GetValue("name") == name) return node;
        return null;
    }

    private static float Number(ConfigNode node, string key)
    {
        float value = 0f;
        if (node != null) node.TryGetValue(key, ref value);
        return value;
    }

    private static List<TankResource> TankResources(string tankType)
    {
        List<TankResource> list = new List<TankResource>();
        ConfigNode type = TankType(tankType);
        if (type != null)
            foreach (ConfigNode r in type.GetNodes("RESOURCE"))
                list.Add(new TankResource { resourceName = r.GetValue("name"), unitsPerVolume = Number(r, "unitsPerVolume") });
        return list;
    }

    public override void OnLoad(ConfigNode node)
    {
        // The part config lists the subtypes; a saved craft only the selection.
        if (node.HasNode("SUBTYPE"))
        {
            subtypes.Clear();
            foreach (ConfigNode st in node.GetNodes("SUBTYPE"))
            {
                PartSubtype subtype = new PartSubtype { name = st.GetValue("name") ?? "", tankType = st.GetValue("tankType") ?? "" };
                st.TryGetValue("volumeMultiplier", ref subtype.volumeMultiplier);
                st.TryGetValue("volumeAdded", ref subtype.volumeAdded);
                st.TryGetValue("volumeAddedToParent", ref subtype.volumeAddedToParent);
                st.TryGetValue("addedMass", ref subtype.addedMass);
                st.TryGetValue("addedCost", ref subtype.addedCost);
                foreach (ConfigNode n in st.GetNodes("NODE"))
                {
                    NodeChange change = new NodeChange { name = n.GetValue("name") };
                    change.hasPosition = n.HasValue("position");
                    if (change.hasPosition) change.position = Vector(n.GetValue("position"));
                    if (n.HasValue("positionOffset")) change.positionOffset = Vector(n.GetValue("positionOffset"));
                    change.hasSize = n.TryGetValue("size", ref change.size);
                    subtype.nodes.Add(change);
                }
                subtypes.Add(subtype);
            }
        }
        if (CurrentSubtype != null) currentSubtypeName = CurrentSubtype.name;
        // The part holds the selected subtype's resources and nodes from here on.
        SwitchTo(CurrentSubtype, false);
    }

    private static Vector3 Vector(string text)
    {
        string[] v = text.Split(',');
        return new Vector3(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture));
    }

    public override void OnStart(StartState state)
    {
        Fields["baseVolume"].guiActiveEditor = baseVolume > 0f;
        BaseField chooser = Fields["currentSubtypeName"];
        chooser.guiName = switcherDescription;
        UI_ChooseOption options = (UI_ChooseOption)chooser.uiControlEditor;
        options.options = subtypes.ConvertAll(s => s.name).ToArray();
        options.onFieldChanged = OnSubtypeChosen;
        options.onSymmetryFieldChanged = OnSubtypeChosen;
    }

    private void OnSubtypeChosen(BaseField field, object oldValue)
    {
        PartSubtype old = subtypes.Find(s => s.name == (string)oldValue);
        if (old != CurrentSubtype) SwitchTo(CurrentSubtype, true);
    }

    /// <summary>
    /// Puts the subtype on the part: managed resources it doesn't hold are removed, its tank is
    /// sized from the volume (fresh resources filled; on a switch all of them), its nodes are set,
    /// and a parent switcher gets the new volume.
    /// </summary>
    private void SwitchTo(PartSubtype subtype, bool refill)
    {
        if (subtype == null || part == null) return;
        List<TankResource> tank = TankResources(subtype.tankType);
        part.Resources.list.RemoveAll(r => IsManagedResource(r.resourceName) && !tank.Exists(t => t.resourceName == r.resourceName));
        foreach (TankResource t in tank)
        {
            PartResource r = part.Resources.Get(t.resourceName);
            if (r != null && !refill) continue;
            if (r == null) part.Resources.list.Add(r = new PartResource { resourceName = t.resourceName, part = part, info = PartResourceLibrary.Instance.GetDefinition(t.resourceName) });
            r.maxAmount = r.amount = GetTotalVolume(subtype) * t.unitsPerVolume;
        }
        Part prefab = part.partInfo != null ? part.partInfo.partPrefab : null;
        foreach (AttachNode node in part.attachNodes)
        {
            // Nodes that no subtype changes are left alone; the others start from the prefab's.
            if (!subtypes.Exists(s => s.nodes.Exists(n => n.name == node.id))) continue;
            AttachNode original = prefab != null && prefab != part ? prefab.FindAttachNode(node.id) : null;
            Vector3 position = original != null ? original.originalPosition : node.originalPosition;
            int size = original != null ? original.size : node.size;
            NodeChange change = subtype.nodes.Find(n => n.name == node.id);
            if (change != null)
            {
                if (change.hasPosition) position = change.position;
                position += change.positionOffset;
                if (change.hasSize) size = change.size;
            }
            node.position = node.originalPosition = position;
            node.size = size;
        }
        ModuleB9PartSwitch parent = Parent;
        if (parent != null) { parent.UpdateVolumeFromChildren(); parent.UpdateVolume(); }
    }

    private ModuleB9PartSwitch Parent
    {
        get
        {
            if (string.IsNullOrEmpty(parentID) || part == null) return null;
            foreach (PartModule m in part.Modules)
            {
                ModuleB9PartSwitch other = m as ModuleB9PartSwitch;
                if (other != null && other != this && other.moduleID == parentID) return other;
            }
            return null;
        }
    }

    private void UpdateVolumeFromChildren()
    {
        float volume = 0f;
        foreach (PartModule m in part.Modules)
        {
            ModuleB9PartSwitch child = m as ModuleB9PartSwitch;
            if (child != null && child != this && child.parentID == moduleID && child.CurrentSubtype != null)
                volume += child.CurrentSubtype.volumeAddedToParent;
        }
        VolumeFromChildren = volume;
    }

    /// <summary>Sets the selected tank's resources to the total volume times their units per volume, filled.</summary>
    public void UpdateVolume()
    {
        PartSubtype subtype = CurrentSubtype;
        if (subtype == null || part == null) return;
        foreach (TankResource t in TankResources(subtype.tankType))
        {
            PartResource r = part.Resources.Get(t.resourceName);
            if (r != null) r.maxAmount = r.amount = GetTotalVolume(subtype) * t.unitsPerVolume;
        }
    }

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
    {
        PartSubtype subtype = CurrentSubtype;
        return subtype == null ? 0f : subtype.addedMass + Number(TankType(subtype.tankType), "tankMass") * GetTotalVolume(subtype);
    }

    public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
    {
        PartSubtype subtype = CurrentSubtype;
        return subtype == null ? 0f : subtype.addedCost + Number(TankType(subtype.tankType), "tankCost") * GetTotalVolume(subtype);
    }

    public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
    public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }
}
