/*
 * Keeps per-netId state shared with the gravity logic: timed zones, and grounder IK components
 * disabled during inversion with their previous enabled flag.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
internal sealed partial class LocalGravitySystem : MonoBehaviour
{
    private static readonly Dictionary<uint, (Behaviour fbbik, bool enabled)> Grounders = new();
    private sealed class Zone { internal uint Owner; internal float Radius; internal double Until; }

    private static readonly Dictionary<uint, Zone> Zones = new();
}
}
