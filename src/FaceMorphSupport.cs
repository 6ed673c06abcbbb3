/*
 * Builds editable copies of a part's visual meshes and colliders and reshapes them into the box
 * between a bottom and a top MorphFace, moving attach nodes and, if asked, the parts attached
 * through them. The constructor checks the geometry and puts a prefixed instance in place of each
 * readable native mesh. It turns box, sphere and capsule colliders into disabled convex
 * mesh-collider proxies, then records node baselines and part-local bounds. Apply always morphs
 * from the cached native vertices and the recorded node baselines, so repeated calls do not
 * compound. Dispose puts the native meshes back. Static helpers give a copied part its own
 * instances and later destroy those it no longer uses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// After construction either Valid is true or Dispose has already run and Error holds the
    /// reason; Apply does nothing unless Valid is true.
    /// </summary>
    internal sealed class FaceMorphSupport
    {
        private readonly Part part;
        private readonly Transform model;
        /// <summary>
        /// One record per morphed visual filter, mesh collider or primitive proxy, in the order the
        /// constructor found them.
        /// </summary>
        private readonly List<MeshRecord> meshes = new List<MeshRecord>();
        /// <summary>
        /// Baseline node state that Apply always transforms from, instead of the nodes' current
        /// values.
        /// </summary>
        private readonly Dictionary<AttachNode, NodeRecord> nodes = new Dictionary<AttachNode, NodeRecord>();
        /// <summary>
        /// Part-local bounds of visual vertices only; collider records are skipped when these are
        /// computed.
        /// </summary>
        private Vector3 min;
        private Vector3 max;
        private bool valid;
        /// <summary>
        /// Every instance created here gets this prefix, so a mesh whose name starts with it is
        /// never accepted as a native baseline.
        /// </summary>
        private const string MorphMeshPrefix = "PartSculptor face morph ";
        internal string Error { get; private set; }
        internal bool Valid { get { return valid; } }
        internal Vector3 Min { get { return min; } }
        internal Vector3 Max { get { return max; } }

        /// <summary>
        /// Ordinal prefix test; a null mesh or null name counts as not an instance.
        /// </summary>
        private static bool IsMorphInstance(Mesh mesh) { return mesh != null && mesh.name != null &&
            mesh.name.StartsWith(MorphMeshPrefix, System.StringComparison.Ordinal); }

        /// <summary>
        /// For a part copy, swaps each prefixed mesh on the copy's own filters and mesh colliders
        /// for a fresh clone, and returns the clones, which the caller then owns. Components that
        /// belong to a nested Part are skipped. A null copy gives an empty list.
        /// </summary>
        internal static List<Mesh> DetachCopiedMorphMeshes(Part copy)
        {
            List<Mesh> owned = new List<Mesh>();
            if (copy == null) return owned;
            Dictionary<Mesh, Mesh> copies = new Dictionary<Mesh, Mesh>();
            // Visual filters are searched only under the child named "model", while mesh colliders
            // are searched across the whole copy.
            Transform bundle = copy.transform.Find("model");
            if (bundle != null)
            {
                MeshFilter[] filters = bundle.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; ++i)
                {
                    if (filters[i] == null || filters[i].GetComponentInParent<Part>() != copy) continue;
                    if (IsMorphInstance(filters[i].sharedMesh)) filters[i].sharedMesh = IndependentCopy(filters[i].sharedMesh, copies, owned);
                }
            }
            MeshCollider[] found = copy.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < found.Length; ++i)
            {
                if (found[i] == null || found[i].GetComponentInParent<Part>() != copy) continue;
                if (IsMorphInstance(found[i].sharedMesh)) found[i].sharedMesh = IndependentCopy(found[i].sharedMesh, copies, owned);
            }
            return owned;
        }

        /// <summary>
        /// Memoized per original, so a filter and a collider that shared one instance end up
        /// sharing one clone. The name is kept, so the clone still carries the prefix and is later
        /// recognized as an instance.
        /// </summary>
        private static Mesh IndependentCopy(Mesh original, Dictionary<Mesh, Mesh> copies, List<Mesh> owned)
        {
            Mesh copy;
            if (!copies.TryGetValue(original, out copy))
            {
                copy = UnityEngine.Object.Instantiate(original);
                copy.name = original.name;
                copies.Add(original, copy);
                owned.Add(copy);
            }
            return copy;
        }

        /// <summary>
        /// Destroys each owned mesh that no filter or mesh collider belonging to the copy still
        /// references, and removes it from the list; meshes still in use stay listed. With a null
        /// copy, every owned mesh is destroyed.
        /// </summary>
        internal static void ReleaseDetachedMorphMeshes(Part copy, List<Mesh> owned)
        {
            if (owned == null || owned.Count == 0) return;
            // Walks backwards so RemoveAt never shifts entries that are still to be visited.
            for (int i = owned.Count - 1; i >= 0; --i)
            {
                Mesh mesh = owned[i];
                bool stillUsed = false;
                if (copy != null)
                {
                    MeshFilter[] filters = copy.GetComponentsInChildren<MeshFilter>(true);
                    for (int j = 0; j < filters.Length; ++j)
                        if (filters[j] != null && filters[j].GetComponentInParent<Part>() == copy && filters[j].sharedMesh == mesh) { stillUsed = true; break; }
                    if (!stillUsed)
                    {
                        MeshCollider[] colliders = copy.GetComponentsInChildren<MeshCollider>(true);
                        for (int j = 0; j < colliders.Length; ++j)
                            if (colliders[j] != null && colliders[j].GetComponentInParent<Part>() == copy && colliders[j].sharedMesh == mesh) { stillUsed = true; break; }
                    }
                }
                if (!stillUsed)
                {
                    if (mesh != null) UnityEngine.Object.Destroy(mesh);
                    owned.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs the same search as DetachCopiedMorphMeshes and returns true at the first prefixed
        /// mesh.
        /// </summary>
        internal static bool ContainsMorphMeshes(Part copy)
        {
            if (copy == null) return false;
            Transform bundle = copy.transform.Find("model");
            if (bundle != null)
            {
                MeshFilter[] filters = bundle.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; ++i)
                    if (filters[i] != null && filters[i].GetComponentInParent<Part>() == copy && IsMorphInstance(filters[i].sharedMesh)) return true;
            }
            MeshCollider[] colliders = copy.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < colliders.Length; ++i)
                if (colliders[i] != null && colliders[i].GetComponentInParent<Part>() == copy && IsMorphInstance(colliders[i].sharedMesh)) return true;
            return false;
        }

        /// <summary>
        /// Maps a live transform to its counterpart in the part prefab. It records each step up to
        /// the part root as a name plus how many earlier siblings share that name, then replays the
        /// steps down from the prefab root. Example: live part/model/Body, where Body is the second
        /// child named "Body", gives [(Body,1),(model,0)]; the replay takes the first "model", then
        /// the second "Body". It returns null if there is no prefab, if the transform is not under
        /// the part, or if a step is missing.
        /// </summary>
        private Transform PrefabTransform(Transform live)
        {
            Part proto = part != null && part.partInfo != null ? part.partInfo.partPrefab : null;
            if (proto == null || live == null) return null;
            if (live == part.transform) return proto.transform;
            List<KeyValuePair<string, int>> path = new List<KeyValuePair<string, int>>();
            Transform current = live;
            while (current != null && current != part.transform)
            {
                Transform parent = current.parent; if (parent == null) return null;
                int n = 0;
                // Counts only same-named siblings before this one, so other children can be added
                // or reordered without changing the match.
                for (int i = 0; i < current.GetSiblingIndex(); ++i) if (parent.GetChild(i).name == current.name) ++n;
                path.Add(new KeyValuePair<string, int>(current.name, n));
                current = parent;
            }
            // Reached when the climb ran out of parents without meeting the part root.
            if (current != part.transform) return null;
            Transform node = proto.transform;
            for (int i = path.Count - 1; i >= 0; --i)
            {
                int seen = 0; Transform found = null;
                for (int child = 0; child < node.childCount; ++child)
                {
                    Transform t = node.GetChild(child);
                    if (t.name != path[i].Key) continue;
                    if (seen++ == path[i].Value) { found = t; break; }
                }
                if (found == null) return null;
                node = found;
            }
            return node;
        }

        /// <summary>
        /// Recovers the prefab's mesh when the live filter already holds an instance, for example
        /// on a copied part.
        /// </summary>
        private Mesh PrefabMesh(MeshFilter live)
        {
            Transform candidate = PrefabTransform(live.transform);
            MeshFilter filter = candidate != null ? candidate.GetComponent<MeshFilter>() : null;
            return filter != null ? filter.sharedMesh : null;
        }
        private Mesh PrefabMesh(MeshCollider live)
        {
            Transform candidate = PrefabTransform(live.transform); if (candidate == null) return null;
            // One GameObject can carry several MeshColliders, so the live collider is paired with
            // the prefab collider at the same index on the matching object.
            MeshCollider[] source = live.GetComponents<MeshCollider>(), native = candidate.GetComponents<MeshCollider>();
            int index = System.Array.IndexOf(source, live);
            return index >= 0 && index < native.Length && native[index] != null ? native[index].sharedMesh : null;
        }

        /// <summary>
        /// Matches proxies whose instance was cloned from a MakeBox or MakeRound mesh, that is the
        /// instance prefix followed by the baseline name set in those methods.
        /// </summary>
        private static bool IsPrimitiveMorphProxy(MeshCollider collider)
        {
            return collider != null && IsMorphInstance(collider.sharedMesh) &&
                   (collider.sharedMesh.name.StartsWith("PartSculptor face morph PartSculptor box collision baseline", System.StringComparison.Ordinal) ||
                    collider.sharedMesh.name.StartsWith("PartSculptor face morph PartSculptor round collision baseline", System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Runs before any geometry is gathered. For each proxy on this part that has a box, sphere
        /// or capsule beside it with a same-typed counterpart on the prefab, it restores the
        /// primitive's enabled flag from the prefab and destroys the proxy, so construction builds
        /// a fresh one.
        /// </summary>
        private void RestoreCopiedPrimitiveColliders()
        {
            MeshCollider[] proxies = part.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < proxies.Length; ++i)
            {
                MeshCollider proxy = proxies[i];
                if (!IsPrimitiveMorphProxy(proxy) || proxy.GetComponentInParent<Part>() != part) continue;
                // Looked up in the order box, sphere, capsule; the first one present is the
                // primitive.
                Collider primitive = proxy.GetComponent<BoxCollider>() ??
                                     (Collider)proxy.GetComponent<SphereCollider>() ??
                                     proxy.GetComponent<CapsuleCollider>();
                if (primitive == null) continue;
                Transform prefab = PrefabTransform(proxy.transform);
                if (prefab == null) continue;
                Collider original = primitive is BoxCollider ? prefab.GetComponent<BoxCollider>() :
                                    primitive is SphereCollider ? prefab.GetComponent<SphereCollider>() :
                                    prefab.GetComponent<CapsuleCollider>();
                if (original == null) continue;
                primitive.enabled = original.enabled;
                // Destroy takes effect only at the end of the frame, so the proxy is disabled at
                // once and no longer counts as an active collider meanwhile.
                proxy.enabled = false;
                UnityEngine.Object.Destroy(proxy);
            }
        }

        /// <summary>
        /// Steps: restore copied proxies, reject skinned meshes, reject any enabled solid collider
        /// type other than mesh, box, sphere or capsule, gather visual meshes, then mesh colliders,
        /// then primitives. It then requires at least one visual and one collider record, records
        /// nodes and bounds, and rejects a flat box. Once records exist, each failure calls Dispose
        /// so the meshes swapped so far are put back.
        /// </summary>
        internal FaceMorphSupport(Part owner, Transform modelTransform)
        {
            part = owner; model = modelTransform; Error = "Unsupported part geometry";
            if (part == null || model == null) return;
            RestoreCopiedPrimitiveColliders();
            if (model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0) { Error = "Skinned/animated meshes are not supported"; return; }
            Collider[] colliders = part.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; ++i)
            {
                Collider c = colliders[i];
                if (c == null || c.GetComponentInParent<Part>() != part) continue;
                // Disabled and trigger colliders are ignored, so only active solid colliders have
                // to be supported.
                if (!c.enabled || c.isTrigger || c is MeshCollider || c is BoxCollider || c is SphereCollider || c is CapsuleCollider)
                    continue;
                Error = "Unsupported collider: " + c.GetType().Name; return;
            }
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; ++i)
            {
                // Filters without a MeshRenderer are left unmorphed.
                MeshFilter filter = filters[i]; if (filter == null || filter.sharedMesh == null) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>(); if (renderer == null) continue;
                Material material = renderer.sharedMaterial;
                // Renderers whose shader name contains "Waterfall", in any case, are also left
                // unmorphed.
                if (material != null && material.shader != null && material.shader.name.IndexOf("Waterfall", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // When the filter already shows an instance, the prefab mesh is the baseline. The
                // baseline must be readable because its vertices are read here and in Apply.
                Mesh native = IsMorphInstance(filter.sharedMesh) ? PrefabMesh(filter) : filter.sharedMesh;
                if (native == null || !native.isReadable || IsMorphInstance(native)) { Error = "Readable native visual mesh is unavailable"; Dispose(); return; }
                Add(filter, null, native);
            }
            MeshCollider[] hulls = part.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < hulls.Length; ++i)
            {
                MeshCollider hull = hulls[i];
                // Leftover proxies are skipped here; primitives get new proxies in the next loop.
                if (hull == null || hull.GetComponentInParent<Part>() != part || !hull.enabled || hull.isTrigger || hull.sharedMesh == null || IsPrimitiveMorphProxy(hull)) continue;
                Mesh native = IsMorphInstance(hull.sharedMesh) ? PrefabMesh(hull) : hull.sharedMesh;
                if (native == null || !native.isReadable || IsMorphInstance(native)) { Error = "Readable native collider mesh is unavailable"; Dispose(); return; }
                Add(null, hull, native);
            }
            // Because of the earlier check, each enabled solid non-mesh collider reaching this
            // loop is a box, sphere or capsule.
            Collider[] extraColliders = part.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < extraColliders.Length; ++i)
            {
                Collider col = extraColliders[i];
                if (col == null || col.GetComponentInParent<Part>() != part) continue;
                if (!col.enabled || col.isTrigger || col is MeshCollider) continue;
                Mesh native = PrimitiveMesh(col);
                if (native == null) { Error = "Unable to model collider: " + col.GetType().Name; Dispose(); return; }
                AddPrimitive(col, native);
            }
            // Morphing needs at least one visual record and at least one collider record, which
            // may be a mesh collider or a primitive proxy.
            if (!meshes.Exists(delegate(MeshRecord m) { return m.filter != null; }) || !meshes.Exists(delegate(MeshRecord m) { return m.collider != null; })) { Error = "Readable visual mesh and supported collider are required"; Dispose(); return; }
            RebaseNodes(); RecalculateBounds();
            // A box thinner than 0.01 part-local units on any axis is rejected.
            if (max.y - min.y < 0.01f || max.x - min.x < 0.01f || max.z - min.z < 0.01f) { Error = "Part bounding box is degenerate"; Dispose(); return; }
            valid = true; Error = "";
        }
        /// <summary>
        /// The vertices are cached once from the native mesh, and Apply always rewrites the
        /// instance from that cache. Exactly one of f and c is non-null at each call, and the
        /// record's transform comes from whichever it is.
        /// </summary>
        private void Add(MeshFilter f, MeshCollider c, Mesh native)
        {
            MeshRecord rec = new MeshRecord();
            rec.filter = f; rec.collider = c; rec.transform = f != null ? f.transform : c.transform; rec.native = native; rec.vertices = native.vertices;
            rec.originalEnabled = c != null && c.enabled;
            rec.instance = UnityEngine.Object.Instantiate(native); rec.instance.name = MorphMeshPrefix + native.name;
            if (f != null) f.sharedMesh = rec.instance;
            if (c != null) c.sharedMesh = rec.instance;
            meshes.Add(rec);
        }

        /// <summary>
        /// Adds a disabled convex MeshCollider beside the primitive, copying its physics material
        /// and contact offset, so the primitive keeps colliding until a non-identity Apply switches
        /// to the proxy. The generated native mesh belongs to this record and is destroyed on
        /// Dispose.
        /// </summary>
        private void AddPrimitive(Collider primitive, Mesh native)
        {
            MeshCollider c = primitive.gameObject.AddComponent<MeshCollider>();
            c.enabled = false; c.convex = true; c.isTrigger = false;
            c.sharedMaterial = primitive.sharedMaterial; c.contactOffset = primitive.contactOffset;
            Add(null, c, native); MeshRecord rec = meshes[meshes.Count - 1];
            rec.primitive = primitive; rec.originalEnabled = primitive.enabled; rec.ownedNative = true;
        }
        /// <summary>
        /// Bit 0 of a vertex index picks the x side, bit 1 the y side and bit 2 the z side; index 5
        /// (binary 101) is (+x, -y, +z). The 36 indices make two triangles per face.
        /// </summary>
        private static Mesh MakeBox(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] v = new Vector3[8];
            for (int i = 0; i < 8; ++i) v[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            int[] t = new int[] {0,2,3, 0,3,1, 4,5,7, 4,7,6, 0,1,5, 0,5,4, 2,6,7, 2,7,3, 0,4,6, 0,6,2, 1,3,7, 1,7,5};
            Mesh m = new Mesh(); m.name = "PartSculptor box collision baseline"; m.vertices = v; m.triangles = t; m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Builds a lathe from rings stored as (ring radius, axial offset). The lower cap goes from
        /// -90 to 0 degrees around -half and the upper cap from 0 to 90 degrees around +half.
        /// Example: a capsule with radius 0.5 and height 2 has half 0.5, and its rings span -1 to 1
        /// along the axis.
        /// </summary>
        private static Mesh MakeRound(Vector3 center, float radius, float height, int direction, bool capsule)
        {
            const int segments = 12, capRings = 4;
            float half = capsule ? Mathf.Max(0, height * 0.5f - radius) : 0f;
            List<Vector2> rings = new List<Vector2>();
            for (int i = 0; i <= capRings; ++i)
            {
                float a = -Mathf.PI * 0.5f + Mathf.PI * 0.5f * i / capRings;
                // At the poles the ring radius is floored at 0.0001 of the radius, so they are
                // tiny circles rather than coincident points.
                rings.Add(new Vector2(Mathf.Max(radius * 0.0001f, radius * Mathf.Cos(a)), -half + radius * Mathf.Sin(a)));
            }
            // With no straight section both caps would add the same equator ring, so the upper cap
            // then starts one step later: a sphere has 9 rings, a capsule with a straight section
            // 10.
            for (int i = half > 0.00001f ? 0 : 1; i <= capRings; ++i)
            {
                float a = Mathf.PI * 0.5f * i / capRings;
                rings.Add(new Vector2(Mathf.Max(radius * 0.0001f, radius * Mathf.Cos(a)), half + radius * Mathf.Sin(a)));
            }
            Vector3[] v = new Vector3[rings.Count * segments];
            List<int> tri = new List<int>();
            for (int r = 0; r < rings.Count; ++r)
            {
                for (int n = 0; n < segments; ++n)
                {
                    float a = Mathf.PI * 2f * n / segments;
                    float axis = rings[r].y, u = rings[r].x * Mathf.Cos(a), w = rings[r].x * Mathf.Sin(a);
                    // The direction value picks the axis as CapsuleCollider does: 0 is x, 2 is z,
                    // anything else y.
                    Vector3 p = direction == 2 ? new Vector3(u, w, axis) : (direction == 0 ? new Vector3(axis, u, w) : new Vector3(u, axis, w));
                    v[r * segments + n] = center + p;
                    if (r == 0) continue;
                    // Each ring after the first joins the previous one with two triangles per
                    // segment, wrapping segment 11 back to 0; the pole ends get no cap.
                    int n2 = (n + 1) % segments, prev = (r - 1) * segments + n, prev2 = (r - 1) * segments + n2, cur = r * segments + n, cur2 = r * segments + n2;
                    tri.Add(prev); tri.Add(prev2); tri.Add(cur);
                    tri.Add(cur); tri.Add(prev2); tri.Add(cur2);
                }
            }
            Mesh m = new Mesh(); m.name = "PartSculptor round collision baseline"; m.vertices = v; m.triangles = tri.ToArray(); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        private static Mesh PrimitiveMesh(Collider c)
        {
            BoxCollider box = c as BoxCollider;
            if (box != null) return MakeBox(box.center, box.size);
            SphereCollider sphere = c as SphereCollider;
            // A sphere is a round mesh along y with height equal to its diameter, so half is 0.
            if (sphere != null) return MakeRound(sphere.center, sphere.radius, sphere.radius * 2f, 1, false);
            CapsuleCollider capsule = c as CapsuleCollider;
            // The height is raised to at least the diameter, matching the capsule's own rule.
            if (capsule != null) return MakeRound(capsule.center, capsule.radius, Mathf.Max(capsule.height, capsule.radius * 2f), capsule.direction, true);
            return null;
        }
        /// <summary>
        /// Uses baseline vertices through the current transform hierarchy, so moved child
        /// transforms are picked up but earlier morphs are not. If there are no visual records, min
        /// and max keep their old values.
        /// </summary>
        private void RecalculateBounds()
        {
            bool first = true;
            foreach (MeshRecord rec in meshes)
            {
                if (rec.filter == null) continue;
                foreach (Vector3 local in rec.vertices)
                {
                    Vector3 ptm = part.transform.InverseTransformPoint(rec.transform.TransformPoint(local));
                    if (first) { min = max = ptm; first = false; } else { min = Vector3.Min(min, ptm); max = Vector3.Max(max, ptm); }
                }
            }
        }
        /// <summary>
        /// Records the current node state as the baseline that Apply transforms from. Calling this
        /// while nodes are morphed would make the morphed state the new baseline.
        /// </summary>
        internal void RebaseNodes()
        {
            nodes.Clear();
            if (part == null) return;
            foreach (AttachNode n in part.attachNodes)
            {
                if (n == null) continue;
                nodes[n] = new NodeRecord { position = n.position, originalPosition = n.originalPosition, orientation = n.orientation, size = n.size };
            }
            // The dictionary indexer means a surface node that is also listed in attachNodes keeps
            // a single entry.
            if (part.srfAttachNode != null) { AttachNode n = part.srfAttachNode; nodes[n] = new NodeRecord { position = n.position, originalPosition = n.originalPosition, orientation = n.orientation, size = n.size }; }
        }
        /// <summary>
        /// Face 0 is bottom and 1 is top. The baseline orientation must point mostly along y, with
        /// |y|/length at least 0.65, and its sign picks the face. The baseline position must lie
        /// within 20% of the height of that face. Example: bounds y -1 to 1 and an upward node at y
        /// 0.7 gives 0.3 &lt;= 0.4, so face 1; at y 0.5 it gives 0.5 &gt; 0.4 and fails.
        /// </summary>
        internal bool TryGetEndFace(AttachNode node, out int face)
        {
            face = -1; NodeRecord record;
            if (!valid || node == null || !nodes.TryGetValue(node, out record)) return false;
            float length = record.orientation.magnitude;
            if (length < 0.01f || Mathf.Abs(record.orientation.y) / length < 0.65f) return false;
            face = record.orientation.y > 0 ? 1 : 0;
            float expected = face == 0 ? min.y : max.y;
            if (Mathf.Abs(record.position.y - expected) > (max.y - min.y) * 0.2f) { face = -1; return false; }
            return true;
        }
        /// <summary>
        /// Gives the recorded baseline position, not the current morphed one.
        /// </summary>
        internal bool TryGetNativeNodePosition(AttachNode node, out Vector3 nativePosition)
        {
            NodeRecord record;
            if (valid && node != null && nodes.TryGetValue(node, out record)) { nativePosition = record.position; return true; }
            nativePosition = Vector3.zero; return false;
        }
        internal Vector3 Corner(int face, int corner, MorphFace bottom, MorphFace top)
        {
            // Bit 0 of corner picks min or max x and bit 1 min or max z; corner 3 on face 1 is
            // (max.x, max.y, max.z) before the morph.
            Vector3 local = new Vector3((corner & 1) == 0 ? min.x : max.x, face == 0 ? min.y : max.y, (corner & 2) == 0 ? min.z : max.z);
            return FaceMorphMath.Transform(local, min, max, bottom, top);
        }
        /// <summary>
        /// Node and child state captured before the node is moved, so the child can follow from
        /// where it was.
        /// </summary>
        private struct AttachedChildMotion { internal AttachNode node; internal Part child; internal Vector3 previousPosition; internal Vector3 previousOrientation; }

        internal void Apply(MorphFace bottom, MorphFace top, bool moveAttachments, Part stationaryConnectedChild = null)
        {
            if (!valid) return;
            // Recomputed on every call so transform changes since the last call are included; the
            // vertices stay at baseline.
            RecalculateBounds();
            // When both faces are identity, each primitive is switched back on and its proxy off.
            bool identity = FaceMorphMath.IsIdentity(bottom) && FaceMorphMath.IsIdentity(top);
            foreach (MeshRecord rec in meshes)
            {
                if (rec.transform == null || rec.instance == null) continue;
                Vector3[] v = new Vector3[rec.vertices.Length];
                for (int i = 0; i < v.Length; ++i)
                {
                    // The morph is defined in part space over the min/max box, so each vertex goes
                    // to part-local space, is morphed, and then returns to its mesh's local space.
                    Vector3 ptm = part.transform.InverseTransformPoint(rec.transform.TransformPoint(rec.vertices[i]));
                    Vector3 morphed = FaceMorphMath.Transform(ptm, min, max, bottom, top);
                    v[i] = rec.transform.InverseTransformPoint(part.transform.TransformPoint(morphed));
                }
                rec.instance.vertices = v; rec.instance.RecalculateNormals(); rec.instance.RecalculateBounds();
                if (rec.collider != null)
                {
                    if (rec.primitive != null) { rec.collider.enabled = false; rec.primitive.enabled = identity && rec.originalEnabled; }
                    // Clearing and reassigning the mesh makes the collider rebuild from the
                    // rewritten vertices.
                    rec.collider.sharedMesh = null; rec.collider.sharedMesh = rec.instance;
                    // For a proxy pair, at most one of primitive and proxy is enabled, and neither
                    // if the primitive was disabled at setup.
                    if (rec.primitive != null) rec.collider.enabled = !identity && rec.originalEnabled;
                }
            }
            Vector3 anchorDelta = Vector3.zero;
            List<AttachedChildMotion> childMotions = moveAttachments ? new List<AttachedChildMotion>() : null;
            foreach (KeyValuePair<AttachNode, NodeRecord> pair in nodes)
            {
                AttachNode n = pair.Key;
                if (n == null) continue;
                NodeRecord orig = pair.Value;
                Vector3 previousPosition = n.position;
                Vector3 previousOrientation = n.orientation;
                n.position = FaceMorphMath.Transform(orig.position, min, max, bottom, top);
                n.originalPosition = FaceMorphMath.Transform(orig.originalPosition, min, max, bottom, top);
                n.orientation = FaceMorphMath.TransformNormal(orig.position, orig.orientation, min, max, bottom, top);
                // Fraction of the height at the node's baseline. Example: bounds y 0 to 2 and a
                // node at 0.5 give 0.25, so width is bottom.Width plus a quarter of the difference
                // to top.Width.
                float relativeHeight = Mathf.Clamp01((orig.position.y - min.y) / Mathf.Max(0.001f, max.y - min.y));
                float width = Mathf.Lerp(bottom.Width, top.Width, relativeHeight), depth = Mathf.Lerp(bottom.Depth, top.Depth, relativeHeight);
                n.size = ScaleMath.NodeSizeTier(orig.size, orig.orientation.x, orig.orientation.y, orig.orientation.z, width, 1.0, depth);
                if (!moveAttachments || n.attachedPart == null) continue;
                // The parent stays put, so the part shifts opposite to the node's move and the
                // joint keeps its world position; the shifts of all parent nodes add up.
                if (n.attachedPart == part.parent) anchorDelta -= n.position - previousPosition;
                else if (n.attachedPart.parent == part && n.attachedPart != stationaryConnectedChild) childMotions.Add(new AttachedChildMotion { node = n, child = n.attachedPart, previousPosition = previousPosition, previousOrientation = previousOrientation });
            }
            if (!moveAttachments) return;
            // Ignores shifts below 1e-6 in length (1e-12 squared).
            if (anchorDelta.sqrMagnitude > 0.000000000001f)
                part.transform.position += part.transform.TransformVector(anchorDelta);
            // These world points use the part transform after any anchor shift. The child is
            // turned by the rotation from the old to the new node direction, and its offset from
            // the old node point is rotated and re-added at the new one.
            foreach (AttachedChildMotion motion in childMotions)
            {
                // Skips children that were detached or re-parented since the motion was recorded.
                Part child = motion.child; if (child == null || motion.node == null || child.parent != part) continue;
                Vector3 previousWorld = part.transform.TransformPoint(motion.previousPosition), currentWorld = part.transform.TransformPoint(motion.node.position);
                Vector3 previousDir = part.transform.TransformDirection(motion.previousOrientation), currentDir = part.transform.TransformDirection(motion.node.orientation);
                Quaternion rotation = Quaternion.identity;
                if (previousDir.sqrMagnitude > 0.000000000001f && currentDir.sqrMagnitude > 0.000000000001f) rotation = Quaternion.FromToRotation(previousDir, currentDir);
                Vector3 offset = child.transform.position - previousWorld;
                child.transform.rotation = rotation * child.transform.rotation;
                child.transform.position = currentWorld + rotation * offset;
            }
        }
        /// <summary>
        /// Puts a native mesh back only where a component still holds this object's instance. It
        /// destroys proxies and restores their primitives' enabled flags, and destroys instances
        /// and generated baselines. Afterwards Valid is false, Apply does nothing and the node
        /// queries return false.
        /// </summary>
        internal void Dispose()
        {
            valid = false;
            foreach (MeshRecord rec in meshes)
            {
                if (rec.filter != null && rec.filter.sharedMesh == rec.instance) rec.filter.sharedMesh = rec.native;
                if (rec.primitive != null)
                {
                    rec.collider.enabled = false;
                    rec.primitive.enabled = rec.originalEnabled;
                    if (rec.collider != null) UnityEngine.Object.Destroy(rec.collider);
                }
                else if (rec.collider != null && rec.collider.sharedMesh == rec.instance) rec.collider.sharedMesh = rec.native;
                if (rec.instance != null) UnityEngine.Object.Destroy(rec.instance);
                if (rec.ownedNative && rec.native != null) UnityEngine.Object.Destroy(rec.native);
            }
            meshes.Clear(); nodes.Clear();
        }
        /// <summary>
        /// Add always leaves one of filter and collider null. Vertices are the cached baseline,
        /// primitive is set only for proxies, and ownedNative marks generated meshes.
        /// </summary>
        private sealed class MeshRecord { internal MeshFilter filter; internal MeshCollider collider; internal Transform transform; internal Mesh native, instance; internal Vector3[] vertices; internal Collider primitive; internal bool originalEnabled, ownedNative; }
        /// <summary>
        /// Baseline copy of a node's position, original position, orientation and size.
        /// </summary>
        private struct NodeRecord { internal Vector3 position, originalPosition, orientation; internal int size; }
    }
}
