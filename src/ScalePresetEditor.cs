/*
 * Provides an in-editor window for browsing, creating, duplicating, editing, saving, deleting and
 * applying named scale presets, bound to one part module at a time. Toggle binds the window to a
 * module and copies a preset into text buffers through LoadSelection. Clicks inside DrawWindow
 * only record pendingSelection or pendingAction. DrawFor runs ProcessPending and takes a fresh
 * registry snapshot during the Layout event, so the next Layout and Repaint pass draws the same
 * controls. All state is static, so a single owner field decides which module, if any, the window
 * belongs to.
 */
using System.Collections.Generic;
using System.Globalization;
using ClickThroughFix;
using UnityEngine;

namespace PartSculptor
{
    // Editor for named scale presets.  Built-in definitions are protected, but one can be
    // duplicated, edited, and saved to a separate persistent custom file.
    internal static class ScalePresetEditor
    {
        /// <summary>
        /// Fixed window id passed to GUIWindow; it differs from the presets window's id, so both
        /// windows can be open together.
        /// </summary>
        private const int WindowId = 5325625;
        private static Rect window = new Rect(160f, 130f, 755f, 465f);
        private const float LeftWidth = 230f;
        /// <summary>
        /// Module the window is bound to; null means the window is closed, and DrawFor and Contains
        /// both check it.
        /// </summary>
        private static ModulePartSculptor owner;
        /// <summary>
        /// Registry list captured at Layout; DrawWindow iterates this instead of calling All() so
        /// the list buttons match between Layout and Repaint.
        /// </summary>
        private static List<ScalePresetDefinition> snapshot = new List<ScalePresetDefinition>();
        private static Vector2 listScroll;
        /// <summary>
        /// Registry key of the preset whose values fill the fields; cleared while a new or
        /// duplicated preset is being drafted.
        /// </summary>
        private static string selectedKey;
        /// <summary>
        /// Set by a list click and consumed at the next Layout by ProcessPending.
        /// </summary>
        private static string pendingSelection;
        /// <summary>
        /// The field buffers stay strings so partly typed numbers survive until Save parses them.
        /// </summary>
        private static string nameText = "";
        private static string xText = "1";
        private static string yText = "1";
        private static string zText = "1";
        private static bool relative;
        /// <summary>
        /// True when the fields are an unsaved draft: Save then passes no original name, the Delete
        /// button is disabled, and built-in read-only mode is switched off.
        /// </summary>
        private static bool creating;
        /// <summary>
        /// Name of the button action queued by DrawWindow; ProcessPending handles at most one per
        /// Layout.
        /// </summary>
        private static string pendingAction;
        private static string status = "";

        internal static void Toggle(ModulePartSculptor module)
        {
            // Toggling for the module that already owns the window closes it; toggling for another
            // module rebinds the window to that module.
            if (owner == module)
            {
                CloseFor(module);
                return;
            }
            if (module == null || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }

            ScalePresetRegistry.EnsureLoaded();
            owner = module;
            // Prefers the module's last applied preset, and falls back to the first registry entry
            // when that key no longer resolves. With an empty registry the key stays null and
            // LoadSelection opens a blank draft.
            selectedKey = ScalePresetRegistry.Key(module.LastAppliedPreset, module.LastAppliedRelative);
            if (ScalePresetRegistry.FindByKey(selectedKey) == null)
            {
                selectedKey = null;
            }
            if (selectedKey == null)
            {
                List<ScalePresetDefinition> all = ScalePresetRegistry.All();
                if (all.Count > 0)
                {
                    selectedKey = ScalePresetRegistry.Key(all[0]);
                }
            }
            LoadSelection();
            status = "Select a preset, or create one using the part's current size.";
            // Enforces a minimum size of 620 by 350 before clamping the window on screen.
            window.width = Mathf.Max(620f, window.width);
            window.height = Mathf.Max(350f, window.height);
            InspectorWindowPosition.KeepPartiallyVisible(ref window);
        }

        internal static void CloseFor(ModulePartSculptor module)
        {
            if (owner != module)
            {
                return;
            }
            owner = null;
            pendingAction = null;
            pendingSelection = null;
        }
        /// <summary>
        /// Reports whether a GUI point lies over the open window; always false while no module owns
        /// it.
        /// </summary>
        internal static bool Contains(Vector2 guiPoint) { return owner != null && window.Contains(guiPoint); }

