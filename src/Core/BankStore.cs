using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace SimpleHQ.Core
{
    // The fixer's bank, kept per save in a file of its own beside the game's data.
    //
    // BANKED ITEMS ARE NEVER STORED IN THE SAVE FILE ITSELF. The only key this
    // class writes into a save is the bank id (IdKey).
    //
    // The bank file is stamped with the save's seed and day count, the ship's
    // contents as the save holds them, and the save's bank id. A bank whose stamps
    // don't match is not loaded. A bank from another slot is adopted only by a save
    // past its first day, and only if it carries a ship stamp that matches this
    // save and, for a save with an id, the same id. Nothing is deleted unless it
    // holds no items.
    internal static class BankStore
    {
        /// <summary>
        /// Order is deposit order, newest last; HealLegacyDoubleCount relies on this when it trims
        /// from the end.
        /// </summary>
        internal static readonly List<BankEntry> Items = new List<BankEntry>();

        // Sum of the banked values.
        internal static int Total => Items.Sum(e => e.Value);

        /// <summary>
        /// TryRead accepts a file only if its first line equals this exactly, so changing the text
        /// orphans every bank already written.
        /// </summary>
        private const string Header = "SimpleHQ bank v1";

        // Last line of every bank this build writes. A bank without it was written
        // by an older build (see HealLegacyDoubleCount).
        private static string WriterLine => "writer=SimpleHQ 0.4.20";
        private static string Folder => Path.Combine(Application.persistentDataPath, "SimpleHQ");

        // The file this session loaded or wrote for the current save.
        private static string _owned;

        // One ES3 key the game does not read: the save's bank id.
        private const string IdKey = "SimpleHQ_BankId";

        /// <summary>
        /// One bank per save slot name. Banks kept aside and ".tmp" files use other names, but the
        /// kept-aside ones still end in ".bank.txt", so adoption scans see them.
        /// </summary>
        private static string PathFor(string saveName) => Path.Combine(Folder, saveName + ".bank.txt");

        /// <summary>How we know which save we are sitting in, or null from the menu.</summary>
        internal static string CurrentSaveName => GameNetworkManager.Instance?.currentSaveFileName;

        // --- edits -----------------------------------------------------------
        // Removal is by reference, so removing the same entries twice removes
        // nothing the second time.

        internal static void Add(IEnumerable<BankEntry> entries) => Items.AddRange(entries);

        internal static void Remove(IEnumerable<BankEntry> entries)
        {
            // Copying first lets a caller pass Items itself (or a view of it) without the list
            // changing under the enumeration.
            foreach (var e in entries.ToList()) Items.Remove(e); // Remove(T) is by reference
        }

        internal static void Clear() => Items.Clear();

        // --- the save ---------------------------------------------------------

        private static bool SamePath(string a, string b) =>
            a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        // Set when TryRead compared the stamp against a ship that disagrees.
        internal static bool RolledBack { get; private set; }

        // Banked items taken out again because the save still holds them on the ship.
        internal static int HealedCount { get; private set; }
        internal static int HealedValue { get; private set; }

        // A save slot's bank id, or "" when it has none or it can't be read. The key
        // is checked before it is loaded.
        private static string SaveIdOf(string save)
        {
            // Any failure reads as "no id", which Commit answers by issuing a fresh one.
            try { return ES3.KeyExists(IdKey, save) ? (ES3.Load(IdKey, save, "") ?? "") : ""; }
            catch (Exception e) { Plugin.Logger.LogWarning($"[Bank] couldn't read the bank id from {save}: {e.Message}"); return ""; }
        }

        internal static void LoadForCurrentSave()
        {
            // All state is reset before anything can fail. A failed or menu load leaves an empty
            // bank and no owned file, so Commit will set aside, not overwrite, a file with items.
            Items.Clear();
            RolledBack = false;
            HealedCount = 0; HealedValue = 0;
            _owned = null;
            try
            {
                var name = CurrentSaveName;
                if (string.IsNullOrEmpty(name)) return; // at the menu
                // -1 marks a save with no seed; such a save still loads an exact match stamped -1
                // but never adopts.
                int seed  = ES3.Load<int>("RandomSeed", name, -1);
                int days  = ES3.Load<int>("Stats_DaysSpent", name, -1);
                var saveId = SaveIdOf(name);
                var file  = PathFor(name);
                // Exact match under this save's slot.
                if (TryRead(file, seed, days, name, saveId, false, out var entries, out var lines))
                {
                    Items.AddRange(entries);
                    _owned = file;
                    HealLegacyDoubleCount(lines, name);
                    Plugin.Logger.LogInfo($"[Bank] loaded {Items.Count} item(s), ${Total} for {name}");
                    return;
                }
                // A rolled-back save also adopts nothing, so no other slot's bank is pulled in to
                // replace the refused one.
                if (RolledBack) return; // the ship says this run never happened
                if (days <= 0)
                {
                    // A fresh run has nothing to inherit: its bank starts when it
                    // makes its first deposit.
                    Plugin.Logger.LogInfo($"[Bank] no bank for {name} (fresh save, day {days}): other slots' banks are not adopted");
                    return;
                }
                // No exact match: look for another slot's bank whose stamps say it
                // belongs to this run, and move it under this save's name.
                if (seed != -1 && Directory.Exists(Folder))
                {
                    // Banks kept aside under timestamped names are candidates too, and are adopted
                    // by name only if their stamps pass.
                    foreach (var f in Directory.GetFiles(Folder, "*.bank.txt"))
                    {
                        // This save's own file was already tried as the exact match.
                        if (SamePath(f, file)) continue;
                        if (!TryRead(f, seed, days, name, saveId, true, out entries, out lines, quiet: true)) continue;
                        // An empty bank from another slot is never moved, so it stays with
                        // whatever save it belongs to.
                        if (entries.Count == 0) continue;
                        if (File.Exists(file))
                        {
                            // A bank already sits here that the exact match did not
                            // accept: keep a full one aside and clear an empty one.
                            if (HasItems(file))
                            {
                                var aside = Path.Combine(Folder, $"{name}.{DateTime.Now:yyyyMMdd-HHmmss}.bank.txt");
                                File.Move(file, aside);
                                Plugin.Logger.LogInfo($"[Bank] {Path.GetFileName(file)} belongs to another run; kept it as {Path.GetFileName(aside)}");
                            }
                            else File.Delete(file);
                        }
                        // File.Move fails if the target exists, which is why the target was moved
                        // aside or deleted just above.
                        File.Move(f, file);  // the file follows the save
                        Items.AddRange(entries);
                        _owned = file;
                        HealLegacyDoubleCount(lines, name);
                        Plugin.Logger.LogInfo($"[Bank] loaded {Items.Count} item(s), ${Total} from {Path.GetFileName(f)} (stamp match), moved to {Path.GetFileName(file)}");
                        return;
                    }
                }
                Plugin.Logger.LogInfo($"[Bank] no bank for {name} (seed {seed}, day {days})");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[BankStore.Load] {e}"); }
        }

        // SimpleHQ 0.4.16 saved the ship before the deposit was gone, so banked scrap
        // also stayed on the ship and would be counted twice. Only banks with a ship
        // stamp and no writer line (written before this build) are checked. The
        // newest bank entries that match the ship's scrap are taken out of the bank,
        // and only when there are at least three of them.
        private static void HealLegacyDoubleCount(string[] lines, string save)
        {
            try
            {
                // Only files with a ship stamp and no writer line qualify, so a bank written by
                // this build is never trimmed.
                if (lines == null || lines.Any(l => l.StartsWith("writer="))
                    || !lines.Any(l => l.StartsWith("ship="))) return;
                if (Items.Count == 0) return;
                var all = StartOfRound.Instance?.allItemsList?.itemsList;
                if (all == null) return;
                var ids = ES3.Load<int[]>("shipGrabbableItemIDs", save, new int[0]) ?? new int[0];
                var vals = ES3.Load<int[]>("shipScrapValues", save, new int[0]) ?? new int[0];
                // Out-of-range or non-scrap ids are dropped; the remaining ids pair with values by
                // position.
                var scrap = ids.Where(i => i >= 0 && i < all.Count && all[i] != null && all[i].isScrap).ToList();
                // Only when every ship item is scrap do the ids line up with the values.
                if (vals.Length == 0 || scrap.Count != vals.Length) return;
                // Multiset of the ship's scrap, as (id, value).
                var shipScrap = new Dictionary<(int, int), int>();
                for (int i = 0; i < vals.Length; i++)
                {
                    var k = (scrap[i], vals[i]);
                    shipScrap[k] = shipScrap.TryGetValue(k, out var c) ? c + 1 : 1;
                }
                // Count the newest bank entries that match the ship's scrap.
                int removeCount = 0;
                // Walks from the newest entry and stops at the first that isn't on the ship, so
                // only an unbroken tail is removed. With a bank ending A, B, C and a ship holding
                // B and C, the walk takes C and B, stops at A, and the count of 2 is left alone.
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    var e = Items[i];
                    var k = (e.ItemId, e.Value);
                    // A negative item id can never match ship scrap, so it ends the walk.
                    if (e.ItemId < 0 || !shipScrap.TryGetValue(k, out var c) || c == 0) break;
                    shipScrap[k] = c - 1;
                    removeCount++;
                }
                // Under three matches could be chance, so the bank keeps them and only a log line
                // is written.
                if (removeCount < 3) { if (removeCount > 0) Plugin.Logger.LogInfo($"[Bank] {removeCount} banked item(s) look like ship scrap in the save; too few to be the 0.4.16 double count, left alone"); return; }
                var taken = Items.GetRange(Items.Count - removeCount, removeCount);
                // The healed count and value are set only here, and stay 0 whenever the check
                // returns early.
                HealedCount = removeCount; HealedValue = taken.Sum(e => e.Value);
                Items.RemoveRange(Items.Count - removeCount, removeCount);
                Plugin.Logger.LogWarning($"[Bank] the last {removeCount} banked item(s) (${HealedValue}) are still on the ship in {save} " +
                    "(SimpleHQ 0.4.16 saved the ship before the deposit was gone). They stay on the ship and are taken out of the bank, " +
                    "so they aren't counted twice.");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"[Bank] double-count check skipped: {e.Message}"); }
        }

        // The save's own account of what it holds: item count, value total, group
        // credits, as ship=count|total|credits.
        private static string ShipStamp(string save)
        {
            try
            {
                var ids = ES3.Load<int[]>("shipGrabbableItemIDs", save, new int[0]) ?? new int[0];
                var vals = ES3.Load<int[]>("shipScrapValues", save, new int[0]) ?? new int[0];
                int credits = ES3.Load<int>("GroupCredits", save, -1);
                int sum = 0; foreach (var x in vals) sum += x;
                // For example, ids of length 5, values 10 and 20, and 300 credits give
                // "ship=5|30|300". Missing credits show as -1.
                return $"ship={ids.Length}|{sum}|{credits}";
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"[Bank] couldn't read the save's ship contents: {e.Message}"); return null; }
        }

        // A bank file with any item line counts as having contents.
        private static bool HasItems(string file)
        {
            // An unreadable file counts as full, so callers move it aside rather than delete or
            // overwrite it.
            try { return File.ReadAllLines(file).Any(l => l.StartsWith("item=")); }
            catch { return true; } // can't tell: leave it where it is
        }

        private static bool TryRead(string file, int seed, int days, string saveName, string saveId, bool adopting,
                                    out List<BankEntry> entries, out string[] lines,
                                    bool quiet = false)
        {
            entries = new List<BankEntry>();
            lines = null;
            if (!File.Exists(file)) return false;
            lines = File.ReadAllLines(file);
            // A file with fewer than three lines, or a different header, is not a bank.
            if (lines.Length < 3 || lines[0] != Header) return false;
            if (lines[1] != $"seed={seed}" || lines[2] != $"days={days}")
            {
                if (!quiet) Plugin.Logger.LogInfo($"[Bank] {Path.GetFileName(file)} stamp {lines[1]} {lines[2]} doesn't match the save (seed={seed} days={days}), ignored");
                return false;
            }
            // The cross-save stamp: two save slots can share seed and day count, so a
            // file stamped with another save's id is that save's. Files with no id
            // pass this test.
            var fileId = lines.FirstOrDefault(l => l.StartsWith("id="))?.Substring(3);
            // A null save id compares as "", so a file with "id=" and nothing after it matches a
            // save with no id.
            if (fileId != null && fileId != (saveId ?? ""))
            {
                if (!quiet) Plugin.Logger.LogInfo($"[Bank] {Path.GetFileName(file)} belongs to bank id {fileId}, this save is {(string.IsNullOrEmpty(saveId) ? "unstamped" : saveId)}: ignored");
                return false;
            }
            var fileShip = lines.FirstOrDefault(l => l.StartsWith("ship="));
            if (adopting)
            {
                // Adoption needs a ship stamp, and a save with an id adopts only a
                // bank that carries one.
                if (fileShip == null || (!string.IsNullOrEmpty(saveId) && fileId == null)) return false;
            }
            // A bank written when the ship held something else belongs to a state
            // of the save that no longer exists.
            var shipStamp = ShipStamp(saveName);
            // If either stamp is missing, the ship check is skipped and the bank loads.
            if (fileShip != null && shipStamp != null && fileShip != shipStamp)
            {
                // A mismatch during adoption only skips that file. RolledBack is set only for the
                // save's own bank.
                if (adopting) return false;
                Plugin.Logger.LogWarning($"[Bank] {Path.GetFileName(file)} was written when the ship held {fileShip}, " +
                    $"but this save holds {shipStamp}: the save has been rolled back, so the bank is NOT loaded.");
                RolledBack = true;
                return false;
            }
            // Item lines are read only after the three stamp lines; the ship, id and writer lines
            // are skipped as non-items.
            for (int i = 3; i < lines.Length; i++)
            {
                var ln = lines[i];
                if (!ln.StartsWith("item=")) continue;
                // value|itemId|data|name - see BankEntry
                var f = ln.Substring(5).Split(new[] { '|' }, 4);
                if (f.Length == 4
                    && int.TryParse(f[0], out int value) && int.TryParse(f[1], out int itemId) && int.TryParse(f[2], out int data))
                    entries.Add(new BankEntry { Value = value, ItemId = itemId, Data = data, Name = f[3] });
                else
                {
                    // The fallback reads "item=value|name". A line that matches neither format is
                    // dropped without notice.
                    int bar = ln.IndexOf('|');                 // pre-0.4.5 format, no scrap data
                    if (bar >= 0 && int.TryParse(ln.Substring(5, bar - 5), out int v))
                        entries.Add(new BankEntry { Value = v, Name = ln.Substring(bar + 1) });
                }
            }
            return true;
        }

        // ---------------------------------------------------------- per save

        internal static void Commit()
        {
            try
            {
                var name = CurrentSaveName;
                var round = StartOfRound.Instance;
                if (string.IsNullOrEmpty(name) || round == null) return;
                Directory.CreateDirectory(Folder);
                // These stamps must equal what LoadForCurrentSave reads back from the save, or the
                // next load ignores this file.
                var lines = new List<string> { Header, $"seed={round.randomMapSeed}", $"days={round.gameStats.daysSpent}" };
                if (ShipStamp(name) is string stamp) lines.Add(stamp);
                // Cross-save stamp: a bank is this save's, not the seed's (see
                // TryRead). A save without an id gets a new one.
                var saveId = SaveIdOf(name);
                if (string.IsNullOrEmpty(saveId))
                {
                    // The new id is assigned inside the call, so a failed store resets it to ""
                    // below.
                    try { ES3.Save<string>(IdKey, saveId = Guid.NewGuid().ToString("N"), name); Plugin.Logger.LogInfo($"[Bank] {name} gets bank id {saveId}"); }
                    catch (Exception e) { Plugin.Logger.LogWarning($"[Bank] couldn't store a bank id in {name}: {e.Message}"); saveId = ""; }
                }
                // With no stored id, no id line is written, and the file passes any save's id
                // test.
                if (!string.IsNullOrEmpty(saveId)) lines.Add("id=" + saveId);
                // The writer line marks the file as written by this build, so the next load skips
                // the double-count check.
                lines.Add(WriterLine);
                lines.AddRange(Items.Select(e => $"item={e.Value}|{e.ItemId}|{e.Data}|{e.Name}"));
                var file = PathFor(name);
                // A bank with items under this name that this session did not load or
                // write is kept aside rather than overwritten.
                if (File.Exists(file) && !SamePath(file, _owned) && HasItems(file))
                {
                    var aside = Path.Combine(Folder, $"{name}.{DateTime.Now:yyyyMMdd-HHmmss}.bank.txt");
                    File.Move(file, aside);
                    Plugin.Logger.LogInfo($"[Bank] {Path.GetFileName(file)} belongs to another run; kept it as {Path.GetFileName(aside)}");
                }
                // Write-then-swap, so the bank file keeps its old contents until the
                // new ones are written in full.
                var temp = file + ".tmp";
                File.WriteAllLines(temp, lines);
                // File.Replace needs an existing target, and File.Move needs an absent one.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
                // Later commits in this session overwrite this file without setting it aside.
                _owned = file;
                Plugin.Logger.LogInfo($"[Bank] saved {Items.Count} item(s), ${Total} with {name}");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[BankStore.Commit] {e}"); }
        }
    }
}
