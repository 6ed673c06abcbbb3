/*
 * Handles face edits as MorphStep values, the double counterpart of a face's width, depth, tilt
 * and offset, so a change made on one face can be carried to another. Subtract and Add form and
 * apply deltas, and Valid checks a result against the editing limits. TryMap re-expresses a delta
 * in a receiver's axes, taking as input the components of the receiver's X, Z and Y axes along the
 * source's axes. TryMapMirrored also reverses tilt for a facing receiver, and
 * TryMirrorInclinationStep maps slopes rather than raw tilt so the receiver's visible inclination
 * changes as much as the source's.
 */
using System;

namespace PartSculptor
{
    struct MorphStep
    {
        /// <summary>
        /// Same meaning as the face shape fields. When used as a delta, each field is a difference,
        /// not a factor.
        /// </summary>
        internal double Width, Depth, TiltX, TiltZ, OffsetX, OffsetZ;
        internal MorphStep(double width, double depth, double tiltX, double tiltZ, double offsetX, double offsetZ)
        {
            Width = width; Depth = depth; TiltX = tiltX; TiltZ = tiltZ;
            OffsetX = offsetX; OffsetZ = offsetZ;
        }

        /// <summary>
        /// Subtracts componentwise, so Add(start, Subtract(end, start)) gives end again up to
        /// rounding.
        /// </summary>
        internal static MorphStep Subtract(MorphStep end, MorphStep start)
        {
            return new MorphStep(end.Width - start.Width, end.Depth - start.Depth,
                end.TiltX - start.TiltX, end.TiltZ - start.TiltZ,
                end.OffsetX - start.OffsetX, end.OffsetZ - start.OffsetZ);
        }

        internal static MorphStep Add(MorphStep current, MorphStep delta)
        {
            return new MorphStep(current.Width + delta.Width, current.Depth + delta.Depth,
                current.TiltX + delta.TiltX, current.TiltZ + delta.TiltZ,
                current.OffsetX + delta.OffsetX, current.OffsetZ + delta.OffsetZ);
        }

        /// <summary>
        /// Width and depth must lie in 0.25 to 4 and offsets within ±4, the same ranges
        /// FaceMorphMath.Clamp uses, while tilt is checked against the given limit. A non-finite or
        /// non-positive limit rejects every step.
        /// </summary>
        internal static bool Valid(MorphStep s, double maxFaceTilt)
        {
            if (!Finite(maxFaceTilt) || maxFaceTilt <= 0.0)
                return false;
            return Finite(s.Width) && Finite(s.Depth) && Finite(s.TiltX) && Finite(s.TiltZ) &&
                   Finite(s.OffsetX) && Finite(s.OffsetZ) && s.Width >= 0.25 && s.Width <= 4.0 &&
                   s.Depth >= 0.25 && s.Depth <= 4.0 && Math.Abs(s.TiltX) <= maxFaceTilt &&
                   Math.Abs(s.TiltZ) <= maxFaceTilt &&
                   Math.Abs(s.OffsetX) <= 4.0 && Math.Abs(s.OffsetZ) <= 4.0;
        }

        static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    }

