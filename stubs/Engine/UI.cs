// Stand-in for the Unity engine (UnityEngine.UI): canvases, graphics, images, buttons and their settings.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public sealed class Canvas : Behaviour
    {
        private RenderMode mode;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        // An overlay canvas covers the screen, one unit to a pixel, so world and screen points coincide.
        public RenderMode renderMode
        {
            get => mode;
            set
            {
                mode = value;
                if (value == RenderMode.ScreenSpaceOverlay && transform is RectTransform r)
                {
                    r.sizeDelta = new Vector2(Screen.width, Screen.height);
                    r.anchoredPosition = new Vector2(Screen.width * .5f, Screen.height * .5f);
                }
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        /// <summary>
        /// These fields only hold settings: unlike Unity, nothing in this stub resizes or scales
        /// the canvas from them.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : UIBehaviour
    {
        // Hits the raycast targets under this canvas whose rectangle holds the pointer, topmost first.
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            // Unlike Unity, hits are ordered by reverse child order, not by graphic depth.
            // CanvasGroup blocksRaycasts is ignored, and each result carries only the game object.
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (g.raycastTarget && g.isActiveAndEnabled && g.rectTransform != null
                    && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam))
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultMaterial;
        public static Material defaultGraphicMaterial => defaultMaterial != null ? defaultMaterial : defaultMaterial = new Material(Shader.Find("UI/Default"));

        // A graphic lives on a RectTransform; one on a plain transform gets it replaced.
        protected Graphic()
        {
            if (gameObject != null && !(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Unlike Unity's Button, this stub handles no pointer or submit events, so onClick fires
        /// only when invoked directly.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public sealed class Outline : Shadow { }
}
