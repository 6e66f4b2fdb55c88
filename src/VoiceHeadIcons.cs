using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Hl2Hud;

/// <summary>A small world-space icon over each talking remote player's head, turned to face the
/// local head and drawn on top of the scene: their avatar icon, else a plain yellow mark. One icon
/// per speaker id, kept across frames and scene loads.</summary>
internal class VoiceHeadIcons
{
    private const float Px = 100f; // canvas px across an icon

    private sealed class Icon
    {
        public GameObject Go;
        public RawImage Avatar;
        public Image Mark;
        public float Level;
    }

    private readonly Dictionary<int, Icon> _icons = new();
    private readonly HashSet<int> _seen = new();
    private readonly Material _mat = Hud.MakeOverlayMaterial();

    public void Tick(List<Speaker> speaking, Transform head, float dt, float size, float heightAboveHead, Action<string> log)
    {
        _seen.Clear();
        float k = 1f - Mathf.Exp(-12f * dt);
        foreach (var sp in speaking)
        {
            // Poll gives the local player no head, so it never gets an icon.
            if (!sp.HasHead) continue;
            _seen.Add(sp.Id);
            // A destroyed icon compares null and is rebuilt.
            if (!_icons.TryGetValue(sp.Id, out var ic) || ic.Go == null)
                _icons[sp.Id] = ic = Build(sp.Id);
            if (!ic.Go.activeSelf) ic.Go.SetActive(true);
            ic.Level += (sp.Level - ic.Level) * k;
            var tr = ic.Go.transform;
            var pos = sp.HeadPos + Vector3.up * heightAboveHead;
            tr.position = pos;
            // A world-space canvas shows its face along its forward, so forward points away from
            // the viewer.
            tr.rotation = Quaternion.LookRotation(pos - head.position, Vector3.up);
            // size metres wide when silent, up to a quarter larger at full level.
            tr.localScale = Vector3.one * (size * (1f + 0.25f * ic.Level) / Px);
            bool hasIcon = sp.Icon != null;
            ic.Avatar.texture = sp.Icon;
            if (ic.Avatar.gameObject.activeSelf != hasIcon) ic.Avatar.gameObject.SetActive(hasIcon);
            if (ic.Mark.gameObject.activeSelf == hasIcon) ic.Mark.gameObject.SetActive(!hasIcon);
        }
        foreach (var kv in _icons)
            if (!_seen.Contains(kv.Key) && kv.Value.Go != null && kv.Value.Go.activeSelf)
                kv.Value.Go.SetActive(false);
    }

    public void HideAll()
    {
        foreach (var ic in _icons.Values)
            if (ic.Go != null && ic.Go.activeSelf) ic.Go.SetActive(false);
    }

    private Icon Build(int id)
    {
        var go = new GameObject("Hl2VoiceIcon_" + id);
        // Persists across scene loads, as the Hud's root does.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 150;
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(Px, Px);
        var ic = new Icon { Go = go };
        ic.Avatar = Hud.Graphic<RawImage>(Hud.Stretch("Avatar", go.transform), _mat);
        ic.Mark = Hud.Img(Hud.Stretch("Mark", go.transform), Sprites.Panel(Px * 0.6f, Px * 0.3f, false), Hud.Yellow, _mat);
        return ic;
    }
}
