using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Data;

namespace Hl2Hud
{
    /// <summary>
    /// All direct calls into the Bonelab game assemblies. Every call here is
    /// wrapped so a failure degrades one visual instead of the whole HUD.
    /// </summary>
    internal static class GameBridge
    {
        // ---- rig / camera lookup -------------------------------------------------

        private static RigManager _rm;
        /// <summary>
        /// Cached main camera; looked up again whenever the cached one is null or destroyed.
        /// </summary>
        private static Camera _cam;
        /// <summary>
        /// Earliest Time.time at which the next RigManager search may run.
        /// </summary>
        private static float _rigSearchAt;

        /// <summary>Forget cached references. Call on scene change.</summary>
        public static void Invalidate()
        {
            _rm = null;
            _cam = null;
            _ph = null;
            _vig = null;
            // Zero lets the first Rig read after a scene change search at once instead of waiting
            // out the old delay.
            _rigSearchAt = 0f;
            _ragdolled = false;
            // Id 0 marks both hand caches as uncached, so the next held object runs a fresh gun
            // lookup.
            _right.Id = _left.Id = 0;
            _right.Gun = _left.Gun = null;
        }

        /// <summary>
        /// Null until a RigManager is found. Misses are retried, but at most once every half
        /// second.
        /// </summary>
        private static RigManager Rig
        {
            get
            {
                // FindObjectOfType is heavy; only retry every 0.5 s.
                if (_rm == null && Time.time >= _rigSearchAt)
                {
                    // The next slot is booked before searching, so a miss still waits. A miss at
                    // t=3.2 allows the next try at 3.7.
                    _rigSearchAt = Time.time + 0.5f;
                    _rm = UnityEngine.Object.FindObjectOfType<RigManager>();
                }
                return _rm;
            }
        }

        /// <summary>Stable id of the current RigManager, or 0.</summary>
        public static int RigId()
        {
            try
            {
                var rm = Rig;
                return rm != null ? rm.GetInstanceID() : 0;
            }
            catch { return 0; }
        }

        // ---- loading screens ---------------------------------------------------
        // True while a LoadingScene component exists in the loaded scenes.

        public static bool IsLoadingScene()
        {
            try { return UnityEngine.Object.FindObjectOfType<LoadingScene>() != null; }
            catch { return false; }
        }

        // ---- player death / catatonia -------------------------------------------

        public static bool IsDead()
        {
            try
            {
                var rm = Rig;
                if (rm == null)
                    return false;
                var h = rm.health;
                if (h == null)
                    return false;
                // Any one signal counts as dead. The max_Health > 0 guard stops a health component
                // that reports 0/0 from reading as dead.
                return !h.alive || h.deathIsImminent || (h.max_Health > 0 && h.curr_Health <= 0f);
            }
            catch (System.Exception e) { Warn("death check", e); return false; }
        }

        /// <summary>
        /// Make the rig go limp: shuts the physics rig down if it is still running,
        /// then ragdolls it, and remembers that it did so.
        /// </summary>
        public static void RagdollPlayer()
        {
            try
            {
                var rm = Rig;
                if (rm == null)
                    return;
                var pr = rm.physicsRig;
                if (pr == null)
                    return;
                // ShutdownRig runs only on a rig that is still up; RagdollRig runs in both cases.
                if (!pr.shutdown)
                    pr.ShutdownRig();
                pr.RagdollRig();
                // Set only after RagdollRig returns, so a throw leaves nothing for RecoverPlayer
                // to undo.
                _ragdolled = true;
            }
            catch (System.Exception e) { Warn("ragdoll", e); }
        }

        /// <summary>
        /// Undo <see cref="RagdollPlayer"/> once the player is alive again, so the
        /// body is not left limp.
        /// </summary>
        public static void RecoverPlayer()
        {
            if (!_ragdolled)
                return;
            // Cleared before any check. If the player is still dead or the rig is gone, recovery
            // is not tried again until the next RagdollPlayer.
            _ragdolled = false;
            try
            {
                var rm = _rm;   // no rig search: only the cached rig is recovered
                if (rm == null)
                    return;
                var h = rm.health;
                if (h == null || !h.alive || h.curr_Health <= 0f)
                    return;
                var pr = rm.physicsRig;
                if (pr == null)
                    return;
                // Un-ragdoll first, then turn the rig back on: the reverse of RagdollPlayer's
                // order.
                pr.UnRagdollRig();
                pr.TurnOnRig();
            }
            catch (System.Exception e) { Warn("un-ragdoll", e); }
        }

