using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // Clears the game's local chat history and chat text. Local on every client,
    // and the host also tells its clients through a named message.
    internal static class ChatClear
    {
        internal const string ClearMsg = "SimpleHQ.ChatClear";

        internal static void Register()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // The host is skipped because it clears itself in Everyone. With no messaging
                // manager, nothing is registered and clears from the host never arrive.
                if (nm?.CustomMessagingManager == null || nm.IsHost) return; // hosts send, do not receive
                nm.CustomMessagingManager.RegisterNamedMessageHandler(ClearMsg, (sender, reader) => Local());
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ChatClear.Register] {e}"); }
        }

        internal static void Local()
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                // History and visible text are cleared separately; leaving out either one leaves
                // stale chat.
                hud.ChatMessageHistory?.Clear();
                if (hud.chatText != null) hud.chatText.text = "";
                Plugin.Logger.LogInfo("[ChatClear] chat cleared.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ChatClear.Local] {e}"); }
        }

        // The host clears its own history and tells every client. The message's
        // single byte is not read; receiving it is the signal.
        internal static void Everyone()
        {
            Local();
            try
            {
                var nm = NetworkManager.Singleton;
                // A count of 1 or less means only the host is connected, so nothing is sent.
                if (nm?.CustomMessagingManager == null || !nm.IsHost || nm.ConnectedClientsIds.Count <= 1) return;
                // The Temp allocation is freed when the using scope ends, after the send.
                using var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
                // The capacity of 4 leaves room for this single byte.
                w.WriteByteSafe(1);
                nm.CustomMessagingManager.SendNamedMessageToAll(ClearMsg, w, NetworkDelivery.Reliable);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ChatClear.Everyone] {e}"); }
        }
    }
}
