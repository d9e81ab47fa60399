/*
 * Applies a tournament kit to the running game and keeps the host's level and weather choices in
 * effect. Problem checks a kit before use. StartRun clears the ship, spawns gear, sets quotas and
 * applies day one, and ApplyCircuitDay sets up each later circuit day once the ship is in orbit.
 * ApplyDay and GoToCompany fix the seed and the level's weather at once, then a coroutine routes
 * the ship and sets credits. _applyId and _circuitGen are counters that each coroutine captures
 * and checks after waiting, so a newer apply, a Reset or a Revert stops older ones. Clients mirror
 * the host's weather through OnRemoteState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    internal static class TournamentApply
    {
        /// <summary>
        /// Sentinel for "leave the moon's own weather"; it is kept apart from -1, which
        /// TryParseWeather uses for clear weather.
        /// </summary>
        internal const int NoWeather = int.MinValue;

        /// <summary>
        /// Level the host last applied, or -1 when no run is active.
        /// </summary>
        internal static int LevelId { get; private set; } = -1;
        internal static int Weather { get; private set; } = NoWeather;

        /// <summary>
        /// Level whose weather ApplyLocal last locked, on host and client alike; OnRemoteState
        /// compares against it to spot a change.
        /// </summary>
        internal static int LockedLevelId { get; private set; } = -1;
        internal static bool LeverLocked { get; private set; }

        /// <summary>
        /// Original override flags and weather of the one level whose weather is currently forced,
        /// or null when none is; RestoreWeather writes it back.
        /// </summary>
        private static (int levelId, bool overrideWeather, LevelWeatherType overrideType, LevelWeatherType current)? _savedWeather;
        /// <summary>
        /// Bumped by ApplyDay, GoToCompany, Reset and Revert; RouteThenCredits and OrderCruiser
        /// stop if it moved while they waited.
        /// </summary>
        private static int _applyId;
        /// <summary>
        /// Bumped per circuit day and on Reset or Revert; a CircuitDayWhenInOrbit coroutine whose
        /// generation is older does nothing.
        /// </summary>
        private static int _circuitGen;

        /// <summary>
        /// Same teardown as Revert except the seed override is left as it is.
        /// </summary>
        internal static void Reset()
        {
            // Runs first, while _savedWeather still names the level to put back.
            RestoreWeather();
            LevelId = -1;
            Weather = NoWeather;
            LockedLevelId = -1;
            LeverLocked = false;
            _kitItems.Clear();
            // Bumping both counters makes any pending route, cruiser or circuit-day coroutine quit
            // on its next check.
            _applyId++;
            _circuitGen++;
            SettingUpDay = false;
        }

        /// <summary>
        /// First level whose planet name contains "Gordion" or "Company"; null when the levels
        /// aren't loaded.
        /// </summary>
        private static SelectableLevel CompanyLevel()
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            return levels?.FirstOrDefault(l => l != null && (l.PlanetName.Contains("Gordion") || l.PlanetName.Contains("Company")));
        }

        /// <summary>
        /// Returns null when the kit can be applied, otherwise one sentence for the first problem
        /// found, checked in this order: format, day count, each day's moon and weather, quota
        /// count, then items.
        /// </summary>
        internal static string Problem(Kit kit)
        {
            // A negative QuotaCount marks a format that couldn't be read.
            if (kit.QuotaCount < 0) return "this kit's format \"" + kit.format + "\" isn't 1o, a number of quotas like 3q, or a circuit like 7c.";
            // A null days array counts as zero days in the message.
            if (kit.days == null || kit.days.Length != kit.DaysNeeded)
                return $"a {kit.FormatName} kit needs {kit.DaysNeeded} day(s), this one has {kit.days?.Length ?? 0}.";
            for (int i = 0; i < kit.days.Length; i++)
            {
                if (FindLevel(kit.days[i].moon) == null) return $"day {i + 1}'s moon \"{kit.days[i].moon}\" isn't in this game.";
                if (!TryParseWeather(kit.days[i].weather, out _)) return $"day {i + 1}'s weather \"{kit.days[i].weather}\" isn't a weather.";
            }
            // A null or empty quota list is allowed, since FirstQuota then falls back to the
            // game's starting quota.
            if (kit.quotas != null && kit.quotas.Length != 0 && kit.quotas.Length != kit.QuotaCount)
                return $"this kit lists {kit.quotas.Length} quota(s) for a {kit.FormatName} run.";
            // Check that every item exists in the game and that only shotguns
            // carry shells, before anything spawns, and name the day the problem
            // is on when the kit is a circuit.
            for (int d = 0; d < (kit.Circuit ? kit.days.Length : 1); d++)
            {
                // For a non-circuit kit the loop runs once, so only day 0's items are checked.
                foreach (KitItem ki in kit.ItemsFor(d))
                {
                    string day = kit.Circuit ? $"day {d + 1}'s" : "this kit's";
                    Item item = FindItem(ki.item);
                    if (item == null) return $"{day} item \"{ki.item}\" isn't in this game.";
                    // A negative shell count means the kit sets no shells for this item.
                    if (ki.shells >= 0)
                    {
                        // spawnPrefab is null on some items; never call
                        // GetComponent on it without checking.
                        if (item.spawnPrefab == null || item.spawnPrefab.GetComponent<ShotgunItem>() == null)
                            return $"{day} {ki.item} has shells, but it isn't a shotgun.";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Order matters: the ship is cleared before kit gear spawns so the gear isn't removed, and
        /// the day is applied last. Quota fields are reset only when the kit has quotas.
        /// </summary>
        internal static void StartRun(Kit kit)
        {
            StartOfRound sor = StartOfRound.Instance;
            TimeOfDay tod = TimeOfDay.Instance;
            if (sor == null || tod == null) { Plugin.Logger.LogError("[TournamentApply] game not ready; kit not applied."); return; }

            // Both removals happen before anything is spawned.
            TournamentCleanup.ClearShip();
            TournamentCleanup.RemoveVehicles();
            SpawnKitItems(kit.ItemsFor(0));
            SuitService.Apply(kit.suits || ModConfig.AllSuits.Value);
            DecorService.Apply(kit);
            // A kit's cruiser is part of the kit: it is spawned once the ship is
            // in orbit, after the day below has been applied.
            if (kit.CruiserFor(0))
                CoroutineRunner.Instance.StartCoroutine(OrderCruiser(_applyId + 1));

            if (kit.HasQuotas)
            {
                tod.profitQuota = FirstQuota(kit);
                tod.quotaFulfilled = 0;
                tod.timesFulfilledQuota = 0;
            }
            SetDeadlineThreeDays();

            // Day 0's credits are set by the route coroutine after the ship arrives.
            ApplyDay(kit.days[0], kit.CreditsFor(0));
        }

        // ----- a circuit day goes by itself -------------------------------------

        internal static void ApplyCircuitDay(Kit kit, int day)
        {
            // Set before the coroutine starts so callers see the setup as pending right away.
            SettingUpDay = true;
            // The new generation supersedes any earlier day still waiting for orbit.
            CoroutineRunner.Instance.StartCoroutine(CircuitDayWhenInOrbit(kit, day, ++_circuitGen));
        }

        // True while a circuit day's gear and cruiser are being set up. Cleared
        // when the setup finishes or by Reset when the run ends.
        internal static bool SettingUpDay { get; private set; }

        // Waits (at most a minute) until the ship is in orbit, then clears the
        // previous day's gear and sets up this day's items, cruiser, weather and
        // credits. Skipped if a newer day or a reset has superseded it.
        private static IEnumerator CircuitDayWhenInOrbit(Kit kit, int day, int gen)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Real-time clock, so the one-minute limit holds whatever the game's time scale is.
            float until = Time.realtimeSinceStartup + 60f;
            while (sor != null && (!sor.inShipPhase || sor.travellingToNewLevel) && Time.realtimeSinceStartup < until)
                yield return new WaitForSecondsRealtime(0.25f);
            // Extra second after orbit is reached before anything is touched.
            yield return new WaitForSecondsRealtime(1f);
            // Stops when a newer day or reset came, the tournament ended, or a different kit is
            // active.
            if (gen != _circuitGen || !TournamentInfo.Active || !ReferenceEquals(TournamentService.ActiveKit, kit))
            {
                // A reset already cleared the flag; clear it here only if this
                // day is still the latest one.
                if (gen == _circuitGen) SettingUpDay = false;
                yield break;
            }

            try
            {
                // A timeout still goes on with the setup and only logs a warning.
                if (sor == null || !sor.inShipPhase)
                    Plugin.Logger.LogWarning("[TournamentApply] circuit day set up outside orbit (timed out waiting).");

                // Previous day's gear goes before this day's is spawned.
                TournamentCleanup.RemoveKitGear();
                SpawnKitItems(kit.ItemsFor(day));

                // Counted before any change, so the log below can report what was there.
                int haveCruisers = CruiserService.CountLive();
                if (kit.CruiserFor(day))
                {
                    if (haveCruisers == 0)
                    {
                        // As in StartRun, this id matches the one ApplyDay takes a few lines
                        // below.
                        CoroutineRunner.Instance.StartCoroutine(OrderCruiser(_applyId + 1));
                    }
                    else
                    {
                        // One is already on the magnet, so don't spawn a second one.
                        Plugin.Logger.LogInfo("[TournamentApply] circuit day keeps the cruiser already on the magnet.");
                    }
                }
                else if (CruiserService.All().Count > 0)
                {
                    // This day has no cruiser, so the one left over goes.
                    CruiserService.Remove(kit.DayName(day) + " has no cruiser", false, false);
                }

                // The deadline is reset to three days for each circuit day.
                SetDeadlineThreeDays();
                ApplyDay(kit.days[day], kit.CreditsFor(day));
                Plugin.Logger.LogInfo($"[TournamentApply] circuit day {day + 1} '{kit.DayName(day)}': " +
                    $"{kit.ItemsFor(day).Sum(i => i.count)} item(s), cruiser={kit.CruiserFor(day)} (had {haveCruisers}), " +
                    $"credits={kit.CreditsFor(day)}.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentApply.CircuitDay] {ex}"); }
            finally { if (gen == _circuitGen) SettingUpDay = false; }
            // Reached after the finally block even when the setup threw and was logged.
            TournamentNet.Publish();
        }

        /// <summary>
        /// Falls back to the game's starting quota when the kit lists none, or to 130 if TimeOfDay
        /// isn't there.
        /// </summary>
        internal static int FirstQuota(Kit kit)
        {
            if (kit.quotas == null || kit.quotas.Length == 0)
                return TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaVariables.startingQuota : 130;
            return kit.quotas[0];
        }

        /// <summary>
        /// Fixes the seed, locks the weather now and leaves routing and credits to
        /// RouteThenCredits. A credits value below zero leaves the credits unchanged.
        /// </summary>
        internal static void ApplyDay(KitDay day, int credits = -1)
        {
            StartOfRound sor = StartOfRound.Instance;
            SelectableLevel level = FindLevel(day.moon);
            if (sor == null || level == null) { Plugin.Logger.LogError($"[TournamentApply] day's moon '{day.moon}' missing; not applied."); return; }

            // This id makes any earlier route or cruiser coroutine stale.
            int id = ++_applyId;
            LevelId = level.levelID;
            // A weather string that doesn't parse becomes NoWeather, so the moon keeps its own.
            Weather = TryParseWeather(day.weather, out int w) ? w : NoWeather;

            // Makes the next landing use the kit's seed instead of a random one.
            sor.overrideRandomSeed = true;
            sor.overrideSeedNumber = day.seed;

            // Puts the previous level's weather back even when this day forces none.
            RestoreWeather();
            LeverLocked = false;
            ApplyLocal(LevelId, Weather);
            CoroutineRunner.Instance.StartCoroutine(RouteThenCredits(id, LevelId, credits));
            Plugin.Logger.LogInfo($"[TournamentApply] day: level={LevelId} ({level.PlanetName}) weather={Weather} seed={day.seed}.");
        }

        // Route to the Company, with the lever locked if asked; the credits are
        // left as they are.
        internal static void GoToCompany(bool lockLever)
        {
            // Unlike ApplyDay, the seed override is switched off and no weather is forced.
            StartOfRound sor = StartOfRound.Instance;
            SelectableLevel company = CompanyLevel();
            if (sor == null || company == null) { Plugin.Logger.LogError("[TournamentApply] can't find the Company."); return; }

            int id = ++_applyId;
            RestoreWeather();
            sor.overrideRandomSeed = false;
            LevelId = company.levelID;
            Weather = NoWeather;
            LeverLocked = lockLever;
            ApplyLocal(LevelId, Weather);
            // -1 leaves the credits as they are.
            CoroutineRunner.Instance.StartCoroutine(RouteThenCredits(id, LevelId, -1));
            Plugin.Logger.LogInfo($"[TournamentApply] to {company.PlanetName}, lever {(lockLever ? "locked" : "free")}.");
        }

        /// <summary>
        /// Order cancelling, credit clearing and the route are separate: GoToCompany still runs if
        /// no terminal is found or the order step throws.
        /// </summary>
        internal static void Stage()
        {
            // Cancel whatever is ordered, set the credits to zero and route to
            // the Company with the lever locked.
            try
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null)
                {
                    // Counted before clearing, for the chat and log message.
                    int cart = terminal.orderedItemsFromTerminal?.Count ?? 0;
                    terminal.orderedItemsFromTerminal?.Clear();
                    // A vehicle is pending when one is ordered or already in the dropship.
                    bool vehicleOrdered = terminal.orderedVehicleFromTerminal != -1 || terminal.vehicleInDropship;
                    terminal.orderedVehicleFromTerminal = -1;
                    terminal.vehicleInDropship = false;
                    terminal.numberOfItemsInDropship = 0;
                    terminal.groupCredits = 0;
                    terminal.SyncGroupCreditsClientRpc(0, 0);
                    // Chat only when something was actually cancelled.
                    if (cart > 0 || vehicleOrdered)
                        ChatUtil.Send($"Tournament mode cancelled {cart} ordered item(s){(vehicleOrdered ? " and a vehicle" : "")}.", true);
                    Plugin.Logger.LogInfo($"[TournamentApply] staging: credits 0, cancelled {cart} order(s), vehicle={vehicleOrdered}.");
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentApply.Stage] orders: {ex}"); }
            GoToCompany(lockLever: true);
        }

        /// <summary>
        /// Deadline is three times tod.totalTime plus one, truncated: a totalTime of 1000.5 gives
        /// (int)3001.5 + 1 = 3002. The value is set locally, profit-quota time is recomputed, then
        /// the time is synced to clients.
        /// </summary>
        internal static void SetDeadlineThreeDays()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;
            int until = (int)(tod.totalTime * 3f) + 1;
            tod.timeUntilDeadline = until;
            tod.UpdateProfitQuotaCurrentTime();
            tod.SyncTimeClientRpc(tod.globalTime, until);
        }

        /// <summary>
        /// Uses the kit's quota at quotaIndex when the list has one, else lets the game roll its
        /// own; either way the deadline is reset to three days.
        /// </summary>
        internal static void NextQuota(Kit kit, int banked, int quotaIndex)
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;
            if (kit.quotas != null && quotaIndex < kit.quotas.Length)
            {
                // Overage is a fifth of what was banked above the quota, integer-divided and never
                // below zero: banked 400 against 300 gives 20.
                int overage = Mathf.Max(0, (banked - tod.profitQuota) / 5);
                tod.quotaFulfilled = 0;
                // Incremented before the sync so clients receive the new count.
                tod.timesFulfilledQuota++;
                tod.SyncNewProfitQuotaClientRpc(kit.quotas[quotaIndex], overage, tod.timesFulfilledQuota);
            }
            else tod.SetNewProfitQuota();
            SetDeadlineThreeDays();
        }

        // After the game rolled its own quota: put the kit's quota back if the
        // kit lists one for this index and it differs.
        internal static void AfterVanillaQuota(Kit kit, int quotaIndex)
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;
            // Only syncs when the game's rolled quota differs from the kit's, with no overage.
            if (kit.quotas != null && quotaIndex < kit.quotas.Length && tod.profitQuota != kit.quotas[quotaIndex])
                tod.SyncNewProfitQuotaClientRpc(kit.quotas[quotaIndex], 0, tod.timesFulfilledQuota);
            SetDeadlineThreeDays();
        }

        /// <summary>
        /// Full teardown: also hands the seed back to the game, unlike Reset.
        /// </summary>
        internal static void Revert()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null) sor.overrideRandomSeed = false;
            RestoreWeather();
            LevelId = -1;
            Weather = NoWeather;
            LockedLevelId = -1;
            LeverLocked = false;
            _kitItems.Clear();
            // Late chain coroutines must see the run is gone.
            _applyId++;
            _circuitGen++;
            SettingUpDay = false;
        }

        // Waits until the ship is in orbit, routes to the level if it isn't
        // there yet and waits out the travel, then sets the credits when given.
        private static IEnumerator RouteThenCredits(int id, int levelId, int credits)
        {
            // 60-second real-time limit on the orbit wait, as in the circuit-day coroutine.
            StartOfRound sor = StartOfRound.Instance;
            float until = Time.realtimeSinceStartup + 60f;
            while (sor != null && (sor.travellingToNewLevel || !sor.inShipPhase) && Time.realtimeSinceStartup < until)
                yield return new WaitForSecondsRealtime(0.25f);
            // Quits if a newer apply or reset happened during the wait.
            if (id != _applyId || sor == null) yield break;

            // Routing only happens when the ship isn't at the level already.
            if (sor.currentLevelID != levelId)
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                // Passes the terminal's current credits with the route request.
                if (terminal != null) sor.ChangeLevelServerRpc(levelId, terminal.groupCredits);
                // Short pause before polling travellingToNewLevel again, then a fresh 60-second
                // window for the travel.
                yield return new WaitForSecondsRealtime(0.5f);
                until = Time.realtimeSinceStartup + 60f;
                while (sor.travellingToNewLevel && Time.realtimeSinceStartup < until) yield return new WaitForSecondsRealtime(0.25f);
            }
            // Checked again, since a newer apply may have come during travel; negative credits
            // mean leave them.
            if (id != _applyId || credits < 0) yield break;
            try
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null) yield break;
                terminal.groupCredits = credits;
                terminal.SyncGroupCreditsClientRpc(credits, -1);
                Plugin.Logger.LogInfo($"[TournamentApply] credits set to {credits}.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentApply.Credits] {ex}"); }
        }

        // ----- kit cruiser spawn ---------------------------------------------------

        // Waits until the ship is in orbit and no old cruiser is being removed,
        // then spawns the store's first vehicle (and its secondary prefab, if
        // any), unless a cruiser is already there.
        private static IEnumerator OrderCruiser(int id)
        {
            // Also waits while CruiserService reports an old cruiser still being removed.
            StartOfRound sor = StartOfRound.Instance;
            float until = Time.realtimeSinceStartup + 60f;
            while (sor != null && (sor.travellingToNewLevel || !sor.inShipPhase || CruiserService.Busy) && Time.realtimeSinceStartup < until)
                yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForSecondsRealtime(0.5f);
            // Stale id means a newer apply or reset replaced the one that asked for this cruiser.
            if (id != _applyId || sor == null) yield break;
            try
            {
                // The wait timed out before orbit was reached.
                if (!sor.inShipPhase)
                {
                    Plugin.Logger.LogWarning("[TournamentApply] not in orbit; the kit's cruiser can't be put on the magnet.");
                    yield break;
                }
                if (CruiserService.Busy)
                {
                    Plugin.Logger.LogWarning("[TournamentApply] the old cruiser is still being removed; the kit's isn't spawned.");
                    ChatUtil.Send("The old cruiser couldn't be removed in time, so the kit's cruiser wasn't added. Load the code again.", false);
                    yield break;
                }
                // Exactly one: a cruiser already here is enough, so don't spawn a
                // second one.
                if (CruiserService.CountLive() > 0)
                {
                    Plugin.Logger.LogInfo("[TournamentApply] a cruiser is already here; the kit's isn't spawned.");
                    yield break;
                }

                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                // Only the store's first buyable vehicle is used; null when the terminal or its
                // list is missing or empty.
                BuyableVehicle vehicle = terminal?.buyableVehicles != null && terminal.buyableVehicles.Length > 0 ? terminal.buyableVehicles[0] : null;
                if (vehicle?.vehiclePrefab == null || RoundManager.Instance == null)
                {
                    Plugin.Logger.LogWarning("[TournamentApply] no vehicle prefab in the store; the kit's cruiser can't be spawned.");
                    ChatUtil.Send("This kit wants a cruiser, but there's no vehicle in the store to spawn.", false);
                    yield break;
                }

                // Turned around, as a dropped vehicle sits.
                NetworkObject netObject = UnityEngine.Object.Instantiate(vehicle.vehiclePrefab, Vector3.zero, Quaternion.Euler(0f, 180f, 0f), RoundManager.Instance.VehiclesContainer)
                    .GetComponent<NetworkObject>();
                // Spawned over the network with destroyWithScene false, then handed to
                // CruiserService as the kit's cruiser.
                netObject.Spawn(false);
                CruiserService.NoteKitCruiser(netObject);
                // Some store vehicles deliver a second prefab; it is spawned too and noted with
                // the cruiser.
                if (vehicle.secondaryPrefab != null)
                {
                    NetworkObject extra = UnityEngine.Object.Instantiate(vehicle.secondaryPrefab, RoundManager.Instance.VehiclesContainer)
                        .GetComponent<NetworkObject>();
                    extra.Spawn(false);
                    CruiserService.NoteKitExtra(extra);
                    Plugin.Logger.LogInfo($"[TournamentApply] the store's vehicle also delivers \"{extra.name}\" (kept with the kit's cruiser).");
                }
                Plugin.Logger.LogInfo("[TournamentApply] kit cruiser spawned in orbit; it magnets itself to the ship.");
                ChatUtil.Send("The kit includes a Company Cruiser: it's on the magnet, ready to drop with you.", false);
            }
            catch (Exception ex) { Plugin.Logger.LogError("[TournamentApply.OrderCruiser] " + ex); }
        }

        // ----- pre-spawned kit gear ------------------------------------------------

        private static readonly List<NetworkObject> _kitItems = new List<NetworkObject>();

        /// <summary>
        /// Builds one bank entry per item copy and spawns them all on the ship, recording the
        /// spawned objects as kit gear for later cleanup.
        /// </summary>
        private static void SpawnKitItems(KitItem[] kitItems)
        {
            var entries = new List<BankEntry>();
            // A null array is treated as empty.
            foreach (KitItem ki in kitItems ?? new KitItem[0])
            {
                Item item = FindItem(ki.item);
                // Unknown names are skipped here; Problem is where they are reported.
                if (item == null) continue;
                // Shells only count for items that save a variable; any other
                // item's data stays -1.
                int shells = ki.shells >= 0 && item.saveItemVariable ? Mathf.Clamp(ki.shells, 0, 2) : ItemSpawner.FreshItem;
                // A count of zero or less adds no copies.
                for (int i = 0; i < ki.count; i++)
                    entries.Add(new BankEntry { Name = item.itemName, ItemId = ItemSpawner.IdOf(item), Value = 0, Data = shells });
            }
            // With nothing to spawn, the previous kit item list is kept as it is.
            if (entries.Count == 0) return;
            _kitItems.Clear();
            ItemSpawner.SpawnOnShip(entries, null, _kitItems, null);
            TournamentCleanup.RememberKitOnly(_kitItems);
        }

        // A client follows the host's state.
        internal static void OnRemoteState(bool active, int levelId, int weather, bool leverLocked)
        {
            // Inactive state or a negative level drops the weather lock; otherwise the lever flag
            // is copied and the weather re-applied only on change.
            try
            {
                if (!active || levelId < 0)
                {
                    RestoreWeather();
                    LockedLevelId = -1;
                    Weather = NoWeather;
                    LeverLocked = false;
                    return;
                }
                LeverLocked = leverLocked;
                // Re-fix the weather when the level or the weather changed.
                if (LockedLevelId != levelId || Weather != weather)
                {
                    RestoreWeather();
                    Weather = weather;
                    ApplyLocal(levelId, weather);
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError("[TournamentApply.OnRemoteState] " + ex); }
        }

        // ----- weather override (shared with the client) ---------------------------

        private static void ApplyLocal(int levelId, int weather)
        {
            // LockedLevelId is set even when the level is out of range or the weather is
            // NoWeather, so OnRemoteState's change check still sees the new level.
            LockedLevelId = levelId;
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null || levelId < 0 || levelId >= levels.Length) return;
            SelectableLevel level = levels[levelId];
            // NoWeather leaves the level's weather untouched.
            if (weather == NoWeather) return;
            // The original is saved once per level; saving again would record the forced weather
            // as the original. Switching level restores the old one first.
            if (_savedWeather == null || _savedWeather.Value.levelId != levelId)
            {
                RestoreWeather();
                _savedWeather = (levelId, level.overrideWeather, level.overrideWeatherType, level.currentWeather);
            }
            // Override flag, override type and current weather are all set so the forced weather
            // holds.
            level.overrideWeather = true;
            level.overrideWeatherType = (LevelWeatherType)weather;
            level.currentWeather = (LevelWeatherType)weather;
            // Map screen is refreshed so the monitor shows the new weather.
            RefreshScreens();
            Plugin.Logger.LogInfo($"[TournamentApply] {level.PlanetName} weather fixed to {(LevelWeatherType)weather}.");
        }

        private static void RestoreWeather()
        {
            // Nothing was forced, so there is nothing to put back.
            if (_savedWeather == null) return;
            var (levelId, overrideWeather, overrideType, current) = _savedWeather.Value;
            // Cleared before the bounds check, so a save for a level no longer present is dropped
            // rather than kept.
            _savedWeather = null;
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null || levelId < 0 || levelId >= levels.Length) return;
            SelectableLevel level = levels[levelId];
            level.overrideWeather = overrideWeather;
            level.overrideWeatherType = overrideType;
            level.currentWeather = current;
            RefreshScreens();
        }

        /// <summary>
        /// A failed map-screen refresh is logged as a warning and ignored.
        /// </summary>
        private static void RefreshScreens()
        {
            try { StartOfRound.Instance?.SetMapScreenInfoToCurrentLevel(); }
            catch (Exception ex) { Plugin.Logger.LogWarning("[TournamentApply] monitor refresh: " + ex.Message); }
        }

        // ----- name resolution (shared with the client) ----------------------------

        internal static SelectableLevel FindLevel(string name)
        {
            // Matching ignores case, spaces and punctuation. "adamance" matches "21 Adamance" by
            // short name; "adam" only matches in the second, contains pass. Ties go to the first
            // level in the array.
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null || string.IsNullOrWhiteSpace(name)) return null;
            string q = Squash(name);
            // An exact short name first, then any name that contains it.
            return levels.FirstOrDefault(l => l != null && Squash(ShortName(l.PlanetName)) == q)
                ?? levels.FirstOrDefault(l => l != null && Squash(l.PlanetName).Contains(q));
        }

        // "21 Adamance" -> "Adamance": a leading number is dropped.
        internal static string ShortName(string planet)
        {
            // "Gordion" has no space and "Level 5" doesn't start with a digit, so both come back
            // unchanged.
            int i = planet.IndexOf(' ');
            return i > 0 && char.IsDigit(planet[0]) ? planet.Substring(i + 1) : planet;
        }

        /// <summary>
        /// First level whose short name gives this key from KitCode.MoonKey, or null when none does
        /// or the levels aren't loaded.
        /// </summary>
        internal static string MoonNameByKey(int key)
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null) return null;
            foreach (SelectableLevel level in levels)
                if (level != null && Core.KitCode.MoonKey(ShortName(level.PlanetName)) == key)
                    return ShortName(level.PlanetName);
            return null;
        }

        /// <summary>
        /// Store items are searched before the full item list, so a store item wins when two names
        /// give the same key.
        /// </summary>
        internal static string ItemNameByKey(int key)
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null && terminal.buyableItemsList != null)
                foreach (Item item in terminal.buyableItemsList)
                    if (item != null && Core.KitCode.ItemKey(item.itemName) == key) return item.itemName;
            System.Collections.Generic.List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null) return null;
            foreach (Item item in all)
                if (item != null && Core.KitCode.ItemKey(item.itemName) == key) return item.itemName;
            return null;
        }

        /// <summary>
        /// Exact squashed match only, unlike FindLevel's contains fallback.
        /// </summary>
        internal static Item FindItem(string name)
        {
            System.Collections.Generic.List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null || string.IsNullOrWhiteSpace(name)) return null;
            string q = Squash(name);
            return all.FirstOrDefault(i => i != null && Squash(i.itemName) == q);
        }

        /// <summary>
        /// Returns true with NoWeather for empty, "random" or "any", true with -1 for "none",
        /// "clear" or "mild", and true with the enum value for a LevelWeatherType name; otherwise
        /// false with weather left at NoWeather. Case and punctuation are ignored.
        /// </summary>
        internal static bool TryParseWeather(string s, out int weather)
        {
            weather = NoWeather;
            string key = Squash(s ?? "");
            if (key == "" || key == "random" || key == "any") return true;
            if (key == "none" || key == "clear" || key == "mild") { weather = -1; return true; }
            foreach (LevelWeatherType t in Enum.GetValues(typeof(LevelWeatherType)))
                if (Squash(t.ToString()) == key) { weather = (int)t; return true; }
            return false;
        }

        /// <summary>
        /// Reverses TryParseWeather's two special values before falling back to the enum name.
        /// </summary>
        internal static string WeatherName(int weather)
        {
            if (weather == NoWeather) return "moon's own";
            if (weather == -1) return "clear";
            return ((LevelWeatherType)weather).ToString();
        }

        /// <summary>
        /// Null becomes empty; otherwise lower-cased with every non-letter, non-digit removed:
        /// "21-Adamance " becomes "21adamance".
        /// </summary>
        private static string Squash(string s)
        {
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