        // ---- low-health vignette ------------------------------------------------
        // The game draws its own red low-health overlay through Player_Health.vigRend.
        // The HUD shows health itself, so that renderer is kept disabled.

        private static Player_Health _ph;
        private static Renderer _vig;
        private static bool _ragdolled;
        private static bool _warned;
        private static int _noGunLogs;

        /// <summary>
        /// Keep the game's low-health vignette renderer switched off. Checked every
        /// frame rather than once, since the game may enable it again.
        /// </summary>
        public static void SuppressVignette()
        {
            // A throw clears both cached references, so the next call looks them up from the rig
            // again.
            try
            {
                // Lookup runs only while either reference is missing; after that each call is a
                // single enabled check.
                if (_ph == null || _vig == null)
                {
                    var rm = Rig;
                    if (rm == null)
                        return;
                    var h = rm.health;
                    if (h == null)
                        return;
                    _ph = h.TryCast<Player_Health>();
                    if (_ph == null)
                        return;
                    _vig = _ph.vigRend;
                    if (_vig == null)
                        return;
                }
                // Written only when the game has turned it back on, so frames where it is already
                // off change nothing.
                if (_vig.enabled)
                    _vig.enabled = false;
            }
            catch (System.Exception e) { Warn("vignette", e); _ph = null; _vig = null; }
        }

        /// <summary>
        /// Pelvis of the physics rig, else the knee, else null.
        /// </summary>
        public static Transform BodyTransform()
        {
            try
            {
                var rm = Rig;
                if (rm == null)
                    return null;
                var pr = rm.physicsRig;
                if (pr == null)
                    return null;
                var torso = pr.torso;
                if (torso != null && torso.gPelvis != null)
                    return torso.gPelvis.transform;
                var knee = pr.knee;
                return knee != null ? knee.transform : null;
            }
            catch (System.Exception e) { Warn("body lookup", e); return null; }
        }

        /// <summary>
        /// Bitmask of every layer used by a SkinnedMeshRenderer under the local rig,
        /// inactive ones included. 0 if there is no rig.
        /// </summary>
        public static int AvatarLayerMask()
        {
            // Declared outside the try, so layers collected before a failure are still returned.
            int mask = 0;
            try
            {
                var rm = Rig;
                if (rm == null)
                    return 0;
                var smrs = rm.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < smrs.Length; i++)
                {
                    var smr = smrs[i];
                    if (smr != null)
                        mask |= 1 << smr.gameObject.layer;
                }
            }
            catch (System.Exception e) { Warn("avatar layers", e); }
            return mask;
        }

        public static Camera HeadCam
        {
            get
            {
                if (_cam == null)
                    _cam = Camera.main;
                return _cam;
            }
        }

        public static Transform Head
        {
            get
            {
                var c = HeadCam;
                return c != null ? c.transform : null;
            }
        }

        /// <summary>
        /// Reads current and maximum health from the rig's Health component.
        /// Returns false if unavailable.
        /// </summary>
        public static bool TryGetHealth(out float cur, out float max)
        {
            cur = max = 0f;
            try
            {
                var rm = Rig;
                if (rm == null)
                    return false;
                var h = rm.health;
                if (h == null)
                    return false;
                cur = h.curr_Health;
                max = h.max_Health;
                // cur and max are still written when max is 0 or less, but the result is false
                // then.
                return max > 0f;
            }
            catch (System.Exception e) { Warn("health read", e); return false; }
        }

        private static void Warn(string what, System.Exception e)
        {
            // One warning per session across every category: _warned is never reset, not even by
            // Invalidate.
            if (_warned)
                return;
            _warned = true;
            MelonLogger.Warning($"HL2 HUD: {what} failed ({e.GetType().Name}: {e.Message}); will keep retrying quietly.");
        }

        // ---- held weapon ammo ------------------------------------------------

        // Per-hand cache so the gun lookup only runs when the held object changes.
        // Invalidate() resets these too.
        private sealed class HandCache
        {
            /// <summary>
            /// Instance id of the held object the cached Gun belongs to.
            /// </summary>
            public int Id;                    // 0 = uncached
            public Gun Gun;
        }
        private static readonly HandCache _right = new HandCache();
        private static readonly HandCache _left  = new HandCache();

