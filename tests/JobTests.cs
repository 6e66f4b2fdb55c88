/*
 * Drives the example host with short command scripts, each optionally run under a MelonPreferences
 * cfg, and checks the text the host writes. Run returns that output and the folder it ran in.
 * Prints splits the output into entries that the assertions index as one per frames command, with
 * Settle alone filling p[0]. Count tallies a phrase in the whole output, and Size reads an
 * element's dimensions from one entry.
 */
using System.IO;
using Xunit;
using static Hl2Hud.Tests.Host;

namespace Hl2Hud.Tests;

/// <summary>One test for each of the nine jobs, through the example host.</summary>
public class JobTests
{
    [Fact]
    public void Start_FindsTheModByItsAttribute_AndTakesTheCfgOverTheDefaults()
    {
        // Health 20 against the overridden maximum of 50 reads as 40 percent, and Scale 2.0 gives
        // a canvas scale of 0.00200, twice the 0.00100 seen with defaults.
        var (o, _) = Run("health 20 100\nframes 70\ndie\nframes 40",
            cfg: "HealthMaxOverride = 50.0\nNumberFont = \"DejaVuSans\"\nDeathScreenHeadLocked = true\nScale = 2.0\n");
        var p = Prints(o);
        Assert.StartsWith("Loading HL2 HUD", o);
        Assert.Contains("[HL2 HUD] Number font: DejaVuSans", p[0]);
        Assert.Contains("Hl2Hud_Root WorldSpace at (0.00, 1.70, 1.20) scale 0.00200", p[0]);
        Assert.Contains("HealthPanel/Number \"40\"", p[0]);
        // With DeathScreenHeadLocked the death canvas hangs under the head at z 0.90 instead of
        // being a screen-space canvas.
        Assert.Contains("canvas RigManager/Head/Hl2DeathScreen WorldSpace at (0.00, 1.70, 0.90)", p[1]);
    }

    [Fact]
    public void BoneMenu_ControlsWriteTheirEntryAtOnce_AndTheFileKeepsThem()
    {
        // The Distance of 9 is stored and applied as 3.0, so the canvas sits at z 3.00 rather than
        // the default 1.20; three menu changes still give only one save line.
        var (o, dir) = Run($"{Settle}\nmenu Scale 1.5\nmenu Always Show Ammo true\nmenu Distance 9\nframes 1\nframes 120");
        var p = Prints(o);
        Assert.Contains("Hl2Hud_Root WorldSpace at (0.00, 1.70, 3.00) scale 0.00150", p[1]);
        Assert.Contains("AmmoPanel/Mag \"0\"", p[1]);
        Assert.Equal(1, Count(o, "Preferences saved"));
        var cfg = File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("Scale = 1.5", cfg);
        Assert.Contains("AlwaysShowAmmo = true", cfg);
        Assert.Contains("Distance = 3.0", cfg);
    }

    [Fact]
    public void LevelGate_HidesEverythingForTheRigsFirstSecond_AndWhileDisabled()
    {
        // After 55 frames the gate still holds, so no canvas is printed and the vignette stays on;
        // ten frames more bring the HUD.
        var p = Prints(Run("frames 55\nframes 10").Out);
        Assert.DoesNotContain("canvas", p[0]);
        Assert.Contains("vignette on", p[0]);
        Assert.Contains("canvas RigManager/Head/Hl2Hud_Root", p[1]);

        // With Enabled false, neither the HUD nor the ragdoll on death ever appears.
        var off = Run("frames 120\ndie\nframes 60", cfg: "Enabled = false\n").Out;
        Assert.DoesNotContain("canvas", off);
        Assert.DoesNotContain("ragdolled 1x", off);
    }

    [Fact]
    public void HealthPanel_ShowsThePercentOnTheHeadCanvas_PulsingRedWhenLow()
    {
        var p = Prints(Run($"health 20 100\n{Settle}\nframes 13\nmenu Scanlines 0\nmenu Number Width 1.5\nhealth 26 100\nframes 1").Out);
        Assert.Contains("canvas RigManager/Head/Hl2Hud_Root WorldSpace at (0.00, 1.70, 1.20) scale 0.00100", p[0]);
        Assert.Contains("image RigManager/Head/Hl2Hud_Root/HealthPanel #00000080 240x84", p[0]);
        Assert.Contains("HealthPanel/Scan #0000004C", p[0]);
        Assert.Contains("text RigManager/Head/Hl2Hud_Root/HealthPanel/Label \"HEALTH\"", p[0]);
        // Two successive frames show health 20 in two different colours, the first not the normal
        // yellow, which is how the pulse is checked.
        var low = System.Text.RegularExpressions.Regex.Matches(string.Join("", p[0], p[1]), "Number \"20\" (#\\w+)");
        Assert.NotEqual(low[0].Groups[1].Value, low[1].Groups[1].Value);
        Assert.DoesNotContain("#FFE71CFF", low[0].Value);
        // At 26 the number is plain yellow, and Scanlines 0 removes the Scan element.
        Assert.Contains("HealthPanel/Number \"26\" #FFE71CFF", p[2]);
        Assert.DoesNotContain("Scan", p[2]);
    }

