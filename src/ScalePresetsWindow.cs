/*
 * Shows a compact, filterable list of scale presets for one module and applies the chosen preset
 * to it. Clicks in DrawWindow only queue changes: filter toggles, selection, apply and close.
 * DrawFor commits the filter changes during the Layout event and rebuilds the visible list through
 * Refresh. The selection, apply and close requests are handled when the owner calls
 * ProcessPendingFor. Refresh keeps the selection on a visible preset, and preset keys are compared
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClickThroughFix;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Compact selectable list for applying named scale presets.  Handling is deliberately
    /// deferred outside IMGUI callbacks.
    /// </summary>
    internal static class ScalePresetsWindow
    {
        /// <summary>
        /// Fixed window id, distinct from the preset editor's id, so both windows can be open
        /// together.
        /// </summary>
        private const int WindowId = 5325633;
        private static Rect window = new Rect(170f, 125f, 410f, 554f);
        private static Vector2 scroll;
        private static ModulePartSculptor owner;
        /// <summary>
        /// Full registry list as of the last Refresh.
        /// </summary>
        private static List<ScalePresetDefinition> all = new List<ScalePresetDefinition>();
        /// <summary>
        /// The entries of all that pass the absolute and relative filters; this is the drawn list.
        /// </summary>
        private static List<ScalePresetDefinition> visiblePresets = new List<ScalePresetDefinition>();
        /// <summary>
        /// Relative presets are shown and absolute ones hidden by default; Toggle restores these
        /// defaults every time the window opens.
        /// </summary>
        private static bool showAbsolute = false;
        private static bool showRelative = true;
        /// <summary>
        /// A null value means no filter change is pending; DrawFor commits a value at the next
        /// Layout.
        /// </summary>
        private static bool? queuedShowAbsolute;
        private static bool? queuedShowRelative;
        private static string status = "";
        private static string selectedKey;
        private static string queuedSelection;
        /// <summary>
        /// Key captured when Apply was clicked, handled by ProcessPendingFor.
        /// </summary>
        private static string queuedApply;
        private static bool closeQueued;

        internal static void Toggle(ModulePartSculptor module)
        {
            // The null check comes first, so Toggle(null) never closes a window.
            if (module == null || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }
            if (owner == module)
            {
                CloseFor(module);
                return;
            }
            owner = module;
            // Starts from the last applied preset, but Refresh replaces it when it is filtered
            // out. With the default filters, a last-applied absolute preset gives way to the first
            // relative one.
            selectedKey = ScalePresetRegistry.Key(module.LastAppliedPreset, module.LastAppliedRelative);
            queuedSelection = null;
            queuedApply = null;
            queuedShowAbsolute = null;
            queuedShowRelative = null;
            showAbsolute = false;
            showRelative = true;
            closeQueued = false;
            status = "Choose a preset, then click Apply.";
            Refresh();
            InspectorWindowPosition.KeepPartiallyVisible(ref window);
        }

        internal static bool Contains(Vector2 guiPoint) { return owner != null && window.Contains(guiPoint); }

        internal static void CloseFor(ModulePartSculptor module)
        {
            if (owner != module)
            {
                return;
            }
            owner = null;
            queuedSelection = null;
            queuedApply = null;
            queuedShowAbsolute = null;
            queuedShowRelative = null;
            closeQueued = false;
        }

        /// <summary>
        /// Rebuilds the visible list and moves the selection to the first visible entry when the
        /// selected one is hidden. Example: A (relative), B (absolute), C (relative) with B
        /// selected and the default filters gives the list A and C, and A is selected. If both
        /// filters are off, the list is empty and the selection becomes null.
        /// </summary>
        private static void Refresh()
        {
            all = ScalePresetRegistry.All();
            visiblePresets.Clear();
            foreach (ScalePresetDefinition preset in all)
            {
                if (preset.Relative ? showRelative : showAbsolute)
                {
                    visiblePresets.Add(preset);
                }
            }
            bool selectedVisible = false;
            foreach (ScalePresetDefinition preset in visiblePresets)
            {
                if (string.Equals(ScalePresetRegistry.Key(preset), selectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    selectedVisible = true;
                    break;
                }
            }
            if (!selectedVisible)
            {
                selectedKey = visiblePresets.Count > 0 ? ScalePresetRegistry.Key(visiblePresets[0]) : null;
            }
        }

        internal static void ProcessPendingFor(ModulePartSculptor module)
        {
            if (owner == null || owner != module)
            {
                return;
            }

            // Close takes precedence and also drops any queued selection or apply, since CloseFor
            // clears them.
            if (closeQueued)
            {
                CloseFor(module);
                return;
            }

            // Apply below uses the key captured at click time, not this selection.
            if (queuedSelection != null)
            {
                selectedKey = queuedSelection;
                queuedSelection = null;
            }

            if (queuedApply != null)
            {
                string key = queuedApply;
                queuedApply = null;
                ScalePresetDefinition preset = ScalePresetRegistry.FindByKey(key);
                // A preset that disappeared between the click and this call is skipped, and the
                // status is left unchanged.
                if (preset != null)
                {
                    owner.ApplyNamedPresetFromEditor(preset.Name, preset.Relative);
                    status = "Applied " + preset.Name + (preset.Relative ? " [relative]." : " [absolute].");
                }
            }
        }

        internal static void DrawFor(ModulePartSculptor module)
        {
            if (owner == null || owner != module || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }
            // Filter changes are committed only at Layout, so Layout and Repaint draw the same
            // list.
            if (Event.current.type == EventType.Layout)
            {
                if (queuedShowAbsolute.HasValue)
                {
                    showAbsolute = queuedShowAbsolute.Value;
                    queuedShowAbsolute = null;
                }
                if (queuedShowRelative.HasValue)
                {
                    showRelative = queuedShowRelative.Value;
                    queuedShowRelative = null;
                }
                Refresh();
            }
            if (owner == null)
            {
                return;
            }

            GUISkin original = GUI.skin;
            try
            {
                GUI.skin = ScaleUserSettings.WindowSkin(original);
                window = ClickThruBlocker.GUIWindow(WindowId, window, DrawWindow, "PartSculptor - Presets");
                InspectorWindowPosition.KeepPartiallyVisible(ref window);
            }
            finally
            {
                GUI.skin = original;
            }
        }

        private static string Axes(ScalePresetDefinition preset)
        {
            // G5 keeps five significant digits, so 1.23456789 is shown as "1.2346"; this is for
            // display only.
            return preset.X.ToString("G5", CultureInfo.InvariantCulture) + " / "
                + preset.Y.ToString("G5", CultureInfo.InvariantCulture) + " / "
                + preset.Z.ToString("G5", CultureInfo.InvariantCulture);
        }

        private static void DrawWindow(int id)
        {
            GUILayout.Space(24f);
            using (new GUILayout.HorizontalScope())
            {
                bool nextAbsolute = GUILayout.Toggle(showAbsolute, "");
                GUILayout.Label("Show absolute");
                GUILayout.FlexibleSpace();
                bool nextRelative = GUILayout.Toggle(showRelative, "");
                GUILayout.Label("Show relative");
                GUILayout.FlexibleSpace();
                // The filter changes are queued rather than assigned, so visiblePresets does not
                // change partway through the frame.
                if (nextAbsolute != showAbsolute)
                {
                    queuedShowAbsolute = nextAbsolute;
                }
                if (nextRelative != showRelative)
                {
                    queuedShowRelative = nextRelative;
                }
            }

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            foreach (ScalePresetDefinition preset in visiblePresets)
            {
                // Case-insensitive comparison, matching the check in Refresh.
                bool selected = string.Equals(selectedKey, ScalePresetRegistry.Key(preset), StringComparison.OrdinalIgnoreCase);
                string line = (selected ? "> " : "  ") + preset.Name + "  [" + (preset.Relative ? "relative" : "absolute") + "]  " + Axes(preset);
                if (GUILayout.Button(line))
                {
                    queuedSelection = ScalePresetRegistry.Key(preset);
                }
            }
            if (visiblePresets.Count == 0)
            {
                GUILayout.Label("No presets shown. Enable either filter above.");
            }
            GUILayout.EndScrollView();

            // The selected-preset label and the Apply button depend on this value, which stays
            // null while the list is empty.
            ScalePresetDefinition selectedPreset = visiblePresets.Count > 0
                ? ScalePresetRegistry.FindByKey(selectedKey)
                : null;
            GUILayout.Label(selectedPreset == null
                ? "No preset selected"
                : "Selected: " + selectedPreset.Name + (selectedPreset.Relative ? " (multiplies current scales)" : " (sets absolute scales)"));
            GUILayout.Label(status, GUILayout.MinHeight(24f));
            using (new GUILayout.HorizontalScope())
            {
                bool oldEnabled = GUI.enabled;
                // Apply is disabled when nothing resolves as selected.
                GUI.enabled = oldEnabled && selectedPreset != null;
                if (GUILayout.Button("Apply selected", GUILayout.Width(155f)))
                {
                    queuedApply = selectedKey;
                }
                GUI.enabled = oldEnabled;
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Close", GUILayout.Width(105f)))
                {
                    // Closing is deferred to ProcessPendingFor instead of clearing owner inside
                    // the window callback.
                    closeQueued = true;
                }
            }
            GUI.DragWindow();
        }
    }
}
