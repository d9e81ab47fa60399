using GameNetcodeStuff;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    /// <summary>
    /// PVP is being built out from SimpleHQ, one piece at a time, on saves kept
    /// aside for it. This is the host's door into that: `/pvp claim` marks the
    /// save the game is loaded on as an arena (which keeps it out of the crew
    /// bank and tournament mode), `/pvp release` hands the save back, and
    /// `/pvp` says where things stand.
    /// </summary>
    internal static class PvpService
    {
        /// <summary>
        /// Entry point for every /pvp chat command. The sub-command in parts[1] is matched
        /// case-insensitively. Any exception is logged, so a bad command never escapes into the
        /// chat pipeline.
        /// </summary>
        internal static void Handle(string[] parts, string who,
                                    global::GameNetcodeStuff.PlayerControllerB requester)
        {
            try
            {
                // A bare "/pvp" gives an empty sub-command, which falls through to the status
                // case.
                string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                // A null requester is treated as the host typing locally. Any remote player
                // arrives with a controller and is refused claim and release here.
                bool wasHost = requester == null;
                switch (sub)
                {
                    case "":
                    case "status":
                        Status();
                        break;
                    case "claim":
                        // This is the first of two host gates. Claim and Release check again on
                        // the network side with IsHostMachine.
                        if (!wasHost) { ChatUtil.Send("Only the host can claim a save as an arena."); break; }
                        Claim();
                        break;
                    case "release":
                        if (!wasHost) { ChatUtil.Send("Only the host can release an arena."); break; }
                        Release();
                        break;
                    default:
                        ChatUtil.Send("/pvp (status) · /pvp claim (host, fresh save only) · /pvp release (host)");
                        break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"[PvpService.Handle] {e}");
            }
        }

        /// <summary>
        /// False before a NetworkManager exists, so outside a lobby nobody counts as host.
        /// </summary>
        private static bool IsHostMachine()
        {
            var net = global::Unity.Netcode.NetworkManager.Singleton;
            return net != null && net.IsHost;
        }

        /// <summary>The notices `/pvp` with no arguments gives.</summary>
        internal static void Status()
        {
            // Clients only know the host's announced flag. Only the host can look at the save
            // itself and explain why it can or can't be claimed.
            if (global::SimpleHQ.Core.PvpNet.ActiveHere)
                ChatUtil.Send("PVP: this save is an arena, kept aside for a mode still being built. The crew bank and tournament mode are off here. /pvp release hands it back.");
            else if (!IsHostMachine())
                ChatUtil.Send("PVP: this is a normal save. The host picks an arena save to play PVP.");
            else
            {
                // Null means the save is fresh enough to claim. Otherwise it is a reason phrased
                // to complete the sentence below.
                var problem = ArenaSave.ClaimProblem();
                ChatUtil.Send(problem == null
                    ? "PVP: this is a normal save, but it's untouched, so /pvp claim can make it an arena."
                    : $"PVP: this is a normal save and it stays one ({problem}) Start a fresh file and type /pvp claim there.");
            }
        }

        private static void Claim()
        {
            if (!IsHostMachine()) { ChatUtil.Send("Only the host can claim a save as an arena."); return; }
            // The true flag is passed with the result text, whether that is a success or a
            // refusal.
            ChatUtil.Send(ArenaSave.Claim(), true);
        }

        private static void Release()
        {
            if (!IsHostMachine()) { ChatUtil.Send("Only the host can release an arena."); return; }
            ChatUtil.Send(ArenaSave.Release(), true);
        }

        /// <summary>
        /// What a subfeature says when it's switched off because this save is
        /// an arena. Null on a normal save.
        /// </summary>
        internal static string ArenaRefusal(string what)
        {
            // Callers take a non-null result as the refusal to show. Null lets the subfeature run
            // as usual.
            if (!global::SimpleHQ.Core.PvpNet.ActiveHere) return null;
            return "This save is a PVP arena: " + what + " is off here.";
        }
    }
}
