using PartSculptor;
using Xunit;

public class FaceAttachmentMatchTests
{
    // A block 2 wide, 1 high and 1 deep, so the fit tolerance is 1.5% of 1 = 0.015.
    static readonly MorphPoint BlockMin = new MorphPoint(-1, 0, -0.5);
    static readonly MorphPoint BlockMax = new MorphPoint(1, 1, 0.5);
    static readonly MorphPoint TopNode = new MorphPoint(0, 1, 0);
    static readonly AttachmentFaceShape CurrentBottom = new AttachmentFaceShape(1, 1, 0, 0, -0.5, 0.25);
    static readonly AttachmentFaceShape CurrentTop = new AttachmentFaceShape(1, 1, 0, 0, 0.5, -0.25);
    static readonly AttachmentFaceShape Wanted = new AttachmentFaceShape(1.5, 1.2, 0.3, -0.2, 0, 0);

    // Corners of a face with the given shape relative to its centre node, in the scrambled order
    // +X+Z, -X-Z, +X-Z, -X+Z. The Y shift moves every corner alike, so it is exactly the fit error.
    static MorphPoint[] Corners(double halfWidth, double halfDepth, AttachmentFaceShape shape, double shiftY)
    {
        double[] signX = { 1, -1, 1, -1 };
        double[] signZ = { 1, -1, -1, 1 };
        MorphPoint[] corners = new MorphPoint[4];
        for (int i = 0; i < 4; i++)
        {
            double localX = signX[i] * halfWidth;
            double localZ = signZ[i] * halfDepth;
            corners[i] = new MorphPoint(localX * shape.Width,
                localX * shape.TiltX + localZ * shape.TiltZ + shiftY, localZ * shape.Depth);
        }
        return corners;
    }

    static bool FitTop(MorphPoint[] targets, out AttachmentFaceShape fitted, out double bestError,
        bool allowCloseFit = false, double maxFaceTilt = 2.5)
    {
        return FaceAttachmentMatchCore.TryFit(targets, BlockMin, BlockMax, TopNode, 1,
            CurrentBottom, CurrentTop, out fitted, out bestError, allowCloseFit, maxFaceTilt);
    }

    static void AssertShape(double width, double depth, double tiltX, double tiltZ,
        double offsetX, double offsetZ, AttachmentFaceShape actual)
    {
        Assert.Equal(width, actual.Width, 9);
        Assert.Equal(depth, actual.Depth, 9);
        Assert.Equal(tiltX, actual.TiltX, 9);
        Assert.Equal(tiltZ, actual.TiltZ, 9);
        Assert.Equal(offsetX, actual.OffsetX, 9);
        Assert.Equal(offsetZ, actual.OffsetZ, 9);
    }

    [Fact]
    public void TryFitRecoversScaleAndTiltFromUnorderedCorners()
    {
        AttachmentFaceShape fitted;
        double bestError;
        // Scale and tilt are solved; the offsets stay those of the current face.
        Assert.True(FitTop(Corners(1, 0.5, Wanted, 0), out fitted, out bestError));
        AssertShape(1.5, 1.2, 0.3, -0.2, 0.5, -0.25, fitted);
        Assert.True(FaceAttachmentMatchCore.TryFit(Corners(1, 0.5, Wanted, 0), BlockMin, BlockMax,
            new MorphPoint(0, 0, 0), 0, CurrentBottom, CurrentTop, out fitted, out bestError));
        AssertShape(1.5, 1.2, 0.3, -0.2, -0.5, 0.25, fitted);
    }

    [Fact]
    public void TryFitRefusesBadInputAndShapesBeyondTheLimits()
    {
        MorphPoint[] targets = Corners(1, 0.5, Wanted, 0);
        AttachmentFaceShape fitted;
        double bestError;
        Assert.False(FitTop(new[] { targets[0], targets[1], targets[2] }, out fitted, out bestError));
        Assert.False(FitTop(targets, out fitted, out bestError, false, 4.5));
        Assert.False(FaceAttachmentMatchCore.TryFit(targets, BlockMin, BlockMax, TopNode, 2,
            CurrentBottom, CurrentTop, out fitted, out bestError));
        // Blocks under 0.02 on an axis, and nodes more than 20% of the height from the face.
        Assert.False(FaceAttachmentMatchCore.TryFit(targets, BlockMin, new MorphPoint(1, 0.019, 0.5),
            new MorphPoint(0, 0.019, 0), 1, CurrentBottom, CurrentTop, out fitted, out bestError));
        Assert.False(FaceAttachmentMatchCore.TryFit(targets, BlockMin, BlockMax, new MorphPoint(0, 0.75, 0), 1,
            CurrentBottom, CurrentTop, out fitted, out bestError));
        Assert.Equal(double.MaxValue, bestError);
        AssertShape(1, 1, 0, 0, 0.5, -0.25, fitted);

        // A width beyond 4 or a tilt beyond the limit leaves no candidate.
        Assert.False(FitTop(Corners(1, 0.5, new AttachmentFaceShape(4.5, 1, 0, 0, 0, 0), 0), out fitted, out bestError));
        Assert.Equal(double.MaxValue, bestError);
        MorphPoint[] tilted = Corners(1, 0.5, new AttachmentFaceShape(1, 1, 0.25, 0, 0, 0), 0);
        Assert.False(FitTop(tilted, out fitted, out bestError, false, 0.2));
        Assert.Equal(double.MaxValue, bestError);
        Assert.True(FitTop(tilted, out fitted, out bestError, false, 0.25));
    }

    [Fact]
    public void TryFitAcceptsErrorsWithinTheTolerance()
    {
        AttachmentFaceShape fitted;
        double bestError;
        Assert.True(FitTop(Corners(1, 0.5, Wanted, 0.014), out fitted, out bestError));
        Assert.Equal(0.014, bestError, 9);
        // Beyond the tolerance the fit fails but reports the closest candidate.
        Assert.False(FitTop(Corners(1, 0.5, Wanted, 0.016), out fitted, out bestError));
        Assert.Equal(0.016, bestError, 9);
        AssertShape(1.5, 1.2, 0.3, -0.2, 0.5, -0.25, fitted);
        // A close fit widens the tolerance to 7.5% of the target's smaller span, 1.2 here.
        Assert.False(FitTop(Corners(1, 0.5, Wanted, 0.085), out fitted, out bestError));
        Assert.True(FitTop(Corners(1, 0.5, Wanted, 0.085), out fitted, out bestError, true));
        Assert.False(FitTop(Corners(1, 0.5, Wanted, 0.095), out fitted, out bestError, true));
        // A block 0.1 across keeps a tolerance of 0.005.
        AttachmentFaceShape unit = new AttachmentFaceShape(1, 1, 0, 0, 0, 0);
        MorphPoint smallMin = new MorphPoint(-0.05, 0, -0.05);
        MorphPoint smallMax = new MorphPoint(0.05, 0.1, 0.05);
        MorphPoint smallNode = new MorphPoint(0, 0.1, 0);
        Assert.True(FaceAttachmentMatchCore.TryFit(Corners(0.05, 0.05, unit, 0.0049), smallMin, smallMax,
            smallNode, 1, unit, unit, out fitted, out bestError));
        Assert.False(FaceAttachmentMatchCore.TryFit(Corners(0.05, 0.05, unit, 0.0051), smallMin, smallMax,
            smallNode, 1, unit, unit, out fitted, out bestError));
    }
}
