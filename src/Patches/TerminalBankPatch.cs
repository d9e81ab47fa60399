/*
 * Handles bank, sell and tournament commands typed on the ship terminal. It runs before the game
 * parses the line, and it either shows one of its own pages or lets the game parse the line as
 * usual. The typed line is checked in a fixed order: the kit editor, then the kit builder, then
 * tournament code entry, and only then bank, sell and tournament commands. While one of those
 * sessions is open, every line goes to it. All pages share one lazily made TerminalNode.
 * SetTypingRoom saves the screen's character limit when a session opens and puts it back when the
 * session ends.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleHQ.Core;
using SimpleHQ.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// Bank, sell and tournament commands on the terminal:
    ///   bank
    ///   bank deposit 120 / bank d all / bank deposit Gold Bar 5
    ///   bank withdraw Boombox 1
    ///   bank auto on | off
    ///   bank list | bank info
    ///   bank sell 120 | bank sell quota | bank sell all
    ///   sell ...
    ///   tournament | tournament builder | tournament edit
    /// Commands run on the host; other players send them over chat,
    /// and the result shows in chat.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    internal static class TerminalBankPatch
    {
        /// <summary>
        /// One node is reused for every page this patch shows, and a new page overwrites its text
        /// and typing limit.
        /// </summary>
        private static TerminalNode _node;
        // Characters the terminal lets you type while a code is being entered.
        internal const int CodeLine = 1000;
        // Past this many gathered characters the code is given up on.
        internal const int CodeGather = 1400;
        /// <summary>
        /// True between the host's bare "tournament" command and the moment the code decodes, is
        /// cancelled, or grows past CodeGather.
        /// </summary>
        private static bool _awaitingCode;
        // What the player has typed of the tournament code so far; a long
        // code may be typed over more than one line.
        private static string _codeSoFar = "";
        /// <summary>
        /// -1 means no limit is saved; any other value is the limit to put back when typing room is
        /// given back.
        /// </summary>
        private static int _savedCharacterLimit = -1;

        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string screen = __instance.screenText.text;
                // The clamp keeps Substring in range: if textAdded is 5 but the screen holds 3
                // characters, all 3 are taken from index 0.
                int added = Mathf.Clamp(__instance.textAdded, 0, screen.Length);
                string input = screen.Substring(screen.Length - added).Trim();
                // Commands are matched on this lower-cased, unpunctuated form, while answers and
                // codes are passed on from input so their case and dashes survive.
                string cleaned = __instance.RemovePunctuation(input).Trim().ToLowerInvariant();

                // The edit command is checked before EditorActive, so typing it during an edit
                // calls KitEditor.Start again instead of passing it to the editor as an answer.
                if (cleaned == "tournament edit" || cleaned == "edit code" || cleaned == "editcode")
                {
                    if (TournamentNet.ActiveHere) return ShowPage(__instance, "\n\n\nEDIT A KIT CODE\n\nNot during a run.\n\n", ref __result);
                    SetTypingRoom(__instance, true);
                    return ShowPage(__instance, "\n\n\n" + KitEditor.Start() + "\n\n", ref __result);
                }
                // While the editor is open, every line, "bank" included, is its answer and nothing
                // below runs.
                if (EditorActive)
                {
                    if (cleaned == "cancel") { KitEditor.Cancel(); SetTypingRoom(__instance, false); return ShowPage(__instance, "\n\n\nEDIT A KIT CODE\n\nCancelled.\n\n", ref __result); }
                    string reply = KitEditor.Answer(input.Trim());
                    // Answer can end the session, and the limit is put back only once the editor
                    // has actually closed.
                    if (!EditorActive) SetTypingRoom(__instance, false);
                    return ShowPage(__instance, "\n\n\n" + reply + "\n\n", ref __result);
                }
                if (cleaned == "tournament builder" || cleaned == "tournament build" || cleaned == "builder")
                {
                    if (TournamentNet.ActiveHere) return ShowPage(__instance, "\n\n\nTOURNAMENT BUILDER\n\nNot during a run: build codes between tournaments.\n\n", ref __result);
                    SetTypingRoom(__instance, true);
                    return ShowPage(__instance, "\n\n\n" + KitBuilder.Start() + "\n\n", ref __result);
                }
                if (BuilderActive)
                {
                    if (cleaned == "cancel") { KitBuilder.Cancel(); SetTypingRoom(__instance, false); return ShowPage(__instance, "\n\n\nTOURNAMENT BUILDER\n\nCancelled.\n\n", ref __result); }
                    string reply = KitBuilder.Answer(input.Trim());
                    if (!BuilderActive) SetTypingRoom(__instance, false);
                    return ShowPage(__instance, "\n\n\n" + reply + "\n\n", ref __result);
                }
                // Code entry is checked after the editor and builder, so it only sees lines when
                // neither of them is open.
                if (_awaitingCode)
                {
                    string text;
                    if (cleaned == "cancel") { _awaitingCode = false; _codeSoFar = ""; SetTypingRoom(__instance, false); text = "\n\n\nTOURNAMENT\n\nCancelled.\n\n"; }
                    else if (cleaned.Length == 0) text = "\n\n\nTOURNAMENT\n\nType the code (or the rest of it), or cancel.\n\n";
                    else
                    {
                        // Pieces are joined with no separator: "ABCD-" then "EFGH" gather as
                        // "ABCD-EFGH".
                        _codeSoFar += input.Trim();
                        if (TournamentService.CanDecode(_codeSoFar))
                        {
                            _awaitingCode = false;
                            SetTypingRoom(__instance, false);
                            string full = _codeSoFar;
                            _codeSoFar = "";
                            Kit before = TournamentService.ActiveKit;
                            TournamentService.Load(full);
                            // Load counts as a success only if it set a kit other than the one
                            // held before, so a refused code that leaves the old kit or null
                            // reports failure.
                            bool loaded = TournamentService.ActiveKit != null && !ReferenceEquals(TournamentService.ActiveKit, before);
                            // The reply names the moon of the kit's first day, days[0].
                            text = "\n\n\nTOURNAMENT\n\n" + (loaded ? "Kit loaded: " + TournamentService.ActiveKit.name + "\nRouting to " + TournamentService.ActiveKit.days[0].moon + ". Pull the lever when ready.\n\n"
                                                                      : "That kit can't be used here. Chat says why.\nType tournament to try again.\n\n");
                        }
                        else if (_codeSoFar.Length > CodeGather)
                        {
                            // This limit counts the raw gathered text with its dashes, while the
                            // page below shows the Strip count, so "AB-CD" shows 4 characters but
                            // counts as 5 here.
                            _awaitingCode = false;
                            SetTypingRoom(__instance, false);
                            _codeSoFar = "";
                            text = "\n\n\nTOURNAMENT\n\nThat code doesn't check out.\nType tournament to start again.\n\n";
                        }
                        else text = $"\n\n\nTOURNAMENT\n\nCode so far: {Strip(_codeSoFar).Length} characters.\n" +
                                    "Type the rest and press Enter (cancel to stop).\n\n";
                    }
                    return ShowPage(__instance, text, ref __result);
                }

                // A trailing space is needed after the word, so "banking" matches nothing and goes
                // to the game. "agree" is handled as a tournament command too.
                bool plainBank = cleaned == "bank" || cleaned.StartsWith("bank ");
                bool plainSell = cleaned == "sell" || cleaned.StartsWith("sell ");
                bool tournament = cleaned == "tournament" || cleaned.StartsWith("tournament ") || cleaned == "agree";

                // Returning true lets the game parse the line as usual.
                if (!plainBank && !plainSell && !tournament) return true;
                if (!tournament && TournamentNet.ActiveHere) return true; // no scrap moves during a run

                // Only the host handles bare "tournament" on its own screen, and a client's
                // "tournament" falls through and goes to the host over chat.
                if (cleaned == "tournament" && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                {
                    // With a tournament active the host is asked for the code. With one only
                    // proposed, the status is shown. Otherwise a new agreement is started.
                    if (TournamentInfo.Active)
                    {
                        _awaitingCode = true;
                        _codeSoFar = "";
                        SetTypingRoom(__instance, true);
                        string text = "\n\n\nTOURNAMENT\n\n" + TournamentService.TerminalStatus() + "\n\n" +
                            "Type the organisers' kit code and press Enter.\n" +
                            "Dashes and case don't matter.\n(Type cancel to back out.)\n\n";
                        return ShowPage(__instance, text, ref __result);
                    }

                    if (TournamentService.Proposed)
                    {
                        return ShowPage(__instance, "\n\n\nTOURNAMENT\n\n" + TournamentService.TerminalStatus() + "\n\n", ref __result);
                    }

                    // Nothing set up yet: start the agreement.
                    TournamentService.Start();
                    return ShowPage(__instance, "\n\n\nTOURNAMENT\n\n" + TournamentService.TerminalStatus() + "\n\n" +
                        "Everyone types /agree in chat. Then the ship\n" +
                        "waits at the Company: type tournament again\n" +
                        "here to enter the code.\n\n" +
                        "(No code yet? Type tournament builder\nto make one,\nor tournament edit to change one.)\n\n", ref __result);
                }

                string screenText;
                if (tournament)
                {
                    // /tournament ... results come back in chat, not on the screen.
                    string[] parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The load argument is taken from input, not cleaned, so its case and
                    // punctuation reach the host unchanged, every group of the code.
                    string wire = parts.Length >= 3 && parts[1].ToLowerInvariant() == "load"
                        ? "tournament load " + string.Join(" ", parts.Skip(2))
                        : cleaned;
                    screenText = SendToHost(wire)
                        ? "\n\n\nTOURNAMENT\n\nSent. The reply shows in chat.\n\n"
                        : "\n\n\nTOURNAMENT\n\nCouldn't reach the host.\n\n";
                }
                else if (plainBank)
                {
                    // Bare "bank" draws the copy of the bank already received from the host, and
                    // any other bank line is sent as a command.
                    screenText = cleaned == "bank" ? BuildText() : RunCommand(cleaned);
                }
                else
                {
                    // Because the line starts with "sell", Substring(5) drops "sell ". Bare "sell"
                    // has length 4 and leaves rest empty.
                    string rest = cleaned.Length > 4 ? cleaned.Substring(5).Trim() : "";
                    // "sell bank 120" becomes "bank sell 120". Bare "sell bank" becomes "bank sell
                    // ", which RunCommand trims to "sell" and answers with its help page.
                    if (rest == "bank" || rest.StartsWith("bank "))
                        screenText = RunCommand("bank sell " + rest.Substring(4).Trim());
                    else if (BankNet.HostHasSimpleSell)
                        screenText = RunSell(rest);
                    else
                        return true; // vanilla: the Company only takes what's on the ship
                }

                if (_node == null)
                {
                    _node = ScriptableObject.CreateInstance<TerminalNode>();
                    _node.clearPreviousText = true;
                }
                // The 40-character limit applies normally, and CodeLine applies while a code, the
                // builder or the editor is taking input.
                _node.maxCharactersToType = (_awaitingCode || BuilderActive || EditorActive) ? CodeLine : 40;
                _node.displayText = screenText;
                __result = _node;
                return false;
            }
            catch (Exception ex)
            {
                // On any error the game's own parsing runs, so the terminal keeps working.
                Plugin.Logger.LogError($"[TerminalBankPatch] {ex}");
                return true;
            }
        }

        // The code typer, the kit builder and the kit editor take longer lines.
        private static bool BuilderActive => KitBuilder.Current != KitBuilder.Step.Off && KitBuilder.Current != KitBuilder.Step.Done;
        /// <summary>
        /// The builder counts as closed at Done as well as Off, while the editor is closed only at
        /// Off.
        /// </summary>
        private static bool EditorActive => KitEditor.Current != KitEditor.Step.Off;

        /// <summary>
        /// Strip keeps only letters and digits, so "ab-12 c" becomes "ab12c".
        /// </summary>
        private static string Strip(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray());

        // Lifts the screen's character limit while a code is typed, and puts it back after.
        private static void SetTypingRoom(Terminal terminal, bool roomy)
        {
            try
            {
                if (terminal?.screenText == null) return;
                if (roomy)
                {
                    // Only the first call saves the limit, so a second roomy call does not save 0
                    // over the real limit.
                    if (_savedCharacterLimit < 0) _savedCharacterLimit = terminal.screenText.characterLimit;
                    // A limit of 0 lets the field take a line of any length.
                    terminal.screenText.characterLimit = 0;
                }
                else if (_savedCharacterLimit >= 0)
                {
                    // After the limit is put back, -1 marks that nothing is saved, so an extra
                    // non-roomy call changes nothing.
                    terminal.screenText.characterLimit = _savedCharacterLimit;
                    _savedCharacterLimit = -1;
                }
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[TerminalBankPatch] typing room: " + ex.Message); }
        }

        // Write a page and stop vanilla parsing.
        private static bool ShowPage(Terminal terminal, string text, ref TerminalNode result)
        {
            if (_node == null)
            {
                _node = ScriptableObject.CreateInstance<TerminalNode>();
                _node.clearPreviousText = true;
            }
            // Callers change the session flags before calling this, so the limit here matches
            // whatever is typed next: the page that closes a session already has 40.
            _node.maxCharactersToType = (_awaitingCode || BuilderActive || EditorActive) ? CodeLine : 40;
            _node.displayText = text;
            result = _node;
            return false;
        }

        private static string RunCommand(string typed)
        {
            // Callers only pass lines that start with "bank ", so this cuts off that word.
            string rest = typed.Substring("bank ".Length).Trim();
            string wire;
            string line;
            if (rest.StartsWith("deposit ") || rest.StartsWith("d "))
            {
                // Everything after the first space is the body, so "d all" gives "all" and
                // "deposit Gold Bar 5" gives "Gold Bar 5". The short forms are sent under their
                // full words.
                string body = rest.Substring(rest.IndexOf(' ') + 1).Trim();
                wire = "bank deposit " + body;
                line = "Depositing " + body + ".";
            }
            else if (rest.StartsWith("withdraw ") || rest.StartsWith("w "))
            {
                string body = rest.Substring(rest.IndexOf(' ') + 1).Trim();
                wire = "bank withdraw " + body;
                line = "Withdrawing " + body + ".";
            }
            else if (rest == "auto" || rest.StartsWith("auto "))
            {
                wire = "bank " + rest;
                // For "auto on", Substring(5) after "auto " gives "on".
                line = rest == "auto" ? "Checking auto deposit." : "Turning auto deposit " + rest.Substring(5).Trim() + ".";
            }
            else if (rest == "info")
            {
                wire = "bank info";
                line = "Telling everyone how the bank works.";
            }
            else if (rest == "list" || rest == "l")
            {
                wire = "bank list";
                line = "Listing the bank in chat.";
            }
            else if (rest.StartsWith("sell "))
            {
                string body = rest.Substring("sell ".Length).Trim();
                // A bank sell goes to the host worded as "sell bank ...".
                wire = "sell bank " + body;
                line = "Selling " + body + " from the bank.";
            }
            else
            {
                // Any unknown subcommand shows this help and sends nothing.
                return "\n\n\nSCRAP BANK\n\n" +
                       "bank                          show the bank\n" +
                       "bank deposit <amount|all>     store ship scrap\n" +
                       "bank deposit <item> [count]\n" +
                       "bank withdraw <item> [count|all] (orbit or landed)\n" +
                       "bank withdraw all             whole bank, by the door\n" +
                       "bank auto on|off              deposit at end of day\n" +
                       "bank list                     list it in chat\n" +
                       "bank info                     explain the bank to everyone\n" +
                       "bank sell <amount|quota|all>  at the Company\n\n";
            }
            return SendToHost(wire)
                ? "\n\n\nSCRAP BANK\n\n" + line + "\nThe result shows in chat. Type bank to see the bank.\n\n"
                : "\n\n\nSCRAP BANK\n\nCouldn't reach the host.\n\n";
        }

        /// <summary>
        /// Sells outside the bank by posting a chat command as the local player.
        /// </summary>
        private static string RunSell(string rest)
        {
            var nm = NetworkManager.Singleton;
            var mine = GameNetworkManager.Instance?.localPlayerController;
            if (nm == null || mine == null || HUDManager.Instance == null)
                return "\n\n\nSELL\n\nCouldn't reach the host.\n\n";

            string body = rest;
            if (nm.IsHost)
            {
                // The host posts a "/sell" line, and with an empty body Trim leaves just "/sell".
                HUDManager.Instance.AddTextToChatOnServer(("/sell " + body).Trim(), (int)mine.playerClientId);
                return body.Length == 0
                    ? "\n\n\nSELL\n\nsell <amount>, sell quota, sell all, sell <item> [count]\nsell bank <amount|quota|all>\n\n"
                    : "\n\n\nSELL\n\nSelling " + body + ".\nThe result shows in chat.\n\n";
            }
            // A client posts "!sell" instead, and the page says the host may refuse it.
            HUDManager.Instance.AddTextToChatOnServer(("!sell " + body).Trim(), (int)mine.playerClientId);
            return "\n\n\nSELL\n\nSent \"sell " + body + "\" to the host.\n" +
                   "It only runs if the host lets you sell\n(SimpleSell whitelist). The result shows in chat.\n\n";
        }

        /// <summary>Run a command as the host, sending it over chat otherwise.</summary>
        private static bool SendToHost(string command)
        {
            var nm = NetworkManager.Singleton;
            var mine = GameNetworkManager.Instance?.localPlayerController;
            if (nm == null || mine == null) return false;
            // On the host the command is handled at once through CommandRouter. A client posts it
            // to chat with the command prefix.
            if (nm.IsHost)
            {
                CommandRouter.Route(command, null, null);
                return true;
            }
            // AltCommandPrefix is used when it is set, and CommandPrefix otherwise.
            string prefix = !string.IsNullOrEmpty(ModConfig.AltCommandPrefix.Value) ? ModConfig.AltCommandPrefix.Value : ModConfig.CommandPrefix.Value;
            HUDManager.Instance?.AddTextToChatOnServer(prefix + command, (int)mine.playerClientId);
            return true;
        }

        private static string BuildText()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("\n\n\nSCRAP BANK\n\n");
            // Received stays false until the host has sent a bank, and then the page stops here.
            if (!BankNet.Received)
            {
                sb.Append("No bank from the host. The host needs SimpleHQ installed.\n\n");
                return sb.ToString();
            }
            // The lock notice appears above the totals, which are still listed.
            if (BankNet.Locked)
                sb.Append("LOCKED: the lobby is public. Host as Friends only,\nor /lobby friends with SimpleSell.\n\n");
            sb.Append($"Total value: ${BankNet.Total}\n");
            sb.Append($"Items: {BankNet.Count}\n\n");
            foreach (var group in BankNet.Groups)
            {
                sb.Append($"* {group.Name} x{group.Count}   ${group.Value}\n");
            }
            sb.Append("\nDeposit from the ship: bank deposit <amount|all>\n");
            sb.Append("Sell at the Company: bank sell <amount|quota|all>\n");
            sb.Append("(also /bank deposit and /sell bank in chat)\n\n");
            return sb.ToString();
        }
    }
}
