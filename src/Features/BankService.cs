/*
 * Host-side chat commands for a scrap bank. Deposits collect eligible ship scrap, record each
 * item's name, value, item id and save data in BankStore, and despawn the network object.
 * Withdraws spawn stored entries back through ItemSpawner and remove only the entries that
 * actually spawned. Selling removes entries and pays credits through the Company desk's own RPC.
 * End-of-day, crew-wipe and firing hooks deposit into or clear the bank, and every path that
 * changes BankStore then calls BankNet.Publish. The mutating entry points catch and log any
 * exception rather than letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    internal static class BankService
    {
        /// <summary>
        /// Most entries handed to a single SpawnOnShip call in WithdrawAll. For example, 95 chosen
        /// entries are spawned in batches of 40, 40 and 15.
        /// </summary>
        private const int TossBatch = 40;

        /// <summary>
        /// Accepts "all", a dollar amount with an optional leading $, or an item name with an
        /// optional trailing count or "all". An empty or null who gives the untagged "Deposited"
        /// chat wording, and the log shows "host" when who is null.
        /// </summary>
        internal static void Deposit(string arg, string who)
        {
            try
            {
                // Ready covers host-only and the bank lock, and CanMoveScrap is a further gate for
                // moving scrap. Each passes its reason back in why for the chat reply.
                if (!Ready(out var why)) { ChatUtil.Send(why); return; }
                if (!BankGate.CanMoveScrap(out why)) { ChatUtil.Send(why); return; }

                if (string.IsNullOrWhiteSpace(arg))
                {
                    ChatUtil.Send("Usage: /bank deposit <amount> | all | <item> [count|all]");
                    return;
                }

                // Eligible scrap is gathered before the argument is interpreted, so an empty ship
                // is reported whatever the argument was.
                var eligible = FindDepositable();
                if (eligible.Count == 0)
                {
                    ChatUtil.Send("No scrap on the ship to deposit.");
                    return;
                }

                List<GrabbableObject> chosen;
                // Lowercased only for the keyword and number checks; the name path gets the raw
                // arg, which MatchByName normalizes itself.
                var choice = arg.Trim().ToLowerInvariant();
                if (choice == "all")
                {
                    chosen = eligible;
                }
                else if (int.TryParse(choice.TrimStart('$'), out var amount))
                {
                    // Zero and negative amounts are refused here, since they would otherwise reach
                    // the selection with a meaningless target.
                    if (amount <= 0) { ChatUtil.Send("Amount must be above 0."); return; }
                    // Worked case: eligible values 30, 50 and 80 total 160. An amount of 200 is
                    // refused, 160 takes everything, and 100 goes to BankSelect.ClosestAtOrAbove
                    // with a target of 100.
                    var total = eligible.Sum(o => o.scrapValue);
                    if (total < amount)
                    {
                        ChatUtil.Send($"Only ${total} of scrap on the ship, not ${amount}.");
                        return;
                    }
                    // An exact match with the total skips the selection and banks every eligible
                    // item.
                    chosen = total == amount
                        ? eligible
                        : BankSelect.ClosestAtOrAbove(eligible, o => o.scrapValue, amount);
                }
                else
                {
                    // A null return means no match, and problem then holds the message to show.
                    chosen = MatchByName(eligible, arg, out var problem);
                    if (chosen == null) { ChatUtil.Send(problem); return; }
                }

                // Bank can skip objects whose NetworkObject is not spawned, so the counts and
                // totals reported come from what was actually banked, not from chosen.
                var deposited = Bank(chosen);
                if (deposited.Count == 0) { ChatUtil.Send("Nothing could be deposited."); return; }
                var value = deposited.Sum(e => e.Value);
                var tag = string.IsNullOrEmpty(who) ? "Deposited" : who + " deposited";
                ChatUtil.Send($"{tag} {deposited.Count} item(s), ${value}. Bank: {BankStore.Items.Count} item(s), ${BankStore.Total}.", true);
                Plugin.Logger.LogInfo($"[Bank] {who ?? "host"} deposited {deposited.Count} item(s) ${value} ({arg})");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.Deposit] {ex}"); }
        }

        // Despawns the chosen items and adds them to the bank (at their current scrap value).
        // Does not touch company credits, which is what /bank sell is for.
        private static List<BankEntry> Bank(List<GrabbableObject> chosen)
        {
            var entries = new List<BankEntry>();
            foreach (var obj in chosen)
            {
                // Items without a spawned NetworkObject are skipped; they stay in the world and
                // get no bank entry.
                var net = obj.GetComponent<NetworkObject>();
                if (net == null || !net.IsSpawned) continue;
                // The value is the scrap value at this moment, and the item id and save data are
                // what ItemSpawner later needs to recreate the item.
                entries.Add(new BankEntry
                {
                    Name = obj.itemProperties.itemName,
                    Value = obj.scrapValue,
                    ItemId = ItemSpawner.IdOf(obj.itemProperties),
                    Data = ItemSpawner.SaveDataOf(obj),
                });
                // The flags are set before Despawn(true), which despawns the object on the network
                // and destroys it.
                MarkGone(obj);
                net.Despawn(true);
            }
            // Storing and publishing happen only when something was banked; otherwise an empty
            // list goes back and callers report that nothing was deposited.
            if (entries.Count > 0)
            {
                BankStore.Add(entries);
                BankNet.Publish();
            }
            return entries;
        }

        // Stops an item counting as scrap or being picked up before it despawns.
        internal static void MarkGone(GrabbableObject o)
        {
            // A null item is ignored.
            if (o == null) return;
            o.deactivated = true;
            o.grabbable = false;
            o.grabbableToEnemies = false;
        }

        /// <summary>
        /// Any argument other than on or off, including null or empty, only reports the current
        /// setting.
        /// </summary>
        internal static void SetAuto(string arg, string who)
        {
            var choice = (arg ?? "").Trim().ToLowerInvariant();
            if (choice == "on" || choice == "off")
            {
                // Writes the config entry, so the choice lasts beyond this command.
                ModConfig.AutoDeposit.Value = choice == "on";
                var by = string.IsNullOrEmpty(who) ? "" : $" ({who})";
                ChatUtil.Send(ModConfig.AutoDeposit.Value
                    ? $"Auto deposit ON{by}: scrap on the ship goes into the bank at the end of each day."
                    : $"Auto deposit OFF{by}.", true);
                return;
            }

            ChatUtil.Send($"Auto deposit is {(ModConfig.AutoDeposit.Value ? "ON" : "OFF")}. /bank auto on|off");
        }

        internal static void AutoDepositEndOfDay()
        {
            try
            {
                // The checks run in order: the setting, tournament mode and host-only return
                // silently, while a lock or an arena save is logged before returning.
                if (!ModConfig.AutoDeposit.Value) return;
                if (TournamentInfo.Active) return;
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                if (BankGate.IsLocked(out var why)) { Plugin.Logger.LogInfo($"[Bank] auto deposit skipped: {why}"); return; }
                // An arena save never keeps the bank, so its scrap stays on the ship.
                if (ArenaMarker.Active) { Plugin.Logger.LogInfo("[Bank] auto deposit skipped: this save is a PVP arena"); return; }

                // Takes every eligible item with no argument or selection, through the same Bank
                // path as a manual deposit.
                var eligible = FindDepositable();
                if (eligible.Count == 0) return;
                var deposited = Bank(eligible);
                if (deposited.Count == 0) return;
                var value = deposited.Sum(e => e.Value);
                ChatUtil.Send($"End of day: deposited {deposited.Count} item(s), ${value}. Bank: {BankStore.Items.Count} item(s), ${BankStore.Total}.", true);
                Plugin.Logger.LogInfo($"[Bank] auto deposit: {deposited.Count} item(s) ${value}");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.AutoDepositEndOfDay] {ex}"); }
        }

        // Scrap sitting somewhere deliberate: on the ship floor, the loading bay, or the
        // cruiser. Excludes anything held, in a pocket or bag, stored, or a KeepOnShip item.
        // Ragdolls are excluded as well.
        private static List<GrabbableObject> FindDepositable()
        {
            // Only one vehicle is looked up. With none present, the cruiser clause below is false,
            // so cruiser scrap is never eligible.
            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();

            // An item inside a belt bag is not on the ship floor; the bag is. Exclude anything in a bag.
            var inBags = new HashSet<GrabbableObject>();
            // Bag contents are collected first so the main filter can drop them with a set lookup.
            foreach (var bag in UnityEngine.Object.FindObjectsByType<BeltBagItem>(FindObjectsSortMode.None))
            {
                if (bag.objectsInBag == null) continue;
                foreach (var inner in bag.objectsInBag)
                    if (inner != null) inBags.Add(inner);
            }

            // Only scrap with a positive value qualifies, so zero-value scrap is never banked. An
            // item must also pass the held, pocketed and deactivated checks, the ragdoll, bag and
            // in-bag exclusions, and the KeepOnShip check.
            return UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                .Where(o => o != null && o.itemProperties != null && o.itemProperties.isScrap)
                .Where(o => o.scrapValue > 0)
                .Where(o => !o.isHeld && !o.heldByPlayerOnServer && !o.isPocketed && !o.deactivated)
                .Where(o => !(o is RagdollGrabbableObject) && !(o is BeltBagItem) && !inBags.Contains(o))
                .Where(o => !ModConfig.IsKeptOnShip(o.itemProperties.itemName))
                .Where(o => o.isInShipRoom || o.isInElevator
                    || (ModConfig.IncludeCruiser.Value
                        && vehicle != null && o.transform.IsChildOf(vehicle.transform)))
                .ToList();
        }

        /// <summary>
        /// Without a trailing word the count is int.MaxValue, meaning every match; a trailing "all"
        /// also keeps that. A trailing positive number caps the count, while a 0 or any other word
        /// stays part of the name. For example, "gold bar 2" gives name "gold bar" with count 2,
        /// and "gold bar 0" keeps the whole string as the name.
        /// </summary>
        private static List<GrabbableObject> MatchByName(List<GrabbableObject> eligible, string arg, out string problem)
        {
            problem = null;
            var parts = arg.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var count = int.MaxValue;
            var name = arg.Trim();
            if (parts.Length >= 2)
            {
                var last = parts[parts.Length - 1].ToLowerInvariant();
                if (last == "all") { name = string.Join(" ", parts, 0, parts.Length - 1); }
                else if (int.TryParse(last, out var n) && n > 0)
                {
                    count = n;
                    name = string.Join(" ", parts, 0, parts.Length - 1);
                }
            }

            var norm = Normalize(name);
            // Substring match on normalized names, taking the lowest-value matches first when a
            // count caps them.
            var matches = eligible
                .Where(o => Normalize(o.itemProperties.itemName).Contains(norm))
                .OrderBy(o => o.scrapValue)
                .Take(count)
                .ToList();
            if (matches.Count == 0)
            {
                // Tells a name blocked by KeepOnShip apart from one that matches nothing.
                problem = ModConfig.IsKeptOnShip(name)
                    ? $"{name} is on the KeepOnShip list and is never deposited."
                    : $"No scrap on the ship matching \"{name}\".";
                return null;
            }
            return matches;
        }

        /// <summary>
        /// Removes spaces and lowercases, with null treated as empty. For example, "Gold Bar"
        /// becomes "goldbar".
        /// </summary>
        private static string Normalize(string s) => (s ?? "").Replace(" ", "").ToLowerInvariant();

        /// <summary>
        /// Takes one item by default, unlike deposit's default of every match. A trailing positive
        /// number or "all" sets the count, and anything else stays in the name.
        /// </summary>
        internal static void Withdraw(string arg, string who, PlayerControllerB requester)
        {
            try
            {
                if (!Ready(out var why)) { ChatUtil.Send(why); return; }
                if (!BankGate.CanWithdraw(out why)) { ChatUtil.Send(why); return; }

                if (string.IsNullOrWhiteSpace(arg))
                {
                    ChatUtil.Send("Usage: /bank withdraw <item> [count|all], or /bank withdraw all for everything");
                    return;
                }
                if (BankStore.Items.Count == 0) { ChatUtil.Send("The bank is empty."); return; }

                var parts = arg.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var count = 1;
                var name = arg.Trim();
                if (parts.Length >= 2)
                {
                    var last = parts[parts.Length - 1].ToLowerInvariant();
                    if (last == "all") { count = int.MaxValue; name = string.Join(" ", parts, 0, parts.Length - 1); }
                    else if (int.TryParse(last, out var n) && n > 0) { count = n; name = string.Join(" ", parts, 0, parts.Length - 1); }
                }

                var norm = Normalize(name);
                // An exact normalized match is tried before the substring fallback, so a name that
                // equals one banked item is not made ambiguous by longer names containing it.
                var matches = BankStore.Items
                    .Where(e => Normalize(e.Name) == norm)
                    .ToList();
                if (matches.Count == 0)
                    matches = BankStore.Items.Where(e => Normalize(e.Name).Contains(norm)).ToList();
                if (matches.Count == 0)
                {
                    ChatUtil.Send($"Nothing in the bank matching \"{name}\". /bank list shows what's there.");
                    return;
                }
                var names = matches.Select(e => e.Name).Distinct().ToList();
                // Several distinct item names are refused, so one withdraw always yields a single
                // kind of item.
                if (names.Count > 1)
                {
                    ChatUtil.Send($"\"{name}\" matches {string.Join(", ", names)}. Be more specific.");
                    return;
                }

                // Most valuable first when taking a count.
                var chosen = matches.OrderByDescending(e => e.Value).Take(count).ToList();
                // Items spawn near the requester, or near the local player when no requester is
                // given.
                var near = requester ?? GameNetworkManager.Instance?.localPlayerController;
                // Only the entries SpawnOnShip returns are taken out of the bank, so any that
                // failed to spawn stay stored.
                var withdrawn = ItemSpawner.SpawnOnShip(chosen, near, null, null);
                if (withdrawn.Count == 0)
                {
                    ChatUtil.Send($"Couldn't spawn {names[0]}. It stays in the bank.");
                    return;
                }

                BankStore.Remove(withdrawn);
                BankNet.Publish();
                var value = withdrawn.Sum(e => e.Value);
                var tag = string.IsNullOrEmpty(who) ? "Withdrew" : who + " withdrew";
                ChatUtil.Send($"{tag} {withdrawn.Count} {names[0]} (${value}). Bank: {BankStore.Items.Count} item(s), ${BankStore.Total}.", true);
                Plugin.Logger.LogInfo($"[Bank] {who ?? "host"} withdrew {withdrawn.Count} item(s) ${value} ({arg})");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.Withdraw] {ex}"); }
        }

        // Brings the whole bank onto the ship floor at the door. No more than the ship's
        // item capacity is withdrawn; anything over that stays banked and the player is told
        // to sell or deposit some, then withdraw again.
        internal static void WithdrawAll(string who)
        {
            try
            {
                if (!Ready(out var why)) { ChatUtil.Send(why); return; }
                // Tournament mode stops this command here, in addition to the gates above.
                if (TournamentInfo.Active) { ChatUtil.Send("Tournament mode: the bank is off until the run ends."); return; }
                if (!BankGate.CanWithdraw(out why)) { ChatUtil.Send(why); return; }
                if (BankStore.Items.Count == 0) { ChatUtil.Send("The bank is empty, so there's nothing to withdraw. /bank deposit all stores the ship's scrap."); return; }

                // Without a StartOfRound instance the room is treated as unlimited, so nothing is
                // capped.
                var start = StartOfRound.Instance;
                // Only what is in the ship room or the elevator counts, as only that is saved; scrap
                // still on a moon takes no room.
                var onShip = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                    .Count(g => g.isInShipRoom || g.isInElevator);
                // Room left under the ship's item capacity.
                var room = start != null ? start.maxShipItemCapacity - onShip : int.MaxValue;
                // Every grabbable object in the ship room or elevator counts toward the limit, not
                // just scrap.
                if (room <= 0)
                {
                    ChatUtil.Send($"The ship already holds {onShip} items, the most the game saves ({start.maxShipItemCapacity}). " +
                                  "Nothing withdrawn; the bank is unchanged.");
                    return;
                }

                // Most valuable first, so a partial withdraw carries the good loot.
                var chosen = BankStore.Items.OrderByDescending(e => e.Value).ToList();
                // Worked case: capacity 45 with 30 on board gives room 15. With 70 entries banked,
                // the 15 most valuable are chosen and capped is 55.
                var capped = Mathf.Max(0, chosen.Count - room);
                if (chosen.Count > room) chosen = chosen.Take(room).ToList();

                // Place the items on the doorway spots in batches; when there are more items
                // than spots, the spots are reused.
                var spots = ItemSpawner.DoorwaySpots(chosen.Count);
                var near = spots.Count == 0 ? GameNetworkManager.Instance?.localPlayerController : null;
                var withdrawn = new List<BankEntry>();
                // Positions are indexed by an entry's overall position, not its place in the
                // batch. With 3 spots, entries 0, 3, 6 and so on share the first spot across all
                // batches.
                for (var off = 0; off < chosen.Count; off += TossBatch)
                {
                    var batch = chosen.GetRange(off, Mathf.Min(TossBatch, chosen.Count - off));
                    var positions = spots.Count == 0 ? null : Enumerable.Range(off, batch.Count).Select(k => spots[k % spots.Count]).ToList();
                    withdrawn.AddRange(ItemSpawner.SpawnOnShip(batch, near, null, positions));
                }
                // Only the entries that spawned are removed, so entries that failed to spawn
                // remain banked.
                BankStore.Remove(withdrawn);
                BankNet.Publish();

                if (withdrawn.Count == 0)
                {
                    ChatUtil.Send("Couldn't spawn any banked items. They stay in the bank.");
                    return;
                }

                var value = withdrawn.Sum(e => e.Value);
                var tag = string.IsNullOrEmpty(who) ? "Withdrew" : who + " withdrew";
                var leftover = BankStore.Items.Count == 0 ? "The bank is empty." : $"Still banked: {BankStore.Items.Count} item(s), ${BankStore.Total}.";
                ChatUtil.Send($"{tag} all {withdrawn.Count} item(s) (${value}) onto the ship floor by the door. {leftover}", true);
                if (capped > 0)
                    ChatUtil.Send($"{capped} item(s) stayed in the bank: the game only saves {start.maxShipItemCapacity} items " +
                                  $"on the ship. Sell or deposit some, then withdraw again.", true);
                // Entries that were chosen but did not spawn are reported as items missing from
                // this game. Entries left over by the capacity cap are counted separately in
                // capped.
                var unknown = chosen.Count - withdrawn.Count;
                if (unknown > 0)
                    ChatUtil.Send($"{unknown} item(s) don't exist in this game (a removed mod?) and stay in the bank.");
                Plugin.Logger.LogInfo($"[Bank] {who ?? "host"} withdrew all: {withdrawn.Count} item(s) ${value} at the door " +
                                      $"({spots.Count} spot(s)); {BankStore.Items.Count} left (cap {capped}, unknown {unknown})");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.WithdrawAll] {ex}"); }
        }

        // Sells banked scrap through the Company, straight from the bank. Goes through the
        // desk's own SellItemsClientRpc so the ship screen animation and credits work as if
        // the items had been placed and sold. Refused while the desk is busy or anything is
        // on the counter.
        internal static void SellFromBank(string arg, string who)
        {
            try
            {
                if (!Ready(out var why)) { ChatUtil.Send(why); return; }

                // Selling needs the Company desk in the scene, so it only works once landed there.
                var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
                if (desk == null) { ChatUtil.Send("No sell desk here. Land at the Company first."); return; }
                if (desk.inSellingItemsAnimation || desk.attacking)
                {
                    ChatUtil.Send("The Company is busy. Wait for the current sale to finish.");
                    return;
                }
                // Both the desk's counter list and any objects parented under its container block
                // a sale, so a bank sale never mixes with counter items.
                if (desk.itemsOnCounter.Count > 0 || desk.deskObjectsContainer.GetComponentsInChildren<GrabbableObject>().Length > 0)
                {
                    ChatUtil.Send("Items are on the counter. Sell or take them back first.");
                    return;
                }
                if (BankStore.Items.Count == 0) { ChatUtil.Send("The bank is empty."); return; }

                // The rate is floored at 0.01 so the goal divisions below cannot divide by zero.
                var rate = Mathf.Max(0.01f, StartOfRound.Instance.companyBuyingRate);
                var choice = (arg ?? "").Trim().ToLowerInvariant();
                List<BankEntry> toSell;
                if (choice == "all")
                {
                    toSell = BankStore.Items.ToList();
                }
                else if (choice == "quota" || choice == "q")
                {
                    // Worked case: quota 1000 with 700 fulfilled needs 300. At rate 0.8 the goal
                    // is ceil(300 / 0.8) = 375 of raw bank value.
                    var needed = Mathf.Max(0, TimeOfDay.Instance.profitQuota - TimeOfDay.Instance.quotaFulfilled);
                    if (needed <= 0) { ChatUtil.Send("Quota already met."); return; }
                    var goal = Mathf.CeilToInt(needed / rate);
                    var total = BankStore.Total;
                    if (total < goal)
                    {
                        ChatUtil.Send($"The bank only has ${total} of scrap (${(int)(total * rate)} at today's rate). " +
                                      $"/sell bank all sells it all.");
                        return;
                    }
                    toSell = total == goal
                        ? BankStore.Items.ToList()
                        : BankSelect.ClosestAtOrAbove(BankStore.Items, e => e.Value, goal);
                }
                else if (int.TryParse(choice.TrimStart('$'), out var amount) && amount > 0)
                {
                    // The amount is credits wanted, so it is converted to a raw value goal at
                    // today's rate in the same way as the quota.
                    var goal = Mathf.CeilToInt(amount / rate);
                    var total = BankStore.Total;
                    if (total < goal)
                    {
                        ChatUtil.Send($"The bank only has ${total} of scrap (${(int)(total * rate)} at today's rate). /sell bank all sells it all.");
                        return;
                    }
                    toSell = total == goal
                        ? BankStore.Items.ToList()
                        : BankSelect.ClosestAtOrAbove(BankStore.Items, e => e.Value, goal);
                }
                else
                {
                    ChatUtil.Send("Usage: /sell bank <amount> | quota | all");
                    return;
                }

                if (toSell.Count == 0) { ChatUtil.Send("Nothing to sell."); return; }

                // Profit uses the unclamped buying rate and is truncated to an int. For example,
                // raw 375 at 0.8 gives 300.
                var rawTotal = toSell.Sum(e => e.Value);
                var buyingRate = StartOfRound.Instance.companyBuyingRate;
                var profit = (int)(rawTotal * buyingRate);
                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();

                // Remove from the bank before the sale animation starts. Credits and the
                // ship display animate; nothing syncs back into the bank.
                BankStore.Remove(toSell);
                // Sets the desk fields as if the items had been placed on the counter, ahead of
                // the RPC.
                desk.inSellingItemsAnimation = true;
                desk.itemsOnCounterAmount = toSell.Count;
                // Credits are raised on the host first, so the RPC carries the new group total.
                terminal.groupCredits += profit;
                desk.SellItemsClientRpc(profit, terminal.groupCredits, toSell.Count, buyingRate);
                desk.SellAndDisplayItemProfits(profit, terminal.groupCredits);
                // Published after the sale calls, so clients see the reduced bank.
                BankNet.Publish();

                var tag = string.IsNullOrEmpty(who) ? "Sold" : who + " sold";
                ChatUtil.Send($"{tag} {toSell.Count} banked item(s) (${rawTotal}) for ${profit}. " +
                              $"Bank: {BankStore.Items.Count} item(s), ${BankStore.Total}.", true);
                Plugin.Logger.LogInfo($"[Bank] {who ?? "host"} sold {toSell.Count} item(s) raw ${rawTotal} profit ${profit} ({arg})");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.SellFromBank] {ex}"); }
        }

        /// <summary>
        /// A lock reason is shown but does not stop the status line.
        /// </summary>
        internal static void Status()
        {
            if (BankGate.IsLocked(out var why)) ChatUtil.Send(why);
            if (BankStore.Items.Count == 0)
            {
                ChatUtil.Send("The bank is empty. /bank deposit <amount|all> stores scrap.");
                return;
            }
            ChatUtil.Send($"{BankStore.Items.Count} item(s), ${BankStore.Total}. Auto deposit {(ModConfig.AutoDeposit.Value ? "ON" : "OFF")}. /bank list, or type bank in the terminal.");
        }

        internal static void Info()
        {
            ChatUtil.Send("This lobby's host runs SimpleHQ: scrap can be stored in a bank to cut ship lag. Anyone can type /bank to see the total.", true);
            ChatUtil.Send("The host and whitelisted players can store scrap with /bank deposit <amount|all> (in orbit or at the Company), take it " +
                          "back with /bank withdraw <item> (in orbit or once landed), and sell it with /sell bank <amount> or /bank sell <amount>. With SimpleHQ " +
                          "installed, type bank in the terminal.", true);
        }

        /// <summary>
        /// Groups by exact item name and sorts by each group's total value, giving entries such as
        /// "Gold bar x2 $300". SendChunked splits the line when it is long.
        /// </summary>
        internal static void List()
        {
            if (BankStore.Items.Count == 0) { ChatUtil.Send("The bank is empty."); return; }
            var groups = BankStore.Items
                .GroupBy(e => e.Name)
                .OrderByDescending(g => g.Sum(e => e.Value))
                .Select(g => $"{g.Key} x{g.Count()} ${g.Sum(e => e.Value)}");
            ChatUtil.SendChunked(string.Join(", ", groups));
        }

        // Bank commands run on the host only.
        private static bool Ready(out string why)
        {
            // A lock from BankGate also refuses, with its reason passed back in why.
            why = null;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) { why = "Only the host can do that."; return false; }
            return !BankGate.IsLocked(out why);
        }

        /// <summary>
        /// The bank is lost when all items are being despawned or every player is dead. It is kept
        /// in tournament mode, and an empty bank gives no message.
        /// </summary>
        internal static void OnPropsDespawning(bool despawnAllItems)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;

                var death = despawnAllItems
                    || (StartOfRound.Instance != null
                        && StartOfRound.Instance.allPlayersDead);
                if (!death) return;
                if (TournamentInfo.Active) return;
                if (BankStore.Items.Count == 0) return;

                var lostValue = BankStore.Total;
                var lostCount = BankStore.Items.Count;
                // Cleared and published here. Unlike OnFired, this path makes no Commit call.
                BankStore.Clear();
                BankNet.Publish();
                ChatUtil.Send($"The crew was wiped out. The bank lost {lostCount} item(s), ${lostValue}.", true);
                Plugin.Logger.LogInfo($"[Bank] wiped out: lost {lostCount} item(s) ${lostValue}");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.OnPropsDespawning] {ex}"); }
        }

        // Clears the bank when the crew is fired and commits the cleared bank.
        internal static void OnFired()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                // The count is read before clearing, for the log line.
                var count = BankStore.Items.Count;
                BankStore.Clear();
                // Runs on the host whether or not the bank was empty; only the log line depends on
                // the count.
                BankStore.Commit();
                BankNet.Publish();
                if (count > 0) Plugin.Logger.LogInfo($"[Bank] fired: bank of {count} item(s) cleared");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BankService.OnFired] {ex}"); }
        }
    }
}