    static class FaceMorphStepCore
    {
        /// <summary>
        /// Corrects receiver tilt by the inverse endpoint-slope change after copying
        /// the sign-stable local mirror map.
        /// </summary>
        internal static bool TryMirrorInclinationStep(
            MorphStep sourceBefore, MorphStep sourceAfter,
            MorphStep receiverBefore, MorphStep receiverProposed,
            double sourceScaleX, double sourceScaleY, double sourceScaleZ,
            double receiverScaleX, double receiverScaleY, double receiverScaleZ,
            double recipientXSourceX, double recipientXSourceZ,
            double recipientZSourceX, double recipientZSourceZ,
            double recipientYSourceY, out MorphStep corrected)
        {
            // corrected starts as the proposal, so any early false return leaves it untouched, and
            // only TiltX and TiltZ are ever replaced.
            corrected = receiverProposed;
            // Each face needs a non-zero scaled width, scaled depth and Y scale, because the
            // slopes divide by them.
            if (!ValidScales(sourceBefore, sourceScaleX, sourceScaleY, sourceScaleZ) ||
                !ValidScales(sourceAfter, sourceScaleX, sourceScaleY, sourceScaleZ) ||
                !ValidScales(receiverBefore, receiverScaleX, receiverScaleY, receiverScaleZ) ||
                !ValidScales(receiverProposed, receiverScaleX, receiverScaleY, receiverScaleZ))
                return false;
            // Slopes are rise over scaled run, so faces of different size and scale can be
            // compared.
            double sourceBeforeX = SlopeX(sourceBefore, sourceScaleX, sourceScaleY);
            double sourceAfterX = SlopeX(sourceAfter, sourceScaleX, sourceScaleY);
            double sourceBeforeZ = SlopeZ(sourceBefore, sourceScaleZ, sourceScaleY);
            double sourceAfterZ = SlopeZ(sourceAfter, sourceScaleZ, sourceScaleY);
            MorphStep mappedSlopeChange;
            // Only the slope change is mapped, with the width, depth and offset fields set to
            // zero; TryMapMirrored reverses its sign for the facing receiver.
            if (!TryMapMirrored(new MorphStep(0, 0,
                    sourceAfterX - sourceBeforeX, sourceAfterZ - sourceBeforeZ, 0, 0),
                    recipientXSourceX, recipientXSourceZ,
                    recipientZSourceX, recipientZSourceZ, recipientYSourceY,
                    out mappedSlopeChange))
                return false;
            // The receiver keeps its own starting slope and adds the mapped change.
            double receiverSlopeX = SlopeX(receiverBefore, receiverScaleX, receiverScaleY) +
                                    mappedSlopeChange.TiltX;
            double receiverSlopeZ = SlopeZ(receiverBefore, receiverScaleZ, receiverScaleY) +
                                    mappedSlopeChange.TiltZ;
            // Converting back with the proposed width and depth keeps the slope even when the same
            // edit resizes the receiver. Slope 0.5, proposed width 2 and unit scales give TiltX 1.
            // A non-finite result returns false, but corrected still holds it.
            corrected.TiltX = receiverSlopeX * receiverProposed.Width *
                              receiverScaleX / receiverScaleY;
            corrected.TiltZ = receiverSlopeZ * receiverProposed.Depth *
                              receiverScaleZ / receiverScaleY;
            return Finite(corrected.TiltX) && Finite(corrected.TiltZ);
        }

        static double SlopeX(MorphStep face, double sx, double sy)
        {
            return face.TiltX * sy / (face.Width * sx);
        }

        static double SlopeZ(MorphStep face, double sz, double sy)
        {
            return face.TiltZ * sy / (face.Depth * sz);
        }

        static bool ValidScales(MorphStep face, double sx, double sy, double sz)
        {
            return Finite(face.Width) && Finite(face.Depth) && Finite(face.TiltX) &&
                   Finite(face.TiltZ) && Finite(sx) && Finite(sy) && Finite(sz) &&
                   Math.Abs(face.Width * sx) > 1e-8 && Math.Abs(face.Depth * sz) > 1e-8 &&
                   Math.Abs(sy) > 1e-8;
        }

        /// <summary>Maps a morph delta between opposite mirrored faces; both local
        /// tilt components reverse.</summary>
        internal static bool TryMapMirrored(
            MorphStep delta,
            double recipientXSourceX, double recipientXSourceZ,
            double recipientZSourceX, double recipientZSourceZ,
            double recipientYSourceY,
            out MorphStep mirrored)
        {
            mirrored = new MorphStep(0, 0, 0, 0, 0, 0);
            MorphStep mapped;
            if (!TryMap(delta, recipientXSourceX, recipientXSourceZ,
                    recipientZSourceX, recipientZSourceZ, recipientYSourceY, out mapped))
                return false;
            // Only tilt reverses; width, depth and offsets keep the signs TryMap gave them.
            mirrored = new MorphStep(mapped.Width, mapped.Depth,
                -mapped.TiltX, -mapped.TiltZ, mapped.OffsetX, mapped.OffsetZ);
            return Finite(mirrored.Width) && Finite(mirrored.Depth)
                && Finite(mirrored.TiltX) && Finite(mirrored.TiltZ)
                && Finite(mirrored.OffsetX) && Finite(mirrored.OffsetZ);
        }

