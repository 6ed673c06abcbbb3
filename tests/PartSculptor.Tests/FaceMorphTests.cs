using System;
using PartSculptor;
using UnityEngine;
using Xunit;

// FaceMorphMath.Clamp reads Settings.MaxFaceTilt, which SettingsTests changes.
[Collection("Settings")]
public class FaceMorphTests
{
    // Faces are given as MorphStep: width, depth, tiltX, tiltZ, offsetX, offsetZ.
    static readonly MorphStep Untouched = new MorphStep(1, 1, 0, 0, 0, 0);
    static readonly MorphPoint UnitMin = new MorphPoint(-1, 0, -1);
    static readonly MorphPoint UnitMax = new MorphPoint(1, 1, 1);

    static MorphPoint Transform(MorphPoint point, MorphPoint min, MorphPoint max, MorphStep bottom, MorphStep top)
    {
        return FaceMorphCore.Transform(point, min, max, bottom.Width, bottom.Depth, bottom.TiltX, bottom.TiltZ,
            top.Width, top.Depth, top.TiltX, top.TiltZ, bottom.OffsetX, bottom.OffsetZ, top.OffsetX, top.OffsetZ);
    }

    static MorphPoint Normal(MorphPoint point, MorphPoint normal, MorphPoint min, MorphPoint max,
        MorphStep bottom, MorphStep top)
    {
        return FaceMorphCore.TransformNormal(point, normal, min, max, bottom.Width, bottom.Depth, bottom.TiltX,
            bottom.TiltZ, top.Width, top.Depth, top.TiltX, top.TiltZ, bottom.OffsetX, bottom.OffsetZ,
            top.OffsetX, top.OffsetZ);
    }

    static void AssertPoint(double x, double y, double z, MorphPoint actual)
    {
        Assert.Equal(x, actual.X, 9);
        Assert.Equal(y, actual.Y, 9);
        Assert.Equal(z, actual.Z, 9);
    }

    [Fact]
    public void ClampAndIsIdentityFollowTheFaceLimits()
    {
        float savedMaxFaceTilt = Settings.MaxFaceTilt;
        try
        {
            Settings.MaxFaceTilt = 1.5f;
            MorphFace clamped = FaceMorphMath.Clamp(new MorphFace(0.1f, 5f, 2f, -2f, 5f, -5f));
            Assert.Equal(new[] { 0.25f, 4f, 1.5f, -1.5f, 4f, -4f },
                new[] { clamped.Width, clamped.Depth, clamped.TiltX, clamped.TiltZ, clamped.OffsetX, clamped.OffsetZ });
        }
        finally
        {
            Settings.MaxFaceTilt = savedMaxFaceTilt;
        }
        // Identity allows 1e-5 of float noise on every field.
        Assert.True(FaceMorphMath.IsIdentity(new MorphFace(1.000005f, 0.999995f, 0.000005f, -0.000005f, 0.000005f, -0.000005f)));
        for (int field = 0; field < 6; field++)
        {
            float[] values = { 1f, 1f, 0f, 0f, 0f, 0f };
            values[field] -= 0.0001f;
            Assert.False(FaceMorphMath.IsIdentity(new MorphFace(values[0], values[1], values[2], values[3], values[4], values[5])));
        }
    }

