/*
 * Drives a death camera and overlay from per-frame calls. Each Tick first builds any missing
 * piece: render texture, camera and canvas with an audio source. When the screen is not active,
 * Tick calls Begin, which sets the starting orbit, enables the camera and canvas and plays the
 * sound. Every Tick then moves the camera around a smoothed target, places the canvas and advances
 * the fade. End only disables these objects, so the next Tick reuses them and starts again from
 * Begin.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Hl2Hud;

/// <summary>Death view: an orbiting camera renders the player's body into a RenderTexture
/// shown on a canvas with a fade-in and a red tint, and a death sound plays once. The canvas
/// is head-locked in world space or shown on the head camera, depending on the settings.</summary>
internal class DeathScreen
{
    /// <summary>
    /// Format of the embedded PCM; the channel count turns the interleaved sample count into frames
    /// for AudioClip.Create.
    /// </summary>
    private const int PcmChannels = 2;
    private const int PcmFreq = 48000;
    private readonly Action<string> _log;
    private GameObject _root;      // canvas object (DontDestroyOnLoad) + AudioSource
    private GameObject _camGo;
    private Camera _cam;
    private RenderTexture _rt;
    private Canvas _canvas;
    private RectTransform _canvasRt;
    private UnityEngine.UI.RawImage _view;
    private UnityEngine.UI.Image _red;
    private AudioSource _src;
    private AudioClip _clip;
    /// <summary>
    /// Set before the first load attempt, so a missing or broken resource is tried and logged only
    /// once.
    /// </summary>
    private bool _clipTried;
    private bool _active; // death screen currently engaged
    /// <summary>
    /// Seconds since Begin; drives the fade-in.
    /// </summary>
    private float _t;
    /// <summary>
    /// Orbit angle in degrees around the target.
    /// </summary>
    private float _yaw;
    private Vector3 _target; // body position, smoothed

    public DeathScreen(Action<string> log) { _log = log; }
    /// <summary>
    /// Turns false after End, or when the canvas object has been destroyed; Tick then runs Begin
    /// again.
    /// </summary>
    public bool Active => _active && _root != null;

    /// <summary>
    /// Each piece is checked on its own, so a destroyed object is rebuilt alone; Tick calls this
    /// every frame and it does nothing once all exist.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_rt == null)
        {
            _rt = new RenderTexture(768, 832, 24) // portrait (768:832)
            { name = "Hl2DeathRT" };
            _rt.antiAliasing = 1; // no MSAA
            _rt.Create();
            _rt.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        if (_camGo == null)
        {
            _camGo = new GameObject("Hl2DeathCam");
            UnityEngine.Object.DontDestroyOnLoad(_camGo);
            _cam = _camGo.AddComponent<Camera>();
            var main = Camera.main;
            // The settings below come after the copy so the copied values do not replace them.
            if (main != null) _cam.CopyFrom(main);
            _cam.stereoTargetEye = StereoTargetEyeMask.None; // renders to the texture, not to an eye
            _cam.targetTexture = _rt;
            _cam.fieldOfView = 85f;
            _cam.nearClipPlane = 0.05f;
            _cam.depth = -50f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            // Kept inactive until Begin.
            _camGo.SetActive(false);
        }
        if (_root == null)
        {
            _root = new GameObject("Hl2DeathScreen");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _canvas = _root.AddComponent<Canvas>();
            // Only a starting mode; Tick sets world space or screen space each frame from the
            // settings.
            _canvas.renderMode = RenderMode.ScreenSpaceCamera;
            _canvas.sortingOrder = 200;
            var crt = _canvasRt = _root.GetComponent<RectTransform>();
            var mat = Hud.MakeOverlayMaterial(); // draw on top of the scene
            var viewGo = new GameObject("View");
            var vrt = viewGo.AddComponent<RectTransform>();
            vrt.SetParent(crt, false);
            vrt.anchorMin = new Vector2(0f, 0f);
            vrt.anchorMax = new Vector2(1f, 1f);
            vrt.offsetMin = vrt.offsetMax = Vector2.zero;
            _view = viewGo.AddComponent<UnityEngine.UI.RawImage>();
            _view.texture = _rt;
            _view.raycastTarget = false;
            // The red image is added after the view, so as the later sibling it draws over it as a
            // tint.
            if (mat != null) _view.material = mat;
            var redGo = new GameObject("Red");
            var rrt = redGo.AddComponent<RectTransform>();
            rrt.SetParent(crt, false);
            rrt.anchorMin = new Vector2(0f, 0f);
            rrt.anchorMax = new Vector2(1f, 1f);
            rrt.offsetMin = rrt.offsetMax = Vector2.zero;
            _red = redGo.AddComponent<UnityEngine.UI.Image>();
            _red.raycastTarget = false;
            if (mat != null) _red.material = mat;
            _src = _root.AddComponent<AudioSource>();
            _src.spatialBlend = 0f; // 2D
            _src.loop = false;
            _root.SetActive(false);
        }
    }

    /// <summary>Embedded s16 little-endian stereo PCM (48 kHz) -> AudioClip, loaded once.</summary>
    private AudioClip LoadClip()
    {
        if (_clipTried) return _clip;
        _clipTried = true;
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hl2Hud.death.pcm");
            if (stream == null) { _log("death.pcm resource missing"); return null; }
            var bytes = new byte[stream.Length];
            int read = 0;
            // Read may return fewer bytes than asked; it loops until full, and a zero read stops
            // early, leaving the rest as zeros.
            while (read < bytes.Length)
            {
                int n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0) break;
                read += n;
            }
            int nSamples = bytes.Length / 2;
            var floats = new float[nSamples];
            for (int i = 0; i < nSamples; i++)
                floats[i] = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8)) / 32768f;
            // Length is in frames: 192000 bytes give 96000 samples, 48000 frames, one second at 48
            // kHz.
            var clip = AudioClip.Create("Hl2Death", nSamples / PcmChannels, PcmChannels, PcmFreq, false);
            clip.SetData(floats, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _clip = clip;
        }
        catch (Exception e) { _log($"Death sound failed to load: {e.GetType().Name}: {e.Message}"); }
        return _clip;
    }

    private void Begin(Transform head, Transform body, float volume)
    {
        _active = true;
        _t = 0f;
        _yaw = head.eulerAngles.y + 180f; // start opposite the head's facing
        _target = body != null ? body.position : head.position;
        // Start from the main camera's mask and add the avatar layer so the body is visible.
        int mask = Camera.main != null ? Camera.main.cullingMask : -1;
        mask |= GameBridge.AvatarLayerMask();
        _cam.cullingMask = mask;
        _camGo.SetActive(true);
        _cam.enabled = true;

        _root.SetActive(true);
        var clip = LoadClip();
        if (clip != null && _src != null)
        {
            // The setting sets the source volume and the one-shot scale stays 1, so the setting
            // alone sets loudness.
            try { _src.volume = Mathf.Clamp01(volume); _src.PlayOneShot(clip, 1f); }
            catch (Exception e) { _log($"Death sound failed to play: {e.GetType().Name}"); }
        }
    }

    public void Tick(Transform head, Transform body, float dt, float volume, float distance)
    {
        EnsureBuilt();
        if (!Active) Begin(head, body, volume);
        _t += dt;

        // Smoothly follow the body (or the head when there is none).
        var eyes = body != null ? body.position : head.position;
        // Frame-rate independent smoothing: each frame closes 1 - e^(-8·dt) of the gap, about 12%
        // at 60 fps, and about 63% of a jump is gone after 0.125 s.
        _target = Vector3.Lerp(_target, eyes, 1f - Mathf.Exp(-8f * dt));
        // 10 degrees per second, one full orbit in 36 s.
        _yaw += 10f * dt; // orbit
        float yr = _yaw * Mathf.Deg2Rad;
        var orbit = new Vector3(Mathf.Sin(yr), 0f, Mathf.Cos(yr)) * distance;
        // The camera sits distance away on a horizontal circle and 1.1 above the target, looking
        // at a point 0.2 above it, so it looks down at the body.
        var pos = _target + orbit + Vector3.up * 1.1f;
        var cam = _camGo.transform;
        cam.position = pos;
        cam.rotation = Quaternion.LookRotation((_target + Vector3.up * 0.2f) - pos, Vector3.up);

        var rt = _root.transform;
        var headCam = GameBridge.HeadCam;
        if (Settings.DeathHeadLocked.Value)
        {
            // Head-locked: world-space canvas 0.9 in front of the head, its scale compensated
            // for the head's lossy scale (as in Hud.Follow).
            if (_canvas.renderMode != RenderMode.WorldSpace) _canvas.renderMode = RenderMode.WorldSpace;
            _canvasRt.sizeDelta = new Vector2(1600f, 900f);
            var tr = rt.parent;
            // Reparents only when needed, not every frame.
            if (tr == null || tr.GetInstanceID() != head.GetInstanceID()) rt.SetParent(head, false);
            rt.localPosition = new Vector3(0f, 0f, 0.9f);
            rt.localRotation = Quaternion.identity;
            float deathParentScale = Mathf.Max(0.0001f, head.lossyScale.x);
            // The clamp avoids division by zero; with head scale 2 the local scale is 0.0011, the
            // world scale 0.0022, so 1600 units span 3.52 m.
            rt.localScale = Vector3.one * (0.0022f / deathParentScale);
        }
        else
        {
            // Otherwise: unparented, shown in screen space on the head camera when there is one.
            if (headCam != null)
            {
                // Unparents first so a canvas left on the head from head-locked mode stops
                // following it; with no head camera the canvas keeps its last mode and placement.
                if (rt.parent != null) rt.SetParent(null, false);
                if (_canvas.renderMode != RenderMode.ScreenSpaceCamera) _canvas.renderMode = RenderMode.ScreenSpaceCamera;
                var pc = _canvas.worldCamera;
                if (pc == null || pc.GetInstanceID() != headCam.GetInstanceID()) _canvas.worldCamera = headCam;
                // At least 0.3 and three times the near plane, so the near plane does not clip the
                // canvas.
                _canvas.planeDistance = Mathf.Max(0.3f, headCam.nearClipPlane * 3f);
            }
        }

        // Fade in over 0.4 s.
        float a = Mathf.Clamp01(_t / 0.4f);
        // Alpha ramps linearly: at 0.2 s it is 0.5, and the red tint reaches 0.42 at 0.4 s.
        _view.color = new Color(1f, 1f, 1f, a);
        _red.color = new Color(0.78f, 0.04f, 0.04f, 0.42f * a);
    }

    public void End()
    {
        // Returns at once when not active, so calling it repeatedly is harmless.
        if (!_active) return;
        _active = false;
        try { if (_src != null) _src.Stop(); } catch { }
        if (_cam != null) _cam.enabled = false;
        if (_camGo != null) _camGo.SetActive(false);
        if (_root != null) _root.SetActive(false);
    }
}
