// The host's click on one of several IMGUI controls that share a caption, such as a "Set" button
// on each row of a window: the control is the first with that caption drawn after the label or
// window title named.
using UnityEngine;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>On the next frame the first button, toggle or grid item with that caption after that label or window title is clicked.</summary>
        public static void Click(string caption, string after)
        {
            GuiRecorder.PendingClick = caption;
            GuiRecorder.PendingClickAfter = after;
        }
    }
}
