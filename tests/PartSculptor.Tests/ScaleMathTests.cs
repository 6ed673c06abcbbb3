using System;
using PartSculptor;
using Xunit;

public class ScaleMathTests
{
    static void AssertAxes(double x, double y, double z, ScaleMath.Axes actual)
    {
        Assert.Equal(x, actual.X, 9);
        Assert.Equal(y, actual.Y, 9);
        Assert.Equal(z, actual.Z, 9);
    }

    [Fact]
    public void MassModifierDeltaAndB9ModifierExtraBalanceTheMass()
    {
        // base + tweak + delta - B9 - fuel switch lands on the target dry mass.
        double delta = ScaleMath.MassModifierDelta(3, 5, 1, 0.5, 0.25);
        Assert.Equal(5, 3 + 1 + delta - 0.5 - 0.25, 12);
        // Only the part above the fixed component follows the volume ratio.
        Assert.Equal(17, ScaleMath.B9ModifierExtra(10, 2, 2, 1.5), 12);
    }

    [Fact]
    public void B9VolumesAndCapacityRejectNegativeOrNonFiniteInput()
    {
        Assert.Equal(0, ScaleMath.B9BaseVolume(0, 2));
        Assert.Equal(double.NaN, ScaleMath.B9BaseVolume(-1, 2));
        Assert.Equal(double.NaN, ScaleMath.B9BaseVolume(3, 0));
        // The parent volume refuses only a non-finite native value.
        Assert.Equal(-6, ScaleMath.B9ParentVolume(-2, 3));
        Assert.Equal(double.NaN, ScaleMath.B9ParentVolume(double.NaN, 3));
        Assert.Equal(double.NaN, ScaleMath.B9ParentVolume(2, 0));
        Assert.Equal(0, ScaleMath.B9ManagedCapacity(0, 5));
        Assert.Equal(0, ScaleMath.B9ManagedCapacity(5, 0));
        Assert.Equal(double.NaN, ScaleMath.B9ManagedCapacity(-1, 5));
        Assert.Equal(double.NaN, ScaleMath.B9ManagedCapacity(5, double.NaN));
    }

    [Fact]
    public void ModularFuelTanksVolumesRequirePositiveFiniteInput()
    {
        Assert.Equal(24, ScaleMath.MFTManagedVolume(2, 3, 4));
        Assert.Equal(double.NaN, ScaleMath.MFTManagedVolume(0, 3, 4));
        // The current total-to-usable ratio wins over the utilization percentage.
        Assert.Equal(1000, ScaleMath.MFTTotalVolumeTarget(800, 400, 500, 50), 9);
        Assert.Equal(1000, ScaleMath.MFTTotalVolumeTarget(800, 0, 500, 80), 9);
        Assert.Equal(double.NaN, ScaleMath.MFTTotalVolumeTarget(800, 0, 0, 0));
        Assert.Equal(double.NaN, ScaleMath.MFTTotalVolumeTarget(0, 400, 500, 80));
    }

    [Fact]
    public void GizmoScaleValueSnapsTheDeltaThenClamps()
    {
        // Halves round to even (2.5 steps give 2), and the delta is snapped, not the scale.
        Assert.Equal(2.0, ScaleMath.GizmoScaleValue(1, 125, 100, 0.1, 10, 0.5), 12);
        Assert.Equal(1.8, ScaleMath.GizmoScaleValue(1.3, 50, 100, 0.1, 10, 0.5), 12);
        Assert.Equal(1.13, ScaleMath.GizmoScaleValue(1, 13, 100, 0.1, 10, 0), 12);
        // Clamping comes after snapping, and min wins over a smaller max.
        Assert.Equal(10, ScaleMath.GizmoScaleValue(1, 1000, 100, 0.1, 10, 0.5));
        Assert.Equal(0.1, ScaleMath.GizmoScaleValue(1, -1000, 100, 0.1, 10, 0.5));
        Assert.Equal(5, ScaleMath.GizmoScaleValue(1, 0, 100, 5, 2, 0));
        // Invalid input returns the baseline as it is.
        Assert.Equal(0, ScaleMath.GizmoScaleValue(0, 50, 100, 0.1, 10, 0));
        // Following recomputes from the drag start plus the handle error.
        Assert.Equal(1.3, ScaleMath.GizmoFollowValue(1, 1.2, 10, 100, 0.1, 10, 0), 12);
        Assert.Equal(0, ScaleMath.GizmoFollowValue(1, 0, 10, 100, 0.1, 10, 0));
    }

