/*
 * Unit tests of ScalePresetMath that need no host: name validation, and the way Apply turns
 * current axes and a preset into new axes.
 */
using PartSculptor;
using Xunit;

public class ScalePresetMathTests
{
    [Fact]
    public void ValidNameRejectsBlankReservedLongAndConfigSyntaxNames()
    {
        // The 64-character limit counts the trimmed name.
        Assert.True(ScalePresetMath.ValidName("Customs"));
        Assert.True(ScalePresetMath.ValidName("  " + new string('a', 64) + "  "));
        // The reserved name Custom is refused in any letter case and with surrounding spaces, as
        // are the config syntax characters, newlines and control characters.
        string[] refused = { null, "", "   ", "Custom", " cUSTOM ", new string('a', 65),
            "a=b", "a{b", "a}b", "a[b", "a]b", "a\nb", "a\u0001b" };
        foreach (string name in refused)
            Assert.False(ScalePresetMath.ValidName(name));
    }

    [Fact]
    public void ApplyMultipliesRelativePresetsAndReplacesWithAbsoluteOnes()
    {
        // Relative: 1.5 x 2 = 3, 2 x 0.5 = 1 and 0.25 x 3 = 0.75.
        ScaleMath.Axes axes = ScalePresetMath.Apply(new ScalePresetDefinition("Long", true, 2, 0.5, 3, false), 1.5, 2, 0.25);
        Assert.Equal(new[] { 3, 1, 0.75 }, new[] { axes.X, axes.Y, axes.Z });
        // Absolute: the preset's 2, 3 and 4 replace the axes, whatever they were.
        axes = ScalePresetMath.Apply(new ScalePresetDefinition("Fixed", false, 2, 3, 4, false), 1.5, 5, 7);
        Assert.Equal(new[] { 2.0, 3, 4 }, new[] { axes.X, axes.Y, axes.Z });
        // An invalid preset leaves the axes as they are.
        ScalePresetDefinition[] invalid =
        {
            null,
            new ScalePresetDefinition("Custom", false, 2, 2, 2, false),
            new ScalePresetDefinition("Flat", false, 0, 2, 2, false),
            new ScalePresetDefinition("Flat", false, 2, -1, 2, false),
            new ScalePresetDefinition("Flat", true, 2, 2, double.PositiveInfinity, false),
        };
        // The invalid cases are null, the reserved name, a zero axis, a negative axis and an
        // infinite axis, which is refused even in a relative preset.
        foreach (ScalePresetDefinition preset in invalid)
        {
            axes = ScalePresetMath.Apply(preset, 1.5, 5, 7);
            Assert.Equal(new[] { 1.5, 5, 7 }, new[] { axes.X, axes.Y, axes.Z });
        }
    }
}
