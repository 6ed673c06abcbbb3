/*
 * Remembers, per attach node id, a node's native geometry and the geometry last written to it.
 * This lets stretched positions be worked from native values, and lets edits made elsewhere be
 * told apart from this code's own writes. A caller seeds a record, may adopt changed values as
 * native, records the stretched position, then calls RecordFinal after writing the nodes. Records
 * with written values round-trip through PARTSCULPTOR_NODE_HISTORY child nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    internal sealed class NodeGeometryHistory
    {
        /// <summary>
        /// Record key used for part.srfAttachNode in place of a node id.
        /// </summary>
        internal const string SurfaceId = "$surface";
        const string SaveNode = "PARTSCULPTOR_NODE_HISTORY";
        /// <summary>
        /// Two vectors are near within a distance of 0.001: (0, 1, 0) and (0, 1.0005, 0), squared
        /// distance 2.5e-7, count as the same.
        /// </summary>
        const float EpsilonSquared = 1e-6f;

        internal static bool Near(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude <= EpsilonSquared; }
        /// <summary>
        /// Compares a with b and b with c, not a with c, so a and c may be up to 0.002 apart.
        /// </summary>
        internal static bool Near(Vector3 a, Vector3 b, Vector3 c) { return Near(a, b) && Near(b, c); }

        internal sealed class Record
        {
            /// <summary>
            /// Native values are the unstretched geometry; written values are what the node held at
            /// the last RecordFinal, and HasWritten stays false until then.
            /// </summary>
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
            // Null or empty ids return null before the dictionary lookup.
            return !string.IsNullOrEmpty(id) && records.TryGetValue(id, out result) ? result : null;
        }
        /// <summary>
        /// An existing record comes back unchanged, so seeding again never overwrites native
        /// values; a new one starts with the given values as native and stretched, with nothing
        /// written.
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
        /// <summary>
        /// True when a named node has no record or no longer matches what was last written, as when
        /// other code moves or resizes it. The surface node counts only once it has a record.
        /// </summary>
        internal bool ChangedExternally(Part part)
        {
            if (part == null) return false;
            foreach (var node in part.attachNodes)
                if (node != null && !string.IsNullOrEmpty(node.id) && (Find(node.id) == null || !WasWritten(node.id, node))) return true;
            var surface = part.srfAttachNode;
            return surface != null && Find(SurfaceId) != null && !WasWritten(SurfaceId, surface);
        }
        /// <summary>
        /// Each value that differs from the last written one, or every value when nothing was
        /// written, becomes native. Positions are divided by baseFactor: with 2, a moved (0, 2, 0)
        /// becomes native (0, 1, 0). A factor at or below 1e-6 divides by 1, avoiding division by
        /// zero. Orientation and size are taken as they are. An unknown id returns null.
        /// </summary>
        internal Record Adopt(string id, AttachNode node, float baseFactor)
        {
            var record = Find(id);
            if (record == null || node == null) return record;
            float factor = baseFactor > EpsilonSquared ? baseFactor : 1f;
            if (!record.HasWritten || !Near(node.position, record.WrittenPosition)) record.NativePosition = node.position / factor;
            if (!record.HasWritten || !Near(node.originalPosition, record.WrittenOriginal)) record.NativeOriginal = node.originalPosition / factor;
            if (!record.HasWritten || !Near(node.orientation, record.WrittenOrientation)) record.NativeOrientation = node.orientation;
            if (!record.HasWritten || node.size != record.WrittenSize) record.NativeSize = node.size;
            return record;
        }
        /// <summary>
        /// Does nothing for an id with no record.
        /// </summary>
        internal void RecordStretched(string id, Vector3 stretched)
        {
            var record = Find(id);
            if (record != null) record.StretchedPosition = stretched;
        }
        /// <summary>
        /// Call after writing the nodes, so ChangedExternally and Adopt then treat these values as
        /// this code's own. Nodes without a record are skipped.
        /// </summary>
        internal void RecordFinal(Part part)
        {
            if (part == null) return;
            foreach (var node in part.attachNodes)
                if (node != null && !string.IsNullOrEmpty(node.id)) RecordFinal(node.id, node);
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
            // The round-trip format R keeps each float exact across a save and load.
            node.AddValue(key + "X", vector.x.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(key + "Y", vector.y.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue(key + "Z", vector.z.ToString("R", CultureInfo.InvariantCulture));
        }
        static bool ReadVector(ConfigNode node, string key, out Vector3 result)
        {
            result = Vector3.zero;
            float x, y, z;
            // A missing, unparsable, NaN or infinite component fails the whole vector.
            if (!float.TryParse(node.GetValue(key + "X"), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(node.GetValue(key + "Y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(node.GetValue(key + "Z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            result = new Vector3(x, y, z);
            return true;
        }
        internal void Load(ConfigNode owner)
        {
            // Loading replaces all records. An entry is kept only if its id is new and every field
            // parses, so a duplicate id keeps the first. Loaded records count as written.
            records.Clear();
            if (owner == null) return;
            foreach (var data in owner.GetNodes(SaveNode))
            {
                var id = data.GetValue("id");
                Vector3 native, nativeOriginal, normal, stretched, written, writtenOriginal, writtenNormal;
                int nativeSize, writtenSize;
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
            // Earlier history nodes are removed first, so saving to the same node twice leaves one
            // set; records with nothing written are left out.
            owner.RemoveNodes(SaveNode);
            foreach (var entry in records)
            {
                var record = entry.Value;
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
}
