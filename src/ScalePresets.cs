/*
 * Loads, looks up, applies and persists named scale presets: a preset sets three axis values
 * outright (absolute) or multiplies the current ones (relative). The registry keeps built-in
 * presets from one config file and user presets from another, loading both lazily on first use. A
 * preset is identified by its name, compared case-insensitively, together with its mode, so an
 * absolute and a relative preset may share a name. Lookups hand out copies, and edits to the
 * custom list are rolled back in memory if writing the file fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PartSculptor
{
    /// <summary>
    /// One preset; BuiltIn tells which list it came from and is forced to false for anything saved
    /// as custom.
    /// </summary>
    internal sealed class ScalePresetDefinition
    {
        internal string Name;
        internal bool Relative;
        internal double X;
        internal double Y;
        internal double Z;
        internal bool BuiltIn;

        internal ScalePresetDefinition(string name, bool relative, double x, double y, double z, bool builtIn)
        {
            Name = name;
            Relative = relative;
            X = x;
            Y = y;
            Z = z;
            BuiltIn = builtIn;
        }

        /// <summary>
        /// Gives callers an independent object so that changing a returned preset does not alter
        /// the registry's stored entry.
        /// </summary>
        internal ScalePresetDefinition Copy()
        {
            return new ScalePresetDefinition(Name, Relative, X, Y, Z, BuiltIn);
        }
    }

    internal static class ScalePresetMath
    {
        /// <summary>
        /// The length and the "Custom" checks use the trimmed name, because "Custom" is appended as
        /// a fixed option by AbsoluteOptionNames. The character scan covers the untrimmed name and
        /// rejects control characters and the brackets, braces and equals sign that the config
        /// format uses as syntax.
        /// </summary>
        internal static bool ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 64 || string.Equals(name.Trim(), "Custom", StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (char character in name)
                if (char.IsControl(character) || character == '=' || character == '{' || character == '}' || character == '[' || character == ']') return false;
            return true;
        }

        /// <summary>
        /// A null preset, a bad name or any axis failing ScaleMath.PositiveFinite makes the whole
        /// preset invalid.
        /// </summary>
        internal static bool Valid(ScalePresetDefinition preset)
        {
            return preset != null
                && ValidName(preset.Name)
                && ScaleMath.PositiveFinite(preset.X)
                && ScaleMath.PositiveFinite(preset.Y)
                && ScaleMath.PositiveFinite(preset.Z);
        }

        /// <summary>
        /// An invalid preset leaves the input unchanged. Relative multiplies per axis, so X=2 on
        /// input (1.5, 1, 1) gives (3, 1, 1); absolute ignores the input and returns the preset's
        /// own values.
        /// </summary>
        internal static ScaleMath.Axes Apply(ScalePresetDefinition preset, double x, double y, double z)
        {
            if (!Valid(preset)) return new ScaleMath.Axes(x, y, z);
            return preset.Relative
                ? new ScaleMath.Axes(x * preset.X, y * preset.Y, z * preset.Z)
                : new ScaleMath.Axes(preset.X, preset.Y, preset.Z);
        }
    }
    internal static class ScalePresetRegistry
    {
        static readonly List<ScalePresetDefinition> builtIns = new List<ScalePresetDefinition>();
        static readonly List<ScalePresetDefinition> custom = new List<ScalePresetDefinition>();
        /// <summary>
        /// Set by Reload before it reads anything, so a load that throws is not retried on every
        /// EnsureLoaded call.
        /// </summary>
        static bool loaded;
        static string BuiltInPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PartSculptor/PluginData/Presets.cfg"); } }
        static string CustomPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PartSculptor/PluginData/CustomPresets.cfg"); } }

        internal static void EnsureLoaded()
        {
            if (!loaded) Reload();
        }

        /// <summary>
        /// Built-ins are read first: while they load, the custom list is empty, and custom entries
        /// are then checked against the finished built-in list, so a clash is resolved in favour of
        /// the built-in. One try block covers both files, so an exception while reading built-ins
        /// also skips the custom file.
        /// </summary>
        internal static void Reload()
        {
            builtIns.Clear();
            custom.Clear();
            loaded = true;
            try
            {
                if (File.Exists(BuiltInPath))
                {
                    var root = ConfigNode.Load(BuiltInPath);
                    if (root != null)
                    {
                        // Accepts a loaded root that is itself the group node as well as a root
                        // holding one or more group nodes.
                        if (root.name == "PARTSCULPTOR_PRESETS")
                            ReadDefinitions(root, builtIns, true);
                        else foreach (var group in root.GetNodes("PARTSCULPTOR_PRESETS"))
                            ReadDefinitions(group, builtIns, true);
                    }
                }
                else RegisterToolbar.Log.Warning("Default presets not found: " + BuiltInPath);
                if (File.Exists(CustomPath))
                {
                    var root = ConfigNode.Load(CustomPath);
                    if (root != null)
                    {
                        if (root.name == "PARTSCULPTOR_CUSTOM_PRESETS")
                            ReadDefinitions(root, custom, false);
                        else foreach (var group in root.GetNodes("PARTSCULPTOR_CUSTOM_PRESETS"))
                            ReadDefinitions(group, custom, false);
                    }
                }
            }
            catch (Exception exception) { RegisterToolbar.Log.Error("Failed to load scale presets: " + exception); }
            RegisterToolbar.Log.Info("Loaded " + builtIns.Count + " default and " + custom.Count + " custom scale presets");
        }

        static void ReadDefinitions(ConfigNode root, List<ScalePresetDefinition> destination, bool isDefault)
        {
            if (root == null) return;
            foreach (var data in root.GetNodes("PRESET"))
            {
                string name = data.GetValue("name");
                // Any mode other than "relative", including a missing one, is read as absolute.
                bool relative = string.Equals(data.GetValue("mode"), "relative", StringComparison.OrdinalIgnoreCase);
                double x, y, z;
                // Axes are parsed with the invariant culture so the values Save writes come back
                // unchanged; if any of the three fails to parse, that preset is skipped.
                if (!double.TryParse(data.GetValue("x"), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !double.TryParse(data.GetValue("y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                    !double.TryParse(data.GetValue("z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    RegisterToolbar.Log.Warning("Invalid preset axes: " + name);
                    continue;
                }
                // A missing name becomes an empty string, which ValidName rejects.
                var preset = new ScalePresetDefinition(name != null ? name.Trim() : "", relative, x, y, z, isDefault);
                // Rejects invalid presets and any identity already present in this list or in the
                // other one.
                if (!ScalePresetMath.Valid(preset) || Contains(destination, preset.Name, preset.Relative) || (isDefault ? Contains(custom, preset.Name, preset.Relative) : Contains(builtIns, preset.Name, preset.Relative))) RegisterToolbar.Log.Warning("Invalid or duplicate preset: " + name);
                else destination.Add(preset);
            }
        }

        static bool SameIdentity(ScalePresetDefinition preset, string name, bool relative)
        {
            return preset.Relative == relative && string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        static bool Contains(List<ScalePresetDefinition> list, string name, bool relative)
        {
            foreach (var preset in list) if (SameIdentity(preset, name, relative)) return true;
            return false;
        }

        internal static string Key(string name, bool relative)
        {
            // Prefixes the mode, e.g. a relative preset "Wide" gives "relative:Wide"; FindByKey
            // reverses this.
            return (relative ? "relative:" : "absolute:") + name;
        }

        internal static string Key(ScalePresetDefinition preset)
        {
            return preset != null ? Key(preset.Name, preset.Relative) : null;
        }

        internal static ScalePresetDefinition FindByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The prefix match ignores case, so "ABSOLUTE:Wide" also resolves to Find("Wide",
            // false).
            if (key.StartsWith("absolute:", StringComparison.OrdinalIgnoreCase))
                return Find(key.Substring("absolute:".Length), false);
            if (key.StartsWith("relative:", StringComparison.OrdinalIgnoreCase))
                return Find(key.Substring("relative:".Length), true);
            return null;
        }

        internal static ScalePresetDefinition Find(string name, bool relative)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(name)) return null;
            // Built-ins are searched before custom entries, although loading and saving already
            // keep their identities apart.
            foreach (var preset in builtIns) if (SameIdentity(preset, name, relative)) return preset.Copy();
            foreach (var preset in custom) if (SameIdentity(preset, name, relative)) return preset.Copy();
            return null;
        }

        internal static ScalePresetDefinition Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // When both modes exist under one name, the absolute preset wins.
            return Find(name, false) ?? Find(name, true);
        }

        internal static List<ScalePresetDefinition> All()
        {
            EnsureLoaded();
            var result = new List<ScalePresetDefinition>();
            foreach (var preset in builtIns) result.Add(preset.Copy());
            foreach (var preset in custom) result.Add(preset.Copy());
            return result;
        }
        internal static List<ScalePresetDefinition> AbsolutePresets()
        {
            var result = new List<ScalePresetDefinition>();
            foreach (var preset in All())
                if (!preset.Relative) result.Add(preset);
            return result;
        }

        internal static string[] AbsoluteOptionNames()
        {
            var presets = AbsolutePresets();
            var names = new List<string>();
            foreach (var preset in presets) names.Add(preset.Name);
            // With no absolute presets, a placeholder keeps a selectable entry ahead of "Custom",
            // which is always last.
            if (names.Count == 0) names.Add("1x uniform");
            names.Add("Custom");
            return names.ToArray();
        }

        internal static bool SaveCustom(ScalePresetDefinition item, string originalName, out string error)
        {
            // Defaults the original mode to the item's own mode; a null item gives false and then
            // fails validation.
            return SaveCustom(item, originalName, item != null && item.Relative, out error);
        }

        internal static bool SaveCustom(ScalePresetDefinition item, string originalName, bool originalRelative, out string error)
        {
            EnsureLoaded();
            error = null;
            if (!ScalePresetMath.Valid(item)) { error = "Enter a name (up to 64 characters) and three positive finite values."; return false; }
            // Trims the caller's object in place, so the caller sees the stored name.
            item.Name = item.Name.Trim();
            foreach (var preset in builtIns) if (SameIdentity(preset, item.Name, item.Relative)) { error = "Built-in names are reserved. Duplicate the preset under a new name."; return false; }
            // A matching custom preset blocks the save unless it is the entry being edited,
            // identified by originalName and originalRelative.
            foreach (var preset in custom) if (SameIdentity(preset, item.Name, item.Relative) && !SameIdentity(preset, originalName, originalRelative)) { error = "A custom preset with this name already exists."; return false; }
            // Snapshot for rollback: if writing the file fails, the list is restored so memory and
            // disk stay in step.
            var oldValues = new List<ScalePresetDefinition>(custom);
            // The edited entry is removed and the copy appended, so a saved preset moves to the
            // end of the list; an empty originalName means a new preset.
            if (!string.IsNullOrEmpty(originalName)) custom.RemoveAll(p => SameIdentity(p, originalName, originalRelative));
            var copy = item.Copy(); copy.BuiltIn = false; custom.Add(copy);
            if (!Save(out error)) { custom.Clear(); custom.AddRange(oldValues); return false; }
            // Runs only after a successful write, so open parts are refreshed from the saved
            // state.
            ModulePartSculptor.RefreshPresetOptionsAll();
            return true;
        }

        internal static bool DeleteCustom(string name, out string error)
        {
            // This overload only targets absolute presets.
            return DeleteCustom(name, false, out error);
        }

        internal static bool DeleteCustom(string name, bool relative, out string error)
        {
            EnsureLoaded();
            error = null;
            var oldValues = new List<ScalePresetDefinition>(custom);
            // Only the custom list is searched, so a built-in name, a null name or an unknown name
            // removes nothing and yields this error.
            if (custom.RemoveAll(p => SameIdentity(p, name, relative)) == 0) { error = "Only custom presets can be deleted."; return false; }
            if (!Save(out error)) { custom.Clear(); custom.AddRange(oldValues); return false; }
            ModulePartSculptor.RefreshPresetOptionsAll();
            return true;
        }

        /// <summary>
        /// Writes the whole custom list, replacing the file's previous contents.
        /// </summary>
        static bool Save(out string error)
        {
            error = null;
            string temp = null;
            try
            {
                var root = new ConfigNode();
                var group = root.AddNode("PARTSCULPTOR_CUSTOM_PRESETS");
                foreach (var preset in custom)
                { var node = group.AddNode("PRESET"); node.AddValue("name", preset.Name); node.AddValue("mode", preset.Relative ? "relative" : "absolute"); node.AddValue("x", preset.X.ToString("R", CultureInfo.InvariantCulture)); node.AddValue("y", preset.Y.ToString("R", CultureInfo.InvariantCulture)); node.AddValue("z", preset.Z.ToString("R", CultureInfo.InvariantCulture)); }
                string path = CustomPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The data is written to a temp file and then swapped in with Replace or Move, so
                // a failed write leaves the existing file intact.
                temp = path + ".tmp";
                root.Save(temp);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                return true;
            }
            catch (Exception exception) { error = "Unable to save custom presets: " + exception.Message; RegisterToolbar.Log.Error(error); return false; }
            finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
        }
    }
}
