/*
 * Decides whether a B9 part switcher can be face-morphed by finding its MODULE node in the part's
 * config and walking it level by level: module values, then each SUBTYPE, then the RESOURCE,
 * TEXTURE and NODE children of each subtype. At every level, a value that parses as a number but
 * whose name is not in that level's allow list rejects the switcher. Any child node type that is
 * not recognised also rejects it. Each check fills a reason that includes a location path naming
 * the module, subtype and child where the check failed. MODULE nodes nested in a subtype are
 * skipped without inspection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace PartSculptor
{
    // Decides whether a ModuleB9PartSwitch configuration is safe for face
    // morphing. Every rejection reports a reason.
    internal static class B9FaceMorphCompatibility
    {
        /// <summary>
        /// Allow lists for each config level, matched case-insensitively. They only matter for
        /// numeric values: a value whose name is not listed still passes if its text is not a
        /// number or a number list.
        /// </summary>
        private static readonly HashSet<string> ModuleFields = Set(
            "name", "moduleID", "baseVolume", "switcherDescription", "switcherDescriptionPlural",
            "switchInFlight", "affectDragCubes", "uiGroupName", "uiGroupDisplayName", "currentSubtype",
            "currentSubtypeIndex", "defaultSubtype", "showSubtypeTitle", "showCurrentSubtype", "showInfo",
            "showCurrentSubtypeInfo", "affectFARVoxels", "advancedTweakablesOnly", "parentID");
        private static readonly HashSet<string> SubtypeFields = Set(
            "name", "title", "description", "tankType", "addedMass", "addedCost", "volumeAdded",
            "volumeMultiplier", "volumeAddedToParent", "percentFilled", "resourcesTweakable",
            "defaultSubtypePriority", "upgradeRequired", "techRequired", "primaryColor", "secondaryColor",
            "infoDetail", "crashTolerance", "maxTemp", "skinMaxTemp", "skinMassPerArea",
            "skinInternalConductionMult", "costMultiplier", "massMultiplier", "transform");
        private static readonly HashSet<string> ResourceFields = Set("name", "unitsPerVolume", "percentFilled", "resourcesTweakable", "amount", "maxAmount");
        private static readonly HashSet<string> NodeFields = Set("name", "position", "positionOffset", "size");
        private static readonly HashSet<string> TextureFields = Set("texture", "currentTexture", "isNormalMap", "shaderProperty", "transform", "baseTransform");

        /// <summary>
        /// Duplicate names collapse into one entry, and lookups ignore case.
        /// </summary>
        private static HashSet<string> Set(params string[] fields)
        {
            return new HashSet<string>(fields, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A value is numeric if it is a single invariant-culture float such as "1.5" or "2e3", or
        /// a comma list of at least two parts that each parse, such as "0, 1.2, 0". "1,0" fails the
        /// single parse because thousands separators are not allowed, then passes as a two-part
        /// list. "1," fails because its empty second part does not parse.
        /// </summary>
        private static bool IsNumericValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            double scalar;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out scalar))
                return true;
            string[] parts = value.Split(',');
            if (parts.Length < 2)
                return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scalar))
                    return false;
            return true;
        }

        /// <summary>
        /// Checks only this node's own values, not its child nodes. On success the reason is left
        /// empty.
        /// </summary>
        private static bool AllowedValues(ConfigNode config, HashSet<string> fields, string location, out string reason)
        {
            foreach (ConfigNode.Value value in config.values)
            {
                if (!fields.Contains(value.name) && IsNumericValue(value.value))
                {
                    reason = location + " has unsupported numeric field '" + value.name + "'";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// The numeric allow-list check runs first, so a texture node with both a bad value and
        /// children reports the value. A node with no children and no numeric values still fails if
        /// its texture path is blank.
        /// </summary>
        private static bool AllowsTextureNode(ConfigNode textureNode, string location, out string reason)
        {
            if (!AllowedValues(textureNode, TextureFields, location, out reason))
                return false;
            if (textureNode.nodes.Count != 0)
            {
                reason = location + " contains unsupported nested nodes";
                return false;
            }
            if (string.IsNullOrWhiteSpace(textureNode.GetValue("texture")))
            {
                reason = location + " is missing a texture path";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// A NODE modifier must carry a name plus at least one of position, positionOffset or size.
        /// Each vector present must parse, size must be a non-negative integer ("-1" and "1.5" both
        /// fail), and the name must match an attach node on the part's prefab.
        /// </summary>
        private static bool AllowsNodeModifier(Part part, ConfigNode node, string location, out string reason)
        {
            if (!AllowedValues(node, NodeFields, location, out reason))
                return false;
            if (node.nodes.Count != 0)
            {
                reason = location + " contains unsupported nested nodes";
                return false;
            }
            string name = node.GetValue("name");
            if (string.IsNullOrWhiteSpace(name))
            {
                reason = location + " is missing an attachment node name";
                return false;
            }
            if (!node.HasValue("position") && !node.HasValue("positionOffset") && !node.HasValue("size"))
            {
                reason = location + " has no position/positionOffset/size modifier";
                return false;
            }
            Vector3 offset;
            // The parsed vector is discarded; only whether it parses matters here.
            foreach (string key in new string[] { "position", "positionOffset" })
                if (node.HasValue(key) && !B9PartSwitchSupport.TryReadNodeVector(node.GetValue(key), out offset))
                {
                    reason = location + " has an invalid " + key + " vector";
                    return false;
                }
            if (node.HasValue("size"))
            {
                int size;
                if (!int.TryParse(node.GetValue("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || size < 0)
                {
                    reason = location + " has an invalid node size";
                    return false;
                }
            }

            // Without a prefab or its attach nodes, found stays false and the modifier is
            // rejected.
            Part prefab = part != null && part.partInfo != null ? part.partInfo.partPrefab : null;
            bool found = false;
            if (prefab != null && prefab.attachNodes != null)
                foreach (AttachNode original in prefab.attachNodes)
                    if (original != null && B9PartSwitchSupport.NodeNameMatches(name, original.id))
                    {
                        found = true;
                        break;
                    }
            if (!found)
            {
                reason = location + " has no matching original stack attachment node";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Checks every value named "transform", including repeated ones, and rejects an empty or
        /// whitespace selector. Other values are left to AllowedValues.
        /// </summary>
        private static bool AllowsSubtypeTransformToggles(ConfigNode subtype, string location, out string reason)
        {
            foreach (ConfigNode.Value value in subtype.values)
            {
                if (!string.Equals(value.name, "transform", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(value.value))
                {
                    reason = location + " contains an empty transform selector";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Matches either the config module name or the runtime type name, both ignoring case.
        /// </summary>
        internal static bool IsB9(PartModule module)
        {
            return module != null && (string.Equals(module.moduleName, "ModuleB9PartSwitch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(module.GetType().Name, "ModuleB9PartSwitch", StringComparison.OrdinalIgnoreCase));
        }

        // Matches runtime switcher index to prefab MODULE index and verifies moduleID.
        private static ConfigNode FindSwitchConfig(Part part, PartModule switcher)
        {
            ConfigNode root = part != null && part.partInfo != null ? part.partInfo.partConfig : null;
            if (root == null || part.Modules == null)
                return null;
            // Counts B9 modules that come before the switcher. For example, if the switcher is the
            // second B9 module, runtimeIndex is 1, so the second MODULE node named
            // ModuleB9PartSwitch is chosen. If the switcher is not on the part, runtimeIndex ends
            // at the total B9 count.
            int runtimeIndex = 0;
            foreach (PartModule module in part.Modules)
            {
                if (!IsB9(module))
                    continue;
                if (module == switcher)
                    break;
                runtimeIndex++;
            }
            int configIndex = 0;
            foreach (ConfigNode moduleNode in root.GetNodes("MODULE"))
            {
                if (!string.Equals(moduleNode.GetValue("name"), "ModuleB9PartSwitch", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Post-increment compares the index before advancing it, so the count stays
                // correct for nodes that are skipped.
                if (configIndex++ != runtimeIndex)
                    continue;
                // The live moduleID is read by reflection. If the member is missing or null, it
                // compares as "", which matches a config node with no moduleID. A read that throws
                // gives no config at all.
                string actualID = "";
                try
                {
                    MemberInfo idMember = ExponentBinding.FindMember(switcher.GetType(), "moduleID");
                    object value = idMember != null ? ExponentBinding.Read(idMember, switcher) : null;
                    if (value != null)
                        actualID = Convert.ToString(value);
                }
                catch
                {
                    return null;
                }
                // The comparison is ordinal and case-sensitive, unlike the name checks above.
                if (!string.Equals(actualID, moduleNode.GetValue("moduleID") ?? "", StringComparison.Ordinal))
                    return null;
                return moduleNode;
            }
            return null;
        }

        /// <summary>
        /// Checks run in this order: locate the config, check module values, then check each child
        /// in sequence. The first failure returns with its reason.
        /// </summary>
        internal static bool AllowsFaceMorph(Part part, PartModule switcher, out string reason)
        {
            ConfigNode moduleNode = FindSwitchConfig(part, switcher);
            if (moduleNode == null)
            {
                reason = "B9 switcher configuration missing or moduleID mismatch";
                return false;
            }
            string id = moduleNode.GetValue("moduleID") ?? "";
            // Builds the location prefix used in every reason, for example "ModuleB9PartSwitch
            // (tank)" or just "ModuleB9PartSwitch" when the ID is empty.
            string location = "ModuleB9PartSwitch" + (id.Length != 0 ? " (" + id + ")" : "");
            if (!AllowedValues(moduleNode, ModuleFields, location, out reason))
                return false;

            int subtypes = 0;
            foreach (ConfigNode subtype in moduleNode.nodes)
            {
                // Only SUBTYPE children are allowed directly under the module.
                if (!string.Equals(subtype.name, "SUBTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    reason = location + " contains unsupported node '" + subtype.name + "'";
                    return false;
                }
                subtypes++;
                string subName = subtype.GetValue("name") ?? "(unnamed)";
                string subLocation = location + " / SUBTYPE " + subName;
                if (!AllowedValues(subtype, SubtypeFields, subLocation, out reason))
                    return false;
                if (!AllowsSubtypeTransformToggles(subtype, subLocation, out reason))
                    return false;
                foreach (ConfigNode nested in subtype.nodes)
                {
                    // Nested MODULE nodes are passed over without any check.
                    if (string.Equals(nested.name, "MODULE", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(nested.name, "RESOURCE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!AllowedValues(nested, ResourceFields, subLocation + " / RESOURCE", out reason))
                            return false;
                        if (nested.nodes.Count != 0)
                        {
                            reason = subLocation + " / RESOURCE contains nested nodes";
                            return false;
                        }
                        continue;
                    }
                    if (string.Equals(nested.name, "TEXTURE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!AllowsTextureNode(nested, subLocation + " / TEXTURE", out reason))
                            return false;
                        continue;
                    }
                    if (string.Equals(nested.name, "NODE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!AllowsNodeModifier(part, nested, subLocation + " / NODE", out reason))
                            return false;
                        continue;
                    }
                    // Any other child type, for example geometry or mesh switches, rejects the
                    // whole switcher.
                    reason = subLocation + " contains geometry/unknown node '" + nested.name + "'";
                    return false;
                }
            }
            // A module with no SUBTYPE children is rejected even though nothing in it failed.
            if (subtypes == 0)
            {
                reason = location + " has no verified morph-safe SUBTYPE nodes";
                return false;
            }
            reason = "";
            return true;
        }
    }
}
