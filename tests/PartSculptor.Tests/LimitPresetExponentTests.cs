/*
 * Drives ModulePartSculptor through PAW fields, events and the presets window, in a fresh host
 * session per test, then checks the solved axes and the PAW readouts. The cases cover clamping by
 * settings and by the editor building's career level, restricted modules that hide the controls,
 * and presets spread to symmetry counterparts. They also cover exponent rules on module fields,
 * mass, cost and resources, and crew capacity that follows volume. Most axis checks come after
 * Host.Frame or Session.Stretch, so the limits have run before the values are read.
 */
using System.IO;
using PartSculptor;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Limits (J5), presets (J6), exponent rules (J23) and crew capacity (J24), driven through the PAW.</summary>
public class LimitPresetExponentTests
{
    /// <summary>
    /// Packs the three scale fields into one vector so a whole result can be compared at once.
    /// </summary>
    private static Vector3 Axes(Part part) { ModulePartSculptor s = part.Sculptor(); return new Vector3(s.scaleX, s.scaleY, s.scaleZ); }

    /// <summary>
    /// Compares by vector distance under 1e-3 because solved axes such as 4 / 1.5 are not exact
    /// floats; the failure message prints both vectors to four decimals.
    /// </summary>
    private static void AssertAxes(Vector3 expected, Part part)
    {
        Vector3 axes = Axes(part);
        Assert.True((axes - expected).magnitude < 1e-3f, "axes " + axes.ToString("0.####") + ", expected " + expected.ToString("0.####"));
    }

    [Fact]
    public void SettingsClampTheAxesAndCapMassAndVolume()
    {
        Session.Start("minScale = 0.5", "maxScale = 3", "maxMassMultiplier = 4", "maxVolumeMultiplier = 8");
        Part tank = Session.Place();
        // Z below minScale 0.5 and X above maxScale 3 are clamped first, to 0.5 and 3, before Y is
        // solved against the mass cap.
        Host.SetField(tank.Sculptor(), "scaleZ", 0.1f);
        Host.SetField(tank.Sculptor(), "scaleX", 5f);
        // 3 x 4 x 0.5 = 6 is over the mass cap 4 (mass exponent 3), so Y is solved to 4 / 1.5.
        Host.SetField(tank.Sculptor(), "scaleY", 4f);
        Host.Frame(3);
        AssertAxes(new Vector3(3f, 4f / 1.5f, 0.5f), tank);
        // The volume works out to 3 x 2.667 x 0.5 = 4, so the mass cap of 4 binds long before the
        // volume cap of 8.
        Assert.Equal("4x", Session.PawValue(tank, "Volume multiplier"));
        Assert.Equal("Limited by maximum mass/volume multiplier", Session.PawValue(tank, "Scale safety"));
        // A null readout means the career limits row is absent, since no career was set up in this
        // session.
        Assert.Null(Session.PawValue(tank, "Career scale limits"));
        // With proportions locked the axes shrink to the cap together: 2 x 2 x 2 = 8 becomes 4.
        tank = Session.Place();
        Host.SetField(tank.Sculptor(), "lockAxes", true);
        Host.SetField(tank.Sculptor(), "scaleX", 2f);
        Host.Frame(3);
        // The cube root of 4 is about 1.587, and all three axes take that value so their product
        // is exactly the cap.
        float side = (float)System.Math.Pow(4, 1.0 / 3);
        AssertAxes(new Vector3(side, side, side), tank);
    }

    [Fact]
    public void CareerLimitsFollowTheLevelOfTheEditorBuilding()
    {
        Session.Start("maxMassMultiplier = 30");
        // Judging by the readouts below, this puts the VAB at level 1 and the SPH at level 3.
        Host.Career(1, 3);
        Part tank = Session.Place();
        Assert.Equal("VAB level 1: axes 0.75-1.5x; volume <= 3x", Session.PawValue(tank, "Career scale limits"));
        // X and Y stop at 1.5; Z is then held to the volume 3.
        Session.Stretch(tank, 2f, 1.5f, 1.5f);
        // 3 / 2.25 is about 1.333, so 1.5 x 1.5 x 1.333 gives the level's volume of 3.
        AssertAxes(new Vector3(1.5f, 1.5f, 3f / 2.25f), tank);
        Assert.Equal("Limited by VAB Career level 1 volume", Session.PawValue(tank, "Scale safety"));

        // The level of the new building applies to parts placed after the switch.
        Host.Building = EditorFacility.SPH;
        tank = Session.Place();
        Assert.Equal("SPH level 3: axes 0.25-10x; volume <= 1000x", Session.PawValue(tank, "Career scale limits"));
        Host.SetField(tank.Sculptor(), "scaleX", 20f);
        Host.Frame(3);
        // X is clamped to the level 3 maximum of 10, while Y and Z stay at 1.
        AssertAxes(new Vector3(10f, 1f, 1f), tank);
        Assert.Equal("Limited by SPH Career level 3", Session.PawValue(tank, "Scale safety"));
        // The mass cap of 30 binds before the level's volume of 1000, and the reason says so.
        Host.SetField(tank.Sculptor(), "scaleY", 10f);
        Host.Frame(3);
        // Y is solved to 3 because 10 x 3 x 1 = 30 meets the mass cap, which is well under the
        // level's volume of 1000.
        AssertAxes(new Vector3(10f, 3f, 1f), tank);
        Assert.Equal("Limited by maximum mass/volume multiplier", Session.PawValue(tank, "Scale safety"));
    }

