/*
 * Declares every preference of the mod as a MelonPreferences entry in one category and saves
 * changes lazily. Init creates the entries with their defaults, so every field stays null until it
 * runs; Core calls it from OnInitializeMelon before anything reads them. Menu callbacks set a
 * value and call MarkDirty, and FlushIfDue, called each frame, saves preferences once 1.5 seconds
 * pass without another change.
 */
using MelonLoader;

namespace Hl2Hud
{
    internal static class Settings
    {
        /// <summary>
        /// Public so the menu and Core read and write .Value directly; field names differ from the
        /// stored keys given in Init.
        /// </summary>
        public static MelonPreferences_Entry<bool>  Enabled;
        public static MelonPreferences_Entry<bool>  AlwaysAmmo;
        public static MelonPreferences_Entry<float> Distance;
        public static MelonPreferences_Entry<float> Scale;
        public static MelonPreferences_Entry<float> NumW, NumH;
        public static MelonPreferences_Entry<float> HealthX, HealthY;
        public static MelonPreferences_Entry<float> AmmoX, AmmoY;
        public static MelonPreferences_Entry<float> HealthMax;
        public static MelonPreferences_Entry<float> Scanlines;
        public static MelonPreferences_Entry<bool>  DeathScreen;
        public static MelonPreferences_Entry<bool>  RemoveVignette;
        public static MelonPreferences_Entry<bool>  DeathHeadLocked;
        public static MelonPreferences_Entry<bool>  VoiceIndicator;
        public static MelonPreferences_Entry<bool>  VoiceShowSelf;
        public static MelonPreferences_Entry<bool>  VoiceHeadIcon;
        public static MelonPreferences_Entry<float> DeathVolume;
        public static MelonPreferences_Entry<float> DeathCamDistance;
        public static MelonPreferences_Entry<float> DeathDelay;
        public static MelonPreferences_Entry<float> VoiceGain;
        public static MelonPreferences_Entry<float> VoiceX, VoiceY;
        public static MelonPreferences_Entry<float> VoiceScale;
        public static MelonPreferences_Entry<float> VoiceOpacity;
        public static MelonPreferences_Entry<float> VoiceSpacing;
        public static MelonPreferences_Entry<float> VoiceIconSize;
        public static MelonPreferences_Entry<float> VoiceIconHeight;
        public static MelonPreferences_Entry<string> NumberFont;

        /// <summary>
        /// Entries are identified in the file by their keys, e.g. HealthX is stored as
        /// HealthOffsetX, so renaming a key leaves the saved value behind and the default applies.
        /// </summary>
        public static void Init()
        {
            // The category identifier names the section these entries are saved under.
            var c = MelonPreferences.CreateCategory("Hl2Hud");
            Enabled         = c.CreateEntry("Enabled", true);
            AlwaysAmmo      = c.CreateEntry("AlwaysShowAmmo", false);
            Distance        = c.CreateEntry("Distance", 1.2f);
            Scale           = c.CreateEntry("Scale", 1.0f);
            NumW            = c.CreateEntry("NumberWidth", 0.75f);
            NumH            = c.CreateEntry("NumberHeight", 1.15f);
            HealthX         = c.CreateEntry("HealthOffsetX", 0f);
            HealthY         = c.CreateEntry("HealthOffsetY", 0f);
            AmmoX           = c.CreateEntry("AmmoOffsetX", 0f);
            AmmoY           = c.CreateEntry("AmmoOffsetY", 0f);
            // 0 keeps the game's own max health; any positive value replaces it as the 100% point.
            HealthMax       = c.CreateEntry("HealthMaxOverride", 0f);
            Scanlines       = c.CreateEntry("ScanlineStrength", 0.30f);
            DeathScreen     = c.CreateEntry("DeathScreen", true);
            RemoveVignette  = c.CreateEntry("RemoveVignette", true);
            DeathHeadLocked = c.CreateEntry("DeathScreenHeadLocked", false);
            DeathVolume     = c.CreateEntry("DeathVolume", 0.8f);
            DeathCamDistance= c.CreateEntry("DeathCamDistance", 2.4f);
            // In seconds, compared against time since death in Core.
            DeathDelay      = c.CreateEntry("DeathScreenDelay", 0.6f);
            VoiceIndicator  = c.CreateEntry("VoiceIndicator", true);
            VoiceShowSelf   = c.CreateEntry("VoiceShowSelf", false);
            VoiceGain       = c.CreateEntry("VoiceFlashGain", 1.0f);
            VoiceX          = c.CreateEntry("VoiceOffsetX", 0f);
            VoiceY          = c.CreateEntry("VoiceOffsetY", 0f);
            VoiceScale      = c.CreateEntry("VoiceScale", 1.0f);
            VoiceOpacity    = c.CreateEntry("VoiceOpacity", 0.5f);
            VoiceSpacing    = c.CreateEntry("VoiceSpacing", 6f);
            VoiceHeadIcon   = c.CreateEntry("VoiceHeadIcon", true);
            VoiceIconSize   = c.CreateEntry("VoiceIconSize", 0.22f);
            VoiceIconHeight = c.CreateEntry("VoiceIconHeightAboveHead", 0.4f);
            NumberFont      = c.CreateEntry("NumberFont", "");
        }

        /// <summary>Debounced save; callers mark dirty from BoneMenu sliders.</summary>
        public static void MarkDirty() => _dirtyAt = UnityEngine.Time.time;
        /// <summary>
        /// Saves at most once per burst of changes. Example: marks at t = 20.0 and 20.8 push the
        /// deadline, so the save happens on the first frame after t = 22.3, and _dirtyAt returns to
        /// -1.
        /// </summary>
        public static void FlushIfDue()
        {
            if (_dirtyAt >= 0f && UnityEngine.Time.time - _dirtyAt > 1.5f)
            { MelonPreferences.Save(); _dirtyAt = -1f; }
        }
        /// <summary>
        /// -1 means nothing pending; a mark at Time.time 0 still counts because the test is &gt;=
        /// 0.
        /// </summary>
        private static float _dirtyAt = -1f;
    }
}
