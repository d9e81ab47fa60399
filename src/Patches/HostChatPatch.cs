using HarmonyLib;
using SimpleHQ.Core;
using System;

namespace SimpleHQ.Patches
{
    /// <summary>Shared chat prefix handling (default "/", plus an always-works alt, default "!").</summary>
    internal static class ChatPrefix
    {
        internal static string Strip(string chatMessage)
        {
            if (string.IsNullOrEmpty(chatMessage)) return null;
            string prefix = ModConfig.CommandPrefix.Value;
            string alt = ModConfig.AltCommandPrefix.Value;
            // The main prefix is tried first; the text after either prefix is trimmed, so "/ bank"
            // gives "bank".
            if (!string.IsNullOrEmpty(prefix) && chatMessage.StartsWith(prefix)) return chatMessage.Substring(prefix.Length).Trim();
            if (!string.IsNullOrEmpty(alt) && chatMessage.StartsWith(alt)) return chatMessage.Substring(alt.Length).Trim();
            return null;
        }
    }

    /// <summary>
    /// Chat commands typed on this machine. On the host, the host's own commands are routed here and
    /// never sent as chat. On a client, only "/clear" is handled: it clears the client's own chat.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer))]
    internal static class HostChatPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                // With no network running the message passes through untouched.
                if (nm == null) return true;
                string content = ChatPrefix.Strip(chatMessage);
                if (!nm.IsHost)
                {
                    // A negative id is a local system message; it is never taken as a command.
                    if (content == null || playerId < 0) return true;
                    // A client's "/clear" only clears its own chat; clearing everyone's is left to the host.
                    var words = content.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].ToLowerInvariant() != "clear") return true;
                    ChatClear.Local();
                    if (words.Length >= 2 && (words[1].ToLowerInvariant() == "all" || words[1].ToLowerInvariant() == "everyone"))
                        ChatUtil.Send("Cleared your chat. Only the host can clear everyone's.");
                    // The client's clear is handled here and the chat message is never sent.
                    return false;
                }
                if (content == null || !CommandRouter.IsOurs(content)) return true;
                // Host-run commands from other slots are left to RemoteChatPatch to handle.
                if (!CommandRouter.IsSenderTheHost(playerId)) return true;   // a player's client re-routes through RemoteChatPatch
                CommandRouter.Route(content, null);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[HostChatPatch] {ex}");
                // On an error the message goes on as normal chat, so it is never lost.
                return true;
            }
        }
    }

    /// <summary>Client chat commands reaching the HOST.</summary>
    [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageServerRpc")]
    internal static class RemoteChatPatch
    {
        [HarmonyPrefix]
        // Run early, so other patches on the same method never see the command text.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return true;
                string content = ChatPrefix.Strip(chatMessage);
                if (content == null || !CommandRouter.IsOurs(content)) return true;
                // Avoids handling the host's own command twice, since HostChatPatch already ran
                // it.
                if (CommandRouter.IsSenderTheHost(playerId)) return true; // local-session client: host path
                var sor = StartOfRound.Instance;
                // The id is checked against the player array before indexing; an out-of-range id
                // passes through as chat.
                if (sor == null || sor.allPlayerScripts == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return true;
                var requester = sor.allPlayerScripts[playerId];
                if (requester == null || !requester.isPlayerControlled) return true;
                // Set only around Route and reset in finally, so an error cannot leave every later
                // reply broadcast.
                ChatUtil.BroadcastReplies = true;
                try { CommandRouter.Route(content, requester.playerUsername, requester); }
                finally { ChatUtil.BroadcastReplies = false; }
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[RemoteChatPatch] {ex}");
                return true;
            }
        }
    }
}
