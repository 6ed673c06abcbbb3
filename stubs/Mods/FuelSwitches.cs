// Stand-in for two fuel switcher mods: Firespitter's FSfuelSwitch and InterstellarFuelSwitch's
// InterstellarFuelSwitch. Each offers tank setups (resourceNames and resourceAmounts: setups
// separated by ';', resources by ','; tankMass and tankCost per setup); the PAW button steps to
// the next setup and swaps the part's resources for that setup's, full. The setup's tank mass and
// cost are the module's mass and cost.
using System;
using System.Globalization;

public abstract class TankSetupSwitcher : PartModule, IPartMassModifier, IPartCostModifier
{
    [KSPField] public string resourceNames = "", resourceAmounts = "", tankMass = "", tankCost = "";
    [KSPField(isPersistant = true)] public int selectedTankSetup;

    private string[] Setups(string text) { return text.Split(';'); }
    private int Count { get { return Setups(resourceNames).Length; } }

    private static float Number(string[] list, int index)
    {
        float value;
        return index < list.Length && float.TryParse(list[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }

    private string[] Names(int setup) { return Array.ConvertAll(Setups(resourceNames)[setup].Split(','), n => n.Trim()); }

    private bool Managed(string name)
    {
        for (int i = 0; i < Count; i++) if (Array.IndexOf(Names(i), name) >= 0) return true;
        return false;
    }

    public override void OnLoad(ConfigNode node) { Assign(false); }

    [KSPEvent(guiActiveEditor = true, guiName = "Next tank setup")]
    public void NextTankSetup()
    {
        selectedTankSetup = (selectedTankSetup + 1) % Count;
        Assign(true);
    }

    /// <summary>
    /// The part holds the selected setup's resources: others this switcher manages are removed,
    /// missing ones added full, and on a switch every one of them is new.
    /// </summary>
    private void Assign(bool replace)
    {
        if (part == null || selectedTankSetup < 0 || selectedTankSetup >= Count) return;
        string[] names = Names(selectedTankSetup);
        string[] amounts = Setups(resourceAmounts)[Math.Min(selectedTankSetup, Setups(resourceAmounts).Length - 1)].Split(',');
        part.Resources.list.RemoveAll(r => Managed(r.resourceName) && (replace || Array.IndexOf(names, r.resourceName) < 0));
        for (int i = 0; i < names.Length; i++)
        {
            if (names[i].Length == 0 || part.Resources.Contains(names[i])) continue;
            double amount = Number(amounts, i);
            part.Resources.list.Add(new PartResource
            {
                resourceName = names[i], part = part, info = PartResourceLibrary.Instance.GetDefinition(names[i]),
                amount = amount, maxAmount = amount
            });
        }
    }

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return Number(Setups(tankMass), selectedTankSetup); }
    public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
    public float GetModuleCost(float defaultCost, ModifierStagingSituation sit) { return Number(Setups(tankCost), selectedTankSetup); }
    public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }
}

public class FSfuelSwitch : TankSetupSwitcher { }

public class InterstellarFuelSwitch : TankSetupSwitcher { }
