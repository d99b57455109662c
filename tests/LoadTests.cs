/*
 * Checks that loading the plug-in in World's static constructor patches seventeen methods under
 * its Harmony ID, and that generating a biome logs the preserved-behaviour message exactly once
 * with no skipped patches.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MMBiomeGeneration;
using UnityEngine;
using Xunit;

public sealed class LoadTests : World
{
    [Fact]
    public void LoadingPatchesAllSeventeenTargetsAndLogsOnce()
    {
        Assert.Equal(17, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.zalvedex.tarotaddon")));
        new GameObject("Biome").AddComponent<BiomeGenerator>().Generate();
        Assert.Single(Regex.Matches(Log, "Vanilla tarot-room behavior preserved"));
        Assert.Contains("Tarot addon 8P loaded.", Log);
        Assert.DoesNotContain("Skipped patch", Log);
    }
}
