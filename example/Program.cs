using System;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

/// <summary>
/// Does the game's part on the stand-in host: starts the game, places the part in the editor,
/// sets Scale X/Y/Z in its PAW, makes the PAW edits the part file names, then saves the craft and
/// loads it in flight, printing what a player reads at each step.
/// Usage: dotnet run --project example -- [part.cfg] [x y z]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        string here = FindCheckout();
        string partFile = args.Length == 1 || args.Length == 4 ? args[0] : Path.Combine(here, "example", "fuelTank.cfg");
        float[] axes = args.Length >= 3
            ? args.Skip(args.Length - 3).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray()
            : new[] { 2f, 1f, 1f };

        // A scratch copy of the shipped GameData, so a run writes no file of the checkout.
        string game = Path.Combine(Path.GetTempPath(), "PartSculptor-example-" + Guid.NewGuid().ToString("N"));
        CopyFolder(Path.Combine(here, "GameData"), Path.Combine(game, "GameData"));
        // Installed as the game has it: the plug-in DLL in GameData/PartSculptor/Plugins.
        Directory.CreateDirectory(Path.Combine(game, "GameData", "PartSculptor", "Plugins"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "PartSculptor.dll"), Path.Combine(game, "GameData", "PartSculptor", "Plugins", "PartSculptor.dll"));
        Host.Root = game;
        // The game reads every config it finds: here the example's files that hold no part
        // (resources, exponent rules).
        foreach (string config in Directory.GetFiles(Path.Combine(here, "example"), "*.cfg"))
            if (ConfigNode.Load(config).GetNode("PART") == null) Host.LoadConfig(config);

        Host.LoadScene(GameScenes.MAINMENU);
        Host.Frame();
        AvailablePart info = Host.LoadPart(partFile);

        Host.LoadScene(GameScenes.EDITOR);
        Part part = Host.AddPart(info);
        Host.Frame(2);
        Host.Select(part);
        PartModule sculptor = part.Modules["ModulePartSculptor"];
        string result = " stretched to " + string.Join(" x ", axes.Select(a => a.ToString(CultureInfo.InvariantCulture)));
        try
        {
            Host.SetField(sculptor, "scaleX", axes[0]);
            Host.SetField(sculptor, "scaleY", axes[1]);
            Host.SetField(sculptor, "scaleZ", axes[2]);
        }
        // A part PartSculptor leaves alone, such as an EVA kerbal, shows no Scale controls.
        catch (InvalidOperationException ex) { result = ": " + ex.Message; }
        Host.Frame(5);
        Console.WriteLine("== Editor: " + info.title + result);
        Print(part);
        // The part file may name PAW edits a player makes next (an EXAMPLE node): "set = label:
        // value" for a field, "click = label" for a button. The part is printed after each.
        ConfigNode steps = ConfigNode.Load(partFile).GetNode("EXAMPLE") ?? new ConfigNode("EXAMPLE");
        foreach (ConfigNode.Value step in steps.values)
        {
            PawEdit(part, step.name, step.value);
            Host.Frame(5);
            Console.WriteLine("== Editor: " + step.name + " " + step.value);
            Print(part);
        }

        ConfigNode craft = Host.SaveShip();
        Part loaded = Host.LoadShip(craft, GameScenes.FLIGHT)[0];
        Host.Frame(5);
        Host.Select(loaded);
        Console.WriteLine("== Flight: the saved craft loaded");
        Print(loaded);

        Directory.Delete(game, true);
        return 0;
    }

    private static void Print(Part part)
    {
        Console.WriteLine("-- PAW");
        Console.Write(Host.PAW(part));
        Console.WriteLine("-- Model scale: " + part.transform.Find("model").localScale.ToString("0.###"));
        foreach (AttachNode node in part.attachNodes.Concat(new[] { part.srfAttachNode }).Where(n => n != null))
            Console.WriteLine("-- Node " + node.id + ": position " + node.position.ToString("0.###") + ", size " + node.size);
        foreach (PartModule module in part.Modules.Where(m => m.moduleName != "ModulePartSculptor" && m.Fields.Count > 0))
            Console.WriteLine("-- " + module.moduleName + ": " + string.Join(", ", module.Fields.Select(f => f.name + " = " + Convert.ToString(f.GetValue(module), CultureInfo.InvariantCulture))));
        foreach (PartResource resource in part.Resources)
            Console.WriteLine("-- Resource " + resource.resourceName + ": " + Number(resource.amount) + " / " + Number(resource.maxAmount));
        float mass = 0f, cost = 0f;
        foreach (PartModule module in part.Modules)
        {
            if (module is IPartMassModifier) mass += ((IPartMassModifier)module).GetModuleMass(part.mass, ModifierStagingSituation.CURRENT);
            if (module is IPartCostModifier) cost += ((IPartCostModifier)module).GetModuleCost(part.partInfo.cost, ModifierStagingSituation.CURRENT);
        }
        Console.WriteLine("-- GetModuleMass: " + Number(mass) + " (dry mass " + Number(part.mass + mass) + " t)");
        // The game's dry cost: the part's cost and the modules' deltas, less its resources at full.
        double dryCost = part.partInfo.cost + cost - part.Resources.Sum(r => r.maxAmount * r.info.unitCost);
        Console.WriteLine("-- GetModuleCost: " + Number(cost) + " (dry cost " + Number(dryCost) + ")");
    }

    /// <summary>Sets the shown PAW field, or clicks the shown PAW button, that has that label.</summary>
    private static void PawEdit(Part part, string kind, string text)
    {
        int colon = text.IndexOf(':');
        string label = kind == "set" && colon > 0 ? text.Substring(0, colon).Trim() : text.Trim();
        foreach (PartModule module in part.Modules)
        {
            if (kind == "set")
                foreach (BaseField field in module.Fields)
                    if (field.guiActiveEditor && field.guiName == label) { Host.SetField(module, field.name, text.Substring(colon + 1).Trim()); return; }
            if (kind == "click")
                foreach (BaseEvent e in module.Events)
                    if (e.guiActiveEditor && e.guiName == label) { Host.ClickEvent(module, e.name); return; }
        }
        throw new ArgumentException("No PAW control " + text + " to " + kind);
    }

    /// <summary>Up to four decimals; a value that rounds to zero prints as 0, not -0.</summary>
    private static string Number(double value)
    {
        string text = value.ToString("0.####", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    private static string FindCheckout()
    {
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "GameData", "PartSculptor"))) return dir.FullName;
        throw new DirectoryNotFoundException("GameData/PartSculptor not found above " + AppContext.BaseDirectory);
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