    [Fact]
    public void CareerLimitsRefuseGrowingEachFacePastTheLimit()
    {
        Session.Start();
        Part tank = Session.Place();
        ModulePartSculptor sculptor = tank.Sculptor();
        // A bottom face wider than a level 1 building allows, made before the limits applied.
        sculptor.SetMorphFaces(new MorphFace(2f, 1f, 0f, 0f), new MorphFace(1f, 1f, 0f, 0f));
        Host.Career(1, 1);
        // The top face may not grow past 1.5, whatever the bottom face already is.
        sculptor.SetMorphFaces(new MorphFace(2f, 1f, 0f, 0f), new MorphFace(1.9f, 1f, 0f, 0f));
        // The top face is refused outright rather than clamped to 1.5, so it keeps its previous
        // width of 1.
        Assert.Equal(1f, sculptor.GetMorphFace(1).Width);
        // The bottom face may shrink while still past the limit.
        sculptor.SetMorphFaces(new MorphFace(1.8f, 1f, 0f, 0f), new MorphFace(1f, 1f, 0f, 0f));
        // Shrinking from 2 to 1.8 is accepted even though 1.8 is still past the level 1 limit of
        // 1.5.
        Assert.Equal(1.8f, sculptor.GetMorphFace(0).Width);
    }

    [Theory]
    [InlineData("wheel.cfg", "Wheel module: ModuleWheelBase")]
    [InlineData("dockingPortJr.cfg", "Docking port: ModuleDockingNode")]
    [InlineData("cargoBay.cfg", "Animation: ModuleAnimateGeneric")]
    public void RestrictedModulesHideTheScaleControls(string file, string reason)
    {
        // All three restrictions are on, so each example part is refused for its own module, and
        // the reason names that module.
        Session.Start("restrictWheels = True", "restrictDockingPorts = True", "restrictAnimatedParts = True");
        Part part = Session.Place(file);
        string paw = Host.PAW(part);
        // Neither the fields nor the bracketed event buttons may appear anywhere in the PAW text.
        foreach (string control in new[] { "Scale X (width)", "Scale Y (height)", "Scale Z (depth)", "Lock proportions", "Scale preset",
            "[Show scaling gizmo]", "[Browse presets]", "[Repeat preset]", "[Reset scale]", "[Swap X / Z]" })
            Assert.DoesNotContain(control, paw);
        Assert.Equal("Restricted: " + reason, Session.PawValue(part, "Scale safety"));
    }

    [Fact]
    public void PresetsSetTheAxesOfThePartAndItsCounterparts()
    {
        Session.Install();
        // The file goes into PluginData before the main menu is reached; the PAW chooser below
        // then lists Wide next to the built-in presets.
        File.WriteAllText(Path.Combine(Session.PluginData, "CustomPresets.cfg"),
            "PARTSCULPTOR_CUSTOM_PRESETS\n{\n\tPRESET\n\t{\n\t\tname = Wide\n\t\tmode = absolute\n\t\tx = 2\n\t\ty = 1\n\t\tz = 2\n\t}\n}\n");
        Session.MainMenu();
        Part root = Session.Place();
        Part tank = Host.AddPart(root.partInfo, root, "bottom", "srfAttach");
        Host.Frame(2);
        // The second part of the two-way symmetry set serves as the counterpart that is checked
        // alongside tank.
        Part other = Host.AddSymmetry(tank, 2)[1];
        Host.Frame(2);
        Host.Select(tank);
        ModulePartSculptor sculptor = tank.Sculptor();

        // The PAW chooser lists the absolute presets, custom ones included.
        Host.SetField(sculptor, "scalePreset", "Wide");
        Host.Frame(2);
        AssertAxes(new Vector3(2f, 1f, 2f), tank);
        AssertAxes(new Vector3(2f, 1f, 2f), other);
        Assert.Equal("Wide", Session.PawValue(other, "Scale preset"));

        // Browse presets opens on the relative list; the first toggle adds the absolute one.
        Host.ClickEvent(sculptor, "ShowPresets");
        Host.Frame();
        Assert.Contains("Longer +25%  [relative]  1 / 1.25 / 1", Host.Screen);
        Assert.DoesNotContain("Half width", Host.Screen);
        // The toggle has no label, so it is clicked by the empty string; after the click the
        // absolute Half width row appears.
        Host.Click("");
        Host.Frame();
        Host.Click("Half width  [absolute]  0.5 / 1 / 0.5");
        Host.Frame();
        Host.Click("Apply selected");
        Host.Frame(2);
        Assert.Contains("Applied Half width [absolute].", Host.Screen);
        AssertAxes(new Vector3(0.5f, 1f, 0.5f), other);
        Assert.Equal("Half width", Session.PawValue(tank, "Scale preset"));
        Host.Click("Longer +25%  [relative]  1 / 1.25 / 1");
        Host.Frame();
        Host.Click("Apply selected");
        Host.Frame(2);
        AssertAxes(new Vector3(0.5f, 1.25f, 0.5f), tank);
        // After a relative preset the chooser reads Custom rather than the relative preset's name.
        Assert.Equal("Custom", Session.PawValue(tank, "Scale preset"));

        Host.ClickEvent(sculptor, "RepeatPreset");
        Host.Frame(2);
        // Repeat applies Longer +25% again: 1.25 x 1.25 = 1.5625, and the counterpart follows.
        AssertAxes(new Vector3(0.5f, 1.5625f, 0.5f), other);
        Host.SetField(sculptor, "scaleX", 2f);
        Host.ClickEvent(sculptor, "SwapXZ");
        Host.Frame(2);
        // The X of 2 set on tank reached the counterpart, and the swap traded it with the Z of
        // 0.5.
        AssertAxes(new Vector3(0.5f, 1.5625f, 2f), other);
        Assert.Equal(new Vector3(0.5f, 1.5625f, 2f), other.transform.Find("model").localScale);
        Host.ClickEvent(sculptor, "ResetScale");
        Host.Frame(2);
        AssertAxes(Vector3.one, other);
        Assert.Equal(Vector3.one, other.transform.Find("model").localScale);
        // Reset returns every axis to 1, and the chooser shows the 1x uniform preset.
        Assert.Equal("1x uniform", Session.PawValue(other, "Scale preset"));
    }

