using PartSculptor;
using Xunit;

public class FaceMorphStepTests
{
    static readonly MorphStep Delta = new MorphStep(0.1, 0.2, 0.3, 0.4, 0.5, 0.6);
    static readonly MorphStep Flat = new MorphStep(1, 1, 0, 0, 0, 0);

    static void AssertStep(double width, double depth, double tiltX, double tiltZ,
        double offsetX, double offsetZ, MorphStep actual)
    {
        Assert.Equal(width, actual.Width, 9);
        Assert.Equal(depth, actual.Depth, 9);
        Assert.Equal(tiltX, actual.TiltX, 9);
        Assert.Equal(tiltZ, actual.TiltZ, 9);
        Assert.Equal(offsetX, actual.OffsetX, 9);
        Assert.Equal(offsetZ, actual.OffsetZ, 9);
    }

    [Fact]
    public void ValidUsesTheFaceLimits()
    {
        Assert.True(MorphStep.Valid(new MorphStep(0.25, 4, 1, -1, 4, -4), 1));
        MorphStep[] outside =
        {
            new MorphStep(0.2499, 1, 0, 0, 0, 0),
            new MorphStep(1, 4.0001, 0, 0, 0, 0),
            new MorphStep(1, 1, 1.0001, 0, 0, 0),
            new MorphStep(1, 1, 0, -1.0001, 0, 0),
            new MorphStep(1, 1, 0, 0, 4.0001, 0),
            new MorphStep(1, 1, 0, 0, 0, -4.0001),
        };
        foreach (MorphStep step in outside)
            Assert.False(MorphStep.Valid(step, 1));
        // The tilt limit itself must be positive and finite.
        Assert.False(MorphStep.Valid(Flat, 0));
        Assert.False(MorphStep.Valid(Flat, double.PositiveInfinity));
    }

    [Fact]
    public void TryMapFollowsTheDominantSourceAxis()
    {
        MorphStep mapped;
        // Receiver X opposite source X: offset and tilt along X flip, scale does not.
        Assert.True(FaceMorphStepCore.TryMap(Delta, -1, 0, 0, 1, 1, out mapped));
        AssertStep(0.1, 0.2, -0.3, 0.4, -0.5, 0.6, mapped);
        // Y reversed: both tilts flip, offsets keep their sign.
        Assert.True(FaceMorphStepCore.TryMap(Delta, 1, 0, 0, 1, -1, out mapped));
        AssertStep(0.1, 0.2, -0.3, -0.4, 0.5, 0.6, mapped);
        // Quarter turn: receiver X is source Z and receiver Z is minus source X.
        Assert.True(FaceMorphStepCore.TryMap(Delta, 0, 1, -1, 0, 1, out mapped));
        AssertStep(0.2, 0.1, 0.4, -0.3, 0.6, -0.5, mapped);
        // The thresholds are inclusive: aligned 0.72, crossed 0.65, Y 0.7.
        Assert.True(FaceMorphStepCore.TryMap(Delta, 0.72, 0.65, -0.65, 0.72, 0.7, out mapped));
        AssertStep(0.1, 0.2, 0.3, 0.4, 0.5, 0.6, mapped);
        // Y too weak, an axis too far off or too close to the other, or both on one axis.
        double[][] refused =
        {
            new[] { 1, 0, 0, 1, 0.69 },
            new[] { 0.71, 0.1, 0, 1, 1 },
            new[] { 0.9, 0.66, 0, 1, 1 },
            new[] { 1, 0, 0.9, 0.1, 1 },
        };
        foreach (double[] axes in refused)
            Assert.False(FaceMorphStepCore.TryMap(Delta, axes[0], axes[1], axes[2], axes[3], axes[4], out mapped));
        Assert.False(FaceMorphStepCore.TryMap(new MorphStep(double.PositiveInfinity, 0, 0, 0, 0, 0),
            1, 0, 0, 1, 1, out mapped));

        // Mirroring flips both tilts after the mapping, and passes failures through.
        Assert.True(FaceMorphStepCore.TryMapMirrored(Delta, -1, 0, 0, 1, 1, out mapped));
        AssertStep(0.1, 0.2, 0.3, -0.4, -0.5, 0.6, mapped);
        Assert.False(FaceMorphStepCore.TryMapMirrored(Delta, 1, 0, 0, 1, 0.5, out mapped));
    }

    [Fact]
    public void TryMirrorInclinationStepMirrorsTheSlopeChange()
    {
        MorphStep corrected;
        MorphStep proposed = new MorphStep(2, 0.5, 9, 9, 0.5, -0.5);
        // Slopes use each part's own scales. Source (2, 1, 4): slopes go from (0, 0.25) to (0.5, 0.5),
        // its width change at the same angle adding none. Mirrored, that turns the receiver's (1, 0.5)
        // at scales (1, 2, 4) into (0.5, 0.25), converted back with the proposed width and depth.
        // Only the tilts are replaced.
        Assert.True(FaceMorphStepCore.TryMirrorInclinationStep(new MorphStep(1, 1, 0, 1, 0, 0),
            new MorphStep(3, 1, 3, 2, 0, 0), new MorphStep(1, 1, 0.5, 1, 0, 0), proposed,
            2, 1, 4, 1, 2, 4, 1, 0, 0, 1, 1, out corrected));
        AssertStep(2, 0.5, 0.5, 0.25, 0.5, -0.5, corrected);
        // A zero scale or a failed mapping leaves the proposed step untouched.
        Assert.False(FaceMorphStepCore.TryMirrorInclinationStep(Flat, new MorphStep(1, 1, 0.5, 0, 0, 0),
            Flat, proposed, 1, 1, 1, 1, 0, 1, 1, 0, 0, 1, 1, out corrected));
        AssertStep(2, 0.5, 9, 9, 0.5, -0.5, corrected);
        Assert.False(FaceMorphStepCore.TryMirrorInclinationStep(Flat, new MorphStep(1, 1, 0.5, 0, 0, 0),
            Flat, proposed, 1, 1, 1, 1, 1, 1, 1, 0, 0, 1, 0.5, out corrected));
        AssertStep(2, 0.5, 9, 9, 0.5, -0.5, corrected);
    }
}
