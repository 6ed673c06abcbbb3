/*
 * Drives the PartSculptor IMGUI windows end to end through the Host and Session helpers. Each test
 * starts a session and places the example tank. It then clicks captions, types into labelled
 * fields and advances frames. Finally it asserts on the text in Host.Screen, on files under
 * Session.PluginData, on part transforms and on static globals such as ModulePartSculptor flags
 * and ScaleUserSettings values. Press and SetAxis pair an input with the frames needed before its
 * result shows. Variant loads renamed copies of the example tank, so a craft can mix parts with
 * and without the module.
 */
using System.IO;
using System.Linq;
using PartSculptor;
using StandIn;
using ToolbarControl_NS;
using UnityEngine;
using Xunit;

/// <summary>The IMGUI windows, opened from their start and driven by clicks and typing: J7, J13-J16.</summary>
public class WindowJobTests
{
    /// <summary>
    /// The inspector's toolbar button is found by this caption, so it must match the button text
    /// exactly; the same caption opens the inspector in the editor and in flight.
    /// </summary>
    private const string InspectorButton = "Inspect PartSculptor values on every vessel part";

    /// <summary>
    /// Runs two frames by default so the click has taken effect before the next assertion; settings
    /// toggles pass 1 to keep a run of clicks short.
    /// </summary>
    private static void Press(string caption, int frames = 2) { Host.Click(caption); Host.Frame(frames); }
    /// <summary>
    /// Passes the second argument on to Host.Click where a caption repeats, such as Close with a
    /// window title; it always runs two frames afterwards.
    /// </summary>
    private static void Press(string caption, string after) { Host.Click(caption, after); Host.Frame(2); }

    /// <summary>The example tank under another name and title, with or without PartSculptor.</summary>
    private static AvailablePart Variant(string name, string title, bool sculptor = true)
    {
        // Every variant starts from the same PART node in example/fuelTank.cfg, so capacities and
        // nodes match the placed tank.
        ConfigNode config = ConfigNode.Load(Path.Combine(Session.Checkout, "example", "fuelTank.cfg")).GetNode("PART");
        config.SetValue("name", name);
        // The title is what the windows list and report, for example "Short Tank".
        config.SetValue("title", title);
        // Removes every MODULE node, not only PartSculptor's; the inspector then lists the part
        // with "(no PartSculptor)".
        if (!sculptor) config.RemoveNodes("MODULE");
        return Host.LoadPart(config);
    }

