// Stand-in for KSP's stock part modules that PartSculptor meets only by name or through the
// fields an exponent rule names: engines (ModuleEngines) and wheels (ModuleWheelBase).

/// <summary>Stock engine: the thrust range an exponent rule may scale.</summary>
public class ModuleEngines : PartModule
{
    [KSPField] public float maxThrust;
    [KSPField] public float minThrust;
}

/// <summary>Stock wheel: restrictWheels knows it by its name alone.</summary>
public class ModuleWheelBase : PartModule { }
