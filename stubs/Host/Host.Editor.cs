// The stand-in host's editor UI: the stock construction-mode row (Place, Offset, Rotate, Root) as
// the editor scene holds it, EditorLogic.fetch.toolsUI under a screen-space overlay canvas whose
// world units are screen pixels. Each mode is a uGUI Button with its KSP state toggle; pressing
// one switches the editor's construction mode.
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static partial class Host
    {
        private static readonly string[] ModeButtonNames = { "ButtonPlace", "ButtonOffset", "ButtonRotate", "ButtonRoot" };
        private const float ModeButtonSize = 40f;

        /// <summary>The editor canvas and its construction-mode row, top left of the screen.</summary>
        private static EditorToolsUI EditorToolsRow()
        {
            GameObject canvasObject = new GameObject("EditorCanvas", typeof(RectTransform), typeof(Canvas));
            RectTransform canvasRect = (RectTransform)canvasObject.transform;
            canvasRect.sizeDelta = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
            canvasRect.position = new Vector3(UnityEngine.Screen.width * 0.5f, UnityEngine.Screen.height * 0.5f, 0f);
            GameObject toolsObject = new GameObject("EditorToolsUI", typeof(RectTransform), typeof(EditorToolsUI));
            RectTransform toolsRect = (RectTransform)toolsObject.transform;
            toolsRect.SetParent(canvasRect, false);
            toolsRect.sizeDelta = new Vector2(ModeButtonSize * ModeButtonNames.Length, ModeButtonSize);
            toolsRect.position = new Vector3(260f, UnityEngine.Screen.height - 30f, 0f);
            EditorToolsUI tools = toolsObject.GetComponent<EditorToolsUI>();
            for (int i = 0; i < ModeButtonNames.Length; i++)
            {
                GameObject buttonObject = new GameObject(ModeButtonNames[i], typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(Image), typeof(Button), typeof(KSP.UI.UIStateToggleButton));
                RectTransform rect = (RectTransform)buttonObject.transform;
                rect.SetParent(toolsRect, false);
                rect.sizeDelta = new Vector2(ModeButtonSize, ModeButtonSize);
                rect.localPosition = new Vector3((i - (ModeButtonNames.Length - 1) * 0.5f) * ModeButtonSize, 0f, 0f);
                Button button = buttonObject.GetComponent<Button>();
                button.targetGraphic = buttonObject.GetComponent<Image>();
                buttonObject.GetComponent<KSP.UI.UIStateToggleButton>().Button = button;
                ConstructionMode mode = (ConstructionMode)i;
                button.onClick.AddListener(() => tools.SetMode(mode, true));
            }
            return tools;
        }
    }
}
