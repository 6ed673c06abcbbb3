/*
 * Holds the double-precision math that deforms a part's local bounding box by linearly blending a
 * bottom and a top face shape. Transform maps points under that blend and TransformNormal maps
 * normals consistently with it. GetTiltDegrees and TryTiltFromDegrees convert between stored tilt
 * and visible slope angle under the part's scale. The drag helpers turn mouse or corner motion
 * into snapped parameter changes, and VolumeFactor gives the resulting volume ratio.
 */
using System;

namespace PartSculptor
{
    struct MorphPoint
    {
        internal double X, Y, Z;
        internal MorphPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    struct FaceTiltAngles
    {
        /// <summary>
        /// X and Z are per-axis slope angles in degrees; Total is the angle of the combined slope.
        /// </summary>
        internal double X, Z, Total;

        internal FaceTiltAngles(double x, double z, double total)
        {
            X = x;
            Z = z;
            Total = total;
        }
    }

    static class FaceMorphCore
    {
        /// <summary>
        /// Stored tilt is a Y shear per unscaled local unit, so the visible slope is tilt times
        /// scaleY over the scaled face size. With unit scales, tiltX 1 on width 1 gives 45 degrees
        /// on X. If tiltX and tiltZ are both 1, Total is about 54.7.
        /// </summary>
        internal static FaceTiltAngles GetTiltDegrees(
            double width,
            double depth,
            double tiltX,
            double tiltZ,
            double scaleX,
            double scaleY,
            double scaleZ)
        {
            double scaledWidth = width * scaleX;
            double scaledDepth = depth * scaleZ;
            // A collapsed face has no defined slope and reports zero angles.
            if (Math.Abs(scaledWidth) < 1e-12 || Math.Abs(scaledDepth) < 1e-12)
                return new FaceTiltAngles(0.0, 0.0, 0.0);

            double normalizedX = tiltX * scaleY / scaledWidth;
            double normalizedZ = tiltZ * scaleY / scaledDepth;
            return new FaceTiltAngles(
                Math.Atan(normalizedX) * (180.0 / Math.PI),
                Math.Atan(normalizedZ) * (180.0 / Math.PI),
                Math.Atan(Math.Sqrt(
                    normalizedX * normalizedX + normalizedZ * normalizedZ)) *
                    (180.0 / Math.PI));
        }

        /// <summary>Converts tangent authored face-local degrees to part offset.</summary>
        internal static bool TryTiltFromDegrees(
            double width,
            double depth,
            double scaleX,
            double scaleY,
            double scaleZ,
            double degreesX,
            double degreesZ,
            double maxFaceTilt,
            out double tiltX,
            out double tiltZ)
        {
            tiltX = tiltZ = 0.0;
            // Angles at or beyond 89 degrees are refused, since the tangent grows without bound
            // near 90.
            if (!Finite(width) || !Finite(depth) || !Finite(scaleX) ||
                !Finite(scaleY) || !Finite(scaleZ) || !Finite(degreesX) ||
                !Finite(degreesZ) || !Finite(maxFaceTilt) ||
                width <= 0.0 || depth <= 0.0 || scaleX <= 0.0 || scaleY <= 0.0 ||
                scaleZ <= 0.0 || maxFaceTilt <= 0.0 ||
                Math.Abs(degreesX) >= 89.0 || Math.Abs(degreesZ) >= 89.0)
                return false;
            // This is the inverse of GetTiltDegrees: 45 degrees on width 2 with unit scales needs
            // tilt 2, which is refused when maxFaceTilt is 1.5. The 1e-8 slack keeps rounding from
            // rejecting a tilt that sits exactly at the limit.
            double candidateX = Math.Tan(degreesX * Math.PI / 180.0) * width * scaleX / scaleY;
            double candidateZ = Math.Tan(degreesZ * Math.PI / 180.0) * depth * scaleZ / scaleY;
            if (!Finite(candidateX) || !Finite(candidateZ) ||
                Math.Abs(candidateX) > maxFaceTilt + 1e-8 ||
                Math.Abs(candidateZ) > maxFaceTilt + 1e-8)
                return false;
            tiltX = candidateX;
            tiltZ = candidateZ;
            return true;
        }

        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>Mirror children can enter from the opposite side.</summary>
        internal static int TiltDragSign(
            bool copyAttachedSteps,
            bool childParentConnectionFace)
        {
            return copyAttachedSteps && childParentConnectionFace ? -1 : 1;
        }

        /// <summary>
        /// Edges 0 and 1 are the -X and +X sides. Any other edge gives 0, so the width is left
        /// alone.
        /// </summary>
        internal static int EdgeWidthSign(int edge)
        {
            if (edge == 1) return 1;   // +X
            if (edge == 0) return -1;  // -X
            return 0;
        }

