/*
 * Picks positions for copies from candidates in the order given, keeping each one that passes the
 * clearance test and is separated from every position already kept, and stops once the requested
 * count is reached; there is no backtracking.
 */
namespace YAPYAPExpanded;

internal static class CopyPlacement
{
    internal static bool TryPlan<T>(int count, System.Collections.Generic.IEnumerable<T> candidates,
        System.Func<T, bool> clear, System.Func<T, T, bool> separated, out System.Collections.Generic.List<T> places)
    {
        places = new System.Collections.Generic.List<T>();
        // Counts below zero or above five fail with an empty list, and zero succeeds at once with
        // an empty list.
        if (count < 0 || count > 5)
        {
            return false;
        }
        if (count == 0)
        {
            return true;
        }
        foreach (T candidate in candidates)
        {
            if (!clear(candidate))
            {
                continue;
            }
            bool compatible = true;
            foreach (T existing in places)
            {
                if (!separated(candidate, existing))
                {
                    compatible = false;
                    break;
                }
            }
            if (!compatible)
            {
                continue;
            }
            places.Add(candidate);
            if (places.Count == count)
            {
                return true;
            }
        }
        // Too few candidates qualified, so the partial picks are cleared and a failure always
        // leaves the list empty.
        places.Clear();
        return false;
    }
}