    [Fact]
    public void ExponentRulesScaleModuleFieldsMassAndCost()
    {
        Session.Start();
        Host.LoadConfig(Path.Combine(Session.Checkout, "example", "exponents.cfg"));
        Part engine = Session.Place("engine.cfg");
        Session.Stretch(engine, 2f, 2f, 2f);
        ModuleEngines module = engine.FindModuleImplementing<ModuleEngines>();
        // Volume 8: maxThrust 200 x 8^(2/3) from GameDatabase, minThrust 20 x 8 from the part's
        // own MODULE node, mass 1.5 x 8^(2/3) and cost 1200 x 8^(1/3) from the scale type.
        Assert.Equal(800f, module.maxThrust, 3);
        Assert.Equal(160f, module.minThrust, 3);
        Assert.Equal("6 t", Session.PawValue(engine, "Dry mass"));
        Assert.Equal("2,400 funds", Session.PawValue(engine, "Dry cost"));
    }

    [Fact]
    public void ABehaviorWithoutAllowGrowShrinksButDoesNotGrow()
    {
        Session.Start();
        Host.LoadConfig(Path.Combine(Session.Checkout, "example", "exponents.cfg"));
        Part tank = Session.Place("rcsTank.cfg");
        Session.Stretch(tank, 0.5f, 1f, 1f);
        // Capacity exponent 2: 120 x 0.5^(2/3).
        Assert.Equal(120 * System.Math.Pow(0.5, 2.0 / 3.0), tank.Resources.Get("MonoPropellant").maxAmount, 3);
        // 0.5^(2/3) is about 0.63, so the capacity checked above is about 75.6.
        Session.Stretch(tank, 2f, 1f, 1.5f);
        AssertAxes(Vector3.one, tank);
        Assert.Equal("Behavior prohibits growth above 1x", Session.PawValue(tank, "Scale safety"));
        // The requested 2 x 1 x 1.5 ends at 1 x 1 x 1, not at the earlier 0.5 width, and the
        // capacity returns to its native 120.
        Assert.Equal(120, tank.Resources.Get("MonoPropellant").maxAmount, 3);
    }

    [Fact]
    public void CrewCapacityFollowsVolumeUpToTheIvaSeatsAndHoldsWithCrewAboard()
    {
        Session.Start();
        Part pod = Session.Place("pod.cfg");
        Session.Stretch(pod, 2f, 1f, 1f);
        // Volume 2 gives two seats, which shows that the pod's native capacity of 1 scales
        // linearly with volume.
        Assert.Equal(2, pod.CrewCapacity);
        // Volume 4 asks for 4 seats; the IVA has 3.
        Session.Stretch(pod, 2f, 2f, 1f);
        Assert.Equal(3, pod.CrewCapacity);
        pod.protoModuleCrew.Add(new ProtoCrewMember("Jebediah Kerman"));
        Session.Stretch(pod, 1f, 1f, 1f);
        Host.Frame(20);
        // With a kerbal aboard, shrinking back to volume 1 keeps all three seats, even after 20
        // frames.
        Assert.Equal(3, pod.CrewCapacity);
        pod.protoModuleCrew.Clear();
        Host.Frame(20);
        Assert.Equal(1, pod.CrewCapacity);
    }
}