        /// <summary>
        /// The Gun a hand is currently holding, or null.
        /// Memoized per hand by the held object's instance id, so the gun lookup
        /// runs once per pickup rather than every frame (a null result is cached too).
        /// </summary>
        private static Gun HeldGun(Hand hand, HandCache c)
        {
            if (hand == null)
            {
                c.Id = 0; c.Gun = null;
                return null;
            }

            GameObject go = null;
            try
            {
                // The attached receiver's object is preferred; m_CurrentAttachedGO is only the
                // fallback.
                var recv = hand.AttachedReceiver;
                if (recv != null)
                    go = recv.gameObject;
            }
            catch { /* some hands have no receiver at all */ }
            if (go == null)
                go = hand.m_CurrentAttachedGO;      // attach in progress
            if (go == null)
            {
                c.Id = 0; c.Gun = null;
                return null;                        // empty hand: nothing to show, nothing to cache
            }

            int id = go.GetInstanceID();
            // A new held object triggers one lookup; holding the same object keeps the cached
            // answer, including a cached null.
            if (id != c.Id)
            {
                c.Id = id;
                c.Gun = LocateGun(go);              // null is a VALID memoized answer
            }
            return c.Gun;
        }

        /// <summary>
        /// Looks for a Gun above the attached object, then anywhere under its root.
        /// </summary>
        private static Gun LocateGun(GameObject go)
        {
            // Parents are checked first, then the whole hierarchy under the root, inactive
            // children included.
            var gun = go.GetComponentInParent<Gun>();
            if (gun == null)
            {
                var root = go.transform.root;
                if (root != null)
                    gun = root.GetComponentInChildren<Gun>(true);
            }
            // At most three such messages per session; the counter is never reset.
            if (gun == null && _noGunLogs < 3)
            {
                _noGunLogs++;
                MelonLogger.Msg($"HL2 HUD: holding '{go.name}' but found no Gun on it (ammo panel stays hidden).");
            }
            return gun;
        }

        /// <summary>
        /// Rounds left in the weapon the player is holding, and what is packed for it.
        /// Right hand wins if both are armed. Returns false with no held gun.
        /// </summary>
        public static bool TryGetAmmo(out int mag, out int reserve)
        {
            mag = reserve = 0;
            try
            {
                var rm = Rig;
                if (rm == null)
                    return false;
                var pr = rm.physicsRig;
                if (pr == null)
                    return false;

                // Left hand is checked only when the right holds no gun.
                var gun = HeldGun(pr.rightHand, _right);
                if (gun == null)
                    gun = HeldGun(pr.leftHand, _left);
                if (gun == null)
                    return false;

                mag = gun.AmmoCount();

                // Reserve is the inventory count for the cartridge of the loaded
                // magazine, or the gun's default cartridge if there is none.
                CartridgeData cart = null;
                var ms = gun.MagazineState;
                if (ms != null)
                    cart = ms.cartridgeData;
                if (cart == null)
                    cart = gun.defaultCartridge;

                var inv = AmmoInventory.Instance;
                if (inv != null && cart != null)
                    reserve = inv.GetCartridgeCount(cart);
                // True as soon as a gun is held. Reserve stays 0 when no cartridge or inventory is
                // found.
                return true;
            }
            catch (System.Exception e) { Warn("ammo read", e); mag = reserve = 0; return false; }
        }

        /// <summary>
        /// Light rounds packed across the whole inventory. Zero if the inventory or
        /// its light ammo group is missing.
        /// </summary>
        public static int TryGetLightReserve()
        {
            try { return LightReserveUnsafe(); }
            catch (System.Exception e) { Warn("pouch read", e); return 0; }
        }

        private static int LightReserveUnsafe()
        {
            var inv = AmmoInventory.Instance;
            if (inv == null || inv.lightAmmoGroup == null)
                return 0;
            int total = 0;
            var carts = inv.lightAmmoGroup.cartridges;
            if (carts == null)
                return 0;
            // Null cartridge entries are skipped; every other count is summed.
            foreach (var c in carts)
                if (c != null)
                    total += inv.GetCartridgeCount(c);
            return total;
        }
    }
}
