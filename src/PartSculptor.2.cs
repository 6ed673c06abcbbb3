using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PartSculptor
{
    internal sealed class NodeGeometryHistory
    {
        internal const string SurfaceId = "$surface";
        const string SaveNode = "PARTSCULPTOR_NODE_HISTORY";
        /// <summary>
        /// This is compared against a squared length, so vectors count as equal within a distance
        /// of 0.001. For example, an offset of 0.001 on one axis gives 1e-6, which still counts as
        /// near.
        /// </summary>
        const float EpsilonSquared = 1e-6f;

        internal static bool Near(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude <= EpsilonSquared; }
        internal static bool Near(Vector3 a, Vector3 b, Vector3 c) { return Near(a, b) && Near(b, c); }

        /// <summary>
        /// Native fields hold the unscaled geometry. Written fields hold what this tool last put on
        /// the node, and they are meaningful only when HasWritten is set.
        /// </summary>
        internal sealed class Record
        {
            internal Vector3 NativePosition, NativeOriginal, NativeOrientation;
            internal int NativeSize;
            internal Vector3 StretchedPosition;
            internal Vector3 WrittenPosition, WrittenOriginal, WrittenOrientation;
            internal int WrittenSize;
            internal bool HasWritten;
        }

        readonly Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.Ordinal);
        internal Record Find(string id)
        {
            Record result;
            return !string.IsNullOrEmpty(id) && records.TryGetValue(id, out result) ? result : null;
        }
        /// <summary>
        /// Seeding never overwrites an existing record. The stretched position starts equal to the
        /// native position.
        /// </summary>
        internal Record Seed(string id, Vector3 position, Vector3 original, Vector3 orientation, int size)
        {
            var existing = Find(id);
            if (existing != null) return existing;
            var record = new Record
            {
                NativePosition = position,
                NativeOriginal = original,
                NativeOrientation = orientation,
                NativeSize = size,
                StretchedPosition = position
            };
            records[id] = record;
            return record;
        }
        internal bool WasWritten(string id, AttachNode node)
        {
            var record = Find(id);
            return record != null && record.HasWritten && node != null &&
                Near(node.position, record.WrittenPosition) &&
                Near(node.originalPosition, record.WrittenOriginal) &&
                Near(node.orientation, record.WrittenOrientation) &&
                node.size == record.WrittenSize;
        }
        internal bool ChangedExternally(Part part)
        {
            if (part == null) return false;
            foreach (var node in part.attachNodes)
                if (node != null && !string.IsNullOrEmpty(node.id) && (Find(node.id) == null || !WasWritten(node.id, node))) return true;
            var surface = part.srfAttachNode;
            // The surface node is checked only once a record for it exists. Without a record, it
            // never signals a change.
            return surface != null && Find(SurfaceId) != null && !WasWritten(SurfaceId, surface);
        }
        internal Record Adopt(string id, AttachNode node, float baseFactor)
        {
            var record = Find(id);
            if (record == null || node == null) return record;
            // A base factor at or below the tolerance, including zero or a negative value, is
            // treated as 1, so the division below never divides by zero. For example, a node at
            // (2,0,0) with factor 2 is adopted as native (1,0,0).
            float factor = baseFactor > EpsilonSquared ? baseFactor : 1f;
            // Only fields that no longer match what this tool last wrote are taken as the new
            // native values. Fields still equal to the written values keep their stored native
            // values. Positions are divided back to unscaled size, but orientation and size are
            // copied as they are.
            if (!record.HasWritten || !Near(node.position, record.WrittenPosition)) record.NativePosition = node.position / factor;
            if (!record.HasWritten || !Near(node.originalPosition, record.WrittenOriginal)) record.NativeOriginal = node.originalPosition / factor;
            if (!record.HasWritten || !Near(node.orientation, record.WrittenOrientation)) record.NativeOrientation = node.orientation;
            if (!record.HasWritten || node.size != record.WrittenSize) record.NativeSize = node.size;
            return record;
        }
        internal void RecordStretched(string id, Vector3 stretched)
        {
            var record = Find(id);
            if (record != null) record.StretchedPosition = stretched;
        }
        internal void RecordFinal(Part part)
        {
            if (part == null) return;
            foreach (var node in part.attachNodes)
                if (node != null && !string.IsNullOrEmpty(node.id)) RecordFinal(node.id, node);
            // The surface node is recorded only if it was seeded, which keeps it in step with
            // ChangedExternally.
            if (part.srfAttachNode != null && Find(SurfaceId) != null) RecordFinal(SurfaceId, part.srfAttachNode);
        }
        void RecordFinal(string id, AttachNode node)
        {
            var record = Find(id);
            if (record == null || node == null) return;
            record.WrittenPosition = node.position;
            record.WrittenOriginal = node.originalPosition;
            record.WrittenOrientation = node.orientation;
            record.WrittenSize = node.size;
            record.HasWritten = true;
        }
        static void WriteVector(ConfigNode node, string key, Vector3 vector)
        {
            // The "R" format round-trips the float exactly. Without it, reloaded written values
            // could drift past the tolerance and look like an outside change.
            node.AddValue(key + "X", vector.x.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(key + "Y", vector.y.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(key + "Z", vector.z.ToString("R", CultureInfo.InvariantCulture));
        }
        static bool ReadVector(ConfigNode node, string key, out Vector3 result)
        {
            result = Vector3.zero;
            float x, y, z;
            if (!float.TryParse(node.GetValue(key + "X"), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(node.GetValue(key + "Y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(node.GetValue(key + "Z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            result = new Vector3(x, y, z);
            return true;
        }
        internal void Load(ConfigNode owner)
        {
            records.Clear();
            if (owner == null) return;
            foreach (var data in owner.GetNodes(SaveNode))
            {
                var id = data.GetValue("id");
                Vector3 native, nativeOriginal, normal, stretched, written, writtenOriginal, writtenNormal;
                int nativeSize, writtenSize;
                // An entry missing any field or holding NaN or Infinity is skipped entirely. For a
                // repeated id, the first entry wins.
                if (!string.IsNullOrEmpty(id) && !records.ContainsKey(id) &&
                    ReadVector(data, "native", out native) && ReadVector(data, "nativeOriginal", out nativeOriginal) &&
                    ReadVector(data, "nativeNormal", out normal) && ReadVector(data, "stretched", out stretched) &&
                    ReadVector(data, "written", out written) && ReadVector(data, "writtenOriginal", out writtenOriginal) &&
                    ReadVector(data, "writtenNormal", out writtenNormal) &&
                    int.TryParse(data.GetValue("nativeSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out nativeSize) &&
                    int.TryParse(data.GetValue("writtenSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out writtenSize))
                {
                    records[id] = new Record
                    {
                        NativePosition = native, NativeOriginal = nativeOriginal, NativeOrientation = normal, NativeSize = nativeSize,
                        StretchedPosition = stretched, WrittenPosition = written, WrittenOriginal = writtenOriginal,
                        WrittenOrientation = writtenNormal, WrittenSize = writtenSize, HasWritten = true
                    };
                }
            }
        }
        internal void Save(ConfigNode owner)
        {
            if (owner == null) return;
            // Old entries are removed first so repeated saves do not pile up duplicates.
            owner.RemoveNodes(SaveNode);
            foreach (var entry in records)
            {
                var record = entry.Value;
                // Only records that have been written are saved. Load marks every entry as
                // written, so a seeded but never written record is dropped on reload.
                if (!record.HasWritten) continue;
                var data = owner.AddNode(SaveNode);
                data.AddValue("id", entry.Key);
                WriteVector(data, "native", record.NativePosition);
                WriteVector(data, "nativeOriginal", record.NativeOriginal);
                WriteVector(data, "nativeNormal", record.NativeOrientation);
                data.AddValue("nativeSize", record.NativeSize.ToString(CultureInfo.InvariantCulture));
                WriteVector(data, "stretched", record.StretchedPosition);
                WriteVector(data, "written", record.WrittenPosition);
                WriteVector(data, "writtenOriginal", record.WrittenOriginal);
                WriteVector(data, "writtenNormal", record.WrittenOrientation);
                data.AddValue("writtenSize", record.WrittenSize.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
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

        internal ScalePresetDefinition Copy()
        {
            return new ScalePresetDefinition(Name, Relative, X, Y, Z, BuiltIn);
        }
    }

    internal static class ScalePresetMath
    {
        internal static bool ValidName(string name)
        {
            // "Custom" is reserved because AbsoluteOptionNames always appends it as the last
            // option. The 64-character limit applies after trimming.
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 64 || string.Equals(name.Trim(), "Custom", StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (char character in name)
                if (char.IsControl(character) || character == '=' || character == '{' || character == '}' || character == '[' || character == ']') return false;
            return true;
        }

        internal static bool Valid(ScalePresetDefinition preset)
        {
            return preset != null
                && ValidName(preset.Name)
                && ScaleMath.PositiveFinite(preset.X)
                && ScaleMath.PositiveFinite(preset.Y)
                && ScaleMath.PositiveFinite(preset.Z);
        }

        internal static ScaleMath.Axes Apply(ScalePresetDefinition preset, double x, double y, double z)
        {
            // An invalid preset leaves the axes unchanged. A relative preset multiplies, so
            // (2,1,1) applied to (1.5,1,1) gives (3,1,1). An absolute preset ignores the inputs.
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
        static bool loaded;
        /// <summary>
        /// The path is resolved under the game's root folder.
        /// </summary>
        static string BuiltInPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PartSculptor/PluginData/Presets.cfg"); } }
        static string CustomPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PartSculptor/PluginData/CustomPresets.cfg"); } }

        internal static void EnsureLoaded()
        {
            if (!loaded) Reload();
        }

        internal static void Reload()
        {
            builtIns.Clear();
            custom.Clear();
            // The loaded flag is set before reading, so a load that throws is not retried on every
            // EnsureLoaded. Whatever was read before the error stays in the lists.
            loaded = true;
            try
            {
                if (File.Exists(BuiltInPath))
                {
                    var root = ConfigNode.Load(BuiltInPath);
                    if (root != null)
                    {
                        // The file root may be the group node itself or a wrapper that holds one
                        // or more groups. Both layouts are read.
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
                // Any mode other than "relative", including a missing one, loads as absolute.
                bool relative = string.Equals(data.GetValue("mode"), "relative", StringComparison.OrdinalIgnoreCase);
                double x, y, z;
                if (!double.TryParse(data.GetValue("x"), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !double.TryParse(data.GetValue("y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                    !double.TryParse(data.GetValue("z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    RegisterToolbar.Log.Warning("Invalid preset axes: " + name);
                    continue;
                }
                var preset = new ScalePresetDefinition(name != null ? name.Trim() : "", relative, x, y, z, isDefault);
                // Identity is the name, compared case-insensitively, together with the mode, so
                // one name may exist once as absolute and once as relative. Built-ins are read
                // while the custom list is still empty, so the cross-list check only rejects
                // custom presets that clash with built-ins.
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
            // Keys take the form "absolute:name" or "relative:name". FindByKey matches the prefix
            // case-insensitively.
            return (relative ? "relative:" : "absolute:") + name;
        }

        internal static string Key(ScalePresetDefinition preset)
        {
            return preset != null ? Key(preset.Name, preset.Relative) : null;
        }

        internal static ScalePresetDefinition FindByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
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
            // Copies are returned so callers can edit them without changing the registry.
            // Built-ins are searched before custom presets.
            foreach (var preset in builtIns) if (SameIdentity(preset, name, relative)) return preset.Copy();
            foreach (var preset in custom) if (SameIdentity(preset, name, relative)) return preset.Copy();
            return null;
        }

        internal static ScalePresetDefinition Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // When the name exists in both modes, the absolute preset is preferred.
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
            // A placeholder is listed when there is no absolute preset, and "Custom" always comes
            // last. Two presets therefore give three entries.
            if (names.Count == 0) names.Add("1x uniform");
            names.Add("Custom");
            return names.ToArray();
        }

        internal static bool SaveCustom(ScalePresetDefinition item, string originalName, out string error)
        {
            // The original mode is taken from the item, so this overload treats the edited preset
            // as keeping its mode.
            return SaveCustom(item, originalName, item != null && item.Relative, out error);
        }

        internal static bool SaveCustom(ScalePresetDefinition item, string originalName, bool originalRelative, out string error)
        {
            EnsureLoaded();
            error = null;
            if (!ScalePresetMath.Valid(item)) { error = "Enter a name (up to 64 characters) and three positive finite values."; return false; }
            // The caller's object is trimmed in place, so its name changes even when saving fails.
            item.Name = item.Name.Trim();
            // Built-in identities are refused even when editing, so a custom preset can never
            // shadow a built-in.
            foreach (var preset in builtIns) if (SameIdentity(preset, item.Name, item.Relative)) { error = "Built-in names are reserved. Duplicate the preset under a new name."; return false; }
            // A clash with the preset being edited is allowed, so renaming it to the same
            // identity, or changing only letter case, succeeds.
            foreach (var preset in custom) if (SameIdentity(preset, item.Name, item.Relative) && !SameIdentity(preset, originalName, originalRelative)) { error = "A custom preset with this name already exists."; return false; }
            // This snapshot restores the list if writing the file fails, so memory and disk stay
            // in step.
            var oldValues = new List<ScalePresetDefinition>(custom);
            if (!string.IsNullOrEmpty(originalName)) custom.RemoveAll(p => SameIdentity(p, originalName, originalRelative));
            var copy = item.Copy(); copy.BuiltIn = false; custom.Add(copy);
            if (!Save(out error)) { custom.Clear(); custom.AddRange(oldValues); return false; }
            ModulePartSculptor.RefreshPresetOptionsAll();
            return true;
        }

        internal static bool DeleteCustom(string name, out string error)
        {
            // This overload deletes only the absolute preset of that name.
            return DeleteCustom(name, false, out error);
        }

        internal static bool DeleteCustom(string name, bool relative, out string error)
        {
            EnsureLoaded();
            error = null;
            var oldValues = new List<ScalePresetDefinition>(custom);
            // Only the custom list is searched, so built-ins can never be removed.
            if (custom.RemoveAll(p => SameIdentity(p, name, relative)) == 0) { error = "Only custom presets can be deleted."; return false; }
            if (!Save(out error)) { custom.Clear(); custom.AddRange(oldValues); return false; }
            ModulePartSculptor.RefreshPresetOptionsAll();
            return true;
        }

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
                // Writing to a temporary file and then swapping it in leaves the previous file
                // whole if the write fails partway.
                temp = path + ".tmp";
                root.Save(temp);
                // File.Replace needs an existing target, so a first save moves the temporary file
                // into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                return true;
            }
            catch (Exception exception) { error = "Unable to save custom presets: " + exception.Message; RegisterToolbar.Log.Error(error); return false; }
            finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
        }
    }
}
