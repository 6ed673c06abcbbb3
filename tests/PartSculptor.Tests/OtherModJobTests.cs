/*
 * Places example parts that carry other mods' modules, stretches them with Session.Stretch, and
 * checks the model scale, attach nodes, resource capacities and amounts, mass and PAW readouts
 * that follow. The stretch has to combine with TweakScale's factor, B9 subtypes, ModuleFuelTanks
 * volume and the NextTankSetup event of the fsTank and ifsTank parts. It must also keep a rounded
 * integer field's native value across subtype changes.
 */
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>The jobs with other mods, driven through their example parts: J19-J22.</summary>
public class OtherModJobTests
{
    [Fact]
    public void TweakScaleFactorCombinesWithTheStretch()
    {
        Session.Start();
        Part tank = Session.Place("tweakScaleTank.cfg");
        Session.Stretch(tank, 2f, 1f, 1f);
        Host.SetField(tank.Modules["TweakScale"], "currentScaleFactor", 1.5f);
        // OnPartScaleChanged applies the combined scale at once, before another frame.
        Assert.Equal(new Vector3(3f, 1.5f, 1.5f), tank.transform.Find("model").localScale);
        // The stretch is along X only, so the top node's height carries just TweakScale's 1.5.
        Assert.Equal(0.9375f * 1.5f, tank.FindAttachNode("top").position.y, 4);
        // 180 x 2 (the stretch volume) x 3.375 (which is 1.5 cubed) = 1215 units.
        Assert.Equal(180 * 2 * 3.375, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // 0.25 t x 2 x 3.375 = 1.6875 t.
        Assert.Equal(0.25f * 2f * 3.375f, tank.ModifiedMass(), 4);
    }

    [Fact]
    public void B9VolumeCapacitiesNodesAndMassFollowTheStretchAndSubtypes()
    {
        Session.Start();
        Part tank = Session.Place("b9Tank.cfg");
        ModuleB9PartSwitch fuel = (ModuleB9PartSwitch)tank.Modules[0], length = (ModuleB9PartSwitch)tank.Modules[1];
        tank.Resources.Get("LiquidFuel").amount = 90;
        Session.Stretch(tank, 1f, 2f, 1f);
        // Doubling Y doubles the switcher's volume to 800.
        Assert.Equal("800", Session.PawValue(tank, "Tank volume"));
        Assert.Equal(360, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // The tank was half full at 90 of 180 and stays half full: 180 of 360; oxidizer grows to
        // 440.
        Assert.Equal(180, tank.Resources.Get("LiquidFuel").amount, 3);
        Assert.Equal(440, tank.Resources.Get("Oxidizer").maxAmount, 3);
        Host.SetField(fuel, "currentSubtypeName", "LiquidFuel");
        Host.Frame(3);
        // An all-fuel subtype puts the whole stretched volume of 800 into LiquidFuel and drops
        // Oxidizer.
        Assert.Equal(800, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        Assert.False(tank.Resources.Contains("Oxidizer"));
        // Long adds 200 units to the fuel switcher and moves the bottom node, both stretched.
        Host.SetField(length, "currentSubtypeName", "Long");
        Host.Frame(3);
        // (400 + 200) x 2 = 1200 units.
        Assert.Equal(1200, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // The Long subtype's bottom node at -1.40625 is doubled by the Y stretch.
        Assert.Equal(-1.40625f * 2f, tank.FindAttachNode("bottom").position.y, 4);
        // Dry mass 0.25 t, tank 600 x 0.0001 t and Long's 0.1 t, all doubled.
        Assert.Equal((0.25f + 0.06f + 0.1f) * 2f, tank.ModifiedMass(), 4);
    }

    [Fact]
    public void ASubtypeChangeKeepsTheNativeValueOfARoundedIntegerField()
    {
        Session.Start();
        string file = System.IO.Path.Combine(Session.Checkout, "example", "b9Tank.cfg");
        Host.LoadConfig(file);
        ConfigNode partNode = ConfigNode.Load(file).GetNode("PART"), animation = partNode.AddNode("MODULE");
        animation.AddValue("name", "ModuleAnimateGeneric");
        animation.AddValue("CrewCapacity", "3");
        // The exponent rule goes into the part's third MODULE node; a value of 1 makes
        // CrewCapacity scale linearly with the stretch.
        ConfigNode rule = partNode.GetNodes("MODULE")[2].AddNode("TWEAKSCALEEXPONENTS");
        rule.AddValue("name", "ModuleAnimateGeneric");
        rule.AddValue("CrewCapacity", "1");
        Host.LoadScene(GameScenes.EDITOR);
        Part tank = Host.AddPart(Host.LoadPart(partNode));
        Host.Frame(2);
        ModuleAnimateGeneric module = tank.FindModuleImplementing<ModuleAnimateGeneric>();
        // Linear stretch 1.5: 3 x 1.5 = 4.5 is written as 5, and a subtype change keeps 3 as native.
        Session.Stretch(tank, 1.5f, 1.5f, 1.5f);
        Assert.Equal(5, module.CrewCapacity);
        Host.SetField(tank.Modules[0], "currentSubtypeName", "LiquidFuel");
        Host.Frame(3);
        // The subtype change rescales from the kept native 3, so the rounded 5 stays as it was.
        Assert.Equal(5, module.CrewCapacity);
        Session.Stretch(tank, 1f, 1f, 1f);
        // Returning to 1 x gives 3, not 5, which shows the native value was never overwritten by
        // the rounded one.
        Assert.Equal(3, module.CrewCapacity);
    }

    [Fact]
    public void ModularFuelTankVolumeFollowsTheStretch()
    {
        Session.Start();
        Part tank = Session.Place("mftTank.cfg");
        tank.Resources.Get("Oxidizer").amount = 110;
        Session.Stretch(tank, 2f, 1f, 1f);
        ModuleFuelTanks mft = tank.FindModuleImplementing<ModuleFuelTanks>();
        // The stretch doubles volume to 800, while totalVolume reads 1000.
        Assert.Equal(800, mft.volume, 3);
        Assert.Equal(1000, mft.totalVolume, 3);
        Assert.Equal("800 L", Session.PawValue(tank, "Volume"));
        Assert.Equal(360, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // 110 of 220 oxidizer was half full and stays half full: 220 of 440.
        Assert.Equal(220, tank.Resources.Get("Oxidizer").amount, 3);
        // Dry mass 0.25 t doubled, and the tank's 800 L x 0.0001 t, which it sizes itself.
        Assert.Equal("0.58 t", Session.PawValue(tank, "Dry mass"));
    }

    [Theory]
    [InlineData("fsTank.cfg", "MonoPropellant", 400, 0.05f)]
    [InlineData("ifsTank.cfg", "LiquidFuel", 800, 0.02f)]
    public void FuelSwitchIsSeenAndResourcesRebased(string file, string resource, double capacity, float tankMass)
    {
        Session.Start();
        Part tank = Session.Place(file);
        Session.Stretch(tank, 2f, 1f, 1f);
        Host.ClickEvent(tank.Modules[0], "NextTankSetup");
        Host.Frame(3);
        // The new setup's authored capacity and its tank mass, doubled with the stretch.
        Assert.Equal(1, tank.Resources.Count);
        Assert.Equal(capacity, tank.Resources.Get(resource).maxAmount, 3);
        // For the fsTank case: (0.25 + 0.05) x 2 = 0.6 t.
        Assert.Equal((0.25f + tankMass) * 2f, tank.ModifiedMass(), 4);
        Host.ClickEvent(tank.Modules[0], "NextTankSetup");
        Host.Frame(3);
        // A second NextTankSetup cycles back to the fuel and oxidizer setup, 180 and 220 doubled.
        Assert.Equal(360, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        Assert.Equal(440, tank.Resources.Get("Oxidizer").maxAmount, 3);
    }
}
