using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core;

/// <summary>
/// Lobby tournament over the wire.
///
/// The host publishes the tournament state under every suite plugin's name.
/// Clients running SimpleHQ answer with a hello that carries their protocol.
/// </summary>
internal static class TournamentNet
{
    // Each plugin of the suite listens under this prefix plus its own name.
    internal const string Prefix = "SimpleSuite.Tournament.";

    /// <summary>
    /// The tournament state last received from the host. Only set on clients.
    /// </summary>
    internal static bool RemoteActive { get; private set; }

    /// <summary>
    /// Whether the tournament conditions apply on *this* machine right now.
    /// </summary>
    internal static bool ActiveHere =>
        (NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
            ? TournamentInfo.Active
            : RemoteActive;

    // ---- handshake ----
    //
    // The host records which clients answered with a hello and the highest
    // protocol each of them reported.

    private static readonly HashSet<ulong> _haveHQ = new();
    private static readonly Dictionary<ulong, byte> _proto = new();

    internal static bool HasSimpleHQ(ulong clientId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null) return false;
        // The local machine always counts as having the mod, even though it never sends itself a
        // hello.
        return clientId == nm.LocalClientId || _haveHQ.Contains(clientId);
    }

    /// <param name="proto">
    /// The lowest protocol every other client must have reported.
    /// </param>
    internal static bool AllClientsHave(byte proto)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsHost) return false;
        foreach (ulong id in nm.ConnectedClientsIds)
        {
            if (id == nm.LocalClientId) continue;          // the host is us
            // A client that never said hello counts as missing, so one unmodded client makes this
            // false.
            if (!_proto.TryGetValue(id, out byte v) || v < proto)
                return false;
        }
        return true;
    }

    internal static void Register()
    {
        // Everything from the previous session is dropped before handlers are registered, so a new
        // lobby never inherits old clients or state.
        RemoteActive = false;
        _haveHQ.Clear();
        _proto.Clear();

        SimpleHQ.Features.CruiserService.ResetSession();
        SimpleHQ.Features.SuitService.ResetSession();
        SimpleHQ.Features.DecorService.ResetSession();

        NetworkManager nm = NetworkManager.Singleton;
        if (nm?.CustomMessagingManager == null) return;

        if (nm.IsHost)
        {
            // Only the host collects hellos; it returns right after, so it never registers the
            // client-side state handler.
            nm.CustomMessagingManager.RegisterNamedMessageHandler(HelloMsg, (sender, reader) =>
            {
                // Read the protocol; a hello without a readable byte means one.
                byte what = 1;
                try { if (reader.TryBeginRead(1)) reader.ReadByte(out what); }
                catch { what = 1; }
                // A hello byte equal to HelloAskGuns is treated as protocol HelloProto and also asks
                // the gun state service to serve this client.
                bool asksForGuns = what == GunStateNet.HelloAskGuns;
                byte p = asksForGuns ? GunStateNet.HelloProto : what;

                // Keep the highest protocol ever reported, so a late hello with a lower byte never
                // downgrades a client.
                if (!_proto.TryGetValue(sender, out byte prev) || prev < p)
                    _proto[sender] = p;
                if (_haveHQ.Add(sender))
                    Plugin.Logger.LogInfo($"[TournamentNet] client {sender} has SimpleHQ (hello {p}).");
                if (asksForGuns) GunStateNet.OnClientAsked(sender);
            });
            return;
        }

        // ---- client side ----

        SimpleHQ.Features.TournamentBanner.Register();

        nm.CustomMessagingManager.RegisterNamedMessageHandler(Prefix + "SimpleHQ", (sender, reader) =>
        {
            try
            {
                reader.ReadValueSafe(out bool active);
                reader.ReadValueSafe(out string kitName, false);

                // Defaults mean the host sent no such field; the quota values
                // override what the client holds only when they were sent.
                int levelId = -1, weather = SimpleHQ.Features.TournamentApply.NoWeather;
                bool leverLocked = false;
                int quota = -1, fulfilled = -1;

                // The level, weather and lever fields take 4 + 4 + 1 = 9 bytes; if they are not
                // all present, the defaults stay and nothing partial is read.
                if (reader.TryBeginRead(9))
                {
                    reader.ReadValue(out levelId);
                    reader.ReadValue(out weather);
                    reader.ReadValue(out leverLocked);
                }
                // The two quota ints take 8 bytes; a message that stops after the lever field
                // leaves both at -1, so the client keeps its own quota.
                if (reader.TryBeginRead(8))
                {
                    reader.ReadValue(out quota);
                    reader.ReadValue(out fulfilled);
                }

                TimeOfDay tod = TimeOfDay.Instance;
                if (tod != null)
                {
                    if (quota >= 0) tod.profitQuota = quota;
                    if (fulfilled >= 0) tod.quotaFulfilled = fulfilled;
                    tod.UpdateProfitQuotaCurrentTime();
                }

                RemoteActive = active;
                SimpleHQ.Features.TournamentApply.OnRemoteState(active, levelId, weather, leverLocked);

                // Answering every state message lets the host learn the protocol again after it
                // lost or cleared its records.
                SendHello();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentNet] {ex}"); }
        });

        // Sent once at registration so the host learns about this client before any state arrives.
        SendHello();
    }

    internal const string HelloMsg = "SimpleHQ.Hello";

    private static void SendHello()
    {
        SendHello(GunStateNet.HelloProto);
    }

    internal static void SendHello(byte what)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The host never sends a hello; it would be talking to itself.
            if (nm == null || nm.IsHost) return;
            using var w = new FastBufferWriter(1, Allocator.Temp);
            w.WriteByteSafe(what);
            nm.CustomMessagingManager.SendNamedMessage(
                HelloMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[TournamentNet.SendHello] {ex}"); }
    }

    // ---- host -> client publication ----

    private static readonly string[] Plugins =
        { "SimpleSell", "SimpleOptimize", "SimpleWeather", "SimpleBlackBox", "SimpleBuy", "SimpleHQ" };

    internal static void Publish()
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;
            // With only the host connected there are no receivers, so nothing is written.
            if (nm.ConnectedClientsIds.Count <= 1) return; // nobody to tell

            foreach (string p in Plugins)
            {
                // Starts at 64 bytes and may grow to 1024, which covers the kit name plus the
                // extra SimpleHQ fields.
                using var w = new FastBufferWriter(64, Allocator.Temp, 1024);
                w.WriteValueSafe(TournamentInfo.Active);
                // A null kit name is sent as an empty string so the receiver's string read always
                // succeeds.
                w.WriteValueSafe(TournamentInfo.KitName ?? "", false);
                // The SimpleHQ receiver reads these fields in this order.
                if (p == "SimpleHQ")
                {
                    // The order written here must match the receiver: level, weather, lever, quota,
                    // fulfilled.
                    w.WriteValueSafe(SimpleHQ.Features.TournamentApply.LevelId);
                    w.WriteValueSafe(SimpleHQ.Features.TournamentApply.Weather);
                    w.WriteValueSafe(SimpleHQ.Features.TournamentApply.LeverLocked);
                    w.WriteValueSafe(SimpleHQ.Features.TournamentRun.ProfitQuotaShown);
                    w.WriteValueSafe(SimpleHQ.Features.TournamentRun.QuotaFulfilledShown);
                }
                nm.CustomMessagingManager.SendNamedMessageToAll(
                    Prefix + p, w, NetworkDelivery.Reliable);
            }
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[TournamentNet.Publish] {ex}"); }
    }
}

/// <summary>
/// Bank commands are whitelist-gated: when SimpleSell is loaded, its whitelist
/// decides who may use them; without it they are host-only.
/// </summary>
internal static class WhitelistBridge
{
    private static bool _looked;
    private static MethodInfo _isWhitelisted;

    internal static bool IsWhitelisted(ulong steamId)
    {
        try
        {
            // The lookup runs only once per process; if SimpleSell loads later, it is not picked
            // up.
            if (!_looked)
            {
                _looked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "SimpleSell") continue;
                    Type t = a.GetType("SimpleSell.WhitelistInfo");
                    _isWhitelisted = t?.GetMethod("IsWhitelisted",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(ulong) }, null);
                    break;
                }
                Plugin.Logger.LogInfo(_isWhitelisted != null
                    ? "[Bank] using SimpleSell's whitelist for bank commands."
                    : "[Bank] no SimpleSell whitelist found: bank commands are host-only.");
            }
            // Without the SimpleSell method this is always false, so only host-side checks
            // elsewhere can allow bank commands.
            return _isWhitelisted != null && (bool)_isWhitelisted.Invoke(null, new object[] { steamId });
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[WhitelistBridge] {ex}");
            // Any reflection or invoke failure denies access.
            return false;
        }
    }
}
