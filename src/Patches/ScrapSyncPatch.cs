using HarmonyLib;
using Unity.Netcode;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// A scrap value sync sent by this mod carries a tag after the real values. When such a tagged sync
    /// arrives, the day's scrap counters (total, collected, found) are saved before the game's own
    /// handling and put back afterwards, so the mod's sync does not move the day's totals.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
    internal static class ScrapSyncPatch
    {
        // Marker pair appended AFTER the real id/value pairs. Two constants instead of one keep an
        // untagged array from matching by accident.
        private const int TagA = 0x53485131;        // "SHQ1"
        /// <summary>
        /// The second tag is XORed with the count; for example, 3 real entries store TagB ^ 3.
        /// </summary>
        private const int TagB = 1447248204;        // some other bit pattern, so nothing passes the check by accident

        /// <summary>
        /// The values with the tag pair appended; the second tag value also encodes the count of real entries.
        /// </summary>
        internal static int[] Tagged(int[] values, int count)
        {
            // The copy is two longer than the input; the input array itself is left as it is.
            var packaged = new int[values.Length + 2];
            values.CopyTo(packaged, 0);
            packaged[values.Length] = TagA;
            packaged[values.Length + 1] = TagB ^ count;
            return packaged;
        }

        /// <summary>
        /// True when the values array is exactly two longer than the references and ends with the tag pair
        /// for that many references.
        /// </summary>
        internal static bool IsTagged(Unity.Netcode.NetworkObjectReference[] refs, int[] values)
        {
            // A length check before indexing keeps untagged arrays of any length from throwing.
            return refs != null && values != null && values.Length == refs.Length + 2 &&
                   values[refs.Length] == TagA && values[refs.Length + 1] == (TagB ^ refs.Length);
        }

        internal struct Saved { public bool Active; public float Total; public int Collected; public int Found; }

        [HarmonyPrefix]
        private static void Prefix(RoundManager __instance, NetworkObjectReference[] spawnedScrap,
            int[] allScrapValue, out Saved __state)
        {
            // Default leaves Active false, so the finalizer leaves untagged syncs alone.
            __state = default;
            try
            {
                if (__instance == null || !IsTagged(spawnedScrap, allScrapValue)) return;
                __state = new Saved
                {
                    Active = true,
                    Total = __instance.totalScrapValueInLevel,
                    Collected = __instance.scrapCollectedInLevel,
                    Found = __instance.valueOfFoundScrapItems
                };
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[ScrapSync.Prefix] {ex}"); }
        }

        /// <summary>
        /// A finalizer, not a postfix, so the counters are restored even if the game method throws.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(RoundManager __instance, Saved __state, System.Exception __exception)
        {
            try
            {
                if (!__state.Active || __instance == null) return __exception;
                // Restore unconditionally: the original body may already have moved these counters before
                // it died, and writing the saved values back is idempotent when it did not run at all.
                bool shiftApplied = __instance.totalScrapValueInLevel != __state.Total ||
                                    __instance.scrapCollectedInLevel != __state.Collected ||
                                    __instance.valueOfFoundScrapItems != __state.Found;
                __instance.totalScrapValueInLevel = __state.Total;
                __instance.scrapCollectedInLevel = __state.Collected;
                __instance.valueOfFoundScrapItems = __state.Found;
                if (shiftApplied)
                {
                    Plugin.Logger.LogInfo($"[ScrapSync] kept the day's scrap totals after SimpleHQ's value sync (total {__state.Total}, collected {__state.Collected}, found {__state.Found}).");
                }
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[ScrapSync.Finalizer] {ex}"); }
            // The original exception is returned, so it is never swallowed.
            return __exception;
        }
    }
}
