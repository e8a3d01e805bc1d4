/*
 * Scales score awards for generated copies and makes a copy game object inherit reward values from
 * its source. Inherit pairs components of the same type across the two hierarchies by their child
 * path under each root. It then copies a valuable's value and sets the creator as its recent
 * interactor, and it copies the private score fields of prop-destroy triggers and NPCs through
 * reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class CopyRewards
{
    private static readonly FieldInfo PropPoints = AccessTools.Field(typeof(PropDestroyTriggerEvent), "addScore");
    private static readonly FieldInfo NpcPoints = AccessTools.Field(typeof(NpcBehaviour), "npcKillScore");

    /// <summary>
    /// Generated copies that are not monsters get a quarter of a positive award by integer
    /// division, so 10 gives 2 and 3 gives 0; every other case keeps the original.
    /// </summary>
    internal static int Award(int original, bool generated, bool monster) =>
        !generated || monster || original <= 0 ? original : original / 4;

    internal static void Inherit(GameObject copy, GameObject source, uint creator)
    {
        Match<ValuableObject>(copy, source, (c, s) =>
        {
            // The copy takes the source's current value, and the creator is recorded and
            // propagated as its recent interactor.
            c.SetValue(s.Value);
            c.SetAndPropagateRecentInteractor(creator);
        });
        Match<PropDestroyTriggerEvent>(copy, source, (c, s) => PropPoints.SetValue(c, PropPoints.GetValue(s)));
        Match<NpcBehaviour>(copy, source, (c, s) => NpcPoints.SetValue(c, NpcPoints.GetValue(s)));
    }

    private static void Match<T>(GameObject copy, GameObject source, System.Action<T, T> apply) where T : Component
    {
        Dictionary<string, T[]> sources = source.GetComponentsInChildren<T>(true)
            .GroupBy(c => PathOf(c.transform, source.transform))
            .ToDictionary(g => g.Key, g => g.ToArray());
        foreach (IGrouping<string, T> group in copy.GetComponentsInChildren<T>(true)
            .GroupBy(c => PathOf(c.transform, copy.transform)))
        {
            if (!sources.TryGetValue(group.Key, out T[] originals))
            {
                continue;
            }
            // Components that share a path are paired by their order within each group. Copy
            // components with no counterpart at the same index are skipped, and paths missing from
            // the source are ignored.
            int i = 0;
            foreach (T clone in group)
            {
                if (i >= originals.Length)
                {
                    break;
                }
                apply(clone, originals[i++]);
            }
        }
    }

    /// <summary>
    /// Builds a slash-joined name path from the root down to the node, leaving out the root's own
    /// name. Siblings with identical names therefore share a path and are paired by order.
    /// </summary>
    private static string PathOf(Transform node, Transform root)
    {
        List<string> names = new List<string>();
        for (; node != root && node != null; node = node.parent)
        {
            names.Add(node.name);
        }
        names.Reverse();
        return string.Join("/", names);
    }
}
