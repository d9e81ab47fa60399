/*
 * Runs a terminal session that reads a pasted kit code, lets the player change the decoded kit
 * with typed commands, and prints a new code. Answer is the entry point. In the Code step,
 * TakeCode gathers typed fragments in _codeSoFar until KitCode.Decode accepts them, then switches
 * to Editing. In Editing, Edit reads each line as a verb that changes the shared static _kit and
 * returns Summary's screen. Finish checks the kit, encodes it, decodes that code again through
 * Verify, and only then saves the code and resets the session with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SimpleHQ.Features;
using UnityEngine;

namespace SimpleHQ.Core
{
    // Edits a kit code typed line by line: change an item, set a day's moon, seed
    // or weather, the crew, credits, cruiser, suits or decorations, or take things
    // out. Circuits still go through KitCoder.
    internal static class KitEditor
    {
        /// <summary>
        /// Off means no session; Code means code text is being gathered; Editing means _kit holds a
        /// decoded kit under change.
        /// </summary>
        internal enum Step { Off, Code, Editing }

        /// <summary>
        /// Set only by Start, TakeCode and Cancel, so the step always matches which of _kit and
        /// _codeSoFar is in use.
        /// </summary>
        internal static Step Current { get; private set; } = Step.Off;
        /// <summary>
        /// Set from a successful decode in TakeCode and cleared by Cancel; the editing verbs and
        /// Summary read it without a null check.
        /// </summary>
        static Kit _kit;
        /// <summary>
        /// Fragments typed in the Code step are joined here, so a long code can be pasted over
        /// several lines.
        /// </summary>
        static string _codeSoFar = "";

        /// <summary>
        /// Resets all three statics together; Finish and the error path in Answer both end with it,
        /// so a later Start sees no leftover kit or half-typed code.
        /// </summary>
        internal static void Cancel()
        {
            Current = Step.Off;
            _kit = null;
            _codeSoFar = "";
        }

        /// <summary>
        /// Cancel runs first so an earlier session's kit or gathered text never leaks into the new
        /// one.
        /// </summary>
        internal static string Start()
        {
            Cancel();
            Current = Step.Code;
            return "EDIT A KIT CODE\n\nPaste the code (or the first part of it) and press Enter.\n"
                + "Type cancel to stop.";
        }

        internal static string Answer(string line)
        {
            try
            {
                // A null line is treated like an empty one; in the Code step an empty line only
                // re-prompts and leaves _codeSoFar as it was.
                var text = (line ?? "").Trim();
                if (text.Length == 0)
                    return Current == Step.Code
                        ? "EDIT A KIT CODE\n\nType the code, or cancel."
                        : Summary("Nothing typed.");
                return Current == Step.Code ? TakeCode(text) : Edit(text);
            }
            catch (Exception e)
            {
                // The full exception goes to the log and the session is cancelled, so the next
                // input starts from a clean state.
                Plugin.Logger.LogError("[KitEditor] " + e);
                Cancel();
                return "EDIT A KIT CODE\n\nSomething went wrong; see the BepInEx log.";
            }
        }

        static string TakeCode(string typed)
        {
            // Fragments are joined with no separator: typing "ABC" then "DEF" tries to decode
            // "ABCDEF".
            _codeSoFar += typed;
            var kit = KitCode.Decode(_codeSoFar, TournamentApply.MoonNameByKey,
                TournamentApply.ItemNameByKey, DecorCatalog.NameByKey, out var problem);
            // A circuit ends the session here; only single kits reach the Editing step.
            if (kit != null && kit.Circuit)
            {
                Cancel();
                return $"EDIT A KIT CODE\n\n\"{kit.name}\" is a circuit ({kit.DaysNeeded} days, each with its\n"
                    + "own kit). " + "Circuits are made with KitCoder\nfrom a kit file for now; this code plays as is.";
            }
            if (kit != null)
            {
                _kit = kit;
                _codeSoFar = "";
                Current = Step.Editing;
                return Summary();
            }
            // Once the gathered text passes Patches.TerminalBankPatch.CodeGather characters
            // without decoding, the session gives up instead of growing without end.
            if (_codeSoFar.Length > Patches.TerminalBankPatch.CodeGather)
            {
                Cancel();
                return "EDIT A KIT CODE\n\nThat code doesn't check out.\nType tournament edit to start again.";
            }
            // Only letters and digits are counted, so spaces or separators in pasted text do not
            // inflate the figure.
            return $"EDIT A KIT CODE\n\nCode so far: {_codeSoFar.Count(char.IsLetterOrDigit)} characters."
                + "\nType the rest and press Enter, or cancel.";
        }

        static string Edit(string typed)
        {
            var words = typed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var verb = words[0].ToLowerInvariant();
            var rest = words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
            // Day stays 0 unless a "day N" prefix is given, so seed, weather and moon edits
            // without one apply to the first day.
            int day = 0;
            if (verb == "day")
            {
                // "day 1 seed 636": the edit applies to that day alone.
                if (words.Length < 3 || !int.TryParse(words[1], out var n)
                    || n < 1 || n > _kit.days.Length)
                    return Summary($"This kit has {_kit.days.Length} day(s): try \"day 1 seed 636\".");
                // Typed days start at 1 and indexes at 0: "day 2 seed 5" sets day to 1, the verb
                // to "seed" and rest to "5". Only seed, weather and moon read day; other verbs
                // after the prefix change the whole kit.
                day = n - 1;
                verb = words[2].ToLowerInvariant();
                rest = words.Length > 3 ? string.Join(" ", words.Skip(3)) : "";
            }
            switch (verb)
            {
                case "show": return Summary();
                case "code":
                case "done": return Finish();
                case "cancel":
                    Cancel();
                    return "EDIT A KIT CODE\n\nCancelled. The old code is unchanged.";
                case "seed":
                    // 0x7FFFFFF is 134217727, the largest 27-bit value, which matches the limit in
                    // the message.
                    if (!int.TryParse(rest, out var seed) || seed < 0 || seed > 0x7FFFFFF)
                        return Summary("A seed is a number from 0 to 134217727.");
                    _kit.days[day].seed = seed;
                    return Summary($"Day {day + 1} seed: {seed}");
                case "weather":
                    if (!TournamentApply.TryParseWeather(rest, out var wcode))
                        return Summary($"\"{rest}\" isn't a weather.");
                    // The typed text is turned into a code and back into a name, so the kit stores
                    // the canonical weather name; an empty result is shown as the moon's own
                    // weather.
                    _kit.days[day].weather = KitCode.WeatherName(KitCode.WeatherCode(rest));
                    return Summary($"Day {day + 1} weather: " + (string.IsNullOrEmpty(_kit.days[day].weather) ? "the moon's own" : _kit.days[day].weather));
                case "moon":
                    var lvl = TournamentApply.FindLevel(rest);
                    if (lvl == null) return Summary($"No moon called \"{rest}\".");
                    // The kit stores the short form of the found level's planet name, not the text
                    // as typed.
                    _kit.days[day].moon = TournamentApply.ShortName(lvl.PlanetName);
                    return Summary($"Day {day + 1} moon: {_kit.days[day].moon}");
                case "name":
                    // Only printable ASCII from 32 to 126 is kept before the length check: "Mé
                    // Run" becomes "M Run".
                    var nm = new string(rest.Trim().Where(c => c >= 32 && c <= 126).ToArray()).Trim();
                    if (nm.Length == 0 || nm.Length > 16) return Summary("A name is 1 to 16 characters.");
                    _kit.name = nm;
                    return Summary($"Name: {nm}");
                case "crew":
                case "players":
                    // "any" or "0" zeroes players, minPlayers and maxPlayers; a number from 1 to
                    // 15 sets all three to it, so this editor always stores a fixed crew size.
                    if (rest.ToLowerInvariant() == "any" || rest == "0") { _kit.players = 0; _kit.minPlayers = 0; _kit.maxPlayers = 0; return Summary("Crew: any size"); }
                    else if (!int.TryParse(rest, out var players) || players < 1 || players > 15) return Summary("A crew size from 1 to 15, or any.");
                    else { _kit.players = players; _kit.minPlayers = players; _kit.maxPlayers = players; return Summary($"Crew: {players} player(s)");
                }
                case "credits":
                case "money":
                    // 16383 is the largest 14-bit value.
                    if (!int.TryParse(rest, out var credits) || credits < 0 || credits > 16383)
                        return Summary("Credits are 0 to 16383.");
                    _kit.credits = credits;
                    return Summary($"Credits: ${credits}");
                case "cruiser":
                    var c = rest.ToLowerInvariant();
                    // An empty rest or on, yes, 1 or true turns the cruiser on; any other word,
                    // "off" included, turns it off.
                    var on = c.Length == 0 || c == "on" || c == "yes" || c == "1" || c == "true";
                    _kit.cruiser = on;
                    return Summary(on ? "A Company Cruiser starts on the magnet." : "No cruiser.");
                case "suits":
                case "suit":
                    var st = rest.ToLowerInvariant();
                    // Same rule as the cruiser, with "all" also accepted as on.
                    var suitsOn = st.Length == 0 || st == "on" || st == "yes" || st == "1" || st == "true" || st == "all";
                    _kit.suits = suitsOn;
                    return Summary(suitsOn
                        ? "Every suit is on the rack for the run (taken back after)."
                        : "Suits as the save has them.");
                case "clear":
                    // Clear empties items, cruiser, suits and decorations but keeps the name,
                    // days, crew and credits.
                    _kit.items = new KitItem[0];
                    _kit.cruiser = false;
                    _kit.suits = false;
                    _kit.decorAll = false;
                    _kit.decor = null;
                    return Summary("Items cleared.");
                case "decor":
                case "decoration":
                case "decorations":
                    var d = rest.ToLowerInvariant().Trim();
                    // A bare "decor" counts as on; choosing all decorations drops any named list.
                    if (d.Length == 0 || d == "on" || d == "yes" || d == "1" || d == "true" || d == "all")
                    {
                        _kit.decorAll = true; _kit.decor = null;
                        return Summary("Every ship decoration is on the ship for the run (taken back after).");
                    }
                    if (d == "off" || d == "no" || d == "0" || d == "false" || d == "none")
                    {
                        _kit.decorAll = false; _kit.decor = null;
                        return Summary("No decorations.");
                    }
                    // add decorations by name, straight off the rest line
                    var dws = string.Join(" ", rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => DecorCatalog.IsAll(w) || w.Contains(":") ? w : "decor:" + w));
                    return AddItems(dws);
                case "remove":
                case "drop":
                {
                    // Checks run in a fixed order: cruiser, all suits, all decorations, one
                    // decoration, then items. The first match wins, so "remove cruiser" never
                    // reaches the item list.
                    var squashed = Squash(rest);
                    if (squashed.Contains("cruiser")) { _kit.cruiser = false; return Summary("No cruiser."); }
                    if (KitBuilder.IsSuits(rest)) { _kit.suits = false; return Summary("Suits as the save has them."); }
                    if (DecorCatalog.IsAll(rest)) { _kit.decorAll = false; _kit.decor = null; return Summary("No decorations."); }
                    var decorNote = RemoveDecor(rest, out var decorHit);
                    if (decorHit) return Summary(decorNote);
                    var items = _kit.items ?? new KitItem[0];
                    // A shell count written as "shotgun@2" is split into the name and the number
                    // 2; without one, removeShells comes back below 0.
                    var normalized = KitBuilder.NormalizeAt(rest);
                    KitBuilder.SplitShells(normalized, out var removeName, out var removeShells);
                    var rq = Squash(removeName);
                    // An empty query would match every name, so nothing is taken out.
                    if (rq.Length == 0) return Summary("Nothing read. Try: shovel 2, remove tzp, weather foggy, code");
                    // If the query matches an item kind in the game's item list, it is replaced by
                    // that item's squashed name. The null-conditional chain passes null when no
                    // round is loaded.
                    var kind = KitBuilder.ByKind(rq, StartOfRound.Instance?.allItemsList?.itemsList);
                    if (kind != null) rq = Squash(kind.itemName);
                    // A match at the start of the name wins over one found inside it, so "tzp"
                    // picks the item whose name begins with it before any that only contains it.
                    // With no @ count, removeShells is below 0 and any shell count matches.
                    var hit = items.FirstOrDefault(i => Squash(i.item).StartsWith(rq)
                            && (removeShells < 0 || i.shells == removeShells))
                        ?? items.FirstOrDefault(i => Squash(i.item).Contains(rq)
                            && (removeShells < 0 || i.shells == removeShells));
                    if (hit == null) return Summary($"This kit has no \"{rest}\".");
                    // Removal is by reference, so only the matched entry goes; an entry with the
                    // same name but a different shell count stays.
                    _kit.items = items.Where(i => i != hit).ToArray();
                    return Summary($"Removed {hit.Label}.");
                }
                case "add":
                    return AddItems(rest);
                default:
                    // "shovel 2" or "shovel 2 shotgun@2": the first word is an item, the numbers say how many
                    return AddItems(typed);
            }
        }

        static string AddItems(string line)
        {
            // Changes go to a copy, and _kit.items is set only once every word has passed. After
            // an error the item list is unchanged, but cruiser, suits and decoration settings
            // already applied by Apply stay set.
            var items = (_kit.items ?? new KitItem[0]).ToList();
            line = KitBuilder.NormalizeAt(line);
            var words = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var pending = new List<string>();   // words read since the last count
            var changed = new List<string>();

            // Applies one query with its count, returning error text or null; each success adds a
            // label to changed.
            string Apply(string query, int count)
            {
                if (Squash(query).Contains("cruiser"))
                {
                    _kit.cruiser = true;
                    changed.Add("Company Cruiser");
                    return null;
                }
                if (KitBuilder.IsSuits(query))
                { _kit.suits = true; changed.Add("all suits"); return null; }
                if (DecorCatalog.IsAll(query))
                { _kit.decorAll = true; _kit.decor = null; changed.Add("all decorations"); return null; }
                // The count range applies only to items and single decorations; cruiser, suits and
                // all decorations ignore the count.
                if (count < 1 || count > 8) return $"{query}: a count from 1 to 8.";
                var splitErr = KitBuilder.SplitShells(query, out var rest, out var wantShells);
                if (splitErr != null) return splitErr;
                var resolveErr = KitBuilder.ResolveGear(rest, out var itemName, out var resolvedDecor);
                if (resolveErr != null) return resolveErr;
                if (resolvedDecor != null)
                {
                    // When the kit already has every decoration, naming one adds nothing, and this
                    // is only noted.
                    if (_kit.decorAll) { changed.Add(resolvedDecor + " (already: all decorations)"); return null; }
                    var dlist = (_kit.decor ?? new string[0]).ToList();
                    var decorErr = KitBuilder.AddDecor(dlist, resolvedDecor, count, wantShells);
                    if (decorErr != null) return decorErr;
                    _kit.decor = dlist.ToArray();
                    changed.Add(resolvedDecor);
                    return null;
                }
                var shellsErr = KitBuilder.CheckShells(itemName, wantShells);
                if (shellsErr != null) return shellsErr;
                // Two different item names with the same ItemKey would encode as one, so such a
                // pair is refused.
                if (items.Any(r => r.item != itemName && KitCode.ItemKey(r.item) == KitCode.ItemKey(itemName)))
                    return $"{itemName} clashes with another item in this kit; swap one.";
                // Entries are matched on name and shell count, so a shotgun at @0 and one at @2
                // are separate entries.
                var existing = items.FirstOrDefault(i => i.item == itemName && i.shells == wantShells);
                if (existing != null)
                {
                    existing.count = count;  // "shovel 2" puts it at 2; it doesn't sneak up
                }
                else
                {
                    existing = new KitItem { item = itemName, count = count, shells = wantShells };
                    items.Add(existing);
                }
                changed.Add(existing.Label);
                return null;
            }

            // The words before a number make up a group; the number is the count of the
            // group's last item, the others get one each.
            string ApplyAll(List<string> ws, int count)
            {
                // KitBuilder.Segments splits the pending words into queries; only the last one
                // gets the typed count.
                var segments = KitBuilder.Segments(ws);
                for (int k = 0; k < segments.Count; k++)
                {
                    var appliedErr = Apply(segments[k], k == segments.Count - 1 ? count : 1);
                    if (appliedErr != null) return appliedErr;
                }
                return null;
            }

            foreach (var w in words)
            {
                // For "shovel 2 shotgun@2 1": "shovel" is held, "2" applies shovel x2 and clears
                // the held words, "shotgun@2" is held, then "1" applies it once. Words left at the
                // end are applied with a count of 1.
                if (int.TryParse(w, out var n))
                {
                    // A number with no words before it, such as a leading "2", has no item to
                    // count.
                    if (pending.Count == 0) return Summary($"\"{w}\" has no item in front of it.");
                    var appliedErr = ApplyAll(pending, n);
                    if (appliedErr != null) return Summary(appliedErr);
                    pending.Clear();
                }
                else pending.Add(w);
            }
            if (pending.Count > 0)
            {
                var err = ApplyAll(pending, 1);
                if (err != null) return Summary(err);
            }
            if (changed.Count == 0) return Summary("Nothing read. Try: shovel 2, remove tzp, weather foggy, code");
            // The limit of 15 entries is checked on the finished list, so one line may pass the
            // limit midway without error.
            if (items.Count > 15) return Summary("A code carries up to 15 different items.");
            _kit.items = items.ToArray();
            return Summary("Set " + string.Join(", ", changed) + ".");
        }

        static string Finish()
        {
            // TournamentApply.Problem must pass before encoding; a failing kit stays in the editor
            // to be changed.
            var problem = TournamentApply.Problem(_kit);
            if (problem != null) return Summary("That kit can't be used: " + problem);
            var code = KitCode.Encode(_kit);
            // Verify decodes the new code with the same name tables TakeCode uses and returns the
            // first mismatch, or null.
            var readback = Verify(_kit, code);
            if (readback != null)
            {
                // the new code must decode back to the same kit before it is handed out
                Plugin.Logger.LogError("[KitEditor] the new code did not read back: " + readback);
                return Summary("The new code doesn't read back right: " + readback);
            }
            // A null path means the save failed; the code is still shown on screen.
            var path = KitBuilder.SaveToFile(_kit, code);
            // The kit is kept in a local because Cancel sets _kit to null before the screen text
            // is built.
            var kit = _kit;
            Cancel();
            var sb = new StringBuilder();
            sb.Append("EDIT A KIT CODE\n\n");
            sb.Append($"{kit.name}  ({kit.FormatName}, {kit.days.Length} day(s))\n\n");
            sb.Append(code + "\n\n");
            sb.Append(path != null ? "Saved to BepInEx/config/SimpleHQ/kits.txt\n(open that file to copy it).\n"
                : "Couldn't save it to kits.txt (see the log):\ncopy the code from this screen.\n");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the editing screen from _kit: an optional note, each day's moon, seed and
        /// weather, the crew, credits, everything in the kit, and a command reminder.
        /// </summary>
        static string Summary(string note = null)
        {
            var sb = new StringBuilder();
            sb.Append("EDIT A KIT CODE\n\n");
            if (note != null) sb.Append(note + "\n\n");
            sb.Append(_kit.name + "  (" + _kit.FormatName + ")\n");
            for (int i = 0; i < _kit.days.Length; i++)
            {
                var d = _kit.days[i];
                sb.Append($"  day {i + 1}: {d.moon}, seed {d.seed}, "
                    + (string.IsNullOrEmpty(d.weather) ? "moon's own weather" : d.weather) + "\n");
            }
            // A fixed size comes first; a min-max range is shown only when players is 0 and a
            // bound is set, which only a decoded kit can bring.
            var crew = _kit.players > 0 ? $"{_kit.players} player(s)"
                : _kit.minPlayers > 0 || _kit.maxPlayers > 0 ? $"{_kit.minPlayers}-{_kit.maxPlayers} players" : "any crew";
            sb.Append($"  crew {crew}, ${_kit.credits}\n");
            // "none" is shown only when there are no items, no cruiser, no suits and no
            // decorations.
            var got = (_kit.items == null || _kit.items.Length == 0) && !_kit.cruiser && !_kit.suits && !_kit.HasDecor
                ? "none"
                : string.Join(", ", (_kit.items ?? new KitItem[0]).Select(i => i.Label)
                    .Concat(_kit.cruiser ? new[] { "Company Cruiser" } : new string[0])
                    .Concat(_kit.suits ? new[] { "all suits" } : new string[0])
                    .Concat(_kit.HasDecor ? new[] { KitBuilder.DecorText(_kit.decorAll, _kit.decor ?? new string[0]) } : new string[0]));
            sb.Append($"  items: {got}\n\n");
            sb.Append("shovel 2  set an item      remove tzp  take one out\n");
            sb.Append("weather foggy · seed 4242 · moon Rend · name X\n");
            sb.Append("players 2 · credits 0 · cruiser on|off · suits on|off · clear\n");
            sb.Append("shotgun@2 1  a shotgun with 2 shells (@0, @1, @2)\n");
            sb.Append("decor on|off · decor disco record · remove disco\n");
            // The "day N" hint appears only when the kit has more than one day.
            if (_kit.days.Length > 1)
                sb.Append("day 2 seed 4242   aim an edit at one day\n");
            sb.Append("code  print the new code      cancel\n");
            return sb.ToString();
        }

        // Takes one decoration out of the kit: off its list, or, when the kit has them
        // all, by naming all the others instead. hit says whether the query named one.
        static string RemoveDecor(string query, out bool hit)
        {
            hit = false;
            // An optional decoration prefix is stripped so "decor:disco" and "disco" search the
            // same way.
            var asked = DecorCatalog.StripPrefix(query, out var words) ? words : query;
            var q = Squash(asked);
            // An empty query names nothing; hit stays false so the caller goes on to check items.
            if (q.Length == 0) return null;
            if (_kit.decorAll)
            {
                // the list is the whole catalogue: take the named one off it
                var problem = DecorCatalog.Resolve(q, out var name, out var notFound);
                // An unknown name leaves hit false so the caller can still try the item list.
                if (problem != null || name == null) return null;
                hit = true;
                var keep = DecorCatalog.All().Select(kv => kv.Value.unlockableName).Where(n => n != name).ToList();
                // If the remaining decorations exceed KitCode.MaxDecor, a code cannot list them,
                // so decorAll is left on.
                if (keep.Count > KitCode.MaxDecor)
                    return $"A code names up to {KitCode.MaxDecor} decorations, and this game has {keep.Count + 1}: use decor off, then name the ones you want.";
                _kit.decorAll = false;
                _kit.decor = keep.ToArray();
                return $"Removed {name}; the kit now names the other {keep.Count}.";
            }
            var had = _kit.decor ?? new string[0];
            // A name starting with the query wins over one that only contains it, the same rule
            // the item removal uses.
            var gone = had.FirstOrDefault(d => Squash(d).StartsWith(q)) ?? had.FirstOrDefault(d => Squash(d).Contains(q));
            if (gone == null) return null;
            hit = true;
            _kit.decor = had.Where(d => d != gone).ToArray();
            return $"Removed {gone}.";
        }

        static string Squash(string s)
            => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Compares the decoded kit with the edited one field by field and returns a message for
        /// the first difference, or null when all match.
        /// </summary>
        static string Verify(Kit kit, string code)
        {
            var got = KitCode.Decode(code, TournamentApply.MoonNameByKey, TournamentApply.ItemNameByKey,
                DecorCatalog.NameByKey, out var problem);
            if (got == null) return problem ?? "it doesn't decode.";
            if (got.name != kit.name) return $"the name reads back as \"{got.name}\".";
            if (got.QuotaCount != kit.QuotaCount || got.hardcore != kit.hardcore || got.cruiser != kit.cruiser)
                return "the format didn't survive.";
            if (got.suits != kit.suits) return "the suits setting didn't survive.";
            var decorErr = KitBuilder.DecorDiff(kit, got);
            if (decorErr != null) return decorErr;
            if (got.credits != kit.credits) return $"the credits read back as ${got.credits}.";
            if ((got.days?.Length ?? 0) != kit.days.Length) return "the days didn't survive.";
            for (int di = 0; di < kit.days.Length; di++)
            {
                // Moons are compared squashed and weathers by code, so differences of case,
                // spacing or name form are not reported.
                if (Squash(got.days[di].moon) != Squash(kit.days[di].moon))
                    return $"day {di + 1}'s moon reads back as {got.days[di].moon}.";
                if (got.days[di].seed != kit.days[di].seed)
                    return $"day {di + 1}'s seed reads back as {got.days[di].seed}.";
                if (KitCode.WeatherCode(got.days[di].weather) != KitCode.WeatherCode(kit.days[di].weather))
                    return $"day {di + 1}'s weather reads back as {got.days[di].weather}.";
            }
            var items = kit.items ?? new KitItem[0];
            var fromCode = got.items ?? new KitItem[0];
            // Items are compared by position, so the decoded list must come back in the same order
            // as the kit's.
            if (items.Length != fromCode.Length) return "the items didn't survive.";
            for (int i = 0; i < items.Length; i++)
            {
                if (Squash(items[i].item) != Squash(fromCode[i].item)) return $"{items[i].item} reads back as {fromCode[i].item}.";
                if (items[i].count != fromCode[i].count) return $"{items[i].item} reads back as x{fromCode[i].count}.";
                if (items[i].shells != fromCode[i].shells) return $"{items[i].item}'s shells read back as {fromCode[i].shells}.";
            }
            return null;
        }
    }
}
