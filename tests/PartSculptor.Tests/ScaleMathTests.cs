using PartSculptor;
using Xunit;

public class ScaleMathTests
{
    [Fact]
    public void DockingNodeTypeKeepsStockSizesWithinTolerance()
    {
        Assert.Equal("size1", ScaleMath.DockingNodeType("size1", 1.3));
        Assert.Equal("PartSculptorDock_1875mm", ScaleMath.DockingNodeType("size1", 1.875));
    }
}
