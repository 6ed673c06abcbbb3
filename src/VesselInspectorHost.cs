/*
 * Hosts a resizable window that lists the parts of the current editor craft or the active flight
 * vessel and shows PartSculptor scale values for the one selected part. Scene clicks, which Update
 * reads, and the opening of a part's action menu both queue a selection. Filter, checkbox and
 * selection changes are staged in pending fields and applied only in the Layout pass of
 * DrawWindow, through RefreshOnLayout, so the list stays the same across one GUI frame's events.
 * Hovering a list entry highlights that part in green and restores its earlier highlight state
 * afterwards. In the editor, an inspect-only mode holds an InputLockManager control lock while the
 * window is visible. A static toolbar button, created only while none exists, calls Open and Hide.
 */
using System.Collections.Generic;
using ClickThroughFix;
using KSP.UI.Screens;
using ToolbarControl_NS;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PartSculptor
{
    /// <summary>
    /// Abstract with no abstract members shown, so only subclasses can be attached as components.
    /// Unity invokes Start, Update, OnGUI, OnDisable and OnDestroy by name.
    /// </summary>
    internal abstract class VesselInspectorHost : MonoBehaviour
    {
        /// <summary>
        /// Passed to AddToAllToolbars as the namespace identifier of the toolbar button.
        /// </summary>
        internal const string ModId = "PartSculptor_NS";
        private const string ToolbarId = "PartSculptorVesselInspector";
        /// <summary>
        /// Upper bound on the part-list column width; DrawWindow may shrink the column below it on
        /// narrow windows.
        /// </summary>
        private const float SideWidth = 270f;
        private const float TitleGap = 24f;
        /// <summary>
        /// Lower bounds for the window, enforced by ClampWindowSize and by the drag clamp in
        /// DrawResizeGrip.
        /// </summary>
        private const float MinWindowWidth = 560f;
        private const float MinWindowHeight = 350f;
        /// <summary>
        /// Also used as the bottom spacer height in DrawWindow, so the grip sits in reserved space
        /// rather than over content.
        /// </summary>
        private const float ResizeGripSize = 24f;
        private const string LargeIcon = "PartSculptor/PluginData/Icons/inspector_38";
        private const string SmallIcon = "PartSculptor/PluginData/Icons/inspector_24";
        /// <summary>
        /// Rebuilt from scratch on every Layout pass and holds only parts that pass both filters.
        /// </summary>
        private readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Starts true, so a freshly opened window lists only parts with a non-unit scale.
        /// </summary>
        private bool scaledPartsOnly = true;
        private string nameFilter = "";
        /// <summary>
        /// Staged value that RefreshOnLayout copies into nameFilter. The text field writes here so
        /// the filter never changes mid-frame.
        /// </summary>
        private string pendingNameFilter = "";
        private Vector2 partScroll;
        private Rect windowRect;
        private readonly ScaleSettingsWindow settingsWindow = new ScaleSettingsWindow();
        /// <summary>
        /// Replaced on each new selection. Only its ShowUnchangedValues flag carries over to the
        /// replacement.
        /// </summary>
        private ScaledValuesWindow selectedReport = new ScaledValuesWindow(false);
        private bool resizing;
        private int resizeHotControlId;
        private Vector2 resizeStartMouse;
        private Vector2 resizeStartSize;
        /// <summary>
        /// Size computed during a grip drag. OnGUI applies it after GUILayoutWindow returns,
        /// because that call hands back its own rectangle.
        /// </summary>
        private Vector2 requestedSize;
        private bool sizeChangePending;
        /// <summary>
        /// Static, so all hosts share one toolbar button.
        /// </summary>
        private static ToolbarControl toolbarControl;
        private bool visible;
        private bool nameFilterChangeQueued;
        private static readonly Color HoverPartColor = new Color(0.3f, 0.95f, 0.4f);
        private Part hoveredPart;
        /// <summary>
        /// Saved highlight state of hoveredPart, written before the hover colour is applied and
        /// restored by ClearHoverHighlight.
        /// </summary>
        private bool hoveredWasHighlighted;
        private Part.HighlightType hoveredHighlightType;
        private Color hoveredHighlightColor;
        private bool inspectOnlyMode;
        /// <summary>
        /// Built lazily from the instance id on the first lock request.
        /// </summary>
        private string inspectOnlyLockId;
        private bool inspectOnlyLockHeld;
        /// <summary>
        /// Limits the missing-mask warning to one log entry. Toggling inspect-only mode resets it.
        /// </summary>
        private bool warnedUnavailableLock;

        /// <summary>
        /// Looks the control up by name and returns None when the name is not a defined member of
        /// ControlTypes. Numeric strings or combined values that TryParse accepts are rejected by
        /// IsDefined.
        /// </summary>
        private static ControlTypes GetNamedControl(string name)
        {
            ControlTypes mask;
            return System.Enum.TryParse(name, out mask) && System.Enum.IsDefined(typeof(ControlTypes), mask) ? mask : ControlTypes.None;
        }

        // Mask specific to an active inspect-only selection, for systems that do not
        // consume PartSculptor's normal click suppression. This deliberately avoids
        // undocumented editor panel locks, which can bluntly affect the whole editor UI.
        private ControlTypes InspectOnlyControlMask()
        {
            // Only the editor yields a mask. EDITOR_PAD_PICK_PLACE is tried first, then
            // EDITOR_LOCK; any other scene gets None.
            if (HighLogic.LoadedSceneIsEditor)
            {
                ControlTypes pad = GetNamedControl("EDITOR_PAD_PICK_PLACE");
                return pad != ControlTypes.None ? pad : GetNamedControl("EDITOR_LOCK");
            }
            return ControlTypes.None;
        }

        /// <summary>
        /// Idempotent, so it can run every Update as well as from Open and the checkbox. It takes
        /// the lock only when the scene is the editor, the window is visible, inspect-only is on
        /// and the lock is not already held. Outside the editor it also switches inspect-only mode
        /// off.
        /// </summary>
        private void SyncInspectOnlyLock()
        {
            if (!HighLogic.LoadedSceneIsEditor) { inspectOnlyMode = false; ReleaseInspectOnlyLock(); return; }

            bool wanted = visible && inspectOnlyMode;
            if (!wanted) { ReleaseInspectOnlyLock(); return; }
            if (inspectOnlyLockHeld) return;

            // The instance id keeps two hosts from sharing one lock id.
            if (inspectOnlyLockId == null)
                inspectOnlyLockId = "PartSculptorInspector_InspectOnly_" + GetInstanceID();

            ControlTypes mask = InspectOnlyControlMask();
            // With no mask the lock stays unheld, so every later Update tries again, but the
            // warning is logged only once.
            if (mask == ControlTypes.None)
            {
                if (!warnedUnavailableLock)
                {
                    warnedUnavailableLock = true;
                    RegisterToolbar.Log.Warning("Inspect-only: KSP input control mask unavailable in this scene; stock part actions may still occur.");
                }
                return;
            }

            InputLockManager.SetControlLock(mask, inspectOnlyLockId);
            inspectOnlyLockHeld = true;
        }
        /// <summary>
        /// Does nothing unless this host set the lock, so RemoveControlLock is never called with a
        /// lock id that was never used.
        /// </summary>
        private void ReleaseInspectOnlyLock()
        {
            if (!inspectOnlyLockHeld) return;
            InputLockManager.RemoveControlLock(inspectOnlyLockId);
            inspectOnlyLockHeld = false;
        }

        // Clears any filter that would hide the clicked part, then defers the
        // selection until the next Layout pass.
        private void QueueSceneSelection(Part clicked)
        {
            if (scaledPartsOnly && !HasChangedScale(clicked))
            {
                pendingScaledPartsOnly = false;
                filterChangeQueued = true;
            }
            if (!MatchesNameFilter(clicked, nameFilter))
            {
                pendingNameFilter = "";
                nameFilterChangeQueued = true;
            }
            // RefreshOnLayout applies the staged filter changes before it handles the queued part,
            // so the clicked part is already in the rebuilt list when Select looks for it.
            queuedPart = clicked;
            selectionQueued = true;
        }

        /// <summary>
        /// True only for a non-null part that belongs to the editor ship in the editor, or to the
        /// active vessel in any other scene.
        /// </summary>
        private bool IsCurrentCraftPart(Part part)
        {
            if (part == null) return false;
            if (HighLogic.LoadedSceneIsEditor)
            {
                ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
                return ship != null && ship.parts != null && ship.parts.Contains(part);
            }

            Vessel vessel = FlightGlobals.ActiveVessel;
            return vessel != null && vessel.parts != null && vessel.parts.Contains(part);
        }
        /// <summary>
        /// Returns the nearest hit whose collider belongs to a part of the current craft. Hits on
        /// anything else are skipped rather than blocking. For example, with scenery at 5 m and a
        /// craft part at 12 m, the scenery resolves to no craft part, so the part at 12 m is
        /// returned.
        /// </summary>
        private Part RaycastCraftPart(Camera camera, Vector3 mouse)
        {
            // Disabled cameras often ignore ScreenPointToRay and return a nonzero
            // default ray. Check the captured pixel rectangle before casting.
            if (camera == null || !camera.enabled || !camera.pixelRect.Contains(new Vector2(mouse.x, mouse.y)))
                return null;

            Ray ray = camera.ScreenPointToRay(mouse);
            RaycastHit[] hits = Physics.RaycastAll(ray, camera.farClipPlane);
            Part nearest = null;
            float nearest_distance = float.PositiveInfinity;
            foreach (RaycastHit hit in hits)
            {
                // RaycastAll returns hits in no set order, so the nearest is tracked by hand and
                // farther hits are skipped early.
                if (hit.collider == null || hit.distance >= nearest_distance)
                    continue;

                // Searching parents lets colliders on child objects of a part resolve to that
                // part.
                Part candidate = hit.collider.GetComponentInParent<Part>();
                if (IsCurrentCraftPart(candidate))
                {
                    nearest = candidate;
                    nearest_distance = hit.distance;
                }
            }
            return nearest;
        }
        private Part PickCurrentCraftPart(Vector3 mouse)
        {
            // Prefer the scene's actual active part camera, then Unity's main camera,
            // then every enabled camera. A valid depth-test miss on one camera must not
            // hide a hit visible through another camera.
            Camera active = null;
            if (HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null)
                active = FlightCamera.fetch.mainCamera;
            else if (HighLogic.LoadedSceneIsEditor && EditorDriver.fetch != null)
            {
                // The VAB camera is checked first; the SPH camera is tried only if the VAB gave no
                // camera.
                if (EditorDriver.fetch.vabCamera != null && EditorDriver.fetch.vabCamera.enabled)
                    active = EditorDriver.fetch.vabCamera.GetComponentInChildren<Camera>();
                if (active == null && EditorDriver.fetch.sphCamera != null && EditorDriver.fetch.sphCamera.enabled)
                    active = EditorDriver.fetch.sphCamera.GetComponentInChildren<Camera>();
            }

            Part hit = RaycastCraftPart(active, mouse);
            if (hit != null)
                return hit;

            Camera main = Camera.main;
            // Skips a second raycast when the main camera is the one already tried.
            if (main != active)
            {
                hit = RaycastCraftPart(main, mouse);
                if (hit != null)
                    return hit;
            }

            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera camera = cameras[i];
                if (camera == active || camera == main)
                    continue;
                hit = RaycastCraftPart(camera, mouse);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Returns early for the same part, so the saved original state is captured only once per
        /// hover. Otherwise the previous part is restored first, and only visible-window craft
        /// parts get highlighted.
        /// </summary>
        private void SetHoveredPart(Part part)
        {
            if (hoveredPart == part)
                return;

            ClearHoverHighlight();
            if (!visible || part == null || !IsCurrentCraftPart(part))
                return;

            try
            {
                // The current state is saved before any override so ClearHoverHighlight can put it
                // back exactly.
                hoveredWasHighlighted = part.HighlightActive;
                hoveredHighlightType = part.highlightType;
                hoveredHighlightColor = part.highlightColor;
                hoveredPart = part;
                part.SetHighlightType(Part.HighlightType.AlwaysOn);
                part.SetHighlightColor(HoverPartColor);
                part.SetHighlight(true, false);
            }
            catch (System.Exception ex)
            {
                RegisterToolbar.Log.Warning("Could not highlight hovered part: " + ex.Message);
                ClearHoverHighlight();
            }
        }

        /// <summary>
        /// The field is cleared before restoring, so a throwing restore cannot leave a stale
        /// reference behind.
        /// </summary>
        private void ClearHoverHighlight()
        {
            Part part = hoveredPart;
            hoveredPart = null;
            if (part == null)
                return;

            try
            {
                part.SetHighlightType(hoveredHighlightType);
                part.SetHighlightColor(hoveredHighlightColor);
                part.SetHighlight(hoveredWasHighlighted, false);
            }
            catch (System.Exception)
            {
                // The part may already have been unloaded; nothing else to restore.
            }
        }

        private void Open()
        {
            // On a 1920×1080 screen this gives 1130×690. On a 400×300 screen it gives 420×280,
            // which ClampWindowSize then raises to the 560×350 minimum.
            float open_width = Mathf.Min(1130f, Mathf.Max(420f, Screen.width - 24f));
            float open_height = Mathf.Min(690f, Mathf.Max(280f, Screen.height - 48f));
            // Only the first open, while the rect is still empty, centres the window. Later opens
            // reuse the last position and size.
            if (windowRect.width < 10f)
                windowRect = new Rect((Screen.width - open_width) * 0.5f, (Screen.height - open_height) * 0.5f, open_width, open_height);
            ClampWindowSize();
            InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);
            visible = true;
            SyncInspectOnlyLock();
        }
        /// <summary>
        /// Drops every queued action so nothing fires when the window is reopened. It also releases
        /// the lock and turns inspect-only mode off.
        /// </summary>
        private void Hide()
        {
            ClearHoverHighlight();
            CancelResize();
            visible = false;
            ReleaseInspectOnlyLock();
            inspectOnlyMode = false;
            selectionQueued = false;
            queuedPart = null;
            queuedPresetEditorOwner = null;
            presetEditorToggleQueued = false;
            settingsToggleQueued = false;
            settingsWindow.Close();
        }
        /// <summary>
        /// Also sets the toolbar button to off, so the button's state matches a window closed from
        /// its own Close button.
        /// </summary>
        private void CloseFromWindow()
        {
            Hide();
            if (toolbarControl != null)
                toolbarControl.SetFalse();
        }

        protected void Start()
        {
            // Derived from the instance id, so each host gets a distinct GUI window id.
            windowId = GetInstanceID() ^ 267603;
            // Subscription is removed in OnDestroy.
            GameEvents.onPartActionUICreate.Add(OnPartActionUICreate);

            // The button is created only while the static field is null. It is attached to this
            // host's game object, and its callbacks are this instance's Open and Hide.
            if (toolbarControl == null)
            {
                try
                {
                    toolbarControl = gameObject.AddComponent<ToolbarControl>();
                    toolbarControl.AddToAllToolbars(Open, Hide,
                        ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                        ModId, ToolbarId, LargeIcon, SmallIcon,
                        "Inspect PartSculptor values on every vessel part");
                }
                catch (System.Exception ex)
                {
                    RegisterToolbar.Log.Error("Unable to create ToolbarController button: " + ex);
                }
            }
        }
        /// <summary>
        /// Leaves visible and inspectOnlyMode as they are, so SyncInspectOnlyLock in Update can
        /// take the lock again after re-enabling.
        /// </summary>
        protected void OnDisable()
        {
            ClearHoverHighlight();
            CancelResize();
            ReleaseInspectOnlyLock();
            settingsWindow.Close();
        }
        protected void OnDestroy()
        {
            ClearHoverHighlight();
            CancelResize();
            ReleaseInspectOnlyLock();
            GameEvents.onPartActionUICreate.Remove(OnPartActionUICreate);
            visible = false;
            parts.Clear();
            selectedPart = null;
            queuedPart = null;
            selectionQueued = false;
            queuedPresetEditorOwner = null;
            presetEditorToggleQueued = false;
            settingsToggleQueued = false;
            settingsWindow.Close();
        }
        private Part selectedPart;
        private Part queuedPart;
        private bool selectionQueued;
        private ModulePartSculptor queuedPresetEditorOwner;
        private bool presetEditorToggleQueued;
        private bool settingsToggleQueued;
        private int windowId;

        /// <summary>
        /// Runs the toggles queued by DrawWindow buttons, outside OnGUI. Each one is rechecked
        /// against visibility first.
        /// </summary>
        private void Update()
        {
            if (settingsToggleQueued)
            {
                settingsToggleQueued = false;
                if (visible)
                    settingsWindow.Toggle();
            }
            settingsWindow.ProcessPending();
            if (presetEditorToggleQueued)
            {
                ModulePartSculptor owner = queuedPresetEditorOwner;
                presetEditorToggleQueued = false;
                queuedPresetEditorOwner = null;
                // The owner is re-validated because the part may have been removed from the craft
                // between the click and this frame.
                if (visible && HighLogic.LoadedSceneIsEditor && owner != null && owner.part != null && IsCurrentCraftPart(owner.part))
                    ScalePresetEditor.Toggle(owner);
            }
            SyncInspectOnlyLock();
            if (!visible || (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight))
                return;

            // OnGUI cannot see clicks rejected by EventSystem.IsPointerOverGameObject.
            // Read editor pointer state in Update and queue only clicks outside our GUI.
            if (!Input.GetMouseButtonDown(0) && (inspectOnlyMode || !Input.GetMouseButtonDown(1)))
                return;

            if (HighLogic.LoadedSceneIsFlight && MapView.MapIsEnabled)
                return;

            Vector3 mouse = Input.mousePosition;
            // Ignores clicks whose pointer lies outside the game screen.
            if (mouse.x < 0f || mouse.y < 0f || mouse.x >= Screen.width || mouse.y >= Screen.height)
                return;
            // windowRect uses GUI coordinates with a top-left origin, while Input.mousePosition
            // has a bottom-left origin, hence the y flip. The plug-in's other windows count as our
            // GUI too.
            Vector2 guiPoint = new Vector2(mouse.x, Screen.height - mouse.y);
            if (windowRect.Contains(guiPoint) || settingsWindow.Contains(guiPoint) || ScalePresetEditor.Contains(guiPoint) ||
                ScalePresetsWindow.Contains(guiPoint) || ModulePartSculptor.WindowsContain(guiPoint))
                return;
            // Skips clicks that land on stock UI objects.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                return;

            Part clicked = PickCurrentCraftPart(mouse);
            if (clicked != null)
                QueueSceneSelection(clicked);
        }
        /// <summary>
        /// Opening a part's action menu selects that part, except in inspect-only mode, where scene
        /// clicks alone select.
        /// </summary>
        private void OnPartActionUICreate(Part part)
        {
            if (visible && !inspectOnlyMode && IsCurrentCraftPart(part))
                QueueSceneSelection(part);
        }

        /// <summary>
        /// Uses a tolerance of 0.0001 on each axis, so a scale of 1.00005 counts as unchanged and
        /// 1.0002 as changed. Parts without the module are never counted as scaled.
        /// </summary>
        private static bool HasChangedScale(Part part)
        {
            if (part == null) return false;
            ModulePartSculptor module = part.FindModuleImplementing<ModulePartSculptor>();
            if (module == null) return false;
            return Mathf.Abs(module.scaleX - 1f) > 0.0001f
                || Mathf.Abs(module.scaleY - 1f) > 0.0001f
                || Mathf.Abs(module.scaleZ - 1f) > 0.0001f;
        }
        private bool pendingScaledPartsOnly;
        private bool filterChangeQueued;
        private int totalPartCount;

        /// <summary>
        /// Order matters: staged filters first, then the list rebuild, the hover check, the queued
        /// selection and finally the fallback selection.
        /// </summary>
        private void RefreshOnLayout()
        {
            if (filterChangeQueued)
            {
                scaledPartsOnly = pendingScaledPartsOnly;
                filterChangeQueued = false;
                // Scrolling resets to the top because the old offset may point past the end of the
                // shorter filtered list.
                partScroll.y = 0f;
            }
            if (nameFilterChangeQueued)
            {
                nameFilter = pendingNameFilter;
                nameFilterChangeQueued = false;
                partScroll.y = 0f;
            }

            parts.Clear();
            totalPartCount = 0;
            if (HighLogic.LoadedSceneIsEditor)
            {
                ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
                if (ship != null && ship.parts != null)
                    foreach (Part part in ship.parts)
                        AddToList(part);
            }
            else
            {
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel != null && vessel.parts != null)
                    foreach (Part part in vessel.parts)
                        AddToList(part);
            }

            // Never restore pre-inspection highlights onto destroyed stale Part objects.
            if (hoveredPart != null && !parts.Contains(hoveredPart))
                ClearHoverHighlight();

            if (selectionQueued)
            {
                // A queued part that no longer passes the filters selects null, and the fallback
                // below then picks a replacement.
                Select(parts.Contains(queuedPart) ? queuedPart : null);
                selectionQueued = false;
                queuedPart = null;
            }

            // Fallback choice: the first listed part with the module, otherwise the first listed
            // part, otherwise nothing.
            if (selectedPart == null || !parts.Contains(selectedPart))
            {
                Part first_module = null;
                foreach (Part part in parts)
                    if (part.FindModuleImplementing<ModulePartSculptor>() != null)
                    {
                        first_module = part;
                        break;
                    }
                Select(first_module ?? (parts.Count > 0 ? parts[0] : null));
            }
        }

        /// <summary>
        /// Case-insensitive substring test on either the display title or the internal name, after
        /// trimming the query. For example, " tank " matches a title such as "Fuel Tank". A null
        /// part never matches, and a blank query matches every part.
        /// </summary>
        private static bool MatchesNameFilter(Part part, string query)
        {
            if (part == null)
                return false;
            if (string.IsNullOrWhiteSpace(query))
                return true;

            string needle = query.Trim();
            string display = DisplayName(part);
            bool title_match = !string.IsNullOrEmpty(display)
                && display.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
            bool internal_match = !string.IsNullOrEmpty(part.name)
                && part.name.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
            return title_match || internal_match;
        }

        /// <summary>
        /// totalPartCount counts each non-null part before filtering, which gives the "shown /
        /// total" figure in the header.
        /// </summary>
        private void AddToList(Part part)
        {
            if (part == null)
                return;

            totalPartCount++;

            if (scaledPartsOnly && !HasChangedScale(part))
                return;

            if (!MatchesNameFilter(part, nameFilter))
                return;

            parts.Add(part);
        }
        /// <summary>
        /// Returns early for the current part, so re-selecting it keeps the existing report window
        /// and its state.
        /// </summary>
        private void Select(Part part)
        {
            if (selectedPart == part)
                return;

            selectedPart = part;
            // Selection follows the clicked vessel part without opening or closing
            // the controls window.
            if (HighLogic.LoadedSceneIsEditor)
                ModulePartSculptor.RequestControlsWindowPart(part);
            selectedReport = new ScaledValuesWindow(selectedReport.ShowUnchangedValues);
        }

        /// <summary>
        /// The maximum never drops below the minimum. On a screen narrower than 572 px, the width
        /// is pinned at 560.
        /// </summary>
        private void ClampWindowSize()
        {
            float max_width = Mathf.Max(MinWindowWidth, Screen.width - 12f);
            float max_height = Mathf.Max(MinWindowHeight, Screen.height - 12f);
            windowRect.width = Mathf.Clamp(windowRect.width, MinWindowWidth, max_width);
            windowRect.height = Mathf.Clamp(windowRect.height, MinWindowHeight, max_height);
        }
        /// <summary>
        /// Clears hotControl only when this grip owns it, so another control's drag is left alone.
        /// </summary>
        private void CancelResize()
        {
            if (resizeHotControlId != 0 && GUIUtility.hotControl == resizeHotControlId)
                GUIUtility.hotControl = 0;
            resizeHotControlId = 0;
            resizing = false;
            sizeChangePending = false;
        }
        /// <summary>
        /// The grip is in window-local coordinates, inset 3 px from the bottom-right corner. A drag
        /// adds the mouse delta to the start size: starting 800 px wide, a drag of +50 requests
        /// 850, clamped between the minimum and the screen width minus 12.
        /// </summary>
        private void DrawResizeGrip()
        {
            Rect grip = new Rect(windowRect.width - ResizeGripSize - 3f, windowRect.height - ResizeGripSize - 3f, ResizeGripSize, ResizeGripSize);
            int gripId = GUIUtility.GetControlID(FocusType.Passive, grip);
            Event current = Event.current;
            switch (current.GetTypeForControl(gripId))
            {
                case EventType.MouseDown:
                    if (current.button == 0 && grip.Contains(current.mousePosition))
                    {
                        resizing = true;
                        resizeStartMouse = current.mousePosition;
                        resizeStartSize = new Vector2(windowRect.width, windowRect.height);
                        requestedSize = resizeStartSize;
                        GUIUtility.hotControl = gripId;
                        resizeHotControlId = gripId;
                        current.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (resizing && GUIUtility.hotControl == gripId)
                    {
                        Vector2 delta = current.mousePosition - resizeStartMouse;
                        requestedSize.x = Mathf.Clamp(resizeStartSize.x + delta.x, MinWindowWidth, Mathf.Max(MinWindowWidth, Screen.width - 12f));
                        requestedSize.y = Mathf.Clamp(resizeStartSize.y + delta.y, MinWindowHeight, Mathf.Max(MinWindowHeight, Screen.height - 12f));
                        sizeChangePending = true;
                        current.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == gripId && current.button == 0)
                    {
                        CancelResize();
                        current.Use();
                    }
                    break;
                // If the button was released outside the window and MouseUp never reached the
                // grip, the next Layout ends the drag.
                case EventType.Layout:
                    if (resizing && !Input.GetMouseButton(0))
                        CancelResize();
                    break;
                case EventType.MouseMove:
                    break;
            }
            GUI.Box(grip, new GUIContent("///", "Drag to resize"), GUI.skin.box);
        }

        /// <summary>
        /// Clamps and keeps the window on screen both before and after drawing, since the screen
        /// size or a drag may have changed the rect.
        /// </summary>
        protected void OnGUI()
        {
            if (!visible || (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight))
            {
                // Windows can become invisible while the mouse is over a part. Restore
                // that part's material now rather than waiting for a move that may not come.
                ClearHoverHighlight();
                return;
            }

            ClampWindowSize();
            InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);

            // The saved position is restored when a resize is applied, so resizing from the grip
            // never moves the window.
            Rect before = windowRect;
            GUISkin previous_skin = GUI.skin;
            try
            {
                // The skin swap sits in try/finally so the previous skin comes back even if
                // drawing throws.
                GUI.skin = ScaleUserSettings.WindowSkin(previous_skin);
                windowRect = ClickThruBlocker.GUILayoutWindow(
                    windowId, windowRect, DrawWindow, "PartSculptor - Vessel Inspector");

                settingsWindow.Draw();

                if (sizeChangePending)
                {
                    windowRect.x = before.x;
                    windowRect.y = before.y;
                    windowRect.width = requestedSize.x;
                    windowRect.height = requestedSize.y;
                    sizeChangePending = false;
                }

                ClampWindowSize();
                InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);
            }
            finally
            {
                GUI.skin = previous_skin;
            }
        }
        /// <summary>
        /// Falls back to the internal name when there is no part info or its title is empty.
        /// </summary>
        private static string DisplayName(Part part)
        {
            if (part == null)
                return "(missing part)";
            return part.partInfo == null || string.IsNullOrEmpty(part.partInfo.title)
                ? part.name : part.partInfo.title;
        }

        /// <summary>
        /// Window callback for GUILayoutWindow. Every change it detects is staged in queued fields
        /// rather than applied directly.
        /// </summary>
        private void DrawWindow(int id)
        {
            // Apply pending checkbox/selection changes before drawing, only during
            // the Layout pass so the part list stays stable within one GUI frame.
            if (Event.current.type == EventType.Layout)
                RefreshOnLayout();

            bool repainting = Event.current.type == EventType.Repaint;
            Part mouse_over_part = null;

            GUILayout.Space(TitleGap);
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(HighLogic.LoadedSceneIsEditor ? "Current craft" : "Active vessel", GUILayout.ExpandWidth(true));
                // The "shown / total" form is used whenever a filter is active. Without filters it
                // shows only the count.
                string count = scaledPartsOnly || !string.IsNullOrEmpty(nameFilter)
                    ? parts.Count.ToString() + " / " + totalPartCount.ToString() + " parts"
                    : parts.Count.ToString() + " parts";
                GUILayout.Label(count, GUILayout.Width(108f));

                if (HighLogic.LoadedSceneIsEditor)
                {
                    ModulePartSculptor selected_module = selectedPart != null ? selectedPart.FindModuleImplementing<ModulePartSculptor>() : null;
                    bool enabled = GUI.enabled;
                    // Greys out Edit presets when the selected part lacks the module, then
                    // restores the caller's GUI.enabled.
                    GUI.enabled = enabled && selected_module != null;
                    if (GUILayout.Button(new GUIContent("Edit presets", "Open the preset editor for the selected PartSculptor part"), GUILayout.Width(112f)))
                    {
                        queuedPresetEditorOwner = selected_module;
                        presetEditorToggleQueued = true;
                    }
                    GUI.enabled = enabled;
                }

                if (GUILayout.Button(new GUIContent("Settings", "Configure PartSculptor defaults"), GUILayout.Width(85f)))
                    settingsToggleQueued = true;

                if (GUILayout.Button("Close", GUILayout.Width(70f)))
                    CloseFromWindow();
            }

            // At a width of 1130, 28% is 316.4, capped to 270, and the report gets 825. At 560,
            // the side column is 156.8 and the report 368.2.
            float side_width = Mathf.Min(SideWidth, Mathf.Max(115f, windowRect.width * 0.28f));
            float report_width = Mathf.Max(180f, windowRect.width - side_width - 35f);

            using (new GUILayout.HorizontalScope(GUILayout.ExpandHeight(true)))
            {
                using (new GUILayout.VerticalScope(GUI.skin.box, GUILayout.Width(side_width), GUILayout.ExpandHeight(true)))
                {
                    GUILayout.Label("Vessel parts", GUI.skin.label);

                    GUILayout.Label("Filter by name:");
                    using (new GUILayout.HorizontalScope())
                    {
                        // Input is limited to 128 characters.
                        string filter = GUILayout.TextField(nameFilter, 128, GUILayout.ExpandWidth(true));
                        if (filter != nameFilter)
                        {
                            pendingNameFilter = filter;
                            nameFilterChangeQueued = true;
                        }

                        bool enabled = GUI.enabled;
                        GUI.enabled = enabled && !string.IsNullOrEmpty(nameFilter);
                        if (GUILayout.Button("Clear", GUILayout.Width(48f)))
                        {
                            pendingNameFilter = "";
                            nameFilterChangeQueued = true;
                            // Drops keyboard focus from the text field so it displays the cleared
                            // value.
                            GUI.FocusControl(null);
                        }
                        GUI.enabled = enabled;
                    }

                    bool scaled = GUILayout.Toggle(scaledPartsOnly, "Scaled parts only");
                    if (scaled != scaledPartsOnly)
                    {
                        pendingScaledPartsOnly = scaled;
                        filterChangeQueued = true;
                    }

                    if (HighLogic.LoadedSceneIsEditor)
                    {
                        bool inspectOnly = GUILayout.Toggle(inspectOnlyMode, new GUIContent("Selection mode (inspect only)", "Click a part to inspect it without picking it up in the editor. Turn off to restore normal part interactions."));
                        if (inspectOnly != inspectOnlyMode)
                        {
                            // Applied immediately rather than queued, and the warning flag is
                            // reset so a missing mask is reported again.
                            inspectOnlyMode = inspectOnly;
                            warnedUnavailableLock = false;
                            SyncInspectOnlyLock();
                        }
                    }

                    partScroll = GUILayout.BeginScrollView(partScroll, false, true, GUILayout.ExpandHeight(true));
                    if (parts.Count == 0)
                        GUILayout.Label(totalPartCount == 0 ? "No craft or vessel loaded." :
                            (!string.IsNullOrWhiteSpace(nameFilter) ? "No parts match the name filter." :
                             (scaledPartsOnly ? "No parts have been scaled." : "No matching parts.")));

                    foreach (Part part in parts)
                    {
                        bool has_module = part.FindModuleImplementing<ModulePartSculptor>() != null;
                        string name = DisplayName(part);
                        string label = has_module ? name : (name + " (no PartSculptor)");
                        // A toggle styled as a button. Clicking the entry that is already selected
                        // queues nothing.
                        if (GUILayout.Toggle(part == selectedPart, new GUIContent(label, part.name + (has_module ? "" : "\nThis part has no ModulePartSculptor")), GUI.skin.button) && part != selectedPart)
                        {
                            queuedPart = part;
                            selectionQueued = true;
                        }

                        // GUILayout.Toggle only reports hovered=true on Repaint. Capture
                        // that event's rectangle, then highlight the new part on Layout.
                        // Never call SetHighlight from Repaint.
                        if (repainting)
                        {
                            Rect entry = GUILayoutUtility.GetLastRect();
                            if (entry.Contains(Event.current.mousePosition))
                                mouse_over_part = part;
                        }
                    }
                    GUILayout.EndScrollView();
                }

                using (new GUILayout.VerticalScope(GUI.skin.box, GUILayout.ExpandHeight(true)))
                {
                    if (selectedPart == null)
                    {
                        GUILayout.Label("Select a part on the left.");
                    }
                    else
                    {
                        ModulePartSculptor module = selectedPart.FindModuleImplementing<ModulePartSculptor>();
                        if (module == null)
                        {
                            GUILayout.Label(DisplayName(selectedPart));
                            GUILayout.Label("This part does not contain ModulePartSculptor. No PartSculptor changes are available to inspect.");
                        }
                        else
                        {
                            selectedReport.DrawEmbedded(module, report_width, windowRect.width, windowRect.height);
                        }
                    }
                }
            }

            // Passes null when the mouse is over no entry, which clears the highlight.
            if (repainting)
                SetHoveredPart(mouse_over_part);

            // Keep the grip clear of the report scrollbar and the bottom textbox border.
            GUILayout.Space(ResizeGripSize + 3f);
            // Drawn after the layout content, so the grip sits on top of the reserved bottom
            // space.
            DrawResizeGrip();
            selectedReport.DrawTooltipOverlay(windowRect.width, windowRect.height);
            // Called last so the buttons, list and grip take their mouse events before the rest of
            // the window becomes draggable.
            GUI.DragWindow();
        }
    }
    /// <summary>
    /// Plain field container with no behaviour of its own. It pairs a facility name and level with
    /// per-axis bounds and a volume bound.
    /// </summary>
    internal struct CareerScaleLimit
    {
        internal string facility;
        internal int level;
        internal float minAxis;
        internal float maxAxis;
        internal float maxVolume;
    }
}
