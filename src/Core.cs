/*
 * Drives a head-following HUD once per frame from OnLateUpdate. It hides every element unless the
 * mod is enabled, no scene is loading and the player rig has existed for a full second. When the
 * player is dead it calls RagdollPlayer once and, after a configured delay, ticks the death screen
 * instead of the HUD; on the first alive frame afterwards it calls RecoverPlayer. While alive it
 * feeds health and ammo from GameBridge into the Hud, and when LabFusion is present it drives a
 * voice overlay on the HUD's canvas plus icons over speakers' heads.
 */
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Hl2Hud.Core), "HL2 HUD", "1.0.0", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Hl2Hud
{
    public class Core : MelonMod
    {
        private Hud              _hud;
        private DeathScreen      _death;
        private VoiceOverlay     _voice;
        private VoiceHeadIcons   _icons;
        /// <summary>
        /// Set after the first speaker-icon exception so later failures don't log every frame.
        /// </summary>
        private bool             _iconErrLogged;
        /// <summary>
        /// The Hud the current VoiceOverlay was built on; once _hud is replaced this no longer
        /// matches and the overlay is rebuilt.
        /// </summary>
        private Hud              _voiceHud;
        /// <summary>
        /// Time the current death began, or -1 while alive; this negative sentinel is what limits
        /// the ragdoll and recover calls to the transitions.
        /// </summary>
        private float            _deadSince = -1f;
        private bool             _loggedHealth;
        private int              _lastRigId;
        /// <summary>
        /// MaxValue means not ready, so the t &gt;= _readyAt test fails until a rig has been seen.
        /// </summary>
        private float            _readyAt = float.MaxValue;
        /// <summary>
        /// Starts at 0 so the very first InLevel call polls the loading state at once.
        /// </summary>
        private float            _loadCheckAt;
        private bool             _loading;

        public override void OnInitializeMelon() => Settings.Init();

        public override void OnLateInitializeMelon()
        {
            // A BoneMenu failure is caught so the mod still runs, with settings editable through
            // the preferences file.
            try { HudMenu.Build(); }
            catch (System.Exception e)
            { LoggerInstance.Msg($"BoneMenu not available ({e.GetType().Name}); edit the .cfg to adjust."); }
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            GameBridge.Invalidate();
        }

        /// <summary>
        /// Runs every frame so a BoneMenu change is written about 1.5 seconds after the last
        /// adjustment.
        /// </summary>
        public override void OnUpdate() => Settings.FlushIfDue();

        /// <summary>Waits a beat after a rig first appears, then trusts it.</summary>
        private bool InLevel()
        {
            float t = Time.time;
            if (t >= _loadCheckAt)
            {
                // Poll the loading state at 1Hz.
                _loadCheckAt = t + 1f;
                // Between polls the last result is reused, so a load that begins can go unnoticed
                // for up to a second.
                _loading = GameBridge.IsLoadingScene();
            }
            if (_loading)
            {
                // Resetting both fields restarts the one-second settle delay after loading ends,
                // even if the same rig id returns.
                _lastRigId = 0; _readyAt = float.MaxValue;
                return false;
            }

            int id = GameBridge.RigId();
            if (id == 0)
            { _lastRigId = 0; _readyAt = float.MaxValue; return false; }
            // Example: a new rig appears at t = 12.3, so _readyAt becomes 13.3 and InLevel returns
            // false, keeping everything hidden, until then.
            if (id != _lastRigId)
            {
                _lastRigId = id;
                // Keyed on the rig's identity, not the object reference.
                _readyAt = t + 1.0f;
            }
            return t >= _readyAt;
        }

        private void HideAll()
        {
            if (_hud != null && _hud.Alive) _hud.SetActive(false);
            if (_death != null) _death.End();
            if (_icons != null) _icons.HideAll();
            // Clears the death timer, so the next dead frame is treated as a new death.
            _deadSince = -1f;
        }

        public override void OnLateUpdate()
        {
            // These checks run before any body or health access, so nothing is read while loading
            // or before the rig settles.
            if (!Settings.Enabled.Value) { HideAll(); return; }
            if (!InLevel()) { HideAll(); return; }
            if (Settings.RemoveVignette.Value) GameBridge.SuppressVignette();

            Transform head = GameBridge.Head;
            if (head == null) { HideAll(); return; }

            // With the death screen setting off, dead is always false and the alive path keeps
            // running.
            bool dead = Settings.DeathScreen.Value && GameBridge.IsDead();
            if (dead)
            {
                if (_hud != null && _hud.Alive) _hud.SetActive(false);
                if (_deadSince < 0f)
                {
                    _deadSince = Time.time;
                    GameBridge.RagdollPlayer();
                }
                // Example: death at t = 40.0 with DeathDelay 0.6 shows the death screen from t =
                // 40.6; until then only the HUD is hidden.
                if (Time.time - _deadSince >= Settings.DeathDelay.Value)
                {
                    if (_death == null) _death = new DeathScreen(m => LoggerInstance.Msg(m));
                    _death.Tick(head, GameBridge.BodyTransform(), Time.deltaTime,
                                Settings.DeathVolume.Value, Settings.DeathCamDistance.Value);
                }
                // Returning here skips the HUD and voice updates for the whole death.
                return;
            }

            if (_deadSince >= 0f) { _deadSince = -1f; GameBridge.RecoverPlayer(); }
            if (_death != null) _death.End();
            // A Hud whose Alive is false is replaced; the font setting is read only here, so a
            // NumberFont change applies when the Hud is next rebuilt.
            if (_hud == null || !_hud.Alive)
                _hud = new Hud(Settings.NumberFont.Value, m => LoggerInstance.Msg(m));
            _hud.SetActive(true);
            _hud.Follow(head, Settings.Distance.Value, Settings.Scale.Value);

            // Stays 100 when health can't be read.
            int health = 100;
            if (GameBridge.TryGetHealth(out float cur, out float max))
            {
                // A positive HealthMax overrides the game's max. Example: cur 45, max 60, no
                // override gives ceil(75) = 75; with override 100 it gives 45. Ceiling keeps any
                // positive sliver at 1 or more.
                float denom = Settings.HealthMax.Value > 0f ? Settings.HealthMax.Value : max;
                if (!_loggedHealth) { _loggedHealth = true; LoggerInstance.Msg($"Health raw: {cur} / max {max}"); }
                health = Mathf.Clamp(Mathf.CeilToInt(cur / denom * 100f), 0, 100);
            }

            bool showAmmo = GameBridge.TryGetAmmo(out int mag, out int reserve);
            // With AlwaysAmmo on and nothing from TryGetAmmo, the counter shows an empty magazine
            // and the reserve from TryGetLightReserve.
            if (!showAmmo && Settings.AlwaysAmmo.Value) { mag = 0; reserve = GameBridge.TryGetLightReserve(); showAmmo = true; }

            // Clamping keeps negatives out and caps the magazine at five digits and the reserve at
            // four.
            _hud.Tick(new Hud.State
            {
                NumberScale  = new Vector2(Settings.NumW.Value, Settings.NumH.Value),
                HealthOffset = new Vector2(Settings.HealthX.Value, Settings.HealthY.Value),
                AmmoOffset   = new Vector2(Settings.AmmoX.Value, Settings.AmmoY.Value),
                Scan         = Settings.Scanlines.Value,
                Health       = health,
                ShowAmmo     = showAmmo,
                Mag          = Mathf.Clamp(mag, 0, 99999),
                Reserve      = Mathf.Clamp(reserve, 0, 9999),
            });

            if (Settings.VoiceIndicator.Value && LabFusionBridge.Present)
            {
                // The overlay draws on the Hud's canvas, font and material, so a rebuilt Hud needs
                // a new overlay; ReferenceEquals compares instances.
                if (_voice == null || !ReferenceEquals(_voiceHud, _hud))
                {
                    _voice = new VoiceOverlay(_hud.CanvasRt, _hud.LabelFont, _hud.OverlayMaterial);
                    _voiceHud = _hud;
                }
                _voice.Tick(Time.deltaTime, new VoiceOverlay.Style
                {
                    IncludeSelf = Settings.VoiceShowSelf.Value,
                    Gain    = Settings.VoiceGain.Value,
                    Scale   = Settings.VoiceScale.Value,
                    Opacity = Settings.VoiceOpacity.Value,
                    Spacing = Settings.VoiceSpacing.Value,
                    Offset  = new Vector2(Settings.VoiceX.Value, Settings.VoiceY.Value),
                }, m => LoggerInstance.Msg(m));

                if (_icons == null) _icons = new VoiceHeadIcons();
                // Icon errors are swallowed so they never abort the frame; only the first is
                // logged.
                try
                {
                    if (Settings.VoiceHeadIcon.Value)
                        _icons.Tick(_voice.Speaking, head, Time.deltaTime,
                                    Settings.VoiceIconSize.Value, Settings.VoiceIconHeight.Value,
                                    m => LoggerInstance.Msg(m));
                    else
                        _icons.HideAll();
                }
                catch (System.Exception e)
                {
                    if (!_iconErrLogged)
                    {
                        _iconErrLogged = true;
                        LoggerInstance.Msg($"Speaker icon error: {e.GetType().Name}: {e.Message}");
                    }
                }
            }
            else
            {
                // Hidden, not destroyed, when the indicator is off or LabFusion is absent.
                if (_voice != null) _voice.HideAll();
                if (_icons != null) _icons.HideAll();
            }
        }
    }
}
