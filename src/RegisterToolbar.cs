/*
 * Registers the mod with the toolbar once at the main menu and sets up the shared log.
 */
using ToolbarControl_NS;
using UnityEngine;
using KSP_Log;

namespace PartSculptor
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    class RegisterToolbar : MonoBehaviour
    {
        public static Log Log;

        void Start()
        {
            ToolbarControl.RegisterMod("PartSculptor_NS", "PartSculptor", false, true, true);
            // An error-level log exists before Settings.Load runs; afterwards it is replaced, at
            // detail level only when debug logging is enabled.
            Log = new Log("PartSculptor", Log.LEVEL.ERROR);
            Settings.Load();
            if (Settings.DebugLogChanges)
                Log = new Log("PartSculptor", Log.LEVEL.DETAIL);
            else
                Log = new Log("PartSculptor", Log.LEVEL.ERROR);
        }
    }
}
