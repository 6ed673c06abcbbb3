/*
 * Fits the connecting face of a node block so that its four transformed corners land on four
 * target points given relative to an attachment node. TryFit tries every assignment of the targets
 * to the face corners. For each assignment it solves the face's width and depth scale and its tilt
 * in closed form, then checks the result by running the node and the corners through Transform,
 * which forwards both faces and their offsets to FaceMorphCore.Transform. The assignment with the
 * smallest worst-corner distance wins, and the fit succeeds only if that distance is within a
 * tolerance scaled to the block size.
 */
using System;

namespace PartSculptor
{
    /// <summary>
    /// Scale, tilt and offset of one attachment face.
    /// </summary>
    struct AttachmentFaceShape
    {
        /// <summary>
        /// Width and Depth multiply the face's local X and Z extent. The tilts shear Y per unit of
        /// local X and Z. The offsets shift the face in units of half the block's X and Z size, as
        /// FaceMorphCore.Transform applies them.
        /// </summary>
        internal double Width, Depth, TiltX, TiltZ, OffsetX, OffsetZ;

        internal AttachmentFaceShape(
            double width,
            double depth,
            double tiltX,
            double tiltZ,
            double offsetX,
            double offsetZ)
        {
            Width = width;
            Depth = depth;
            TiltX = tiltX;
            TiltZ = tiltZ;
            OffsetX = offsetX;
            OffsetZ = offsetZ;
        }
    }

    static class FaceAttachmentMatchCore
    {
        /// <summary>
        /// Applies the same continuous bottom-to-top transform used for the part
        /// faces, including the face offsets.
        /// </summary>
        internal static MorphPoint Transform(
            MorphPoint p,
            MorphPoint min,
            MorphPoint max,
            AttachmentFaceShape b,
            AttachmentFaceShape t)
        {
            return FaceMorphCore.Transform(
                p,
                min,
                max,
                b.Width,
                b.Depth,
                b.TiltX,
                b.TiltZ,
                t.Width,
                t.Depth,
                t.TiltX,
                t.TiltZ,
                b.OffsetX,
                b.OffsetZ,
                t.OffsetX,
                t.OffsetZ);
        }

        static bool Finite(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }

        static double Distance(MorphPoint a, MorphPoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// targetRelative must hold exactly four finite points: the wanted connecting-face corners,
        /// relative to where the transformed nativeNode ends up. connectingFace 0 fits the bottom
        /// face and 1 fits the top, while the other face stays fixed. If candidates exist but all
        /// of them exceed the tolerance, fitted and bestError still report the best one even though
        /// false is returned.
        /// </summary>
        internal static bool TryFit(
            MorphPoint[] targetRelative,
            MorphPoint min,
            MorphPoint max,
            MorphPoint nativeNode,
            int connectingFace,
            AttachmentFaceShape bottom,
            AttachmentFaceShape top,
            out AttachmentFaceShape fitted,
            out double bestError,
            bool allowCloseFit = false,
            double maxFaceTilt = Settings.DefaultMaxFaceTilt)
        {
            // Starting from the unchanged face means every early return hands back the input face,
            // and its offsets are the ones each candidate keeps.
            fitted = connectingFace == 0 ? bottom : top;
            bestError = double.MaxValue;
            if (targetRelative == null || targetRelative.Length != 4 ||
                (connectingFace != 0 && connectingFace != 1) ||
                !Finite(maxFaceTilt) ||
                maxFaceTilt <= 0.0 ||
                maxFaceTilt > 4.0)
                return false;
            double width = max.X - min.X;
            double depth = max.Z - min.Z;
            double nodeHeight = max.Y - min.Y;
            // Box extents below 0.02 are refused because the span and slant divisions below would
            // be unstable.
            if (!Finite(width) || !Finite(nodeHeight) || !Finite(depth) ||
                width < 0.02 || depth < 0.02 || nodeHeight < 0.02)
                return false;
            for (int i = 0; i < 4; i++)
                if (!Finite(targetRelative[i].X) ||
                    !Finite(targetRelative[i].Y) ||
                    !Finite(targetRelative[i].Z))
                    return false;
            // The node must sit within 20% of the block height of the connecting face plane; a
            // block 2 high allows a gap of 0.4.
            double connectingY = connectingFace == 0 ? min.Y : max.Y;
            if (Math.Abs(nativeNode.Y - connectingY) > nodeHeight * 0.20)
                return false;

            // The worst-corner error allowed is 1.5% of the smaller box side, but at least 0.005;
            // a 2 by 1 block gets 0.015.
            double fitTolerance = Math.Max(0.005,
                0.015 * Math.Min(width, depth));
            // A close fit widens the tolerance to 7.5% of the smaller target extent when that is
            // larger; a target square 1 wide allows 0.075.
            if (allowCloseFit)
            {
                double targetMinX = double.MaxValue;
                double targetMaxX = double.MinValue;
                double targetMinZ = double.MaxValue;
                double targetMaxZ = double.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    targetMinX = Math.Min(targetMinX, targetRelative[i].X);
                    targetMaxX = Math.Max(targetMaxX, targetRelative[i].X);
                    targetMinZ = Math.Min(targetMinZ, targetRelative[i].Z);
                    targetMaxZ = Math.Max(targetMaxZ, targetRelative[i].Z);
                }
                double targetSpan = Math.Min(targetMaxX - targetMinX,
                    targetMaxZ - targetMinZ);
                if (Finite(targetSpan) && targetSpan > 0.0)
                    fitTolerance = Math.Max(fitTolerance, 0.075 * targetSpan);
            }
            bool foundFit = false;
            // Visits all 24 permutations of the four targets. a, b, c and d are the target indices
            // paired with corners -X-Z, +X-Z, -X+Z and +X+Z.
            for (int a = 0; a < 4; a++)
            for (int b = 0; b < 4; b++)
            for (int c = 0; c < 4; c++)
            for (int d = 0; d < 4; d++)
            {
                if (a == b || a == c || a == d ||
                    b == c || b == d || c == d)
                    continue;
                MorphPoint dNegXNegZ = targetRelative[a];
                MorphPoint dPosXNegZ = targetRelative[b];
                MorphPoint dNegXPosZ = targetRelative[c];
                MorphPoint dPosXPosZ = targetRelative[d];
                // Under the transform, the +X and -X corners of one row differ in X by the box
                // width times the width scale, and the offsets and the node shift cancel out.
                // Summing both rows therefore gives twice that difference: targets at X -1.5 and
                // 1.5 on a box 2 wide give 6 / 4 = 1.5.
                double spanXStacked = (dPosXNegZ.X + dPosXPosZ.X) -
                                      (dNegXNegZ.X + dNegXPosZ.X);
                double spanZStacked = (dNegXPosZ.Z + dPosXPosZ.Z) -
                                      (dNegXNegZ.Z + dPosXNegZ.Z);
                double solvedX = spanXStacked / (2.0 * width);
                double solvedZ = spanZStacked / (2.0 * depth);
                // A scale outside 0.25 to 4 rules this assignment out.
                if (!Finite(solvedX) || !Finite(solvedZ) ||
                    solvedX < 0.25 || solvedX > 4.0 ||
                    solvedZ < 0.25 || solvedZ > 4.0)
                    continue;

                // Y differs between the +X and -X corners by the box width times TiltX, so the
                // same stacking recovers each tilt.
                double slantXStacked =
                    (dPosXNegZ.Y + dPosXPosZ.Y) -
                    (dNegXNegZ.Y + dNegXPosZ.Y);
                double slantZStacked =
                    (dNegXPosZ.Y + dPosXPosZ.Y) -
                    (dNegXNegZ.Y + dPosXNegZ.Y);
                double candidateTiltX = slantXStacked / (2.0 * width);
                double candidateTiltZ = slantZStacked / (2.0 * depth);
                if (!Finite(candidateTiltX) ||
                    !Finite(candidateTiltZ) ||
                    Math.Abs(candidateTiltX) > maxFaceTilt ||
                    Math.Abs(candidateTiltZ) > maxFaceTilt)
                    continue;

                AttachmentFaceShape candidateShape =
                    new AttachmentFaceShape(solvedX, solvedZ,
                        candidateTiltX, candidateTiltZ,
                        fitted.OffsetX, fitted.OffsetZ);
                // Only the connecting face changes; the opposite face keeps its given shape.
                AttachmentFaceShape candidateBottom = connectingFace == 0 ?
                    candidateShape : bottom;
                AttachmentFaceShape candidateTop = connectingFace == 1 ?
                    candidateShape : top;
                // The node is moved by the candidate morph too, because the targets are relative
                // to its transformed position.
                MorphPoint relativeNode = Transform(nativeNode, min, max,
                    candidateBottom, candidateTop);
                int[] pairing = new int[4] { a, b, c, d };
                double candidateError = 0.0;
                // The error is the largest corner distance. The loop stops once it reaches the
                // current best, since that candidate can no longer win.
                for (int i = 0; i < 4 && candidateError < bestError; i++)
                {
                    // Bit 0 of i picks the X side and bit 1 the Z side, matching the order of the
                    // pairing array.
                    MorphPoint corner = new MorphPoint(
                        (i & 1) == 0 ? min.X : max.X,
                        connectingY,
                        (i & 2) == 0 ? min.Z : max.Z);
                    MorphPoint actual = Transform(corner, min, max,
                        candidateBottom, candidateTop);
                    MorphPoint relative = new MorphPoint(
                        actual.X - relativeNode.X,
                        actual.Y - relativeNode.Y,
                        actual.Z - relativeNode.Z);
                    candidateError = Math.Max(candidateError,
                        Distance(relative, targetRelative[pairing[i]]));
                }
                // Ties keep the earlier permutation.
                if (candidateError >= bestError)
                    continue;
                bestError = candidateError;
                fitted = candidateShape;
                foundFit = true;
            }
            return foundFit && bestError <= fitTolerance;
        }
    }
}