    [Fact]
    public void TiltDegreesAndTheirInverseUseTheScaledFootprint()
    {
        FaceTiltAngles angles = FaceMorphCore.GetTiltDegrees(0.5, 0.5, 1, 1, 2, 1, 2);
        Assert.Equal(45, angles.X, 9);
        Assert.Equal(45, angles.Z, 9);
        Assert.Equal(Math.Atan(Math.Sqrt(2)) * 180 / Math.PI, angles.Total, 9);
        Assert.Equal(0, FaceMorphCore.GetTiltDegrees(1e-13, 1, 1, 1, 1, 1, 1).Total);

        double tiltX;
        double tiltZ;
        // The inverse round-trips, even a tilt at the limit that reads back a hair above it.
        angles = FaceMorphCore.GetTiltDegrees(1, 0.8, 2.5, -0.3, 1.3, 1.9, 0.5);
        Assert.True(FaceMorphCore.TryTiltFromDegrees(1, 0.8, 1.3, 1.9, 0.5, angles.X, angles.Z, 2.5, out tiltX, out tiltZ));
        Assert.Equal(2.5, tiltX, 9);
        Assert.Equal(-0.3, tiltZ, 9);
        Assert.False(FaceMorphCore.TryTiltFromDegrees(1, 1, 1, 1, 1, 0, Math.Atan(2.6) * 180 / Math.PI, 2.5, out tiltX, out tiltZ));
        // Angles from 89 degrees on (even on a face narrow enough to stay in the limit), and bad
        // sizes, scales or limits, are refused with zero tilts.
        double[][] refused =
        {
            new[] { 0.01, 1, 1, 1, 1, 89, 0, 4 },
            new[] { 1, 0.01, 1, 1, 1, 0, -89, 4 },
            new[] { 0, 1, 1, 1, 1, 10, 0, 4.0 },
            new[] { 1, 1, 1, -1, 1, 10, 0, 4.0 },
            new[] { 1, 1, 1, 1, 1, 10, 0, 0.0 },
        };
        foreach (double[] input in refused)
        {
            Assert.False(FaceMorphCore.TryTiltFromDegrees(input[0], input[1], input[2], input[3], input[4],
                input[5], input[6], input[7], out tiltX, out tiltZ));
            Assert.True(tiltX == 0 && tiltZ == 0);
        }
    }

    [Fact]
    public void ProjectedHandleParameterDeltaProjectsOntoTheProbe()
    {
        Assert.Equal(0.05, FaceMorphCore.ProjectedHandleParameterDelta(5, 3, 10, 0, 0.1), 12);
        // Probes shorter than 1e-4 px, or non-finite, give no motion.
        Assert.Equal(1, FaceMorphCore.ProjectedHandleParameterDelta(2e-4, 0, 2e-4, 0, 1), 9);
        Assert.Equal(0, FaceMorphCore.ProjectedHandleParameterDelta(5, 0, 5e-5, 0, 1));
        Assert.Equal(0, FaceMorphCore.ProjectedHandleParameterDelta(5, 0, double.PositiveInfinity, 0, 1));
    }

    [Fact]
    public void TransformInterpolatesTheFacesAlongTheHeight()
    {
        // Top corner at X 1, top width 2 and offset 1 give 3.
        AssertPoint(3, 1, 0, Transform(new MorphPoint(1, 1, 0), UnitMin, UnitMax, Untouched, new MorphStep(2, 1, 0, 0, 1, 0)));
        // Points beyond the block take the nearer face.
        MorphStep wide = new MorphStep(2, 1, 0, 0, 0, 0);
        AssertPoint(2, 3, 0, Transform(new MorphPoint(1, 3, 0), UnitMin, UnitMax, Untouched, wide));
        AssertPoint(1, -2, 0, Transform(new MorphPoint(1, -2, 0), UnitMin, UnitMax, Untouched, wide));
        // Halfway up each field is the mean of both faces. An off-centre block scales about its
        // centre, offsets are in half-block units and tilt shears Y by the unscaled local X and Z.
        Vector3 moved = FaceMorphMath.Transform(new Vector3(4f, 0.5f, 8f), new Vector3(2f, 0f, 4f), new Vector3(4f, 1f, 8f),
            new MorphFace(1f, 0.5f, 0.2f, 0f, 0.5f, 0f), new MorphFace(2f, 0.5f, 0f, 0.4f, 1f, -1f));
        Assert.Equal(5.25, moved.x, 5);
        Assert.Equal(1.0, moved.y, 5);
        Assert.Equal(6.0, moved.z, 5);
        // A flat block uses a height of 0.001.
        AssertPoint(2, 0.0005, 0, Transform(new MorphPoint(1, 0.0005, 0), UnitMin, new MorphPoint(1, 0, 1),
            Untouched, new MorphStep(3, 1, 0, 0, 0, 0)));
    }

