/*
 * Shows a three-axis stretch gizmo for one ModulePartSculptor part in the editor and turns mouse
 * drags into per-axis scale changes. A single static instance lives in active; Show, Toggle and
 * Hide replace or dispose it, and UpdateFor runs its Update only for the owning module. Each
 * Update first rebuilds geometry: it places handles outside the part's renderer bounds, picks a
 * camera that sees the part, and projects each handle to screen space together with a
 * pixels-per-unit-scale factor. It then either continues a drag, writing scale through the module,
 * or finds the hovered handle and takes an input lock. DrawActive paints the IMGUI overlay, labels
 * and help text from values stored by Update.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PartSculptor
{
    /// <summary>
    /// Interactive stretch gizmo for the currently selected PartSculptor part. Dragging an axis
    /// handle edits that part's persistent XYZ scale.
    /// </summary>
    internal sealed class ScaleGizmo
    {
        /// <summary>
        /// The pointer must be within 19 pixels of a handle's projected centre to hover it.
        /// Comparisons use the squared value, 361.
        /// </summary>
        private const float HitRadiusPixels = 19f;
        /// <summary>
        /// Name of the single input lock that this gizmo sets and removes.
        /// </summary>
        private const string LockName = "PartSculptor_EditorGizmo";

        /// <summary>
        /// Red, green and blue for X, Y and Z, shared by the line materials, the handle cubes and
        /// the IMGUI overlay.
        /// </summary>
        private static readonly Color[] Colors =
        {
            new Color(1f, 0.3f, 0.25f, 1f),
            new Color(0.27f, 1f, 0.4f, 1f),
            new Color(0.35f, 0.65f, 1f, 1f)
        };

        // Unit-axis directions in the selected part's own local frame. The world handle direction is
        // recomputed every frame, so it tracks the part as it is attached, detached, or rotated.
        private static readonly Vector3[] LocalDirections =
        {
            Vector3.right,
            Vector3.up,
            Vector3.forward
        };

        /// <summary>
        /// The one gizmo currently shown, or null. Every static entry point goes through it.
        /// </summary>
        private static ScaleGizmo active;

        private readonly ModulePartSculptor module;
        /// <summary>
        /// Parent of all line and handle objects, so destroying it removes them together.
        /// </summary>
        private readonly GameObject root;
        private readonly LineRenderer[] lines;
        private readonly Transform[] handles;
        /// <summary>
        /// Created per gizmo and destroyed explicitly in Dispose, because destroying GameObjects
        /// does not destroy materials made with new.
        /// </summary>
        private readonly Material[] materials;
        private readonly Vector3[] worldHandles = new Vector3[3];
        /// <summary>
        /// Screen position of the bounds centre, in the bottom-left-origin pixels returned by
        /// WorldToScreenPoint.
        /// </summary>
        private Vector2 screenCenter;
        private bool centerVisible;

        // Per-frame projection of each handle. A handle whose projected axis is nearly zero length
        // (its local axis points straight at the camera) is hidden.
        private readonly Vector2[] screenHandles = new Vector2[3];
        private readonly Vector2[] screenDirections = new Vector2[3];
        private readonly bool[] handleVisible = new bool[3];

        private Camera editorCamera;
        /// <summary>
        /// Axis indices 0 to 2 stand for X, Y and Z; -1 means nothing is hovered or no drag is in
        /// progress.
        /// </summary>
        private int hoveredAxis = -1;
        private int draggingAxis = -1;
        private bool inputLocked;
        /// <summary>
        /// Pointer offset from the handle centre at mouse-down. It is subtracted during the drag so
        /// the handle does not jump to the cursor.
        /// </summary>
        private Vector2 dragClickOffset;
        // Screen pixels per whole unit of scale on each axis, recomputed every frame;
        // 0 for an axis that could not be projected (handle behind the camera).
        private readonly float[] pixelsPerUnitScale = new float[3];
        /// <summary>
        /// Scale at mouse-down. It is the drag's start value and is restored when the drag is
        /// cancelled.
        /// </summary>
        private Vector3 dragStartScale;
        /// <summary>
        /// Last value passed to SetGizmoAxis. It starts at the start scale, so tiny movements apply
        /// nothing.
        /// </summary>
        private float lastAppliedScale;
        /// <summary>
        /// Ensures one undo backup per drag, taken on the first change that is actually applied.
        /// </summary>
        private bool undoCheckpointTaken;
        private bool disposed;

        internal static bool IsDragging => active != null && active.draggingAxis >= 0;

        /// <summary>
        /// True while the cursor is over one of the gizmo's visible handles or while a drag is in progress.
        /// </summary>
        internal static bool IsPointerOnHandleOrDragging()
        {
            // Answers from the screen positions and visibility stored by the last Update.
            if (active == null || active.disposed)
                return false;
            if (active.draggingAxis >= 0)
                return true;

            Vector3 m = Input.mousePosition;
            Vector2 mouse = new Vector2(m.x, m.y);
            for (int i = 0; i < 3; i++)
            {
                if (active.handleVisible[i] &&
                    (mouse - active.screenHandles[i]).sqrMagnitude <= HitRadiusPixels * HitRadiusPixels)
                    return true;
            }
            return false;
        }

        internal static void Show(ModulePartSculptor module)
        {
            // Showing for the module that already owns the gizmo does nothing. Any other gizmo is
            // disposed before a new one is made.
            if (IsFor(module))
                return;
            Hide();
            // A module that cannot use the gizmo is left with none shown after the Hide.
            if (module != null && module.CanUseScaleGizmo)
            {
                active = new ScaleGizmo(module);
                module.UpdateGizmoPAWLabel();
            }
        }

        internal static bool IsFor(ModulePartSculptor module) => active != null && active.module == module && !active.disposed;

        internal static void Toggle(ModulePartSculptor module)
        {
            // Behaves like Show, except that calling it for the current owner hides the gizmo.
            if (IsFor(module)) Hide();
            else { Hide(); if (module != null && module.CanUseScaleGizmo) { active = new ScaleGizmo(module); module.UpdateGizmoPAWLabel(); } }
        }

        internal static void HideFor(ModulePartSculptor module)
        {
            if (IsFor(module))
                Hide();
        }

        internal static void Hide()
        {
            if (active == null)
                return;
            // active is cleared before Dispose and the label update, so any static query made
            // during them reports no gizmo.
            ScaleGizmo g = active;
            active = null;
            g.Dispose();
            if (g.module != null) g.module.UpdateGizmoPAWLabel();
        }

        internal static void UpdateFor(ModulePartSculptor module)
        {
            if (IsFor(module))
                active.Update();
        }

        internal static void DrawActive(Rect helpRect)
        {
            if (active != null && !active.disposed)
                active.DrawLabels(helpRect);
        }

        private ScaleGizmo(ModulePartSculptor selected)
        {
            module = selected;
            root = new GameObject("PartSculptor Editor Gizmo");
            root.hideFlags = HideFlags.DontSave;

            // Falls back through three built-in shaders, because Shader.Find returns null for a
            // missing one.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Diffuse");
            lines = new LineRenderer[3];
            handles = new Transform[3];
            materials = new Material[3];
            for (int i = 0; i < 3; i++)
            {
                // Indexing the string yields the axis letter X, Y or Z.
                GameObject child = new GameObject(string.Concat("PartSculptor axis ", "XYZ"[i]));
                child.transform.SetParent(root.transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = 0.045f;
                line.endWidth = 0.045f;
                line.startColor = Colors[i];
                line.endColor = Colors[i];
                materials[i] = new Material(shader);
                materials[i].color = Colors[i];
                line.material = materials[i];
                lines[i] = line;

                GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                handle.name = string.Concat("PartSculptor ", "XYZ"[i], " handle");
                handle.transform.SetParent(root.transform, false);
                Collider collider = handle.GetComponent<Collider>();
                // The cube's collider is disabled at once and then destroyed, so the handle takes
                // no part in physics or raycasts. Hovering is detected in screen space instead.
                if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
                Renderer r = handle.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = materials[i];
                handles[i] = handle.transform;
            }
        }

        // True when the camera is active and the point projects in front of it, within a margin
        // around its viewport.
        private static bool CameraSees(Camera camera, Vector3 point)
        {
            if (camera == null || !camera.isActiveAndEnabled)
                return false;
            Vector3 viewport = camera.WorldToViewportPoint(point);
            // Viewport z is the distance in front of the camera. x and y may reach half a viewport
            // past each edge, so a part slightly off screen still counts as seen.
            return viewport.z > 0.01f &&
                   viewport.x > -0.5f && viewport.x < 1.5f &&
                   viewport.y > -0.5f && viewport.y < 1.5f;
        }

        /// <summary>
        /// Prefers last rebuild's camera, then Camera.main, then the first other camera that sees
        /// the point, renders the part's layer and has no "UI" in its name. Returns null if none
        /// qualifies.
        /// </summary>
        private Camera FindCamera(Vector3 point)
        {
            int layerMask = 1 << module.part.gameObject.layer;
            if (CameraSees(editorCamera, point) && (editorCamera.cullingMask & layerMask) != 0)
                return editorCamera;
            Camera main = Camera.main;
            if (CameraSees(main, point) && (main.cullingMask & layerMask) != 0)
                return main;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (!CameraSees(candidate, point) || (candidate.cullingMask & layerMask) == 0)
                    continue;
                if (candidate.name.IndexOf("UI", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                return candidate;
            }
            return null;
        }

        private void UpdateGeometry()
        {
            Part part = module.part;
            Transform t = part.transform;
            Vector3 center = t.position;
            // Default half-size of 0.35 per axis, used when the model child has no enabled
            // renderers.
            Vector3 extents = Vector3.one * 0.35f;
            bool foundBounds = false;
            Transform model = t.Find("model");
            if (model != null)
            {
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers and particle systems are left out so effects do not
                    // inflate the box.
                    if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer)
                        continue;
                    if (!foundBounds)
                    {
                        center = renderer.bounds.center;
                        extents = renderer.bounds.extents;
                        foundBounds = true;
                    }
                    else
                    {
                        // Merges each further renderer's world AABB into the running box.
                        Bounds bounds = new Bounds(center, extents * 2f);
                        bounds.Encapsulate(renderer.bounds);
                        center = bounds.center;
                        extents = bounds.extents;
                    }
                }
            }

            // The camera is chosen again on every rebuild, so switching views keeps the
            // projections current.
            editorCamera = FindCamera(center);
            Vector3 screenCenterPoint = editorCamera != null ? editorCamera.WorldToScreenPoint(center) : Vector3.zero;
            screenCenter = new Vector2(screenCenterPoint.x, screenCenterPoint.y);
            centerVisible = editorCamera != null && screenCenterPoint.z > 0f;
            float distance = editorCamera != null ? Vector3.Distance(editorCamera.transform.position, center) : 5f;
            // Example: at distance 10 the handle is 0.18 and the gap is max(0.36, 0.25) * 3 =
            // 1.08. At distance 3 the size clamps to 0.1 and the gap reaches its floor of 0.75.
            float handleSize = Mathf.Clamp(distance * 0.018f, 0.1f, 0.55f);
            float gap = Mathf.Max(handleSize * 2f, 0.1f * 2.5f) * 3f;

            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 direction = t.TransformDirection(LocalDirections[axis]).normalized;
                // Half-width of the world box along the axis. For an axis aligned with world X
                // this is extents.x; a diagonal axis mixes all three.
                float halfExtent = Mathf.Abs(direction.x) * extents.x +
                                   Mathf.Abs(direction.y) * extents.y +
                                   Mathf.Abs(direction.z) * extents.z;
                // Handles sit beyond the box surface by the gap, so they clear the part's
                // geometry.
                Vector3 end = center + direction * (halfExtent + gap);
                worldHandles[axis] = end;
                lines[axis].SetPosition(0, center);
                lines[axis].SetPosition(1, end);
                handles[axis].position = end;
                handles[axis].rotation = t.rotation;
                handles[axis].localScale = Vector3.one * handleSize * (draggingAxis == axis || hoveredAxis == axis ? 1.35f : 1f);

                Vector3 screenEndPoint = editorCamera != null ? editorCamera.WorldToScreenPoint(end) : Vector3.zero;
                Vector2 screenEnd = new Vector2(screenEndPoint.x, screenEndPoint.y);
                Vector2 projected = screenEnd - screenCenter;
                // A handle is shown only when it and the centre lie in front of the camera and its
                // projected arm is at least 4 pixels long (16 squared).
                handleVisible[axis] = editorCamera != null && screenEndPoint.z > 0f && centerVisible &&
                                      projected.sqrMagnitude >= 16f;
                screenHandles[axis] = screenEnd;
                // Hidden handles get a placeholder direction so the dot products below stay
                // finite.
                screenDirections[axis] = handleVisible[axis] ? projected.normalized : Vector2.up;
                float currentAxisScale = axis == 0 ? module.GizmoScale.x : axis == 1 ? module.GizmoScale.y : module.GizmoScale.z;
                const float referenceGrow = 0.02f;
                // The half-extent divided by the current axis scale (floored at 0.05) estimates
                // half-extent per unit of scale. Times 0.02, it gives how far the surface would
                // move for a scale step of 0.02.
                float halfWorldLength = halfExtent / Mathf.Max(currentAxisScale, 0.05f) * referenceGrow;
                Vector3 screenScaledEndPoint = editorCamera != null ? editorCamera.WorldToScreenPoint(end + direction * halfWorldLength) : Vector3.zero;
                float pixelDelta = Vector2.Dot(new Vector2(screenScaledEndPoint.x - screenEndPoint.x, screenScaledEndPoint.y - screenEndPoint.y), screenDirections[axis]);
                // Example: halfExtent 1 at scale 2 gives 0.01 world units. If that moves the
                // projected handle 1.5 pixels outward, the factor is 1.5 / 0.02 = 75, floored at
                // 12. Zero marks an axis that cannot be dragged this frame.
                pixelsPerUnitScale[axis] = handleVisible[axis] && screenScaledEndPoint.z > 0f ? Mathf.Max(12f, pixelDelta / referenceGrow) : 0f;
                lines[axis].enabled = handleVisible[axis];
                handles[axis].gameObject.SetActive(handleVisible[axis]);
            }
        }

        private static ControlTypes EditorPickLock()
        {
            // The lock member is looked up by name: EDITOR_PAD_PICK_PLACE first, then EDITOR_LOCK,
            // and None when neither parses to a defined value.
            if (Enum.TryParse("EDITOR_PAD_PICK_PLACE", out ControlTypes value) &&
                Enum.IsDefined(typeof(ControlTypes), value))
                return value;
            if (Enum.TryParse("EDITOR_LOCK", out value) && Enum.IsDefined(typeof(ControlTypes), value))
                return value;
            return ControlTypes.None;
        }

        private void LockInput(bool wanted)
        {
            if (wanted == inputLocked)
                return;
            if (wanted)
            {
                ControlTypes pickLock = EditorPickLock();
                // With no usable lock type, inputLocked stays false, and Update then never starts
                // a drag.
                if (pickLock == ControlTypes.None)
                    return;
                InputLockManager.SetControlLock(pickLock, LockName);
                inputLocked = true;
            }
            else
            {
                InputLockManager.RemoveControlLock(LockName);
                inputLocked = false;
            }
        }

        private void Update()
        {
            // The gizmo hides itself once it leaves the editor, once its module can no longer use
            // it, or when the part is gone.
            if (disposed || !HighLogic.LoadedSceneIsEditor || !module.CanUseScaleGizmo || module.part == null)
            {
                Hide();
                return;
            }

            UpdateGeometry();
            Vector3 m = Input.mousePosition;
            Vector2 mouse = new Vector2(m.x, m.y);
            // True while the pointer is over a UI element. Hovering is suppressed then.
            bool ui = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            if (draggingAxis >= 0)
            {
                // Keeps the lock held for the whole drag. LockInput returns at once when the lock
                // is already set.
                LockInput(true);
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
                {
                    // Cancelling restores the scale from mouse-down. An undo backup already taken
                    // stays recorded.
                    module.SetGizmoScale(dragStartScale);
                    draggingAxis = -1;
                    hoveredAxis = -1;
                    LockInput(false);
                    return;
                }
                // Releasing the left button ends the drag and keeps the last applied scale.
                if (!Input.GetMouseButton(0))
                {
                    draggingAxis = -1;
                    LockInput(false);
                    return;
                }
                // While the dragged handle cannot be projected, the drag stays live but changes
                // nothing.
                if (!handleVisible[draggingAxis] || pixelsPerUnitScale[draggingAxis] <= 0f)
                    return;

                // Screen-space drag, preserving where the handle was grabbed so it
                // does not jump: movement along the handle's outward screen
                // direction grows the axis, measured in screen pixels.
                Vector2 pointer = mouse - dragClickOffset;
                Vector2 pixelDelta = pointer - screenHandles[draggingAxis];
                // Only motion along the handle's screen direction counts; sideways motion projects
                // to zero.
                double pixelsAlongAxis = Vector2.Dot(pixelDelta, screenDirections[draggingAxis]);

                bool snap = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Alt locks proportions; Ctrl (without Alt) locks X/Z together.
                bool proportional = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                bool centralHorizontal = !proportional && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                double start = draggingAxis == 0 ? dragStartScale.x : draggingAxis == 1 ? dragStartScale.y : dragStartScale.z;
                Vector3 liveScale = module.GizmoScale;
                double current = draggingAxis == 0 ? liveScale.x : draggingAxis == 1 ? liveScale.y : liveScale.z;
                // The new value is computed from the start and live scales, the pixel offset and
                // this frame's pixels per unit. It is bounded by Settings.MinScale and MaxScale,
                // with a 0.05 snap step when Shift is held.
                float applied = (float)ScaleMath.GizmoFollowValue(
                    start,
                    current,
                    pixelsAlongAxis,
                    pixelsPerUnitScale[draggingAxis],
                    Settings.MinScale,
                    Settings.MaxScale,
                    snap ? 0.05 : 0.0);
                // Changes under 0.0025 are dropped, so jitter neither writes a scale nor triggers
                // the undo backup.
                if (Mathf.Abs(applied - lastAppliedScale) < 0.0025f)
                    return;
                if (!undoCheckpointTaken)
                {
                    undoCheckpointTaken = true;
                    EditorUndoSupport.RecordBeforeChange();
                }
                lastAppliedScale = applied;
                // SetGizmoAxis receives the lock flags so it can change linked axes. Geometry is
                // rebuilt at once so the handles match the new size this frame.
                module.SetGizmoAxis(draggingAxis, applied, proportional, centralHorizontal);
                UpdateGeometry();
                return;
            }

            // Hover is recomputed on every frame without a drag, and only when the pointer is
            // inside the window and not over UI.
            hoveredAxis = -1;
            if (!ui && m.x >= 0f && m.y >= 0f && m.x < Screen.width && m.y < Screen.height)
            {
                float best = HitRadiusPixels * HitRadiusPixels;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Score only handles that projected validly this frame; a handle behind the
                    // camera or pointed at the camera must not win the hover by accident.
                    float distance = (screenHandles[axis] - mouse).sqrMagnitude;
                    // best starts at the hit radius squared and shrinks with each closer hit, so
                    // the nearest handle within 19 pixels wins.
                    if (!handleVisible[axis] || distance > best)
                        continue;
                    best = distance;
                    hoveredAxis = axis;
                }
            }

            LockInput(hoveredAxis >= 0);
            // A drag starts only on a left-button press while the input lock is actually held.
            if (hoveredAxis >= 0 && Input.GetMouseButtonDown(0) && inputLocked)
            {
                draggingAxis = hoveredAxis;
                undoCheckpointTaken = false;
                dragStartScale = module.GizmoScale;
                dragClickOffset = mouse - screenHandles[draggingAxis];
                // These start values are what cancelling restores and what the follow calculation
                // measures from.
                lastAppliedScale = draggingAxis == 0 ? dragStartScale.x : draggingAxis == 1 ? dragStartScale.y : dragStartScale.z;
            }
        }

        /// <summary>
        /// Draws a 4-pixel-thick line as a white texture rotated about its midpoint, then restores
        /// GUI.matrix and GUI.color. Segments under half a pixel are skipped.
        /// </summary>
        private static void DrawForegroundLine(Vector2 from, Vector2 to, Color color)
        {
            Vector2 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.5f)
                return;
            Vector2 center = (from + to) * 0.5f;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, center);
            GUI.color = color;
            GUI.DrawTexture(new Rect(center.x - length * 0.5f, center.y - 2f, length, 4f), Texture2D.whiteTexture);
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        private void DrawLabels(Rect helpRect)
        {
            if (disposed || !HighLogic.LoadedSceneIsEditor)
                return;
            // Without a camera there are no valid projections, so only an explanatory help box is
            // drawn.
            if (editorCamera == null)
            {
                FaceMorphGizmo.DrawHelpBox(helpRect, "Stretch gizmo: no editor camera can see the selected part");
                return;
            }

            // Foreground overlay of colored axis lines and square handles, drawn on repaint.
            if (Event.current.type == EventType.Repaint)
            {
                // Textures are drawn only on repaint events, while the labels below are issued for
                // every IMGUI event.
                for (int axis = 0; axis < 3; axis++)
                {
                    if (!handleVisible[axis])
                        continue;
                    // Screen positions have a bottom-left origin and IMGUI uses top-left, so y is
                    // flipped.
                    Vector2 end = new Vector2(screenHandles[axis].x, Screen.height - screenHandles[axis].y);
                    if (centerVisible)
                    {
                        Vector2 center = new Vector2(screenCenter.x, Screen.height - screenCenter.y);
                        DrawForegroundLine(center, end, Colors[axis]);
                    }
                    float handleRadiusPixels = hoveredAxis == axis || draggingAxis == axis ? 11f : 8f;
                    Color previous = GUI.color;
                    GUI.color = Color.black;
                    // A black square 2 pixels larger on each side outlines each handle. Hovered or
                    // dragged handles grow from 8 to 11 pixels half-size.
                    GUI.DrawTexture(new Rect(end.x - handleRadiusPixels - 2f, end.y - handleRadiusPixels - 2f, handleRadiusPixels * 2f + 4f, handleRadiusPixels * 2f + 4f), Texture2D.whiteTexture);
                    GUI.color = Colors[axis];
                    GUI.DrawTexture(new Rect(end.x - handleRadiusPixels, end.y - handleRadiusPixels, handleRadiusPixels * 2f, handleRadiusPixels * 2f), Texture2D.whiteTexture);
                    GUI.color = previous;
                }
            }

            Vector3 current = module.GizmoScale;
            for (int axis = 0; axis < 3; axis++)
            {
                if (!handleVisible[axis])
                    continue;
                Vector2 point = screenHandles[axis];
                float y = Screen.height - point.y;
                float value = axis == 0 ? current.x : axis == 1 ? current.y : current.z;
                Rect label = new Rect(point.x + 12f, y - 16f, 100f, 24f);
                // Each visible handle gets a label with the live scale, shown to at most three
                // decimals.
                GUI.Label(label, string.Concat("XYZ"[axis], ": ", value.ToString("0.###")), GUI.skin.box);
            }

            // When idle, the full key help fills helpRect. During a drag, a short hint follows the
            // cursor instead.
            if (draggingAxis < 0)
                FaceMorphGizmo.DrawHelpBox(helpRect, "Stretch gizmo:\n  Red = X, Green = Y, Blue = Z\n  Shift = snap (0.05)\n  Alt = lock proportions (X/Y/Z)\n  Shift+Alt = proportions + snap\n  Ctrl = lock X/Z (Y independent)\n  Shift+Ctrl = X/Z + snap\n  Esc / right-click = cancel\n  Lock proportions = " + (module.lockAxes ? "On" : "Off") + " (part PAW)");
            else
            {
                Vector3 m = Input.mousePosition;
                GUIContent g = new GUIContent("Shift = snap; Alt = lock proportions; Ctrl = lock X/Z; Esc = cancel");
                float w = Mathf.Min(Screen.width, Mathf.Max(230f, GUI.skin.box.CalcSize(g).x + 16f));
                // The hint sits 18 pixels right of and below the cursor and is clamped to stay on
                // screen.
                float x = Mathf.Clamp(m.x + 18f, 0f, Mathf.Max(0f, Screen.width - w));
                float y = Mathf.Clamp(Screen.height - m.y + 18f, 0f, Mathf.Max(0f, Screen.height - 26f));
                GUI.Label(new Rect(x, y, w, 26f), g, GUI.skin.box);
            }
        }

        private void Dispose()
        {
            // Dispose is idempotent. It releases the input lock before destroying objects, so no
            // lock outlives the gizmo.
            if (disposed)
                return;
            disposed = true;
            LockInput(false);
            if (root != null)
                UnityEngine.Object.Destroy(root);
            foreach (Material material in materials)
            {
                if (material != null)
                    UnityEngine.Object.Destroy(material);
            }
        }
    }
}
