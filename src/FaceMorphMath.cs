using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Width/depth scale, tilt and offset of one face of a node block. The
    /// transform interpolates linearly between the bottom and top faces.
    /// Material volume changes by
    /// (2*bx*bz + bx*tz + tx*bz + 2*tx*tz) / 6.
    /// </summary>
    struct MorphFace
    {
        /// <summary>
        /// Single-precision face values; FaceMorphCore widens them to double.
        /// </summary>
        internal float Width, Depth, TiltX, TiltZ, OffsetX, OffsetZ;
        /// <summary>
        /// Leaves both offsets at zero.
        /// </summary>
        internal MorphFace(float width, float depth, float tiltX, float tiltZ)
            : this(width, depth, tiltX, tiltZ, 0f, 0f) { }

        internal MorphFace(float width, float depth, float tiltX, float tiltZ,
            float offsetX, float offsetZ)
        {
            Width = width;
            Depth = depth;
            TiltX = tiltX;
            TiltZ = tiltZ;
            OffsetX = offsetX;
            OffsetZ = offsetZ;
        }
    }

    static class FaceMorphMath
    {
        /// <summary>
        /// Same limits as MorphStep.Valid and the scale range TryFit accepts. The tilt limit comes
        /// from Settings.MaxFaceTilt.
        /// </summary>
        internal static MorphFace Clamp(MorphFace f)
        {
            f.Width    = Mathf.Clamp(f.Width,    0.25f, 4f);
            f.Depth    = Mathf.Clamp(f.Depth,    0.25f, 4f);
            f.TiltX    = Mathf.Clamp(f.TiltX,    -Settings.MaxFaceTilt, Settings.MaxFaceTilt);
            f.TiltZ    = Mathf.Clamp(f.TiltZ,    -Settings.MaxFaceTilt, Settings.MaxFaceTilt);
            f.OffsetX  = Mathf.Clamp(f.OffsetX,  -4f, 4f);
            f.OffsetZ  = Mathf.Clamp(f.OffsetZ,  -4f, 4f);
            return f;
        }

        // Apply the per-face width/depth, tilt and offset transform to a point
        // in the part's local frame.
        internal static Vector3 Transform(Vector3 point, Vector3 min, Vector3 max,
            MorphFace bottom, MorphFace top)
        {
            MorphPoint result = FaceMorphCore.Transform(
                new MorphPoint(point.x, point.y, point.z),
                new MorphPoint(min.x, min.y, min.z),
                new MorphPoint(max.x, max.y, max.z),
                bottom.Width, bottom.Depth, bottom.TiltX, bottom.TiltZ,
                top.Width, top.Depth, top.TiltX, top.TiltZ,
                bottom.OffsetX, bottom.OffsetZ, top.OffsetX, top.OffsetZ);
            // The math runs in double and is narrowed back to float.
            return new Vector3((float)result.X, (float)result.Y, (float)result.Z);
        }

        internal static Vector3 TransformNormal(Vector3 point, Vector3 normal,
            Vector3 min, Vector3 max, MorphFace bottom, MorphFace top)
        {
            MorphPoint result = FaceMorphCore.TransformNormal(
                new MorphPoint(point.x, point.y, point.z),
                new MorphPoint(normal.x, normal.y, normal.z),
                new MorphPoint(min.x, min.y, min.z),
                new MorphPoint(max.x, max.y, max.z),
                bottom.Width, bottom.Depth, bottom.TiltX, bottom.TiltZ,
                top.Width, top.Depth, top.TiltX, top.TiltZ,
                bottom.OffsetX, bottom.OffsetZ, top.OffsetX, top.OffsetZ);
            return new Vector3((float)result.X, (float)result.Y, (float)result.Z);
        }

        /// <summary>
        /// Snap a signed offset delta to the nearest multiple of increment, with
        /// ties resolved away from zero (so exact half-steps snap outward) and a
        /// non-positive increment disabling the snap.
        /// </summary>
        internal static float SnapDelta(float delta, float increment)
        {
            return (float)FaceMorphCore.SnapDelta(delta, increment);
        }

        internal static double VolumeFactor(MorphFace b, MorphFace t)
        {
            // Only width and depth enter, because tilt and offset shear or shift the block without
            // changing its cross-section area.
            return FaceMorphCore.VolumeFactor(b.Width, b.Depth, t.Width, t.Depth);
        }

        internal static bool IsIdentity(MorphFace face)
        {
            // The 1e-5 tolerance lets float values that land just beside 1 or 0 still count as
            // untouched.
            return Mathf.Abs(face.Width - 1f) < 0.00001f &&
                   Mathf.Abs(face.Depth - 1f) < 0.00001f &&
                   Mathf.Abs(face.TiltX) < 0.00001f &&
                   Mathf.Abs(face.TiltZ) < 0.00001f &&
                   Mathf.Abs(face.OffsetX) < 0.00001f &&
                   Mathf.Abs(face.OffsetZ) < 0.00001f;
        }
    }
}