    [Fact]
    public void TransformNormalUsesTheInverseTransposeOfTheJacobian()
    {
        // Widening the top turns normals outwards and down.
        double oneOverRootSeventeen = 1 / Math.Sqrt(17);
        AssertPoint(2 * oneOverRootSeventeen, -3 * oneOverRootSeventeen, 2 * oneOverRootSeventeen, Normal(
            new MorphPoint(1, 0.5, 0.5), new MorphPoint(1, 0, 1), UnitMin, UnitMax, Untouched, new MorphStep(2, 2, 0, 0, 0, 0)));
        // On a block 2 wide and 4 deep, top offsets of 1 move it 1 along X and 2 along Z.
        double oneOverRootTwentyOne = 1 / Math.Sqrt(21);
        AssertPoint(2 * oneOverRootTwentyOne, -4 * oneOverRootTwentyOne, oneOverRootTwentyOne,
            Normal(new MorphPoint(1, 0.5, 2), new MorphPoint(2, 0, 1), new MorphPoint(-1, 0, -2),
                new MorphPoint(1, 1, 2), Untouched, new MorphStep(1, 1, 0, 0, 1, 1)));
        // A constant tilt along X and one along Z growing with height.
        double oneOverRootFourteen = 1 / Math.Sqrt(14);
        AssertPoint(-oneOverRootFourteen, 2 * oneOverRootFourteen, 3 * oneOverRootFourteen,
            Normal(new MorphPoint(0, 0.5, 1), new MorphPoint(0, 1, 1), UnitMin, UnitMax,
                new MorphStep(1, 1, 0.5, 0, 0, 0), new MorphStep(1, 1, 0.5, 1, 0, 0)));
        // A degenerate Jacobian returns the input normal as given.
        MorphStep flat = new MorphStep(0, 0, 0, 0, 0, 0);
        AssertPoint(0, 2, 0, Normal(new MorphPoint(0, 0.5, 0), new MorphPoint(0, 2, 0), UnitMin, UnitMax, flat, flat));
    }

    [Fact]
    public void SnapDeltaAndRadialScaleFactorSnapTheChange()
    {
        Assert.Equal(0.5, FaceMorphCore.SnapDelta(0.25, 0.5), 12);
        Assert.Equal(-0.5f, FaceMorphMath.SnapDelta(-0.25f, 0.5f));
        Assert.Equal(0.37, FaceMorphCore.SnapDelta(0.37, 0));

        // The factor is 1 plus the drag's share along the corner radius.
        Assert.Equal(1.5, FaceMorphCore.RadialScaleFactor(2, 0, 1, 0, 1, 1, 0), 12);
        Assert.Equal(1.25, FaceMorphCore.RadialScaleFactor(1, 0, 0.3, 0, 1, 1, 0.25), 12);
        // Width 2 and depth 0.5 keep the factor within 0.5 to 2.
        Assert.Equal(2, FaceMorphCore.RadialScaleFactor(1, 0, 5, 0, 2, 0.5, 0), 12);
        Assert.Equal(0.5, FaceMorphCore.RadialScaleFactor(1, 0, -0.9, 0, 2, 0.5, 0), 12);
        Assert.Equal(1, FaceMorphCore.RadialScaleFactor(0, 0, 0.5, 0, 1, 1, 0));
        Assert.Equal(1, FaceMorphCore.RadialScaleFactor(1, 0, double.NaN, 0, 1, 1, 0));
    }

    [Fact]
    public void VolumeFactorIsTheMeanCrossSection()
    {
        // The integral of (2 + t)(1 + 3t) over 0..1 is 6.5; tilt and offset do not count.
        Assert.Equal(6.5, FaceMorphCore.VolumeFactor(2, 1, 3, 4), 12);
        Assert.Equal(6.5, FaceMorphMath.VolumeFactor(new MorphFace(2f, 1f, 0.5f, 0.5f, 1f, 1f),
            new MorphFace(3f, 4f, -0.5f, 0f, 0f, 2f)), 6);
    }
}
