/*
 * Applies editor-only rotations to parts by writing their transforms. Rotate turns one part by
 * Euler angles and can carry the turn to its mirror or radial counterparts. RotateJointSubtree
 * snapshots a part and every descendant it parents, then swings them all about a joint anchor in
 * one pass. Both paths end in NotifyRotation, which refreshes the part's gizmos and fires the
 * editor's part-rotated event.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Rotates editor-placed parts through their transforms only, without touching their rigidbodies.
    /// </summary>
    internal static class EditorPartMorphRotation
    {
        /// <summary>
        /// World position and rotation of one part, captured before a subtree move so that each
        /// part is placed from its original pose.
        /// </summary>
        private struct Pose
        {
            internal Part Part;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Rotates a part in the editor and, when asked, its mirror or radial symmetry counterparts.
        /// An undo checkpoint is recorded first when recordUndo is set.
        /// </summary>
        internal static void Rotate(Part part, Vector3 eulerAngles, Space space, bool rotateSymmetry = true, bool recordUndo = true)
        {
            if (part == null || !HighLogic.LoadedSceneIsEditor)
                return;
            if (recordUndo)
                EditorUndoSupport.RecordBeforeChange();
            part.transform.Rotate(eulerAngles, space);
            NotifyRotation(part);

            // Counterparts are skipped without an editor instance and a root part, because the
            // mirror path works in the root part's frame.
            if (!rotateSymmetry || EditorLogic.fetch == null || EditorLogic.RootPart == null)
                return;

            // Mirror counterparts rotate about the root-frame axis mirrored in X, with the angle inverted.
            if (part.symMethod == SymmetryMethod.Mirror)
            {
                RotateMirrorSymmetryCounterparts(part, eulerAngles, space);
            }
            else if (part.symMethod == SymmetryMethod.Radial)
            {
                RotateRadialSymmetryCounterparts(part, eulerAngles, space);
            }
        }

        /// <summary>
        /// Rotates a part and its attached descendants by turn, moving each from around oldJointAnchor
        /// to around newJointAnchor. Only transforms are changed. Returns false for an invalid or
        /// no-op turn.
        /// </summary>
        internal static bool RotateJointSubtree(Part child, Quaternion turn, Vector3 oldJointAnchor, Vector3 newJointAnchor)
        {
            if (child == null || !HighLogic.LoadedSceneIsEditor)
                return false;
            // The angle is in degrees.
            turn.ToAngleAxis(out float angle, out Vector3 axis);
            // Rejects NaN or infinite angles, NaN axes and turns over 150 degrees. An unchanged
            // anchor with an angle under 0.0001 degrees counts as a no-op.
            if (float.IsNaN(angle) || float.IsInfinity(angle) || float.IsNaN(axis.x) || float.IsNaN(axis.y) || float.IsNaN(axis.z) || angle > 150f || ((newJointAnchor - oldJointAnchor).sqrMagnitude < 1e-12f && angle < 0.0001f))
                return false;
            List<Pose> poses = new List<Pose>();
            // Every pose is captured before any transform is written. The list is in depth-first
            // order, with parents before their children.
            Capture(child, poses, new HashSet<Part>());
            if (poses.Count == 0)
                return false;
            // A turn whose angle or axis is negligible only translates the parts, so nothing is
            // rotated about a near-zero axis.
            bool rotate = angle > 0.0001f && axis.sqrMagnitude > 1e-8f;
            foreach (Pose pose in poses)
            {
                if (pose.Part == null)
                    continue;
                // Resetting to the captured rotation before turning makes the result depend only
                // on the snapshot, not on anything written earlier in this loop.
                pose.Part.transform.rotation = pose.Rotation;
                if (rotate)
                    pose.Part.transform.Rotate(axis, angle, Space.World);
                // Example: a 90 degree turn about +Y with both anchors at the origin moves a part
                // at (1,0,0) to (0,0,-1). A different newJointAnchor then shifts the whole subtree
                // by the anchor offset.
                pose.Part.transform.position = newJointAnchor + turn * (pose.Position - oldJointAnchor);
            }
            // Only the subtree's top part is notified; descendants receive no event.
            NotifyRotation(child);
            return true;
        }

        /// <summary>
        /// Walks down from part and follows a child only when that child's parent field points back
        /// to part. The seen set drops any part reached twice, so a cycle cannot recurse forever.
        /// </summary>
        private static void Capture(Part part, List<Pose> poses, HashSet<Part> seen)
        {
            if (part == null || !seen.Add(part))
                return;
            poses.Add(new Pose { Part = part, Position = part.transform.position, Rotation = part.transform.rotation });
            if (part.children == null)
                return;
            foreach (Part child in part.children)
            {
                if (child != null && child.parent == part)
                    Capture(child, poses, seen);
            }
        }

        /// <summary>
        /// Refreshes the stretch gizmo and, unless the face gizmo is mid-drag, the face gizmo, then
        /// fires the stock PartRotated editor event.
        /// </summary>
        private static void NotifyRotation(Part part)
        {
            ModulePartSculptor module = part.FindModuleImplementing<ModulePartSculptor>();
            if (module != null)
            {
                ScaleGizmo.UpdateFor(module);
                if (!FaceMorphGizmo.IsDragging)
                    FaceMorphGizmo.UpdateFor(module);
            }
            GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartRotated, part);
        }

        private static void RotateMirrorSymmetryCounterparts(Part part, Vector3 eulerAngles, Space space)
        {
            // The Euler vector is handled as a direction. It is moved into world space when given
            // in Self space, then into the root part's frame, where mirroring negates X.
            if (space == Space.Self)
                eulerAngles = part.transform.TransformDirection(eulerAngles);
            eulerAngles = EditorLogic.RootPart.transform.InverseTransformDirection(eulerAngles);

            Quaternion quaternion = Quaternion.Euler(eulerAngles);
            quaternion.ToAngleAxis(out float angle, out Vector3 axis);
            // Negating X mirrors the axis across the root's YZ plane. Each counterpart then turns
            // by -angle, so the pair rotate as mirror images.
            Vector3 mirroredAxis = new Vector3(-axis.x, axis.y, axis.z);
            mirroredAxis = EditorLogic.RootPart.transform.TransformDirection(mirroredAxis);

            foreach (Part counterpart in part.symmetryCounterparts)
            {
                if (counterpart == null)
                    continue;
                counterpart.transform.Rotate(mirroredAxis, -angle, Space.World);
                NotifyRotation(counterpart);
            }
        }

        private static void RotateRadialSymmetryCounterparts(Part part, Vector3 eulerAngles, Space space)
        {
            // World-space angles are first expressed in the source part's frame, then each
            // counterpart applies them in its own frame.
            if (space == Space.World)
                eulerAngles = part.transform.InverseTransformDirection(eulerAngles);
            foreach (Part counterpart in part.symmetryCounterparts)
            {
                if (counterpart == null)
                    continue;
                counterpart.transform.Rotate(eulerAngles, Space.Self);
                NotifyRotation(counterpart);
            }
        }
    }
}
