/*
 * Shows and drives an editor gizmo that reshapes a part's bottom and top morph faces by dragging
 * on-screen handles. One static instance is created by Show and torn down by Hide or Dispose. It
 * owns 16 handles: indices 0-7 are face corners (face = index / 4, with corner bits 1 and 2
 * choosing the -/+ X and Z sides), and 8-15 are edge midpoints between the corner pairs listed in
 * MidpointPairs. Each Update call first rebuilds world positions and screen projections in
 * UpdateGeometry, then either tracks hover and starts a drag or turns mouse motion into new
 * MorphFace values written back through SetMorphFaces. DrawActive draws the screen-space overlay
 * from the positions, visibility and drag state that Update cached, so it needs a GUI pass after
 * Update.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PartSculptor
{
    /// <summary>
    /// Holds the handle scene objects and all per-drag state for one module; instances are created
    /// only through Show, and at most one is reachable through the static active field.
    /// </summary>
    internal sealed class FaceMorphGizmo
    {
        /// <summary>
        /// Id under which the input lock is added and later removed, so the removal only affects
        /// this gizmo's lock.
        /// </summary>
        const string LockId = "PartSculptor_FaceMorph_Pick";
        /// <summary>
        /// Pick radius in screen pixels; hover tests compare squared distances against 400.
        /// </summary>
        const float HitRadius = 20f;
        const int CornerCount = 8;
        const int HandleCount = 16;
        /// <summary>
        /// Row n gives the two corner indices averaged to make midpoint handle 8 + n. Rows 0-3 are
        /// the bottom face and rows 4-7 the top. In each face, rows 0 and 1 join corners on the
        /// same X side, so they drive Width; rows 2 and 3 join corners on the same Z side, so they
        /// drive Depth.
        /// </summary>
        static readonly int[,] MidpointPairs = {
            {0,2}, {1,3}, {0,1}, {2,3}, {4,6}, {5,7}, {4,5}, {6,7}
        };
        /// <summary>
        /// Twelve cage edges: rows 0-3 close the bottom loop, rows 4-7 the top loop, and rows 8-11
        /// are the verticals joining corner n to corner n + 4.
        /// </summary>
        static readonly int[,] CagePairs = {
            {0,1},{1,3},{3,2},{2,0},{4,5},{5,7},{7,6},{6,4},{0,4},{1,5},{2,6},{3,7}
        };
        /// <summary>
        /// The single live gizmo, or null; every static entry point goes through it.
        /// </summary>
        static FaceMorphGizmo active;

        readonly ModulePartSculptor module;
        readonly GameObject root;
        /// <summary>
        /// Index 0 is the orange bottom-face material and index 1 the cyan top-face material; both
        /// stay null when no shader could be found.
        /// </summary>
        readonly Material[] materials = new Material[2];
        readonly Transform[] corners = new Transform[CornerCount];
        readonly Transform[] midpoints = new Transform[8];
        readonly LineRenderer[] edges = new LineRenderer[12];
        /// <summary>
        /// Per-handle caches filled by UpdateGeometry and read by hover, picking and DrawLabels:
        /// screen holds bottom-up pixel coordinates, position holds world points, and visible is
        /// true when the point is in front of the camera.
        /// </summary>
        readonly Vector2[] screen = new Vector2[HandleCount];
        readonly Vector3[] position = new Vector3[HandleCount];
        readonly bool[] visible = new bool[HandleCount];
        Camera camera;
        bool locked;
        bool disposed;
        /// <summary>
        /// -1 means no handle; otherwise a handle index in 0-15.
        /// </summary>
        int hovered = -1;
        int dragging = -1;
        /// <summary>
        /// Drag mode flags, fixed at mouse press from the modifier keys and held for the whole
        /// drag.
        /// </summary>
        bool dragTilt;
        bool dragLinked;
        bool dragRadial;
        bool dragLockXZ;
        /// <summary>
        /// Ensures only one undo record is taken per drag, just before the first real change.
        /// </summary>
        bool undoCheckpointTaken;
        /// <summary>
        /// Faces captured at mouse press. Every drag frame rebuilds the candidate from these rather
        /// than from the current faces, so motion is measured from the click and never accumulates.
        /// </summary>
        MorphFace dragBottom;
        MorphFace dragTop;
        /// <summary>
        /// Mouse position and world handle point at press; pointer and plane deltas are taken
        /// relative to these.
        /// </summary>
        Vector2 clickMouse;
        Vector3 clickWorld;
        /// <summary>
        /// Screen position of the grabbed handle at press, used as the baseline by the midpoint
        /// solver.
        /// </summary>
        Vector2 clickHandleScreen;
        /// <summary>
        /// Part transform matrices frozen at press, so the drag stays in one consistent frame even
        /// if the part moves during the drag.
        /// </summary>
        Matrix4x4 dragLocalToWorld = Matrix4x4.identity;
        Matrix4x4 dragWorldToLocal = Matrix4x4.identity;
        /// <summary>
        /// Screen direction and pixels per unit for tilt drags, computed by ProjectTiltMotion at
        /// press.
        /// </summary>
        Vector2 dragTiltScreenUp = Vector2.up;
        float dragTiltPixelsPerUnit = 12f;
        /// <summary>
        /// Multiplies the projected tilt amount; TiltDragSign sets it at press.
        /// </summary>
        int dragTiltSign = 1;
        /// <summary>
        /// Plane through the clicked handle with the part's up axis as normal; plain drags raycast
        /// against it.
        /// </summary>
        Plane dragPlane;
        Camera dragCamera;
        /// <summary>
        /// Half of the support bounds along X and Z, kept at least 0.01 so the divisions in the
        /// drag math stay finite.
        /// </summary>
        float dragHalfX;
        float dragHalfZ;

        /// <summary>
        /// True only while the live gizmo has a handle grabbed.
        /// </summary>
        internal static bool IsDragging
        {
            get { return active != null && active.dragging >= 0; }
        }

        /// <summary>
        /// Switches the gizmo to owner. Asking for the owner that is already shown returns early,
        /// which keeps any drag in progress.
        /// </summary>
        internal static void Show(ModulePartSculptor owner)
        {
            if (active != null && active.module == owner) return;
            // Tears down any gizmo for another module before building a new one.
            Hide();
            if (owner != null && owner.EnsureFaceMorph())
            {
                // The scale gizmo is hidden whenever a morph gizmo is created.
                ScaleGizmo.Hide();
                active = new FaceMorphGizmo(owner);
            }
            else if (owner != null)
            {
                // When owner is null nothing is logged; the gizmo simply stays hidden.
                RegisterToolbar.Log.Warning(
                    "Face morph is not supported for " +
                    (owner.part != null ? owner.part.name : "unknown part"));
            }
        }

        internal static bool IsFor(ModulePartSculptor owner)
        {
            return active != null && active.module == owner;
        }

        internal static void HideFor(ModulePartSculptor owner)
        {
            if (IsFor(owner)) Hide();
        }

        /// <summary>
        /// Clears active before Dispose, so a nested Hide or IsFor call made during teardown finds
        /// no gizmo.
        /// </summary>
        internal static void Hide()
        {
            if (active == null) return;
            var gizmo = active;
            active = null;
            gizmo.Dispose();
        }

        /// <summary>
        /// Forwards to Update only for the module the gizmo belongs to, so other modules' update
        /// calls do nothing.
        /// </summary>
        internal static void UpdateFor(ModulePartSculptor owner)
        {
            if (IsFor(owner)) active.Update();
        }

        /// <summary>
        /// A disposed gizmo can still be reachable through a stale reference, so it is checked
        /// before drawing.
        /// </summary>
        internal static void DrawActive(Rect helpRect)
        {
            if (active != null && !active.disposed) active.DrawLabels(helpRect);
        }

        /// <summary>
        /// Sizes a help box to its text and draws it at bounds.x/bounds.y. Width is the widest
        /// line's preferred width plus 20 and the padding. Height is the sum of the line heights,
        /// at least 25, and cut off at the screen bottom.
        /// </summary>
        internal static void DrawHelpBox(Rect bounds, string message)
        {
            if (string.IsNullOrEmpty(message)) return;

            // Splitting with RemoveEmptyEntries drops blank lines, so "\n\n" adds no empty row to
            // the measured height.
            string[] lines = message.Split(new[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            GUIStyle contentStyle = new GUIStyle(GUI.skin.box);
            contentStyle.wordWrap = true;
            contentStyle.alignment = TextAnchor.UpperLeft;
            contentStyle.padding = new RectOffset(6, 6, 5, 5);
            int maxWidth = 0;
            float height = 0f;
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
                float minimumWidth, preferredWidth;
                contentStyle.CalcMinMaxWidth(
                    new GUIContent(lines[i]), out minimumWidth, out preferredWidth);
                maxWidth = Math.Max(maxWidth, (int)preferredWidth + 20);
                // Each line height is measured at the incoming bounds.width, before that width is
                // replaced by the measured one below.
                height += contentStyle.CalcHeight(
                    new GUIContent(lines[i]), bounds.width);
            }
            bounds.width = maxWidth + contentStyle.padding.left +
                           contentStyle.padding.right;
            // Example: with bounds.y = Screen.height - 10, the box is cut to 10 pixels; if
            // bounds.y is below the screen, the height becomes 0 and nothing is drawn.
            bounds.height = Mathf.Max(25f, height);
            bounds.height = Mathf.Min(bounds.height, Mathf.Max(0f, Screen.height - bounds.y));
            if (bounds.width <= 0f || bounds.height <= 0f) return;
            DrawMorphTip(bounds, message, contentStyle);
        }

        /// <summary>
        /// Draws a flat translucent backdrop plus the text, temporarily swapping in the configured
        /// window skin. GUI.skin and GUI.color are restored in finally even if a GUI call throws.
        /// </summary>
        static void DrawMorphTip(Rect bounds, string message, GUIStyle style)
        {
            GUISkin oldSkin = GUI.skin;
            Color oldColor = GUI.color;
            try
            {
                GUI.skin = ScaleUserSettings.WindowSkin(oldSkin);
                // Copies the skin's box style with every state background cleared, so only the
                // flat backdrop drawn below is visible behind the text.
                GUIStyle noBorder = new GUIStyle(GUI.skin.box);
                noBorder.normal.background = null;
                noBorder.hover.background = null;
                noBorder.active.background = null;
                noBorder.focused.background = null;
                noBorder.onNormal.background = null;
                noBorder.onHover.background = null;
                noBorder.onActive.background = null;
                noBorder.onFocused.background = null;
                noBorder.wordWrap = style.wordWrap;
                noBorder.alignment = style.alignment;
                noBorder.padding = style.padding;
                Color text = noBorder.normal.textColor;
                // Rec. 601 luma of the text colour: light text (luma 0.5 or more) gets a dark
                // backdrop and dark text a light one. For example, white text gives 1.0 and so a
                // dark backdrop.
                bool dark = text.r * 0.299f + text.g * 0.587f + text.b * 0.114f >= 0.5f;
                Color backdrop = dark
                    ? new Color(0.13f, 0.15f, 0.18f, 1f)
                    : new Color(0.86f, 0.86f, 0.86f, 1f);
                // Backdrop opacity comes from the user setting, clamped to 0-1.
                backdrop.a = Mathf.Clamp01(ScaleUserSettings.MorphTipOpacity);
                GUI.color = backdrop;
                GUI.DrawTexture(bounds, Texture2D.whiteTexture);
                // Text is drawn at full alpha with the caller's RGB, whatever the backdrop
                // opacity.
                GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, 1f);
                GUI.Label(bounds, message, noBorder);
            }
            finally
            {
                GUI.color = oldColor;
                GUI.skin = oldSkin;
            }
        }

        /// <summary>
        /// Uses the screen positions cached by the last UpdateGeometry, so it reflects the previous
        /// Update rather than moving the camera now. Any active drag counts as on a handle.
        /// </summary>
        internal static bool IsPointerOnHandleOrDragging()
        {
            if (active == null || active.disposed) return false;
            if (active.dragging >= 0) return true;
            Vector2 mouse = Input.mousePosition;
            for (int i = 0; i < HandleCount; i++)
                if (active.visible[i] && (active.screen[i] - mouse).sqrMagnitude <= HitRadius * HitRadius)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds 8 corner cubes, 8 midpoint cubes and 12 line renderers under one root, all on the
        /// part's render layer. Positions and scales are left to UpdateGeometry.
        /// </summary>
        FaceMorphGizmo(ModulePartSculptor owner)
        {
            module = owner;
            root = new GameObject("PartSculptor face morph handles");
            // DontSave keeps the helper hierarchy from being saved with the scene.
            root.hideFlags = HideFlags.DontSave;
            int layer = FindRenderLayer();
            root.layer = layer;

            // Tries shaders in order; if none is found the materials stay null, every cube
            // renderer and line is disabled, and only the GUI overlay from DrawLabels shows the
            // handles.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Diffuse");
            Color[] colors = {
                new Color(1f, 0.55f, 0.12f),
                new Color(0.12f, 0.85f, 1f)
            };
            // Corner objects are stored at face * 4 + corner, the same numbering the handle
            // indices use.
            for (int face = 0; face < 2; face++)
            {
                if (shader != null)
                {
                    materials[face] = new Material(shader);
                    materials[face].color = colors[face];
                }
                for (int corner = 0; corner < 4; corner++)
                {
                    GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    gameObject.name = face == 0 ? "Bottom face corner" : "Top face corner";
                    gameObject.layer = layer;
                    gameObject.transform.SetParent(root.transform, false);
                    Collider collider = gameObject.GetComponent<Collider>();
                    if (collider != null)
                    {
                        // The collider is disabled as well as destroyed because Object.Destroy
                        // only takes effect at the end of the frame.
                        collider.enabled = false;
                        UnityEngine.Object.Destroy(collider);
                    }
                    Renderer renderer = gameObject.GetComponent<Renderer>();
                    if (renderer != null)
                    {
                        if (materials[face] != null) renderer.sharedMaterial = materials[face];
                        else renderer.enabled = false;
                    }
                    corners[face * 4 + corner] = gameObject.transform;
                }
            }
            // Midpoints 0-3 belong to the bottom face and 4-7 to the top, matching the
            // MidpointPairs rows.
            for (int i = 0; i < midpoints.Length; i++)
            {
                int face = i / 4;
                GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                gameObject.name = face == 0 ? "Bottom face edge midpoint" : "Top face edge midpoint";
                gameObject.layer = layer;
                gameObject.transform.SetParent(root.transform, false);
                Collider collider = gameObject.GetComponent<Collider>();
                if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
                Renderer renderer = gameObject.GetComponent<Renderer>();
                if (renderer != null)
                {
                    if (materials[face] != null) renderer.sharedMaterial = materials[face];
                    else renderer.enabled = false;
                }
                midpoints[i] = gameObject.transform;
            }
            for (int i = 0; i < edges.Length; i++)
            {
                GameObject gameObject = new GameObject("Morph cage edge");
                gameObject.layer = layer;
                gameObject.transform.SetParent(root.transform, false);
                LineRenderer line = gameObject.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                // Widths are in world units because useWorldSpace is set.
                line.startWidth = line.endWidth = 0.025f;
                // The bottom loop (edges 0-3) uses the bottom material; the top loop and the
                // verticals use the top material.
                if (materials[i < 4 ? 0 : 1] != null) line.material = materials[i < 4 ? 0 : 1];
                else line.enabled = false;
                edges[i] = line;
            }
        }

        /// <summary>
        /// Returns the layer of the first enabled, non-particle renderer under the part's "model"
        /// child. It falls back to the part's own layer, and to layer 0 when the module has no
        /// part.
        /// </summary>
        int FindRenderLayer()
        {
            if (module.part != null)
            {
                Transform model = module.part.transform.Find("model");
                if (model != null)
                {
                    foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
                        if (renderer != null && renderer.enabled &&
                            !(renderer is ParticleSystemRenderer))
                            return renderer.gameObject.layer;
                }
                return module.part.gameObject.layer;
            }
            return 0;
        }

        /// <summary>
        /// Only checks that the camera is active and that its culling mask includes the layer; the
        /// world point is not tested against the view.
        /// </summary>
        static bool CameraSees(Camera candidate, Vector3 world, int layer)
        {
            if (candidate == null || !candidate.isActiveAndEnabled ||
                (candidate.cullingMask & (1 << layer)) == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Preference order: the editor camera when active, then Camera.main if it renders the
        /// layer, then the first other camera that renders the layer and has no "UI" in its name.
        /// Returns null when none qualifies, which hides all handles and shows the no-camera
        /// message.
        /// </summary>
        Camera FindCamera(Vector3 center, int layer)
        {
            Camera editor = EditorLogic.fetch != null ? EditorLogic.fetch.editorCamera : null;
            if (editor != null && editor.isActiveAndEnabled) return editor;
            Camera main = Camera.main;
            if (CameraSees(main, center, layer)) return main;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (!CameraSees(candidate, center, layer)) continue;
                if (candidate.name.IndexOf("UI", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Recomputes handle world positions, sizes, screen projections and visibility for this
        /// frame. When the support data is missing or invalid, the previous frame's caches are left
        /// as they were.
        /// </summary>
        void UpdateGeometry()
        {
            FaceMorphSupport support = module.FaceMorph;
            if (support == null || !support.Valid) return;
            Transform partTransform = module.part.transform;
            int layer = FindRenderLayer();
            // Objects are moved only when the part's render layer has changed since the last
            // frame.
            if (root.layer != layer)
            {
                root.layer = layer;
                foreach (Transform transform in corners) transform.gameObject.layer = layer;
                foreach (Transform transform in midpoints) transform.gameObject.layer = layer;
                foreach (LineRenderer line in edges) line.gameObject.layer = layer;
            }
            // The camera is chosen again each frame for the centre of the support bounds.
            camera = FindCamera(partTransform.TransformPoint(
                (support.Min + support.Max) * 0.5f), layer);
            MorphFace bottom = module.GetMorphFace(0), top = module.GetMorphFace(1);
            // Handle size grows with camera distance: 10 units gives 0.12, and 50 units gives 0.6,
            // which is clamped to 0.32. Without a camera the size is 0.1.
            float size = camera != null
                ? Mathf.Clamp(Vector3.Distance(camera.transform.position, partTransform.position) * 0.012f, 0.08f, 0.32f)
                : 0.1f;
            for (int i = 0; i < CornerCount; i++)
                position[i] = partTransform.TransformPoint(
                    support.Corner(i / 4, i % 4, bottom, top));
            // Midpoints are averaged in world space; because TransformPoint is affine, this equals
            // transforming the local average that LocalHandlePosition computes.
            for (int i = 0; i < midpoints.Length; i++)
                position[CornerCount + i] = (position[MidpointPairs[i, 0]] +
                    position[MidpointPairs[i, 1]]) * 0.5f;
            for (int i = 0; i < HandleCount; i++)
            {
                bool midpoint = i >= CornerCount;
                Transform transform = midpoint ? midpoints[i - CornerCount] : corners[i];
                transform.position = position[i];
                // Midpoints are drawn at 78 % of corner size, and the hovered or dragged handle is
                // enlarged by 1.4.
                transform.localScale = Vector3.one * size *
                    (midpoint ? 0.78f : 1f) *
                    (i == hovered || i == dragging ? 1.4f : 1f);
                // WorldToScreenPoint gives bottom-up pixels with z as depth along the view; z of 0
                // or less means the point is behind the camera, so the handle is hidden and cannot
                // be picked.
                Vector3 projected = camera != null ? camera.WorldToScreenPoint(position[i]) : Vector3.zero;
                screen[i] = new Vector2(projected.x, projected.y);
                visible[i] = camera != null && projected.z > 0f;
                transform.gameObject.SetActive(visible[i]);
            }
            for (int i = 0; i < CagePairs.GetLength(0); i++)
            {
                edges[i].SetPosition(0, position[CagePairs[i, 0]]);
                edges[i].SetPosition(1, position[CagePairs[i, 1]]);
                // An edge shows only when its material exists and both end handles are visible.
                edges[i].enabled = materials[i < 4 ? 0 : 1] != null &&
                    visible[CagePairs[i, 0]] && visible[CagePairs[i, 1]];
            }
        }

        /// <summary>
        /// Looks the control type up by name; if the name does not parse or is not a defined
        /// member, it returns the default value, and Lock then declines to lock.
        /// </summary>
        static ControlTypes PickLock()
        {
            ControlTypes value;
            return Enum.TryParse("EDITOR_PAD_PICK_PLACE", out value) && Enum.IsDefined(typeof(ControlTypes), value)
                ? value : default(ControlTypes);
        }

        /// <summary>
        /// Idempotent in both directions. If no lock mask is available, locked stays false, and
        /// since a drag only starts while locked is true, no drag can begin.
        /// </summary>
        void Lock(bool value)
        {
            if (value == locked) return;
            if (value)
            {
                ControlTypes mask = PickLock();
                if (mask == 0) return;
                InputLockManager.SetControlLock(mask, LockId);
                locked = true;
            }
            else
            {
                InputLockManager.RemoveControlLock(LockId);
                locked = false;
            }
        }

        /// <summary>
        /// Projects a part-local point with the camera and matrix frozen at press, so probe
        /// measurements during a drag share one frame.
        /// </summary>
        Vector2 ProjectAtDragStart(Vector3 local)
        {
            Vector3 projected = dragCamera.WorldToScreenPoint(dragLocalToWorld.MultiplyPoint3x4(local));
            return new Vector2(projected.x, projected.y);
        }

        /// <summary>
        /// Local position of any handle for the given faces: a corner straight from support.Corner,
        /// or the average of its MidpointPairs corners.
        /// </summary>
        Vector3 LocalHandlePosition(int handleIndex, MorphFace bottom, MorphFace top)
        {
            FaceMorphSupport support = module.FaceMorph;
            if (handleIndex < CornerCount)
            {
                return support.Corner(handleIndex / 4, handleIndex % 4, bottom, top);
            }

            int edge = handleIndex - CornerCount;
            int cornerA = MidpointPairs[edge, 0], cornerB = MidpointPairs[edge, 1];
            return (support.Corner(cornerA / 4, cornerA % 4, bottom, top) +
                    support.Corner(cornerB / 4, cornerB % 4, bottom, top)) * 0.5f;
        }

        /// <summary>
        /// Finite-difference estimate of how the handle moves on screen per unit of tilt. It
        /// applies a tilt step of 0.25 the same way Update applies tiltUnits (sign / half extent *
        /// 0.5), projects the handle before and after, and divides the pixel difference by 0.25.
        /// Example: a 6-pixel move for the step gives 24 pixels per unit.
        /// </summary>
        Vector2 ProjectTiltMotion(int handleIndex)
        {
            int face = handleIndex < CornerCount ? handleIndex / 4 : (handleIndex - CornerCount) / 4;
            int corner = handleIndex % 4;
            // For corners, bit 1 of the corner index picks the -/+ X side and bit 2 the -/+ Z
            // side; midpoints take their signs from FaceMorphCore by edge.
            int edge = handleIndex < CornerCount ? -1 : (handleIndex - CornerCount) % 4;
            float widthSign = edge < 0 ? ((corner & 1) == 0 ? -1f : 1f) : FaceMorphCore.EdgeWidthSign(edge);
            float depthSign = edge < 0 ? ((corner & 2) == 0 ? -1f : 1f) : FaceMorphCore.EdgeDepthSign(edge);
            MorphFace initial = face == 0 ? dragBottom : dragTop;
            MorphFace tilted = initial;
            tilted.TiltX += 0.25f * widthSign / Mathf.Max(0.01f, dragHalfX) * 0.5f;
            tilted.TiltZ += 0.25f * depthSign / Mathf.Max(0.01f, dragHalfZ) * 0.5f;
            // Only the grabbed handle's face is tilted; the other face stays at its drag-start
            // value.
            MorphFace bottomCandidate = face == 0 ? tilted : dragBottom;
            MorphFace topCandidate = face == 0 ? dragTop : tilted;
            Vector2 projected = ProjectAtDragStart(LocalHandlePosition(
                handleIndex, bottomCandidate, topCandidate));
            Vector2 origin = ProjectAtDragStart(LocalHandlePosition(handleIndex, dragBottom, dragTop));
            return (projected - origin) / 0.25f;
        }

        /// <summary>
        /// Screen position at drag start of one face's edge midpoint when that face is replaced by
        /// candidate and the other face keeps its drag-start value.
        /// </summary>
        Vector2 ProjectMidpoint(int face, int edge, MorphFace candidate)
        {
            FaceMorphSupport support = module.FaceMorph;
            int handle = face * 4 + edge;
            int cornerA = MidpointPairs[handle, 0], cornerB = MidpointPairs[handle, 1];
            MorphFace bottom = face == 0 ? candidate : dragBottom;
            MorphFace top = face == 0 ? dragTop : candidate;
            Vector3 local = (support.Corner(cornerA / 4, cornerA % 4, bottom, top) +
                support.Corner(cornerB / 4, cornerB % 4, bottom, top)) * 0.5f;
            return ProjectAtDragStart(local);
        }

        /// <summary>
        /// In proportional mode, value multiplies both Width and Depth. Otherwise it replaces Width
        /// (edges 0 and 1) or Depth (edges 2 and 3) as an absolute value.
        /// </summary>
        Vector2 ProjectMidpointParameter(int face, int edge, MorphFace initial,
                                         bool proportional, float value)
        {
            MorphFace candidate = initial;
            if (proportional)
            {
                candidate.Width *= value;
                candidate.Depth *= value;
            }
            else if (edge < 2)
            {
                candidate.Width = value;
            }
            else
            {
                candidate.Depth = value;
            }
            return ProjectMidpoint(face, edge, candidate);
        }

        /// <summary>
        /// Solves for the Width, Depth or common scale that puts the grabbed midpoint under the
        /// mouse along its screen motion direction, then writes the result into candidate. Returns
        /// false when no usable direction exists, and Update then falls back to the plane-drag
        /// path.
        /// </summary>
        bool ResizeMidpointFromScreen(int face, int edge, Vector2 mouse,
                                      ref MorphFace candidate)
        {
            // Proportional bounds keep both resulting dimensions within 0.25-4. Example: Width 2
            // and Depth 0.5 give a multiplier range of max(0.125, 0.5) = 0.5 to min(2, 8) = 2.
            bool proportional = dragRadial || dragLockXZ;
            float lower = proportional
                ? Mathf.Max(0.25f / candidate.Width,
                            0.25f / candidate.Depth)
                : 0.25f;
            float upper = proportional
                ? Mathf.Min(4f / candidate.Width,
                            4f / candidate.Depth)
                : 4f;
            // The starting value is 1 for a multiplier, or the current Width or Depth when set
            // directly.
            float initial = proportional ? 1f
                : edge < 2 ? candidate.Width : candidate.Depth;
            // Probes 0.05 above the start, or below it when the upper bound blocks that; if both
            // directions are clamped away, the range is empty and the method returns false.
            float probeValue = Mathf.Clamp(initial + 0.05f, lower, upper);
            if (Mathf.Abs(probeValue - initial) < 0.0001f)
                probeValue = Mathf.Clamp(initial - 0.05f, lower, upper);
            if (Mathf.Abs(probeValue - initial) < 0.0001f) return false;

            Vector2 endpoint = ProjectMidpointParameter(
                face, edge, candidate, proportional, probeValue);
            // Screen direction the handle takes as the value grows. Under about 0.1 pixel of
            // motion, the edge is treated as seen end-on and false is returned.
            Vector2 direction = endpoint - clickHandleScreen;
            if (direction.sqrMagnitude < 0.01f) return false;
            Vector2 pointer = mouse - clickMouse;
            // First estimate from FaceMorphCore using the pointer motion, the probe direction and
            // the probe step, clamped into range.
            float value = Mathf.Clamp(
                (float)(initial + FaceMorphCore.ProjectedHandleParameterDelta(
                    pointer.x, pointer.y, direction.x, direction.y, probeValue - initial)),
                lower, upper);
            Vector2 unit = direction.normalized;
            // Up to four Newton steps using a fresh 0.025 finite-difference slope each time. The
            // loop stops once the handle is within 0.05 pixel of the pointer along the direction,
            // or when the slope is too flat to trust.
            for (int step = 0; step < 4; step++)
            {
                Vector2 handleScreen = ProjectMidpointParameter(
                    face, edge, candidate, proportional, value);
                // Residual: how far the pointer has moved along the direction, minus how far the
                // handle has moved.
                float residual = Vector2.Dot(pointer - (handleScreen - clickHandleScreen), unit);
                if (Mathf.Abs(residual) < 0.05f) break;
                float probe = Mathf.Clamp(value + 0.025f, lower, upper);
                if (Mathf.Abs(probe - value) < 0.0001f)
                    probe = Mathf.Clamp(value - 0.025f, lower, upper);
                if (Mathf.Abs(probe - value) < 0.0001f) break;
                Vector2 probeScreen = ProjectMidpointParameter(
                    face, edge, candidate, proportional, probe);
                float derivative = Vector2.Dot(probeScreen - handleScreen, unit) / (probe - value);
                if (Mathf.Abs(derivative) < 0.01f) break;
                value = Mathf.Clamp(value + residual / derivative, lower, upper);
            }

            if (proportional)
            {
                // In proportional mode, Shift snaps the multiplier's offset from 1 here, because
                // Update's own snapping skips radial and lock-X/Z drags.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    value = Mathf.Clamp(1f + FaceMorphMath.SnapDelta(
                        value - 1f, ScaleUserSettings.MorphSnapIncrement), lower, upper);
                candidate.Width *= value;
                candidate.Depth *= value;
            }
            else if (edge < 2) candidate.Width = value;
            else candidate.Depth = value;
            return true;
        }

        /// <summary>
        /// True when any of the six face parameters differs by more than 0.00001.
        /// </summary>
        static bool FacesDiffer(MorphFace a, MorphFace b)
        {
            return Mathf.Abs(a.Width - b.Width) > 0.00001f ||
                   Mathf.Abs(a.Depth - b.Depth) > 0.00001f ||
                   Mathf.Abs(a.TiltX - b.TiltX) > 0.00001f ||
                   Mathf.Abs(a.TiltZ - b.TiltZ) > 0.00001f ||
                   Mathf.Abs(a.OffsetX - b.OffsetX) > 0.00001f ||
                   Mathf.Abs(a.OffsetZ - b.OffsetZ) > 0.00001f;
        }

        /// <summary>
        /// True when this part hangs from a parent that also has a sculptor module, through an
        /// attach node that the face-morph support maps to the given face.
        /// </summary>
        bool IsParentAttachedFace(int face)
        {
            Part child = module.part;
            if (child == null || child.parent == null || child.attachNodes == null ||
                module.FaceMorph == null ||
                child.parent.FindModuleImplementing<ModulePartSculptor>() == null)
                return false;
            foreach (AttachNode node in child.attachNodes)
            {
                int endFace;
                if (node != null && node.attachedPart == child.parent &&
                    module.FaceMorph.TryGetEndFace(node, out endFace) && endFace == face)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs once per frame for the owning module. It hides the gizmo when editing is no longer
        /// possible; otherwise it refreshes geometry, then advances the active drag or handles
        /// hover and the start of a new drag.
        /// </summary>
        void Update()
        {
            // Hide disposes this very instance, so nothing else runs after it.
            if (disposed || !HighLogic.LoadedSceneIsEditor || !module.CanUseScaleGizmo ||
                module.part == null || module.FaceMorph == null || !module.FaceMorph.Valid)
            { Hide(); return; }
            UpdateGeometry();
            Vector2 mouse = Input.mousePosition;
            if (dragging >= 0)
            {
                // The lock is kept for the whole drag even when the pointer leaves the handle, so
                // the editor does not act on the same mouse input.
                Lock(true);
                // Escape or a right-click restores the faces captured at press and ends the drag.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
                {
                    module.SetMorphFaces(dragBottom, dragTop, true, true, true, null);
                    dragging = hovered = -1; Lock(false); return;
                }
                // Releasing the left button ends the drag and keeps whatever was last written.
                if (!Input.GetMouseButton(0)) { dragging = -1; Lock(false); return; }
                int handleIndex = dragging;
                int face = handleIndex < CornerCount
                    ? handleIndex / 4 : (handleIndex - CornerCount) / 4;
                int corner = handleIndex % 4;
                int edge = handleIndex < CornerCount ? -1 : (handleIndex - CornerCount) % 4;
                float widthSign = edge < 0 ? ((corner & 1) == 0 ? -1f : 1f) : FaceMorphCore.EdgeWidthSign(edge);
                float depthSign = edge < 0 ? ((corner & 2) == 0 ? -1f : 1f) : FaceMorphCore.EdgeDepthSign(edge);
                // The candidate starts from the drag-start face, so each frame's result depends
                // only on the total pointer motion since the click.
                MorphFace currentBottom = dragBottom, currentTop = dragTop;
                MorphFace candidate = face == 0 ? currentBottom : currentTop;
                if (dragTilt)
                {
                    // Pointer motion projected onto the handle's tilt direction and converted into
                    // tilt units. When that direction is zero, the dot product is zero and the
                    // face does not tilt.
                    float tiltUnits = Vector2.Dot(mouse - clickMouse, dragTiltScreenUp) /
                                      dragTiltPixelsPerUnit;
                    tiltUnits *= dragTiltSign;
                    candidate.TiltX += tiltUnits * widthSign / Mathf.Max(0.01f, dragHalfX) * 0.5f;
                    candidate.TiltZ += tiltUnits * depthSign / Mathf.Max(0.01f, dragHalfZ) * 0.5f;
                }
                else if (edge >= 0 && !dragLinked && ResizeMidpointFromScreen(
                    face, edge, mouse, ref candidate))
                {
                }
                else
                {
                    // If the ray is parallel to the plane or misses it, the frame is skipped
                    // without changing the faces.
                    Ray editorRay = dragCamera.ScreenPointToRay(mouse);
                    float distance;
                    if (!dragPlane.Raycast(editorRay, out distance)) return;
                    // World movement on the plane is expressed in part-local axes using the matrix
                    // frozen at press.
                    Vector3 computedDelta = dragWorldToLocal.MultiplyVector(
                        editorRay.GetPoint(distance) - clickWorld);
                    if (dragRadial || dragLockXZ)
                    {
                        // Signed half extent of the grabbed handle's side along X and Z, passed to
                        // RadialScaleFactor together with the local motion.
                        float currentX = widthSign * dragHalfX * candidate.Width;
                        float currentZ = depthSign * dragHalfZ * candidate.Depth;
                        bool snap = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                        float factor = (float)FaceMorphCore.RadialScaleFactor(
                            currentX, currentZ, computedDelta.x, computedDelta.z,
                            candidate.Width, candidate.Depth,
                            snap ? ScaleUserSettings.MorphSnapIncrement : 0d);
                        candidate.Width *= factor; candidate.Depth *= factor;
                    }
                    else if (dragLinked)
                    {
                        // Offsets are in half-extent units: moving halfX along X adds 1 to
                        // OffsetX.
                        candidate.OffsetX += computedDelta.x / dragHalfX;
                        candidate.OffsetZ += computedDelta.z / dragHalfZ;
                    }
                    else if (edge < 0)
                    {
                        // Example: with halfX 0.5, dragging corner 1 (the +X side) by 0.1 in X
                        // raises Width by 0.2; corner 0 (the -X side) would lower it.
                        candidate.Width += ((corner & 1) == 0 ? -1f : 1f) * computedDelta.x / dragHalfX;
                        candidate.Depth += ((corner & 2) == 0 ? -1f : 1f) * computedDelta.z / dragHalfZ;
                    }
                    else
                    {
                        if (edge < 2) candidate.Width += widthSign * computedDelta.x / dragHalfX;
                        else candidate.Depth += depthSign * computedDelta.z / dragHalfZ;
                    }
                }
                // Shift is read every frame, so snapping can be switched on or off in the middle
                // of a drag.
                bool snapEnabled = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (snapEnabled)
                {
                    float increment = ScaleUserSettings.MorphSnapIncrement;
                    MorphFace initial = face == 0 ? dragBottom : dragTop;
                    // Radial and lock-X/Z drags are skipped here because they snap inside
                    // RadialScaleFactor or ResizeMidpointFromScreen. The other modes snap the
                    // change from the drag-start value, not the absolute value.
                    if (!dragRadial && !dragLockXZ)
                    {
                        if (dragLinked)
                        {
                            candidate.OffsetX = initial.OffsetX + FaceMorphMath.SnapDelta(
                                candidate.OffsetX - initial.OffsetX, increment);
                            candidate.OffsetZ = initial.OffsetZ + FaceMorphMath.SnapDelta(
                                candidate.OffsetZ - initial.OffsetZ, increment);
                        }
                        else if (dragTilt)
                        {
                            candidate.TiltX = initial.TiltX + FaceMorphMath.SnapDelta(
                                candidate.TiltX - initial.TiltX, increment);
                            candidate.TiltZ = initial.TiltZ + FaceMorphMath.SnapDelta(
                                candidate.TiltZ - initial.TiltZ, increment);
                        }
                        else
                        {
                            candidate.Width = initial.Width + FaceMorphMath.SnapDelta(
                                candidate.Width - initial.Width, increment);
                            candidate.Depth = initial.Depth + FaceMorphMath.SnapDelta(
                                candidate.Depth - initial.Depth, increment);
                        }
                    }
                }
                // Clamped after snapping, so the value written always respects FaceMorphMath
                // limits.
                candidate = FaceMorphMath.Clamp(candidate);
                if (face == 0) currentBottom = candidate; else currentTop = candidate;
                // Compared against the module's faces before this frame's write, so the undo
                // record holds the state from before the drag's first actual change.
                if (!undoCheckpointTaken &&
                    (FacesDiffer(currentBottom, module.GetMorphFace(0)) ||
                     FacesDiffer(currentTop, module.GetMorphFace(1))))
                {
                    undoCheckpointTaken = true;
                    EditorUndoSupport.RecordBeforeChange();
                }
                module.SetMorphFaces(currentBottom, currentTop, true, true, true, null);
                return;
            }
            // Hover is recomputed from scratch; the pointer is ignored while it is over a UI
            // element or outside the window.
            hovered = -1;
            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (!overUI && mouse.x >= 0f && mouse.y >= 0f && mouse.x < Screen.width && mouse.y < Screen.height)
            {
                // Picks the nearest visible handle strictly within HitRadius.
                float best = HitRadius * HitRadius;
                for (int i = 0; i < HandleCount; i++)
                {
                    float distance = (screen[i] - mouse).sqrMagnitude;
                    if (visible[i] && distance < best) { hovered = i; best = distance; }
                }
            }
            // Locking while hovering means the editor's pick-and-place control does not also act
            // on the press that starts a drag.
            Lock(hovered >= 0);
            if (hovered >= 0 && Input.GetMouseButtonDown(0) && locked && camera != null)
            {
                dragging = hovered; undoCheckpointTaken = false;
                bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                // Ctrl+Alt gives radial resize (Shift ignored), Alt+Shift moves the face, and Alt
                // alone tilts. Without Alt, the module's lock-X/Z setting chooses proportional
                // resize; a plain Shift press only snaps.
                dragRadial = alt && control;
                dragLinked = alt && shift && !control;
                dragTilt = alt && !shift && !control;
                dragLockXZ = !alt && module.lockMorphXZ;
                dragBottom = module.GetMorphFace(0); dragTop = module.GetMorphFace(1);
                clickMouse = mouse; clickWorld = position[hovered];
                dragCamera = camera;
                dragLocalToWorld = module.part.transform.localToWorldMatrix;
                dragWorldToLocal = module.part.transform.worldToLocalMatrix;
                FaceMorphSupport support = module.FaceMorph;
                // Half extents of the support bounds, each floored at 0.01 so later divisions
                // cannot blow up on flat parts.
                dragHalfX = Mathf.Max(0.01f, (support.Max.x - support.Min.x) * 0.5f);
                dragHalfZ = Mathf.Max(0.01f, (support.Max.z - support.Min.z) * 0.5f);
                clickHandleScreen = ProjectAtDragStart(
                    LocalHandlePosition(hovered, dragBottom, dragTop));
                if (dragTilt)
                {
                    Vector2 tiltMotion = ProjectTiltMotion(hovered);
                    // When the tilt step barely moves the handle on screen, the direction is
                    // zeroed and this drag cannot tilt the face.
                    dragTiltScreenUp = tiltMotion.sqrMagnitude > 0.001f
                        ? tiltMotion.normalized : Vector2.zero;
                    // At least 12 pixels of pointer motion are needed per tilt unit, even when the
                    // handle moves less than that on screen.
                    dragTiltPixelsPerUnit = Mathf.Max(12f, tiltMotion.magnitude);
                    int face = hovered < CornerCount ? hovered / 4 : (hovered - CornerCount) / 4;
                    dragTiltSign = FaceMorphCore.TiltDragSign(
                        ModulePartSculptor.CopyAttachedMorphStepsGlobal,
                        IsParentAttachedFace(face));
                }
                // Plain drags move on a plane through the clicked handle that is perpendicular to
                // the part's up axis, so only the local X and Z motion is used.
                Vector3 worldNormal = dragLocalToWorld.MultiplyVector(Vector3.up);
                dragPlane = new Plane(worldNormal.normalized, clickWorld);
            }
        }

        /// <summary>
        /// Draws a 3-pixel-thick screen line by rotating the GUI matrix about the segment's centre
        /// and stretching a white texture. The matrix and colour are restored afterwards; segments
        /// shorter than half a pixel are skipped.
        /// </summary>
        static void DrawScreenLine(Vector2 from, Vector2 to, Color color)
        {
            Vector2 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.5f) return;
            Vector2 center = (from + to) * 0.5f;
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, center);
            GUI.color = color;
            GUI.DrawTexture(new Rect(center.x - length * .5f, center.y - 1.5f, length, 3f),
                Texture2D.whiteTexture);
            GUI.matrix = old;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Draws the cage and handle squares during Repaint, then either a help box or a label that
        /// follows the cursor during a drag.
        /// </summary>
        void DrawLabels(Rect helpRect)
        {
            if (disposed || !HighLogic.LoadedSceneIsEditor) return;
            // With no camera, UpdateGeometry has marked every handle invisible, so only the
            // message is shown.
            if (camera == null)
            {
                DrawHelpBox(helpRect, "Face morph: no editor camera can see the selected part");
                return;
            }
            if (Event.current.type == EventType.Repaint)
            {
                Color orange = new Color(1f, .55f, .12f, 1f), cyan = new Color(.12f, .85f, 1f, 1f);
                Color white = new Color(.95f, .95f, .95f, .85f);
                for (int i = 0; i < 12; i++)
                {
                    int a = CagePairs[i, 0], b = CagePairs[i, 1];
                    if (!visible[a] || !visible[b]) continue;
                    // The cached positions are bottom-up, while GUI rects are top-down, so y is
                    // flipped with Screen.height.
                    DrawScreenLine(new Vector2(screen[a].x, Screen.height - screen[a].y),
                        new Vector2(screen[b].x, Screen.height - screen[b].y),
                        i < 4 ? orange : i < 8 ? cyan : white);
                }
                Color old = GUI.color;
                for (int i = 0; i < HandleCount; i++)
                {
                    if (!visible[i]) continue;
                    bool midpoint = i >= CornerCount;
                    // Pixel half size: corners 7 and midpoints 5.5, rising to 10 and 9 when
                    // hovered or dragged. A black square 2 pixels larger is drawn first as an
                    // outline.
                    float r = i == hovered || i == dragging
                        ? (midpoint ? 9f : 10f)
                        : (midpoint ? 5.5f : 7f);
                    GUI.color = Color.black;
                    GUI.DrawTexture(new Rect(screen[i].x - r - 2f, Screen.height - screen[i].y - r - 2f,
                        r * 2f + 4f, r * 2f + 4f), Texture2D.whiteTexture);
                    // Bottom corners 0-3 and bottom midpoints 8-11 are orange; all top handles are
                    // cyan.
                    GUI.color = i < 4 || (i >= CornerCount && i < CornerCount + 4) ? orange : cyan;
                    GUI.DrawTexture(new Rect(screen[i].x - r, Screen.height - screen[i].y - r,
                        r * 2f, r * 2f), Texture2D.whiteTexture);
                }
                GUI.color = old;
            }
            // When not dragging, shows either a notice that every handle is behind the camera or
            // the key help with the current lock state and tilt readouts.
            if (dragging < 0)
            {
                int visibleCount = 0;
                for (int i = 0; i < visible.Length; i++) if (visible[i]) visibleCount++;
                if (visibleCount == 0)
                {
                    DrawHelpBox(helpRect,
                        "Morph handles are behind the editor camera. Orbit or zoom the camera to bring the selected part into view.");
                    return;
                }
                DrawHelpBox(helpRect,
                    "Face morph:\n  corners = X/Z taper\n  edge midpoints = one axis\n" +
                    "  Alt = tilt\n  Shift = snap\n  Shift+Alt = move face\n" +
                    "  Ctrl+Alt = radial resize\n  Ctrl+Alt+Shift = radial snap\n" +
                    "  Lock X/Z = " + (module.lockMorphXZ ? "On" : "Off") +
                    " (part PAW)\n  Bottom tilt: " + module.GetFaceTiltDisplay(0) +
                    "\n  Top tilt: " + module.GetFaceTiltDisplay(1));
                return;
            }
            Vector3 mouse = Input.mousePosition;
            int face = dragging < CornerCount
                ? dragging / 4 : (dragging - CornerCount) / 4;
            string label = dragRadial ? "Radial resize all corners (Esc to cancel)"
                : dragLinked ? "Move entire face (Esc to cancel)"
                : dragTilt ? "Tilt face (Esc to cancel)"
                : dragLockXZ ? "Resize X/Z together (Esc to cancel)"
                : dragging >= CornerCount ? "Resize face from edge (Esc to cancel)"
                : "Resize face (Esc to cancel)";
            // The drag label sits HitRadius pixels right of and below the cursor and is clamped so
            // the 355 by 56 box stays on screen.
            Rect bounds = new Rect(mouse.x + HitRadius, Screen.height - mouse.y + HitRadius, 355f, 56f);
            bounds.x = Mathf.Clamp(bounds.x, 0, Mathf.Max(0f, Screen.width - bounds.width));
            bounds.y = Mathf.Clamp(bounds.y, 0, Mathf.Max(0f, Screen.height - bounds.height));
            DrawMorphTip(bounds,
                label + "\n" + (face == 0 ? "Bottom" : "Top") +
                " tilt: " + module.GetFaceTiltDisplay(face),
                GUI.skin.box);
        }

        /// <summary>
        /// Idempotent teardown: releases the input lock and destroys the root, which takes every
        /// handle object with it, plus the created materials, which the root does not own.
        /// </summary>
        void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Lock(false);
            if (root != null) UnityEngine.Object.Destroy(root);
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
        }
    }
}
