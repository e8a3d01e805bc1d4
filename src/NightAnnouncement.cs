/*
 * Shows the local player a banner naming the active night modifier, and holds the night fog rules.
 * NightAnnouncement builds its overlay canvas lazily from Update, retrying every 0.25 s until a
 * TMP font can be found. It rewrites the text when the active night or the language code changes,
 * and refits the panel width when the text changes or the scaled canvas width changes. Cleanup, on
 * disable or destroy, drops the whole canvas and resets the cached state, so the next Build starts
 * from scratch. NightFogRules is a set of pure calculations with no shared state.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using YAPYAP;

namespace YAPYAPExpanded {
    internal sealed class NightAnnouncement : MonoBehaviour {
        private GameObject root;
        private TMP_Text text;
        private RectTransform panelRect;
        private float nextBuild;
        /// <summary>
        /// Build and Cleanup reset this and the language to -1 and null; Update compares both with
        /// the current night and Loc.Code to decide when to rewrite the text.
        /// </summary>
        private int shown = -1;
        private string language;
        /// <summary>
        /// -1 marks the panel as not yet fitted, so the first real canvas width differs and
        /// triggers FitTitle.
        /// </summary>
        private float fittedCanvasWidth = -1f;

        private void Update() {
            Pawn pawn = Pawn.LocalInstance;
            // Any of these conditions only hides the canvas; the built objects are kept, so the
            // banner comes back without a rebuild.
            if (!NetworkClient.active || !NetworkClient.ready || pawn == null || pawn.IsDead
                || pawn.IsExtracted || !NightModifierSystem.ShowAnnouncement) {
                if (root != null) {
                    root.SetActive(false);
                }
                return;
            }
            if (root == null && Time.unscaledTime >= nextBuild) {
                nextBuild = Time.unscaledTime + 0.25f;
                Build();
            }
            // Build leaves root null when no font exists, so the panel stays absent until a later
            // retry succeeds.
            if (root == null) {
                return;
            }

            bool refreshLayout = shown != NightModifierSystem.Active || language != Loc.Code;
            if (refreshLayout) {
                shown = NightModifierSystem.Active;
                language = Loc.Code;
                text.text = Loc.Text("night." + shown);
            }
            root.SetActive(true);

            // The width is in CanvasScaler units, so a change of screen resolution shows up here
            // and forces a refit.
            float scaledWidth = ((RectTransform)root.transform).rect.width;
            if (refreshLayout || scaledWidth != fittedCanvasWidth) {
                FitTitle(scaledWidth);
            }
        }

        /// <summary>
        /// Width is the ceiling of the text's unwrapped preferred width plus 36, which is the 18 px
        /// inset on each side. It is clamped to between 36 and the canvas width minus 24. Example:
        /// preferred 301.2 on a 1920 canvas gives 302 + 36 = 338; on a 40-wide canvas the upper
        /// bound is max(36, 16) = 36, so the width is 36.
        /// </summary>
        private void FitTitle(float canvasWidth) {
            // A zero or negative width leaves fittedCanvasWidth unchanged, so the fit is retried
            // on the next frame.
            if (canvasWidth <= 0f) {
                return;
            }
            float width = Mathf.Clamp(Mathf.Ceil(text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x) + 36f,
                36f, Mathf.Max(36f, canvasWidth - 24f));
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            fittedCanvasWidth = canvasWidth;
        }

        private void Build() {
            // Reuses the font of the first loaded TMP text found, and otherwise TMP's default font
            // asset.
            TMP_FontAsset font = Resources.FindObjectsOfTypeAll<TMP_Text>()
                .FirstOrDefault(t => t != null && t.font != null)?.font
                ?? TMP_Settings.defaultFontAsset;
            if (font == null) {
                return;
            }
            root = new GameObject("ExpandedNightAnnouncement", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(CanvasGroup));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32740;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            group.interactable = group.blocksRaycasts = false;
            group.ignoreParentGroups = true;

            GameObject panelRoot = new GameObject("NightModifier", typeof(RectTransform), typeof(Image));
            panelRoot.transform.SetParent(root.transform, false);
            panelRect = (RectTransform)panelRoot.transform;
            // Anchored at the horizontal centre, 90 % up the screen; 80 is only a starting width
            // until FitTitle runs.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.9f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(80f, 68f);
            Image image = panelRoot.GetComponent<Image>();
            image.sprite = SpellUiSkin.Frame;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            image.raycastTarget = false;
            Shadow shadow = panelRoot.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.35f);
            shadow.effectDistance = new Vector2(0f, -3f);

            GameObject textObject = new GameObject("NightModifierText", typeof(RectTransform));
            textObject.transform.SetParent(panelRoot.transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
            // These insets must stay in step with the 36 px padding that FitTitle adds.
            textRect.offsetMin = new Vector2(18f, 8f); textRect.offsetMax = new Vector2(-18f, -8f);
            text = textObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = 26f; text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(0.92f, 0.84f, 1f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // With no wrapping the title stays on one line; auto sizing shrinks it from 26 down to
            // 18 before it overflows.
            text.enableAutoSizing = true; text.fontSizeMin = 18f; text.fontSizeMax = 26f;
            text.raycastTarget = false;
            shown = -1;
            language = null;
            fittedCanvasWidth = -1f;
        }

        private void Cleanup() {
            if (root != null) {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            text = null;
            panelRect = null;
            shown = -1;
            language = null;
            fittedCanvasWidth = -1f;
        }

        private void OnDisable() {
            Cleanup();
        }

        private void OnDestroy() {
            Cleanup();
        }
    }

    internal static class NightFogRules {
        /// <summary>
        /// Only bit 31 is set, so VolumeLayer returns 31 for it.
        /// </summary>
        internal const int EmptyVolumeMask = unchecked((int)0x80000000);

        internal static bool ShouldApply(int night, bool client, bool playing) {
            return night == 1 && client && playing;
        }

        /// <summary>
        /// A negative baseline counts as 0. Example: baseline 2 and extra 0.05 give 2 + 5 = 7.
        /// </summary>
        internal static float NativeDensity(float baseline, float extraDensity) {
            return Math.Max(0f, baseline) + extraDensity * 100f;
        }

        /// <summary>
        /// Returns the index of the lowest set bit. An empty mask returns 0, the same result as a
        /// mask with only layer 0.
        /// </summary>
        internal static int VolumeLayer(int mask) {
            for (int layer = 0; layer < 32; layer++) {
                if ((mask & (1 << layer)) != 0) {
                    return layer;
                }
            }
            return 0;
        }

        /// <summary>
        /// Distance is clamped to 1..1000 and added to the camera height, and the result never
        /// falls below the baseline. Example: baseline 50, camera 20 and distance 5000 give 1020;
        /// distance 0 gives 21, so the result is 50.
        /// </summary>
        internal static float CoverageHeight(float baseline, float cameraHeight, float distance) {
            return Math.Max(baseline, cameraHeight + Math.Max(1f, Math.Min(1000f, distance)));
        }
    }
}
