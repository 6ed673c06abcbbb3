using UnityEngine;

namespace PartSculptor
{
    internal static class InspectorWindowPosition
    {
        // Enough of the title bar to grab: 64 pixels across and the top 24 pixels.
        private const float GrabWidth = 64f;
        private const float TitleHeight = 24f;

        /// <summary>
        /// Moves a window back so at least a grabbable piece of its title bar stays on the
        /// screen. The size is left alone; a window that is wholly visible does not move.
        /// </summary>
        internal static void KeepPartiallyVisible(ref Rect window)
        {
            float grab = Mathf.Min(GrabWidth, window.width);
            window.x = Mathf.Clamp(window.x, grab - window.width, Screen.width - grab);
            window.y = Mathf.Clamp(window.y, 0f, Screen.height - TitleHeight);
        }
    }
}
