using HarmonyLib;
using System;
using TMPro;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// Show the bank's value beside the company credits at the top right of the terminal, so the
    /// crew sees both totals at a glance. Shown only once bank values have been received and the
    /// bank holds something.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Update")]
    internal static class TerminalCreditsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance)
        {
            try
            {
                if (!ModConfig.ShowBankOnTerminal.Value) return;
                // Runs every frame, but only while the terminal is in use.
                if (!__instance.terminalInUse || __instance.topRightText == null) return;
                // Nothing is shown until the values have arrived or while the bank is empty, so
                // the plain credits stay.
                if (!Core.BankNet.Received || Core.BankNet.Count == 0) return;
                // Wrapping is off so both values fit on one line; it is set only when it is on, to
                // avoid writing every frame.
                if (__instance.topRightText.enableWordWrapping) __instance.topRightText.enableWordWrapping = false;
                __instance.topRightText.text =
                    $"${__instance.groupCredits} <size=55%><color=#ff6a33>${Core.BankNet.Total}</color></size>";
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TerminalCreditsPatch] {ex}"); }
        }
    }
}
