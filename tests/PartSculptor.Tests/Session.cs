using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PartSculptor;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh game on the stand-in host for each test: a scratch copy of the shipped GameData with
/// the plug-in installed, the plug-in's static state as a new process has it, and the main menu
/// started, as the example does.
/// </summary>
internal static class Session
{
    internal static readonly string Checkout = FindCheckout();
    private static Dictionary<FieldInfo, object> initialStatics;
    private static string root;

    private static string FindCheckout()
    {
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "GameData", "PartSculptor"))) return dir.FullName;
        throw new DirectoryNotFoundException("GameData/PartSculptor");
    }

    internal static string PluginData { get { return Path.Combine(root, "GameData", "PartSculptor", "PluginData"); } }

    /// <summary>Each static field of the plug-in back to its first value, as in a new process.</summary>
    private static void ResetStatics()
    {
        if (initialStatics == null)
        {
            initialStatics = new Dictionary<FieldInfo, object>();
            foreach (Type type in typeof(ModulePartSculptor).Assembly.GetTypes())
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsLiteral && !field.IsInitOnly && !type.ContainsGenericParameters) initialStatics[field] = field.GetValue(null);
        }
        foreach (KeyValuePair<FieldInfo, object> entry in initialStatics) entry.Key.SetValue(null, entry.Value);
    }

    /// <summary>Installs the game and opens the main menu, where the plug-in starts.</summary>
    internal static void Start(params string[] settings)
    {
        Install(settings);
        MainMenu();
    }

    internal static void MainMenu()
    {
        Host.LoadScene(GameScenes.MAINMENU);
        Host.Frame();
    }

    /// <summary>
    /// A new game folder: settings lines given replace or join those of the shipped Settings.cfg.
    /// </summary>
    internal static void Install(params string[] settings)
    {
        Host.Reset();
        ResetStatics();
        if (root != null && Directory.Exists(root)) Directory.Delete(root, true);
        root = Path.Combine(Path.GetTempPath(), "PartSculptor-tests-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(Checkout, "GameData"), Path.Combine(root, "GameData"));
        string plugins = Path.Combine(root, "GameData", "PartSculptor", "Plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(ModulePartSculptor).Assembly.Location, Path.Combine(plugins, "PartSculptor.dll"));
        if (settings.Length > 0)
        {
            string file = Path.Combine(PluginData, "Settings.cfg");
            string text = File.ReadAllText(file);
            foreach (string line in settings)
            {
                string key = line.Split('=')[0].Trim();
                int at = text.IndexOf("\t" + key + " =", StringComparison.Ordinal);
                text = at >= 0 ? text.Remove(at, text.IndexOf('\n', at) - at).Insert(at, "\t" + line)
                               : text.Insert(text.LastIndexOf('}'), "\t" + line + "\n");
            }
            File.WriteAllText(file, text);
        }
        Host.Root = root;
        Host.LoadConfig(Path.Combine(Checkout, "example", "Resources.cfg"));
    }

    internal static AvailablePart Load(string exampleFile) { return Host.LoadPart(Path.Combine(Checkout, "example", exampleFile)); }

    /// <summary>Loads the example part, enters the editor, places it as the root and starts it.</summary>
    internal static Part Place(string exampleFile = "fuelTank.cfg")
    {
        AvailablePart info = Load(exampleFile);
        Host.LoadScene(GameScenes.EDITOR);
        Part part = Host.AddPart(info);
        Host.Frame(2);
        return part;
    }

    internal static ModulePartSculptor Sculptor(this Part part) { return part.FindModuleImplementing<ModulePartSculptor>(); }

    /// <summary>A PAW edit of each axis, then frames for the change to settle.</summary>
    internal static void Stretch(Part part, float x, float y, float z)
    {
        Host.SetField(part.Sculptor(), "scaleX", x);
        Host.SetField(part.Sculptor(), "scaleY", y);
        Host.SetField(part.Sculptor(), "scaleZ", z);
        Host.Frame(3);
    }

    /// <summary>The PAW line that starts with the label, without the label.</summary>
    internal static string PawValue(Part part, string label)
    {
        foreach (string line in Host.PAW(part).Split('\n'))
            if (line.StartsWith(label + ": ", StringComparison.Ordinal)) return line.Substring(label.Length + 2);
        return null;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
            if (Path.GetFileName(dir) != "Plugins") Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
