// Stand-in for the Modular Fuel Tanks (Real Fuels) mod's ModuleFuelTanks: a tank whose usable
// volume is its total volume times the utilization (in percent) and which holds the part's
// resources; ChangeTotalVolume resizes the tank and its resources with it. The tank's mass and
// cost follow its volume.
public class ModuleFuelTanks : PartModule, IPartMassModifier, IPartCostModifier
{
    [KSPField(isPersistant = true)] public string type = "Default";
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Volume", guiFormat = "0.##", guiUnits = " L")]
    public double volume;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Utilization", guiFormat = "0.#", guiUnits = "%")]
    public float utilization = 100f;
    [KSPField] public float massPerVolume, costPerVolume;
    public double totalVolume;

    public override void OnLoad(ConfigNode node)
    {
        if (utilization > 0f) totalVolume = volume * 100.0 / utilization;
    }

    /// <summary>A new total volume: the usable volume and every resource's capacity and amount follow it.</summary>
    public void ChangeTotalVolume(double newTotalVolume)
    {
        double newVolume = newTotalVolume * utilization / 100.0;
        double ratio = volume > 0.0 ? newVolume / volume : 0.0;
        foreach (PartResource r in part.Resources) { r.maxAmount *= ratio; r.amount *= ratio; }
        totalVolume = newTotalVolume;
        volume = newVolume;
    }

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return (float)(massPerVolume * volume); }
    public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
    public float GetModuleCost(float defaultCost, ModifierStagingSituation sit) { return (float)(costPerVolume * volume); }
    public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }
}
