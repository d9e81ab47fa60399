using HarmonyLib;
using System;

namespace SimpleHQ
{
    internal static class ChatUtil
    {
        /// <summary>
        /// True while a message a client sent is being answered: the reply must go to everyone,
        /// since the host's own chat UI could never display a local-only message there. Host-sent
        /// replies stay local-only.
        /// </summary>
        internal static bool BroadcastReplies;

        /// <summary>
        /// Print a line in the chat. While BroadcastReplies is set every message is broadcast to
        /// everyone, so it shows for the player who typed the command. Otherwise a message goes to
        /// the local chat only, unless broadcast is asked for.
        /// </summary>
        internal static void Send(string message, bool broadcast = false)
        {
            try
            {
                if (BroadcastReplies) broadcast = true;
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                string text = $"<color=#ff6a33>HQ</color>: <color=#e8e8e8>{message}</color>";
                if (broadcast) hud.AddTextMessageServerRpc(text);
                else hud.AddChatMessage(text, "", -1, false);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[ChatUtil.Send] {ex}");
            }
        }

        /// <summary>
        /// Break a long reply into several chat rows, cutting at a comma or a space where possible.
        /// </summary>
        internal static void SendChunked(string message, bool broadcast = false, int maxLen = 120)
        {
            // Null or empty sends nothing at all, not even an empty row.
            if (string.IsNullOrEmpty(message)) return;
            while (message.Length > maxLen)
            {
                int cut = message.LastIndexOf(',', maxLen);
                // A comma in the first half would leave a tiny row, so a space is tried instead;
                // example with maxLen 120: a comma at 40 falls back to the last space.
                if (cut < maxLen / 2) cut = message.LastIndexOf(' ', maxLen);
                // With no usable break point the text is cut hard at maxLen, so the loop always
                // shortens the message and ends.
                if (cut < maxLen / 2) cut = maxLen;
                Send(message.Substring(0, cut).TrimEnd(), broadcast);
                // The leading separator is dropped so the next row does not start with ", ".
                message = message.Substring(cut).TrimStart(' ', ',');
            }
            if (message.Length > 0) Send(message, broadcast);
        }
    }
}
