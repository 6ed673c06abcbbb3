/*
 * Keeps each part's stack-attachment offsets and, after an editor load, moves stretched parts so
 * their attach nodes line up again with their parents' nodes. Each instance owns savedGaps. Save
 * measures the offset between each connected node pair in the owner's local frame and writes it as
 * config records, and Load reads those records back. The static half is a frame-driven state
 * machine. Schedule arms it, and Poll runs at most once per frame: it waits for the part count to
 * settle and for modules to report ready, snapshots the parts, then walks every root's tree
 * through RestoreConnection. Recovery repeats until RecoveryWatchFrames after scheduling, and it
 * ends early on a part-count change or an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PartSculptor
{
    internal sealed class AttachmentLoadFix
    {
        private const string SaveNode = "PARTSCULPTOR_STACK_GAP";
        /// <summary>
        /// Corrections shorter than this length are skipped. The check compares squared lengths in
        /// RestoreConnection.
        /// </summary>
        private const float PositionEpsilon = 0.002f;
        private const int StartupDelayFrames = 10;
        /// <summary>
        /// Once this many frames have passed since the last Schedule, Poll finishes its pass and
        /// then calls StopRecovery.
        /// </summary>
        private const int RecoveryWatchFrames = 150;
        /// <summary>
        /// Poll waits for modules that are not AttachmentReady only while fewer than this many
        /// frames have passed since Schedule. After that it proceeds anyway.
        /// </summary>
        private const int ReadyTimeoutFrames = 90;

        /// <summary>
        /// A value of -1 means idle. Schedule sets it to the first frame Poll may act on, and
        /// StopRecovery clears it.
        /// </summary>
        private static int scheduledFrame = -1;
        /// <summary>
        /// Frame of the most recent Schedule call. Both timeouts count from here.
        /// </summary>
        private static int latestScheduleFrame = -1;
        private static int lastPartsCount = -1;
        /// <summary>
        /// Frame at which the part count last changed. Poll requires two quiet frames after it.
        /// </summary>
        private static int stableSinceFrame = -1;
        private static int lastPollFrame = -1;
        /// <summary>
        /// Set once initialParts has been captured. After that, a change in part count aborts
        /// recovery instead of restarting the wait.
        /// </summary>
        private static bool recoveryStarted;
        /// <summary>
        /// Only parts in this snapshot are corrected, so parts added during the watch window are
        /// never moved.
        /// </summary>
        private static readonly HashSet<Part> initialParts = new HashSet<Part>();
        /// <summary>
        /// The join geometry RestoreConnection last acted on for each child, so an unchanged join
        /// is not corrected again on every poll.
        /// </summary>
        private static readonly Dictionary<Part, ObservedJoin> observed =
            new Dictionary<Part, ObservedJoin>();
        /// <summary>
        /// Keys come from Key. Each value is the node-to-node offset in the owning part's local
        /// space.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Vector3> savedGaps =
            new Dictionary<string, UnityEngine.Vector3>(StringComparer.Ordinal);

        /// <summary>
        /// Records which node pair formed a child's join and the nodes' local positions at that
        /// time.
        /// </summary>
        private sealed class ObservedJoin
        {
            internal AttachNode ChildNode;
            internal AttachNode ParentNode;
            internal UnityEngine.Vector3 ChildPosition;
            internal UnityEngine.Vector3 ParentPosition;
        }

        private static string Key(string relation, string ownNode, string peerNode)
        {
            // The unit-separator character lets Save and TrySavedConnection Split the key back
            // into exactly three fields. An id containing that character yields more than three
            // fields, and those readers skip the entry.
            return relation + "\u001F" + ownNode + "\u001F" + peerNode;
        }

        internal void Load(ConfigNode node)
        {
            // Loading replaces all gaps, and a null node leaves the set empty.
            savedGaps.Clear();
            if (node == null) return;
            foreach (ConfigNode child in node.GetNodes(SaveNode))
            {
                string relation = child.GetValue("relation");
                string own = child.GetValue("ownNode");
                string peer = child.GetValue("peerNode");
                float x, y, z;
                // A record is dropped if its relation is neither parent nor child, if either node
                // id is empty, or if any coordinate fails ReadFloat. A later record with the same
                // key overwrites an earlier one.
                if ((relation == "parent" || relation == "child")
                    && !string.IsNullOrEmpty(own) && !string.IsNullOrEmpty(peer)
                    && ReadFloat(child, "x", out x) && ReadFloat(child, "y", out y)
                    && ReadFloat(child, "z", out z))
                    savedGaps[Key(relation, own, peer)] = new UnityEngine.Vector3(x, y, z);
            }
        }

        private static bool ReadFloat(ConfigNode record, string key, out float value)
        {
            // Parses with the invariant culture and rejects NaN and infinity, so every stored gap
            // is finite. A missing value makes TryParse fail.
            return float.TryParse(record.GetValue(key),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void WriteGap(ConfigNode node, string relation, string ownNode,
            string peerNode, UnityEngine.Vector3 gap)
        {
            ConfigNode child = node.AddNode(SaveNode);
            child.AddValue("relation", relation);
            child.AddValue("ownNode", ownNode);
            child.AddValue("peerNode", peerNode);
            // The "R" round-trip format lets ReadFloat recover the same float exactly.
            child.AddValue("x", gap.x.ToString("R", CultureInfo.InvariantCulture));
            child.AddValue("y", gap.y.ToString("R", CultureInfo.InvariantCulture));
            child.AddValue("z", gap.z.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// When initialized and given an owner, Save recomputes gaps from live geometry and
        /// replaces savedGaps with them. Otherwise it writes back whatever Load kept.
        /// </summary>
        internal void Save(ConfigNode node, Part owner, bool initialized)
        {
            if (node == null) return;
            if (initialized && owner != null)
            {
                var fresh = new Dictionary<string, UnityEngine.Vector3>(StringComparer.Ordinal);
                AttachNode own, peer;
                // Uses the live node pair first and falls back to saved node ids when the live
                // attachment cannot be resolved.
                if (owner.parent != null && (TryConnection(owner, owner.parent, out own, out peer)
                    || TrySavedConnection("parent", owner, owner.parent, out own, out peer)))
                {
                    // The world offset runs from the parent's node to the owner's node. It is
                    // stored in the owner's local frame, so FindSavedGap can re-express it after
                    // the owner moves, rotates or rescales.
                    UnityEngine.Vector3 gap = owner.transform.TransformPoint(own.position) -
                                              owner.parent.transform.TransformPoint(peer.position);
                    fresh[Key("parent", own.id, peer.id)] =
                        owner.transform.InverseTransformVector(gap);
                }
                foreach (Part child in owner.children)
                {
                    if (child == null) continue;
                    // TrySavedConnection is called from the owner's side, so it returns the
                    // owner's node first. That is why the out arguments are swapped here, keeping
                    // own as the child's node.
                    if (TryConnection(child, owner, out own, out peer)
                        || TrySavedConnection("child", owner, child, out peer, out own))
                    {
                        UnityEngine.Vector3 gap = child.transform.TransformPoint(own.position) -
                                                  owner.transform.TransformPoint(peer.position);
                        // The key lists the owner's node id first, matching the ownNode/peerNode
                        // order FindSavedGap receives for "child". The value is the child's node
                        // minus the owner's node.
                        fresh[Key("child", peer.id, own.id)] = owner.transform.InverseTransformVector(gap);
                    }
                }
                // Gaps are replaced only after all joins are measured. A join that cannot be
                // resolved now loses its old gap.
                savedGaps.Clear();
                foreach (KeyValuePair<string, UnityEngine.Vector3> pair in fresh)
                    savedGaps[pair.Key] = pair.Value;
            }
            // Existing records are removed first so that repeated saves do not accumulate
            // duplicates.
            node.RemoveNodes(SaveNode);
            foreach (KeyValuePair<string, UnityEngine.Vector3> pair in savedGaps)
            {
                string[] parts = pair.Key.Split('\u001F');
                if (parts.Length == 3)
                    WriteGap(node, parts[0], parts[1], parts[2], pair.Value);
            }
        }

        internal bool FindSavedGap(string relation, string ownNode, string peerNode,
            Part owner, out UnityEngine.Vector3 worldGap)
        {
            UnityEngine.Vector3 local;
            // Converts the stored local offset to world space with the owner's current transform.
            // With a null owner or no matching key, it returns false and a zero gap.
            if (owner != null && savedGaps.TryGetValue(Key(relation, ownNode, peerNode), out local))
            {
                worldGap = owner.transform.TransformVector(local);
                return true;
            }
            worldGap = UnityEngine.Vector3.zero;
            return false;
        }

        /// <summary>
        /// Looks for the single saved record of the given relation whose node ids exist on both
        /// parts and whose nodes are free or attached to each other. If a second record also
        /// qualifies, the method returns false.
        /// </summary>
        internal bool TrySavedConnection(string relation, Part owner, Part peer,
            out AttachNode ownNode, out AttachNode peerNode)
        {
            ownNode = null;
            peerNode = null;
            if (owner == null || peer == null) return false;
            foreach (KeyValuePair<string, UnityEngine.Vector3> pair in savedGaps)
            {
                string[] parts = pair.Key.Split('\u001F');
                if (parts.Length != 3 || parts[0] != relation) continue;
                AttachNode own = FindStackNode(owner, parts[1]);
                AttachNode other = FindStackNode(peer, parts[2]);
                if (own == null || other == null) continue;
                // A node already bound to some other part disqualifies the record.
                if (own.attachedPart != null && own.attachedPart != peer) continue;
                if (other.attachedPart != null && other.attachedPart != owner) continue;
                if (ownNode != null) return false;
                ownNode = own;
                peerNode = other;
            }
            return ownNode != null;
        }

        private static AttachNode FindStackNode(Part owner, string id)
        {
            if (owner == null || string.IsNullOrEmpty(id)) return null;
            // Returns the first node whose id matches ordinally. A null owner or an empty id gives
            // null.
            foreach (AttachNode node in owner.attachNodes)
                if (node != null && string.Equals(node.id, id, StringComparison.Ordinal))
                    return node;
            return null;
        }

        internal static void Schedule()
        {
            // Outside the editor, Schedule does nothing. Calling it again restarts the delay and
            // both timeouts and discards the old snapshot and observations.
            if (!HighLogic.LoadedSceneIsEditor) return;
            latestScheduleFrame = UnityEngine.Time.frameCount;
            scheduledFrame = UnityEngine.Time.frameCount + StartupDelayFrames;
            lastPartsCount = -1;
            stableSinceFrame = -1;
            lastPollFrame = -1;
            recoveryStarted = false;
            initialParts.Clear();
            observed.Clear();
        }

        internal static void Poll()
        {
            // Nothing happens while idle, outside the editor, before the start frame, or a second
            // time in the same frame.
            if (scheduledFrame < 0 || !HighLogic.LoadedSceneIsEditor ||
                UnityEngine.Time.frameCount < scheduledFrame ||
                lastPollFrame == UnityEngine.Time.frameCount) return;
            lastPollFrame = UnityEngine.Time.frameCount;
            ShipConstruct construct = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            // With no ship or no parts yet, Poll returns without disarming, so it retries next
            // frame.
            if (construct == null || construct.parts == null || construct.parts.Count == 0) return;
            // Before the snapshot, a count change just restarts the stability wait. After recovery
            // has started, it ends recovery.
            if (construct.parts.Count != lastPartsCount)
            {
                if (recoveryStarted) { StopRecovery(); return; }
                lastPartsCount = construct.parts.Count;
                stableSinceFrame = UnityEngine.Time.frameCount;
                return;
            }
            // For example, if the count changed at frame 100, the polls at 100 and 101 return, and
            // work starts at 102.
            if (UnityEngine.Time.frameCount - stableSinceFrame < 2) return;
            foreach (Part candidate in construct.parts)
            {
                ModulePartSculptor module = candidate != null
                    ? candidate.FindModuleImplementing<ModulePartSculptor>() : null;
                // For example, with Schedule at frame 0, a module that is not ready holds
                // everything back until frame 90. After that, unready modules are ignored.
                if (module != null && !module.AttachmentReady
                    && UnityEngine.Time.frameCount - latestScheduleFrame < ReadyTimeoutFrames)
                    return;
            }
            try
            {
                // The snapshot is taken once per recovery. Later passes reuse it.
                if (!recoveryStarted)
                {
                    initialParts.Clear();
                    foreach (Part snapshotPart in construct.parts)
                        if (snapshotPart != null) initialParts.Add(snapshotPart);
                    recoveryStarted = true;
                }
                var visited = new HashSet<Part>();
                // Only parts without a parent start a walk. The shared visited set stops any part
                // from being processed twice in one pass.
                foreach (Part part in construct.parts)
                    if (part != null && part.parent == null) RestoreSubtree(part, visited);
            }
            catch (Exception ex) { RegisterToolbar.Log.Error("Post-load attachment alignment failed: " + ex); StopRecovery(); return; }
            // Each frame inside the window runs another correction pass. For example, with
            // Schedule at frame 0, the pass at frame 150 is the last.
            if (UnityEngine.Time.frameCount - latestScheduleFrame >= RecoveryWatchFrames)
                StopRecovery();
        }

        private static void StopRecovery()
        {
            scheduledFrame = -1;
            recoveryStarted = false;
            initialParts.Clear();
            observed.Clear();
        }

        /// <summary>
        /// Finds the child node and parent node forming the join. A named child node attached to
        /// the parent is preferred. If there is none, the method needs exactly one parent node
        /// attached to the child and exactly one free, named child node facing it. Any ambiguity
        /// returns false.
        /// </summary>
        internal static bool TryConnection(Part child, Part parent, out AttachNode source,
            out AttachNode destination)
        {
            source = null;
            destination = null;
            if (child == null || parent == null) return false;

            foreach (AttachNode node in child.attachNodes)
            {
                if (node == null || node.attachedPart != parent ||
                    string.IsNullOrEmpty(node.id)) continue;
                source = node;
                break;
            }
            if (source == null)
            {
                AttachNode expectedChild = null;
                foreach (AttachNode node in parent.attachNodes)
                {
                    if (node == null || node.attachedPart != child) continue;
                    if (expectedChild != null) return false;
                    expectedChild = node;
                }
                if (expectedChild == null) return false;
                AttachNode oppositeChild = null;
                foreach (AttachNode node in child.attachNodes)
                {
                    if (node == null || node.attachedPart != null ||
                        string.IsNullOrEmpty(node.id) ||
                        !OppositeNodeNormals(child, node, parent, expectedChild)) continue;
                    if (oppositeChild != null) return false;
                    oppositeChild = node;
                }
                if (oppositeChild == null) return false;
                source = oppositeChild;
                destination = expectedChild;
                return true;
            }

            // Among the parent's named nodes attached to the child, picks the one nearest in world
            // space to the source node. The strict comparison keeps the first node on a tie.
            float best = float.MaxValue;
            UnityEngine.Vector3 sourceWorld = child.transform.TransformPoint(source.position);
            foreach (AttachNode node in parent.attachNodes)
            {
                if (node == null || node.attachedPart != child || string.IsNullOrEmpty(node.id)) continue;
                float distance = (parent.transform.TransformPoint(node.position)
                                  - sourceWorld).sqrMagnitude;
                if (!(distance < best)) continue;
                best = distance;
                destination = node;
            }
            if (destination != null) return true;

            // If no parent node points at the child, a unique free parent node facing opposite the
            // source is accepted. Two candidates return false.
            AttachNode oppositeNode = null;
            foreach (AttachNode node in parent.attachNodes)
            {
                if (node == null || node.attachedPart != null || string.IsNullOrEmpty(node.id) ||
                    !OppositeNodeNormals(child, source, parent, node)) continue;
                if (oppositeNode != null) return false;
                oppositeNode = node;
            }
            destination = oppositeNode;
            return destination != null;
        }

        private static bool OppositeNodeNormals(Part child, AttachNode childNode,
            Part parent, AttachNode parentNode)
        {
            UnityEngine.Vector3 childDirection = child.transform.TransformDirection(childNode.orientation);
            UnityEngine.Vector3 parentDirection = parent.transform.TransformDirection(parentNode.orientation);
            // A zero-length orientation on either node can never count as opposite.
            if (childDirection.sqrMagnitude < 1e-8f || parentDirection.sqrMagnitude < 1e-8f) return false;
            // A dot product below -0.8 means the world directions are more than about 143 degrees
            // apart.
            return UnityEngine.Vector3.Dot(childDirection.normalized, parentDirection.normalized) < -0.8f;
        }

        /// <summary>
        /// Depth-first and parent before children, so each child is aligned to its parent's already
        /// corrected position. Parts outside the snapshot are skipped together with their subtrees.
        /// </summary>
        private static void RestoreSubtree(Part parent, HashSet<Part> visited)
        {
            if (parent == null || !visited.Add(parent)) return;
            foreach (Part child in parent.children)
            {
                if (child == null || !initialParts.Contains(child)) continue;
                RestoreConnection(child, parent);
                RestoreSubtree(child, visited);
            }
        }

        // Move only joins whose collider or node change is Sculptor-owned.
        private static void RestoreConnection(Part child, Part parent)
        {
            ModulePartSculptor childModule = child.FindModuleImplementing<ModulePartSculptor>();
            ModulePartSculptor parentModule = parent.FindModuleImplementing<ModulePartSculptor>();
            bool stretched = (childModule != null && childModule.HasStretchedGeometry)
                             || (parentModule != null && parentModule.HasStretchedGeometry);
            // Only joins where at least one side has stretched geometry are touched.
            if (!stretched) return;

            AttachNode source, destination;
            // The child's saved parent record is tried before the parent's saved child record. The
            // parent's record returns the parent's node first, so the outs are swapped.
            if (!TryConnection(child, parent, out source, out destination))
            {
                AttachNode sourceFromSave, destinationFromSave;
                if (childModule != null && childModule.AttachmentFix.TrySavedConnection(
                        "parent", child, parent, out sourceFromSave, out destinationFromSave))
                {
                    source = sourceFromSave;
                    destination = destinationFromSave;
                }
                else if (parentModule != null && parentModule.AttachmentFix.TrySavedConnection(
                        "child", parent, child, out destinationFromSave, out sourceFromSave))
                {
                    source = sourceFromSave;
                    destination = destinationFromSave;
                }
                else return;
            }

            ObservedJoin previous;
            bool hadPrevious = observed.TryGetValue(child, out previous);
            // The join is skipped when the same node pair is found at nearly the same local
            // positions as last time. Later polls therefore act only after a node moves.
            if (hadPrevious && previous.ChildNode == source && previous.ParentNode == destination &&
                NodeGeometryHistory.Near(previous.ChildPosition, source.position) &&
                NodeGeometryHistory.Near(previous.ParentPosition, destination.position)) return;

            // The join is recorded before the size check, so a join that needs no move is still
            // not re-examined.
            observed[child] = new ObservedJoin
            {
                ChildNode = source,
                ParentNode = destination,
                ChildPosition = source.position,
                ParentPosition = destination.position
            };

            // The child's own record is tried before the parent's. With neither, the target is the
            // parent node itself.
            UnityEngine.Vector3 gap = UnityEngine.Vector3.zero;
            bool hasGap = childModule != null && childModule.AttachmentFix
                .FindSavedGap("parent", source.id, destination.id, child, out gap);
            if (!hasGap)
                hasGap = parentModule != null && parentModule.AttachmentFix
                    .FindSavedGap("child", destination.id, source.id, parent, out gap);
            if (!hasGap) gap = UnityEngine.Vector3.zero;
            UnityEngine.Vector3 actualSource =
                child.transform.TransformPoint(source.position);
            UnityEngine.Vector3 expectedDestination =
                parent.transform.TransformPoint(destination.position) + gap;
            // This is the expected position minus the actual position on each axis. For example, a
            // parent node at (0,2,0) with gap (0,0.1,0) and a child node at (0,2.5,0) gives a
            // delta of (0,-0.4,0).
            UnityEngine.Vector3 delta = new UnityEngine.Vector3(
                (float)ScaleMath.AttachmentCorrection(expectedDestination.x, actualSource.x),
                (float)ScaleMath.AttachmentCorrection(expectedDestination.y, actualSource.y),
                (float)ScaleMath.AttachmentCorrection(expectedDestination.z, actualSource.z));
            if (delta.sqrMagnitude < PositionEpsilon * PositionEpsilon) return;

            UnityEngine.Vector3 before = child.transform.position;
            MoveSubtree(child, delta, null, new HashSet<Part>());
            ScaleDebug.Change(child, "load attach", "stack position", before,
                child.transform.position, "parent=" + parent.name +
                "; child node=" + source.id + "; parent node=" + destination.id +
                "; saved offset=" + hasGap);
        }

        /// <summary>
        /// Shifts a part unless its transform already sits under the last moved transform in the
        /// scene hierarchy. This prevents a part from being moved twice, once through its parent
        /// transform and once directly.
        /// </summary>
        private static void MoveSubtree(Part part, UnityEngine.Vector3 delta,
            UnityEngine.Transform movedAncestor, HashSet<Part> visited)
        {
            if (part == null || !visited.Add(part)) return;
            if (movedAncestor == null || !part.transform.IsChildOf(movedAncestor))
            {
                part.transform.position += delta;
                movedAncestor = part.transform;
            }
            foreach (Part child in part.children)
                MoveSubtree(child, delta, movedAncestor, visited);
        }
    }
}
