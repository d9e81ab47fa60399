using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using SimpleHQ.Features;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SimpleHQ.Core
{
    /// <summary>
    /// Builds a shareable kit code step by step from answers typed at the terminal.
    /// </summary>
    internal static class KitBuilder
    {
        internal enum Step { Off, Name, Moon, Seed, Weather, Players, Items, Format, Done }
        internal static Step Current { get; private set; } = Step.Off;

        static string _name, _moon;
        static int _seed, _players;
        static string _weather = "";
        internal static void Cancel() => Current = Step.Off;

        internal static string Start()
        {
            // Starting again clears every answer from an earlier run, including a finished code.
            Current = Step.Name;
            _name = null; _moon = null; _seed = 0; _weather = "";
            _players = 0; _items.Clear(); _cruiser = false; _suits = false;
            _decorAll = false; _decor.Clear(); _code = null;
            return "TOURNAMENT BUILDER\n\nMakes a kit code you can share. Answer each question,\nor type cancel to stop.\n\n1/7  Name it?  (up to 16 characters)";
        }

        internal static string Answer(string line)
        {
            try
            {
                // A null line is treated the same as an empty one and asks the current question
                // again.
                var text = (line ?? "").Trim();
                if (text.Length == 0)
                    return Ask("Nothing typed.");

                switch (Current)
                {
                    case Step.Name:
                        var name = CleanName(text);
                        if (name.Length == 0)
                            return Ask("A name needs a letter or a number in it.");
                        // The length is checked after cleaning, so dropped characters do not count
                        // toward the 16.
                        if (name.Length > 16)
                            return Ask($"That's {name.Length} characters; 16 at most.");
                        _name = name;
                        Current = Step.Moon;
                        return "Name: " + _name + "\n\n2/7  Which moon?  (e.g. Experimentation)";

                    case Step.Moon:
                        var level = TournamentApply.FindLevel(text);
                        if (level == null)
                            return Ask("No moon called \"" + text + "\".");
                        _moon = TournamentApply.ShortName(level.PlanetName);
                        Current = Step.Seed;
                        return "Moon: " + _moon + "\n\n3/7  Which seed?  (a number, e.g. 636)";

                    case Step.Seed:
                        // Seeds outside 0 to 134217727, and anything that is not a whole number,
                        // are refused with the step unchanged.
                        if (!int.TryParse(text, out var seed) || seed < 0 || seed > 134217727)
                            return Ask("A seed is a number from 0 to 134217727.");
                        _seed = seed;
                        Current = Step.Weather;
                        return "Seed: " + _seed + "\n\n4/7  Weather?  none, rainy, stormy, foggy,\n"
                            + "     flooded, eclipsed, dustclouds  (or any)";

                    case Step.Weather:
                        if (!TournamentApply.TryParseWeather(text, out var weather))
                            return Ask("\"" + text + "\" isn't a weather.");
                        // The weather is stored in the form its code decodes to, so the round-trip
                        // comparison lines up with what the code carries.
                        _weather = KitCode.WeatherName(KitCode.WeatherCode(text));
                        Current = Step.Players;
                        return "Weather: " + TournamentApply.WeatherName(weather) + "\n\n5/7  How many players?  (a number, or any)";

                    case Step.Players:
                        // "0" means the same as any. Both store 0, which the round trip compares
                        // against the minimum crew read back.
                        if (text.ToLowerInvariant() == "any" || text == "0")
                            _players = 0;
                        else if (int.TryParse(text, out var players) && players >= 1 && players <= 15)
                            _players = players;
                        else
                            return Ask("A crew size from 1 to 15, or any.");
                        Current = Step.Items;
                        return "Players: " + (_players == 0 ? "any" : _players.ToString())
                            + "\n\n6/7  Starting items?  name then count, several per line:\n"
                            + "     shovel 2 weed 4 jet 1 pro 2      (or none)\n"
                            + "     knife 1  shotgun@2 1  ammo 2   (@ = shells loaded)\n"
                            + "     cruiser 1 puts a cruiser on the magnet; suits = all suits.\n"
                            + $"     decor = every ship decoration, or name them: disco record\n     (decor:name when an item shares the word)";

                    case Step.Items:
                        if (text.ToLowerInvariant() != "none")
                        {
                            var bad = ParseItems(text);
                            if (bad != null)
                                return Ask(bad);
                        }
                        Current = Step.Format;
                        var list = _items.Count == 0 && !_cruiser && !_suits && !HasDecor
                            ? "none"
                            : string.Join(", ",
                                _items.Select(i => i.Label)
                                    .Concat(_cruiser ? new[] { "Company Cruiser" } : new string[0])
                                    .Concat(_suits ? new[] { "all suits" } : new string[0])
                                    .Concat(HasDecor ? new[] { DecorText(_decorAll, _decor) } : new string[0]));
                        return "Items: " + list + "\n\n7/7  Format?  1-off, 1-quota or 3-quota";

                    case Step.Format:
                        // Letters and digits only, so "1-off", "1 off" and "1OFF" all become
                        // "1off". Any other format leaves the step at Format and asks again.
                        var format = new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                        if (format != "1off" && format != "1o" && format != "oneoff")
                            return "TOURNAMENT BUILDER\n\nCode generation for long format runs is currently\nin beta, so for now only 1-off is available.\n\n7/7  Format?  type 1-off";
                        return Finish();
                }
                return "TOURNAMENT BUILDER\n\nNothing to answer. Type tournament builder to start.";
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[KitBuilder] {e}");
                // Any exception ends the wizard, so the next line is not read as an answer to a
                // half-finished step.
                Current = Step.Off;
                return "TOURNAMENT BUILDER\n\nSomething went wrong; see the BepInEx log.";
            }
        }

        /// <summary>One word of an item is a name, a digit is a count. A line is read one
        /// word at a time, so "shotgun 2" adds two shotguns and "brass bell" is an item
        /// made of two words: the longest stretch of words that names one item is taken
        /// as it stands, and what follows it is read the same way.</summary>
        static string ParseItems(string line)
        {
            // Every answer rebuilds the item state from scratch. Whatever a failed line added
            // before its error is dropped when the next line is typed.
            _items.Clear();
            _cruiser = false;
            _suits = false;
            _decorAll = false;
            _decor.Clear();
            line = NormalizeAt(line);
            var tokens = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var pending = new List<string>();
            var pendingSuits = false;
            foreach (var token in tokens)
            {
                // Suits and decor are taken on their own only at the start of a run. Inside a run
                // such as "jet suits" the word stays in the run, and Segments and AddItem deal
                // with it there.
                if (pending.Count == 0 && IsSuits(token))
                {
                    _suits = true;
                    pendingSuits = true;
                    continue;
                }
                if (pending.Count == 0 && DecorCatalog.IsAll(token))
                {
                    _decorAll = true;
                    // The whole-decor word sets the same flag as suits, so "decor 1" is read the
                    // same way as "suits 1".
                    pendingSuits = true;
                    continue;
                }
                // A "1" straight after suits or decor is swallowed as agreeing to that word, so
                // "suits 1" adds nothing more. Any other number there falls through and, with
                // nothing pending, is reported as having no item in front of it.
                var countAfterSuits = pendingSuits && token == "1";
                pendingSuits = false;
                if (countAfterSuits)
                    continue;
                if (int.TryParse(token, out var count))
                {
                    if (pending.Count == 0)
                        return "\"" + token + "\" has no item in front of it.";
                    var bad = AddAll(pending, count);
                    if (bad != null)
                        return bad;
                    pending.Clear();
                    continue;
                }
                pending.Add(token);
            }
            if (pending.Count > 0)
            {
                var bad = AddAll(pending, 1);
                if (bad != null)
                    return bad;
            }
            if (_items.Count == 0 && !_cruiser && !_suits && !HasDecor)
                return "No items read. Try: shovel 2 weed 4";
            // The limit counts entries, not units. The same item with different shells makes two
            // entries, so "shotgun@0 1 shotgun@2 1" uses two of the 15.
            if (_items.Count > 15)
                return "A code carries up to 15 different items.";
            return null;
        }

        /// <summary>The run of words before a count is one item: the longest stretch of
        /// them that names one in this game is added with that count, and whatever is
        /// left over is read as more items of this line. A name read wrong is returned,
        /// since a whole run that names nothing is its own typo.</summary>
        static string AddAll(List<string> words, int count)
        {
            var segments = Segments(words);
            for (var i = 0; i < segments.Count; i++)
            {
                // Only the last segment of a run gets the typed count; the ones before it get 1.
                // "jet axe 3" becomes jet x1 and axe x3.
                var bad = AddItem(segments[i], i == segments.Count - 1 ? count : 1);
                if (bad != null)
                    return bad;
            }
            return null;
        }

        /// <summary>How a run of words is read as items: the whole run if it names
        /// something, otherwise the longest stretch from the front that names something,
        /// then the same again for what follows. "brass bell" is one item; "jet axe" is two.
        /// If some stretch names nothing, the whole run is returned as it stands.</summary>
        internal static List<string> Segments(List<string> words)
        {
            var whole = string.Join(" ", words);
            // A single word comes back whole even when it names nothing. AddItem then reports it
            // in the wording the player typed.
            if (words.Count <= 1 || Resolves(whole))
                return new List<string> { whole };
            var all = new List<string>();
            for (var at = 0; at < words.Count; )
            {
                var end = words.Count;
                // The longest stretch that names something is the item; the rest is more
                // of this line. This is what keeps "brass bell" as one item and "jet axe"
                // as two without a list of sentence words.
                while (end > at && !Resolves(string.Join(" ", words.Skip(at).Take(end - at))))
                    end--;
                // If no stretch from this point names anything, the whole run comes back
                // unchanged, so the error quotes the entire run and not just a fragment.
                if (end == at)
                    return new List<string> { whole };
                all.Add(string.Join(" ", words.Skip(at).Take(end - at)));
                at = end;
            }
            return all;
        }

        static bool Resolves(string query)
        {
            var squash = Squash(query);
            // A stretch that cannot be one item is read as left-over items of the same
            // line rather than reported for a typo. What it names is checked when it is
            // added, so a real name is never taken as one of these.
            if (squash.Contains("cruiser") || squash == "car" || squash == "truck"
                || IsSuits(query) || DecorCatalog.IsAll(query))
                return true;
            // A malformed @ part makes the stretch name nothing. The run is then shortened, or
            // returned whole, and the @ error comes out when AddItem reads it.
            if (SplitShells(query, out var queryName, out _) != null)
                return false;
            // Resolving here can also match a decoration, because ResolveGear is used. A stretch
            // naming one decoration holds together like an item name.
            return ResolveGear(queryName, out _, out _) == null;
        }

        static string AddItem(string query, int count)
        {
            if (Squash(query).Contains("cruiser") || Squash(query) == "car" || Squash(query) == "truck")
            {
                if (count != 1)
                    return "A kit carries one cruiser: type cruiser 1.";
                _cruiser = true;
                return null;
            }
            if (IsSuits(query))
            {
                _suits = true;
                return null;
            }
            if (DecorCatalog.IsAll(query))
            {
                _decorAll = true;
                return null;
            }
            // Cruiser, suits and decor have already returned above, so this 1 to 8 range applies
            // only to items and named decorations.
            if (count < 1 || count > 8)
                return query + ": a count from 1 to 8 (a code carries no more).";
            var bad = SplitShells(query, out var queryName, out var shells);
            if (bad != null)
                return bad;
            bad = ResolveGear(queryName, out var itemName, out var decorName);
            if (bad != null)
                return bad;
            if (decorName != null)
                return AddDecor(_decor, decorName, count, shells);
            bad = CheckShells(itemName, shells);
            if (bad != null)
                return bad;
            // Two different names that share one key could not both come back from the code. The
            // second one is refused instead of being merged.
            if (_items.Any(i => KitCode.ItemKey(i.item) == KitCode.ItemKey(itemName) && i.item != itemName))
                return itemName + " clashes with another item in this kit; swap one.";
            // The same item with the same shells is merged, and the total is clamped to 8 without
            // a message. "shovel 5 shovel 5" gives shovel x8.
            var existing = _items.FirstOrDefault(i => i.item == itemName && i.shells == shells);
            if (existing != null)
                existing.count = Mathf.Clamp(existing.count + count, 1, 8);
            else
                _items.Add(new KitItem { item = itemName, count = count, shells = shells });
            return null;
        }

        /// <summary>Turns what someone typed into an item name, asking the game. Can't
        /// answer until the game's item lists are loaded; a shop name is then looked at too.</summary>
        internal static string ResolveItem(string query, out string itemName)
        {
            itemName = null;
            var stock = Buyable();
            var all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (stock == null && all == null)
                return "The game's item list isn't ready.";
            var q = Squash(query);
            // A word for what something is beats every name in the game: "shotgun" is
            // the shotgun itself.
            var byKind = ByKind(q, all);
            string bad = null;
            // An item found by its kind wins over any shop name. The shop list is searched only
            // when the word is not a kind.
            var item = byKind ?? Match(q, stock, query, out bad);
            // The full item list is tried only when the shop found nothing and reported no
            // ambiguity. An ambiguous shop match stops the search.
            if (item == null && bad == null)
                item = Match(q, (all ?? new List<Item>()).Where(Kitable).ToList(), query, out bad);
            if (item == null)
                return bad ?? "\"" + query + "\" isn't an item in this game.";
            // A name that reads back as some other item can't be brought back: the
            // code would turn into that one.
            var resolved = TournamentApply.ItemNameByKey(KitCode.ItemKey(item.itemName));
            // Suppose the key of this name decodes to a different name. That item would turn into
            // the other one on read-back, so it is refused here and not later at the round-trip
            // check.
            if (resolved != null && resolved != item.itemName)
                return item.itemName + " can't go in a code: it reads back as " + resolved + " in this game.";
            itemName = item.itemName;
            return null;
        }

        /// <summary>As ResolveItem, but also takes a ship decoration by name, on the same
        /// line as everything else ("disco record") or behind a mark when an item shares
        /// the name ("decor:disco").</summary>
        internal static string ResolveGear(string query, out string itemName, out string decorName)
        {
            itemName = null;
            decorName = null;
            // The decor: mark skips every item lookup. This is the only way to pick a decoration
            // whose word also names an item.
            if (DecorCatalog.StripPrefix(query, out var bare))
                return DecorCatalog.Resolve(bare, out decorName, out _);
            // An item by name or by what it is beats a decoration of the same word.
            var squash = Squash(query);
            var byKind = ByKind(squash, StartOfRound.Instance?.allItemsList?.itemsList);
            if (byKind == null)
            {
                var item = Match(squash, Buyable(), query, out var itemBad);
                if (item == null && itemBad == null)
                {
                    var bad = DecorCatalog.Resolve(query, out decorName, out var notFound);
                    // The decoration's answer (its name, or why it was refused) is returned unless no
                    // decoration matched. Then ResolveItem gives its own result or error.
                    if (!notFound)
                        return bad;
                    decorName = null;
                }
            }
            // The shop match above only decides whether to try decorations. The actual item always
            // comes from ResolveItem, which also checks that its key reads back.
            return ResolveItem(query, out itemName);
        }

        /// <summary>One of each decoration at most: no count above 1 and no shells.</summary>
        internal static string AddDecor(List<string> decor, string name,
                                        int count, int shells)
        {
            // A shells value of -1 means no @ was typed. Any value of 0 or more means an @ was
            // given, which a decoration cannot take.
            if (shells >= 0)
                return name + " has no shells to load; @ is for the shotgun.";
            if (count != 1)
                return "A kit has one " + name + " at most: type it without a count, or 1.";
            if (!decor.Contains(name))
            {
                // New names are capped at 16. A repeated name is accepted and not added again, so
                // repeats never count toward the cap.
                if (decor.Count >= KitCode.MaxDecor)
                    return $"A code names up to {KitCode.MaxDecor} decorations; type decor for all of them.";
                decor.Add(name);
            }
            return null;
        }

        static bool HasDecor => _decorAll || _decor.Count > 0;

        internal static string DecorText(bool all, IEnumerable<string> names) =>
            all ? "all decorations" : "decor: " + string.Join(", ", names);

        /// <summary>The same as ResolveItem.</summary>
        internal static string ResolveStoreItem(string query, out string itemName) =>
            ResolveItem(query, out itemName);

        static Item Match(string q, List<Item> list, string query, out string problem)
        {
            problem = null;
            if (list == null)
                return null;
            // One entry per item name.
            var hits = list.Where(i => i != null && !string.IsNullOrEmpty(i.itemName)
                                    && (Squash(i.itemName).StartsWith(q) || Squash(i.itemName).Contains(q)))
                           .GroupBy(i => i.itemName)
                           .Select(g => g.First())
                           .ToList();
            if (hits.Count == 0)
                return null;
            // With several hits, an exact match after squashing wins. With a single hit, any name
            // containing the typed letters is accepted.
            if (hits.Count > 1)
            {
                var exact = hits.FirstOrDefault(i => Squash(i.itemName) == q);
                if (exact == null)
                {
                    problem = "\"" + query + "\" matches "
                            + string.Join(", ", hits.Take(4).Select(i => i.itemName))
                            + ". Be more exact.";
                    return null;
                }
                return exact;
            }
            return hits[0];
        }

        /// <summary>An item by what it is rather than what it is called, so "shotgun" is
        /// the gun and "shells" the gun's ammunition. The first item of that kind is taken.</summary>
        internal static Item ByKind(string q, List<Item> every)
        {
            if (every == null)
                return null;
            Type kind = q switch
            {
                "shotgun" or "gun" or "doublebarrel" => typeof(ShotgunItem),
                "shotgunshell" or "ammo" or "shell" or "shells" or "shotgunshells" => typeof(GunAmmo),
                "kitchenknife" or "knife" => typeof(KnifeItem),
                _ => null,
            };
            if (kind == null)
                return null;
            // The first item whose prefab carries the component is taken. With several such items,
            // list order decides which one.
            return every.FirstOrDefault(i => i?.spawnPrefab != null && i.spawnPrefab.GetComponent(kind) != null);
        }

        /// <summary>Items that can go in a kit: no clipboard, no sticky note and no body.</summary>
        static bool Kitable(Item i)
        {
            // Items with no prefab or no name cannot be spawned from a code, so they are left out.
            // Bodies are left out by their component.
            if (i?.spawnPrefab == null || string.IsNullOrEmpty(i.itemName))
                return false;
            if (i.spawnPrefab.GetComponent<RagdollGrabbableObject>() != null)
                return false;
            var n = i.itemName.ToLowerInvariant();
            return !n.Contains("clipboard") && !n.Contains("sticky");
        }

        /// <summary>Splits an "@n" off a shotgun. Returns an error, or null.</summary>
        internal static string SplitShells(string name, out string bare, out int shells)
        {
            bare = name;
            shells = -1;
            var at = name.IndexOf('@');
            if (at < 0)
                return null;
            bare = name.Substring(0, at).Trim();
            var n = name.Substring(at + 1).Trim();
            // Shells must be 0, 1 or 2. Without an @, shells stays -1 and bare stays the full
            // name.
            if (!int.TryParse(n, out shells) || shells < 0 || shells > 2)
                return name + ": @ takes the shells loaded, 0, 1 or 2 (e.g. shotgun@2).";
            return null;
        }

        internal static string CheckShells(string itemName, int shells)
        {
            if (shells < 0)
                return null;
            var item = TournamentApply.FindItem(itemName);
            if (item?.spawnPrefab == null || item.spawnPrefab.GetComponent<ShotgunItem>() == null)
                return itemName + " has no shells to load; @ is for the shotgun.";
            return null;
        }

        /// <summary>The terminal's shop list, or every item when there is no shop yet.</summary>
        static List<Item> Buyable()
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            // An empty shop list counts as no shop, and the full item list is used instead.
            if (terminal?.buyableItemsList != null && terminal.buyableItemsList.Length != 0)
                return terminal.buyableItemsList.Where(i => i != null).ToList();
            return StartOfRound.Instance?.allItemsList?.itemsList;
        }

        static string Finish()
        {
            var kit = new Kit
            {
                name = _name,
                format = "1o",
                players = _players,
                credits = 0,
                cruiser = _cruiser,
                suits = _suits,
                decorAll = _decorAll,
                decor = _decorAll ? null : _decor.ToArray(),
                items = _items.ToArray(),
                quotas = new int[0],
                days = new[] { new KitDay { moon = _moon, seed = _seed, weather = _weather } },
            };
            // Rule checks run before encoding, so a kit that cannot be played never produces a
            // code or a file entry.
            var problem = TournamentApply.Problem(kit);
            if (problem != null)
            {
                Current = Step.Off;
                return "TOURNAMENT BUILDER\n\nThat kit can't be used: " + problem;
            }
            // The code is read back before anything is saved. A kit that does not come back field
            // for field is never written out.
            _code = KitCode.Encode(kit);
            var check = CheckRoundTrip(kit, _code);
            if (check != null)
            {
                Current = Step.Off;
                Plugin.Logger.LogError("[KitBuilder] code did not read back: " + check);
                return "TOURNAMENT BUILDER\n\nThat kit can't be written as a code:\n" + check
                     + "\nSwap the item or moon and try again.";
            }
            // The step is Done before saving. A failed save is logged and returns null, and the
            // answer says so in place of the file's name.
            Current = Step.Done;
            var path = SaveToFile(kit, _code);
            var sb = new StringBuilder();
            sb.Append("TOURNAMENT BUILDER\n\n");
            sb.Append($"{kit.name}  ({_moon}, seed {_seed}, ");
            sb.Append(string.IsNullOrEmpty(_weather) ? "moon's own weather" : _weather);
            sb.Append(", " + (_players == 0 ? "any crew" : _players + " player(s)") + ")\n\n");
            if (_cruiser)
                sb.Append("With a Company Cruiser on the magnet.\n\n");
            if (HasDecor)
                sb.Append("With " + DecorText(_decorAll, _decor) + " (back off after the run).\n\n");
            sb.Append(_code + "\n\n");
            sb.Append(path != null ? "Saved to BepInEx/config/SimpleHQ/kits.txt\n(open that file to copy the code, then send it on).\n\n"
                : "Couldn't save it to kits.txt (see the log):\ncopy the code from this screen.\n\n");
            sb.Append("To play it: tournament, everyone types /agree,\nthen tournament again and the code.\n");
            return sb.ToString();
        }

        /// <summary>Reads the code back and checks what was typed is what comes out.</summary>
        static string CheckRoundTrip(Kit kit, string code)
        {
            var back = KitCode.Decode(code, TournamentApply.MoonNameByKey,
                                      TournamentApply.ItemNameByKey, DecorCatalog.NameByKey, out var warning);
            if (back == null)
                return warning ?? "the code doesn't read back.";
            if (back.days == null || back.days.Length != 1)
                return "the day didn't survive the code.";
            if (back.name != kit.name)
                return "the name reads back as \"" + back.name + "\".";
            if (!Same(back.days[0].moon, kit.days[0].moon))
                return "the moon reads back as " + back.days[0].moon + ".";
            if (back.days[0].seed != kit.days[0].seed)
                return "the seed reads back as " + back.days[0].seed + ".";
            // Weather is compared by code, not by text, so spellings that map to the same code
            // count as the same weather.
            if (KitCode.WeatherCode(back.days[0].weather) != KitCode.WeatherCode(kit.days[0].weather))
                return "the weather reads back as " + back.days[0].weather + ".";
            if (back.QuotaCount != kit.QuotaCount)
                return "the format didn't survive the code.";
            if (back.cruiser != kit.cruiser)
                return "the cruiser didn't survive the code.";
            if (back.suits != kit.suits)
                return "the suits setting didn't survive the code.";
            var badDecor = DecorDiff(kit, back);
            if (badDecor != null)
                return badDecor;
            var asked = kit.players;
            // A kit with no fixed crew reads back through minPlayers, so 0 against 0 passes.
            var got = back.players > 0 ? back.players : back.minPlayers;
            if (asked != got && !(asked == 0 && got == 0))
                return "the crew size reads back as " + got + ".";
            var items = kit.items ?? new KitItem[0];
            var fromCode = back.items ?? new KitItem[0];
            if (items.Length != fromCode.Length)
                return "the items didn't survive the code.";
            // Items are compared by position, so the decoder has to keep the order in which they
            // were added.
            for (var i = 0; i < items.Length; i++)
            {
                if (!Same(items[i].item, fromCode[i].item))
                    return items[i].item + " reads back as " + fromCode[i].item + ".";
                if (items[i].count != fromCode[i].count)
                    return items[i].item + " reads back as x" + fromCode[i].count + ".";
                if (items[i].shells != fromCode[i].shells)
                    return items[i].item + "'s shells read back as " + fromCode[i].shells + ".";
            }
            return null;
        }

        /// <summary>What reads back from a code has to be what went in: every decoration
        /// by name, in order, and "all" on its own.</summary>
        internal static string DecorDiff(Kit kit, Kit back)
        {
            if (back.decorAll != kit.decorAll)
                return "the decorations didn't survive the code.";
            // With all decorations chosen, the names are not compared, because Finish sends no
            // list in that case.
            if (kit.decorAll)
                return null;
            var sent = kit.decor ?? new string[0];
            var got = back.decor ?? new string[0];
            if (sent.Length != got.Length)
                return "the decorations didn't survive the code.";
            for (var i = 0; i < sent.Length; i++)
            {
                // Decorations are compared by position too, and without letting case or
                // punctuation matter.
                if (!Same(sent[i], got[i]))
                    return sent[i] + " reads back as " + got[i] + ".";
            }
            return null;
        }

        /// <summary>
        /// Names match when they squash the same, so case and punctuation changes in the code are
        /// not counted as differences.
        /// </summary>
        static bool Same(string a, string b) => Squash(a) == Squash(b);

        /// <summary>Drops the spaces around every @, so "shotgun@2" and
        /// "shotgun @ 2" read the same way.</summary>
        internal static string NormalizeAt(string line) =>
            Regex.Replace(line ?? "", @"\s*@\s*", "@");

        /// <summary>Suits are a setting rather than an item you can count, so the kit says
        /// so on a word of its own (and a "1" after that word is taken as agreeing).</summary>
        internal static bool IsSuits(string query)
        {
            var s = Squash(query);
            return s == "suits" || s == "suit" || s == "allsuits";
        }

        static bool _cruiser, _suits;
        static bool _decorAll;

        /// <summary>Appends the kit to BepInEx/config/SimpleHQ/kits.txt.</summary>
        internal static string SaveToFile(Kit kit, string code)
        {
            try
            {
                var dir = Path.Combine(Paths.ConfigPath, "SimpleHQ");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "kits.txt");
                // This expects kit.items to be non-null. Finish always passes an array, even an
                // empty one.
                var text = kit.items.Length == 0 && !kit.cruiser && !kit.suits && !kit.HasDecor
                    ? "none"
                    : string.Join(", ", kit.items.Select(i => i.Label)
                        .Concat(kit.cruiser ? new[] { "Company Cruiser" } : new string[0])
                        .Concat(kit.suits ? new[] { "all suits" } : new string[0])
                        .Concat(kit.HasDecor ? new[] { DecorText(kit.decorAll, kit.decor ?? new string[0]) } : new string[0]));
                var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm}  {kit.name}{Environment.NewLine}"
                    + $"  {kit.FormatName}, " + (kit.players == 0 ? "any crew" : kit.players + " player(s)") + Environment.NewLine
                    + string.Concat(kit.days.Select((d, n) => $"  day {n + 1}: {d.moon}, seed {d.seed}, "
                        + (string.IsNullOrEmpty(d.weather) ? "moon's own weather" : d.weather) + Environment.NewLine))
                    + "  items: " + text + Environment.NewLine
                    + "  " + code + Environment.NewLine + Environment.NewLine;
                // Entries are only appended. Earlier kits stay in the file, each with its local
                // time.
                File.AppendAllText(path, entry);
                Plugin.Logger.LogInfo("[KitBuilder] " + kit.name + " -> " + path);
                return path;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[KitBuilder.Save] {e}");
                return null;
            }
        }

        static string _code;
        static readonly List<KitItem> _items = new List<KitItem>();
        static readonly List<string> _decor = new List<string>();

        static string Ask(string why)
        {
            // The prompt follows Current, so an error repeats the question for the step still
            // waiting for an answer.
            var prompts = new Dictionary<Step, string>
            {
                [Step.Name] = "1/7  Name it?  (up to 16 characters)",
                [Step.Moon] = "2/7  Which moon?  (e.g. Experimentation)",
                [Step.Seed] = "3/7  Which seed?  (a number, e.g. 636)",
                [Step.Weather] = "4/7  Weather?  none, rainy, stormy, foggy,\n     flooded, eclipsed, dustclouds  (or any)",
                [Step.Players] = "5/7  How many players?  (a number, or any)",
                [Step.Items] = $"6/7  Starting items?  name then count:\n     shovel 2 weed 4 knife 1 shotgun@2 1  ·  cruiser 1  ·  suits\n     decor (all) or disco record  (or none)",
                [Step.Format] = "7/7  Format?  1-off, 1-quota or 3-quota",
            };
            return "TOURNAMENT BUILDER\n\n" + why + "\n\n"
                 + (prompts.TryGetValue(Current, out var p) ? p : "Type tournament builder to start.");
        }

        /// <summary>Keeps only printable ASCII characters of the typed name.</summary>
        static string CleanName(string typed)
        {
            var sb = new StringBuilder();
            foreach (var c in (typed ?? "").Trim())
                if (c >= ' ' && c <= '~') sb.Append(c);
            // The name is trimmed again after filtering, because dropped characters can leave
            // spaces at either end.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Lower case, letters and digits only: "Brass Bell" and "brass-bell" both become
        /// "brassbell". Null becomes empty.
        /// </summary>
        static string Squash(string s) =>
            new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
