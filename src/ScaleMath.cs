/*
 * Stateless arithmetic used by scaling: volume and exponent factors, resource volume and capacity
 * for B9 and MFT, mass deltas, gizmo drag values, per-axis scale clamping, attach-node sizes and
 * docking node types. Many functions return NaN or their unchanged input when a value is
 * non-positive or non-finite, instead of throwing.
 */
using System;

namespace PartSculptor
{
    internal static class ScaleMath
    {
        /// <summary>
        /// An immutable triple of per-axis values returned by the gizmo and node-matching helpers.
        /// </summary>
        internal struct Axes
        {
            public readonly double X;
            public readonly double Y;
            public readonly double Z;

            internal Axes(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        /// <summary>
        /// For example, target 2, base 1.5, tweak delta 0.2, B9 extra 0.1 and FuelSwitch extra 0
        /// give 2 - 1.5 - 0.2 + 0.1 + 0 = 0.4.
        /// </summary>
        internal static double MassModifierDelta(
            double suppliedBaseMass,
            double targetDryMass,
            double tweakScaleDelta,
            double b9ExtraMass,
            double fuelSwitchExtraMass)
        { return targetDryMass - suppliedBaseMass - tweakScaleDelta + b9ExtraMass + fuelSwitchExtraMass; }
        internal static double B9BaseVolume(double native, double stretchVolume)
        {
            // A native volume of zero is allowed, but a negative or non-finite one, or a
            // non-positive stretch factor, yields NaN.
            if (native < 0 || double.IsNaN(native) || double.IsInfinity(native) || !PositiveFinite(stretchVolume))
                return double.NaN;
            return native * stretchVolume;
        }
        // B9 may derive a parent's volume from producer children. Keep that
        // producer-based value and apply only the sculptor change.
        internal static double B9ParentVolume(double native, double volumeFactor)
        {
            // Unlike B9BaseVolume, a negative native volume passes through and is scaled.
            if (double.IsNaN(native) || double.IsInfinity(native) || !PositiveFinite(volumeFactor))
                return double.NaN;
            return native * volumeFactor;
        }
        internal static double MFTManagedVolume(double native, double stretchVolume, double tweakVolume)
        {
            // All three inputs must be positive and finite, otherwise the result is NaN.
            if (!PositiveFinite(native) || !PositiveFinite(stretchVolume) || !PositiveFinite(tweakVolume))
                return double.NaN;
            return native * stretchVolume * tweakVolume;
        }
        internal static double MFTTotalVolumeTarget(
            double wantedUsable,
            double currentUsable,
            double currentTotal,
            double utilization)
        {
            if (!PositiveFinite(wantedUsable))
                return double.NaN;
            // Keeps the current total-to-usable ratio. For example, wanted 800 with usable 400 and
            // total 500 gives 1000.
            if (PositiveFinite(currentUsable) && PositiveFinite(currentTotal))
                return wantedUsable * (currentTotal / currentUsable);
            // The fallback treats utilization as a percentage. For example, wanted 800 at 80 gives
            // 1000.
            if (PositiveFinite(utilization))
                return wantedUsable * 100 / utilization;
            return double.NaN;
        }
        internal static double B9ManagedCapacity(double totalVolume, double unitsPerVolume)
        {
            // Zero is accepted for both inputs. Only negative or non-finite values give NaN.
            if (totalVolume < 0 || double.IsNaN(totalVolume) || double.IsInfinity(totalVolume) ||
                unitsPerVolume < 0 || double.IsNaN(unitsPerVolume) || double.IsInfinity(unitsPerVolume))
                return double.NaN;
            return totalVolume * unitsPerVolume;
        }
        internal static double B9ModifierExtra(double current, double fixedComponent,
            double nativeToCurrentVolumeRatio, double exponentFactor)
        {
            // Scales only the part above the fixed component by the volume ratio, applies the
            // exponent factor and returns the difference. For example, current 10, fixed 2, ratio
            // 2 and factor 1 give (8*2+2)*1 - 10 = 8.
            return ((current - fixedComponent) * nativeToCurrentVolumeRatio + fixedComponent) * exponentFactor - current;
        }
        internal static bool PositiveFinite(double value)
        { return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value); }

        /// <summary>
        /// Converts the pixel drag to scale units, snaps to step, adds the baseline and clamps. For
        /// example, baseline 1, 50 px at 100 px per unit and step 0.25 give 1.5. Invalid input
        /// returns the baseline unclamped.
        /// </summary>
        internal static double GizmoScaleValue(double baseline, double pixelDelta,
            double pixelsPerScale, double min, double max, double step)
        {
            if (!PositiveFinite(baseline) || !PositiveFinite(pixelsPerScale) ||
                double.IsNaN(pixelDelta) || double.IsInfinity(pixelDelta))
                return baseline;
            double requested = pixelDelta / pixelsPerScale;
            if (PositiveFinite(step))
                requested = Math.Round(requested / step) * step;
            return Math.Max(min, Math.Min(max, baseline + requested));
        }

