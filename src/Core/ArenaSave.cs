using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SimpleHQ.Core
{
    /// <summary>
    /// PVP is being built out from SimpleHQ, one piece at a time, on saves that
    /// have been marked for it. An arena save is kept out of the crew bank and
    /// the tournament mode.
    ///
    /// The mark lives in its own file beside the save, not inside it, and
    /// releasing an arena only deletes the mark.
    /// </summary>
    internal static class ArenaSave
    {
        /// <summary>
        /// Claim requires the terminal to hold exactly this many credits. Any other amount counts
        /// as a save that has been played.
        /// </summary>
        private const int StartingCredits = 60;

        private static string Folder => Path.Combine(Application.persistentDataPath, "SimpleHQ");

        /// <summary>
        /// For example, "LCSaveFile1" maps to
        /// "&lt;persistentDataPath&gt;/SimpleHQ/LCSaveFile1.arena.txt". The mark is keyed only by
        /// slot name, so a fresh file started in the same slot inherits it.
        /// </summary>
        private static string PathFor(string saveName) =>
            Path.Combine(Folder, $"{saveName}.arena.txt");

        /// <summary>The save slot the game is loaded on, e.g. "LCSaveFile1".</summary>
        internal static string CurrentSaveName => GameNetworkManager.Instance?.currentSaveFileName;

        internal static bool IsArena(string saveName)
        {
            try
            {
                // An empty or null name, such as when no save is loaded, is never an arena. A
                // failed file check also reads as "not an arena" rather than throwing.
                return !string.IsNullOrEmpty(saveName) && File.Exists(PathFor(saveName));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Arena] couldn't read the marker: {e}");
                return false;
            }
        }

        internal static bool CurrentIsArena => IsArena(CurrentSaveName);

        /// <summary>
        /// Why this save can't become an arena, or null if it can. A save is
        /// only eligible while it's genuinely fresh: no days spent, no quotas
        /// met, starting credits, no scrap aboard and an empty bank.
        /// </summary>
        internal static string ClaimProblem()
        {
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            // Before the round and time singletons exist, none of the checks below can be
            // answered.
            if (sor == null || tod == null) return "the game isn't ready yet.";
            if (string.IsNullOrEmpty(CurrentSaveName)) return "there's no save file loaded.";
            // An arena already passes, so Status and Claim don't report it as "not fresh". Claim
            // then catches this case itself with its own message.
            if (CurrentIsArena) return null;

            // The checks run cheapest first, and the first failing one is the reason given.
            if (sor.gameStats.daysSpent > 0)
                return $"this file is {sor.gameStats.daysSpent} day(s) old.";
            if (tod.timesFulfilledQuota > 0)
                return $"this file has met {tod.timesFulfilledQuota} quota(s).";
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // A missing terminal skips the credit check instead of failing the claim.
            if (terminal != null && terminal.groupCredits != StartingCredits)
                return $"this file has ${terminal.groupCredits} in the terminal.";
            // Only scrap counts, and only when it is in the ship room or elevator. Scrap elsewhere
            // on the map doesn't block a claim.
            int aboard = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                .Count(o => o != null && o.itemProperties != null && o.itemProperties.isScrap
                            && (o.isInShipRoom || o.isInElevator));
            if (aboard > 0)
                return $"there's {aboard} piece(s) of scrap aboard.";
            if (BankStore.Items.Count > 0)
                return $"the bank on this file holds {BankStore.Items.Count} item(s).";
            return null;
        }

        internal static string Claim()
        {
            try
            {
                string save = CurrentSaveName;
                // The problem check must run before the arena check. ClaimProblem returns null for
                // an existing arena, and the next line turns that into its own message.
                string problem = ClaimProblem();
                if (problem != null) return "This save can't become an arena: " + problem + " Start a new file and claim that one.";
                if (CurrentIsArena) return "This save is already an arena.";

                // The SimpleHQ folder may not exist yet on a first claim.
                Directory.CreateDirectory(Folder);
                // The header and text are for anyone finding the file. Only its existence is ever
                // read back.
                File.WriteAllText(PathFor(save), string.Join("\n", new[]
                {
                    "SimpleHQ arena",
                    "version=1",
                    $"claimed={DateTime.Now:yyyy-MM-dd HH:mm}",
                    $"save={save}",
                    "",
                    "This file marks the save slot beside it as a PVP arena. While it exists the slot",
                    "plays as PVP and never as a normal run, and SimpleHQ's shared bank stays out of it.",
                    "Delete it (or type /pvp release in game) to hand the slot back to co-op.",
                }));
                Plugin.Logger.LogInfo($"[Arena] {save} claimed as an arena.");
                return "This save is an arena now: the crew bank and tournament mode stay out of it. "
                     + "PVP itself is still being built, so for now an arena is a save kept aside for it. "
                     + "/pvp release hands it back.";
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Arena.Claim] {e}");
                return "Couldn't mark this save as an arena; see the BepInEx log.";
            }
        }

        internal static string Release()
        {
            try
            {
                string save = CurrentSaveName;
                // Releasing a normal save is a no-op with a message, never an error.
                if (!IsArena(save)) return "This save isn't an arena.";
                // Only the mark is deleted. Money and scrap earned as an arena stay in the save.
                File.Delete(PathFor(save));
                Plugin.Logger.LogInfo($"[Arena] {save} released back to co-op.");
                return "This save is a normal save again. The scrap and money in it are whatever the "
                     + "arena left behind, so start a fresh file if you want a clean run.";
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Arena.Release] {e}");
                return "Couldn't release this save; see the BepInEx log.";
            }
        }
    }
}