        /// <summary>
        /// Maps a native source morph delta onto a native or mirrored receiver.
        /// Exactly one receiver local X/Z face normal must be an unambiguous signed
        /// source X/Z face normal, and the Y axis must retain one orientation.
        /// Tilt additionally follows the sign of the Y mapping.
        /// </summary>
        internal static bool TryMap(MorphStep delta,
            double recipientXSourceX, double recipientXSourceZ,
            double recipientZSourceX, double recipientZSourceZ,
            double recipientYSourceY, out MorphStep result)
        {
            result = new MorphStep(0, 0, 0, 0, 0, 0);
            // The receiver's Y axis must stay at least 0.7 aligned with the source Y, in either
            // direction.
            if (!Finite(recipientXSourceX) || !Finite(recipientXSourceZ) ||
                !Finite(recipientZSourceX) || !Finite(recipientZSourceZ) ||
                !Finite(recipientYSourceY) || Math.Abs(recipientYSourceY) < 0.7)
                return false;
            // Each receiver axis follows the source axis it has the larger component on, and ties
            // go to X. If both receiver axes follow the same source axis, there is no one-to-one
            // mapping.
            bool receiverXTracksSourceX = Math.Abs(recipientXSourceX) >=
                Math.Abs(recipientXSourceZ);
            bool receiverZTracksSourceX = Math.Abs(recipientZSourceX) >=
                Math.Abs(recipientZSourceZ);
            if (receiverXTracksSourceX == receiverZTracksSourceX) return false;
            double recipientXSourceAligned = receiverXTracksSourceX ?
                recipientXSourceX : recipientXSourceZ;
            double recipientXSourceCrossed = receiverXTracksSourceX ?
                recipientXSourceZ : recipientXSourceX;
            double recipientZSourceAligned = receiverZTracksSourceX ?
                recipientZSourceX : recipientZSourceZ;
            double recipientZSourceCrossed = receiverZTracksSourceX ?
                recipientZSourceZ : recipientZSourceX;
            // Each receiver axis must lie close to its aligned source axis and
            // clearly away from the crossed one.
            if (Math.Abs(recipientXSourceAligned) < 0.72 ||
                Math.Abs(recipientZSourceAligned) < 0.72 ||
                Math.Abs(recipientXSourceCrossed) > 0.65 ||
                Math.Abs(recipientZSourceCrossed) > 0.65)
                return false;
            // Offsets follow only the axis sign, while tilt also follows the Y sign, because a
            // flipped Y reverses the slope. Example: receiver X along +source Z and receiver Z
            // along -source X give Width delta.Depth, Depth delta.Width, TiltX ySign*delta.TiltZ,
            // TiltZ -ySign*delta.TiltX, OffsetX delta.OffsetZ and OffsetZ -delta.OffsetX.
            double xSign = Math.Sign(recipientXSourceAligned);
            double zSign = Math.Sign(recipientZSourceAligned);
            double ySign = Math.Sign(recipientYSourceY);
            // Width and depth changes are only swapped, never negated, since they scale the face
            // whichever way its axis points.
            result = new MorphStep(
                receiverXTracksSourceX ? delta.Width : delta.Depth,
                receiverZTracksSourceX ? delta.Width : delta.Depth,
                xSign * ySign * (receiverXTracksSourceX ? delta.TiltX : delta.TiltZ),
                zSign * ySign * (receiverZTracksSourceX ? delta.TiltX : delta.TiltZ),
                xSign * (receiverXTracksSourceX ? delta.OffsetX : delta.OffsetZ),
                zSign * (receiverZTracksSourceX ? delta.OffsetX : delta.OffsetZ));
            return Finite(result.Width) && Finite(result.Depth) && Finite(result.TiltX) &&
                   Finite(result.TiltZ) && Finite(result.OffsetX) && Finite(result.OffsetZ);
        }

        static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    }
}
