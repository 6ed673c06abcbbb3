// Stand-in for Unity's uGUI (UnityEngine.UI), its event system and UnityEvents. Widgets hold
// their values; a Button's onClick and a Toggle's onValueChanged call their listeners when the
// host presses them. EventSystem.IsPointerOverGameObject tests the mouse against the screen
// rects of raycast-target graphics on screen-space overlay canvases.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class Sprite : Object { }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its IHDR chunk; the pixels themselves are not kept.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage also accepts JPG data; this stub returns false for anything that
            // lacks the PNG signature.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public bool IsPointerOverGameObject()
        {
            Vector3 mouse = Input.mousePosition;
            foreach (UI.Graphic g in FindObjectsOfType<UI.Graphic>())
            {
                RectTransform rt = g.transform as RectTransform;
                Canvas canvas = g.GetComponentInParent<Canvas>();
                // Unity's version asks the event system's raycasters, which also hit graphics on
                // screen-space camera and world-space canvases; this stub skips those canvases, so
                // a pointer over them reports false.
                if (!g.raycastTarget || rt == null || canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                if (mouse.x >= corners[0].x && mouse.x <= corners[2].x && mouse.y >= corners[0].y && mouse.y <= corners[2].y) return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public Graphic targetGraphic;
        public bool interactable = true;
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();
        private bool on;
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
    }
}
