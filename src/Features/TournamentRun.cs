using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    // Host-side state of a tournament run: days played, scrap brought back,
    // quotas (settled every 3rd day, or on a company day), kept weapons,
    // the run timer and the series of runs.
    internal static class TournamentRun
    {
        private static float _lastDayEnd = -100f;
        private static float _lastOrbit = -100f;
        private static readonly List<BankEntry> _runBank = new List<BankEntry>();
        private static readonly List<(string day, string moon, int total, int scrap, bool wiped)> _dayResults = new List<(string, string, int, int, bool)>();
        private static SimpleHQ.Core.Kit _kit;
        internal static int RunTotal { get; private set; }
        internal static int DaysDone { get; private set; }
        internal static int QuotaIndex { get; private set; }
        internal static int QuotasMet { get; private set; }
        internal static bool Over { get; private set; }
        internal static bool OnCompanyDay { get; private set; }
        internal static int QuotaBanked { get; private set; }
        private static string _overReason;
        private static bool _resultsPosted;
        private static bool _nextIsCompanyDay;
        private static bool _companyDayEnded;
        private static bool _pendingNextQuota;   // quota met, the next one starts in OnDayPassed
        // Set when the crew is wiped out (NoteWipe), read when the day ends.
        private static bool _wipedThisDay;
        // A death ended the run during a day.
        private static bool _endedMidDay;
        // Series: results of the legs already closed.
        private static readonly List<(string name, int total, int days, string time, string note)> _series = new List<(string, int, int, string, string)>();
        // Kept weapons (quota kits keep a weapon aboard): scored into the run
        // total when the run ends, or before the ship's items are despawned.
        private static readonly Dictionary<ulong, string> _kept = new Dictionary<ulong, string>();
        private static bool _keptFinal;
        private static int _keptScored;
        private static int _keptScoredValue;
        private static int _keptLost;

        // Timer: starts at the first landing, stops when the run ends.
        private static float _startedAt = -1f;
        private static float _endedAt = -1f;

        internal static int KeptPending { get { return _kept.Count; } }

        internal static bool Running { get { return _kit != null && TournamentInfo.Active; } }

        internal static void ResetAll() { _series.Clear(); Reset(); }

        // Total scrap over the series including the run being played.
        internal static int SeriesTotal { get { return _series.Sum(l => l.total) + RunTotal; } }
        /// <summary>
        /// A loaded kit counts as one leg in progress on top of the closed ones.
        /// </summary>
        internal static int SeriesLegs { get { return _series.Count + (_kit != null ? 1 : 0); } }

        internal static void Reset()
        {
            _kit = null;
            RunTotal = 0;
            DaysDone = 0;
            QuotaIndex = 0;
            QuotasMet = 0;
            QuotaBanked = 0;
            Over = false;
            OnCompanyDay = false;
            _overReason = null;
            _resultsPosted = false;
            _nextIsCompanyDay = false;
            _companyDayEnded = false;
            _pendingNextQuota = false;
            _wipedThisDay = false;
            _runBank.Clear();
            _dayResults.Clear();
            _endedMidDay = false;
            _kept.Clear();
            _keptScored = 0;
            _keptScoredValue = 0;
            _keptLost = 0;
            _keptFinal = false;
            _startedAt = -1f;
            _endedAt = -1f;
            TournamentCleanup.Reset();
        }

        internal static void Begin(SimpleHQ.Core.Kit kit)
        {
            // Closing the previous leg must come before Reset, because Reset clears the kit, the
            // run total and the day count that CloseLeg records into the series.
            CloseLeg();
            Reset();
            _kit = kit;
            TournamentApply.StartRun(kit);
        }

        // What the HUD should show as quota / fulfilled while a kit is loaded.
        internal static int ProfitQuotaShown
        {
            get
            {
                // -1 means "nothing to show" to the HUD caller.
                if (!Running || !_kit.HasQuotas || TimeOfDay.Instance == null) return -1;
                return TimeOfDay.Instance.profitQuota;
            }
        }
        internal static int QuotaFulfilledShown
        {
            get
            {
                // Hardcore kits hide the fulfilled amount and track payment through QuotaBanked
                // instead.
                if (!Running || !_kit.HasQuotas || _kit.hardcore || TimeOfDay.Instance == null) return -1;
                return TimeOfDay.Instance.quotaFulfilled;
            }
        }

        // Keep the just-ended run as a series leg (nothing for a run that never started).
        private static void CloseLeg()
        {
            // Kept weapons are scored first, so their value is part of the RunTotal saved for this
            // leg. The call is final, so weapons no longer aboard count as lost from here on.
            ScoreKept(true, "the leg closed");
            // A kit that was loaded but never played a day or banked anything adds no leg, so
            // aborted loads don't pad the series.
            if (_kit == null || (DaysDone == 0 && RunTotal == 0)) return;
            _series.Add((_kit.name, RunTotal, DaysDone, Elapsed(), _overReason ?? "stopped early"));
            Plugin.Logger.LogInfo($"[Tournament] leg {_series.Count} kept: '{_kit.name}' ${RunTotal} over {DaysDone} day(s).");
        }

        // Posts the whole series when the host ends it.
        internal static void PostSeries()
        {
            if (!IsHost()) return;
            // PostResults runs before CloseLeg while the kit is still loaded. Its final ScoreKept
            // sets _keptFinal, so the ScoreKept inside CloseLeg returns at once and nothing is
            // scored twice.
            PostResults();      // the leg the host is ending right now
            CloseLeg();
            if (_series.Count == 0) return;
            if (_series.Count == 1)
            {
                var l = _series[0];
                ChatUtil.Send($"Final: \"{l.name}\" ${l.total} over {l.days} day(s), " +
                              $"time {l.time}.", broadcast: true);
            }
            else
            {
                ChatUtil.Send($"SERIES OVER: {_series.Count} run(s), " +
                              $"${_series.Sum(l => l.total)} in total.", broadcast: true);
                for (int i = 0; i < _series.Count; i++)
                {
                    var l = _series[i];
                    ChatUtil.Send($"  {i + 1}. \"{l.name}\" ${l.total} " +
                                  $"({l.days} day(s), {l.time}) - {l.note}", broadcast: true);
                }
            }
            Plugin.Logger.LogInfo($"[Tournament] series: {_series.Count} leg(s), " +
                                  $"${_series.Sum(l => l.total)} total.");
        }

        // A player died: on kits where any death ends the run, the run is over
        // and everyone is told.
        internal static void OnPlayerDied(string who)
        {
            if (!IsHost() || !Running || Over || _kit == null || !_kit.deathsEndRun) return;
            End((string.IsNullOrEmpty(who) ? "a player" : who) + " died (this kit ends on any death)");
            // This is set after End, for PostResults, which reports the day the run died on as not
            // counted.
            _endedMidDay = true;
            ChatUtil.Send((string.IsNullOrEmpty(who) ? "A player" : who) + " died: the run is over. " +
                          "Results when the ship is back in orbit.", broadcast: true);
            // Publishing at once lets clients see the run has ended before the ship reaches orbit.
            TournamentNet.Publish();   // cards/results/reset: everyone moves on
        }

        // Host side, when the crew is wiped out.
        internal static void NoteWipe()
        {
            if (IsHost() && Running && StartOfRound.Instance != null && StartOfRound.Instance.allPlayersDead)
            {
                _wipedThisDay = true;
                Plugin.Logger.LogInfo("[Tournament] crew wiped out this day.");
            }
        }

        // The first landing starts the run clock.
        internal static void OnLanding()
        {
            // Only the first landing of a run sets the start time. A start time of -1 means the
            // clock is not running yet.
            if (!IsHost() || !Running || Over || _startedAt >= 0f) return;
            _startedAt = Time.realtimeSinceStartup;
            Plugin.Logger.LogInfo("[Tournament] run timer started.");
        }

        // Everything the crew should know at a glance: kit, where things stand, the time.
        internal static string StatusLine()
        {
            if (_kit == null) return "";
            if (Over)
                return $"Run over: {_overReason}. Scrap brought back: ${RunTotal}. Time {Elapsed()}." +
                    (_series.Count > 0 ? $" Series: ${SeriesTotal} over {_series.Count + 1} run(s)." : "") +
                    " The host can load the next code, or end it.";
            string dayLabel = OnCompanyDay
                ? "Company day"
                : $"day {DaysDone + 1} of {_kit.DaysNeeded}" + (_kit.Circuit ? " (" + _kit.DayName(DaysDone) + ")" : "");
            string quota = _kit.HasQuotas ? $", quota {QuotaIndex + 1} of {_kit.QuotaCount}" : "";
            string series = _series.Count > 0 ? $" Series: run {_series.Count + 1}, ${SeriesTotal} so far." : "";
            string keptLine = _kept.Count > 0 ? $" Weapons kept aboard: {_kept.Count} (scored when the run ends)." : "";
            return $"{_kit.FormatName}: {dayLabel}{quota}. Run total ${RunTotal}." + keptLine + $" Time {Elapsed()}." + series;
        }

        internal static string Elapsed()
        {
            if (_startedAt < 0f) return "not started";
            float end = _endedAt >= 0f ? _endedAt : Time.realtimeSinceStartup;
            var t = TimeSpan.FromSeconds(end - _startedAt);
            // 3725 s shows as "1:02:05", and 125 s shows as "2:05".
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes}:{t.Seconds:00}";
        }

        internal static void OnDayEnding()
        {
            try
            {
                if (!IsHost() || !Running || Over) return;
                // Ten-second debounce. The start value of -100 lets the first call through.
                // Without it, each repeat call for the same day end would bank the scrap again and
                // bump DaysDone.
                if (Time.realtimeSinceStartup - _lastDayEnd < 10f) return;   // ignore repeated calls for the same day end
                _lastDayEnd = Time.realtimeSinceStartup;

                // The wipe flag is read and cleared together, so a wipe can only void the day that
                // is ending.
                bool wiped = _wipedThisDay;
                _wipedThisDay = false;

                // A company day is not a run day: it returns before DaysDone++, so it never counts
                // toward the days played or the quota cycle.
                if (OnCompanyDay)
                {
                    // Unsold scrap still aboard (kept weapons aside) goes back into the bank.
                    var aboard = TournamentCleanup.Aboard().Where(
                        o => !_kept.ContainsKey(o.NetworkObjectId) && !TournamentCleanup.Keepable(o)).ToList();
                    TournamentCleanup.CollectScrap(aboard, out var scoring, out var counted);
                    var all = counted.Concat(scoring).ToList();
                    // Only scrap with a positive value is despawned. Other items aboard stay on
                    // the ship.
                    TournamentCleanup.Remove(aboard.Where(o => o.itemProperties.isScrap && o.scrapValue > 0).ToList());
                    AddToBank(all);
                    OnCompanyDay = false;
                    _companyDayEnded = true;
                    Plugin.Logger.LogInfo($"[Tournament] Company day over: {all.Count} unsold scrap back in the bank.");
                    return;
                }

                // A wipe means the day scores nothing.
                int value = 0, count = 0;
                string label = _kit.Circuit ? $"Day {DaysDone + 1} of {_kit.DaysNeeded} ({_kit.DayName(DaysDone)})" : $"Day {DaysDone + 1}";
                if (wiped)
                {
                    if (_kit.hardcore) End("the crew was wiped out (hardcore)");
                    ChatUtil.Send($"{label}: the crew was wiped out. That day's scrap is lost" +
                                  (_kit.hardcore ? "." : $"; the run total stays ${RunTotal}."), broadcast: true);
                    if (_kit.Circuit)
                    {
                        // When the run has not ended, a wiped circuit day clears everything
                        // aboard, so nothing from the voided day carries over to the next one.
                        if (!Over) TournamentCleanup.Remove(TournamentCleanup.Aboard());
                        _dayResults.Add((_kit.DayName(DaysDone), _kit.days[DaysDone].moon, 0, 0, true));
                    }
                }
                else
                {
                    // Quota kits keep weapons aboard: they stay on the ship and
                    // are scored when the run ends.
                    var aboard = TournamentCleanup.Aboard();
                    string keptNote = "";
                    if (_kit.HasQuotas)
                    {
                        var keep = aboard.Where(o => _kept.ContainsKey(o.NetworkObjectId)
                            || TournamentCleanup.Keepable(o)).ToList();
                        int newlyKept = 0;
                        foreach (var w in keep)
                            if (!_kept.ContainsKey(w.NetworkObjectId))
                            {
                                _kept[w.NetworkObjectId] = w.itemProperties.itemName;
                                newlyKept++;
                            }
                        if (keep.Count > 0)
                        {
                            // Kept weapons are taken out before CollectScrap, so they are not
                            // scored as the day's scrap and also again when the run ends.
                            aboard = aboard.Except(keep).ToList();
                            keptNote = $" Weapons kept aboard: {keep.Count} " +
                                $"(${keep.Sum(w => w.scrapValue)}, scored when the run ends).";
                            Plugin.Logger.LogInfo($"[Tournament] kept {keep.Count} weapon(s) on the ship " +
                                $"({newlyKept} new): " +
                                string.Join(", ", keep.Select(w => $"{w.itemProperties.itemName} " +
                                    $"#{w.NetworkObjectId} ${w.scrapValue}")));
                        }
                    }
                    TournamentCleanup.CollectScrap(aboard, out var scoring, out var counted);
                    // Only scoring entries add to the day's value and count. Counted entries go
                    // into the bank below but score nothing.
                    value = scoring.Sum(e => e.Value);
                    count = scoring.Count;
                    RunTotal += value;
                    QuotaBanked += value;

                    // The day's scrap leaves the ship as it counts (everything
                    // aboard on kits whose days end like a one-off).
                    bool hauled = _kit.DayEndsLikeOneOff;
                    TournamentCleanup.Remove(hauled ? aboard
                        : aboard.Where(oo => oo.itemProperties.isScrap && oo.scrapValue > 0).ToList());
                    AddToBank(scoring.Concat(counted).ToList());
                    if (_kit.Circuit) _dayResults.Add((_kit.DayName(DaysDone), _kit.days[DaysDone].moon, value, count, false));

                    ChatUtil.Send($"{label} over: {count} scrap brought back, ${value}. " +
                                  $"Run total: ${RunTotal}.{keptNote}", broadcast: true);
                }
                // This runs for wiped days too, so a wipe still uses up one of the kit's days and
                // moves the quota cycle forward.
                DaysDone++;
                Plugin.Logger.LogInfo($"[Tournament] day {DaysDone} ended: banked {count} scrap ${value}, wiped={wiped}, total ${RunTotal}.");
                // A run that has ended skips routing and quota settlement. Results are posted on
                // the next OnShipInOrbit.
                if (Over) return;

                if (_kit.Circuit)
                {
                    // Circuit kits remove the day's kit gear after every day, wiped or not, since
                    // each day brings its own kit.
                    TournamentCleanup.RemoveKitGear();
                    if (DaysDone >= _kit.DaysNeeded) End($"all {_kit.DaysNeeded} days played");
                    return;
                }
                if (_kit.OneOff) { End("one-off complete"); return; }

                // The quota is settled only after days 3, 6, 9 and so on. For example, DaysDone =
                // 4 only shows progress.
                if (DaysDone % 3 != 0)
                {
                    ShowQuotaProgress();
                    return;
                }

                // Every third day the quota is settled.
                if (_kit.hardcore)
                {
                    // When TimeOfDay is missing the quota is taken as 0, so any banked total meets
                    // it.
                    int q = TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : 0;
                    if (QuotaBanked >= q)
                    {
                        QuotasMet++;
                        ChatUtil.Send($"Quota {QuotaIndex + 1} met: ${QuotaBanked} of ${q}.", broadcast: true);
                        // QuotaIndex is zero-based. With QuotaCount = 3, meeting index 2 ends the
                        // run. Below that, the index moves only on OnDayPassed.
                        if (QuotaIndex + 1 >= _kit.QuotaCount) End($"all {_kit.QuotaCount} quota(s) met");
                        else _pendingNextQuota = true;   // OnDayPassed
                    }
                    else
                    {
                        ShowQuotaProgress();
                        End($"quota {QuotaIndex + 1} missed: ${QuotaBanked} of ${q} (hardcore)");
                    }
                }
                else
                {
                    // Non-hardcore kits settle at the company instead. The sale itself is counted
                    // in OnShipInOrbit, after the company day ends.
                    _nextIsCompanyDay = true;   // routed by OnShipInOrbit
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentRun.OnDayEnding] {e}"); }
        }

        // Host, when the day passes after a met quota: the next quota starts.
        internal static void OnDayPassed()
        {
            try
            {
                if (!IsHost() || !Running || !_pendingNextQuota) return;
                _pendingNextQuota = false;
                // The banked amount is captured before it is reset, so NextQuota sees what was
                // paid toward the quota just met.
                int banked = QuotaBanked;
                QuotaIndex++;
                QuotaBanked = 0;
                TournamentApply.NextQuota(_kit, banked, QuotaIndex);
                TournamentNet.Publish();
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentRun.OnDayPassed] {e}"); }
        }

        // ---- routing ---------------------------------------------

        // Host, when the ship is in orbit: route the next run day, or the
        // company day that settles the quota.
        internal static void OnShipInOrbit()
        {
            try
            {
                if (!IsHost() || !Running) return;
                if (Time.realtimeSinceStartup - _lastOrbit < 10f) return;   // ignore repeated calls
                _lastOrbit = Time.realtimeSinceStartup;

                // A company day that ended always counts as a met quota here. A missed quota is
                // expected to arrive through OnFired.
                if (_companyDayEnded)
                {
                    _companyDayEnded = false;
                    QuotasMet++;
                    QuotaIndex++;
                    QuotaBanked = 0;
                    // QuotaIndex has already moved on, so this shows the 1-based number of the
                    // quota just met. For example, index 0 becomes 1, and the message reads "Quota
                    // 1 met".
                    ChatUtil.Send($"Quota {QuotaIndex} met.", broadcast: true);
                    if (QuotaIndex >= _kit.QuotaCount) End($"all {_kit.QuotaCount} quota(s) met");
                    else TournamentApply.AfterVanillaQuota(_kit, QuotaIndex);
                }

                // This is checked after the company settlement in the same call, so meeting the
                // last quota posts results and unloads right away.
                if (Over)
                {
                    PostResults();
                    TournamentApply.GoToCompany(lockLever: true);   // next /load starts fresh
                }
                else if (_nextIsCompanyDay)
                {
                    _nextIsCompanyDay = false;
                    OnCompanyDay = true;
                    TournamentApply.GoToCompany(lockLever: false);
                    int brought = WithdrawRunBank();
                    TimeOfDay td = TimeOfDay.Instance;
                    ChatUtil.Send($"Company day: sell to meet quota {QuotaIndex + 1} (${td?.profitQuota ?? 0}). " +
                                  $"Your banked scrap is back on the ship ({brought} item(s)).", broadcast: true);
                }
                else if (_kit.Circuit && DaysDone < _kit.days.Length)
                {
                    // OnDayEnding has already raised DaysDone, so it now points at the next day to
                    // play.
                    var d = _kit.days[DaysDone];                 // bumped by OnDayEnding
                    TournamentApply.ApplyCircuitDay(_kit, DaysDone);
                    TournamentApply.TryParseWeather(d.weather, out int weather);
                    string day = _kit.DayName(DaysDone);
                    ChatUtil.Send($"Day {DaysDone + 1} of {_kit.DaysNeeded}: {day}. Routing to {d.moon} " +
                                  $"({TournamentApply.WeatherName(weather)} weather).", broadcast: true);
                    // The kit line goes out after the routing line, so the crew reads where they
                    // are going before what they carry.
                    ChatUtil.Send(CircuitKitLine(DaysDone), broadcast: true);
                    TournamentBanner.Show("TOURNAMENT: " + _kit.name.ToUpperInvariant(), $"DAY {DaysDone + 1}",
                                          day.ToUpperInvariant() + " - " + d.moon.ToUpperInvariant());
                }
                else if (DaysDone < _kit.days.Length)
                {
                    var d = _kit.days[DaysDone];                 // bumped by OnDayEnding
                    TournamentApply.ApplyDay(d, -1);
                    TournamentApply.TryParseWeather(d.weather, out int weather);
                    ChatUtil.Send($"Day {DaysDone + 1} of {_kit.DaysNeeded}: routing to {d.moon} " +
                                  $"({TournamentApply.WeatherName(weather)} weather).", broadcast: true);
                }
                // Every branch publishes, including the one where the run is over, so clients see
                // the run's end and the new day.
                TournamentNet.Publish();
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentRun.OnShipInOrbit] {e}"); }
        }

        // Quota missed and the crew was fired: the run ends at the company.
        internal static void OnFired()
        {
            if (!IsHost() || !Running || Over) return;
            End($"quota {QuotaIndex + 1} missed, the crew was fired");
            PostResults();
            TournamentApply.GoToCompany(lockLever: true);
            TournamentNet.Publish();
        }

        // The circuit day's kit for the chat: items, cruiser and credits.
        internal static string CircuitKitLine(int day)
        {
            var items = _kit?.ItemsFor(day) ?? new KitItem[0];
            string gear = items.Length == 0 ? "no items" : string.Join(", ", items.Select(i => i.Label));
            string cruiser = _kit.CruiserFor(day) ? "; a Company Cruiser on the magnet" : "; no cruiser";
            return $"Kit: {gear}{cruiser}; ${_kit.CreditsFor(day)}.";
        }

        private static void End(string reason)
        {
            Over = true;
            _overReason = reason;
            // Stop the clock at the moment the run ended.
            if (_startedAt >= 0f) _endedAt = Time.realtimeSinceStartup;
            Plugin.Logger.LogInfo($"[Tournament] run over: {reason}. Total ${RunTotal}, days {DaysDone}, quotas met {QuotasMet}.");
        }

        // The run's result, posted once when it ends.
        private static void PostResults()
        {
            // Results post only once. OnFired, OnShipInOrbit and PostSeries can all reach this
            // point for the same run.
            if (_resultsPosted || _kit == null) return;
            // The final scoring runs before the totals below, so the posted RunTotal already
            // includes kept weapons.
            ScoreKept(true, "the run ended");
            _resultsPosted = true;
            string quotaLine = _kit.HasQuotas
                ? $" Quotas met: {QuotasMet} of {_kit.QuotaCount}."
                : "";
            ChatUtil.Send($"TOURNAMENT OVER: \"{_kit.name}\" ({_kit.FormatName}). {Cap(_overReason)}.", broadcast: true);
            string runLine = _series.Count > 0
                ? $" Series so far: ${SeriesTotal} over {_series.Count + 1} run(s)." : "";
            if (_kit.Circuit)
            {
                for (int i = 0; i < _dayResults.Count; i++)
                {
                    var r = _dayResults[i];
                    ChatUtil.Send($"  Day {i + 1} {r.day} ({r.moon}): " +
                        (r.wiped ? "wiped out, $0" : $"${r.total} ({r.scrap} scrap)"), broadcast: true);
                }
                // Days that were never settled are named, not silently absent.
                int played = _dayResults.Count;
                // A death-ended circuit run names the day it died on. That day had no day-end, so
                // it has no entry in _dayResults.
                if (played < _kit.DaysNeeded && _endedMidDay)
                {
                    ChatUtil.Send($"  Day {played + 1} {_kit.DayName(played)}: the run ended during it, didn't count.", broadcast: true);
                    played++;
                }
                if (played < _kit.DaysNeeded)
                    ChatUtil.Send(played + 1 == _kit.DaysNeeded
                        ? $"  Day {played + 1} {_kit.DayName(played)}: not played."
                        : $"  Days {played + 1}-{_kit.DaysNeeded}: not played.", broadcast: true);
            }
            if (_kit.HasQuotas && (_keptScored > 0 || _keptLost > 0))
                ChatUtil.Send($"Weapons kept: {_keptScored}, ${_keptScoredValue} (in the total)" +
                    (_keptLost > 0 ? $"; {_keptLost} lost before the end didn't count." : "."), broadcast: true);
            ChatUtil.Send($"Scrap brought back: ${RunTotal} over {DaysDone} day(s).{quotaLine} Time: {Elapsed()}." + runLine +
                          " The host can load the next code, or end it with /tournament end.", broadcast: true);
        }

        // Kept weapons still aboard score their scrap value into the run total.
        // final = the run is over: weapons no longer aboard count as lost.
        private static void ScoreKept(bool final, string why)
        {
            try
            {
                // Once a final pass has run, nothing is scored again. The flag is set before the
                // empty check, so an empty final pass still locks later calls.
                if (_keptFinal || _kit == null || !_kit.HasQuotas || !IsHost()) return;
                if (final) _keptFinal = true;
                if (_kept.Count == 0) return;
                // Weapons are looked up by network id. A weapon that is despawned or no longer
                // scrap is not scored.
                var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
                var aboard = new HashSet<ulong>(TournamentCleanup.Aboard().Select(o => o.NetworkObjectId));
                int scored = 0, value = 0;
                // The loop walks a copy of the keys because entries are removed from _kept inside
                // it.
                foreach (ulong id in _kept.Keys.ToList())
                {
                    var w = spawned != null && spawned.TryGetValue(id, out var nobj) && nobj != null
                        ? nobj.GetComponent<GrabbableObject>() : null;
                    if (w != null && aboard.Contains(id) && w.itemProperties != null && w.itemProperties.isScrap)
                    {
                        scored++;
                        // Negative scrap values are clamped, so a weapon can never lower the run
                        // total.
                        value += Mathf.Max(0, w.scrapValue);
                        _kept.Remove(id);
                    }
                    else if (final) { _keptLost++; _kept.Remove(id); }
                }
                _keptScored += scored;
                _keptScoredValue += value;
                RunTotal += value;
                Plugin.Logger.LogInfo($"[Tournament] kept weapons scored ({why}): {scored} for ${value}; " +
                    $"run total ${RunTotal}" + (final ? $", {_keptLost} lost." : $", {_kept.Count} not aboard."));
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentRun.ScoreKept] {e}"); }
        }

        // Host, right before a mass despawn: kept weapons aboard are scored now
        // when the ship is reset or the crew was wiped out.
        internal static void BeforeMassDespawn(bool despawnAllItems)
        {
            if (!IsHost() || _kit == null || !TournamentInfo.Active) return;
            var sr = StartOfRound.Instance;
            // Before a mass despawn, a pass that is not final scores the weapons still aboard, so
            // their value is banked before the items vanish.
            if (despawnAllItems || (sr != null && sr.allPlayersDead))
                ScoreKept(false, despawnAllItems ? "the ship is being reset" : "the crew was wiped out");
        }

        // A kept weapon that was respawned under a new id stays kept.
        internal static void TransferKept(ulong oldId, ulong newId)
        {
            // Only ids already kept are moved. Other ids are ignored.
            if (_kept.TryGetValue(oldId, out string name)) { _kept.Remove(oldId); _kept[newId] = name; }
        }

        /// <summary>
        /// The first letter is raised so a reason can open a sentence. Null or empty passes through
        /// unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static void ShowQuotaProgress()
        {
            // Only hardcore quota kits show the payment line in chat.
            if (_kit.hardcore && _kit.HasQuotas && TimeOfDay.Instance != null)
                ChatUtil.Send($"Quota {QuotaIndex + 1}: ${QuotaBanked} of ${TimeOfDay.Instance.profitQuota} banked.", broadcast: true);
        }

        // ---------- the run's own bank ----------

        // Add scrap to the run bank, and mirror it on the shared store.
        private static void AddToBank(List<BankEntry> entries)
        {
            // An empty list touches neither the store nor the network.
            if (entries.Count == 0) return;
            BankStore.Add(entries);
            _runBank.AddRange(entries);
            BankNet.Publish();
        }

        // Company day starting: spawn the run's banked scrap back on the ship, strike
        // it from the run bank and the store, and return the count for the chat line.
        private static int WithdrawRunBank()
        {
            // Only run entries still present in the shared store are respawned. Entries already
            // removed from the store are skipped.
            var stillInStore = _runBank.Where(e => BankStore.Items.Contains(e)).ToList();
            if (stillInStore.Count == 0) return 0;
            var spawned = new List<NetworkObject>();
            var withdrawn = ItemSpawner.SpawnOnShip(stillInStore, null, spawnedObjects: spawned);
            // Only what actually spawned is struck from the store and the run bank. Anything that
            // failed to spawn stays banked.
            BankStore.Remove(withdrawn);
            foreach (var e in withdrawn) _runBank.Remove(e);
            // The respawned scrap is marked so the company day doesn't count it as new scrap
            // again.
            TournamentCleanup.NoScore(spawned);
            BankNet.Publish();
            return withdrawn.Count;
        }

        private static bool IsHost()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        }
    }
}
