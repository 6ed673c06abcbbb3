using System.Globalization;
using System.Linq;
using PartSculptor;
using StandIn;
using ToolbarControl_NS;
using UnityEngine;
using Xunit;

/// <summary>The start and the main jobs, driven as the example drives them: J1-J4 and J17.</summary>
public class StretchJobTests
{
    [Fact]
    public void StartRegistersWithTheToolbarAndReadsBothSettingsFiles()
    {
        Session.Install("maxScale = 5");
        // The user settings file sits next to the installed settings, and its
        // lockProportionsDefault must reach the first PAW as "On".
        System.IO.File.WriteAllText(System.IO.Path.Combine(Session.PluginData, "UserSettings.cfg"),
            "PARTSCULPTOR_USER_SETTINGS\n{\n\tlockProportionsDefault = True\n}\n");
        Session.MainMenu();
        Part part = Session.Place();
        Assert.True(ToolbarControl.registered.ContainsKey("PartSculptor_NS"));
        Assert.NotNull(RegisterToolbar.Log);
        Assert.Equal(5f, Settings.MaxScale);
        Assert.Equal("On", Session.PawValue(part, "Lock proportions"));
        // The PAW opens with the axes, and its first button browses the presets.
        string[] paw = Host.PAW(part).Split('\n');
        Assert.StartsWith("Scale X (width)", paw[0]);
        // The first line that starts with "[" counts as the first button.
        Assert.Equal("[Browse presets]", paw.First(l => l.StartsWith("[")));
    }

    [Fact]
    public void StretchingAnAxisScalesTheModelMovesNodesAndNeighbours()
    {
        Session.Start();
        Part tank = Session.Place();
        Part below = Host.AddPart(tank.partInfo, tank, "bottom", "top");
        Host.Frame(2);
        Session.Stretch(tank, 2f, 1.5f, 1f);
        Assert.Equal(new Vector3(2f, 1.5f, 1f), tank.transform.Find("model").localScale);
        // The surface node's base X of 0.625 is doubled by scale X 2.
        Assert.Equal(new Vector3(1.25f, 0f, 0f), tank.srfAttachNode.position);
        // The bottom node at -0.9375 is moved by scale Y 1.5.
        Assert.Equal(-1.40625f, tank.FindAttachNode("bottom").position.y, 4);
        // The part below still meets the stretched bottom node.
        Assert.Equal(-1.40625f - 0.9375f, below.transform.position.y, 4);
        // The volume is 2 × 1.5 × 1 = 3, which gives 180 × 3 = 540 LiquidFuel and 220 × 3 = 660
        // Oxidizer.
        Assert.Equal("3x", Session.PawValue(tank, "Volume multiplier"));
        Assert.Equal("LiquidFuel 540, Oxidizer 660", Session.PawValue(tank, "Tank capacity"));
    }

    [Fact]
    public void LockedProportionsStretchedChildrenAndCounterpartsFollowTheEdit()
    {
        Session.Start();
        Part tank = Session.Place();
        Part above = Host.AddPart(tank.partInfo, tank, "top", "bottom");
        Host.Frame(2);
        Host.SetField(tank.Sculptor(), "lockAxes", true);
        Host.SetField(tank.Sculptor(), "scaleX", 2f);
        Host.Frame(3);
        // With lockAxes on, setting only X carries the same factor to Y and Z.
        Assert.Equal(new Vector3(2f, 2f, 2f), tank.transform.Find("model").localScale);
        // With Stretch children on, halving the height halves the part above, which still sits
        // on the top node.
        Host.SetField(tank.Sculptor(), "lockAxes", false);
        Host.SetField(tank.Sculptor(), "scaleChildren", true);
        Host.SetField(tank.Sculptor(), "scaleY", 1f);
        Host.Frame(3);
        // The child takes the ratio of the parent's change rather than its absolute scale: Y goes
        // from 2 to 1, so the child gets 0.5, and X and Z, left unchanged, stay at 1.
        Assert.Equal(new Vector3(1f, 0.5f, 1f), above.transform.Find("model").localScale);
        // The tank's top node is back at 0.9375, and the child's bottom node, halved to 0.46875,
        // rests on it.
        Assert.Equal(0.9375f + 0.9375f * 0.5f, above.transform.position.y, 4);
        // A counterpart takes the edit of its twin.
        Part twin = Host.AddSymmetry(above, 2)[1];
        Host.Frame(3);
        Host.SetField(above.Sculptor(), "scaleZ", 3f);
        Host.Frame(3);
        Assert.Equal(new Vector3(1f, 0.5f, 3f), twin.transform.Find("model").localScale);
    }

