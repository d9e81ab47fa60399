// Stand-in for Unity Netcode's named messages (see README): CustomMessagingManager keeps handlers by
// name and puts a copy of every sent payload into StubNetwork's outbox; StubNetwork.Deliver (used only
// by the host's part) hands the other role's messages to the handlers registered here, in order.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Reliable = 2,
        ReliableSequenced = 3,
        ReliableFragmentedSequenced = 4,
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }


        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
            => StubNetwork.Handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Keep(messageName, clientId, messageStream);

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
                                          NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Keep(messageName, null, messageStream);

        private void Keep(string name, ulong? target, FastBufferWriter writer)
        {
            StubNetwork.Outbox.Add(new StubMessage
            {
                Name = name,
                Sender = _owner.LocalClientId,
                Target = target,
                Bytes = writer.ToArray(),
                FromHost = _owner.IsHost,
            });
        }
    }

    /// <summary>One named message kept in the outbox.</summary>
    public sealed class StubMessage
    {
        public string Name;
        public ulong Sender;
        /// <summary>The target client id; null when sent to all.</summary>
        public ulong? Target;
        public byte[] Bytes;
        /// <summary>Whether the host role sent it.</summary>
        public bool FromHost;
    }

    /// <summary>
    /// The stand-in's network, used only by the host's part (src/ never calls it): the outbox every
    /// send lands in, the handlers registered by name, and delivery to the role now played.
    /// </summary>
    public static class StubNetwork
    {
        /// <summary>Every message sent and not yet delivered, in order.</summary>
        public static readonly List<StubMessage> Outbox = new List<StubMessage>();

        internal static readonly Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate> Handlers =
            new Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate>();

        /// <summary>Forgets every registered handler (a role switch: the other machine's handlers are not here).</summary>
        public static void ClearHandlers() => Handlers.Clear();

        /// <summary>Clears the outbox and the handlers.</summary>
        public static void Reset()
        {
            Outbox.Clear();
            Handlers.Clear();
        }

        /// <summary>
        /// Hands over every kept message sent by the other role (FromHost != toHost) that targets this
        /// machine: sent to all, or to localClientId, or (on the host) to the server id 0. Each leaves
        /// the outbox and goes, in order, to the handler registered under its name with its sender's
        /// id and a fresh reader over a copy of its bytes; messages with no handler are dropped.
        /// Exceptions in a handler are printed to stderr. Returns how many were handed over.
        /// </summary>
        public static int Deliver(bool toHost, ulong localClientId)
        {
            var mine = Outbox.Where(m => m.FromHost != toHost && TargetsMe(m, toHost, localClientId)).ToList();
            foreach (var m in mine) Outbox.Remove(m);
            int handed = 0;
            foreach (var m in mine)
            {
                if (!Handlers.TryGetValue(m.Name, out var handler) || handler == null) continue;
                handed++;
                try
                {
                    handler(m.Sender, new FastBufferReader((byte[])m.Bytes.Clone(), Allocator.Temp));
                }
                catch (Exception e)
                {
                    StubEngine.Report($"the handler of message '{m.Name}'", e);
                }
            }
            return handed;
        }

        private static bool TargetsMe(StubMessage m, bool toHost, ulong localClientId)
        {
            if (!m.Target.HasValue) return true;
            if (m.Target.Value == localClientId) return true;
            return toHost && m.Target.Value == NetworkManager.ServerClientId;
        }
    }
}
