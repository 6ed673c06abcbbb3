/*
 * Checks how Settings.Load parses PARTSCULPTOR_SETTINGS blocks and repairs values that are out of
 * range or cannot be parsed. The constructor snapshots state and builds the temp tree, LoadFresh
 * writes a file and clears both loaded flags before each read, and Dispose puts everything back.
 * The Settings collection keeps xUnit from running these tests in parallel with others in that
 * collection while they change shared statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PartSculptor;
using Xunit;

// Settings.Load reads Settings.cfg under KSPUtil.ApplicationRootPath. Each test points that path
// at a temporary folder and puts every static field it touches back afterwards.
[Collection("Settings")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Non-public fields are included, since the loaded flags and cached values are reached through
    /// these flags.
    /// </summary>
    const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    readonly Dictionary<FieldInfo, object> savedFields = new Dictionary<FieldInfo, object>();
    readonly string savedRootPath = KSPUtil.ApplicationRootPath;
    readonly KSP_Log.Log savedLog = RegisterToolbar.Log;
    readonly string root;

    /// <summary>
    /// Consts and static readonly fields are skipped in the snapshot, so only fields that can be
    /// written back are saved.
    /// </summary>
    public SettingsTests()
    {
        // ScaleUserSettings.Load runs inside Settings.Load and caches what it reads.
        foreach (Type type in new[] { typeof(Settings), typeof(ScaleUserSettings) })
            foreach (FieldInfo field in type.GetFields(StaticFields))
                if (!field.IsLiteral && !field.IsInitOnly)
                    savedFields[field] = field.GetValue(null);
        // The N format gives 32 hex digits with no dashes, so each test instance gets a folder of
        // its own.
        root = Path.Combine(Path.GetTempPath(), "PartSculptorSettingsTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "GameData", "PartSculptor", "PluginData"));
        SetRootPath(root + Path.DirectorySeparatorChar);
        RegisterToolbar.Log = new KSP_Log.Log("PartSculptor", KSP_Log.Log.LEVEL.ERROR);
    }

    public void Dispose()
    {
        foreach (KeyValuePair<FieldInfo, object> saved in savedFields)
            saved.Key.SetValue(null, saved.Value);
        SetRootPath(savedRootPath);
        RegisterToolbar.Log = savedLog;
        // Deletes recursively, which removes any Settings.cfg a test wrote.
        Directory.Delete(root, true);
    }

    static void SetRootPath(string path)
    {
        // The property's setter is non-public; GetSetMethod(true) returns it anyway.
        typeof(KSPUtil).GetProperty("ApplicationRootPath").GetSetMethod(true).Invoke(null, new object[] { path });
    }

    static void SetLoaded(Type type, bool value)
    {
        // While loaded is true, Settings.Load does not read the file again, as the last test
        // shows.
        type.GetField("loaded", StaticFields).SetValue(null, value);
    }

    string SettingsFile
    {
        get { return Path.Combine(root, "GameData", "PartSculptor", "PluginData", "Settings.cfg"); }
    }

    /// <summary>
    /// For example, Block("a = 1") gives "PARTSCULPTOR_SETTINGS\n{\na = 1\n}\n"; blocks can be
    /// joined to test overriding.
    /// </summary>
    static string Block(params string[] lines)
    {
        return "PARTSCULPTOR_SETTINGS\n{\n" + string.Join("\n", lines) + "\n}\n";
    }

    /// <summary>
    /// A null text leaves whatever file is already there, or none at all; clearing both flags
    /// forces ScaleUserSettings to be read again too.
    /// </summary>
    void LoadFresh(string settingsText)
    {
        if (settingsText != null)
            File.WriteAllText(SettingsFile, settingsText);
        SetLoaded(typeof(Settings), false);
        SetLoaded(typeof(ScaleUserSettings), false);
        Settings.Load();
    }

    [Fact]
    public void LoadRepairsMalformedValues()
    {
        LoadFresh(Block("minScale = -1", "maxScale = 0.0005", "incrementSmall = NaN", "maxFaceTilt = 4.5",
            "maxMassMultiplier = Infinity", "warnMassMultiplier = 1", "resourceFallbackSeconds = 0.5",
            "dockingStockSizeTolerance = 0.3", "effectRefreshSeconds = 0.2",
            "careerLevel1MinScale = 0", "careerLevel1MaxScale = 0.5",
            "careerLevel2MinScale = 5", "careerLevel2MaxScale = 4",
            "careerLevel3MinScale = Infinity", "careerLevel3MaxScale = -Infinity", "careerLevel3MaxVolume = -1"));
        // MaxScale is checked against the repaired MinScale.
        Assert.Equal(0.001f, Settings.MinScale);
        // minScale -1 is repaired to 0.001, and maxScale 0.0005, which is under that, becomes 10 x
        // the minimum.
        Assert.Equal(0.001f * 10f, Settings.MaxScale);
        // Each of these falls outside its range and gets its default: NaN, tilt 4.5 over 4,
        // infinite mass, warn 1, 0.5 s under 1, tolerance 0.3 over 0.25, and 0.2 s under 0.25.
        Assert.Equal(0.05f, Settings.IncrementSmall);
        Assert.Equal(Settings.DefaultMaxFaceTilt, Settings.MaxFaceTilt);
        Assert.Equal(10000f, Settings.MaxMassMultiplier);
        Assert.Equal(100f, Settings.WarnMassMultiplier);
        Assert.Equal(10f, Settings.ResourceFallbackSeconds);
        Assert.Equal(0.05f, Settings.DockingStockSizeTolerance);
        Assert.Equal(2f, Settings.EffectRefreshSeconds);
        // A career maximum under the minimum becomes the larger of the minimum and its default.
        Assert.Equal(0.75f, Settings.CareerLevel1MinScale);
        // Level 1: min 0 goes to its default 0.75, and max 0.5 becomes max(0.75, 1.5) = 1.5; level
        // 2's max 4 under min 5 becomes 5.
        Assert.Equal(1.5f, Settings.CareerLevel1MaxScale);
        Assert.Equal(5f, Settings.CareerLevel2MaxScale);
        Assert.Equal(0.25f, Settings.CareerLevel3MinScale);
        Assert.Equal(10f, Settings.CareerLevel3MaxScale);
        Assert.Equal(1000f, Settings.CareerLevel3MaxVolume);

        LoadFresh(Block("minScale = 2", "maxScale = 1", "warnMassMultiplier = Infinity",
            "resourceFallbackSeconds = Infinity", "dockingStockSizeTolerance = -0.01", "effectRefreshSeconds = Infinity"));
        // min 2 is kept, and max 1 becomes 10 x 2 = 20.
        Assert.Equal(20f, Settings.MaxScale);
        Assert.Equal(100f, Settings.WarnMassMultiplier);
        Assert.Equal(10f, Settings.ResourceFallbackSeconds);
        Assert.Equal(0.05f, Settings.DockingStockSizeTolerance);
        Assert.Equal(2f, Settings.EffectRefreshSeconds);
    }

    [Fact]
    public void LoadKeepsBoundaryValuesAndLetsLaterBlocksOverride()
    {
        // Set before loading, so the unparsable abc below is shown to leave this value rather than
        // reset it to the default.
        Settings.IncrementSmall = 0.07f;
        LoadFresh(Block("minScale = 0.5", "maxScale = 3", "maxFaceTilt = 1", "warnMassMultiplier = 2") +
            Block("maxScale = 8", "maxFaceTilt = 4", "incrementSmall = abc", "warnVolumeMultiplier = 1.5",
                "resourceFallbackSeconds = 1", "dockingStockSizeTolerance = 0.25", "effectRefreshSeconds = 0.25",
                "careerLevel1MinScale = 2", "careerLevel1MaxScale = 2") +
            "OTHER_SETTINGS\n{\nminScale = 9\n}\n");
        // Later blocks win, absent keys keep earlier values, other nodes and unparsable values are ignored.
        Assert.Equal(0.5f, Settings.MinScale);
        // maxScale comes from the second block, and minScale keeps the first block's 0.5, since
        // OTHER_SETTINGS' 9 is ignored.
        Assert.Equal(8f, Settings.MaxScale);
        Assert.Equal(2f, Settings.WarnMassMultiplier);
        Assert.Equal(0.07f, Settings.IncrementSmall);
        // Values right on a limit are kept.
        Assert.Equal(4f, Settings.MaxFaceTilt);
        Assert.Equal(1.5f, Settings.WarnVolumeMultiplier);
        Assert.Equal(1f, Settings.ResourceFallbackSeconds);
        Assert.Equal(0.25f, Settings.DockingStockSizeTolerance);
        Assert.Equal(0.25f, Settings.EffectRefreshSeconds);
        // A career minimum equal to its maximum is kept, unlike MinScale and MaxScale below.
        Assert.Equal(2f, Settings.CareerLevel1MaxScale);

        // MaxScale must exceed MinScale; equal is repaired.
        LoadFresh(Block("minScale = 3", "maxScale = 3", "dockingStockSizeTolerance = 0"));
        // Equal values are repaired to 10 x 3 = 30.
        Assert.Equal(30f, Settings.MaxScale);
        // Zero is the lower boundary of the tolerance and is kept.
        Assert.Equal(0f, Settings.DockingStockSizeTolerance);
    }

    [Fact]
    public void LoadWithoutAFileRepairsCurrentValuesAndReadsOnlyOnce()
    {
        // With no file present, Load still repairs the value already in memory.
        Settings.MinScale = 0f;
        LoadFresh(null);
        Assert.Equal(0.001f, Settings.MinScale);
        // Once loaded, later calls do not read the file, even one that appeared since.
        File.WriteAllText(SettingsFile, Block("minScale = 0.5"));
        // The loaded flag is still set, so the new file is not read.
        Settings.Load();
        Assert.Equal(0.001f, Settings.MinScale);
        // Clearing the flags lets the file written above be read at last.
        LoadFresh(null);
        Assert.Equal(0.5f, Settings.MinScale);
    }
}