        /// <summary>
        /// Edges 2 and 3 are the -Z and +Z sides. Any other edge gives 0.
        /// </summary>
        internal static int EdgeDepthSign(int edge)
        {
            if (edge == 3) return 1;   // +Z
            if (edge == 2) return -1;  // -Z
            return 0;
        }

        /// <summary>
        /// Signed parameter change of a full-size handle whose screen direction is
        /// (probePixelsX, probePixelsY) over the interval probeParameterStep.
        /// </summary>
        internal static double ProjectedHandleParameterDelta(
            double mouseX,
            double mouseY,
            double probePixelsX,
            double probePixelsY,
            double probeParameterStep)
        {
            // Projects the mouse move onto the probe direction and scales the result by the
            // parameter step that direction covers. Probe (10, 0) with step 0.1 and mouse (5, 3)
            // gives 50 / 100 * 0.1 = 0.05.
            double squared = probePixelsX * probePixelsX +
                             probePixelsY * probePixelsY;
            if (squared < 1e-8 || double.IsNaN(squared) || double.IsInfinity(squared))
                return 0.0;

            return ((mouseX * probePixelsX + mouseY * probePixelsY) / squared) *
                   probeParameterStep;
        }

        internal static MorphPoint Transform(
            MorphPoint p,
            MorphPoint min,
            MorphPoint max,
            double bottomX,
            double bottomZ,
            double bottomTiltX,
            double bottomTiltZ,
            double topX,
            double topZ,
            double topTiltX,
            double topTiltZ)
        {
            return Transform(
                p, min, max,
                bottomX, bottomZ, bottomTiltX, bottomTiltZ,
                topX, topZ, topTiltX, topTiltZ,
                0.0, 0.0, 0.0, 0.0);
        }

        internal static MorphPoint Transform(
            MorphPoint p,
            MorphPoint min,
            MorphPoint max,
            double bottomX,
            double bottomZ,
            double bottomTiltX,
            double bottomTiltZ,
            double topX,
            double topZ,
            double topTiltX,
            double topTiltZ,
            double bottomOffsetX,
            double bottomOffsetZ,
            double topOffsetX,
            double topOffsetZ)
        {
            // t runs from 0 at the bottom face to 1 at the top. It is clamped, so points outside
            // the box take the end face's values. The 0.001 height floor avoids dividing by zero
            // on a flat box.
            double t = Math.Max(
                0.0,
                Math.Min(1.0, (p.Y - min.Y) / Math.Max(0.001, max.Y - min.Y)));

            double localX = p.X - (min.X + max.X) * 0.5;
            double localZ = p.Z - (min.Z + max.Z) * 0.5;

            double width = bottomX + (topX - bottomX) * t;
            double depth = bottomZ + (topZ - bottomZ) * t;
            double tiltX = bottomTiltX + (topTiltX - bottomTiltX) * t;
            double tiltZ = bottomTiltZ + (topTiltZ - bottomTiltZ) * t;
            double offsetX = bottomOffsetX +
                             (topOffsetX - bottomOffsetX) * t;
            double offsetZ = bottomOffsetZ +
                             (topOffsetZ - bottomOffsetZ) * t;

            // X and Z scale about the box center and shift by the offset times half the box size,
            // while Y keeps its height and is sheared by the tilt. Example: box X -1 to 1 and Y 0
            // to 2, identity bottom, top width 2; the point (1, 1, 0) gets t 0.5 and width 1.5,
            // and lands at X 1.5.
            return new MorphPoint(
                (min.X + max.X) * 0.5 + localX * width +
                    (max.X - min.X) * 0.5 * offsetX,
                p.Y + localX * tiltX + localZ * tiltZ,
                (min.Z + max.Z) * 0.5 + localZ * depth +
                    (max.Z - min.Z) * 0.5 * offsetZ);
        }

