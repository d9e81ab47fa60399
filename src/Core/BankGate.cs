using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // Where the bank is allowed to move scrap. In orbit or at the Company, yes.
    // The bank is also off while on a challenge moon (isChallengeFile), and, when the config asks
    // for it, in public lobbies.
    internal static class BankGate
    {
        internal static bool IsLocked(out string reason)
        {
            reason = null;
            StartOfRound sor = StartOfRound.Instance;
            // The challenge-moon check comes first, so that reason wins over the public-lobby one.
            if (sor != null && sor.isChallengeFile) { reason = "The bank is off on challenge moons."; return true; }
            if (ModConfig.PrivateLobbiesOnly.Value)
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                // With disableSteam set, the public-lobby lock never applies.
                if (gnm != null && !gnm.disableSteam && gnm.lobbyHostSettings != null && gnm.lobbyHostSettings.isLobbyPublic)
                { reason = "The bank is locked in public lobbies (your scrap is safe). Host as Friends only, or type /lobby friends if you have SimpleSell."; return true; }
            }
            return false;
        }

        internal static bool CanMoveScrap(out string reason)
        {
            reason = null;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) { reason = "No game running."; return false; }
            // Orbit counts only before a level starts loading, so scrap can't be moved during the
            // descent.
            if (sor.inShipPhase && !sor.beganLoadingNewLevel) return true;                       // in orbit
            // A DepositItemsDesk in the scene is taken to mean the ship is at the Company.
            if (UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() != null) return true;       // at the Company
            reason = "The bank only takes deposits in orbit or at the Company."; return false;
        }

        // Withdrawing hands scrap back: allowed wherever deposits are, and also once the ship has
        // landed and isn't leaving.
        internal static bool CanWithdraw(out string reason)
        {
            if (CanMoveScrap(out reason)) return true;
            StartOfRound sor = StartOfRound.Instance;
            // Once landed, withdrawing is allowed until takeoff begins; landing and leaving stay
            // refused.
            if (sor != null && sor.shipHasLanded && !sor.shipIsLeaving) { reason = null; return true; } // landed at a moon
            reason = "The bank only hands scrap back in orbit or once the ship has landed (not while landing or taking off)."; return false;
        }
    }
}
