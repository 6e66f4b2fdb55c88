using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.Voice;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Hl2Hud
{
    /// <summary>Everything VoiceOverlay and VoiceHeadIcons need to draw one currently-talking player.</summary>
    public class Speaker
    {
        /// <summary>
        /// Also the key into _cache.
        /// </summary>
        public int Id;                 // LabFusion SmallID: cache key
        public string Name;
        public UnityEngine.Texture Icon;   // avatar icon LabFusion fetched for them (may be null)
        public bool Local;
        public float Level;            // 0..1 overall loudness
        public float NameAt;           // Time.time after which Name may be refreshed
        public bool HasHead;
        public UnityEngine.Vector3 HeadPos;
        /// <summary>
        /// Index 0 holds the highest-frequency group and index 5 the lowest. Values run 0..1.
        /// </summary>
        public readonly float[] Bands = new float[6];
    }

    /// <summary>
    /// Snapshot of who is talking over LabFusion, and everything needed to draw them.
    /// Only used after <see cref="Present"/> has confirmed LabFusion is loaded.
    /// </summary>
    internal static class LabFusionBridge
    {
        /// <summary>
        /// Null until the first Present read; never rescanned after that.
        /// </summary>
        private static bool? _present;
        private static Il2CppStructArray<float> _spec;
        /// <summary>
        /// Unity's GetSpectrumData needs a power-of-two length from 64 to 8192. Edges must stay
        /// below this.
        /// </summary>
        private const int SpecN = 256;

        /// <summary>
        /// True if an assembly named LabFusion is loaded. Scanned once and cached.
        /// </summary>
        public static bool Present
        {
            get
            {
                if (!_present.HasValue)
                {
                    // Stays false unless a loaded assembly's simple name is exactly "LabFusion".
                    _present = false;
                    foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name == "LabFusion")
                        {
                            _present = true;
                            break;
                        }
                    }
                }
                return _present.Value;
            }
        }

        /// <param name="output">
        /// Caller-owned list, cleared then refilled in place, in NetworkPlayer.Players
        /// iteration order.
        /// </param>
        /// <param name="includeSelf">Also report the local player's own talking.</param>
        /// <param name="gain">Scales the loudness used for the band meter.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Poll(List<Speaker> output, bool includeSelf, float gain)
        {
            // Cleared first, so a null player list leaves an empty snapshot.
            output.Clear();

            // Spectrum buffer, allocated on first poll.
            if (_spec == null)
                _spec = new Il2CppStructArray<float>(SpecN);

            var players = NetworkPlayer.Players;
            if (players == null)
                return;

            foreach (var np in players)
            {
                try
                {
                    if (np == null)
                        continue;
                    var pid = np.PlayerID;
                    if (pid == null || !pid.IsValid)
                        continue;

                    bool isMe = pid.IsMe;
                    if (isMe && !includeSelf)
                        continue;

                    // --- voice state + loudness --------------------------------
                    bool talking = false;
                    bool haveHead = false;
                    UnityEngine.Vector3 head = default;
                    float amp = 0f;
                    UnityEngine.AudioSource spectrumSrc = null;

                    // The local player never gets a head position, and it takes the amplitude
                    // fallback in FillBands.
                    if (isMe)
                    {
                        // Local player: voice activity and amplitude only, no spectrum.
                        talking = VoiceInfo.HasVoiceActivity && !VoiceInfo.IsMuted;
                        amp = VoiceInfo.VoiceAmplitude;
                    }
                    else
                    {
                        var rv = np.VoiceSource;
                        var vs = rv != null ? rv.VoiceSource : null;
                        // Remote players count as talking only while receiving input and not
                        // muted.
                        if (vs != null && vs.ReceivingInput && !vs.Muted)
                        {
                            talking = true;
                            amp = vs.Amplitude;
                            spectrumSrc = vs.AudioSource;
                        }
                        haveHead = TryHeadPos(np, rv, out head);
                    }

                    if (!talking)
                        continue;

                    // --- cache and fill ----------------------------------------
                    int id = pid.SmallID;
                    // One Speaker per SmallID, reused every poll and never removed here. Entries
                    // in output are these shared instances, so the next poll overwrites them.
                    if (!_cache.TryGetValue(id, out var sp))
                    {
                        sp = new Speaker();
                        _cache[id] = sp;
                    }
                    sp.Id = id;
                    sp.Local = isMe;
                    sp.HasHead = haveHead;
                    // Zero vector when HasHead is false.
                    sp.HeadPos = head;

                    // Name is cached and refreshed every couple of seconds, so a
                    // nickname that arrives later still gets picked up.
                    float now = UnityEngine.Time.time;
                    if (sp.Name == null || now >= sp.NameAt)
                    {
                        sp.Name = DisplayName(np, pid);
                        // A name read at t=10 is kept until t=12.
                        sp.NameAt = now + 2f;
                    }

                    // Re-read every talking frame so a late-arriving icon shows up on its own.
                    var ic = np.Icon;
                    sp.Icon = ic != null ? ic.Texture : null;

                    FillBands(sp, spectrumSrc, amp, gain);
                    output.Add(sp);
                }
                catch
                {
                    // One bad slot must not sink the rest of the snapshot; it is
                    // retried next frame.
                }
            }
        }

        /// <summary>
        /// Where this player's voice is coming from: the rig's Head, Mouth or Headset
        /// transform, in that order, otherwise the voice source's mouth transform.
        /// </summary>
        private static bool TryHeadPos(NetworkPlayer np, RigVoiceSource rv, out UnityEngine.Vector3 pos)
        {
            pos = default;
            try
            {
                var refs = np.RigRefs;
                if (refs != null)
                {
                    var head = refs.Head;
                    // Fallback order: Head, then Mouth, then Headset.
                    if (head == null)
                        head = refs.Mouth;
                    if (head == null)
                        head = refs.Headset;
                    if (head != null)
                    {
                        pos = head.position;
                        return true;
                    }
                }
            }
            catch { /* RigRefs read failed - fall through */ }

            try
            {
                var mouth = rv != null ? rv.Mouth : null;
                if (mouth != null)
                {
                    pos = mouth.position;
                    return true;
                }
            }
            catch { /* mouth transform vanished mid-frame */ }

            return false;
        }

        private static string DisplayName(NetworkPlayer np, PlayerID pid)
        {
            string name = null;
            try
            {
                // Nickname first, then account username, then "Player " plus SmallID, for example
                // "Player 3".
                name = pid.Metadata.Nickname.GetValue();
            }
            catch { /* metadata read failed */ }

            if (string.IsNullOrEmpty(name))
                name = np.Username;                        // account username
            return string.IsNullOrEmpty(name) ? "Player " + pid.SmallID : name;
        }

        /// <summary>
        /// Fills sp.Bands with a 6-band meter from AudioSource.GetSpectrumData. If the
        /// spectrum read comes back flat or fails, falls back to the amplitude scalar
        /// with a noise wobble across the bands. Also sets sp.Level.
        /// </summary>
        private static void FillBands(Speaker sp, UnityEngine.AudioSource src, float amp, float gain)
        {
            bool spectral = false;
            if (src != null)
            {
                try
                {
                    // Channel 0 only. The 256 bins are written into the shared _spec buffer.
                    src.GetSpectrumData(_spec, 0, UnityEngine.FFTWindow.Hamming);

                    // grouping: bins [1,2,4,8,14,24,40) of the 256-point spectrum,
                    // widening with frequency.
                    float total = 0f;
                    // g is 6, one band per adjacent pair in Edges. The [8,14) group averages 6
                    // bins.
                    for (int g = Edges.Length - 1, bi = 0; bi < g; bi++)
                    {
                        float sum = 0f;
                        int from = Edges[bi], to = Edges[bi + 1];
                        for (int k = from; k < to; k++)
                            sum += _spec[k];
                        // Edges are strictly ascending, so the divisor is never zero.
                        float mean = sum / (to - from);
                        total += mean;
                        // Stored in reverse: the lowest-frequency group goes to the
                        // last band, the highest to band 0.
                        sp.Bands[g - 1 - bi] = UnityEngine.Mathf.Clamp01(
                            UnityEngine.Mathf.Pow(mean * 25f * gain, 0.6f));
                    }
                    // The six group means must sum above 0.0004. Otherwise the values just written
                    // are overwritten by the fallback below.
                    spectral = total > 0.0004f;
                }
                catch
                {
                    spectral = false;             // AudioSource torn down mid-read
                }
            }

            if (!spectral)
            {
                // amp 0.2 at gain 1 gives a level of 0.5.
                float level = UnityEngine.Mathf.Clamp01(amp * gain * 2.5f);
                for (int i = 0; i < sp.Bands.Length; i++)
                {
                    // Per-band wobble so the flat fallback still reads as speech.
                    float wob = UnityEngine.Mathf.PerlinNoise(
                        UnityEngine.Time.time * 9f + i * 3.1f, 0.37f);
                    // The noise term scales by 0.45..1, and the tilt runs from ×1.25 at band 0
                    // down to ×0.65 at band 5. Level 0.5, wobble 0.5, band 0 gives 0.5·0.725·1.25
                    // ≈ 0.45.
                    sp.Bands[i] = UnityEngine.Mathf.Clamp01(level * (0.45f + 0.55f * wob)
                                                          * (1.25f - i * 0.12f));
                }
            }

            float peak = 0f, sum2 = 0f;
            for (int i = 0; i < sp.Bands.Length; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, sp.Bands[i]);
                sum2 += sp.Bands[i];
            }
            // The larger of mean×1.6 and peak×0.7. Six bands at 0.5 give max(0.8, 0.35) = 0.8.
            sp.Level = UnityEngine.Mathf.Clamp01(
                UnityEngine.Mathf.Max(sum2 / sp.Bands.Length * 1.6f, peak * 0.7f));
        }

        private static readonly Dictionary<int, Speaker> _cache = new Dictionary<int, Speaker>();
        /// <summary>
        /// Must stay ascending, with the last edge below SpecN. Six bands need seven edges.
        /// </summary>
        private static readonly int[] Edges = { 1, 2, 4, 8, 14, 24, 40 };   // 6 bands, 256-pt FFT
    }
}
