using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    /// <summary>
    /// New effects are appended to keep existing numeric values.
    /// </summary>
    internal enum Spec2Effect
    {
        Freeze,
        IceRink,
        Iceberg,
        Score,
        Lucky,
        Speed,
        Roll,
        LuckyResult,
        Giant,
        OrbitItem
    }
}
