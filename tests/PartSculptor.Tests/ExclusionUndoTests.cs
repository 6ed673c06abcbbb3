/*
 * Checks two editor rules through the test host. A part excluded by its name (kerbalEVA) or by a
 * FlagSite module shows an empty PAW and refuses a scale field write, and it still comes up at
 * native size with zero module mass when a saved craft asks for 2 x 2 x 2 in flight. Each scale,
 * lock and tilt change takes one undo backup of the state before it, and a no-op Set takes none.
 * Undo or redo while a gizmo is open closes that gizmo.
 */
using System;
using System.IO;
using System.Linq;
using PartSculptor;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Excluded parts and editor undo: J28-J29.</summary>
public class ExclusionUndoTests
{
    [Theory]
    [InlineData("engineEffects.cfg", "kerbalEVA")]  // by its name alone
    [InlineData("flag.cfg", "flagpole")]            // by its FlagSite module alone
    public void EvaKerbalsAndFlagsGetNoControlsAndAreNeverScaled(string file, string name)
    {
        Session.Start();
        ConfigNode config = ConfigNode.Load(Path.Combine(Session.Checkout, "example", file)).GetNode("PART");
        config.SetValue("name", name);
        AvailablePart info = Host.LoadPart(config);
        Host.LoadScene(GameScenes.EDITOR);
        Part part = Host.AddPart(info);
        Host.Frame(2);
        Host.Select(part);
        Assert.Equal("", Host.PAW(part));
        Assert.Throws<InvalidOperationException>(() => Host.SetField(part.Sculptor(), "scaleX", 2f));
        // A craft whose saved module asks for 2 x 2 x 2 still loads at native size in flight.
        ConfigNode craft = Host.SaveShip();
        // Single demands exactly one ModulePartSculptor node, so the excluded part still saves its
        // module; only that node's axis values are edited before reloading.
        ConfigNode saved = craft.GetNode("PART").GetNodes("MODULE").Single(m => m.GetValue("name") == "ModulePartSculptor");
        foreach (string axis in new[] { "scaleX", "scaleY", "scaleZ" }) saved.SetValue(axis, "2");
        Part loaded = Host.LoadShip(craft, GameScenes.FLIGHT).Single();
        Host.Frame(5);
        // Neither the model's scale nor the module mass follows the saved 2s, so the values stored
        // in the craft are not applied to an excluded part.
        Assert.Equal(Vector3.one, loaded.transform.Find("model").localScale);
        Assert.Equal(0f, loaded.Sculptor().GetModuleMass(loaded.mass, ModifierStagingSituation.CURRENT));
    }

    [Fact]
    public void ScaleTiltAndLockChangesTakeABackupAndUndoHidesTheGizmos()
    {
        Session.Start();
        Part tank = Session.Place();
        ModulePartSculptor sculptor = tank.Sculptor();
        Host.Select(tank);
        Host.ClickEvent(sculptor, "ToggleControlsWindow");
        Host.Frame();
        Host.Type("Scale X (width)", "2");
        Host.Click("Set");
        Host.Frame();
        Assert.Equal((2f, 1), (sculptor.scaleX, Host.Backups));
        // The backup was taken before the change: it holds the old width.
        Assert.Equal("1", Host.LastBackup.GetNode("PART").GetNodes("MODULE").Single(m => m.GetValue("name") == "ModulePartSculptor").GetValue("scaleX"));
        // Setting the value it already has is no change and takes no backup.
        Host.Click("Set");
        Host.Frame();
        Assert.Equal(1, Host.Backups);
        Host.Click("Lock proportions");
        Host.Frame();
        // Locking proportions counts as a change of its own and takes the second backup.
        Assert.Equal((true, 2), (sculptor.lockAxes, Host.Backups));
        Host.SetField(sculptor, "numericTiltXDegrees", 10f);
        Host.ClickEvent(sculptor, "ApplyNumericFaceTilt");
        Assert.Equal("10.0° (X +10.0°, Z 0.0°)", Session.PawValue(tank, "Top face tilt"));
        // The numeric tilt event takes the third backup at once, with no frame run in between.
        Assert.Equal(3, Host.Backups);

        Host.ClickEvent(sculptor, "ToggleScalingGizmo");
        Host.Frame();
        Assert.True(ScaleGizmo.IsFor(sculptor));
        Host.Key(KeyCode.LeftControl, true);
        Host.Key(KeyCode.Z, true);
        Host.Frame();
        Assert.False(ScaleGizmo.IsFor(sculptor));
        Host.ClickEvent(sculptor, "ToggleFaceMorphGizmo");
        Host.Frame();
        Assert.True(FaceMorphGizmo.IsFor(sculptor));
        // LeftControl has not been released, so Y is pressed with it held; that redo closes the
        // face morph gizmo just as the undo closed the scaling one.
        Host.Key(KeyCode.Y, true);
        Host.Frame();
        Assert.False(FaceMorphGizmo.IsFor(sculptor));
    }
}
