/*
 * Builds one BoneMenu page whose sliders and toggles edit Settings entries live. Every callback
 * takes the same two steps: write the new value into the MelonPreferences entry, which Core reads
 * again on its next frame, then call Settings.MarkDirty so the save happens once the user stops
 * adjusting. Each control starts from the entry's current value, so Build needs Settings.Init to
 * have run first; Core calls Init in OnInitializeMelon and Build later in OnLateInitializeMelon.
 */
using BoneLib.BoneMenu;

namespace Hl2Hud
{
    internal static class HudMenu
    {
        // NoInlining: BoneMenu is optional — a missing assembly must throw inside a catch,
        // not at the caller's JIT (which would skip OnLateInitializeMelon entirely).
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Build()
        {
            // All controls hang off this page, and Hud.Yellow colours every entry.
            var root = Page.Root.CreatePage("HL2 HUD", Hud.Yellow);

            // After the colour, CreateFloat takes start value, step, minimum and maximum: distance
            // and scale move in 0.05 steps between 0.3 and 3.0.
            root.CreateFloat("Distance", Hud.Yellow, Settings.Distance.Value, 0.05f, 0.3f, 3.0f,
                v => { Settings.Distance.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Scale", Hud.Yellow, Settings.Scale.Value, 0.05f, 0.3f, 3.0f,
                v => { Settings.Scale.Value = v; Settings.MarkDirty(); });

            // Offsets step by 5 within ±400 horizontally and ±300 vertically; the voice offsets
            // further down use the same ranges.
            root.CreateFloat("Health X", Hud.Yellow, Settings.HealthX.Value, 5f, -400f, 400f,
                v => { Settings.HealthX.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Health Y", Hud.Yellow, Settings.HealthY.Value, 5f, -300f, 300f,
                v => { Settings.HealthY.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Ammo X", Hud.Yellow, Settings.AmmoX.Value, 5f, -400f, 400f,
                v => { Settings.AmmoX.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Ammo Y", Hud.Yellow, Settings.AmmoY.Value, 5f, -300f, 300f,
                v => { Settings.AmmoY.Value = v; Settings.MarkDirty(); });

            // Width and height become the x and y of Hud.State.NumberScale each frame.
            root.CreateFloat("Number Width", Hud.Yellow, Settings.NumW.Value, 0.05f, 0.4f, 1.5f,
                v => { Settings.NumW.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Number Height", Hud.Yellow, Settings.NumH.Value, 0.05f, 0.6f, 2.0f,
                v => { Settings.NumH.Value = v; Settings.MarkDirty(); });
            // Scanline strength tops out at 0.8.
            root.CreateFloat("Scanlines", Hud.Yellow, Settings.Scanlines.Value, 0.05f, 0f, 0.8f,
                v => { Settings.Scanlines.Value = v; Settings.MarkDirty(); });

            // Turning this off makes Core treat the player as alive even when dead, so the HUD
            // stays up.
            root.CreateBool("Death Screen", Hud.Yellow, Settings.DeathScreen.Value,
                v => { Settings.DeathScreen.Value = v; Settings.MarkDirty(); });
            // While on, Core suppresses the vignette on every in-level frame.
            root.CreateBool("Remove Vignette", Hud.Yellow, Settings.RemoveVignette.Value,
                v => { Settings.RemoveVignette.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Death Volume", Hud.Yellow, Settings.DeathVolume.Value, 0.1f, 0f, 1f,
                v => { Settings.DeathVolume.Value = v; Settings.MarkDirty(); });
            // Seconds Core waits after death before the death screen; 0 shows it on the first dead
            // frame.
            root.CreateFloat("Death Cam Delay", Hud.Yellow, Settings.DeathDelay.Value, 0.1f, 0f, 3f,
                v => { Settings.DeathDelay.Value = v; Settings.MarkDirty(); });
            // Passed to DeathScreen.Tick as the camera distance on every death-screen frame.
            root.CreateFloat("Death Cam Distance", Hud.Yellow, Settings.DeathCamDistance.Value, 0.25f, 1f, 6f,
                v => { Settings.DeathCamDistance.Value = v; Settings.MarkDirty(); });

            // Takes effect only when LabFusion is present.
            root.CreateBool("Voice Indicator", Hud.Yellow, Settings.VoiceIndicator.Value,
                v => { Settings.VoiceIndicator.Value = v; Settings.MarkDirty(); });
            root.CreateBool("Voice Show Self", Hud.Yellow, Settings.VoiceShowSelf.Value,
                v => { Settings.VoiceShowSelf.Value = v; Settings.MarkDirty(); });
            // Gain starts at 0.2, so the slider cannot reach zero.
            root.CreateFloat("Voice Flash Gain", Hud.Yellow, Settings.VoiceGain.Value, 0.2f, 0.2f, 4f,
                v => { Settings.VoiceGain.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Size", Hud.Yellow, Settings.VoiceScale.Value, 0.1f, 0.5f, 2.5f,
                v => { Settings.VoiceScale.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Opacity", Hud.Yellow, Settings.VoiceOpacity.Value, 0.05f, 0f, 1f,
                v => { Settings.VoiceOpacity.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Spacing", Hud.Yellow, Settings.VoiceSpacing.Value, 2f, 0f, 40f,
                v => { Settings.VoiceSpacing.Value = v; Settings.MarkDirty(); });
            // Off hides the head icons while the voice overlay keeps running.
            root.CreateBool("Voice Head Icon", Hud.Yellow, Settings.VoiceHeadIcon.Value,
                v => { Settings.VoiceHeadIcon.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Icon Size", Hud.Yellow, Settings.VoiceIconSize.Value, 0.02f, 0.08f, 0.6f,
                v => { Settings.VoiceIconSize.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Icon Height", Hud.Yellow, Settings.VoiceIconHeight.Value, 0.05f, 0.1f, 1.5f,
                v => { Settings.VoiceIconHeight.Value = v; Settings.MarkDirty(); });

            root.CreateFloat("Voice X", Hud.Yellow, Settings.VoiceX.Value, 5f, -400f, 400f,
                v => { Settings.VoiceX.Value = v; Settings.MarkDirty(); });
            root.CreateFloat("Voice Y", Hud.Yellow, Settings.VoiceY.Value, 5f, -300f, 300f,
                v => { Settings.VoiceY.Value = v; Settings.MarkDirty(); });

            // Enabled, HealthMaxOverride and NumberFont have no control on this page and change
            // through the preferences file.
            root.CreateBool("Always Show Ammo", Hud.Yellow, Settings.AlwaysAmmo.Value,
                v => { Settings.AlwaysAmmo.Value = v; Settings.MarkDirty(); });
        }
    }
}
