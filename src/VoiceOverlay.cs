using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Hl2Hud;

/// <summary>Who is talking, as rows on the Hud's canvas above the health panel: a dark rounded
/// panel with the speaker's avatar icon, name and a six-bar meter. The rows are children of the
/// canvas, so hiding the Hud hides them too.</summary>
internal class VoiceOverlay
{
    private static readonly Color Dim = new(1f, 0.905f, 0.11f, 0.35f);
    private const float RowW = 250f;
    private const float RowH = 40f;
    // Level with the Hud's health panel, the first row 16 px above its top.
    private const float BaseX = Hud.Margin;
    private const float BaseY = Hud.Margin + Hud.PanelH + 16f;
    private const float BarW = 5f;
    private const float BarMaxH = 24f;

    /// <summary>Per-frame input to Tick, set by Core from the settings.</summary>
    public struct Style
    {
        public bool IncludeSelf;
        public float Gain; // loudness multiplier for the meter
        public float Scale;
        public float Opacity; // panel alpha
        public float Spacing; // canvas px between rows
        public Vector2 Offset; // canvas px
    }

    private sealed class Row
    {
        public GameObject Go;
        public RectTransform Rt;
        public Image Panel;
        public RawImage Icon;
        public Text Name;
        // Bars[k] shows Bands[k]; the lowest band is drawn leftmost.
        public readonly Image[] Bars = new Image[6];
        public readonly float[] Shown = new float[6];
        public float Level;
    }

    private readonly RectTransform _canvasRt;
    private readonly Font _font;
    private readonly Material _mat;
    private readonly List<Row> _rows = new();

    /// <summary>The speakers of the last Tick, in row order.</summary>
    public List<Speaker> Speaking { get; } = new();

    public VoiceOverlay(RectTransform canvasRt, Font labelFont, Material overlayMaterial)
    {
        _canvasRt = canvasRt;
        _font = labelFont;
        _mat = overlayMaterial;
    }

    public void Tick(float dt, Style s, Action<string> log)
    {
        LabFusionBridge.Poll(Speaking, s.IncludeSelf, s.Gain);
        // Frame-rate independent smoothing with a 0.08 s time constant.
        float k = 1f - Mathf.Exp(-12f * dt);
        for (int i = 0; i < Speaking.Count; i++)
        {
            var sp = Speaking[i];
            if (i == _rows.Count) _rows.Add(BuildRow(i));
            var row = _rows[i];
            if (!row.Go.activeSelf) row.Go.SetActive(true);
            row.Rt.localScale = Vector3.one * s.Scale;
            row.Rt.anchoredPosition = new Vector2(BaseX + s.Offset.x, BaseY + s.Offset.y + i * (RowH * s.Scale + s.Spacing));
            row.Panel.color = new Color(0f, 0f, 0f, Mathf.Clamp01(s.Opacity));
            bool hasIcon = sp.Icon != null;
            if (row.Icon.gameObject.activeSelf != hasIcon) row.Icon.gameObject.SetActive(hasIcon);
            row.Icon.texture = sp.Icon;
            row.Name.text = sp.Name;
            row.Level += (sp.Level - row.Level) * k;
            var c = Color.Lerp(Dim, Hud.Yellow, row.Level);
            for (int b = 0; b < row.Bars.Length; b++)
            {
                row.Shown[b] += (sp.Bands[b] - row.Shown[b]) * k;
                row.Bars[b].rectTransform.sizeDelta = new Vector2(BarW, 4f + BarMaxH * row.Shown[b]);
                row.Bars[b].color = c;
            }
        }
        for (int i = Speaking.Count; i < _rows.Count; i++)
            if (_rows[i].Go.activeSelf) _rows[i].Go.SetActive(false);
    }

    public void HideAll()
    {
        foreach (var row in _rows)
            if (row.Go != null && row.Go.activeSelf) row.Go.SetActive(false);
    }

    private Row BuildRow(int index)
    {
        var row = new Row();
        row.Rt = Hud.Rt("VoiceRow" + index, _canvasRt, new(0f, 0f), new(0f, 0f), new(BaseX, BaseY), new(RowW, RowH));
        row.Go = row.Rt.gameObject;
        row.Panel = Hud.ImgSliced(row.Rt, Sprites.Panel(RowH, 8f, false), new Color(0f, 0f, 0f, 0.5f), _mat);
        row.Icon = Hud.Graphic<RawImage>(Hud.Rt("Icon", row.Rt, new(0f, 0.5f), new(0f, 0.5f), new(6f, 0f), new(32f, 32f)), _mat);
        row.Name = Hud.Label(Hud.Rt("Name", row.Rt, new(0f, 0.5f), new(0f, 0.5f), new(46f, 0f), new(140f, RowH)),
                             _font, 18, TextAnchor.MiddleLeft, FontStyle.Bold, _mat);
        for (int b = 0; b < row.Bars.Length; b++)
        {
            float x = RowW - 14f - (b + 1) * BarW - b * 3f;
            row.Bars[b] = Hud.Img(Hud.Rt("Band" + b, row.Rt, new(0f, 0f), new(0f, 0f), new(x, 8f), new(BarW, 4f)), null, Dim, _mat);
        }
        return row;
    }
}
