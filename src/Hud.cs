using UnityEngine;
using UnityEngine.UI;

namespace Hl2Hud;

/// <summary>World-space HUD canvas: dark rounded panels with yellow numbers for health
/// (bottom-left) and ammo (bottom-right). Positions are in canvas pixels (1000x560 units);
/// the canvas is parented to the head at a given distance.</summary>
public class Hud
{
    // HUD colours.
    internal static readonly Color Yellow = new(1f, 0.905f, 0.11f, 1f);
    private static readonly Color Red = new(1f, 0.2f, 0.15f, 1f);
    private const float CanvasW = 1000f; // pixels
    private const float CanvasH = 560f;
    internal const float PanelH = 84f;
    private const float HealthW = 240f;
    internal const float Margin = 40f; // space between the panels and the canvas edge
    private GameObject _root;
    private RectTransform _canvasRt;
    private RectTransform _ammoPanel;
    private RectTransform _healthPanel;
    private Text _healthNum;
    private Text _ammoMag;
    private Text _ammoReserve;
    private Text _healthLabel;
    private Text _ammoLabel;
    // Sub-rects inside the ammo panel, resized every frame to the numbers' current width so
    // the panel wraps them tightly and scales from its right edge.
    private RectTransform _ammoMagRt;
    private RectTransform _ammoResRt;
    // Scan-line overlay of each panel.
    private Image _healthScan;
    private Image _ammoScan;
    private Font _labelFont;
    private Font _numFont;
    private Material _mat;

    /// <summary>UI/Default material with its UI depth test set to Always (8) and drawn in
    /// the overlay queue, so the UI always renders on top of the scene.</summary>
    internal static Material MakeOverlayMaterial()
    {
        var sh = Shader.Find("UI/Default");
        // Null when the shader is absent; callers then leave their graphics on the default
        // material.
        if (sh == null) return null;
        var m = new Material(sh);
        m.SetInt("unity_GUIZTestMode", 8);
        m.renderQueue = 4000;
        return m;
    }

    /// <summary>
    /// Per-frame input to Tick. Every field is read on each call, so a default value gives a zero
    /// number scale and hides the ammo panel.
    /// </summary>
    public struct State
    {
        public Vector2 NumberScale; // user x,y multipliers for both digits
        public Vector2 HealthOffset; // extra canvas px; +x moves toward screen centre
        public Vector2 AmmoOffset;
        public float Scan; // scan-line overlay opacity (0-1)
        public int Health, Mag, Reserve;
        public bool ShowAmmo;
    }

    /// <summary>
    /// Unity's null check also makes this false once the root object has been destroyed.
    /// </summary>
    public bool Alive => _root != null;
    internal RectTransform CanvasRt => _canvasRt;
    internal Font LabelFont => _labelFont;
    internal Material OverlayMaterial => _mat;

    public void SetActive(bool a)
    {
        if (_root != null && _root.activeSelf != a) _root.SetActive(a);
    }

    public Hud(string numberFontOverride, System.Action<string> log)
    {
        _labelFont = LoadLabelFont();
        // The label font can itself be null when all of its fallbacks fail.
        _numFont = LoadNumberFont(numberFontOverride, log) ?? _labelFont;
        _mat = MakeOverlayMaterial();
        Build();
    }

    private static Font LoadLabelFont()
    {
        Font f = null;
        // Which built-in font name exists depends on the Unity version, and a missing one throws.
        // So each lookup is guarded and the next one tried; the result is null if all fail.
        try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
        if (f == null) try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        if (f == null) try { f = Font.CreateDynamicFontFromOSFont("Roboto", 32); } catch { }
        return f;
    }

