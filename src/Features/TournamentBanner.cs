/*
 * Shows a banner to every player by reusing the HUD's profit-quota popup. On the host, Show plays
 * it locally and, when other clients are connected, sends the three strings as one reliable named
 * message. On clients, Register installs a handler that reads the strings back and plays them
 * through ShowLocal. ShowLocal swaps in the popup texts and starts HideLater, which hides the card
 * after six seconds and restores the texts 1.5 seconds later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    /// <summary>
    /// A banner every player sees: the game's own "reached profit quota" popup, reused.
    /// The host broadcasts the text; each client plays it locally.
    /// </summary>
    internal static class TournamentBanner
    {
        internal const string Msg = "SimpleHQ.Banner";

        /// <summary>
        /// Bumped once per local banner; each HideLater compares its own id against it, so only the
        /// newest banner hides and restores.
        /// </summary>
        private static int _showId;

        // The popup's own texts, kept from the first banner until the last one puts them back.
        private static string[] _saved;

        internal static void Register()
        {
            var net = NetworkManager.Singleton;
            // The host returns here because Show already plays the banner locally on the host.
            if (net?.CustomMessagingManager == null || net.IsHost) return;   // host shows it locally
            net.CustomMessagingManager.RegisterNamedMessageHandler(Msg, (sender, reader) =>
            {
                // The read order must match the write order in Show: title, big, line.
                try { reader.ReadValueSafe(out string title); reader.ReadValueSafe(out string big); reader.ReadValueSafe(out string line);
                    ShowLocal(title, big, line); }
                catch (Exception e) { Plugin.Logger.LogError($"[TournamentBanner] {e}"); }
            });
        }

        internal static void Show(string title, string big, string line)
        {
            ShowLocal(title, big, line);
            try
            {
                var net = NetworkManager.Singleton;
                // A count of 1 or less means only the host is connected, so nothing is sent.
                if (net == null || !net.IsHost || net.ConnectedClientsIds.Count <= 1) return;
                // The writer starts at 256 bytes and may grow to 2048; larger text makes a write
                // throw, which the catch below logs.
                using var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 2048);
                w.WriteValueSafe(title ?? ""); w.WriteValueSafe(big ?? ""); w.WriteValueSafe(line ?? "");
                net.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentBanner.Show] {e}"); }
        }

        private static void ShowLocal(string title, string big, string line)
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                var anim = hud.reachedProfitQuotaAnimator;
                var extras = anim == null ? new List<TMP_Text>()
                    : anim.GetComponentsInChildren<TMP_Text>(true)
                        .Where(t => t != null && t != hud.newProfitQuotaText && t != hud.reachedProfitQuotaBonusText).ToList();
                // Without the popup or its texts, only the title is shown, as a plain global
                // notification.
                if (anim == null || extras.Count == 0 || hud.newProfitQuotaText == null)
                {
                    hud.DisplayGlobalNotification(title);
                    return;
                }

                // Of the remaining texts, the one with the largest font is taken as the header;
                // with sizes 40 and 20, the size-40 text gets the title.
                var header = extras.OrderByDescending(t => t.fontSize).First();
                // Slot 2 stays null when there is no bonus text field, and HideLater then leaves
                // that field alone. A banner shown over another keeps the originals already saved.
                var saved = _saved ??= new[] { header.text, hud.newProfitQuotaText.text, hud.reachedProfitQuotaBonusText?.text };
                header.text = title;
                hud.newProfitQuotaText.text = big;
                if (hud.reachedProfitQuotaBonusText != null) hud.reachedProfitQuotaBonusText.text = line;
                anim.SetBool("display", true);
                if (hud.UIAudio != null && hud.reachedQuotaSFX != null) hud.UIAudio.PlayOneShot(hud.reachedQuotaSFX);
                // The id is incremented before the call, so this coroutine holds the current
                // newest id.
                CoroutineRunner.Instance.StartCoroutine(HideLater(++_showId, anim, header, saved));
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentBanner.ShowLocal] {e}"); }
        }

        private static IEnumerator HideLater(int id, Animator card, TMP_Text header, string[] saved)
        {
            yield return new WaitForSeconds(6f);
            if (id != _showId) yield break;                  // a newer banner took over
            var hud = HUDManager.Instance;
            if (card != null) card.SetBool("display", false);
            yield return new WaitForSeconds(1.5f);
            // Checked again because a banner shown during the fade must keep its own texts.
            if (id != _showId || hud == null) yield break;
            if (header != null) header.text = saved[0];
            if (hud.newProfitQuotaText != null) hud.newProfitQuotaText.text = saved[1];
            if (hud.reachedProfitQuotaBonusText != null && saved[2] != null)
                hud.reachedProfitQuotaBonusText.text = saved[2];
            // Clearing this lets the next banner save the popup's originals afresh.
            _saved = null;
        }
    }
}