    [Fact]
    public void GizmoAxesKeepProportionsOnlyWhenLocked()
    {
        // Locked: one multiplier, capped so no axis passes max, then raised so none is under min.
        AssertAxes(2, 4, 2, ScaleMath.GizmoAxes(1, 2, 1, 0, 3, true, 0.1, 4));
        AssertAxes(1, 0.5, 1, ScaleMath.GizmoAxes(2, 1, 2, 0, 0.5, true, 0.5, 10));
        // Unlocked, or locked with a non-positive axis: only the chosen axis moves.
        AssertAxes(1, 2, 4, ScaleMath.GizmoAxes(1, 2, 1, 2, 5, false, 0.1, 4));
        AssertAxes(1, 2, 0.1, ScaleMath.GizmoAxes(1, 2, 1, 2, 0.01, false, 0.1, 4));
        AssertAxes(0, 4, 1, ScaleMath.GizmoAxes(0, 2, 1, 1, 4, true, 0.1, 10));
        // The short overload has no lower clamp.
        AssertAxes(0.001, 1, 1, ScaleMath.GizmoAxes(1, 1, 1, 0, 0.001, false));
        AssertAxes(1, 2, 1, ScaleMath.GizmoAxes(1, 2, 1, 3, 3, true, 0.1, 4));
        AssertAxes(0, 2, 1, ScaleMath.GizmoAxes(0, 2, 1, 0, 3, false, 0.1, 4));

        // XZ mode: X and Z share one ratio and keep Y; Y scales alone.
        AssertAxes(1.5, 3, 3, ScaleMath.GizmoXZAxes(1, 3, 2, 0, 2, 0.1, 3));
        AssertAxes(0.5, 3, 1, ScaleMath.GizmoXZAxes(1, 3, 2, 0, 0.1, 0.5, 10));
        AssertAxes(1, 10, 2, ScaleMath.GizmoXZAxes(1, 3, 2, 1, 20, 0.1, 10));
        AssertAxes(0, 3, 2, ScaleMath.GizmoXZAxes(0, 3, 2, 2, 4, 0.1, 10));
    }

    [Fact]
    public void NodeDiameterAndDockingFaceScaleUseTheScaledFaceArea()
    {
        // Only the two axes spanning the face count.
        Assert.Equal(2.5, ScaleMath.NodeDiameter(1, 0, 1, 0, 4, 9, 1), 12);
        Assert.Equal(2.5, ScaleMath.NodeDiameter(1, 3, 0, 0, 9, 4, 1), 12);
        Assert.Equal(2.5, ScaleMath.NodeDiameter(1, 0, 0, 1, 4, 1, 9), 12);
        // A zero normal counts as +Y; an oblique face combines the projected areas.
        Assert.Equal(2.5, ScaleMath.NodeDiameter(1, 0, 0, 0, 4, 9, 1), 12);
        Assert.Equal(1.25 * Math.Pow(2.5, 0.25), ScaleMath.NodeDiameter(1, 1, 1, 0, 2, 1, 1), 12);
        // Tier 0 is 0.625, tier n is n * 1.25, and a negative tier gives 0.
        Assert.Equal(0.625, ScaleMath.NodeDiameter(0, 0, 1, 0, 1, 1, 1), 12);
        Assert.Equal(0, ScaleMath.NodeDiameter(-1, 0, 1, 0, 1, 1, 1));

        Assert.Equal(2, ScaleMath.DockingFaceScale(0, 1, 0, 4, 9, 1), 12);
        Assert.Equal(1, ScaleMath.DockingFaceScale(0, 1, 0, 0, 2, 2));
    }

