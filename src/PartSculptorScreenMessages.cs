using System.Collections.Generic;

namespace PartSculptor
{
    internal static class PartSculptorScreenMessages
    {
        private static readonly Dictionary<string, ScreenMessage> byKey = new Dictionary<string, ScreenMessage>();

        /// <summary>
        /// Posts through KSP's ScreenMessages. A message posted again under the same key replaces
        /// the earlier one instead of stacking below it; without a key every message stays.
        /// </summary>
        internal static void Post(Part part, string message, float seconds, ScreenMessageStyle style, string key = null)
        {
            ScreenMessage previous;
            if (key != null && byKey.TryGetValue(key, out previous)) ScreenMessages.RemoveMessage(previous);
            ScreenMessage posted = ScreenMessages.PostScreenMessage(message, seconds, style);
            if (key != null) byKey[key] = posted;
            ScaleDebug.Info(part, "message", message);
        }
    }
}
