// The example host: does the part of MelonLoader and the game that these machines lack. It loads
// the mod as the loader does, builds a level from the stand-ins, runs the commands read from
// standard input (README.md) and, after each `frames`, prints what a player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.Voice;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// The avatar mesh goes on this layer, and the head camera's culling mask leaves it out: ~(1
    /// &lt;&lt; 8) prints as mask 0xFFFFFEFF.
    /// </summary>
    private const int AvatarLayer = 8;
    /// <summary>
    /// A `load` lasts this many frames before the level is rebuilt, which is one second at the 1/60
    /// s frame step.
    /// </summary>
    private const int LoadingFrames = 60;
    /// <summary>
    /// This is looked up by the command word only when a line fails; a word missing here makes the
    /// error read "unknown command".
    /// </summary>
    private static readonly Dictionary<string, string> Usage = new()
    {
        ["frames"] = "frames N", ["health"] = "health CUR MAX", ["die"] = "die", ["revive"] = "revive",
        ["hold"] = "hold HAND MAG CART | hold HAND thing", ["drop"] = "drop HAND", ["pouch"] = "pouch CART N [light]",
        ["load"] = "load", ["talk"] = "talk ID NAME AMP [HZ]", ["hush"] = "hush ID", ["self"] = "self AMP",
        ["menu"] = "menu NAME VALUE",
    };
    /// <summary>
    /// There is one CartridgeData per name for the whole run, so `hold` and `pouch` naming the same
    /// cartridge share one object, even across a `load`.
    /// </summary>
    private static readonly Dictionary<string, CartridgeData> Carts = new();
    private static MelonMod _mod;
    private static Player_Health _health;
    private static PhysicsRig _rig;
    private static AmmoInventory _inventory;
    /// <summary>
    /// _frame is never reset, so Time.time keeps rising across loads; _loadingLeft is 0 when no
    /// load is pending.
    /// </summary>
    private static int _frame, _loadingLeft;

    private static void Main()
    {
        // This makes float.Parse accept "0.5" and the printed numbers use a dot, whatever the
        // machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string dir = AppContext.BaseDirectory;
        // The optional mods first, when they are there, then the mod that names its class.
        foreach (var optional in new[] { "LabFusion", "BoneLib" })
            if (File.Exists(Path.Combine(dir, optional + ".dll")))
                Assembly.LoadFrom(Path.Combine(dir, optional + ".dll"));
        var info = Assembly.LoadFrom(Path.Combine(dir, "Hl2Hud.dll")).GetCustomAttribute<MelonInfoAttribute>();
        Console.WriteLine($"Loading {info.Name} {info.Version}");
        // Both initialize calls run before BuildLevel, so the mod is initialized before its first
        // OnSceneWasInitialized.
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.OnInitializeMelon();
        _mod.OnLateInitializeMelon();
        BuildLevel();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces count as one separator; tabs do not split words.
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Empty lines and lines starting with # are skipped, so the input can carry remarks.
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            try { Run(w); }
            catch (Exception e)
            {
                // Indexing past the last word means too few were given: "health 50" reads w[2] and
                // is reported as "a value is missing (usage: health CUR MAX)".
                string why = e is IndexOutOfRangeException ? "a value is missing" : e.Message.ReplaceLineEndings(" ").Trim();
                Console.WriteLine(Usage.TryGetValue(w[0], out var u) ? $"bad line '{line}': {why} (usage: {u})" : $"bad line '{line}': unknown command");
            }
        }
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            // Only `frames` prints; the other commands change state silently until the next
            // `frames`.
            case "frames": Frames(int.Parse(w[1])); Print(); break;
            // This sets the fields only, so `health 0 100` alone leaves the player alive.
            case "health": _health.curr_Health = float.Parse(w[1]); _health.max_Health = float.Parse(w[2]); break;
            case "die": _health.curr_Health = 0f; _health.alive = false; break;
            case "revive": _health.alive = true; _health.curr_Health = _health.max_Health; break;
            // "hold right thing" grips a plain object and never reads w[3]; otherwise w[2] is the
            // round count or "-" and w[3] the cartridge, as in "hold left 12 9mm".
            case "hold": Hold(HandOf(w[1]), w[2], w[2] == "thing" ? null : w[3]); break;
            // This clears both links Hold sets; the gripped object stays in the level.
            case "drop": var hand = HandOf(w[1]); hand.AttachedReceiver = null; hand.m_CurrentAttachedGO = null; break;
            case "pouch": Pouch(Cart(w[1]), int.Parse(w[2]), w.Length > 3 && w[3] == "light"); break;
            // This only starts the countdown; Frames rebuilds the level when it runs out, and this
            // LoadingScreen root goes with the old level.
            case "load": new GameObject("LoadingScreen").AddComponent<LoadingScene>(); _loadingLeft = LoadingFrames; break;
            case "talk": Talk(byte.Parse(w[1]), w[2] == "-" ? null : w[2], float.Parse(w[3]), w.Length > 4 ? float.Parse(w[4]) : 0f); break;
            case "hush": Hush(byte.Parse(w[1])); break;
            case "self": Self(float.Parse(w[1])); break;
            // Every word between the command and the last one is the control's name, so "menu Hud
            // scale 1.5" sets "Hud scale" to 1.5; "menu Hud" has no value and is reported as
            // missing one.
            case "menu": Menu(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w.Length > 2 ? w[^1] : throw new IndexOutOfRangeException()); break;
            // Main reports "unknown command" because the word is not in Usage.
            default: throw new ArgumentException("unknown command");
        }
    }

    /// <summary>A rig with health, vignette, pelvis, knee, both hands and an avatar mesh on its own
    /// layer; a head camera tagged MainCamera at 1.7 m; an ammo inventory.</summary>
    private static void BuildLevel()
    {
        var rigGo = new GameObject("RigManager");
        var rm = rigGo.AddComponent<RigManager>();
        rm.health = _health = rigGo.AddComponent<Player_Health>();
        _health.vigRend = Child("Vignette", rigGo, Vector3.zero).AddComponent<Renderer>();
        var pr = Child("PhysicsRig", rigGo, Vector3.zero);
        rm.physicsRig = _rig = pr.AddComponent<PhysicsRig>();
        // With the rig at the origin, heights are in metres: pelvis 1, knee 0.5, hands 1.2 (0.3 to
        // each side and 0.3 forward) and head 1.7.
        _rig.torso = new Torso { gPelvis = Child("Pelvis", pr, new Vector3(0f, 1f, 0f)) };
        _rig.knee = Child("Knee", pr, new Vector3(0f, 0.5f, 0f));
        _rig.rightHand = Child("RightHand", pr, new Vector3(0.3f, 1.2f, 0.3f)).AddComponent<Hand>();
        _rig.leftHand = Child("LeftHand", pr, new Vector3(-0.3f, 1.2f, 0.3f)).AddComponent<Hand>();
        var avatar = Child("Avatar", rigGo, Vector3.zero);
        avatar.layer = AvatarLayer;
        avatar.AddComponent<SkinnedMeshRenderer>();
        var head = Child("Head", rigGo, new Vector3(0f, 1.7f, 0f));
        head.tag = "MainCamera";
        head.AddComponent<Camera>().cullingMask = ~(1 << AvatarLayer);
        // Each build makes a new, empty inventory and points the static Instance at it, so pouch
        // counts set before a `load` are gone after it.
        AmmoInventory.Instance = _inventory = new GameObject("AmmoInventory").AddComponent<AmmoInventory>();
        // This is called once the whole rig exists, with index 1 and name "Level" every time, also
        // after a load.
        _mod.OnSceneWasInitialized(1, "Level");
    }

    private static GameObject Child(string name, GameObject parent, Vector3 at)
    {
        var go = new GameObject(name);
        // With worldPositionStays false, `at` is the local position; under the unrotated rig at
        // the origin it is also the world position.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>Frames of 1/60 s; a pending load ends on its last loading frame with the old level
    /// unloaded and a new one built.</summary>
    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            _frame++;
            // Time.time is derived from the count, not summed, so frame 90 gives 1.50.
            Time.time = _frame / 60f;
            Time.deltaTime = 1f / 60f;
            // The rebuild comes before OnUpdate on the frame the count reaches 0, so `load` then
            // `frames 60` ends with that frame's update already seeing the fresh rig.
            if (_loadingLeft > 0 && --_loadingLeft == 0) { GameObject.UnloadScene(); BuildLevel(); }
            _mod.OnUpdate();
            _mod.OnLateUpdate();
        }
    }

    private static Hand HandOf(string side) =>
        side == "right" ? _rig.rightHand : side == "left" ? _rig.leftHand : throw new ArgumentException("HAND is right or left");

    private static CartridgeData Cart(string name)
    {
        // The object is created on first use, and later calls with the same name return it.
        if (!Carts.TryGetValue(name, out var c)) Carts[name] = c = new CartridgeData { name = name };
        return c;
    }

    /// <summary>The hand grips a gun's grip (or a thing with no gun), as the game attaches it.</summary>
    private static void Hold(Hand hand, string mag, string cart)
    {
        GameObject grip;
        if (cart == null) grip = new GameObject("Thing");
        else
        {
            var gunGo = new GameObject("Gun_" + cart);
            var gun = gunGo.AddComponent<Gun>();
            gun.defaultCartridge = Cart(cart);
            // "-" leaves MagazineState unset; otherwise the magazine holds MAG rounds of the gun's
            // default cartridge.
            if (mag != "-") gun.MagazineState = new MagazineState { cartridgeData = Cart(cart), count = int.Parse(mag) };
            // The hand grips this child, so the Gun sits one parent above what the hand holds.
            grip = Child("Grip", gunGo, Vector3.zero);
        }
        hand.AttachedReceiver = grip.transform;
        hand.m_CurrentAttachedGO = grip;
    }

    private static void Pouch(CartridgeData cart, int count, bool light)
    {
        // This overwrites the count for the cartridge rather than adding to it.
        _inventory.counts[cart] = count;
        // "light" adds the cartridge to the group at most once; a later pouch without "light" does
        // not remove it.
        if (light && !_inventory.lightAmmoGroup.cartridges.Contains(cart)) _inventory.lightAmmoGroup.cartridges.Add(cart);
    }

    // The LabFusion and BoneLib calls sit in methods of their own, so that a missing dll fails
    // only the line that needs it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Talk(byte id, string name, float amp, float hz)
    {
        // A later talk with the same ID updates this player instead of adding another.
        var np = Remote(id);
        if (np == null)
        {
            // The head survives a `load` and stands 2 m ahead at eye height with x equal to the
            // ID, so ID 3 sits at (3, 1.7, 2).
            var head = new GameObject("RemoteHead" + id);
            Object.DontDestroyOnLoad(head);
            head.transform.position = new Vector3(id, 1.7f, 2f);
            np = new NetworkPlayer
            {
                PlayerID = new PlayerID { SmallID = id },
                RigRefs = new RigRefs { Head = head.transform },
                VoiceSource = new RigVoiceSource { VoiceSource = new VoiceSource(), Mouth = head.transform },
            };
            NetworkPlayer.Players.Add(np);
        }
        // A named player has an avatar icon; "-" is a player with no name and no icon.
        np.PlayerID.Metadata.Nickname.SetValue(name);
        np.Icon = name == null ? null : new AvatarIcon { Texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Icon_" + name } };
        var vs = np.VoiceSource.VoiceSource;
        // This is set on every talk, so it undoes an earlier hush.
        vs.ReceivingInput = true;
        vs.Amplitude = amp;
        // This is cleared first, so a talk without HZ links no source; an earlier Voice object
        // stays but is no longer this player's.
        vs.AudioSource = null;
        if (hz > 0f)
        {
            var go = new GameObject("Voice" + id);
            Object.DontDestroyOnLoad(go);
            vs.AudioSource = go.AddComponent<AudioSource>();
            // 4800 samples at 48000 Hz give a 0.1 s mono sine of peak AMP; HZ 440 gives 44 cycles.
            var tone = new float[4800];
            for (int i = 0; i < tone.Length; i++) tone[i] = amp * MathF.Sin(2f * MathF.PI * hz * i / 48000f);
            vs.AudioSource.clip = AudioClip.Create("Tone" + hz, tone.Length, 1, 48000, false);
            vs.AudioSource.clip.SetData(tone, 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Hush(byte id) =>
        (Remote(id) ?? throw new ArgumentException($"player {id} has not talked")).VoiceSource.VoiceSource.ReceivingInput = false;

    /// <summary>
    /// The local player is skipped, so the entry Self adds never matches here.
    /// </summary>
    private static NetworkPlayer Remote(byte id) => NetworkPlayer.Players.FirstOrDefault(p => !p.PlayerID.IsMe && p.PlayerID.SmallID == id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Self(float amp)
    {
        if (!NetworkPlayer.Players.Any(p => p.PlayerID.IsMe))
            NetworkPlayer.Players.Add(new NetworkPlayer { PlayerID = new PlayerID { IsMe = true }, Username = "Self" });
        // Any AMP above 0 counts as speaking.
        VoiceInfo.HasVoiceActivity = amp > 0f;
        VoiceInfo.VoiceAmplitude = amp;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Menu(string name, string value)
    {
        // A name that yields no float or bool control falls to default and throws.
        switch (Page.Root.Find(name))
        {
            case FloatElement f: f.Value = float.Parse(value); break;
            case BoolElement b: b.Value = bool.Parse(value); break;
            default: throw new ArgumentException($"no BoneMenu control '{name}'");
        }
    }

    /// <summary>
    /// Names are joined from the root down, e.g. "RigManager/PhysicsRig/RightHand".
    /// </summary>
    private static string PathOf(Transform t) => t.parent == null ? t.gameObject.name : PathOf(t.parent) + "/" + t.gameObject.name;

    private static void Print()
    {
        Console.WriteLine($"-- t={Time.time:0.00}");
        // Only enabled canvases on active objects are listed, in creation order.
        foreach (var c in Object.FindObjectsOfType<Canvas>().Where(c => c.enabled))
            Console.WriteLine($"canvas {PathOf(c.transform)} {c.renderMode} at {c.transform.position} scale {c.transform.lossyScale.x:0.00000} facing {c.transform.forward}");
        foreach (var g in Object.FindObjectsOfType<Graphic>().Where(g => g.enabled))
        {
            var r = g.rectTransform.rect;
            Console.WriteLine(g switch
            {
                Text t => $"text {PathOf(g.transform)} \"{t.text}\" {g.color}",
                RawImage ri => $"rawimage {PathOf(g.transform)} {ri.texture?.name} {g.color} {r.width:0}x{r.height:0}",
                _ => $"image {PathOf(g.transform)} {g.color} {r.width:0}x{r.height:0}",
            });
        }
        foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
            Console.WriteLine($"camera {PathOf(cam.transform)} at {cam.transform.position} mask 0x{cam.cullingMask:X8}"
                              + (cam.targetTexture != null ? $" into {cam.targetTexture.name} {cam.targetTexture.width}x{cam.targetTexture.height}" : ""));
        // Only sources whose playing is set are listed.
        foreach (var a in Object.FindObjectsOfType<AudioSource>().Where(a => a.playing != null))
            Console.WriteLine($"audio {PathOf(a.transform)} {a.playing.name} volume {a.volume:0.00}");
        Console.WriteLine($"vignette {(_health.vigRend.enabled ? "on" : "off")}");
        Console.WriteLine($"rig health {_health.curr_Health:0.##}/{_health.max_Health:0.##} {(_health.alive ? "alive" : "dead")}, "
                          + $"{(_rig.shutdown ? "shut down" : "running")}, {(_rig.ragdolled ? "ragdolled" : "standing")}, ragdolled {_rig.ragdolls}x");
    }
}
