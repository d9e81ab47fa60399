using SimpleHQ.Core;
using SimpleHQ.Features;
using System;

namespace SimpleHQ
{
    /// <summary>
    /// Shared dispatcher so bank and tournament commands work the same whether the host or a client
    /// typed them.
    /// </summary>
    internal static class CommandRouter
    {
        /// <summary>True if the command text is one this mod handles.</summary>
        internal static bool IsOurs(string raw)
        {
            // Empty or whitespace-only text splits to no parts and is never ours, which keeps
            // Route from indexing an empty array.
            string[] parts = Split(raw);
            if (parts.Length == 0) return false;
            string verb = parts[0].ToLowerInvariant();
            // "sell" alone stays with the game or other mods; only "sell bank" or "s bank" is
            // claimed here.
            return verb == "clear" || verb == "bank" || verb == "tournament" || verb == "agree" ||
                   ((verb == "sell" || verb == "s") && parts.Length >= 2 && parts[1].ToLowerInvariant() == "bank");
        }

        /// <summary>
        /// A null requester means the host typed the command; the host checks below rely on that.
        /// </summary>
        internal static void Route(string raw, string who, GameNetcodeStuff.PlayerControllerB requester = null)
        {
            string[] parts = Split(raw);
            string verb = parts[0].ToLowerInvariant();
            if (verb == "clear")
            {
                // Only the host can clear everyone's chat; a remote player just gets a broadcast
                // hint.
                bool requesterIsHost = requester == null; // via local HostChatPatch; a join-in-progress client asks via its own chat
                string arg = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                if (requesterIsHost)
                {
                    if (arg == "me" || arg == "mine" || arg == "self") Core.ChatClear.Local();
                    else Core.ChatClear.Everyone();
                }
                else
                {
                    ChatUtil.Send($"{who ?? "Player"}: install SimpleHQ to clear your own chat.", broadcast: true);
                }
                return;
            }
            if (verb == "tournament" || verb == "agree")
            {
                // Tournament and the crew bank are never on the same lobby: the PVP arena refuses both.
                string arenaBlock = Core.ArenaMarker.Refusal("tournament mode");
                // The arena check comes before tournament routing, so a PVP save never reaches the
                // tournament verbs.
                if (arenaBlock != null) { ChatUtil.Send(arenaBlock); return; }
                RouteTournament(parts, verb, who, requester);
                return;
            }
            // The arena is a separate file for PVP: the crew bank refuses to touch it.
            if (Core.ArenaMarker.Active)
            {
                ChatUtil.Send(Core.ArenaMarker.Refusal("the crew bank"));
                return;
            }
            // Tournament mode freezes the crew bank until the run ends.
            if (TournamentInfo.Active) { ChatUtil.Send("Tournament mode: the bank is off until the run ends."); return; }
            // Bank commands are for the host and whitelisted players; a plain "/bank" only shows the total
            // and is open to everyone.
            bool plainBalance = verb == "bank" && parts.Length == 1;
            // The host passes with a null requester; clients must be whitelisted unless they only
            // asked for the balance.
            if (!plainBalance && requester != null && !WhitelistBridge.IsWhitelisted(requester.playerSteamId))
            { ChatUtil.Send($"Only the host and whitelisted players can use bank commands{(string.IsNullOrEmpty(who) ? "" : " (" + who + ")")}. /bank shows the total."); return; }
            if (verb == "bank")
            {
                string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                switch (sub)
                {
                    case "": BankService.Status(); break;
                    case "deposit": case "d": BankService.Deposit(Join(parts, 2), who); break;
                    case "auto": BankService.SetAuto(Join(parts, 2), who); break;
                    case "info": BankService.Info(); break;
                    case "withdraw":
                    case "w":
                        // Only exactly "withdraw all" with nothing after it empties the bank;
                        // "withdraw all 3" goes to the item withdraw.
                        if (parts.Length == 3 && parts[2].ToLowerInvariant() == "all") BankService.WithdrawAll(who);
                        else BankService.Withdraw(Join(parts, 2), who, requester);
                        break;
                    case "list": case "l": BankService.List(); break;
                    case "sell": BankService.SellFromBank(Join(parts, 2), who); break;
                    default: ChatUtil.Send("/bank, /bank deposit <amount|all|item [count]>, /bank withdraw <item> [count|all], /bank withdraw all, /bank auto on|off, /bank list, /bank info, /bank sell (or /sell bank) <amount|quota|all>"); break;
                }
            }
            else
            {
                // Reached only for "sell bank" or "s bank", so the amount begins at parts[2].
                BankService.SellFromBank(Join(parts, 2), who); // /sell bank
            }
        }

        private static void RouteTournament(string[] parts, string verb, string who, GameNetcodeStuff.PlayerControllerB requester)
        {
            if (verb == "agree") { TournamentService.Agree(who, requester); return; }
            string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
            bool requesterIsHost = requester == null;
            switch (sub)
            {
                case "":
                case "status": TournamentService.Status(); break;
                // "/tournament" alone shows status; the verbs change the lobby, so host only.
                case "start":
                case "on":
                    // "/tournament" and "status" stay open to everyone; the lobby-changing verbs
                    // refuse a requester who is not the host.
                    if (!requesterIsHost) { ChatUtil.Send("Only the host can start tournament mode."); break; }
                    TournamentService.Start(); break;
                case "load":
                    if (!requesterIsHost) { ChatUtil.Send("Only the host can load a tournament kit."); break; }
                    // A missing code is passed as an empty string, so Load must handle it. A code
                    // typed in groups is passed whole.
                    TournamentService.Load(Join(parts, 2)); break;
                case "stop":
                case "end":
                    if (!requesterIsHost) { ChatUtil.Send("Only the host can end tournament mode."); break; }
                    TournamentService.End(); break;
                default: ChatUtil.Send("/tournament (status), /tournament start (host), /agree, /tournament load <code> (host), /tournament end (host)"); break;
            }
        }

        /// <summary>
        /// True when this machine is the host and the chat message came from the host's own player.
        /// </summary>
        internal static bool IsSenderTheHost(int playerId)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Only the host machine can answer as host; on a client this is always false.
            if (nm == null || !nm.IsHost) return false;
            // A negative id is a message from the local machine.
            if (playerId < 0) return true;
            var host = GameNetworkManager.Instance?.localPlayerController;
            // Either id kind can arrive in chat, so both the player slot id and the network client
            // id are accepted.
            return host != null && (playerId == (int)host.playerClientId || playerId == (int)host.actualClientId);
        }

        private static string[] Split(string raw) => (raw ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Takes the words from index `from` onward, or an empty string when there are none.
        /// </summary>
        private static string Join(string[] parts, int from) => parts.Length > from ? string.Join(" ", parts, from, parts.Length - from) : "";
    }
}
