/*
 * Draws a screen-overlay panel that lists the local pawn's active score, lucky, speed and freeze
 * effects with their remaining seconds. SpellStatusHud keeps a single live instance and polls
 * SpellRuntime for the four states about ten times a second. It builds its canvas, panel and text
 * rows lazily on the first poll that finds an active effect, then hides the rows whose effects
 * have ended and resizes the panel to fit the visible text. SpellUiSkin generates and caches the
 * rounded frame sprite the panel uses as its sliced background. SpellFireTag is a plain component
 * holding a flag and a network identity.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using BepInEx.Bootstrap;
using TMPro;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal sealed class SpellFireTag : MonoBehaviour
    {
        internal bool Enabled;
        internal NetworkIdentity Source;
    }

    /// <summary>
    /// Caches one procedurally drawn frame sprite; Release destroys the sprite and its texture so
    /// the next Frame read redraws them.
    /// </summary>
    internal static class SpellUiSkin
    {
        private static Texture2D texture;
        private static Sprite frame;

        internal static Sprite Frame
        {
            get
            {
                if (frame != null)
                {
                    return frame;
                }

                // Each pixel gets a signed distance to a rounded rectangle: a box of half-size 20
                // around the centre, grown by an 11 px radius, giving a half-size of 31 inside the
                // 64 px image. For example, at x=1 on the middle row the distance is -0.5, so
                // alpha is 1. At x=0 it is 0.5, so alpha is 0, which gives a one-pixel
                // anti-aliased edge.
                int size = 64;
                texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 centerDist = new Vector2(Mathf.Abs(x + 0.5f - size * 0.5f) - (size * 0.5f - 12), Mathf.Abs(y + 0.5f - size * 0.5f) - (size * 0.5f - 12));
                        Vector2 outside = new Vector2(Mathf.Max(centerDist.x, 0f), Mathf.Max(centerDist.y, 0f));
                        float distance = outside.magnitude + Mathf.Min(Mathf.Max(centerDist.x, centerDist.y), 0f) - 11f;
                        float alpha = Mathf.Clamp01(0.5f - distance);
                        Color fill = Color.Lerp(new Color(0.06f, 0.025f, 0.11f), new Color(0.15f, 0.065f, 0.24f), y / (float)(size - 1));
                        // Border weight peaks where the distance is -1.2, inside the edge, and
                        // fades to zero within 1.5 px either side, drawing a thin lighter ring
                        // over the vertical fill gradient.
                        float border = Mathf.Clamp01(1f - Mathf.Abs(distance + 1.20f) / 1.5f);
                        Color ink = Color.Lerp(fill, new Color(0.58f, 0.34f, 0.82f), border * 0.80f);
                        ink.a = alpha * 0.96f;
                        pixels[y * size + x] = ink;
                    }
                }
                texture.SetPixels(pixels);
                texture.Apply(false, true);
                // The 14 px border keeps the corners and ring unscaled when the Image is drawn as
                // Sliced.
                frame = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(14f, 14f, 14f, 14f));
                return frame;
            }
        }

        internal static void Release()
        {
            if (frame != null)
            {
                UnityEngine.Object.Destroy(frame);
            }

            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }

            frame = null;
            texture = null;
        }
    }

    // Keeps every status-effect HUD visible for its complete network duration.
    internal sealed class SpellStatusHud : MonoBehaviour
    {
        /// <summary>
        /// Static singleton slot: Awake makes any later instance disable and destroy itself, and
        /// OnDestroy clears the slot only if it still points at this instance.
        /// </summary>
        private static SpellStatusHud owner;
        /// <summary>
        /// Index i shows states[i] in Update, so the order is score, lucky, speed, freeze.
        /// </summary>
        private readonly TMP_Text[] rows = new TMP_Text[4];
        private GameObject root;
        private RectTransform panelRect;
        /// <summary>
        /// Unscaled time of the next allowed poll, so the refresh rate ignores Time.timeScale.
        /// </summary>
        private float next;

        private void Awake()
        {
            if (owner != null && owner != this)
            {
                enabled = false;
                Destroy(this);
                return;
            }

            owner = this;
        }

        private void Update()
        {
            // With no living, unextracted local pawn or no active client, the panel is hidden
            // before the throttle check, so hiding is never delayed.
            var pawn = Pawn.LocalInstance;
            if (pawn == null || pawn.IsDead || pawn.IsExtracted || !NetworkClient.active)
            {
                if (root != null)
                {
                    root.SetActive(false);
                }

                return;
            }

            if (Time.unscaledTime < next)
            {
                return;
            }

            next = Time.unscaledTime + 0.10f;
            var states = new[]
            {
                SpellRuntime.State(SpellEffect.Score, pawn.netId),
                SpellRuntime.State(SpellEffect.Lucky, pawn.netId),
                SpellRuntime.State(SpellEffect.Speed, pawn.netId),
                SpellRuntime.State(SpellEffect.Freeze, pawn.netId)
            };

            // Effects count as active only while their Until lies ahead of the shared network
            // clock.
            if (!states.Any(m => m.Until > NetworkTime.time))
            {
                if (root != null)
                {
                    root.SetActive(false);
                }

                return;
            }

            if (root == null)
            {
                Build();
            }

            // Build leaves root null if no font is found; the next poll tries again.
            if (root == null)
            {
                return;
            }

            root.SetActive(true);
            for (int i = 0; i < rows.Length; i++)
            {
                ReleaseEvent state = states[i];
                rows[i].gameObject.SetActive(state.Until > NetworkTime.time);
                if (!rows[i].gameObject.activeSelf)
                {
                    continue;
                }

                // The remaining time rounds up, so 2.3 s left shows as 3, and a row only reaches 0
                // once it is about to be hidden.
                int seconds = Mathf.CeilToInt((float)(state.Until - NetworkTime.time));
                // For score, B is divided by 1000 before formatting, so B = 1500 is passed as 1.5.
                string text = state.A == (int)SpellEffect.Score
                    ? Loc.Format("status.score", state.B / 1000f, seconds)
                    : Loc.Format(state.A == (int)SpellEffect.Lucky ? "status.lucky" : state.A == (int)SpellEffect.Speed ? "status.speed" : "status.frozen", seconds);
                rows[i].text = "<line-height=32>" + text + "</line-height>";
            }

            ResizeToContent();
        }

        private void Build()
        {
            // Borrows the font of the first loaded TMP text it finds, falling back to the TMP
            // default font asset.
            var font = Resources.FindObjectsOfTypeAll<TMP_Text>().FirstOrDefault(t => t != null && t.font != null)?.font ?? TMP_Settings.defaultFontAsset;
            if (font == null)
            {
                return;
            }

            // Root is created before the rows, so a non-null root in Update and ResizeToContent
            // means every rows slot is filled.
            root = new GameObject("ExpandedStatusEffects", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            root.transform.SetParent(transform, false);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 2000;
            var scaler = root.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var panel = new GameObject("StateList", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            panel.transform.SetParent(root.transform, false);
            panelRect = (RectTransform)panel.transform;
            // Anchored at the right edge, 56% up the screen, with a top-right pivot, so the panel
            // grows leftward and downward from a point 24 units in from the edge.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(1f, 0.56f);
            panelRect.pivot = new Vector2(1f, 1f);
            panelRect.anchoredPosition = new Vector2(-24f, 0f);
            var image = panel.GetComponent<UnityEngine.UI.Image>();
            image.sprite = SpellUiSkin.Frame;
            image.type = UnityEngine.UI.Image.Type.Sliced;
            image.raycastTarget = false;

            for (int i = 0; i < rows.Length; i++)
            {
                var row = new GameObject("Effect_" + i, typeof(RectTransform));
                row.transform.SetParent(panel.transform, false);
                var rect = (RectTransform)row.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                var text = row.AddComponent<TextMeshProUGUI>();
                text.font = font;
                text.fontSize = 22f;
                text.enableAutoSizing = false;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.color = new Color(0.95f, 0.87f, 1f);
                text.alignment = TextAlignmentOptions.TopLeft;
                text.raycastTarget = false;
                rows[i] = text;
            }
        }

        private void ResizeToContent()
        {
            if (root == null || panelRect == null)
            {
                return;
            }

            float availableWidth = ((RectTransform)root.transform).rect.width;
            if (availableWidth <= 0f)
            {
                availableWidth = 1920f;
            }

            // Width is kept between 120 and the smaller of 420 and 35% of the canvas width. With
            // the 1920 fallback, 35% is 672, so the cap is 420. The 36 adds 18 of padding on each
            // side of the text.
            float maxWidth = Mathf.Max(120f, Mathf.Min(420f, availableWidth * 0.35f));
            float width = 120f;
            foreach (TMP_Text row in rows)
            {
                if (row.gameObject.activeSelf)
                {
                    width = Mathf.Max(width, Mathf.Min(maxWidth, row.GetPreferredValues(row.text).x + 36f));
                }
            }

            // Rows stack from 12 below the top. Each row is at least 34 tall, with 8 between rows.
            // One 34-high row gives y = 54, and the panel height is max(58, 58) = 58. Two such
            // rows give y = 96 and a panel height of 100.
            float y = 12f;
            foreach (TMP_Text row in rows)
            {
                if (!row.gameObject.activeSelf)
                {
                    continue;
                }

                float height = Mathf.Max(34f, row.GetPreferredValues(row.text, width - 36f, float.PositiveInfinity).y + 4f);
                row.rectTransform.anchoredPosition = new Vector2(18f, -y);
                row.rectTransform.sizeDelta = new Vector2(width - 36f, height);
                y += height + 8f;
            }

            panelRect.sizeDelta = new Vector2(width, Mathf.Max(58f, y + 4f));
        }

        /// <summary>
        /// Hides the panel while this component is disabled; Update shows it again when effects are
        /// active.
        /// </summary>
        private void OnDisable()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (root != null)
            {
                Destroy(root);
            }

            if (owner == this)
            {
                owner = null;
            }
        }
    }
}
