// The start: plays the host's part over the stand-in (see README). Builds the world, loads the
// plugin as BepInEx does, loads the save, starts the session as host, then reads one command a
// line and prints what a player would see.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Counts of chat history lines and Hud.Shown entries already printed, so that Show prints only
    /// what is new after each command.
    /// </summary>
    private static int _chatSeen, _shownSeen;
    /// <summary>
    /// The banner and tournament states as last printed; Show prints a line only when the live
    /// state differs from these.
    /// </summary>
    private static bool _bannerUp, _tournamentOn;

    /// <summary>
    /// Returns 2 after printing the usage when no data folder is given, and 0 once input ends or
    /// "quit" is typed.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Host <data-folder> [--save NAME] [--simplesell]"); return 2; }
        string save = "LCSaveFile1";
        int at = Array.IndexOf(args, "--save");
        // "--save" counts only when a value follows it; as the last argument it is ignored and
        // LCSaveFile1 stays.
        if (at >= 0 && at + 1 < args.Length) save = args[at + 1];
        bool simpleSell = args.Contains("--simplesell");

        StubWorld.Build(Path.GetFullPath(args[0]), save);
        StubWorld.ListPlugin("local.simplehq", "SimpleHQ", "0.4.20");
        // Whitelist skips id 0, so this call adds no id; calling it makes the runtime compile
        // Whitelist and so resolve the SimpleSell type now that the peer plugin is listed.
        if (simpleSell) { StubWorld.ListPlugin("local.simplesell", "SimpleSell", "1.0.0"); Whitelist(0); }
        var bepinex = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(bepinex);
        // The plugin is added after the world is built but before the save is loaded and the
        // session started, on an object kept across scene loads.
        bepinex.AddComponent<SimpleHQ.Plugin>();
        StubWorld.LoadSave();
        StubWorld.StartSession(true);
        Show();

        string line;
        // End of input (ReadLine gives null) ends the loop just as "quit" does.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            // A failing command prints its message and the loop goes on; Show still runs for
            // whatever changed before the throw.
            try { Run(line); }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            Show();
        }
        return 0;
    }

    private static void Run(string line)
    {
        string verb = line.Split(' ')[0];
        // Example: "as Bob hi there" gives verb "as" and rest "Bob hi there"; a bare "ship" gives
        // rest "".
        string rest = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
        // A line starting with / or !, or whose first word is no command, is sent as chat in full,
        // e.g. "hello there" or "/help".
        if (verb.StartsWith("/") || verb.StartsWith("!") || !IsCommand(verb)) { StubWorld.Chat(verb == "chat" ? rest : line); return; }
        switch (verb)
        {
            case "chat": StubWorld.Chat(rest); break;
            case "as":
                int sp = rest.IndexOf(' ');
                // With no space after the name, IndexOf gives -1 and Substring throws, which Main
                // prints as an error.
                StubWorld.ChatAs(rest.Substring(0, sp), rest.Substring(sp + 1));
                break;
            case "term":
                Console.WriteLine("[terminal]" + StubWorld.Type(rest).TrimEnd());
                // One frame passes before the top-right text is read, so a change made in reaction
                // to the typed command can show.
                StubWorld.Wait(StubEngine.FrameSeconds);
                Console.WriteLine("[terminal top right] " + Plain(StubWorld.Terminal.topRightText.text));
                break;
            // Join gives a refusal reason as a string, or something else on success.
            case "join": Console.WriteLine(StubWorld.Join(rest) is string why ? "join refused: " + why : rest + " joined."); break;
            case "leave": Console.WriteLine(StubWorld.Leave(rest) ? rest + " left." : "no such player."); break;
            case "spawn": Spawn(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
            case "ship":
                foreach (var g in StubWorld.Items())
                    Console.WriteLine($"  #{g.NetworkObjectId} {g.itemProperties.itemName} ${g.scrapValue} ({StubWorld.Where(g)}, {StubWorld.FromDoor(g):0.0} m from the door)" +
                                      (g is ShotgunItem gun ? $" shells {gun.shellsLoaded}, safety {(gun.safetyOn ? "on" : "off")}" : ""));
                Console.WriteLine($"  credits ${StubWorld.Terminal.groupCredits}; {Moon()}; day {StubWorld.Round.gameStats.daysSpent}; " +
                                  (StubWorld.Round.inShipPhase ? "in orbit" : StubWorld.Round.shipHasLanded ? "landed" : "landing"));
                if (StubWorld.Round.SpawnedShipUnlockables.Count > 0)
                    Console.WriteLine("  suits and furniture put out: " + string.Join(", ", StubWorld.Round.SpawnedShipUnlockables.Keys.OrderBy(i => i)
                        .Select(i => StubWorld.Round.unlockablesList.unlockables[i].unlockableName)));
                break;
            case "route": Console.WriteLine(StubWorld.Route(rest) ? "routing to " + rest + "." : "no such moon."); break;
            case "lever": StubWorld.PullLever(); StubWorld.Wait(StubEngine.FrameSeconds); Console.WriteLine("[lever tip] " + StubWorld.Lever.triggerScript.hoverTip); break;
            case "takeoff": StubWorld.Takeoff(); break;
            case "die": Console.WriteLine(StubWorld.Die(rest) ? "died: " + rest : "no such player."); break;
            case "grab":
                // The first item not held whose name contains the text, ignoring case: "grab gun"
                // matches "Shotgun", and an empty text matches any item.
                var item = StubWorld.Items().FirstOrDefault(g => g.itemProperties.itemName.ToLowerInvariant().Contains(rest.ToLowerInvariant()) && !g.isHeld);
                if (item == null) { Console.WriteLine("no such item."); break; }
                string tip = StubWorld.Grab(item);
                // isHeld after the grab tells whether the pickup went through; the hover tip is
                // printed either way.
                Console.WriteLine($"[hover tip] {tip}\n{(item.isHeld ? "picked up " : "could not pick up ")}{item.itemProperties.itemName}.");
                break;
            case "save": StubWorld.Save(); Console.WriteLine("saved " + ES3.PathOf(StubWorld.Game.currentSaveFileName)); break;
            case "fired": StubWorld.Fired(); Console.WriteLine("the crew was fired."); break;
            case "lobby": StubWorld.SetLobbyPublic(rest == "public"); Console.WriteLine("lobby is " + (rest == "public" ? "public" : "friends only") + "."); break;
            case "whitelist":
                var p = StubWorld.Player(rest);
                // Both checks come before Whitelist, whose body needs the SimpleSell type.
                if (p == null || !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("local.simplesell")) { Console.WriteLine("no such player, or no --simplesell."); break; }
                Whitelist(p.playerSteamId);
                Console.WriteLine(rest + " is whitelisted.");
                break;
            // Invariant culture makes "0.5" parse on any locale; text that is not a number throws
            // and is printed as an error.
            case "wait": StubWorld.Wait(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
            // The chat counter jumps to the current history length so lines from before the switch
            // are not printed again.
            case "host": StubWorld.StartSession(true); _chatSeen = StubWorld.Hud.ChatMessageHistory.Count; Console.WriteLine("this machine is the host."); break;
            case "client": StubWorld.StartSession(false, rest); _chatSeen = StubWorld.Hud.ChatMessageHistory.Count; Console.WriteLine("this machine is " + rest + "'s."); break;
            case "deliver": Console.WriteLine($"delivered {StubWorld.Deliver()} message(s)."); break;
        }
    }

    /// <summary>The peer plugin's assembly is loaded only when it is present (--simplesell).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Whitelist(ulong steamId) { if (steamId != 0) SimpleSell.WhitelistInfo.Ids.Add(steamId); }

    /// <summary>
    /// This list must name every case of the switch in Run; a verb missing here is sent as chat
    /// instead.
    /// </summary>
    private static bool IsCommand(string verb) => new[]
    {
        "chat", "as", "term", "join", "leave", "spawn", "ship", "route", "lever", "takeoff", "die", "grab", "save",
        "fired", "lobby", "whitelist", "wait", "host", "client", "deliver"
    }.Contains(verb);

    /// <summary>
    /// Reads "name words [value] [place]": "gold bar 120 bag" gives name "gold bar", value 120,
    /// place "bag"; with no words at all, words[^1] throws and Main prints the error.
    /// </summary>
    private static void Spawn(string[] words)
    {
        string[] places = { "ship", "held", "pocket", "bag", "cruiser", "outside" };
        // A place word counts only after at least one other word, so "spawn bag" spawns an item
        // named "bag" on the ship.
        string where = words.Length > 1 && places.Contains(words[^1]) ? words[^1] : "ship";
        var rest = words.Take(words.Length - (where == words[^1] ? 1 : 0)).ToList();
        int value = -1;
        // A number is taken as the value only when a name word remains before it, so "spawn 120"
        // spawns an item named "120"; TryParse leaves 0 on failure, so the else restores -1 for
        // "no value given".
        if (rest.Count > 1 && int.TryParse(rest[^1], out value)) rest.RemoveAt(rest.Count - 1);
        else value = -1;
        var g = StubWorld.Spawn(string.Join(" ", rest), value, where);
        Console.WriteLine($"spawned {g.itemProperties.itemName} ${g.scrapValue} ({where}) #{g.NetworkObjectId}");
    }

    private static string Moon()
    {
        var level = StubWorld.Round.levels[StubWorld.Round.currentLevelID];
        // An override weather, when set, is shown instead of the level's current weather; None
        // prints no weather at all.
        var weather = level.overrideWeather ? level.overrideWeatherType : level.currentWeather;
        return "at " + level.PlanetName + (weather != LevelWeatherType.None ? " (" + weather + ")" : "");
    }

    /// <summary>Prints what is new since the last command: chat lines, tips and notices, the banner.</summary>
    private static void Show()
    {
        var chat = StubWorld.Hud.ChatMessageHistory;
        // A history shorter than what was already printed means it was cleared, so printing
        // restarts from its first line.
        if (chat.Count < _chatSeen) { Console.WriteLine("[chat cleared]"); _chatSeen = 0; }
        for (; _chatSeen < chat.Count; _chatSeen++) Console.WriteLine("[chat] " + Plain(chat[_chatSeen]));
        var shown = StubWorld.Hud.Shown;
        for (; _shownSeen < shown.Count; _shownSeen++) Console.WriteLine(shown[_shownSeen]);
        if (SimpleHQ.Core.TournamentNet.ActiveHere != _tournamentOn)
            Console.WriteLine("[tournament mode: " + ((_tournamentOn = !_tournamentOn) ? "on" : "off") + " here]");
        var hud = StubWorld.Hud;
        // The banner is printed only when the animator's "display" flag changes, with the text of
        // all its children, inactive ones included.
        bool up = hud.reachedProfitQuotaAnimator.GetBool("display");
        if (up != _bannerUp)
        {
            var texts = hud.reachedProfitQuotaAnimator.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => Plain(t.text));
            Console.WriteLine((up ? "[banner] " : "[banner hidden] ") + string.Join(" | ", texts));
            _bannerUp = up;
        }
    }

    /// <summary>
    /// Removes only color, size, b and i tags, opening or closing, e.g. "&lt;b&gt;Hi&lt;/b&gt;"
    /// becomes "Hi"; other tags stay, and null gives "".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text ?? "", "</?(color|size|b|i)\\b[^>]*>", "");
}
