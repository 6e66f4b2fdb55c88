using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Hl2Hud.Tests;

/// <summary>Runs the example host as a program of its own in a fresh working directory, so each
/// test starts on a fresh level with the mod's static state new.</summary>
internal static class Host
{
    /// <summary>Enough frames for the first rig to be trusted (t = 1.17).</summary>
    public const string Settle = "frames 70";

    /// <param name="cfg">lines of the [Hl2Hud] table in UserData/MelonPreferences.cfg</param>
    /// <param name="without">a dll left out of the host's folder</param>
    public static (string Out, string Dir) Run(string commands, string cfg = null, string without = null)
    {
        string dir = Directory.CreateTempSubdirectory("hl2hud").FullName, bin = AppContext.BaseDirectory;
        if (without != null)
        {
            bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != without))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
        }
        if (cfg != null)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "UserData")).FullName, "MelonPreferences.cfg"), "[Hl2Hud]\n" + cfg);
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin, "Hl2Hud.Example.dll")}\"")
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(commands + "\n");
        p.StandardInput.Close();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0 && err.Result == "", $"host failed ({p.ExitCode}): {err.Result}");
        return (o, dir);
    }

    /// <summary>One piece per `frames`: what was logged during those frames, then the print.</summary>
    public static string[] Prints(string output) =>
        Regex.Split(output, @"(?<=^rig health[^\n]*\n)", RegexOptions.Multiline).Where(s => s.Contains("-- t=")).ToArray();

    /// <summary>The size of the first image whose path ends so.</summary>
    public static (int W, int H) Size(string print, string path)
    {
        var m = Regex.Match(print, $@"^image \S*{Regex.Escape(path)} #\w+ (\d+)x(\d+)", RegexOptions.Multiline);
        Assert.True(m.Success, $"no image {path}");
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}
