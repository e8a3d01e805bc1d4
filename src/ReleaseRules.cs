/*
 * Balance formulas that combine values read from Balance config with fixed clamping and rounding.
 */
using System;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class ReleaseRules
{
    internal static int ClassPrice(PlayerClass kind) => kind == default(PlayerClass)
        ? 0 : Balance.I("Classes", kind + "Price");
    /// <summary>
    /// Negative paid counts as 0 and the result rounds down. With a fraction of 0.5, paid 250
    /// refunds 125.
    /// </summary>
    internal static int Refund(int paid)
        => (int)Math.Floor(Math.Max(0, paid) * Balance.D("Classes", "ResetRefundFraction"));
    internal static int Reforge(int price)
        => (int)Math.Ceiling(Math.Max(0, price) * Balance.D("Traits", "ReforgePriceFraction"));
    /// <summary>
    /// The level is capped at 3, and 0 or less gives no shield.
    /// </summary>
    internal static float ShieldMax(int level)
        => level <= 0 ? 0 : Balance.I("UpgradeShield", "Level" + Math.Min(3, level) + "Capacity");

    /// <summary>
    /// Only whole shield points absorb damage. With shield 3.7 and damage 5, 3 is absorbed, 0.7 is
    /// left, and 2 is returned.
    /// </summary>
    internal static int Absorb(ref float shield, int damage)
    {
        if (damage <= 0)
            return damage;
        int absorbed = Math.Min(damage, (int)Math.Floor(Math.Max(0, shield)));
        shield -= absorbed;
        return damage - absorbed;
    }

    /// <summary>
    /// Needs half the team, rounded up, to vote, plus more yes than no votes. For team 5 at least 3
    /// votes are needed.
    /// </summary>
    internal static bool Approved(int team, int yes, int no)
        => yes + no >= (team + 1) / 2 && yes > no;

    internal static int Reroll(int number)
        => (int)Math.Min(int.MaxValue, Balance.I("Shop", "RerollFirstPrice")
            + (long)Math.Max(0, number - 1) * Balance.I("Shop", "RerollPriceIncrease"));
}
