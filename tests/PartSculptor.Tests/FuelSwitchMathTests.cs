using PartSculptor;
using Xunit;

public class FuelSwitchMathTests
{
    [Fact]
    public void CloseUsesARelativeToleranceWithAnAbsoluteFloor()
    {
        Assert.True(FuelSwitchMath.Close(1000, 1000.00005));
        Assert.False(FuelSwitchMath.Close(1000, 1000.0002));
        // Near zero the floor of 1e-7 applies.
        Assert.True(FuelSwitchMath.Close(0, 1e-7));
        Assert.False(FuelSwitchMath.Close(0, 2e-7));
    }

    [Fact]
    public void NativeCapacityPrefersSavedThenPreviousThenLiveValue()
    {
        // A positive saved value wins, but only when it is marked as saved.
        Assert.Equal(50, FuelSwitchMath.NativeCapacity(360, 2, 50, true, 1.5, 100, true));
        Assert.Equal(180, FuelSwitchMath.NativeCapacity(360, 2, 50, false, 1.5, 100, false));
        // An unusable saved value falls through to the previous native value.
        Assert.Equal(100, FuelSwitchMath.NativeCapacity(360, 2, 0, true, 1.5, 100, true));
        Assert.Equal(180, FuelSwitchMath.NativeCapacity(360, 2, double.NaN, true, 1.5, 0, true));
        // Previous native 100 at tweak 2 and stretch 1.5 is 300: a live 300 keeps 100, 360 gives 180.
        Assert.Equal(100, FuelSwitchMath.NativeCapacity(300, 2, 0, false, 1.5, 100, false));
        Assert.Equal(100, FuelSwitchMath.NativeCapacity(300.00001, 2, 0, false, 1.5, 100, false));
        Assert.Equal(180, FuelSwitchMath.NativeCapacity(360, 2, 0, false, 1.5, 100, false));
        // A tweak that is not positive and finite counts as 1, also when matching the previous value.
        Assert.Equal(50, FuelSwitchMath.NativeCapacity(50, 0, 0, false, 1, 0, false));
        Assert.Equal(100, FuelSwitchMath.NativeCapacity(150, 0, 0, false, 1.5, 100, false));
    }
}
