/*
 * Scales round score on the server by a config base raised to the completed quota count plus one,
 * leaving quest rewards unchanged. QuestRewardScope marks quest completion through a prefix and
 * finalizer pair, so scoring inside it passes through untouched. The UI popup prefix applies the
 * same scaling locally. ExactPopup lets already-scaled values skip it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class ScaleBoostRules
{
    internal static float ScoreMultiplier(int quotas)
        => (float)Math.Pow(Balance.D("Scoring", "QuotaMultiplierBase"), Math.Max(0, quotas) + 1);

    /// <summary>
    /// Adds 0.4 before flooring and clamps at int.MaxValue. With base 1.135 and 0 quotas, 10 points
    /// give floor(11.35+0.4) = 11. Non-positive points pass through unchanged.
    /// </summary>
    internal static int ScaleScore(int points, int quotas, bool questReward)
    {
        if (points <= 0 || questReward) return points;
        double scaled = Math.Floor(points * ScoreMultiplier(quotas) + .4);
        return scaled >= int.MaxValue ? int.MaxValue : (int)scaled;
    }
}

internal static class QuestRewardScope
{
    /// <summary>
    /// Per-thread nesting depth. Enter returns the previous depth, and Leave restores it, so nested
    /// scopes unwind correctly.
    /// </summary>
    [ThreadStatic] private static int depth;
    internal static bool Active => depth > 0;
    internal static int Enter() => depth++;
    internal static void Leave(int previous) => depth = Math.Max(0, previous);
}

internal static class ScaleBoostScore
{
    /// <summary>
    /// While this counter is positive, the Popup prefix leaves points unchanged.
    /// </summary>
    private static int exactPopup;

    internal static void ExactPopup(Vector3 position, int points)
    {
        if (UIManager.Instance?.uiGame?.uiPopUp == null) return;
        exactPopup++;
        try { GameManager.Instance.OnScoreEvent(position, points); }
        finally { exactPopup--; }
    }

    internal static int Quotas => GameManager.Instance != null
        ? Math.Max(0, GameManager.Instance.QuotaSessionsCompleted)
        : 0;

    /// <summary>
    /// Uses its own Harmony id so that, if any patch fails, UnpatchSelf removes all of these hooks
    /// together.
    /// </summary>
    internal static void Install()
    {
        Harmony h = new("com.yapyapexpanded.mod.scaleboostscore.v0120");
        try
        {
            h.Patch(AccessTools.Method(typeof(DungeonTasks), "ServerOnTaskCompleted"),
                prefix: Hook(nameof(BeginQuest)), finalizer: Hook(nameof(EndQuest)));
            h.Patch(AccessTools.Method(typeof(GameManager), "ModifyRoundScore"),
                prefix: Hook(nameof(Score)));
            h.Patch(AccessTools.Method(typeof(UIPopUp), "SpawnPopUpPoints"),
                prefix: Hook(nameof(Popup)));
            Plugin.Log.LogInfo("Scale Boost score enabled: 1.135^(completed quotas + 1); quest rewards and gold unchanged.");
        }
        catch (Exception ex)
        {
            h.UnpatchSelf();
            Plugin.Log.LogError("Scale Boost score hooks disabled: " + ex);
        }
    }

    private static void BeginQuest(out int __state) => __state = QuestRewardScope.Enter();
    /// <summary>
    /// As a finalizer it runs even when the task throws, so the scope is always restored. The
    /// exception is returned to be rethrown.
    /// </summary>
    private static Exception EndQuest(Exception __exception, int __state)
    {
        QuestRewardScope.Leave(__state);
        return __exception;
    }
    private static void Score(GameManager __instance, ref int addScore)
    {
        // Only the server scales; clients keep the score they receive.
        if (NetworkServer.active)
            addScore = ScaleBoostRules.ScaleScore(addScore, __instance.QuotaSessionsCompleted, QuestRewardScope.Active);
    }
    private static void Popup(ref int points)
    {
        if (exactPopup == 0 && GameManager.Instance != null)
            points = ScaleBoostRules.ScaleScore(points, Quotas, QuestRewardScope.Active);
    }
    /// <summary>
    /// Looks up this class's private static methods by name.
    /// </summary>
    internal static HarmonyMethod Hook(string m)
        => new(typeof(ScaleBoostScore).GetMethod(m, BindingFlags.Static | BindingFlags.NonPublic));
}