    [Fact]
    public void NodeSizeTierRoundsToTheNearestGridStep()
    {
        Assert.Equal(-1, ScaleMath.NodeSizeTier(-1, 0, 1, 0, 2, 2, 2));
        // Under the 0.9375 midpoint between 0.625 and 1.25 the tier is 0.
        Assert.Equal(0, ScaleMath.NodeSizeTier(1, 0, 1, 0, 0.7499, 1, 0.7499));
        Assert.Equal(1, ScaleMath.NodeSizeTier(1, 0, 1, 0, 0.75, 1, 0.75));
        // 3.1 is 2.48 steps and gives 2; an exact half step rounds away from zero.
        Assert.Equal(2, ScaleMath.NodeSizeTier(1, 0, 1, 0, 2.48, 1, 2.48));
        Assert.Equal(3, ScaleMath.NodeSizeTier(1, 0, 1, 0, 2.5, 1, 2.5));
        // From 1250 up the tier is at least 1000, or the original if larger.
        Assert.Equal(1000, ScaleMath.NodeSizeTier(1, 0, 1, 0, 1000, 1, 1000));
        Assert.Equal(2000, ScaleMath.NodeSizeTier(2000, 0, 1, 0, 2, 1, 2));
    }

    [Fact]
    public void DockingNodeTypeKeepsStockSizesWithinTolerance()
    {
        Assert.Equal("size1", ScaleMath.DockingNodeType("size1", 1.3));
        Assert.Equal("PartSculptorDock_1875mm", ScaleMath.DockingNodeType("size1", 1.875));
        Assert.Equal("size3", ScaleMath.DockingNodeType("size3", 1.875));
        Assert.Equal("size1", ScaleMath.DockingNodeType("size1", double.NaN));
        // The tolerance is inclusive up to 0.25; outside 0..0.25 it falls back to 0.05.
        Assert.Equal("size2", ScaleMath.DockingNodeType("size1", 3.125, 0.25));
        Assert.Equal("PartSculptorDock_3125mm", ScaleMath.DockingNodeType("size1", 3.125, 0.26));
        Assert.Equal("size1", ScaleMath.DockingNodeType("size1", 1.3, -0.01));
        Assert.Equal("PartSculptorDock_1300mm", ScaleMath.DockingNodeType("size1", 1.3, 0));
        // Half millimetres round away from zero.
        Assert.Equal("PartSculptorDock_3063mm", ScaleMath.DockingNodeType("size1", 3.0625));
    }

    [Fact]
    public void NodeMatchMultipliersKeepDepthAlongAnAlignedAxis()
    {
        AssertAxes(2, 1, 2, ScaleMath.NodeMatchMultipliers(0, 1, 0, 2.5, 1.25));
        // An axis keeps its depth within about 11.5 degrees; the normal need not be unit length.
        double inside = 11 * Math.PI / 180;
        double outside = 12 * Math.PI / 180;
        AssertAxes(1, 2, 2, ScaleMath.NodeMatchMultipliers(3 * Math.Cos(inside), 3 * Math.Sin(inside), 0, 2.5, 1.25));
        AssertAxes(2, 2, 2, ScaleMath.NodeMatchMultipliers(Math.Cos(outside), Math.Sin(outside), 0, 2.5, 1.25));
        AssertAxes(1, 1, 1, ScaleMath.NodeMatchMultipliers(0, 1, 0, 0, 1.25));
        AssertAxes(1, 1, 1, ScaleMath.NodeMatchMultipliers(0, 1, 0, 1e308, 1e-308));
    }
}
