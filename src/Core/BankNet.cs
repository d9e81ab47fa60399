using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // Lets every player see the shared crew bank without sharing the file. The host (who saves the
    // bank) pushes a summary: total, item count, locked, and the items grouped by kind, over a
    // custom message. Clients just display it.
    internal sealed class BankGroup
    {
        internal string Name;
        internal int Count;
        internal int Value;
    }

    internal static class BankNet
    {
        private const string BankMsg = "SimpleHQ.Bank";

        internal static bool Received { get; private set; }     // have we heard from the host this lobby
        internal static bool Locked { get; private set; }
        internal static int Total { get; private set; }
        internal static int Count { get; private set; }
        internal static List<BankGroup> Groups { get; private set; } = new List<BankGroup>();
        // Whether the host has SimpleSell installed; sent as a trailing field of the summary.
        internal static bool HostHasSimpleSell { get; private set; }

        internal static void Reset()
        {
            Received = false;
            Locked = false;
            Total = 0;
            Count = 0;
            Groups = new List<BankGroup>();
            HostHasSimpleSell = false;
        }

        internal static void Register()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm?.CustomMessagingManager == null) return;
                // Only clients listen; the host keeps its own state directly in Publish.
                if (!nm.IsHost) nm.CustomMessagingManager.RegisterNamedMessageHandler(BankMsg, OnBank);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[BankNet.Register] " + e);
            }
        }

        // Host: compute the summary and broadcast it to connected clients.
        internal static void Publish()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                List<BankGroup> groups = BankStore.Items.GroupBy(e => e.Name)
                    .Select(g => new BankGroup { Name = g.Key, Count = g.Count(), Value = g.Sum(e => e.Value) })
                    .OrderByDescending(g => g.Value).ToList();
                // The host fills its own fields before the early return below, so a solo host
                // still sees current values.
                Received = true;            // host sees its own lock without needing the message
                Locked = BankGate.IsLocked(out string _);
                Total = BankStore.Total;
                Count = BankStore.Items.Count;
                Groups = groups;
                HostHasSimpleSell = Chainloader.PluginInfos.ContainsKey("local.simplesell");

                if (nm.ConnectedClientsIds.Count <= 1) return;          // just us, no one to send to
                // Starts at 1 KB and can grow to 1 MB, enough for long group lists.
                using (var writer = new FastBufferWriter(1024, Allocator.Temp, 1 << 20))
                {
                    // The field order here must match OnBank's reads exactly: locked, total,
                    // count, group count, then name/count/value per group, then the flag.
                    writer.WriteValueSafe(Locked);
                    writer.WriteValueSafe(Total);
                    writer.WriteValueSafe(Count);
                    writer.WriteValueSafe(groups.Count);
                    foreach (BankGroup g in groups)
                    {
                        // Null names go out as empty strings so the write can't fail on them.
                        string name = g.Name ?? "";
                        writer.WriteValueSafe(name);
                        writer.WriteValueSafe(g.Count);
                        writer.WriteValueSafe(g.Value);
                    }
                    // Appended last so that a reader stopping before it still reads every earlier
                    // field the same way.
                    writer.WriteValueSafe(HostHasSimpleSell);   // trailing; readers treat a missing tail as false
                    nm.CustomMessagingManager.SendNamedMessageToAll(BankMsg, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[BankNet.Publish] " + e);
            }
        }

        private static void OnBank(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out bool locked);
                reader.ReadValueSafe(out int total);
                reader.ReadValueSafe(out int count);
                reader.ReadValueSafe(out int gcount);
                // gcount comes from the sender; a negative value makes this constructor throw,
                // which the catch below logs.
                var groups = new List<BankGroup>(gcount);
                for (int i = 0; i < gcount; i++)
                {
                    reader.ReadValueSafe(out string name);
                    reader.ReadValueSafe(out int gC);
                    reader.ReadValueSafe(out int gV);
                    groups.Add(new BankGroup { Name = name, Count = gC, Value = gV });
                }
                bool hostSS = false;
                // An older host that doesn't send the flag leaves it false.
                if (reader.Position < reader.Length)    // trailing field
                    reader.ReadValueSafe(out hostSS);
                // All fields are set only after the whole message has read, so a truncated message
                // leaves the previous summary in place.
                Locked = locked; HostHasSimpleSell = hostSS; Total = total; Count = count; Groups = groups; Received = true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[BankNet.OnBank] " + e);
            }
        }
    }
}
