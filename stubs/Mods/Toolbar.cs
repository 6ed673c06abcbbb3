// Stand-in for the ToolbarControl and ClickThroughBlocker mods: toolbar buttons that a run can
// press by their tooltip (StandIn.Host.Click), and IMGUI windows drawn through Unity's GUI.
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace ToolbarControl_NS
{
    public delegate void TC_ClickHandler();

    public class ToolbarControl : MonoBehaviour
    {
        /// <summary>Mods registered with the toolbar: namespace and display name.</summary>
        internal static readonly Dictionary<string, string> registered = new Dictionary<string, string>();
        internal static readonly List<ToolbarControl> buttons = new List<ToolbarControl>();
        private TC_ClickHandler onTrue, onFalse;
        internal string toolTip, nameSpace, toolbarId, largeIcon, smallIcon;
        internal ApplicationLauncher.AppScenes scenes;
        internal bool isOn;

        public static bool RegisterMod(string nameSpace, string displayName = "", bool useBlizzy = false, bool useStock = true, bool NoneAllowed = true)
        {
            if (registered.ContainsKey(nameSpace)) return false;
            registered[nameSpace] = displayName;
            return true;
        }

        public void AddToAllToolbars(TC_ClickHandler onTrue, TC_ClickHandler onFalse, ApplicationLauncher.AppScenes visibleInScenes,
            string nameSpace, string toolbarId, string largeToolbarIcon, string smallToolbarIcon, string toolTip = "")
        {
            this.onTrue = onTrue; this.onFalse = onFalse; scenes = visibleInScenes;
            this.nameSpace = nameSpace; this.toolbarId = toolbarId; largeIcon = largeToolbarIcon; smallIcon = smallToolbarIcon;
            this.toolTip = toolTip;
            // The button is only added to this list, where a run can press it; unlike
            // ToolbarControl, no icon goes onto any toolbar.
            buttons.Add(this);
        }

        /// <summary>A press: on calls onTrue, off calls onFalse.</summary>
        internal void Press()
        {
            isOn = !isOn;
            if (isOn) { if (onTrue != null) onTrue(); }
            else if (onFalse != null) onFalse();
        }

        public void SetFalse(bool makeCall = false)
        {
            if (!isOn) return;
            isOn = false;
            if (makeCall && onFalse != null) onFalse();
        }


        private void OnDestroy() { buttons.Remove(this); }
    }
}

namespace ClickThroughFix
{
    public static class ClickThruBlocker
    {
        public static Rect GUIWindow(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            // This forwards straight to GUI.Window, unlike ClickThroughBlocker, which also keeps
            // clicks from reaching the scene under the window.
            return GUI.Window(id, clientRect, func, text);
        }

        public static Rect GUILayoutWindow(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return GUILayout.Window(id, screenRect, func, text, options);
        }
    }
}
