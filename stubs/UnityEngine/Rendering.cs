// Stand-in for Unity's cameras, canvases, textures, fonts, audio and uGUI (UnityEngine,
// UnityEngine.UI): they keep what is set on them and draw or play nothing. Only the members
// Hl2Hud and the example host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FFTWindow { Rectangular, Hamming }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, depth;
        public bool allowHDR = true, allowMSAA = true;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Takes the other camera's settings and pose.</summary>
        public void CopyFrom(Camera o)
        {
            cullingMask = o.cullingMask; fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; depth = o.depth;
            allowHDR = o.allowHDR; allowMSAA = o.allowMSAA; stereoTargetEye = o.stereoTargetEye; targetTexture = o.targetTexture;
            transform.position = o.transform.position;
            transform.rotation = o.transform.rotation;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float planeDistance = 100f;
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Apply does nothing here, while Unity's uploads the pixels set since the last Apply to
        /// the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Create allocates nothing and always reports success, and the constructor drops its depth
        /// argument; Unity's builds the GPU surface with a depth buffer of that many bits.
        /// </summary>
        public bool Create() => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector4 border;
        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are ignored here, while Unity's sprite
        /// uses them for its mesh and placement.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
                                    SpriteMeshType meshType, Vector4 border) => new() { texture = texture, rect = rect, border = border };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader carrying the name, even a name no shader has, where Unity's
        /// Find returns null.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        /// <summary>Nothing is drawn, so no property has an effect.</summary>
        public void SetInt(string prop, int value) { }
    }

    public class Font : Object
    {
        private bool _hasGlyphs;
        public bool HasCharacter(char c) => _hasGlyphs;

        /// <summary>Always a font, as Unity's; it has glyphs only when this machine has a font file of
        /// that name.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new() { name = fontname, _hasGlyphs = OsFonts.Value.Contains(fontname) };

        /// <summary>The machine's font file names, read once.</summary>
        private static readonly Lazy<HashSet<string>> OsFonts = new(() => new HashSet<string>(
            new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") }
                .Where(Directory.Exists).SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase));

        internal static Font Builtin(string name) => new() { name = name, _hasGlyphs = true };
    }

    public static class Resources
    {
        /// <summary>Only "LegacyRuntime.ttf" is built in; other names throw, as in newer Unity.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (path == "LegacyRuntime.ttf" && typeof(T) == typeof(Font)) return (T)(Object)Font.Builtin(path);
            throw new ArgumentException($"{path} is not a valid built-in resource.");
        }
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        internal float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f, spatialBlend;
        public bool loop;
        public AudioClip clip;
        /// <summary>The clip PlayOneShot started, until Stop.</summary>
        public AudioClip playing { get; private set; }
        /// <summary>
        /// The volume scale is ignored and nothing is mixed, whereas Unity plays the clip at the
        /// source volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) => playing = c;
        public void Stop() => playing = null;

        /// <summary>Magnitude spectrum of the clip's first 2n samples on one channel: a plain DFT, the
        /// window applied first; zeros with no clip.</summary>
        public void GetSpectrumData(Il2CppStructArray<float> samples, int channel, FFTWindow window)
        {
            // Reads the clip from its start whatever has played, where Unity's analyses the
            // source's current output.
            int n = samples.Length, len = 2 * n;
            var x = new float[len];
            if (clip != null)
                for (int t = 0; t < len && t < clip.samples; t++)
                    x[t] = clip.data[t * clip.channels + channel]
                         * (window == FFTWindow.Hamming ? 0.54f - 0.46f * MathF.Cos(2f * MathF.PI * t / (len - 1)) : 1f);
            for (int k = 0; k < n; k++)
            {
                double re = 0, im = 0;
                for (int t = 0; t < len; t++)
                {
                    double ph = 2 * Math.PI * k * t / len;
                    re += x[t] * Math.Cos(ph);
                    im -= x[t] * Math.Sin(ph);
                }
                samples[k] = (float)(Math.Sqrt(re * re + im * im) * 2 / len);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class RawImage : Graphic { public Texture texture; }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        /// <summary>The unwrapped width: narrow glyphs at 0.3 of the size, others at 0.55, bold 10% wider.</summary>
        public float preferredWidth =>
            text.Sum(ch => "1il.,:'I ".IndexOf(ch) >= 0 ? 0.3f : 0.55f) * fontSize * (fontStyle == FontStyle.Bold ? 1.1f : 1f);
    }
}