        private static string Number(double value)
        {
            // The round-trip format keeps the exact double, so saving unchanged fields does not
            // alter the stored value. The invariant culture matches the parsing done in Save.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills the fields from the selected preset. When the key does not resolve, it switches to
        /// a draft with name "", scales 1, 1, 1 and absolute mode.
        /// </summary>
        private static void LoadSelection()
        {
            ScalePresetDefinition item = ScalePresetRegistry.FindByKey(selectedKey);
            creating = item == null;
            nameText = item != null ? item.Name : "";
            xText = item != null ? Number(item.X) : "1";
            yText = item != null ? Number(item.Y) : "1";
            zText = item != null ? Number(item.Z) : "1";
            relative = item != null && item.Relative;
        }

        private static void NewFromCurrent()
        {
            // Seeds an absolute draft from the part's GizmoScale; a scale of (2, 1, 1) becomes the
            // texts "2", "1" and "1".
            Vector3 current = owner.GizmoScale;
            selectedKey = null;
            creating = true;
            nameText = "";
            xText = Number(current.x);
            yText = Number(current.y);
            zText = Number(current.z);
            relative = false;
            status = "Enter a name, then Save custom preset.";
        }

        /// <summary>
        /// Keeps whatever is in the scale fields and the relative toggle, unsaved edits included,
        /// and changes only the name. Clearing selectedKey makes the next Save create a new entry
        /// rather than change the source.
        /// </summary>
        private static void Duplicate()
        {
            ScalePresetDefinition source = ScalePresetRegistry.FindByKey(selectedKey);
            if (source == null)
            {
                return;
            }
            selectedKey = null;
            creating = true;
            nameText = source.Name + " copy";
            status = "Rename this copy, then Save custom preset.";
        }

        /// <summary>
        /// A pending selection is loaded before the action, so an action queued in the same frame
        /// acts on the newly selected preset.
        /// </summary>
        private static void ProcessPending()
        {
            if (!string.IsNullOrEmpty(pendingSelection))
            {
                selectedKey = pendingSelection;
                pendingSelection = null;
                LoadSelection();
                status = "";
            }

            // The action is cleared before dispatch, so an action that fails or returns early is
            // not repeated on the next frame.
            string action = pendingAction;
            pendingAction = null;
            if (action == null)
            {
                return;
            }

            if (action == "New")
            {
                NewFromCurrent();
            }
            else if (action == "Duplicate")
            {
                Duplicate();
            }
            else if (action == "Reload")
            {
                // After rereading the files, every module's preset options are refreshed, and a
                // selection that vanished falls back to a blank draft.
                ScalePresetRegistry.Reload();
                ModulePartSculptor.RefreshPresetOptionsAll();
                if (ScalePresetRegistry.FindByKey(selectedKey) == null)
                {
                    selectedKey = null;
                }
                LoadSelection();
                status = "Presets reloaded from GameData and PluginData.";
            }
            else if (action == "Save")
            {
                double x;
                double y;
                double z;
                // All three fields must parse with the invariant culture, so "1,5" is rejected and
                // the typed text is left in place.
                if (!double.TryParse(xText, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !double.TryParse(yText, NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || !double.TryParse(zText, NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    status = "Invalid number. Use values such as 1.5 or 2.0.";
                    return;
                }
                ScalePresetDefinition draft = new ScalePresetDefinition(nameText.Trim(), relative, x, y, z, false);
                string error;
                // When an existing preset is being edited, its current name and mode go to
                // SaveCustom with the draft; a draft being created passes a null name.
                ScalePresetDefinition original = creating ? null : ScalePresetRegistry.FindByKey(selectedKey);
                string originalName = original != null ? original.Name : null;
                bool originalRelative = original != null && original.Relative;
                if (ScalePresetRegistry.SaveCustom(draft, originalName, originalRelative, out error))
                {
                    // The draft's key is selected again because renaming or switching mode changes
                    // the key.
                    selectedKey = ScalePresetRegistry.Key(draft);
                    creating = false;
                    status = "Saved to GameData/PartSculptor/PluginData/CustomPresets.cfg";
                }
                else
                {
                    status = error;
                }
            }
            else if (action == "Delete")
            {
                // Starts as empty because the short-circuit skips DeleteCustom when nothing
                // resolves, and status still gets assigned.
                string error = "";
                ScalePresetDefinition selected = ScalePresetRegistry.FindByKey(selectedKey);
                if (selected != null && ScalePresetRegistry.DeleteCustom(selected.Name, selected.Relative, out error))
                {
                    selectedKey = null;
                    LoadSelection();
                    status = "Custom preset deleted.";
                }
                else
                {
                    status = error;
                }
            }
            else if (action == "Apply")
            {
                // A draft that has not been saved has no registry entry to apply.
                ScalePresetDefinition selected = ScalePresetRegistry.FindByKey(selectedKey);
                if (selected == null)
                {
                    status = "Save the custom preset before applying it.";
                    return;
                }
                owner.ApplyNamedPresetFromEditor(selected.Name, selected.Relative);
                status = "Applied " + selected.Name + " using PartSculptor's normal safety checks.";
            }
        }

        internal static void DrawFor(ModulePartSculptor module)
        {
            if (owner == null || owner != module || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }
            // State changes only during Layout, because changing the drawn controls between Layout
            // and Repaint makes IMGUI layout fail.
            if (Event.current.type == EventType.Layout)
            {
                ProcessPending();
                snapshot = ScalePresetRegistry.All();
            }

            // The global skin is restored in finally, so an exception while drawing cannot leave
            // the other windows using this skin.
            GUISkin original = GUI.skin;
            try
            {
                GUI.skin = ScaleUserSettings.WindowSkin(original);
                // GUIWindow returns the dragged rectangle, which is then kept partly on screen.
                window = ClickThruBlocker.GUIWindow(WindowId, window, DrawWindow, "PartSculptor - Preset Editor");
                InspectorWindowPosition.KeepPartiallyVisible(ref window);
            }
            finally
            {
                GUI.skin = original;
            }
        }

        private static void DrawWindow(int id)
        {
            GUILayout.Space(24f);
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(LeftWidth));
            GUILayout.Label("Available presets");
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.ExpandHeight(true));
            foreach (ScalePresetDefinition source in snapshot)
            {
                string key = ScalePresetRegistry.Key(source);
                string label = source.Name + (source.Relative ? " [relative]" : " [absolute]") + (source.BuiltIn ? "  [default]" : "");
                if (GUILayout.Button(label))
                {
                    // Clicking the entry that is already selected queues nothing, so unsaved edits
                    // in the fields are not reloaded over.
                    if (selectedKey != key)
                    {
                        pendingSelection = key;
                    }
                }
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("New from current scale")) { pendingAction = "New"; }
            if (GUILayout.Button("Duplicate selected")) { pendingAction = "Duplicate"; }
            if (GUILayout.Button("Reload files")) { pendingAction = "Reload"; }
            GUILayout.EndVertical();

            GUILayout.Space(10f);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            ScalePresetDefinition selected = ScalePresetRegistry.FindByKey(selectedKey);
            // Read-only only while an existing built-in entry is shown; after Duplicate, creating
            // is true and the fields become editable.
            bool builtIn = selected != null && selected.BuiltIn && !creating;
            GUILayout.Label(builtIn ? "Built-in preset (read only)" : "Custom preset");
            if (builtIn)
            {
                GUILayout.Label("Use Duplicate selected to make an editable copy.");
            }
            bool oldEnabled = GUI.enabled;
            // Disables the fields and the Save button for built-in presets.
            GUI.enabled = !builtIn;
            GUILayout.Label("Name");
            nameText = GUILayout.TextField(nameText, 64);
            relative = GUILayout.Toggle(relative, "Multiply current axes (relative preset)");
            GUILayout.Label(relative ? "Multipliers X / Y / Z" : "Absolute scales X / Y / Z");
            GUILayout.BeginHorizontal();
            GUILayout.Label("X", GUILayout.Width(18f));
            xText = GUILayout.TextField(xText, GUILayout.MinWidth(60f));
            GUILayout.Label("Y", GUILayout.Width(18f));
            yText = GUILayout.TextField(yText, GUILayout.MinWidth(60f));
            GUILayout.Label("Z", GUILayout.Width(18f));
            zText = GUILayout.TextField(zText, GUILayout.MinWidth(60f));
            GUILayout.EndHorizontal();
            GUILayout.Space(12f);
            if (GUILayout.Button("Save custom preset")) { pendingAction = "Save"; }
            // Delete is offered only for a saved custom preset.
            GUI.enabled = oldEnabled && selected != null && !builtIn && !creating;
            if (GUILayout.Button("Delete custom preset")) { pendingAction = "Delete"; }
            // Apply is allowed for any preset that resolves, built-in or custom.
            GUI.enabled = oldEnabled && selected != null;
            if (GUILayout.Button("Apply selected to part")) { pendingAction = "Apply"; }
            GUI.enabled = oldEnabled;
            GUILayout.FlexibleSpace();
            GUILayout.Label(status, GUILayout.MinHeight(36f));
            // Clearing owner here means DrawFor skips the window from its next call.
            if (GUILayout.Button("Close")) { CloseFor(owner); }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Called last so the controls above receive clicks before the rest of the window acts
            // as a drag area.
            GUI.DragWindow();
        }
    }
}
