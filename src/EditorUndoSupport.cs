using UnityEngine;

namespace PartSculptor
{
    internal static class EditorUndoSupport
    {
        /// <summary>
        /// Records a stock editor undo backup of the current ship before a change. Returns false
        /// outside the editor, without a ship, or when the backup could not be taken.
        /// </summary>
        internal static bool RecordBeforeChange()
        {
            // Outside the editor, or with no ship loaded, no backup is attempted.
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null)
                return false;
            try
            {
                // Exceptions are caught and logged, so the caller carries on with its change.
                EditorLogic.fetch.SetBackup();
                return true;
            }
            catch (System.Exception ex)
            {
                RegisterToolbar.Log.Warning("Could not register editor undo backup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True only on the frame Z or Y goes down while either Control key is held.
        /// </summary>
        internal static bool UndoRedoShortcutPressed()
        {
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            return control && (Input.GetKeyDown(KeyCode.Z) || Input.GetKeyDown(KeyCode.Y));
        }
    }
}
