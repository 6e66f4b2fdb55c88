using System.IO;
using System.Linq;
using Xunit;
using static Hl2Hud.Tests.Host;

namespace Hl2Hud.Tests;

/// <summary>The rules and error paths the jobs rest on, through the example host.</summary>
public class RuleTests
{
    [Fact]
    public void LoadingScreen_HidesTheHudWhileTheOldRigStands_ThenTheNewRigSettlesAgain()
    {
        // The loading state is polled once a second (t = 1.02, 2.02, 3.02); the new level comes at
        // t = 2.17 and its rig is trusted from the first poll without the screen, plus one second.
        var p = Prints(Run($"{Settle}\nload\nframes 55\nframes 110\nframes 12").Out);
        Assert.DoesNotContain("canvas", p[1]);
        Assert.Contains("rig health 100/100", p[1]);
        Assert.DoesNotContain("canvas", p[2]);
        Assert.Contains("canvas RigManager/Head/Hl2Hud_Root", p[3]);
    }

    [Fact]
    public void HealthPercent_RoundsUp_ClampsTo100_AndShows100WhenUnreadable()
    {
        var p = Prints(Run($"health 0.3 100\n{Settle}\nhealth 37.5 50\nframes 1\nhealth 150 100\nframes 1\nhealth 5 0\nframes 1").Out);
        Assert.Contains("HealthPanel/Number \"1\"", p[0]);
        Assert.Contains("HealthPanel/Number \"75\"", p[1]);
        Assert.Contains("HealthPanel/Number \"100\"", p[2]);
        Assert.Contains("HealthPanel/Number \"100\"", p[3]);
    }

    [Fact]
    public void Ammo_RightHandWinsOverLeft_ReserveFallsBackToTheDefaultCartridge_NoGunIsLoggedThrice()
    {
        var (o, _) = Run($"hold left 5 556\npouch 556 20\npouch 9mm 30\npouch 12ga 8\n{Settle}\nhold right 7 9mm\nframes 1\n" +
                         "hold right - 12ga\nframes 1\ndrop right\nframes 1\n" +
                         "hold left thing\nframes 1\nhold left thing\nframes 1\nhold left thing\nframes 1\nhold left thing\nframes 1");
        var p = Prints(o);
        Assert.Contains("Mag \"5\"", p[0]);
        Assert.Contains("Reserve \"20\"", p[0]);
        Assert.Contains("Mag \"7\"", p[1]);
        Assert.Contains("Reserve \"30\"", p[1]);
        Assert.Contains("Mag \"0\"", p[2]);
        Assert.Contains("Reserve \"8\"", p[2]);
        Assert.Contains("Mag \"5\"", p[3]);
        Assert.DoesNotContain("AmmoPanel", p[4]);
        Assert.Equal(3, Count(o, "holding 'Thing' but found no Gun on it"));
    }

    [Fact]
    public void AlwaysShowAmmo_ShowsAnEmptyMagazineAndTheLightGroupsTotal()
    {
        var p = Prints(Run($"pouch 9mm 10 light\npouch 556 5 light\npouch 12ga 99\n{Settle}", cfg: "AlwaysShowAmmo = true\n").Out);
        Assert.Contains("AmmoPanel/Mag \"0\" #FF3326FF", p[0]);
        Assert.Contains("AmmoPanel/Reserve \"15\"", p[0]);
    }

    [Fact]
    public void AmmoPanel_GrowsWithItsNumbers_ScaledByNumberWidth()
    {
        var p = Prints(Run($"hold right 5 9mm\n{Settle}\nhold right 500 9mm\nframes 1\nmenu Number Width 1.5\nframes 1").Out);
        int narrow = Size(p[0], "AmmoPanel").W, wide = Size(p[1], "AmmoPanel").W, wider = Size(p[2], "AmmoPanel").W;
        Assert.Equal(narrow, Size(p[0], "AmmoPanel/Scan").W);
        // Two more digits of size 62 at 0.75 (the stand-in sets a digit at 0.55 of the size).
        Assert.InRange(wide - narrow, 50, 52);
        // Doubling the width doubles "500" and "0" (76.7 and 12.8 px), not the label.
        Assert.InRange(wider - wide, 88, 91);
    }

    [Fact]
    public void Death_RagdollsOnce_AndTheViewWaitsTheDelay()
    {
        // The first dead frame is t = 1.18; the 0.6 s delay ends at 1.78.
        var p = Prints(Run($"{Settle}\ndie\nframes 36\nframes 2\nframes 60").Out);
        Assert.Contains("ragdolled 1x", p[1]);
        Assert.DoesNotContain("Hl2Death", p[1]);
        Assert.Contains("camera Hl2DeathCam", p[2]);
        Assert.Contains("ragdolled 1x", p[3]);
    }

    [Fact]
    public void DeathScreenOff_KeepsTheHudWhileDead_AndNothingIsRagdolledOrRecovered()
    {
        var p = Prints(Run($"{Settle}\nmenu Death Screen false\ndie\nframes 60\nrevive\nframes 1").Out);
        Assert.Contains("HealthPanel/Number \"0\"", p[1]);
        Assert.Contains("running, standing, ragdolled 0x", p[1]);
        Assert.DoesNotContain("Hl2Death", p[1]);
        Assert.Contains("running, standing, ragdolled 0x", p[2]);
    }

    [Fact]
    public void Save_WaitsFor1point5sAfterTheLastChange_ThenWritesOnce()
    {
        // Changes at t = 1.17 and 1.97; the save comes on the first frame past 3.47.
        var (o, dir) = Run($"{Settle}\nmenu Scale 1.2\nframes 48\nmenu Scale 1.4\nframes 89\nframes 3");
        var p = Prints(o);
        Assert.DoesNotContain("Preferences saved", p[1] + p[2]);
        Assert.Equal(1, Count(p[3], "Preferences saved"));
        Assert.Contains("Scale = 1.4", File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg")));
    }

    [Fact]
    public void VoiceMeter_FollowsTheSpectrum_ElseTheAmplitude()
    {
        var p = Prints(Run($"{Settle}\ntalk 4 Bob 0.3 300\ntalk 5 Eve 0.3 3000\ntalk 6 Ann 0.2\nframes 20").Out)[1];
        int H(int row, int band) => Size(p, $"VoiceRow{row}/Band{band}").H;
        // 300 Hz falls in band 4 (188-375 Hz), 3 kHz in band 0 (2.25-3.75 kHz).
        Assert.Equal(4, Enumerable.Range(0, 6).OrderByDescending(b => H(0, b)).First());
        Assert.Equal(0, Enumerable.Range(0, 6).OrderByDescending(b => H(1, b)).First());
        Assert.True(H(0, 0) < 8, "a 300 Hz tone lights no high band");
        // No voice source: every band lit from the amplitude.
        Assert.All(Enumerable.Range(0, 6), b => Assert.InRange(H(2, b), 8, 24));
    }

    [Fact]
    public void WithoutBoneLib_TheModSaysSo_AndTheHudRunsOn()
    {
        var (o, _) = Run(Settle, without: "BoneLib.dll");
        Assert.Contains("[HL2 HUD] BoneMenu not available (FileNotFoundException); edit the .cfg to adjust.", o);
        Assert.Contains("HealthPanel/Number \"100\"", Prints(o)[0]);
    }
}