    // Prefers a thin or light OS font family for the numbers; the configured override is tried first.
    private static Font LoadNumberFont(string overrideName, System.Action<string> log)
    {
        var candidates = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(overrideName)) candidates.Add(overrideName);
        candidates.AddRange(new[] { "sans-serif-thin", "Roboto-Thin", "Roboto Thin", "sans-serif-light", "Roboto-Light", "Roboto Light" });
        foreach (var c in candidates)
        {
            try
            {
                var f = Font.CreateDynamicFontFromOSFont(c, 64);
                // A candidate counts only if it reports a glyph for '0', since this font draws
                // only digits.
                if (f != null && f.HasCharacter('0'))
                {
                    log?.Invoke($"Number font: {c}");
                    return f;
                }
            }
            catch { }
        }
        log?.Invoke("No thin OS font found; numbers use the default font. Set NumberFont in the config.");
        return null;
    }

    private void Build()
    {
        _root = new GameObject("Hl2Hud_Root");
        // Persists across scene loads, and the hide flag keeps the object from being unloaded as
        // an unused asset.
        Object.DontDestroyOnLoad(_root);
        _root.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        // The death screen canvas uses 200, so it sorts above this one.
        canvas.sortingOrder = 100;
        _canvasRt = _root.GetComponent<RectTransform>();
        _canvasRt.sizeDelta = new Vector2(CanvasW, CanvasH);
        _canvasRt.localScale = Vector3.one * 0.001f; // 1000x560px => 1m x 0.56m at 1m

        // Health panel: bottom-left corner.
        var hp = _healthPanel = Rt("HealthPanel", _canvasRt, V(0f, 0f), V(0f, 0f), V(Margin, Margin), V(HealthW, PanelH));
        ImgSliced(hp, Sprites.Panel(PanelH, 10f, false), new Color(0f, 0f, 0f, 0.5f), _mat);
        _healthLabel = Label(Rt("Label", hp, V(0f, 0f), V(0f, 0f), V(18f, 14f), V(110f, 24f)), _labelFont, 17, TextAnchor.LowerLeft, FontStyle.Bold, _mat);
        _healthLabel.text = "HEALTH";
        _healthNum = Label(Rt("Number", hp, V(1f, 0.5f), V(1f, 0.5f), V(-16f, 0f), V(110f, 90f)), _numFont, 62, TextAnchor.MiddleRight, FontStyle.Normal, _mat);
        // Added after the label and number, so as the later sibling the scan lines draw over them.
        _healthScan = ImgSliced(Stretch("Scan", hp), Sprites.Panel(PanelH, 10f, true), new Color(0f, 0f, 0f, 0.3f), _mat);

        // Ammo panel: bottom-right corner.
        var ap = _ammoPanel = Rt("AmmoPanel", _canvasRt, V(1f, 0f), V(1f, 0f), V(-Margin, Margin), V(220f, PanelH));
        ImgSliced(ap, Sprites.Panel(PanelH, 10f, false), new Color(0f, 0f, 0f, 0.5f), _mat);
        _ammoLabel = Label(Rt("Label", ap, V(0f, 0f), V(0f, 0f), V(18f, 14f), V(90f, 24f)), _labelFont, 17, TextAnchor.LowerLeft, FontStyle.Bold, _mat);
        _ammoLabel.text = "AMMO";
        // Tick overwrites this width and position every frame from the text widths.
        _ammoMagRt = Rt("Mag", ap, V(1f, 0.5f), V(1f, 0.5f), V(-70f, 0f), V(60f, 90f));
        _ammoMag = Label(_ammoMagRt, _numFont, 62, TextAnchor.MiddleRight, FontStyle.Normal, _mat);
        _ammoResRt = Rt("Reserve", ap, V(1f, 0f), V(1f, 0f), V(-14f, 12f), V(50f, 44f));
        _ammoReserve = Label(_ammoResRt, _numFont, 31, TextAnchor.LowerRight, FontStyle.Normal, _mat);
        _ammoScan = ImgSliced(Stretch("Scan", ap), Sprites.Panel(PanelH, 10f, true), new Color(0f, 0f, 0f, 0.3f), _mat);
    }

    /// <summary>Parents the canvas to the head at the given forward distance. The head's
    /// lossy scale is divided out so the canvas keeps a world scale of 0.001 * scale.</summary>
    public void Follow(Transform head, float distance, float scale)
    {
        if (_root == null) return;
        var canvasTr = _root.transform;
        // Reparents only when the head changes; the local pose is set right after in any case.
        if (canvasTr.parent == null || canvasTr.parent.GetInstanceID() != head.GetInstanceID())
            canvasTr.SetParent(head, false);
        canvasTr.localPosition = new Vector3(0f, 0f, distance);
        canvasTr.localRotation = Quaternion.identity;
        // Clamped so a zero head scale can't divide by zero. Only x is used, so the head is taken
        // as uniformly scaled. E.g. scale 1 under a head of lossy scale 2 gives local 0.0005 and
        // world 0.001, so the canvas is 1 m wide.
        float parentScale = Mathf.Max(0.0001f, head.lossyScale.x);
        canvasTr.localScale = Vector3.one * (0.001f * scale / parentScale);
    }

    public void Tick(State s)
    {
        if (_root == null) return;
        _healthPanel.anchoredPosition = new Vector2(Margin + s.HealthOffset.x, Margin + s.HealthOffset.y);
        _ammoPanel.anchoredPosition = new Vector2(-Margin + s.AmmoOffset.x, Margin + s.AmmoOffset.y);
        var sc = new Vector3(s.NumberScale.x, s.NumberScale.y, 1f);
        _healthNum.rectTransform.localScale = sc;
        _ammoMag.rectTransform.localScale = sc;
        _ammoReserve.rectTransform.localScale = sc;
        // Inclusive, so 25, zero and negative values all pulse. The sine runs at 7 rad/s, about
        // one red-yellow cycle every 0.9 s.
        bool low = s.Health <= 25;
        // Low health: pulse between red and yellow.
        var hc = low ? Color.Lerp(Red, Yellow, 0.5f + 0.5f * Mathf.Sin(Time.time * 7f)) : Yellow;
        _healthNum.text = s.Health.ToString();
        _healthNum.color = hc;
        _healthLabel.color = hc;
        // While hidden, the ammo texts and widths keep their last values.
        if (_ammoPanel.gameObject.activeSelf != s.ShowAmmo)
            _ammoPanel.gameObject.SetActive(s.ShowAmmo);
        if (s.ShowAmmo)
        {
            // An empty or negative magazine shows red.
            var ac = s.Mag <= 0 ? Red : Yellow;
            _ammoMag.text = s.Mag.ToString();
            _ammoMag.color = ac;
            _ammoLabel.color = ac;
            _ammoReserve.text = s.Reserve.ToString();
            _ammoReserve.color = Yellow;
            // Wrap the panel tightly around label + numbers; it grows from its right edge.
            float k = s.NumberScale.x;
            // preferredWidth is the unscaled text width, so it is multiplied by the x scale. The
            // minimums keep the rects from collapsing.
            float resW = Mathf.Max(12f, _ammoReserve.preferredWidth * k);
            float magW = Mathf.Max(18f, _ammoMag.preferredWidth * k);
            float labelW = _ammoLabel.preferredWidth;
            _ammoResRt.sizeDelta = new Vector2(resW + 4f, 44f);
            _ammoMagRt.sizeDelta = new Vector2(magW + 4f, 90f);
            // The mag's right edge sits 6 px left of the reserve, which is inset 14 px from the
            // panel's right edge.
            _ammoMagRt.anchoredPosition = new Vector2(-(14f + resW + 6f), 0f);
            // Terms: 18 label inset, label, 10 gap, mag, 6 gap, reserve, 14 right inset. E.g.
            // label 60, mag 36 and reserve 28 give 172 px.
            _ammoPanel.sizeDelta = new Vector2(18f + labelW + 10f + magW + 6f + resW + 14f, PanelH);
        }
        // Scan-line overlays on both panels; Scan = 0 hides them.
        var scanColor = new Color(0f, 0f, 0f, Mathf.Clamp01(s.Scan));
        // Below 0.001 the Images are disabled outright rather than drawn fully transparent.
        bool scanOn = s.Scan > 0.001f;
        _healthScan.color = scanColor;
        _healthScan.enabled = scanOn;
        _ammoScan.color = scanColor;
        _ammoScan.enabled = scanOn;
    }

    // ---------- UI helpers ----------
    private static Vector2 V(float x, float y) => new(x, y);

    internal static RectTransform Rt(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        // Equal min and max anchors make sizeDelta the actual size, independent of the parent's
        // size.
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    // A child that fills its parent.
    internal static RectTransform Stretch(string name, Transform parent)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = V(0f, 0f);
        rt.anchorMax = V(1f, 1f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt;
    }

    // 9-sliced Image: resizing the panel keeps the rounded corners crisp instead of stretching them.
    internal static Image ImgSliced(RectTransform rt, Sprite sprite, Color c, Material mat)
    {
        var img = Img(rt, sprite, c, mat);
        img.type = Image.Type.Sliced;
        return img;
    }

    internal static Image Img(RectTransform rt, Sprite sprite, Color c, Material mat)
    {
        var img = Graphic<Image>(rt, mat);
        img.sprite = sprite;
        img.color = c;
        return img;
    }

    internal static Text Label(RectTransform rt, Font font, int size, TextAnchor anchor, FontStyle style, Material mat)
    {
        var t = Graphic<Text>(rt, mat);
        t.font = font;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = anchor;
        t.color = Yellow;
        // Text is never wrapped or clipped to its rect, so numbers wider than the rect still draw
        // and preferredWidth can exceed it.
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }

    // HUD graphics take no pointer events, and draw on top of the scene when the overlay material
    // exists.
    internal static T Graphic<T>(RectTransform rt, Material mat) where T : Graphic, new()
    {
        var g = rt.gameObject.AddComponent<T>();
        g.raycastTarget = false;
        if (mat != null) g.material = mat;
        return g;
    }
}