        internal static double GizmoFollowValue(double dragStartScale, double currentScale,
            double handleErrorPixels, double pixelsPerUnitScale, double min, double max, double step)
        {
            if (!PositiveFinite(currentScale) || !PositiveFinite(pixelsPerUnitScale) ||
                double.IsNaN(handleErrorPixels) || double.IsInfinity(handleErrorPixels))
                return currentScale;
            // Re-expresses the current scale as a pixel offset from the drag start and adds the
            // handle error. For example, start 1, current 1.5, 100 px per unit and error 10 give
            // 60 px, or 1.6 before snapping and clamping.
            double desiredDelta = (currentScale - dragStartScale) * pixelsPerUnitScale +
                                  handleErrorPixels;
            return GizmoScaleValue(dragStartScale, desiredDelta, pixelsPerUnitScale,
                min, max, step);
        }

        internal static Axes GizmoAxes(double x, double y, double z, int axis, double requested, bool locked)
        { return GizmoAxes(x, y, z, axis, requested, locked, 0, double.MaxValue); }

        internal static Axes GizmoAxes(double x, double y, double z, int axis, double requested, bool locked, double min, double max)
        {
            // An axis outside 0 to 2, or a non-positive requested value, returns the input
            // unchanged.
            if (axis < 0 || axis > 2 || !PositiveFinite(requested))
            {
                return new Axes(x, y, z);
            }
            double currentValue = axis == 0 ? x : axis == 1 ? y : z;
            if (!PositiveFinite(currentValue)) return new Axes(x, y, z);
            if (locked && PositiveFinite(x) && PositiveFinite(y) && PositiveFinite(z))
            {
                // Locked scaling applies one multiplier to every axis, capped so no axis passes
                // max or min. The min check runs last and wins on conflict. For example, (1,2,4)
                // on axis 0 with request 3 and max 10 becomes (2.5,5,10).
                double multiplier = requested / currentValue;
                if (PositiveFinite(max)) multiplier = Math.Min(multiplier, Math.Min(max / x, Math.Min(max / y, max / z)));
                if (PositiveFinite(min)) multiplier = Math.Max(multiplier, Math.Max(min / x, Math.Max(min / y, min / z)));
                return new Axes(x * multiplier, y * multiplier, z * multiplier);
            }
            // When unlocked, only the requested axis is clamped.
            if (PositiveFinite(max)) requested = Math.Min(requested, max);
            if (PositiveFinite(min)) requested = Math.Max(requested, min);
            return new Axes(axis == 0 ? requested : x, axis == 1 ? requested : y,
                axis == 2 ? requested : z);
        }

        internal static Axes GizmoXZAxes(double x, double y, double z, int axis,
            double requested, double min, double max)
        {
            // Y is set on its own. X or Z scales both horizontal axes by one multiplier and leaves
            // Y alone.
            if (axis == 1) return GizmoAxes(x, y, z, axis, requested, false, min, max);
            if ((axis != 0 && axis != 2) || !PositiveFinite(x) || !PositiveFinite(z) ||
                !PositiveFinite(requested)) return new Axes(x, y, z);
            double currentValue = axis == 0 ? x : z;
            // For example, (2,1,4) with axis 0 and request 3 gives a multiplier of 1.5 and
            // (3,1,6). With max 5, the multiplier falls to 1.25 and the result is (2.5,1,5).
            double multiplier = requested / currentValue;
            if (PositiveFinite(max)) multiplier = Math.Min(multiplier, Math.Min(max / x, max / z));
            if (PositiveFinite(min)) multiplier = Math.Max(multiplier, Math.Max(min / x, min / z));
            return new Axes(x * multiplier, y, z * multiplier);
        }

        internal static double AttachmentCorrection(double expectedNodeWorld, double actualNodeWorld)
        { return expectedNodeWorld - actualNodeWorld; }

        internal static double Volume(double x, double y, double z)
        { return x * y * z; }

        /// <summary>
        /// The exponent is applied per axis. For example, volume 8 gives 8 with exponent 3 and 4
        /// with exponent 2.
        /// </summary>
        internal static double ExponentFactor(double volume, double exponent)
        { return Math.Pow(volume, exponent / 3d); }

        internal static double ScaledValue(double baseline, double volume, double exponent)
        { return baseline * ExponentFactor(volume, exponent); }

        internal static double DockingFaceScale(double nx, double ny, double nz, double sx, double sy, double sz)
        {
            // With any non-positive or non-finite axis scale, the face scale defaults to 1.
            if (!PositiveFinite(sx) || !PositiveFinite(sy) || !PositiveFinite(sz)) return 1;
            // This is the tier-1 diameter divided by its nominal 1.25. For example, a uniform
            // scale of 2 gives 2.5 / 1.25 = 2.
            return NodeDiameter(1, nx, ny, nz, sx, sy, sz) / 1.25;
        }

