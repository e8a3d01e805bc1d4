namespace YAPYAPExpanded;

/// <summary>
/// Pure flag rules, kept free of game objects.
/// </summary>
internal static class MultiplyTargetRules
{
    // Native world rigidbodies are the physics marker; held proxies are
    // intentionally pickups, but not physical store targets.
    internal static bool PhysicalProp(bool pickupProp, bool destructible, bool valuable, bool body)
        => pickupProp || destructible || valuable || body;

    /// <summary>
    /// Every condition must hold, and nonphysical objects are never available.
    /// </summary>
    internal static bool Available(bool player, bool dead, bool shop, bool heldOrStored, bool physical)
        => !player && !dead && !shop && !heldOrStored && physical;
}
