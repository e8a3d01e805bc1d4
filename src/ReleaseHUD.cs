/*
 * Draws a shield bar and an Anchor countdown for the local player, laid out just above the game's
 * own health bar. Update decides visibility from the local Pawn's progression state and Anchor
 * status, builds the UI objects lazily, and refreshes fill, colour and text each frame. LateUpdate
 * then measures the health bar on screen and moves and resizes the bar to sit over it. Build finds
 * the health bar image through a private UIPlayer field and parents everything to its root canvas,
 * retrying at most once per second while that lookup fails.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using YAPYAP;
namespace YAPYAPExpanded;

internal sealed class ReleaseHUD : MonoBehaviour
{
    /// <summary>
    /// This buffer is reused for the health bar's four corners, so LateUpdate allocates nothing per
    /// frame.
    /// </summary>
    private readonly Vector3[] hpCorners = new Vector3[4];
    private GameObject root,
        bar;
    private RectTransform layout;
    private Image hp;
    private Image fill;
    private Canvas canvas;
    private Texture2D whiteTexture;
    private Sprite whiteSprite;
    private TMP_Text value,
        status;
    /// <summary>
    /// previous is the last seen shield value, next is the earliest unscaled time Build may retry,
    /// and glow is the flash strength fading from 1 to 0.
    /// </summary>
    private float previous,
        next,
        glow;

    void Update()
    {
        Pawn p = Pawn.LocalInstance;
        // The HUD is hidden rather than destroyed, so the built objects come back when the player
        // is alive and connected again.
        if (p == null || p.IsDead || !NetworkClient.active)
        {
            if (root != null)
                root.SetActive(false);
            return;
        }
        ReleasePlayerState state = PlayerProgression.State(p);
        bool anchored = AnchorSystem.Active(p.netId);
        // With no shield upgrade and no active Anchor, there is nothing to show.
        if (state.ShieldLevel == 0 && !anchored)
        {
            if (root != null)
                root.SetActive(false);
            return;
        }
        // Building is throttled to once per second of unscaled time. A missing health bar or
        // canvas leaves root null, and this throttle keeps it from being searched for every frame.
        if (root == null && Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + 1f;
            Build();
        }
        if (root == null)
            return;
        root.SetActive(true);
        // The bar appears only with a shield level; an Anchor alone shows just the status text.
        bar.SetActive(state.ShieldLevel > 0);
        // Any change in the shield value, up or down, restarts the highlight.
        if (previous != state.Shield)
        {
            glow = 1f;
            previous = state.Shield;
        }
        // The flash fades at 2 per second, so a full flash returns to the base blue after 0.5
        // seconds regardless of time scale.
        glow = Mathf.Max(0f, glow - Time.unscaledDeltaTime * 2f);
        fill.color = Color.Lerp(new Color(.1f, .55f, 1f), new Color(.75f, .92f, 1f), glow);
        // For example, a shield of 12.7 with a maximum of 15 fills 0.847 of the bar and the label
        // below reads "12 / 15". Clamp01 keeps a value above the maximum from drawing past the
        // bar.
        fill.fillAmount = state.ShieldLevel > 0 ? Mathf.Clamp01(state.Shield / ReleaseRules.ShieldMax(state.ShieldLevel)) : 0;
        value.text = state.ShieldLevel > 0 ? Mathf.FloorToInt(state.Shield) + " / " + ReleaseRules.ShieldMax(state.ShieldLevel) : "";
        // Remaining time is rounded up, so 0.2 seconds left still shows 1.
        status.text = anchored ? Loc.Format("hud.anchor", Mathf.CeilToInt((float)AnchorSystem.Remaining(p.netId))) : "";
    }
    void LateUpdate()
    {
        if (root == null || hp == null || canvas == null || !root.activeSelf)
            return;
        RectTransform c = (RectTransform)canvas.transform;
        hp.rectTransform.GetWorldCorners(hpCorners);
        Vector2 min = new(float.MaxValue, float.MaxValue),
            max = new(float.MinValue, float.MinValue);
        // RectTransformUtility expects a null camera for overlay canvases and the canvas camera
        // otherwise.
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        foreach (Vector3 corner in hpCorners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, corner),
                local;
            // If any corner cannot be mapped onto the canvas plane, the previous layout is kept
            // for this frame.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(c, screen, cam, out local))
                return;
            min = Vector2.Min(min, local);
            max = Vector2.Max(max, local);
        }
        // Width follows the health bar but stays between 170 and 240 canvas units.
        float width = Mathf.Clamp(max.x - min.x, 170, 240);
        layout.sizeDelta = new Vector2(width, 20);
        // X centres over the health bar but keeps 8 units from each canvas edge. Y puts the bar's
        // bottom 22 units above the health bar's top, capped at 66 below the canvas top.
        layout.anchoredPosition = new Vector2(
            Mathf.Clamp((min.x + max.x) * .5f, c.rect.xMin + width * .5f + 8, c.rect.xMax - width * .5f - 8),
            Mathf.Min(max.y + 22, c.rect.yMax - 66)
        );
    }
    private TMP_Text Label(string name, Transform parent, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = min;
        r.anchorMax = max;
        r.offsetMin = lo;
        r.offsetMax = hi;
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        // Labels borrow the font of any loaded TextMeshPro text to match the game's look, falling
        // back to TMP's default font asset.
        t.font = Resources.FindObjectsOfTypeAll<TMP_Text>().FirstOrDefault(x => x != null && x.font != null)?.font ?? TMP_Settings.defaultFontAsset;
        t.fontSize = 17;
        t.color = new Color(.86f, .94f, 1);
        t.raycastTarget = false;
        return t;
    }
    private void Build()
    {
        UIPlayer ui = FindFirstObjectByType<UIPlayer>();
        // hpBarFill is read by reflection through Harmony's AccessTools. If UIPlayer or the field
        // is missing, hp stays null and root is not created, so Update retries a second later.
        hp = ui == null ? null : AccessTools.Field(typeof(UIPlayer), "hpBarFill")?.GetValue(ui) as Image;
        if (hp == null)
            return;
        canvas = hp.GetComponentInParent<Canvas>()?.rootCanvas;
        if (canvas == null)
            return;
        root = new GameObject("ExpandedShieldHUD", typeof(RectTransform));
        layout = (RectTransform)root.transform;
        layout.SetParent(canvas.transform, false);
        // Anchoring to the canvas pivot gives anchoredPosition the same origin as the
        // pivot-relative points computed in LateUpdate. The bottom-centre pivot makes that
        // position the bar's bottom edge.
        layout.anchorMin = layout.anchorMax = ((RectTransform)canvas.transform).pivot;
        layout.pivot = new Vector2(.5f, 0);
        layout.sizeDelta = new Vector2(170, 20);
        bar = new GameObject("ShieldBar", typeof(RectTransform), typeof(Image));
        bar.transform.SetParent(layout, false);
        RectTransform background = (RectTransform)bar.transform;
        background.anchorMin = Vector2.zero;
        background.anchorMax = Vector2.one;
        background.offsetMin = background.offsetMax = Vector2.zero;
        Image image = bar.GetComponent<Image>();
        image.color = new Color(.025f, .08f, .15f, .95f);
        image.raycastTarget = false;
        GameObject fg = new("ShieldFill", typeof(RectTransform), typeof(Image));
        fg.transform.SetParent(background, false);
        RectTransform f = (RectTransform)fg.transform;
        f.anchorMin = Vector2.zero;
        f.anchorMax = Vector2.one;
        f.offsetMin = new Vector2(2, 2);
        f.offsetMax = new Vector2(-2, -2);
        fill = fg.GetComponent<Image>();
        // The 1x1 white sprite is created once and survives rebuilds; a filled Image needs a
        // sprite for fillAmount to take effect.
        if (whiteSprite == null)
        {
            whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            whiteTexture.SetPixel(0, 0, Color.white);
            whiteTexture.Apply(false, true);
            whiteSprite = Sprite.Create(whiteTexture, new Rect(0, 0, 1, 1), Vector2.one * .5f);
        }
        fill.sprite = whiteSprite;
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        fill.raycastTarget = false;
        value = Label("ShieldValue", bar.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        value.alignment = TextAlignmentOptions.Center;
        // The label stretches with the layout but spans from 24 units above the bar's bottom to 48
        // above its top, extending 320 units past its right edge.
        status = Label("ActiveEffects", layout, Vector2.zero, Vector2.one, new Vector2(0, 24), new Vector2(320, 48));
        status.alignment = TextAlignmentOptions.BottomLeft;
        status.fontSize = 16;
        status.textWrappingMode = TextWrappingModes.Normal;
    }

    /// <summary>
    /// Disabling this component hides the created objects; Update shows them again while conditions
    /// hold.
    /// </summary>
    void OnDisable()
    {
        if (root != null)
            root.SetActive(false);
    }

    /// <summary>
    /// root is not a child of this object, so it must be destroyed explicitly. The runtime texture
    /// and sprite are also not released with any GameObject, so they are destroyed here too.
    /// </summary>
    void OnDestroy()
    {
        if (root != null)
            Destroy(root);
        if (whiteSprite != null)
            Destroy(whiteSprite);
        if (whiteTexture != null)
            Destroy(whiteTexture);
    }
}
