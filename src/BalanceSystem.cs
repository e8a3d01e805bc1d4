/*
 * Declares Mirror network message shapes for balance data. A hello carries a schema string. A
 * snapshot carries schema, digest, a double array and per-asset purchase and sell prices. An
 * acknowledgement carries a digest.
 */
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal struct BalanceHello : NetworkMessage
    {
        internal string Schema;
    }

    internal struct BalanceSnapshot : NetworkMessage
    {
        internal string Schema;
        internal string Digest;
        internal double[] Values;
        internal ItemPriceRecord[] Items;
    }

    internal struct ItemPriceRecord
    {
        internal uint Asset;
        internal int Purchase;
        internal int Sell;
    }

    internal struct BalanceAck : NetworkMessage
    {
        internal string Digest;
    }

    /// <summary>
    /// Spell identifiers, numbered from 0 in the declared order.
    /// </summary>
    internal enum SpellId
    {
        FrostBind, FrostShard, FrostNova, FrostBlizzard,
        ChaosRoll, ChaosBolt, ChaosVortex, ChaosBurst,
        ReverseGravity, Randomize, Portal, Anchor,
        IceRink, Iceberg, Multiply, ScoreLuck, LuckyEscape
    }
}
