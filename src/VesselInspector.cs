
/*
 * Starts VesselInspectorHost in every editor scene and in flight through two empty subclasses.
 */
namespace PartSculptor
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    internal sealed class EditorVesselInspector : VesselInspectorHost
    {
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    internal sealed class FlightVesselInspector : VesselInspectorHost
    {
    }
}
