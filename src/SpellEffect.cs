using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    /// <summary>
    /// New effects are appended to keep existing numeric values.
    /// </summary>
    internal enum SpellEffect
    {
        Freeze,
        IceRink,
        Iceberg,
        Score,
        Lucky,
        Speed,
        MultiplyResult,
        LuckyOutcome,
        Giant,
        OrbitItem,
        LuckyQuarter
    }

    /// <summary>
    /// Lucky Escape outcomes 1..5, in the order of the Outcome1..5Weight balance keys.
    /// </summary>
    internal enum LuckyOutcome
    {
        Cancel = 1,
        Reflect,
        Teleport,
        Speed,
        Wealth
    }
}