        /// <summary>
        /// Transforms a normal by the inverse transpose of the affine Jacobian.
        /// </summary>
        internal static MorphPoint TransformNormal(
            MorphPoint p,
            MorphPoint normal,
            MorphPoint min,
            MorphPoint max,
            double bottomX,
            double bottomZ,
            double bottomTiltX,
            double bottomTiltZ,
            double topX,
            double topZ,
            double topTiltX,
            double topTiltZ,
            double bottomOffsetX,
            double bottomOffsetZ,
            double topOffsetX,
            double topOffsetZ)
        {
            double height = Math.Max(0.001, max.Y - min.Y);
            double t = Math.Max(0.0,
                Math.Min(1.0, (p.Y - min.Y) / height));
            double localX = p.X - (min.X + max.X) * 0.5;
            double localZ = p.Z - (min.Z + max.Z) * 0.5;
            double width = bottomX + (topX - bottomX) * t;
            double depth = bottomZ + (topZ - bottomZ) * t;
            double tiltX = bottomTiltX + (topTiltX - bottomTiltX) * t;
            double tiltZ = bottomTiltZ + (topTiltZ - bottomTiltZ) * t;

            // These are the Jacobian columns: derivatives of the output by local X, by Y and by
            // local Z. column1 carries how width, depth, tilt and offset change with height across
            // the blend.
            MorphPoint column0 = new MorphPoint(
                width,
                tiltX,
                0.0);
            MorphPoint column1 = new MorphPoint(
                (localX * (topX - bottomX) +
                    (max.X - min.X) * 0.5 * (topOffsetX - bottomOffsetX)) /
                    height,
                1.0 + (localX * (topTiltX - bottomTiltX) +
                       localZ * (topTiltZ - bottomTiltZ)) / height,
                (localZ * (topZ - bottomZ) +
                    (max.Z - min.Z) * 0.5 * (topOffsetZ - bottomOffsetZ)) /
                    height);
            MorphPoint column2 = new MorphPoint(
                0.0,
                tiltZ,
                depth);

            // The cross products of the columns are the rows of the inverse scaled by the
            // determinant. Combining them with the normal gives the inverse transpose times the
            // normal up to that factor, and the normalization below removes it.
            MorphPoint inverseRow0 = Cross(column1, column2);
            MorphPoint inverseRow1 = Cross(column2, column0);
            MorphPoint inverseRow2 = Cross(column0, column1);

            MorphPoint transformed = new MorphPoint(
                normal.X * inverseRow0.X + normal.Y * inverseRow1.X +
                    normal.Z * inverseRow2.X,
                normal.X * inverseRow0.Y + normal.Y * inverseRow1.Y +
                    normal.Z * inverseRow2.Y,
                normal.X * inverseRow0.Z + normal.Y * inverseRow1.Z +
                    normal.Z * inverseRow2.Z);

            double length = Math.Sqrt(
                transformed.X * transformed.X +
                transformed.Y * transformed.Y +
                transformed.Z * transformed.Z);
            // A degenerate or non-finite result returns the input normal unchanged.
            if (length < 1e-10 || double.IsNaN(length) || double.IsInfinity(length))
                return normal;

            return new MorphPoint(
                transformed.X / length,
                transformed.Y / length,
                transformed.Z / length);
        }

        static MorphPoint Cross(MorphPoint a, MorphPoint b)
        {
            return new MorphPoint(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Rounds to the nearest multiple, with ties away from zero: 0.25 with increment 0.5
        /// becomes 0.5, and -0.25 becomes -0.5.
        /// </summary>
        internal static double SnapDelta(double delta, double increment)
        {
            if (increment <= 0.0 || double.IsNaN(increment) || double.IsInfinity(increment))
                return delta;
            return Math.Round(delta / increment, MidpointRounding.AwayFromZero) * increment;
        }

        /// <summary>
        /// Solves the Euclidean radial scale that follows the dragged corner.
        /// </summary>
        internal static double RadialScaleFactor(
            double radiusX,
            double radiusZ,
            double deltaX,
            double deltaZ,
            double initialWidth,
            double initialDepth,
            double snapIncrement)
        {
            // extra is the drag's projection onto the corner radius, as a fraction of that radius:
            // radius (1, 0) dragged by (0.5, 0) gives factor 1.5. A zero radius, non-positive
            // initial sizes or non-finite math return 1, meaning no change.
            double squared = radiusX * radiusX + radiusZ * radiusZ;
            if (squared < 1e-12 || initialWidth <= 0.0 || initialDepth <= 0.0 ||
                double.IsNaN(squared) || double.IsInfinity(squared))
                return 1.0;

            double extra = (radiusX * deltaX + radiusZ * deltaZ) / squared;
            if (double.IsNaN(extra) || double.IsInfinity(extra))
                return 1.0;
            // Snapping applies to the extra fraction, not to the whole factor.
            if (snapIncrement > 0.0)
                extra = SnapDelta(extra, snapIncrement);

            // The limits keep initialWidth and initialDepth times the factor within 0.25 to 4;
            // with initial width 3, a factor of 1.5 is capped at 4 / 3.
            double minimumFactor = Math.Max(0.25 / initialWidth, 0.25 / initialDepth);
            double maximumFactor = Math.Min(4.0 / initialWidth, 4.0 / initialDepth);
            return Math.Max(minimumFactor, Math.Min(maximumFactor, 1.0 + extra));
        }

        internal static double VolumeFactor(
            double bx,
            double bz,
            double tx,
            double tz)
        {
            // Integrates the blended width times depth over the height. Identity faces give 6 / 6
            // = 1. A 1 by 1 bottom with a 2 by 2 top gives 14 / 6, about 2.33.
            return (2.0 * bx * bz + bx * tz + tx * bz + 2.0 * tx * tz) / 6.0;
        }
    }
}