    [Fact]
    public void AmmoPanel_ShowsTheGunsMagazineAndReserve_RedWhenEmpty_HiddenWithoutAGun()
    {
        var p = Prints(Run($"hold right 12 9mm\npouch 9mm 40\n{Settle}\nhold right 0 9mm\nframes 1\ndrop right\nframes 1").Out);
        Assert.Contains("AmmoPanel/Label \"AMMO\" #FFE71CFF", p[0]);
        Assert.Contains("AmmoPanel/Mag \"12\" #FFE71CFF", p[0]);
        Assert.Contains("AmmoPanel/Reserve \"40\" #FFE71CFF", p[0]);
        // An empty magazine turns the label and the count red, and dropping the gun removes the
        // panel.
        Assert.Contains("AmmoPanel/Label \"AMMO\" #FF3326FF", p[1]);
        Assert.Contains("AmmoPanel/Mag \"0\" #FF3326FF", p[1]);
        Assert.DoesNotContain("AmmoPanel", p[2]);
    }

    [Fact]
    public void Vignette_IsKeptOffInLevel_OnlyWithRemoveVignette()
    {
        Assert.Contains("vignette off", Prints(Run(Settle).Out)[0]);
        Assert.Contains("vignette on", Prints(Run(Settle, cfg: "RemoveVignette = false\n").Out)[0]);
    }

    [Fact]
    public void DeathScreen_RagdollsTheBody_OrbitsItOnATintedView_ThenRecovers()
    {
        var (o, _) = Run($"{Settle}\ndie\nframes 1\nframes 80\nrevive\nframes 1");
        var p = Prints(o);
        // One frame after dying, the HUD is gone and the body is ragdolled; 80 frames later the
        // death view is up, and the output never mentions death.pcm.
        Assert.DoesNotContain("Hl2Hud_Root", p[1]);
        Assert.Contains("rig health 0/100 dead, shut down, ragdolled, ragdolled 1x", p[1]);
        Assert.Contains("canvas Hl2DeathScreen ScreenSpaceCamera", p[2]);
        Assert.Contains("rawimage Hl2DeathScreen/View Hl2DeathRT #FFFFFFFF", p[2]);
        Assert.Contains("image Hl2DeathScreen/Red #C70A0A6B", p[2]);
        // Behind the head (yaw 180 plus the orbit), 1.1 m above the pelvis, seeing the avatar layer too.
        Assert.Matches(@"camera Hl2DeathCam at \(-?\d\.\d\d, 2\.10, -2\.\d\d\) mask 0xFFFFFFFF into Hl2DeathRT 768x832", p[2]);
        Assert.Contains("audio Hl2DeathScreen Hl2Death volume 0.80", p[2]);
        Assert.DoesNotContain("death.pcm", o);
        Assert.Contains("rig health 100/100 alive, running, standing", p[3]);
        Assert.Contains("Hl2Hud_Root", p[3]);
        Assert.DoesNotContain("Hl2Death", p[3]);
    }

    [Fact]
    public void VoiceOverlay_ShowsARowPerSpeaker_SelfOnlyWithVoiceShowSelf()
    {
        // Speaker 5, given with the name -, shows as Player 5; the local speaker appears only once
        // Voice Show Self is on, and Voice Indicator false clears every row.
        var p = Prints(Run($"{Settle}\ntalk 3 Alice 0.2\nself 0.3\ntalk 5 - 0.2\nframes 10\n" +
                           "menu Voice Show Self true\nhush 3\nframes 1\nmenu Voice Indicator false\nframes 1").Out);
        Assert.Contains("VoiceRow0/Name \"Alice\"", p[1]);
        Assert.Contains("rawimage RigManager/Head/Hl2Hud_Root/VoiceRow0/Icon Icon_Alice", p[1]);
        for (int b = 0; b < 6; b++) Assert.True(Size(p[1], $"VoiceRow0/Band{b}").H > 6, $"band {b} is dark");
        Assert.Contains("VoiceRow1/Name \"Player 5\"", p[1]);
        Assert.DoesNotContain("Self", p[1]);
        Assert.DoesNotContain("Alice", p[2]);
        Assert.Contains("/Name \"Self\"", p[2]);
        Assert.DoesNotContain("VoiceRow", p[3]);
    }

    [Fact]
    public void VoiceHeadIcons_FloatOverTalkingHeads_FacingTheLocalHead()
    {
        var p = Prints(Run($"{Settle}\ntalk 3 Alice 0.2\nframes 10\nmenu Voice Icon Height 1.0\nframes 1\n" +
                           "menu Voice Head Icon false\nframes 1\nmenu Voice Head Icon true\nhush 3\nframes 1").Out);
        // The icon floats over speaker 3, and a Voice Icon Height of 1.0 lifts it by 0.6 m;
        // switching the icon off, or hushing the speaker, removes it.
        Assert.Contains("canvas Hl2VoiceIcon_3 WorldSpace at (3.00, 2.10, 2.00)", p[1]);
        Assert.Contains("facing (0.83, 0.11, 0.55)", p[1]);
        Assert.Contains("rawimage Hl2VoiceIcon_3/Avatar Icon_Alice", p[1]);
        Assert.Contains("canvas Hl2VoiceIcon_3 WorldSpace at (3.00, 2.70, 2.00)", p[2]);
        Assert.DoesNotContain("Hl2VoiceIcon", p[3]);
        Assert.DoesNotContain("Hl2VoiceIcon", p[4]);
    }
}