    /// <summary>
    /// The dry cost as the game adds it up: the part's cost (its resources at full) and every
    /// module's delta, less the resources it now holds at full, in the PAW's format.
    /// </summary>
    private static string GameDryCost(Part part)
    {
        // Subtracting the resources at full value leaves only the empty tank's cost.
        double cost = part.partInfo.cost + part.Modules.OfType<IPartCostModifier>().Sum(m => m.GetModuleCost(part.partInfo.cost, ModifierStagingSituation.CURRENT))
            - part.Resources.Sum(r => r.maxAmount * r.info.unitCost);
        return cost.ToString("N0", CultureInfo.InvariantCulture) + " funds";
    }

    [Fact]
    public void DryMassAndCostFollowTheVolume()
    {
        Session.Start();
        Part tank = Session.Place();
        ModulePartSculptor sculptor = tank.Sculptor();
        // Unstretched the part changes nothing: dry cost 500 - (180 * 0.8 + 220 * 0.18) = 316.4.
        Assert.Equal(0f, sculptor.GetModuleCost(tank.partInfo.cost, ModifierStagingSituation.CURRENT), 2);
        Assert.Equal("316 funds", Session.PawValue(tank, "Dry cost"));
        Assert.Equal("316 funds", GameDryCost(tank));
        // Dry mass 0.25 t and dry cost 316.4, both times 4.
        Session.Stretch(tank, 2f, 2f, 1f);
        // The mass delta is 0.25 × 4 − 0.25 = 0.75, so the total dry mass is 1 t.
        Assert.Equal(0.75f, sculptor.GetModuleMass(tank.mass, ModifierStagingSituation.CURRENT), 4);
        Assert.Equal("1 t", Session.PawValue(tank, "Dry mass"));
        // 316.4 × 4 = 1,265.6, which rounds to 1,266.
        Assert.Equal("1,266 funds", Session.PawValue(tank, "Dry cost"));
        Assert.Equal("1,266 funds", GameDryCost(tank));
    }

    [Fact]
    public void ResourcesKeepTheirFillFractionAsCapacityScales()
    {
        Session.Start();
        Part tank = Session.Place();
        tank.Resources.Get("LiquidFuel").amount = 45;
        Session.Stretch(tank, 1f, 3f, 1f);
        PartResource fuel = tank.Resources.Get("LiquidFuel");
        Assert.Equal(540, fuel.maxAmount, 3);
        // 45 of 180 is a quarter full; with the capacity tripled to 540, a quarter is 135.
        Assert.Equal(135, fuel.amount, 3);
        Assert.Equal(660, tank.Resources.Get("Oxidizer").maxAmount, 3);
    }

    [Fact]
    public void AStretchedCraftLoadsInFlightWithItsValues()
    {
        Session.Start();
        Part tank = Session.Place();
        Session.Stretch(tank, 2f, 1.5f, 0.5f);
        tank.Resources.Get("Oxidizer").amount = 100;
        // The ship is saved and loaded into the flight scene, so the values must survive the round
        // trip through the save.
        Part loaded = Host.LoadShip(Host.SaveShip(), GameScenes.FLIGHT).Single();
        Host.Frame(5);
        ModulePartSculptor sculptor = loaded.Sculptor();
        Assert.Equal(new Vector3(2f, 1.5f, 0.5f), new Vector3(sculptor.scaleX, sculptor.scaleY, sculptor.scaleZ));
        Assert.Equal(new Vector3(2f, 1.5f, 0.5f), loaded.transform.Find("model").localScale);
        Assert.Equal(new Vector3(1.25f, 0f, 0f), loaded.srfAttachNode.position);
        // The volume is 2 × 1.5 × 0.5 = 1.5, so LiquidFuel is 180 × 1.5 = 270; the hand-set
        // Oxidizer amount must also survive.
        Assert.Equal(270, loaded.Resources.Get("LiquidFuel").maxAmount, 3);
        Assert.Equal(100, loaded.Resources.Get("Oxidizer").amount, 3);
        // The base mass plus the module's delta gives 0.25 × 1.5 = 0.375.
        Assert.Equal(0.375f, sculptor.GetModuleMass(loaded.mass, ModifierStagingSituation.CURRENT) + loaded.mass, 4);
    }
}
