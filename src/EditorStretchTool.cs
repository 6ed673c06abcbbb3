/*
 * Adds two buttons beside the part editor's stock construction-mode buttons: one toggles a stretch
 * mode that shows ScaleGizmo, the other a morph mode that shows FaceMorphGizmo, for the
 * ModulePartSculptor on a clicked part. Update retries installing the buttons every half second
 * until it finds the stock group; while a mode is active it holds a pick-place control lock and
 * raycasts each new left click to pick a part of the current ship. LateUpdate keeps the buttons
 * aligned right of the last stock button and hides them when it is hidden, and OnGUI draws gizmo
 * help below that row. Stock mode buttons, keys 1 to 4, Escape, undo/redo and any change of
 * construction mode exit the mode, except while switchingToPlace marks the tool's own switch to
 * place mode. Cleanup on disable or destroy releases the lock, detaches listeners and destroys
 * every object and texture it created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace PartSculptor
{
    /// <summary>
    /// The false argument asks for a new instance each time an editor scene starts, not only the
    /// first time.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    internal sealed class EditorStretchTool : MonoBehaviour
    {
        /// <summary>
        /// Shared by SetControlLock and RemoveControlLock, so the lock set in AcquireLock is the
        /// one ReleaseLock removes.
        /// </summary>
        private const string LockId = "PartSculptor_StretchTool_Pick";
        /// <summary>
        /// Seconds between install attempts while no tool button exists.
        /// </summary>
        private const float FindInterval = 0.5f;
        /// <summary>
        /// Gap between the two tool buttons, in the stock button's local units;
        /// AlignNextToStockTools converts it to world units.
        /// </summary>
        private const float IconGap = 3.0f;
        /// <summary>
        /// Button edge in the stock button's local units, e.g. a stock rect 40 wide gets a button
        /// 28/40 of its world width.
        /// </summary>
        private const float ToolButtonSize = 28.0f;
        /// <summary>
        /// Stock controls that got exit listeners, kept so RemoveNativeListeners can detach exactly
        /// those.
        /// </summary>
        private readonly List<Button> stockButtons = new List<Button>();
        private readonly List<Toggle> stockToggles = new List<Toggle>();
        private readonly List<RectTransform> stockToolRects = new List<RectTransform>();
        private readonly List<KSP.UI.UIStateToggleButton> nativeStateButtons = new List<KSP.UI.UIStateToggleButton>();
        /// <summary>
        /// Stored once in Start so the same delegate instances go to AddListener and later to
        /// RemoveListener.
        /// </summary>
        private UnityEngine.Events.UnityAction nativeClickHandler;
        private UnityEngine.Events.UnityAction<bool> nativeToggleHandler;
        /// <summary>
        /// Idle background colour for both buttons; RefreshButtonColor swaps in green or blue for
        /// the active mode.
        /// </summary>
        private static readonly Color EditorToolGrey = new Color(0.43f, 0.45f, 0.48f, 1f);

        /// <summary>
        /// Rightmost stock mode button; the buttons are placed beside it and hidden with it, and if
        /// it is destroyed Update tears everything down so the next poll reinstalls.
        /// </summary>
        private RectTransform stockReference;
        private RectTransform toolRect;
        private GameObject toolObject;
        private Image background;
        private Button toolButton;
        private Texture2D ownedTexture;
        private RectTransform morphToolRect;
        private GameObject morphToolObject;
        private Image morphBackground;
        private Button morphToolButton;
        private Texture2D ownedMorphTexture;
        /// <summary>
        /// Unscaled time of the next TryInstallButton attempt.
        /// </summary>
        private float nextFindTime;
        private bool modeActive;
        /// <summary>
        /// When modeActive, true means morph mode and false means stretch mode.
        /// </summary>
        private bool faceMode;
        private ModulePartSculptor selectedModule;
        /// <summary>
        /// True exactly while the LockId control lock is set by this tool.
        /// </summary>
        private bool hasLock;
        /// <summary>
        /// Construction mode recorded right after activation; any later difference in Update ends
        /// the mode.
        /// </summary>
        private bool nativeModeKnown;
        private ConstructionMode nativeModeOnActivation;
        /// <summary>
        /// True only during the tool's own tools.SetMode call, so the stock listeners and Update
        /// ignore the mode change it causes.
        /// </summary>
        private bool switchingToPlace;
        /// <summary>
        /// Reason text shown in the morph help box; empty means nothing to show.
        /// </summary>
        private string faceStatus = "";
        /// <summary>
        /// Set on the first Cleanup and never reset, so the OnDisable and OnDestroy calls tear down
        /// only once.
        /// </summary>
        private bool disposing;

        /// <summary>
        /// Delegates are made before TryInstallButton can run from Update, which attaches them to
        /// stock controls.
        /// </summary>
        private void Start()
        {
            nativeClickHandler = OnNativeClick;
            nativeToggleHandler = OnNativeToggle;
        }

        private void Update()
        {
            // Leaving the editor or losing EditorLogic exits the mode so the control lock is not
            // left behind.
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null)
            {
                ExitStretchMode();
                return;
            }
            // A destroyed anchor or morph button means the stock UI changed; everything is torn
            // down so toolObject becomes null and the next poll reinstalls.
            if (toolObject != null && (stockReference == null || morphToolObject == null)) { ExitStretchMode(); RemoveNativeListeners(); DestroyToolButtons(); }
            if (toolObject == null && Time.unscaledTime >= nextFindTime)
            {
                nextFindTime = Time.unscaledTime + FindInterval;
                TryInstallButton();
            }

            // An undo or redo shortcut outside text fields exits the mode and hides both gizmos,
            // even when no mode was active, and skips click handling this frame.
            if (EditorUndoSupport.UndoRedoShortcutPressed() && !EditorLogic.fetch.AnyTextFieldHasFocus())
            {
                ExitStretchMode();
                ScaleGizmo.Hide();
                FaceMorphGizmo.Hide();
                return;
            }

            // While unlocked in a tool group, mode can change without touching
            // EditorLogic.editorLocked. Revalidate immediately so no stale
            // PickPlace lock survives when the player has selected another mode.
            if (!modeActive) return;
            // An active mode without its lock is reset through ExitStretchMode.
            if (!hasLock) { ExitStretchMode(); return; }
            if (nativeModeKnown && !switchingToPlace &&
                EditorLogic.fetch.EditorConstructionMode != nativeModeOnActivation)
            { ExitStretchMode(); return; }
            // Number keys 1 to 4 outside text fields end the mode.
            if (!EditorLogic.fetch.AnyTextFieldHasFocus() &&
                (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2) ||
                 Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Alpha4)))
            { ExitStretchMode(); return; }
            // Escape exits only when no gizmo drag is in progress; during a drag the key is left
            // alone but click handling still stops this frame.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (!ScaleGizmo.IsDragging && !FaceMorphGizmo.IsDragging) ExitStretchMode();
                return;
            }
            // M switches between stretch and morph: ToggleMode(!faceMode) with modeActive set
            // changes the gizmo in place and keeps the lock.
            if (!EditorLogic.fetch.AnyTextFieldHasFocus() &&
                !ScaleGizmo.IsDragging && !FaceMorphGizmo.IsDragging &&
                Input.GetKeyDown(KeyCode.M))
            {
                ChangeFaceMode();
                return;
            }

            // Only a fresh left press counts, and not when it lands on a gizmo handle or continues
            // a drag.
            if (!Input.GetMouseButtonDown(0) || ScaleGizmo.IsPointerOnHandleOrDragging() ||
                FaceMorphGizmo.IsPointerOnHandleOrDragging()) return;
            // Clicks over any UI element, including these buttons, do not pick parts.
            if (UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return;

            var mouse = Input.mousePosition;
            if (mouse.x < 0 || mouse.y < 0 || mouse.x >= Screen.width || mouse.y >= Screen.height) return;

            var picked = PickPart(mouse);
            if (picked == null) return;
            // The controls window is requested for the picked part even when it cannot take a
            // gizmo.
            ModulePartSculptor.RequestControlsWindowPart(picked);
            var module = picked.FindModuleImplementing<ModulePartSculptor>();
            var partName = picked.partInfo != null ? picked.partInfo.title : picked.name;
            // Without a module, or with one that refuses the scale gizmo, the selection is
            // cleared; only morph mode reports why, with the module's MorphSelectionFailure when a
            // module exists.
            if (module == null || !module.CanUseScaleGizmo)
            {
                ScaleGizmo.Hide();
                FaceMorphGizmo.Hide();
                selectedModule = null;
                if (faceMode)
                {
                    faceStatus = module == null
                        ? "Morph unavailable on " + partName + ": no PartSculptor module"
                        : "Morph unavailable on " + partName + ": " + module.MorphSelectionFailure;
                    RegisterToolbar.Log.Warning(faceStatus);
                    PartSculptorScreenMessages.Post(
                        picked, faceStatus, Settings.screenMessageTime,
                        ScreenMessageStyle.UPPER_LEFT, "EditorStretchTool.PickPart");
                }
                else faceStatus = "";
                return;
            }

            // A usable module becomes the selection and SelectGizmo shows the gizmo for the
            // current mode.
            selectedModule = module;
            faceStatus = "";
            SelectGizmo();
        }

        /// <summary>
        /// Runs after Update each frame: when the stock anchor is hidden the mode ends and both
        /// buttons hide; otherwise they are shown again and realigned so they follow stock layout
        /// or scale changes.
        /// </summary>
        private void LateUpdate()
        {
            if (toolObject != null && stockReference != null)
            {
                if (!stockReference.gameObject.activeInHierarchy) { ExitStretchMode(); toolObject.SetActive(false); if (morphToolObject != null) morphToolObject.SetActive(false); return; }
                if (!toolObject.activeSelf) toolObject.SetActive(true);
                if (morphToolObject != null && !morphToolObject.activeSelf) morphToolObject.SetActive(true);
                AlignNextToStockTools();
            }
        }

        /// <summary>
        /// Looks the lock value up by name; a name the enum lacks gives None, and AcquireLock then
        /// refuses to start a mode.
        /// </summary>
        private static ControlTypes EditorPickLock()
        {
            if (Enum.TryParse("EDITOR_PAD_PICK_PLACE", out ControlTypes value) &&
                Enum.IsDefined(typeof(ControlTypes), value))
                return value;
            return ControlTypes.None;
        }

        /// <summary>
        /// Idempotent: a second call while locked sets nothing new.
        /// </summary>
        private bool AcquireLock()
        {
            if (hasLock) return true;
            var pickLock = EditorPickLock();
            if (pickLock == ControlTypes.None)
            {
                RegisterToolbar.Log.Warning("Stretch tool could not locate an editor pickup lock.");
                return false;
            }
            InputLockManager.SetControlLock(pickLock, LockId);
            hasLock = true;
            return true;
        }

        private void ReleaseLock()
        {
            if (!hasLock) return;
            InputLockManager.RemoveControlLock(LockId);
            hasLock = false;
        }

        private void ToggleStretch() { ToggleMode(false); }
        private void ToggleMorph() { ToggleMode(true); }

        /// <summary>
        /// While active, the same button exits and the other button swaps gizmos for the current
        /// selection; while inactive it takes the lock, puts the editor into place mode and records
        /// the resulting mode.
        /// </summary>
        private void ToggleMode(bool morph)
        {
            if (modeActive)
            {
                if (faceMode == morph) { ExitStretchMode(); return; }
                faceMode = morph; faceStatus = "";
                ScaleGizmo.Hide(); FaceMorphGizmo.Hide(); SelectGizmo(); RefreshButtonColor();
                return;
            }
            if (!HighLogic.LoadedSceneIsEditor || !AcquireLock()) return;
            var tools = EditorLogic.fetch != null ? EditorLogic.fetch.toolsUI : null;
            if (tools != null)
            {
                ConstructionMode placeMode;
                // Tries the names Place and Placement ignoring case, then the first enum value
                // whose name contains place.
                bool foundMode = Enum.TryParse("Place", true, out placeMode) ||
                                 Enum.TryParse("Placement", true, out placeMode);
                if (!foundMode)
                {
                    foreach (ConstructionMode mode in Enum.GetValues(typeof(ConstructionMode)))
                        if (mode.ToString().IndexOf("place", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            placeMode = mode; foundMode = true; break;
                        }
                }
                if (foundMode) {
                    // The flag brackets SetMode so listeners it fires do not exit, and finally
                    // clears it even if SetMode throws.
                    switchingToPlace = true;
                    try { tools.SetMode(placeMode, true); } finally { switchingToPlace = false; }
                }
            }
            // Recorded after the switch, so Update compares against place mode, or against the
            // unchanged mode when no place value was found.
            nativeModeOnActivation = EditorLogic.fetch.EditorConstructionMode;
            nativeModeKnown = true;
            ScaleGizmo.Hide();
            FaceMorphGizmo.Hide();
            selectedModule = null;
            faceStatus = ""; faceMode = morph; modeActive = true;
            RefreshButtonColor();
        }

        private void ExitStretchMode()
        {
            // Nothing to undo when neither active nor locked, which keeps the per-frame calls from
            // Update cheap.
            if (!modeActive && !hasLock) return;
            modeActive = false; nativeModeKnown = false; ReleaseLock(); ScaleGizmo.Hide();
            FaceMorphGizmo.Hide(); selectedModule = null; faceStatus = ""; faceMode = false;
            RefreshButtonColor();
        }

        /// <summary>
        /// Both gizmos draw their own active overlay at the help rect; the status box appears only
        /// in morph mode with a message set.
        /// </summary>
        private void OnGUI()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;

            Rect helpRect = MorphHelpRect();
            FaceMorphGizmo.DrawActive(helpRect);
            ScaleGizmo.DrawActive(helpRect);
            if (modeActive && faceMode && !string.IsNullOrEmpty(faceStatus))
                FaceMorphGizmo.DrawHelpBox(helpRect, faceStatus);
        }

        /// <summary>
        /// Widens left, right and bottom with the four screen-space corners of a button; a null
        /// uiCamera suits overlay canvases, where world and screen coordinates match.
        /// </summary>
        private static void IncludeButtonBounds(
            RectTransform button, Camera uiCamera,
            ref float left, ref float right, ref float bottom)
        {
            if (button == null) return;
            var corners = new Vector3[4];
            button.GetWorldCorners(corners);
            for (int i = 0; i < corners.Length; i++)
            {
                var screen = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[i]);
                left = Mathf.Min(left, screen.x);
                right = Mathf.Max(right, screen.x);
                bottom = Mathf.Min(bottom, screen.y);
            }
        }

        // OnGUI uses GUI space (origin top-left, y down); Unity UI uses y-up.
        private Rect MorphHelpRect()
        {
            // Until the buttons are installed, a fixed rect near the top-left is used.
            if (stockToolRects.Count == 0 || toolRect == null || morphToolRect == null)
                return new Rect(12f, 222f, 200f, 0f);

            var canvas = toolRect.GetComponentInParent<Canvas>();
            Camera uiCamera = canvas != null &&
                canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
            float left = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float bottom = float.PositiveInfinity;
            foreach (var stock in stockToolRects)
                IncludeButtonBounds(stock, uiCamera, ref left, ref right, ref bottom);
            IncludeButtonBounds(toolRect, uiCamera, ref left, ref right, ref bottom);
            IncludeButtonBounds(morphToolRect, uiCamera, ref left, ref right, ref bottom);

            // Bounds stay infinite when no rect contributed a corner; in that case, or on NaN, the
            // fixed rect is used.
            if (float.IsInfinity(left) || float.IsInfinity(right) ||
                float.IsInfinity(bottom) || float.IsNaN(left) ||
                float.IsNaN(right) || float.IsNaN(bottom))
                return new Rect(12f, 222f, 200f, 0f);

            // Screen y grows upward, so the bottom edge is flipped: bottom 900 on a 1080-pixel
            // screen gives guiY 1080-900+4 = 184, four pixels below the row; width is clipped to
            // the screen and kept at least 1.
            float guiX = Mathf.Max(0f, left);
            float guiWidth = Mathf.Max(1f, Mathf.Min(Screen.width, right) - guiX);
            float guiY = Mathf.Max(0f, Screen.height - bottom + 4f);
            return new Rect(guiX, guiY, guiWidth, 0f);
        }

        private void ChangeFaceMode()
        {
            ToggleMode(!faceMode);
        }

        /// <summary>
        /// Morph mode shows FaceMorphGizmo and, if it did not take the module (IsFor false),
        /// builds, logs and posts a message with the module's FaceMorphFailure; stretch mode clears
        /// the message and shows ScaleGizmo.
        /// </summary>
        private void SelectGizmo()
        {
            if (selectedModule == null) return;
            if (faceMode)
            {
                ScaleGizmo.Hide();
                FaceMorphGizmo.Show(selectedModule);
                faceStatus = FaceMorphGizmo.IsFor(selectedModule)
                    ? "" : "Face morph unavailable on " +
                    (selectedModule.part.partInfo != null ? selectedModule.part.partInfo.title : selectedModule.part.name) +
                    ": " + selectedModule.FaceMorphFailure;
                if (!string.IsNullOrEmpty(faceStatus))
                {
                    RegisterToolbar.Log.Warning(faceStatus);
                    PartSculptorScreenMessages.Post(
                        selectedModule.part, faceStatus, Settings.screenMessageTime,
                        ScreenMessageStyle.UPPER_LEFT, "EditorStretchTool.SelectGizmo");
                }
            }
            else
            {
                faceStatus = "";
                FaceMorphGizmo.Hide();
                ScaleGizmo.Show(selectedModule);
            }
        }

        /// <summary>
        /// A stock mode click exits unless the tool caused it; toggles count only when they turn
        /// on.
        /// </summary>
        private void OnNativeClick() { if (!switchingToPlace) ExitStretchMode(); }
        private void OnNativeToggle(bool value) { if (value && !switchingToPlace) ExitStretchMode(); }

        /// <summary>
        /// Case-insensitive substring test used to score candidate groups as the stock mode
        /// buttons.
        /// </summary>
        private static bool IsModeName(string name)
        {
            string lower = name.ToLowerInvariant();
            return lower.Contains("place") || lower.Contains("offset") ||
                   lower.Contains("move") || lower.Contains("rotate") ||
                   lower.Contains("root") || lower.Contains("gizmo");
        }

        /// <summary>
        /// Selectables under the tools UI are grouped by parent and only groups of 4 to 6 are
        /// scored: +50 for exactly 4, +10 per mode-like child name, +10 for a mode-like parent
        /// name. E.g. 4 buttons with 3 matches under a matching parent score 90, beating 5
        /// all-matching children at 60; the strict comparison keeps the first of equal scores.
        /// </summary>
        private void TryInstallButton()
        {
            EditorToolsUI tools = EditorLogic.fetch != null ? EditorLogic.fetch.toolsUI : null;
            if (tools == null) return;
            var canvas = tools.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            Selectable[] candidates = tools.GetComponentsInChildren<Selectable>(true);
            var parents = new Dictionary<Transform, List<Selectable>>();
            foreach (Selectable c in candidates)
            {
                // Only UI controls with a parent can form a group.
                if (c == null || !(c.transform is RectTransform) || c.transform.parent == null) continue;
                List<Selectable> group;
                if (!parents.TryGetValue(c.transform.parent, out group)) parents[c.transform.parent] = group = new List<Selectable>();
                group.Add(c);
            }

            List<Selectable> modeGroup = null; int best = int.MinValue;
            foreach (var pair in parents)
            {
                List<Selectable> group = pair.Value;
                if (group.Count < 4 || group.Count > 6) continue;
                int score = 0;
                foreach (Selectable c in group) if (IsModeName(c.name)) score++;
                int value = (group.Count == 4 ? 50 : 0) + score * 10;
                if (IsModeName(pair.Key.name)) value += 10;
                if (value > best) { best = value; modeGroup = group; }
            }
            // With no scored group, exactly four distinct UIStateToggleButton buttons are accepted
            // as the mode group.
            if (modeGroup == null)
            {
                var states = tools.GetComponentsInChildren<KSP.UI.UIStateToggleButton>(true);
                var stateButtons = new List<Selectable>();
                foreach (var state in states)
                    if (state != null && state.Button != null &&
                        !stateButtons.Contains(state.Button))
                        stateButtons.Add(state.Button);
                if (stateButtons.Count == 4) modeGroup = stateButtons;
            }
            if (modeGroup == null) return;

            // Groups under one parent are ordered by sibling index, others by world x, so the last
            // entry is the anchor.
            bool sharedParent = true;
            for (int i = 1; i < modeGroup.Count; i++)
                if (modeGroup[i].transform.parent != modeGroup[0].transform.parent) sharedParent = false;
            if (sharedParent)
                modeGroup.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            else
                modeGroup.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            Selectable anchor = modeGroup[modeGroup.Count - 1];
            stockToolRects.Clear();
            foreach (Selectable stock in modeGroup)
            {
                RectTransform stockRect = stock.transform as RectTransform;
                if (stockRect != null) stockToolRects.Add(stockRect);
            }
            stockReference = anchor.transform as RectTransform;
            // Returning here leaves toolObject null, so the next poll tries again.
            if (stockReference == null) return;

            toolObject = new GameObject("PartSculptor Editor Tool", typeof(RectTransform), typeof(CanvasRenderer),
                                        typeof(Image), typeof(Button));
            // Parented to the canvas, not the stock group; its position comes only from
            // AlignNextToStockTools.
            toolObject.transform.SetParent(canvas.transform, false);
            toolRect = toolObject.GetComponent<RectTransform>();
            // Centred anchors and pivot make the assigned position the button's centre.
            toolRect.anchorMin = toolRect.anchorMax = new Vector2(0.5f, 0.5f);
            toolRect.pivot = new Vector2(0.5f, 0.5f);
            toolRect.sizeDelta = new Vector2(ToolButtonSize, ToolButtonSize);
            background = toolObject.GetComponent<Image>();
            // Borrows the stock button's sprite so the tool matches it; its type is copied only
            // with a sprite, otherwise Simple.
            Image stockImage = anchor.GetComponent<Image>();
            background.sprite = stockImage != null ? stockImage.sprite : null;
            background.type = stockImage != null && stockImage.sprite != null ? stockImage.type : Image.Type.Simple;
            background.color = EditorToolGrey;
            toolButton = toolObject.GetComponent<Button>(); toolButton.targetGraphic = background;
            toolButton.onClick.AddListener(ToggleStretch);
            // The tint multiplies the background colour, so a white normal tint leaves the grey or
            // active colour visible.
            var colors = toolButton.colors; colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.78f, 0.92f, 1f); colors.pressedColor = new Color(0.45f, 0.8f, 1f);
            toolButton.colors = colors;

            // The icon fills the button and ignores raycasts so clicks reach the button image.
            var icon = new GameObject("Stretch icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            icon.transform.SetParent(toolRect, false);
            var iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one; iconRect.offsetMin = Vector2.zero; iconRect.offsetMax = Vector2.zero;
            var rawIcon = icon.GetComponent<RawImage>(); rawIcon.raycastTarget = false;
            Texture2D loadedTexture = null;
            // A missing or unreadable icon file leaves the button a plain green tile; the texture
            // is kept in ownedTexture even if loading fails, so DestroyToolButtons frees it.
            try
            {
                string iconPath = Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/PartSculptor/PluginData/Icons/inspector_38_gizmo.png");
                if (File.Exists(iconPath))
                {
                    ownedTexture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (ImageConversion.LoadImage(
                        ownedTexture, File.ReadAllBytes(iconPath))) loadedTexture = ownedTexture;
                }
            }
            catch (Exception ex) { RegisterToolbar.Log.Warning("Cannot load Stretch tool icon: " + ex.Message); }
            if (loadedTexture != null) { rawIcon.texture = loadedTexture; rawIcon.color = Color.white; }
            else rawIcon.color = new Color(0.2f, 0.95f, 0.5f);

            // The morph button repeats the stretch setup, reusing its sprite, with its own icon
            // and blue tints.
            morphToolObject = new GameObject("PartSculptor Morph Editor Tool", typeof(RectTransform), typeof(CanvasRenderer),
                                             typeof(Image), typeof(Button));
            morphToolObject.transform.SetParent(canvas.transform, false);
            morphToolRect = morphToolObject.GetComponent<RectTransform>();
            morphToolRect.anchorMin = morphToolRect.anchorMax = new Vector2(0.5f, 0.5f);
            morphToolRect.pivot = new Vector2(0.5f, 0.5f);
            morphToolRect.sizeDelta = new Vector2(ToolButtonSize, ToolButtonSize);
            morphBackground = morphToolObject.GetComponent<Image>();
            morphBackground.sprite = background.sprite;
            morphBackground.type = background.type;
            morphBackground.color = EditorToolGrey;
            morphToolButton = morphToolObject.GetComponent<Button>();
            morphToolButton.targetGraphic = morphBackground; morphToolButton.onClick.AddListener(ToggleMorph);
            var morphColors = morphToolButton.colors; morphColors.normalColor = Color.white;
            morphColors.highlightedColor = new Color(0.7f, 0.92f, 1f);
            morphColors.pressedColor = new Color(0.3f, 0.7f, 1f);
            morphToolButton.colors = morphColors;

            var morphIcon = new GameObject("Morph icon",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            morphIcon.transform.SetParent(morphToolRect, false);
            var morphIconRect = morphIcon.GetComponent<RectTransform>();
            morphIconRect.anchorMin = Vector2.zero;
            morphIconRect.anchorMax = Vector2.one;
            morphIconRect.offsetMin = Vector2.zero;
            morphIconRect.offsetMax = Vector2.zero;
            var morphRawIcon = morphIcon.GetComponent<RawImage>();
            morphRawIcon.raycastTarget = false;
            Texture2D morphTexture = null;
            try
            {
                string morphIconPath = Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/PartSculptor/PluginData/Icons/morph_38.png");
                if (File.Exists(morphIconPath))
                {
                    ownedMorphTexture = new Texture2D(
                        2, 2, TextureFormat.ARGB32, false);
                    if (ImageConversion.LoadImage(
                        ownedMorphTexture, File.ReadAllBytes(morphIconPath)))
                        morphTexture = ownedMorphTexture;
                }
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("Cannot load Morph tool icon: " + ex.Message);
            }
            if (morphTexture != null)
            {
                morphRawIcon.texture = morphTexture;
                morphRawIcon.color = Color.white;
            }
            else morphRawIcon.color = new Color(0.12f, 0.85f, 1f);

            // Each stock mode control gets the exit handler: a UIStateToggleButton on it or a
            // parent through onClick and onTrue, plain Buttons and Toggles directly; each is
            // recorded for removal.
            foreach (var stock in modeGroup)
            {
                var stateButton = stock.GetComponent<KSP.UI.UIStateToggleButton>();
                if (stateButton == null) stateButton = stock.GetComponentInParent<KSP.UI.UIStateToggleButton>();
                if (stateButton != null)
                {
                    if (stateButton.onClick != null) stateButton.onClick.AddListener(nativeClickHandler);
                    if (stateButton.onTrue != null) stateButton.onTrue.AddListener(nativeClickHandler);
                    nativeStateButtons.Add(stateButton);
                }
                var b = stock as Button; if (b != null) { b.onClick.AddListener(nativeClickHandler); stockButtons.Add(b); }
                var t = stock as Toggle; if (t != null) { t.onValueChanged.AddListener(nativeToggleHandler); stockToggles.Add(t); }
            }
            AlignNextToStockTools();
            RefreshButtonColor();
        }

        /// <summary>
        /// GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so right and up
        /// are the stock button's world axes. The stretch button centre sits half a width past the
        /// midpoint of its right edge, and the morph button one width plus a gap further. E.g. a
        /// stock rect 40 wide spanning 80 world units gives width 56 and gap 6: centres at 28 and
        /// 90 past the edge.
        /// </summary>
        private void AlignNextToStockTools()
        {
            if (stockReference == null || toolRect == null) return;
            var corners = new Vector3[4]; stockReference.GetWorldCorners(corners);
            Vector3 right = corners[3] - corners[0];
            float rightMagnitude = right.magnitude; if (rightMagnitude < 0.0001f) return;
            Vector3 up = corners[1] - corners[0];
            float sourceUpMagnitude = up.magnitude;
            Vector3 center = (corners[2] + corners[3]) * 0.5f;
            float sourceWidth = Mathf.Max(0.0001f, stockReference.rect.width);
            float sourceHeight = Mathf.Max(0.0001f, stockReference.rect.height);
            float worldWidth = rightMagnitude * (ToolButtonSize / sourceWidth);
            float worldHeight = sourceUpMagnitude * (ToolButtonSize / sourceHeight);
            float gap = rightMagnitude * (IconGap / sourceWidth);
            toolRect.position = center + right.normalized * (worldWidth * .5f);
            toolRect.rotation = stockReference.rotation;
            if (morphToolRect != null)
            {
                morphToolRect.position = toolRect.position +
                    right.normalized * (worldWidth + gap);
                morphToolRect.rotation = stockReference.rotation;
            }

            // World sizes become parent-local sizes by dividing by the parent's axis scale; a
            // near-zero scale skips resizing.
            Transform parent = toolRect.parent;
            float parentXScale = parent.TransformVector(Vector3.right).magnitude;
            float parentYScale = parent.TransformVector(Vector3.up).magnitude;
            if (parentXScale > 0.00001f && parentYScale > 0.00001f)
            {
                toolRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, worldWidth / parentXScale);
                toolRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, worldHeight / parentYScale);
            }
            if (morphToolRect != null && morphToolRect.parent != null)
            {
                Transform morphParent = morphToolRect.parent;
                float morphParentXScale = morphParent.TransformVector(Vector3.right).magnitude;
                float morphParentYScale = morphParent.TransformVector(Vector3.up).magnitude;
                if (morphParentXScale > 0.00001f && morphParentYScale > 0.00001f)
                {
                    morphToolRect.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Horizontal,
                        worldWidth / morphParentXScale);
                    morphToolRect.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Vertical,
                        worldHeight / morphParentYScale);
                }
            }
        }

        /// <summary>
        /// Green marks active stretch mode, blue active morph mode; otherwise both stay grey.
        /// </summary>
        private void RefreshButtonColor()
        {
            if (background != null) background.color = modeActive && !faceMode ?
                new Color(0.35f, 0.82f, 0.45f) : EditorToolGrey;
            if (morphBackground != null) morphBackground.color = modeActive && faceMode ?
                new Color(0.12f, 0.78f, 0.95f) : EditorToolGrey;
        }

        /// <summary>
        /// Casts a 5000-unit ray through the mouse; RaycastAll returns hits unordered, so they are
        /// sorted and the nearest collider under a part listed in the current ship's parts wins.
        /// </summary>
        private static Part PickPart(Vector3 mouse)
        {
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return null;
            Camera camera = EditorLogic.fetch.editorCamera; if (camera == null) camera = Camera.main;
            if (camera == null) return null;
            RaycastHit[] hits = Physics.RaycastAll(camera.ScreenPointToRay(mouse), 5000f);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                Part part = hit.collider.GetComponentInParent<Part>();
                if (part != null && EditorLogic.fetch.ship.parts.Contains(part)) return part;
            }
            return null;
        }

        /// <summary>
        /// Both hooks funnel into Cleanup, which the disposing flag limits to one run.
        /// </summary>
        private void OnDisable(){Cleanup();}
        private void OnDestroy(){Cleanup();}
        /// <summary>
        /// Detaches the exit handlers from every recorded stock control and empties the lists, so a
        /// reinstall does not attach them twice.
        /// </summary>
        private void RemoveNativeListeners()
        {
            foreach (var stateButton in nativeStateButtons)
                if (stateButton != null)
                {
                    if (stateButton.onClick != null)
                        stateButton.onClick.RemoveListener(nativeClickHandler);
                    if (stateButton.onTrue != null)
                        stateButton.onTrue.RemoveListener(nativeClickHandler);
                }
            nativeStateButtons.Clear();
            foreach (var b in stockButtons) if (b != null) b.onClick.RemoveListener(nativeClickHandler);
            foreach (var t in stockToggles) if (t != null) t.onValueChanged.RemoveListener(nativeToggleHandler);
            stockButtons.Clear(); stockToggles.Clear();
        }
        /// <summary>
        /// Destroys both buttons, their icon children with them, and both textures, then clears
        /// every reference so Update treats the tool as not installed.
        /// </summary>
        private void DestroyToolButtons()
        {
            if (toolObject != null) UnityEngine.Object.Destroy(toolObject);
            if (morphToolObject != null) UnityEngine.Object.Destroy(morphToolObject);
            if (ownedTexture != null) UnityEngine.Object.Destroy(ownedTexture);
            if (ownedMorphTexture != null) UnityEngine.Object.Destroy(ownedMorphTexture);
            toolObject = null; morphToolObject = null; toolRect = null;
            morphToolRect = null;
            toolButton = null; morphToolButton = null; background = null;
            morphBackground = null; stockReference = null; stockToolRects.Clear();
            ownedTexture = null; ownedMorphTexture = null;
        }
        private void Cleanup()
        {
            if (disposing) return; disposing = true;
            ExitStretchMode(); RemoveNativeListeners(); DestroyToolButtons();
        }
    }
}
