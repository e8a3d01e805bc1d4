/*
 * Runs the plug-in for two seconds and checks its start-up log against its own source. Every step
 * name passed to StartupGuard.Run in src/Plugin.cs must log its initialization, four Harmony
 * patches must report active, and no failure may be logged.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace YAPYAPExpanded.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void EveryStepInitializesAndEveryPatchApplies()
    {
        Frames(2f);
        string plugin = System.IO.File.ReadAllText(System.IO.Path.Combine(SourceFolder(), "Plugin.cs"));
        var steps = Regex.Matches(plugin, "StartupGuard.Run\\(\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(38, steps.Count);
        foreach (string step in steps) Assert.Contains(Log, l => l.EndsWith("Initialized " + step));
        Assert.Equal(4, Log.Count(l => l.Contains("Harmony patch active")));
        // && binds tighter than ||, so only "could not" lines are excused, and only when they
        // mention Reality, whose visual is expected not to load.
        Assert.DoesNotContain(Log, l => l.Contains("failed") || l.Contains("could not") && !l.Contains("Reality") || l.Contains("Exception"));
    }

    static string SourceFolder()
    {
        var dir = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory);
        while (!System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "src", "Plugin.cs"))) dir = dir.Parent;
        return System.IO.Path.Combine(dir.FullName, "src");
    }
}
