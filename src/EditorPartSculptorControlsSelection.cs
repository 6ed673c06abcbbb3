/*
 * Keeps the sculptor controls window pointed at the part the player has selected in the editor.
 * Start records the current editor selection and hooks part-action-window creation, which
 * refreshes that record and asks ModulePartSculptor to show the clicked part. Each frame while the
 * window is shown, Update applies any queued part first. Otherwise it retargets the window when
 * the editor's selection changes to another non-null part. OnGUI draws the window, and OnDestroy
 * unhooks the event, clears the static instance and closes the window.
 */
using UnityEngine;

namespace PartSculptor
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    internal sealed class EditorPartSculptorControlsSelection : MonoBehaviour
    {
        private static EditorPartSculptorControlsSelection instance;
        private Part lastNativeSelection;

        private void Start()
        {
            instance = this;
            lastNativeSelection =
                EditorLogic.fetch != null ? EditorLogic.SelectedPart : null;
            GameEvents.onPartActionUICreate.Add(OnPartActionUICreate);
        }

        internal static void RememberPAWSelection()
        {
            if (instance != null)
                instance.lastNativeSelection =
                    EditorLogic.fetch != null ? EditorLogic.SelectedPart : null;
        }

        private void OnPartActionUICreate(Part selected)
        {
            lastNativeSelection =
                EditorLogic.fetch != null ? EditorLogic.SelectedPart : null;
            ModulePartSculptor.RequestControlsWindowPart(selected);
        }

        private void Update()
        {
            if (!ModulePartSculptor.ControlsWindowVisible)
                return;

            // A queued part takes priority and ends the frame, so the native selection check waits
            // until the next Update.
            if (ModulePartSculptor.controlsSelectionQueued)
            {
                Part queued = ModulePartSculptor.queuedControlsPart;
                ModulePartSculptor.controlsSelectionQueued = false;
                ModulePartSculptor.queuedControlsPart = null;
                ModulePartSculptor.SelectControlsWindowPart(queued);
                return;
            }

            Part current =
                EditorLogic.fetch != null ? EditorLogic.SelectedPart : null;
            if (current == lastNativeSelection)
                return;

            lastNativeSelection = current;
            if (current != null)
                ModulePartSculptor.SelectControlsWindowPart(current);
        }

        private void OnGUI()
        {
            ModulePartSculptor.DrawControlsWindow();
        }

        private void OnDestroy()
        {
            GameEvents.onPartActionUICreate.Remove(OnPartActionUICreate);
            if (instance == this) instance = null;
            ModulePartSculptor.CloseControlsWindowOnEditorExit();
        }
    }
}
