using System;
using System.Collections.Generic;
using System.Linq;

namespace SimpleHQ.Core
{
    // SHIP DECORATIONS - the unlockables that are placed as ship decor, sold in the
    // store, not yet unlocked, and not one of the ship's functional objects
    // (teleporter, signal translator, alarm cord).
    internal static class DecorCatalog
    {
        internal static bool IsDecor(UnlockableItem u)
        {
            // Only prefab-spawning unlockables of type 1 count; suits and the rest are excluded.
            if (u == null || u.unlockableType != 1 || !u.spawnPrefab || u.prefabObject == null) return false; // type 1 = shipDecor; 0 = suit...
            if (u.alreadyUnlocked) return false;
            // A decoration with no store node, or one that is always in stock, is never offered.
            if (u.shopSelectionNode == null || u.alwaysInStock) return false;                                // not for sale = not ours to buy
            var go = u.prefabObject;
            // Functional ship objects are rejected by component, searched in inactive children
            // too.
            if (go.GetComponentInChildren<ShipTeleporter>(true) != null
                || go.GetComponentInChildren<SignalTranslator>(true) != null
                || go.GetComponentInChildren<ShipAlarmCord>(true) != null) return false;
            // An unnamed entry can't be found by any query, so it is left out.
            return !string.IsNullOrWhiteSpace(u.unlockableName);
        }

        // [game list index, item] for every decoration.
        internal static List<KeyValuePair<int, UnlockableItem>> All()
        {
            var list = new List<KeyValuePair<int, UnlockableItem>>();
            var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables == null) return list;
            // The key is the index in the game's full unlockables list, not the index in this
            // filtered list.
            for (int i = 0; i < unlockables.Count; i++) if (IsDecor(unlockables[i])) list.Add(new KeyValuePair<int, UnlockableItem>(i, unlockables[i]));
            return list;
        }

        /// <summary>
        /// This returns the first decoration whose name gives the key, or null. Two names sharing a
        /// key resolve to the earlier one.
        /// </summary>
        internal static string NameByKey(int key) =>
            All().Select(kv => kv.Value.unlockableName).FirstOrDefault(n => KitCode.DecorKey(n) == key);

        internal static int IndexOf(string name)
        {
            var want = Squash(name);
            // This returns -1 when no decoration squashes to the same text.
            foreach (var kv in All()) if (Squash(kv.Value.unlockableName) == want) return kv.Key;
            return -1;
        }

        internal static bool IsAll(string query)
        {
            var q = Squash(query);
            return q == "decor" || q == "decors" || q == "decoration" || q == "decorations"
                || q == "alldecor" || q == "alldecorations" || q == "furniture" || q == "allfurniture";
        }

        // A query may say it means the decoration list with "decor:" or "decor-".
        internal static bool StripPrefix(string query, out string rest)
        {
            rest = query;
            var q = (query ?? "").Trim();
            foreach (var p in new[] { "decor:", "decor-" })
            {
                // A bare prefix with nothing after it is not stripped, and rest stays the
                // untrimmed query.
                if (q.Length > p.Length && q.ToLowerInvariant().StartsWith(p)) { rest = q.Substring(p.Length).Trim(); return true; }
            }
            return false;
        }

        // Resolves a name to the ONE decoration it can only mean in this game. Returns
        // null with the name set, or why not. A name that matches more than one
        // decoration is refused rather than guessed, and so is one whose key reads
        // back as another decoration.
        internal static string Resolve(string query, out string name, out bool notFound)
        {
            name = null; notFound = false;
            var all = All();
            if (all.Count == 0) { notFound = true; return "This game lists no ship decorations."; }
            var q = Squash(query);
            if (q.Length == 0) { notFound = true; return "Name a decoration."; }
            var hits = all.Select(kv => kv.Value.unlockableName)
                .Where(n => Squash(n).StartsWith(q) || Squash(n).Contains(q))
                .Distinct().ToList();
            if (hits.Count == 0) { notFound = true; return "\"" + query + "\" isn't a ship decoration in this game."; }
            // Among several hits, only an exact squashed match is accepted. For example, "lamp"
            // against "Lamp" and "Lava lamp" picks "Lamp".
            var exact = hits.Count == 1 ? hits[0] : hits.FirstOrDefault(n => Squash(n) == q);
            if (exact == null) return "\"" + query + "\" matches " + string.Join(", ", hits.Take(4)) + ". Be more exact.";
            var owner = NameByKey(KitCode.DecorKey(exact));
            // A name whose key looks up a different decoration would come back as that one, so it
            // is refused.
            if (owner != null && owner != exact) return exact + " can't go in a code: it reads back as " + owner + " in this game.";
            name = exact; return null;
        }

        internal static string Names() => string.Join(", ", All().Select(kv => kv.Value.unlockableName));
        /// <summary>
        /// Case, spaces and punctuation are ignored, so "Record-Player " becomes "recordplayer".
        /// </summary>
        internal static string Squash(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
