/*
 * Names the three wand kinds and the wand traits; None is trait 0, the default for an unset trait.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal enum WandKind
    {
        Chaos, Frost, Reality
    }

    internal enum WandTrait
    {
        None,
        Quick, Powerful, LongRange, Lasting, Wide, Stable,
        Unstable, Light, Slow, Weak, ShortRange, Brief, Narrow, Heavy
    }

}
