using System;
using Unity.Collections;
using Unity.Netcode;

namespace SimpleHQ.Core
{
    /// <summary>
    /// Whether this lobby is playing on an arena save, PVP's one piece of
    /// shared state for now.
    ///
    /// The announcement is one-way: the host sends a bool and everyone renders
    /// off it. It's one mirror of the host's config plus one file lookup, so
    /// there's nothing to be negotiated.
    /// </summary>
    internal static class PvpNet
    {
        /// <summary>
        /// The host and every client must use the same name, or the announcement is silently never
        /// handled.
        /// </summary>
        internal const string StateMsg = "SimpleHQ.Pvp";

        /// <summary>
        /// Whether this lobby is playing as PVP. Host: the save is an arena and
        /// the config switch hasn't been turned off. Client: whatever the host
        /// last announced.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>What the subfeatures consult: already folds in the config switch.</summary>
        internal static bool ActiveHere => Active;

        /// <summary>
        /// Clears the flag so a previous lobby's state doesn't carry into the next one.
        /// </summary>
        internal static void Reset() => Active = false;

        /// <summary>Host: works out its own state. Client: listens for the host's announcement.</summary>
        internal static void Register()
        {
            try
            {
                var net = NetworkManager.Singleton;
                // Without a messaging manager there is no lobby yet. Active keeps whatever it held
                // before.
                if (net?.CustomMessagingManager == null) return;

                if (net.IsHost)
                {
                    // The config switch is folded in here, on the host only, so ActiveHere needs
                    // no second check.
                    Active = ModConfig.ArenaSaves.Value && ArenaSave.CurrentIsArena;
                    if (Active)
                        Plugin.Logger.LogInfo($"[Arena] {ArenaSave.CurrentSaveName} is an arena: this lobby is PVP.");
                    return;
                }
                // A client starts as a normal save until the host says otherwise. A missing or
                // late announcement therefore never turns features off.
                Active = false;
                net.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg,
                    (sender, reader) =>
                {
                    try
                    {
                        reader.ReadValueSafe(out bool on);
                        // The state is logged only when it flips, so a repeated announcement stays
                        // quiet.
                        bool changed = on != Active;
                        Active = on;
                        if (changed) Plugin.Logger.LogInfo(
                            $"[Arena] the host says this lobby is {(on ? "an arena (PVP)" : "a normal save")}.");
                    }
                    catch (Exception e) { Plugin.Logger.LogError($"[PvpNet.OnState] {e}"); }
                });
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PvpNet.Register] {e}"); }
        }

        /// <summary>
        /// Host only: tell the crew.
        /// </summary>
        internal static void Broadcast()
        {
            try
            {
                var net = NetworkManager.Singleton;
                // With one connected id, only the host is in the lobby and there is nobody to
                // tell.
                if (net?.CustomMessagingManager == null || !net.IsHost || net.ConnectedClientsIds.Count <= 1) return;
                // Four bytes is enough room for the single bool written below.
                using var w = new FastBufferWriter(4, Allocator.Temp);
                w.WriteValueSafe(Active);
                net.CustomMessagingManager.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PvpNet.Broadcast] {e}"); }
        }
    }
}
