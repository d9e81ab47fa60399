using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SimpleHQ.Core
{
    // Pick which items to deposit or sell to cover a scrap target, instead of taking them in the order
    // they're listed. This finds a subset whose total value is the smallest sum at or above the
    // target: a subset-sum knapsack over the per-item values.
    //
    // Pure selection, no game types.
    internal static class BankSelect
    {
        // The chosen items (each used at most once) whose value sum is the smallest at or above `target`.
        // Returns an empty list if target <= 0, no item has any value, or every reachable
        // sum is below the target.
        internal static List<T> ClosestAtOrAbove<T>(IList<T> items, Func<T, int> valueOf, int target)
        {
            var chosen = new List<T>();
            // A target of 0 or less needs no items, so nothing is chosen.
            if (target <= 0) return chosen;
            // A subset sum that first reaches the target can overshoot it by at most the largest
            // single value, so target + maxValue is always enough room.
            int maxValue = 0;
            foreach (T item in items)
            {
                int value = valueOf(item);
                if (value > maxValue) maxValue = value;
            }
            // maxValue is also the margin above the target; with nothing of value there is no sum
            // to reach.
            if (maxValue <= 0) return chosen; // nothing worth anything
            // For example, target 100 with a largest item worth 40 gives limit 140: a subset that
            // first passes 100 ended at or below 99 plus one item, so at most 139.
            int limit = target + maxValue;
            // dp[s]  = whether some subset sums to exactly s.
            // from/via = the previous sum and the item index that reached s, to walk back a chosen subset.
            bool[] dp = new bool[limit + 1];
            int[] from = new int[limit + 1];   // previous sum
            int[] via = new int[limit + 1];    // item index used to get to this sum (-1 = none)
            dp[0] = true;
            // Array size is limit + 1, so memory and time grow with target plus the largest value,
            // not with item count alone.
            for (int s = 0; s <= limit; s++) { from[s] = -1; via[s] = -1; }
            for (int i = 0; i < items.Count; i++)
            {
                int value = valueOf(items[i]);
                if (value <= 0) continue;       // ignore valueless items
                // 0/1: each item once, so iterate downwards (don't reuse an item in one pass).
                for (int s = limit - value; s >= 0; s--)
                {
                    // A sum already reached keeps its first path, so each reachable sum has one
                    // recorded way back.
                    if (!dp[s] || dp[s + value]) continue;
                    dp[s + value] = true;
                    from[s + value] = s;
                    via[s + value] = i;
                }
            }
            // The closest sum at or above the target.
            int best = -1;
            // Scans upwards, so the first reachable sum is the smallest one at or above the
            // target.
            for (int s = target; s <= limit; s++) if (dp[s]) { best = s; break; }
            if (best < 0) return chosen;        // nothing at or above the target (item values too small)
            // Walk back the chosen items.
            int cur = best;
            // Every sum but 0 was set with an item, so the walk ends at 0 and takes each item at
            // most once.
            while (cur > 0 && via[cur] >= 0)
            {
                chosen.Add(items[via[cur]]);
                cur = from[cur];
            }
            return chosen;
        }
    }
}