    [Fact]
    public void VesselInspectorListsFiltersAndSelectsPartsInTheEditorAndInFlight()
    {
        Session.Start();
        Part tank = Session.Place();
        AvailablePart plainInfo = Variant("plainTank", "Plain Tank", false);
        // The plain tank hangs under the placed tank by its top node; two frames pass before the
        // next part is attached.
        Part plain = Host.AddPart(plainInfo, tank, "bottom", "top");
        Host.Frame(2);
        Part lowest = Host.AddPart(Variant("shortTank", "Short Tank"), plain, "bottom", "top");
        Host.Frame(2);
        // Only X of the first tank is doubled, so "Scaled parts only" shows 1 of the 3 parts.
        Session.Stretch(tank, 2f, 1f, 1f);
        Press(InspectorButton);
        // Scaled parts only: the stretched tank is listed, selected and reported.
        Assert.Contains("Current craft  1 / 3 parts", Host.Screen);
        Assert.Contains("[x] Example FL-T400 Fuel Tank\nPart: Example FL-T400 Fuel Tank", Host.Screen);
        Assert.Contains("X axis  1  2  ×", Host.Screen);
        // A 2 × 1 × 1 stretch gives volume multiplier 2, so capacity goes from 180 to 2 × 180 =
        // 360 units.
        Assert.Contains("LiquidFuel capacity  180  360  units", Host.Screen);

        // A click on the lowest part, below the window, selects it and drops the filter hiding it.
        Vector3 at = Camera.main.WorldToScreenPoint(lowest.transform.position);
        Host.Mouse(at.x, at.y);
        Host.Button(0, true);
        Host.Frame(2);
        Host.Button(0, false);
        Assert.Contains("Current craft  3 parts", Host.Screen);
        Assert.Contains("[ ] Scaled parts only", Host.Screen);
        Assert.Contains("[x] Short Tank\nPart: Short Tank", Host.Screen);

        // "plain" matches only Plain Tank, so the count drops to 1 / 3 and the row reports the
        // missing module.
        Host.Type("Filter by name:", "plain");
        Host.Frame(2);
        Assert.Contains("Current craft  1 / 3 parts", Host.Screen);
        Assert.Contains("[x] Plain Tank (no PartSculptor)\nPlain Tank\nThis part does not contain ModulePartSculptor.", Host.Screen);
        Press("Clear");
        Assert.Contains("Current craft  3 parts", Host.Screen);
        // Clicking a row by its title selects it and clears the other marks.
        Press("Example FL-T400 Fuel Tank");
        Assert.Contains("[x] Example FL-T400 Fuel Tank\n[ ] Plain Tank (no PartSculptor)\n[ ] Short Tank", Host.Screen);

        // Inspect only: the pick-and-place lock is held, and opening a PAW no longer selects.
        Press("Selection mode (inspect only)");
        Assert.True(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Host.Select(lowest);
        Host.Frame(2);
        Assert.Contains("[x] Example FL-T400 Fuel Tank", Host.Screen);
        // Closing the window must release the lock, or the editor stays unable to pick parts.
        Press("Close");
        Assert.DoesNotContain("Vessel Inspector", Host.Screen);
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Press(InspectorButton);
        Assert.Contains("=== PartSculptor - Vessel Inspector ===", Host.Screen);

        // In flight the same button opens the active vessel's list, without the editor's controls.
        Host.LoadShip(Host.SaveShip(), GameScenes.FLIGHT);
        Host.Frame(2);
        Press(InspectorButton);
        Assert.Contains("Active vessel  1 / 3 parts  [Settings]  [Close]", Host.Screen);
        Assert.DoesNotContain("Selection mode", Host.Screen);
        Assert.Contains("X axis  1  2  ×", Host.Screen);
    }

    [Fact]
    public void SettingsWindowAppliesCancelsAndSavesUserSettings()
    {
        Session.Start();
        Part tank = Session.Place();
        // UserSettings.cfg does not exist until Apply or Save; Cancel relies on that to decide
        // whether to delete it.
        string file = Path.Combine(Session.PluginData, "UserSettings.cfg");
        Press(InspectorButton);
        Press("Settings");
        // Default state: node matching is off, Lock X/Z is on and the snap step is 0.05.
        Assert.Contains("[ ] Match node sizes by default", Host.Screen);
        Assert.Contains("[x] Lock X/Z by default", Host.Screen);
        Assert.Contains("( ) 0.01  (*) 0.05  ( ) 0.10  ( ) 0.25", Host.Screen);
        // Each caption is toggled once. This turns the off defaults on, turns Lock X/Z off, picks
        // the 0.25 snap step and turns on the alternate skin.
        foreach (string caption in new[] { "Match node sizes by default", "Match attached faces by default",
            "Mirror incremental morph steps on the same sides of attached faces", "Hide PartSculptor PAW controls (keep window button)",
            "Stretch children by default", "Lock proportions by default", "Lock X/Z by default", "0.25", "Use alternate skin" })
            Press(caption, 1);
        // The field label carries the current value as a percentage, so typing 0.5 reads back as
        // 50%.
        Host.Type("Morph tip opacity: 100%", "0.5");
        Host.Frame();
        // Apply writes the file and keeps the window open, unlike Save.
        Press("Apply");
        Assert.Contains("Morph tip opacity: 50%", Host.Screen);
        Assert.Contains("Settings applied.", Host.Screen);
        string written = File.ReadAllText(file);
        foreach (string key in new[] { "matchNodeSizesDefault", "matchAttachedFacesDefault", "copyAttachedMorphStepsDefault",
            "hidePartSculptorPAWControls", "scaleChildrenDefault", "lockProportionsDefault", "useAlternateSkin" })
            Assert.Contains(key + " = True", written);
        // Lock X/Z started on, so one toggle writes False.
        Assert.Contains("lockMorphXZDefault = False", written);
        Assert.Contains("morphSnapIncrement = 0.25", written);
        // Opacity is written with two decimals.
        Assert.Contains("morphTipOpacity = 0.50", written);
        // The globals follow at once, and the PAW keeps only the controls-window button.
        Assert.True(ModulePartSculptor.MatchNodeSizesGlobal && ModulePartSculptor.MatchAttachedFacesGlobal
            && ModulePartSculptor.CopyAttachedMorphStepsGlobal && ModulePartSculptor.ScaleChildrenGlobal);
        Assert.Equal(0.25f, ScaleUserSettings.MorphSnapIncrement);
        // With the alternate skin on, WindowSkin returns the skin passed in; after Cancel it
        // returns HighLogic.Skin.
        Assert.Same(GUI.skin, ScaleUserSettings.WindowSkin(GUI.skin));
        // The PAW lists the window button first and then resource rows, with the other
        // PartSculptor controls hidden.
        Assert.StartsWith("[Show PartSculptor controls window]\nLiquidFuel", Host.PAW(tank));

        // Cancel puts back the file as it was (there was none), the globals and the PAW.
        Press("Cancel");
        Assert.DoesNotContain("PartSculptor - Settings", Host.Screen);
        Assert.False(File.Exists(file));
        Assert.False(ModulePartSculptor.MatchNodeSizesGlobal || ModulePartSculptor.ScaleChildrenGlobal);
        Assert.Equal(0.05f, ScaleUserSettings.MorphSnapIncrement);
        Assert.Same(HighLogic.Skin, ScaleUserSettings.WindowSkin(GUI.skin));
        // The placed tank's own Match node sizes field follows the global back to Off.
        Assert.Equal("Off", Session.PawValue(tank, "Match node sizes"));

        // Save writes and closes; a part placed afterwards takes the new default.
        Press("Settings");
        Press("Lock proportions by default", 1);
        // Save writes the file and closes the window in one step.
        Press("Save");
        Assert.DoesNotContain("PartSculptor - Settings", Host.Screen);
        string saved = File.ReadAllText(file);
        Assert.Contains("lockProportionsDefault = True", saved);
        // Cancel after Apply puts an existing file back byte for byte.
        Press("Settings");
        Press("Stretch children by default", 1);
        Press("Apply");
        Assert.Contains("scaleChildrenDefault = True", File.ReadAllText(file));
        Press("Cancel");
        Assert.Equal(saved, File.ReadAllText(file));
        // A part added after Save takes lockProportionsDefault as its own Lock proportions value.
        Part added = Host.AddPart(tank.partInfo, tank, "bottom", "top");
        Host.Frame(2);
        Assert.Equal("On", Session.PawValue(added, "Lock proportions"));
    }

    [Fact]
    public void PresetEditorSavesDuplicatesAppliesDeletesAndReloadsCustomPresets()
    {
        Session.Start();
        Part tank = Session.Place();
        string file = Path.Combine(Session.PluginData, "CustomPresets.cfg");
        // The tank is stretched so that New from current scale fills X, Y and Z with 1.5, 2 and 1.
        Session.Stretch(tank, 1.5f, 2f, 1f);
        Press(InspectorButton);
        Press("Edit presets");
        // A built-in preset opens read only: typing into its name changes nothing.
        Assert.Contains("Built-in preset (read only)\nUse Duplicate selected to make an editable copy.\nName\n{1x uniform}", Host.Screen);
        Host.Type("Name", "Mine");
        Host.Frame(2);
        Assert.Contains("{1x uniform}", Host.Screen);

        Press("New from current scale");
        Assert.Contains("Custom preset\nName\n{}", Host.Screen);
        Assert.Contains("X  {1.5}  Y  {2}  Z  {1}", Host.Screen);
        // "Wide [big]" is refused with this message, and no file is written.
        Host.Type("Name", "Wide [big]");
        Host.Frame();
        Press("Save custom preset");
        Assert.Contains("Enter a name (up to 64 characters) and three positive finite values.", Host.Screen);
        Assert.False(File.Exists(file));
        Host.Type("Name", "Wide");
        Host.Frame();
        // Z is raised to 3 before saving, so the absolute preset stores 1.5, 2, 3.
        Host.Type("Z", "3");
        Host.Frame();
        Press("Save custom preset");
        Assert.Contains("[Wide [absolute]]", Host.Screen);
        Assert.Contains("Saved to GameData/PartSculptor/PluginData/CustomPresets.cfg", Host.Screen);
        Assert.Contains("name = Wide\n\t\tmode = absolute\n\t\tx = 1.5\n\t\ty = 2\n\t\tz = 3", File.ReadAllText(file));

        // Duplicate appends " copy" to the name; the multiply toggle turns the copy into a
        // relative preset.
        Press("Duplicate selected");
        Assert.Contains("{Wide copy}", Host.Screen);
        Press("Multiply current axes (relative preset)", 1);
        Press("Save custom preset");
        Assert.Contains("[Wide copy [relative]]", Host.Screen);
        Assert.Contains("name = Wide copy\n\t\tmode = relative", File.ReadAllText(file));

        // The absolute preset sets the model's localScale to its stored values, whatever the scale
        // was before.
        Press("Wide [absolute]");
        Press("Apply selected to part");
        Assert.Contains("Applied Wide using PartSculptor's normal safety checks.", Host.Screen);
        Assert.Equal(new Vector3(1.5f, 2f, 3f), tank.transform.Find("model").localScale);
        // Deleting Wide removes it from the list and from the file; Wide copy stays until the
        // reload.
        Press("Delete custom preset");
        Assert.Contains("Custom preset deleted.", Host.Screen);
        Assert.DoesNotContain("[Wide [absolute]]", Host.Screen);
        Assert.DoesNotContain("name = Wide\n", File.ReadAllText(file));

        // Reload reads the files again, with a preset written outside the game.
        File.WriteAllText(file, "PARTSCULPTOR_CUSTOM_PRESETS\n{\n\tPRESET\n\t{\n\t\tname = Tall\n\t\tmode = absolute\n\t\tx = 1\n\t\ty = 4\n\t\tz = 1\n\t}\n}\n");
        Press("Reload files");
        Assert.Contains("Presets reloaded from GameData and PluginData.", Host.Screen);
        Assert.Contains("[Tall [absolute]]", Host.Screen);
        Assert.DoesNotContain("Wide copy", Host.Screen);
        // The window title picks the editor's Close, leaving the inspector open.
        Press("Close", "PartSculptor - Preset Editor");
        Assert.DoesNotContain("Preset Editor", Host.Screen);
        Assert.Contains("=== PartSculptor - Vessel Inspector ===", Host.Screen);
    }

    [Fact]
    public void ScaledValuesWindowShowsGroupedRowsAndCopiesTheReport()
    {
        Session.Start();
        Part tank = Session.Place();
        // A Y stretch of 2 doubles volume, dry mass (0.25 to 0.5), capacity (180 to 360) and the
        // top node's Y (0.9375 to 1.875).
        Session.Stretch(tank, 1f, 2f, 1f);
        Host.Select(tank);
        Host.ClickEvent(tank.Sculptor(), "ShowScaledValues");
        Host.Frame(2);
        Assert.Contains("=== PartSculptor - Scaled Values ===\nPart: Example FL-T400 Fuel Tank  [Copy report]  [Close]\n"
            + "13 changed / 20 tracked values", Host.Screen);
        Assert.Contains("Scale\nY axis  1  2  ×\nVolume multiplier  1  2  ×\nMass / Cost\nDry mass  0.25  0.5  t; exponent 3", Host.Screen);
        Assert.Contains("Resources\nLiquidFuel capacity  180  360  units", Host.Screen);
        Assert.Contains("Attach nodes\ntop position  (0, 0.9375, 0)  (0, 1.875, 0)  local", Host.Screen);
        Assert.DoesNotContain("X axis", Host.Screen);

        // Showing unchanged values adds the X and Z rows around Y.
        Press("Show unchanged values");
        Assert.Contains("Scale\nX axis  1  1  ×\nY axis  1  2  ×\nZ axis  1  1  ×", Host.Screen);
        Press("Copy report", 1);
        // The report in the copy buffer puts the part's name on its first line and separates
        // group, label, before, after and unit with tabs.
        string[] report = GUIUtility.systemCopyBuffer.Split('\n');
        Assert.Equal("PartSculptor scaled values for exampleFuelTank", report[0].TrimEnd());
        Assert.Equal("Scale\tY axis\t1\t2\t×", report[3].TrimEnd());
        // The column heading and every tracked row, unchanged ones included.
        Assert.Equal(1 + 20, report.Count(line => line.Contains('\t')));
        Press("Close");
        Assert.DoesNotContain("Scaled Values", Host.Screen);
    }

    /// <summary>
    /// Types into the field with this label and clicks the Set button that follows it, so each axis
    /// has its own Set.
    /// </summary>
    private static void SetAxis(string label, string value)
    {
        Host.Type(label, value);
        Host.Click("Set", label);
        Host.Frame(2);
    }

    [Fact]
    public void ControlsWindowFollowsTheSelectedPartAndActsAsThePawDoes()
    {
        Session.Start();
        Part tank = Session.Place();
        Part child = Host.AddPart(Variant("shortTank", "Short Tank"), tank, "bottom", "top");
        Host.Frame(2);
        Host.Select(tank);
        // The PAW event opens the window and flips the PAW button to Hide.
        Host.ClickEvent(tank.Sculptor(), "ToggleControlsWindow");
        Host.Frame(2);
        Assert.Contains("=== PartSculptor - All Controls ===\nPart:  Example FL-T400 Fuel Tank  [Close]", Host.Screen);
        Assert.Contains("[Hide PartSculptor controls window]", Host.PAW(tank));
        SetAxis("Scale X (width)", "1.5");
        SetAxis("Scale Y (height)", "2");
        SetAxis("Scale Z (depth)", "0.5");
        Assert.Equal(new Vector3(1.5f, 2f, 0.5f), tank.transform.Find("model").localScale);
        // Volume is 1.5 × 2 × 0.5 = 1.5, so dry mass goes from 0.25 to 0.375 t and both tank
        // resources are scaled by 1.5.
        Assert.Contains("Volume multiplier  1.5x\nDry mass  0.375 t", Host.Screen);
        Assert.Contains("Tank capacity  LiquidFuel 270, Oxidizer 330", Host.Screen);
        // 500 lies outside the 0.05 to 100 range, so scaleZ stays 0.5 and a message appears.
        SetAxis("Scale Z (depth)", "500");
        Assert.Contains("Scale must be between 0.05 and 100.", Host.Screen);
        Assert.Equal(0.5f, tank.Sculptor().scaleZ);

        // Swapping X and Z turns (1.5, 2, 0.5) into (0.5, 2, 1.5).
        Press("Swap X / Z");
        Assert.Equal(new Vector3(0.5f, 2f, 1.5f), tank.transform.Find("model").localScale);
        // The preset row steps back from Custom, the last option, to Half width.
        Press("<", 1);
        Press("Apply");
        Assert.Contains("Preset applied: Half width", Host.Screen);
        SetAxis("Scale Y (height)", "2");
        // Repeat preset applies Half width again to the current scale; with Y reset to 2, the
        // result is (0.5, 1, 0.5).
        Press("Repeat preset");
        Assert.Equal(new Vector3(0.5f, 1f, 0.5f), tank.transform.Find("model").localScale);
        Press("Reset scale");
        Assert.Equal(Vector3.one, tank.transform.Find("model").localScale);
        // With proportions locked, setting X to 3 moves all three axes to 3.
        Press("Lock proportions");
        SetAxis("Scale X (width)", "3");
        Assert.Equal(new Vector3(3f, 3f, 3f), tank.transform.Find("model").localScale);

        // The shared options reach the other part; Lock X/Z is this part's own.
        foreach (string option in new[] { "Stretch children", "Match node sizes", "Match attached faces", "Copy attached morph steps" })
        {
            // The shared options are toggled on the tank but must also read On in the child's PAW.
            Press(option);
            Assert.Equal("On", Session.PawValue(child, option));
        }
        // Lock X/Z is per part: it turns off on the tank while the child keeps its default On.
        Press("Lock X/Z");
        Assert.False(tank.Sculptor().lockMorphXZ);
        Assert.True(child.Sculptor().lockMorphXZ);

        // The face chosen here is the one the tilt fields apply to.
        Press("Bottom", 1);
        Host.Type("Tilt X (degrees)", "10");
        Host.Frame();
        Host.Type("Tilt Z (degrees)", "-5");
        Press("Apply face tilt");
        Assert.Contains("Bottom face tilt  11.1° (X +10.0°, Z -5.0°)", Host.Screen);
        Press("Show face morph handles");
        Assert.Contains("[Hide face morph handles]", Host.Screen);
        Press("Show scaling gizmo");
        Assert.Contains("[Show face morph handles]  [Reset face morph]\n[Hide scaling gizmo]", Host.Screen);
        // Both extra windows open alongside All Controls, and their headings show at once.
        Press("Show scaled values");
        Press("Browse presets");
        Assert.Contains("=== PartSculptor - Scaled Values ===", Host.Screen);
        Assert.Contains("=== PartSculptor - Presets ===", Host.Screen);

        // Selecting the child in the editor moves the window to it.
        Host.Select(child);
        Host.Frame(2);
        Assert.Contains("Part:  Short Tank  [Close]", Host.Screen);
        Press("Match face to parent now");
        // The match is reported through a game message, so the newest message is checked.
        Assert.StartsWith("PartSculptor: Attached top face matched", Host.Messages[Host.Messages.Count - 1]);
        Host.Select(tank);
        Host.Frame(2);
        // Reset face morph on the tank clears both tilt angles.
        Press("Reset face morph");
        Assert.Contains("Bottom face tilt  0.0° (X 0.0°, Z 0.0°)", Host.Screen);

        // This option is saved to UserSettings.cfg at once, and the PAW keeps only the window
        // button.
        Press("Hide other PartSculptor PAW controls (keep window button)");
        Assert.StartsWith("[Hide PartSculptor controls window]\nLiquidFuel", Host.PAW(tank));
        Assert.Contains("hidePartSculptorPAWControls = True", File.ReadAllText(Path.Combine(Session.PluginData, "UserSettings.cfg")));
        // The title picks this window's Close; after it, the PAW button reads Show again.
        Press("Close", "PartSculptor - All Controls");
        Assert.DoesNotContain("All Controls", Host.Screen);
        Assert.StartsWith("[Show PartSculptor controls window]", Host.PAW(tank));
    }
}
