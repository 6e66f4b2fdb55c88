/*
 * Draws a rounded-rectangle sprite pixel by pixel from a distance to its edge, optionally masked
 * into horizontal lines, and caches it by a key built from its inputs. The borders cover the left
 * and right radius only, so width changes keep the corners, while a change in height scales the
 * whole sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hl2Hud;

/// <summary>Procedural panel sprites: a rounded rectangle with 9-slice borders so resizing
/// never stretches the corners, optionally masked with horizontal scan lines. Cached by
/// height, radius and variant.</summary>
internal static class Sprites
{
    private static readonly Dictionary<string, Sprite> _cache = new();

    public static Sprite Panel(float h, float radius, bool scan)
    {
        string key = "panel" + h + "r" + radius + (scan ? "s" : "");
        if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;

        const float Density = 1.5f; // texture pixels per canvas pixel
        // Two radii plus 8 px of straight middle; radius 10 gives w = 42, and h = 84 gives hp =
        // 126, r = 15.
        int w = Mathf.RoundToInt((radius * 2f + 8f) * Density);
        int hp = Mathf.RoundToInt(h * Density);
        float r = radius * Density;
        var tex = new Texture2D(w, hp, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        for (int y = 0; y < hp; y++)
        for (int x = 0; x < w; x++)
        {
            float dx = Mathf.Abs(x + 0.5f - w * 0.5f) - (w * 0.5f - r);
            float dy = Mathf.Abs(y + 0.5f - hp * 0.5f) - (hp * 0.5f - r);
            float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f);
            // Distance past the inner box minus r; alpha 0.5 - d gives a one-pixel antialiased
            // edge.
            float d = Mathf.Sqrt(ox * ox + oy * oy) - r;
            float a = Mathf.Clamp01(0.5f - d);
            if (scan)
            {
                // Lines repeat every 4 canvas px, lit in the first half with soft edges.
                float line = Mathf.Repeat((y + 0.5f) / Density, 4f) / 4f;
                float mask = line < 0.5f ? Mathf.Clamp01(Mathf.Min(line, 0.5f - line) / 0.1f) : 0f;
                a *= mask;
            }
            tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        tex.Apply();
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, hp), new Vector2(0.5f, 0.5f),
            150f,
            0, SpriteMeshType.FullRect, new Vector4(r, 0f, r, 0f));
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _cache[key] = sprite;
        return sprite;
    }
}
