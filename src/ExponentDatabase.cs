/*
 * Loads scaling rules from GameData and merges them into the settings a sculpted part uses.
 * ExponentDatabase.Load reads TWEAKSCALEEXPONENTS nodes into ExponentRule trees and keeps
 * TWEAKSCALEBEHAVIOR and SCALETYPE nodes by name. After its first successful call, later calls
 * return at once. ForName and ForModule return freshly merged rules, so callers never edit the
 * stored ones. Resolve walks behavior inheritance, a legacy TweakScale fallback, the part's own
 * module node and a scale-type chain, layering their string values into one ResolvedScaleBehavior
 * together with the exponent nodes found on the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace PartSculptor
{
    /// <summary>
    /// Tree of parsed values: Fields maps a field name to a number, Children holds nested rules by
    /// node name, Selector limits which object the rule applies to, and IgnoreModules lists module
    /// names that exclude a part.
    /// </summary>
    internal sealed class ExponentRule
    {
        internal string Selector;
        internal readonly Dictionary<string, double> Fields =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, ExponentRule> Children =
            new Dictionary<string, ExponentRule>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> IgnoreModules = new List<string>();

        internal ExponentRule Child(string name)
        {
            ExponentRule rule;
            if (!Children.TryGetValue(name, out rule)) Children[name] = rule = new ExponentRule();
            return rule;
        }

        /// <summary>
        /// Folds a config node into this rule, with later values overwriting earlier ones for the
        /// same key; child nodes recurse into same-named children, so repeated merges deepen one
        /// tree instead of replacing it.
        /// </summary>
        internal void Merge(ConfigNode source)
        {
            if (source == null) return;
            string value = source.GetValue("name");
            if (!string.IsNullOrEmpty(value)) Selector = value;
            foreach (ConfigNode.Value entry in source.values)
            {
                if (entry.name == "name" || string.IsNullOrEmpty(entry.name)) continue;
                // A -ignore value is a comma list; blank items are dropped and names already
                // listed are not added again, so " A, B,,A" adds A and B.
                if (entry.name == "-ignore")
                {
                    foreach (string item in entry.value.Split(','))
                    {
                        string trimmed = item.Trim();
                        if (trimmed.Length != 0 && !IgnoreModules.Contains(trimmed)) IgnoreModules.Add(trimmed);
                    }
                    continue;
                }
                // Values that do not parse as an invariant-culture number, or that parse to NaN or
                // infinity, are skipped, so "1,5" adds nothing rather than being read as another
                // number.
                double exponent;
                if (!double.TryParse(entry.value, NumberStyles.Float, CultureInfo.InvariantCulture, out exponent) ||
                    double.IsNaN(exponent) || double.IsInfinity(exponent)) continue;
                // Leading !, @ and % are stripped, so "@mass = 2" and "mass = 2" both set
                // Fields["mass"]; a name made only of those characters is dropped.
                string key = entry.name.TrimStart('!', '@', '%');
                if (key.Length > 0) Fields[key] = exponent;
            }
            foreach (ConfigNode child in source.GetNodes())
                if (!string.IsNullOrEmpty(child.name)) Child(child.name).Merge(child);
        }

        /// <summary>
        /// Same layering for an already built rule: a non-empty Selector and every field overwrite,
        /// children merge recursively and ignore names are unioned.
        /// </summary>
        internal void Merge(ExponentRule source)
        {
            if (source == null) return;
            if (!string.IsNullOrEmpty(source.Selector)) Selector = source.Selector;
            foreach (KeyValuePair<string, double> entry in source.Fields) Fields[entry.Key] = entry.Value;
            foreach (KeyValuePair<string, ExponentRule> child in source.Children) Child(child.Key).Merge(child.Value);
            foreach (string ignored in source.IgnoreModules) if (!IgnoreModules.Contains(ignored)) IgnoreModules.Add(ignored);
        }

        internal double Get(string key, double fallback)
        {
            double value;
            return Fields.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// An empty or "*" selector matches anything, null included; otherwise the instance's name
        /// member, or failing that resourceName, is read and its text compared case-insensitively,
        /// and an instance with neither member never matches.
        /// </summary>
        internal bool Matches(object instance)
        {
            if (string.IsNullOrEmpty(Selector) || Selector == "*") return true;
            if (instance == null) return false;
            MemberInfo member = ExponentBinding.FindMember(instance.GetType(), "name") ??
                ExponentBinding.FindMember(instance.GetType(), "resourceName");
            if (member == null) return false;
            object value = ExponentBinding.Read(member, instance);
            return value != null && string.Equals(value.ToString(), Selector, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when any module on the part has a moduleName, class or base class whose name equals
        /// an ignore entry, case-insensitively; a null part is never ignored.
        /// </summary>
        internal bool Ignored(Part part)
        {
            if (part == null) return false;
            foreach (string wanted in IgnoreModules)
                foreach (PartModule module in part.Modules)
                    if (module != null && (string.Equals(module.moduleName, wanted, StringComparison.OrdinalIgnoreCase) ||
                        IsNamedType(module.GetType(), wanted))) return true;
            return false;
        }

        internal static bool IsNamedType(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
                if (string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// Result of Resolve: string settings in Values, exponent nodes split by where they came from,
    /// the behavior names applied in order, and whether a known scale type was found.
    /// </summary>
    internal sealed class ResolvedScaleBehavior
    {
        internal readonly List<ConfigNode> TypeExponents = new List<ConfigNode>();
        internal readonly List<ConfigNode> BehaviorExponents = new List<ConfigNode>();
        internal readonly List<ConfigNode> LegacyExponents = new List<ConfigNode>();
        internal readonly Dictionary<string, string> Values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Applied = new List<string>();
        internal bool FoundScaleType;

        internal string Get(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : null;
        }
    }

    internal static class ExponentDatabase
    {
        private static readonly Dictionary<string, ExponentRule> rules =
            new Dictionary<string, ExponentRule>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigNode> behaviors =
            new Dictionary<string, ConfigNode>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigNode> scaleTypes =
            new Dictionary<string, ConfigNode>(StringComparer.OrdinalIgnoreCase);
        private static bool loaded;

        /// <summary>
        /// If GameDatabase is not ready, the flag stays false so a later call retries. Rules
        /// sharing a name merge into one, while behaviors or scale types sharing a name keep the
        /// last node read.
        /// </summary>
        internal static void Load()
        {
            if (loaded || GameDatabase.Instance == null) return;
            loaded = true;
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("TWEAKSCALEEXPONENTS"))
            {
                string name = node.GetValue("name");
                if (string.IsNullOrEmpty(name)) continue;
                ExponentRule rule;
                if (!rules.TryGetValue(name, out rule)) rules[name] = rule = new ExponentRule();
                rule.Merge(node);
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("TWEAKSCALEBEHAVIOR"))
            {
                string name = node.GetValue("name");
                if (!string.IsNullOrEmpty(name)) behaviors[name] = node;
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("SCALETYPE"))
            {
                string name = node.GetValue("name");
                if (!string.IsNullOrEmpty(name)) scaleTypes[name] = node;
            }
            RegisterToolbar.Log.Info("Loaded " + rules.Count + " exponent rules, " + behaviors.Count +
                " behaviors and " + scaleTypes.Count + " scale types from GameData.");
        }

        internal static ExponentRule ForName(string name)
        {
            ExponentRule aggregate = new ExponentRule();
            ExponentRule direct;
            if (name != null && rules.TryGetValue(name, out direct)) aggregate.Merge(direct);
            return aggregate;
        }

        /// <summary>
        /// Lists the module's class chain base-first, stopping before object, then adds moduleName
        /// if no class already has that name. Because ForModule merges in this order, a rule for a
        /// derived class overrides one for its base: a module of class C deriving from B yields
        /// [..., PartModule, B, C].
        /// </summary>
        internal static List<string> ModuleRuleNames(PartModule module)
        {
            List<string> names = new List<string>();
            if (module == null) return names;
            for (Type type = module.GetType(); type != null && type != typeof(object); type = type.BaseType)
                names.Insert(0, type.Name);
            if (!string.IsNullOrEmpty(module.moduleName) && !names.Exists(n => string.Equals(n, module.moduleName, StringComparison.OrdinalIgnoreCase))) names.Add(module.moduleName);
            return names;
        }

        internal static ExponentRule ForModule(PartModule module)
        {
            ExponentRule aggregate = new ExponentRule();
            foreach (string name in ModuleRuleNames(module))
            { ExponentRule rule; if (rules.TryGetValue(name, out rule)) aggregate.Merge(rule); }
            return aggregate;
        }

        /// <summary>
        /// Finds this owner's MODULE node in the part config by position: the owner's index among
        /// the part's ModulePartSculptor modules picks the ModulePartSculptor node with the same
        /// index. For example, the second sculptor module (index 1) skips the first matching node
        /// and returns the next one; with no such node the result is null.
        /// </summary>
        internal static ConfigNode OwnModuleConfig(Part part, ModulePartSculptor owner)
        {
            ConfigNode partConfig = part != null && part.partInfo != null ? part.partInfo.partConfig : null;
            if (partConfig == null || owner == null) return null;
            int indexAmongOwnType = 0;
            foreach (PartModule module in part.Modules)
            {
                if (!(module is ModulePartSculptor)) continue;
                if (ReferenceEquals(module, owner)) break;
                indexAmongOwnType += 1;
            }
            foreach (ConfigNode candidate in partConfig.GetNodes("MODULE"))
            {
                string name = candidate.GetValue("name");
                if (!string.Equals(name, typeof(ModulePartSculptor).Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (indexAmongOwnType-- == 0) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Splits a comma list, trimming each name and dropping empty ones; null or empty input
        /// yields nothing.
        /// </summary>
        private static IEnumerable<string> Names(string names)
        {
            if (string.IsNullOrEmpty(names)) yield break;
            foreach (string item in names.Split(','))
                if (item.Trim().Length != 0) yield return item.Trim();
        }

        /// <summary>
        /// Copies values into the dictionary, overwriting existing keys, but skips name and the
        /// inheritance keys behavior, inheritBehavior, inherits and inherit, so only settings are
        /// layered.
        /// </summary>
        private static void ReadValues(ConfigNode node, IDictionary<string, string> values)
        {
            if (node == null) return;
            foreach (ConfigNode.Value value in node.values)
                if (!string.IsNullOrEmpty(value.name) && value.name != "name" &&
                    !value.name.Equals("behavior", StringComparison.OrdinalIgnoreCase) &&
                    !value.name.Equals("inheritBehavior", StringComparison.OrdinalIgnoreCase) &&
                    !value.name.Equals("inherits", StringComparison.OrdinalIgnoreCase) &&
                    !value.name.Equals("inherit", StringComparison.OrdinalIgnoreCase))
                    values[value.name] = value.value;
        }

        /// <summary>
        /// Applies one behavior with its parents first, so a child's values overwrite what it
        /// inherits. The order inside is: the behavior's inherits list, then each MODULE node named
        /// TweakScale or ModulePartSculptor (its own inherits, values and exponents), then the
        /// behavior's top-level exponents. An unknown name only logs a warning.
        /// </summary>
        private static void AddBehavior(string name, ResolvedScaleBehavior result,
            HashSet<string> visiting)
        {
            ConfigNode behavior;
            if (!behaviors.TryGetValue(name, out behavior)) { RegisterToolbar.Log.Warning("Unknown TWEAKSCALEBEHAVIOR '" + name + "'."); return; }
            // visiting holds only the current inheritance path, and this name is removed on the
            // way out, so a cycle stops here while a parent shared by two branches is applied
            // twice and appears twice in Applied.
            if (!visiting.Add(name)) { RegisterToolbar.Log.Warning("Circular TWEAKSCALEBEHAVIOR inheritance at '" + name + "'."); return; }
            foreach (string parent in Names(behavior.GetValue("inherits") ?? behavior.GetValue("inherit"))) AddBehavior(parent, result, visiting);
            foreach (ConfigNode module in behavior.GetNodes("MODULE"))
            {
                string moduleName = module.GetValue("name");
                if (string.Equals(moduleName, "TweakScale", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(moduleName, "ModulePartSculptor", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string parent in Names(module.GetValue("inherits") ?? module.GetValue("inherit"))) AddBehavior(parent, result, visiting);
                    ReadValues(module, result.Values);
                    foreach (ConfigNode exponents in module.GetNodes("TWEAKSCALEEXPONENTS")) result.BehaviorExponents.Add(exponents);
                }
            }
            foreach (ConfigNode exponents in behavior.GetNodes("TWEAKSCALEEXPONENTS")) result.BehaviorExponents.Add(exponents);
            result.Applied.Add(name);
            visiting.Remove(name);
        }

        /// <summary>
        /// Walks a scale type's parent chain through its type value, parent first, so nearer types
        /// overwrite parent values; an unknown name ends the walk without a warning.
        /// </summary>
        private static void AddScaleType(string name, IDictionary<string, string> values,
            List<ConfigNode> exponentNodes, HashSet<string> visiting)
        {
            ConfigNode type; if (!scaleTypes.TryGetValue(name, out type)) return;
            if (!visiting.Add(name)) { RegisterToolbar.Log.Warning("Circular SCALETYPE inheritance at '" + name + "'."); return; }
            string parent = type.GetValue("type");
            if (!string.IsNullOrEmpty(parent)) AddScaleType(parent, values, exponentNodes, visiting);
            ReadValues(type, values);
            foreach (ConfigNode exponents in type.GetNodes("TWEAKSCALEEXPONENTS")) exponentNodes.Add(exponents);
            visiting.Remove(name);
        }

        /// <summary>
        /// Layers settings from lowest to highest priority: inherited behaviors, then the requested
        /// ones, then (only when both are blank) the behavior and exponents of any TweakScale
        /// MODULE in the part config. The owner's own MODULE values then overwrite all of these.
        /// Blank or whitespace arguments fall back to the owner node's behavior and inheritBehavior
        /// values.
        /// </summary>
        internal static ResolvedScaleBehavior Resolve(Part part, ModulePartSculptor owner,
            string chosenBehavior, string inheritedBehavior)
        {
            Load();
            ResolvedScaleBehavior result = new ResolvedScaleBehavior();
            ConfigNode own = OwnModuleConfig(part, owner);
            string requestedBehavior = !string.IsNullOrWhiteSpace(chosenBehavior)
                ? chosenBehavior : (own != null ? own.GetValue("behavior") : null);
            string inherited = !string.IsNullOrWhiteSpace(inheritedBehavior)
                ? inheritedBehavior : (own != null ? own.GetValue("inheritBehavior") : null);
            HashSet<string> visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in Names(inherited)) AddBehavior(name, result, visiting);
            foreach (string name in Names(requestedBehavior)) AddBehavior(name, result, visiting);
            if (string.IsNullOrWhiteSpace(requestedBehavior) && string.IsNullOrWhiteSpace(inherited))
            {
                ConfigNode partConfig = part != null && part.partInfo != null ? part.partInfo.partConfig : null;
                if (partConfig != null) foreach (ConfigNode module in partConfig.GetNodes("MODULE"))
                    if (string.Equals(module.GetValue("name"), "TweakScale", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string name in Names(module.GetValue("behavior"))) AddBehavior(name, result, visiting);
                        foreach (ConfigNode exponents in module.GetNodes("TWEAKSCALEEXPONENTS")) result.LegacyExponents.Add(exponents);
                    }
            }
            ReadValues(own, result.Values);
            // A scale type named in the merged values only fills keys that are still unset, so a
            // key set by a behavior or the module node beats the same key from the type or its
            // parents; an unknown type leaves FoundScaleType false.
            string type = result.Get("type");
            if (!string.IsNullOrEmpty(type) && scaleTypes.ContainsKey(type))
            {
                result.FoundScaleType = true;
                Dictionary<string, string> typeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                AddScaleType(type, typeValues, result.TypeExponents, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                foreach (KeyValuePair<string, string> value in typeValues)
                    if (!result.Values.ContainsKey(value.Key)) result.Values[value.Key] = value.Value;
            }
            return result;
        }
    }
}