        // Size-0/1/2 are tolerant of small hand-edits or unit rounding.
        // Larger legal diameters intentionally get distinct node types.
        internal static string DockingNodeType(string nativeType, double diameter,
            double stockTolerance = 0.05)
        {
            if (nativeType != "size0" && nativeType != "size1" && nativeType != "size2")
                return nativeType;
            if (!PositiveFinite(diameter)) return nativeType;
            // A tolerance outside 0 to 0.25 falls back to 0.05.
            if (stockTolerance < 0 || stockTolerance > 0.25) stockTolerance = 0.05;
            double[] nominals = { 0.625, 1.25, 2.5 };
            int tier = 0;
            double best = double.MaxValue;
            for (int i = 0; i < nominals.Length; i++)
            {
                // The closest stock size is found by relative error. For example, 1.3 is 4% off
                // size1, so it maps to size1.
                double error = Math.Abs(diameter / nominals[i] - 1);
                if (error < best) { best = error; tier = i; }
            }
            if (best <= stockTolerance) return "size" + tier;
            // For example, 1.875 is 33% and 25% away from the two nearest stock sizes, so it
            // becomes PartSculptorDock_1875mm.
            var mm = (long)Math.Round(diameter * 1000, MidpointRounding.AwayFromZero);
            return "PartSculptorDock_" + mm + "mm";
        }

        internal static double NominalNodeDiameter(int tier)
        {
            if (tier < 0) return 0;
            // Tier 0 is 0.625, each higher tier adds 1.25, and a negative tier gives 0.
            return tier == 0 ? 0.625 : tier * 1.25;
        }

        // Exact generalized scale of a surface whose world normal is n.
        internal static double NodeDiameter(int tier, double nx, double ny, double nz, double sx, double sy, double sz)
        {
            double nominal = NominalNodeDiameter(tier);
            if (!PositiveFinite(nominal)) return 0;

            // A near-zero normal is treated as the Y axis. Otherwise it is normalized, and
            // negative scales count by magnitude.
            double normalMagnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (!(normalMagnitude > 1e-12)) { nx = 0; ny = 1; nz = 0; }
            else { nx /= normalMagnitude; ny /= normalMagnitude; nz /= normalMagnitude; }
            sx = Math.Abs(sx);
            sy = Math.Abs(sy);
            sz = Math.Abs(sz);

            // Area squared = sum of squared cross products of orthogonal tangent vectors.
            double yz = sy * sz * nx;
            double xz = sx * sz * ny;
            double xy = sx * sy * nz;
            // The diameter follows the square root of the projected area factor. For example, tier
            // 1 with a Y normal and scale (2,1,2) gives 1.25 * sqrt(4) = 2.5.
            return nominal * Math.Sqrt(Math.Sqrt(yz * yz + xz * xz + xy * xy));
        }

        internal static int NodeSizeTier(int originalTier, double nx, double ny, double nz, double sx, double sy, double sz)
        {
            if (originalTier < 0) return originalTier;
            // An exactly unit scale keeps the original tier, and negative tiers pass through.
            if (sx == 1.0 && sy == 1.0 && sz == 1.0) return originalTier;
            double diameter = NodeDiameter(originalTier, nx, ny, nz, sx, sy, sz);
            if (diameter < 0.9375)
                return 0;
            if (diameter >= 1250)
                return Math.Max(originalTier, 1000);
            // Rounds the diameter to the nearest 1.25 multiple, with a floor of 1. For example,
            // 2.5 gives 2 and 1.8 gives 1.
            return Math.Max(1, (int)Math.Round(diameter / 1.25, MidpointRounding.AwayFromZero));
        }

        // Multiplier for the owning part when matching another node/direction.
        internal static Axes NodeMatchMultipliers(double nx, double ny, double nz, double targetDiameter, double sourceDiameter)
        {
            if (!PositiveFinite(targetDiameter) || !PositiveFinite(sourceDiameter))
                return new Axes(1, 1, 1);
            double uniform = targetDiameter / sourceDiameter;
            if (!PositiveFinite(uniform)) return new Axes(1, 1, 1);
            double magnitude = Math.Sqrt(nx*nx + ny*ny + nz*nz);
            if (magnitude > 1e-10) { nx /= magnitude; ny /= magnitude; nz /= magnitude; }
            // A normal within 0.98 of an axis leaves that axis unscaled and scales the other two.
            // For example, a Y normal with target 2.5 and source 1.25 gives (2,1,2). Any other
            // normal scales all three axes.
            if (Math.Abs(nx) >= 0.98) return new Axes(1, uniform, uniform);
            if (Math.Abs(ny) >= 0.98) return new Axes(uniform, 1, uniform);
            if (Math.Abs(nz) >= 0.98) return new Axes(uniform, uniform, 1);
            return new Axes(uniform, uniform, uniform);
        }
    }
}
