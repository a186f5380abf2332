/*
 * Relays interaction start, begin-exit and stop to other peers over one named Netcode custom
 * message. Each public call runs the local API first, then serializes an InteractionSyncPacket and
 * sends it: a client sends to the server, and the server sends to every other client. The server
 * checks the sender, forwards authorized packets and applies them itself. Every receiver finds the
 * target player and calls the same API. Local records keep what is needed to send a later exit or
 * stop, and remote handles are kept one per target player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Networking
{
    /// <summary>
    /// Immutable lifecycle command in wire form. The constructor turns null ids into empty strings,
    /// since BinaryWriter throws on a null string.
    /// </summary>
    internal readonly struct InteractionSyncPacket
    {
        /// <summary>
        /// Written as the first byte; TryDeserialize drops any packet that carries a different
        /// value.
        /// </summary>
        internal const byte WireVersion = 1;

        internal InteractionSyncPacket(
            InteractionSyncCommandKind command,
            ulong targetPlayerClientId,
            string packId,
            string interactionId,
            InteractionAnimationConflictPolicy conflictPolicy,
            InteractionAnimationPriority priority,
            bool suspendWhenPreempted,
            InteractionAnimationStopReason stopReason)
        {
            Command = command;
            TargetPlayerClientId = targetPlayerClientId;
            PackId = packId ?? string.Empty;
            InteractionId = interactionId ?? string.Empty;
            ConflictPolicy = conflictPolicy;
            Priority = priority;
            SuspendWhenPreempted = suspendWhenPreempted;
            StopReason = stopReason;
        }

        internal InteractionSyncCommandKind Command { get; }
        internal ulong TargetPlayerClientId { get; }
        internal string PackId { get; }
        internal string InteractionId { get; }
        internal InteractionAnimationConflictPolicy ConflictPolicy { get; }
        internal InteractionAnimationPriority Priority { get; }
        internal bool SuspendWhenPreempted { get; }
        internal InteractionAnimationStopReason StopReason { get; }

        /// <summary>
        /// Layout is the version byte, command byte, 8-byte target id, two length-prefixed UTF-8
        /// strings, conflict-policy byte, 4-byte priority, bool byte and stop-reason byte. Every
        /// enum except priority is written as one byte.
        /// </summary>
        internal byte[] Serialize()
        {
            using (MemoryStream stream = new MemoryStream(96))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(WireVersion);
                writer.Write((byte)Command);
                writer.Write(TargetPlayerClientId);
                writer.Write(PackId);
                writer.Write(InteractionId);
                writer.Write((byte)ConflictPolicy);
                writer.Write((int)Priority);
                writer.Write(SuspendWhenPreempted);
                writer.Write((byte)StopReason);
                writer.Flush();
                return stream.ToArray();
            }
        }

        internal static bool TryDeserialize(byte[] bytes, out InteractionSyncPacket packet)
        {
            packet = default;
            // Anything under 14 bytes is rejected before parsing; other short input fails inside
            // the reader and is caught below.
            if (bytes == null || bytes.Length < 14)
            {
                return false;
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, writable: false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
                {
                    if (reader.ReadByte() != WireVersion)
                    {
                        return false;
                    }

                    InteractionSyncCommandKind command = (InteractionSyncCommandKind)reader.ReadByte();
                    // Only the command is range-checked here; the other enum fields keep whatever
                    // value was read.
                    if (!Enum.IsDefined(typeof(InteractionSyncCommandKind), command))
                    {
                        return false;
                    }

                    ulong targetPlayerClientId = reader.ReadUInt64();
                    string packId = reader.ReadString();
                    string interactionId = reader.ReadString();
                    InteractionAnimationConflictPolicy conflictPolicy = (InteractionAnimationConflictPolicy)reader.ReadByte();
                    InteractionAnimationPriority priority = (InteractionAnimationPriority)reader.ReadInt32();
                    bool suspendWhenPreempted = reader.ReadBoolean();
                    InteractionAnimationStopReason stopReason = (InteractionAnimationStopReason)reader.ReadByte();
                    packet = new InteractionSyncPacket(
                        command,
                        targetPlayerClientId,
                        packId,
                        interactionId,
                        conflictPolicy,
                        priority,
                        suspendWhenPreempted,
                        stopReason);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Optional opt-in replication layer. Use this only for interactions that intentionally
    /// move, capture a remote actor, or otherwise need other clients to observe them.
    /// The server is authoritative and forwards lifecycle to observers.
    /// Registration is lazy and idempotent.
    /// </summary>
    public static class LCInteractionNetworkSync
    {
        /// <summary>
        /// Both ends register their handler under this exact name; a peer using another name never
        /// sees these packets.
        /// </summary>
        internal const string MessageChannelName = "NorlaTra.Sync.v1";

        /// <summary>
        /// Handle of the interaction started on this peer for each remote player. A later Start for
        /// the same player overwrites it.
        /// </summary>
        private static readonly Dictionary<ulong, InteractionAnimationHandle> RemoteHandlesByPlayer =
            new Dictionary<ulong, InteractionAnimationHandle>();
        /// <summary>
        /// Handles started here through TryStartSynced, mapped to the target and ids that later
        /// exit and stop packets repeat.
        /// </summary>
        private static readonly Dictionary<InteractionAnimationHandle, SyncedLocalRecord> LocalSyncedRecords =
            new Dictionary<InteractionAnimationHandle, SyncedLocalRecord>();
        private static NetworkManager registeredManager;

        private readonly struct SyncedLocalRecord
        {
            internal SyncedLocalRecord(ulong targetPlayerClientId, string packId, string interactionId)
            {
                TargetPlayerClientId = targetPlayerClientId;
                PackId = packId ?? string.Empty;
                InteractionId = interactionId ?? string.Empty;
            }

            internal ulong TargetPlayerClientId { get; }
            internal string PackId { get; }
            internal string InteractionId { get; }
        }

        /// <summary>
        /// Registers the handler once per NetworkManager instance, and returns false while no
        /// session is listening. A different singleton, as in a new session, is registered afresh.
        /// registeredManager is set only after registration succeeds.
        /// </summary>
        public static bool EnsureRegistered()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || !manager.IsListening)
            {
                return false;
            }

            if (ReferenceEquals(registeredManager, manager))
            {
                return true;
            }

            try
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(
                    MessageChannelName,
                    OnMessageReceived);
                registeredManager = manager;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failed local start sends nothing. If the session isn't ready or the player is null,
        /// the start still succeeds locally but is neither recorded nor replicated, so later synced
        /// exit and stop calls send nothing for it.
        /// </summary>
        public static bool TryStartSynced(
            InteractionAnimationRequest request,
            out InteractionAnimationHandle localHandle,
            out string reason)
        {
            localHandle = InteractionAnimationHandle.Empty;
            if (!LCInteractionAnimationAPI.TryStartInteraction(request, out localHandle, out reason))
            {
                return false;
            }

            if (EnsureRegistered() && request?.Player != null)
            {
                // Receivers find the target by this actualClientId in FindPlayerByClientId.
                ulong playerClientId = request.Player.actualClientId;
                LocalSyncedRecords[localHandle] = new SyncedLocalRecord(
                    playerClientId,
                    request.PackId,
                    request.InteractionId);
                SendPacket(new InteractionSyncPacket(
                    InteractionSyncCommandKind.Start,
                    playerClientId,
                    request.PackId,
                    request.InteractionId,
                    request.ConflictPolicy,
                    request.Priority,
                    request.SuspendWhenPreempted,
                    InteractionAnimationStopReason.Requested));
            }

            return true;
        }

        /// <summary>
        /// The stop is sent and the record removed even when the local stop returns false, so
        /// observers still clear the interaction. Handles without a record only stop locally.
        /// </summary>
        public static bool TryStopSynced(
            InteractionAnimationHandle localHandle,
            InteractionAnimationStopReason stopReason)
        {
            bool stopped = LCInteractionAnimationAPI.TryStopInteraction(localHandle, stopReason);
            if (LocalSyncedRecords.TryGetValue(localHandle, out SyncedLocalRecord record))
            {
                LocalSyncedRecords.Remove(localHandle);
                if (EnsureRegistered())
                {
                    // For Stop, receivers read only the target and stop reason, so the policy and
                    // priority written here have no effect there.
                    SendPacket(new InteractionSyncPacket(
                        InteractionSyncCommandKind.Stop,
                        record.TargetPlayerClientId,
                        record.PackId,
                        record.InteractionId,
                        InteractionAnimationConflictPolicy.RejectIfBusy,
                        InteractionAnimationPriority.AbilityAction,
                        suspendWhenPreempted: false,
                        stopReason));
                }
            }

            return stopped;
        }

        /// <summary>
        /// Exit is sent only when the local exit began. The record is kept, so a later
        /// TryStopSynced can still send the stop.
        /// </summary>
        public static bool TryBeginExitSynced(InteractionAnimationHandle localHandle, out string reason)
        {
            bool began = LCInteractionAnimationAPI.TryBeginInteractionExit(localHandle, out reason);
            if (began && LocalSyncedRecords.TryGetValue(localHandle, out SyncedLocalRecord record))
            {
                if (EnsureRegistered())
                {
                    SendPacket(new InteractionSyncPacket(
                        InteractionSyncCommandKind.BeginExit,
                        record.TargetPlayerClientId,
                        record.PackId,
                        record.InteractionId,
                        InteractionAnimationConflictPolicy.RejectIfBusy,
                        InteractionAnimationPriority.AbilityAction,
                        suspendWhenPreempted: false,
                        InteractionAnimationStopReason.Requested));
                }
            }

            return began;
        }

        /// <summary>
        /// Only the server or the client whose player is the target may send. For example, with
        /// target 3, senders 0 (the server in Netcode) and 3 pass, while sender 2 is dropped.
        /// </summary>
        internal static bool IsSenderAuthorized(ulong senderClientId, ulong targetPlayerClientId, ulong serverClientId)
        {
            return senderClientId == serverClientId || senderClientId == targetPlayerClientId;
        }

        /// <summary>
        /// Unregisters from the manager that was registered, ignoring errors, and forgets all
        /// handles, so the next EnsureRegistered registers again.
        /// </summary>
        internal static void Reset()
        {
            try
            {
                if (registeredManager != null && registeredManager.CustomMessagingManager != null)
                {
                    registeredManager.CustomMessagingManager.UnregisterNamedMessageHandler(MessageChannelName);
                }
            }
            catch
            {
            }

            registeredManager = null;
            RemoteHandlesByPlayer.Clear();
            LocalSyncedRecords.Clear();
        }

        /// <summary>
        /// Uses registeredManager, so nothing is sent until EnsureRegistered has succeeded. A
        /// server sends straight to all other clients; a client sends only to the server, which
        /// checks and relays.
        /// </summary>
        private static void SendPacket(InteractionSyncPacket packet)
        {
            NetworkManager manager = registeredManager;
            if (manager == null || manager.CustomMessagingManager == null || !manager.IsListening)
            {
                return;
            }

            byte[] payload = packet.Serialize();
            if (manager.IsServer)
            {
                BroadcastToOtherClients(manager, payload, manager.LocalClientId);
                return;
            }

            SendRaw(manager, NetworkManager.ServerClientId, payload);
        }

        private static void OnMessageReceived(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            // Empty payloads and payloads over 4096 bytes are dropped before anything is copied.
            int bytesAvailable = reader.Length - reader.Position;
            if (bytesAvailable <= 0 || bytesAvailable > 4096)
            {
                return;
            }

            byte[] payload = new byte[bytesAvailable];
            reader.ReadBytesSafe(ref payload, bytesAvailable);
            if (!InteractionSyncPacket.TryDeserialize(payload, out InteractionSyncPacket packet))
            {
                return;
            }

            // On the server, an authorized packet is forwarded to every client except the sender
            // and the server itself, and then applied locally. A rejected packet is neither
            // forwarded nor applied.
            if (manager.IsServer)
            {
                if (!IsSenderAuthorized(
                        senderClientId,
                        packet.TargetPlayerClientId,
                        NetworkManager.ServerClientId))
                {
                    return;
                }

                BroadcastToOtherClients(manager, payload, senderClientId);
            }

            // A non-server peer applies any packet that parses.
            ApplyRemotePacket(packet);
        }

        private static void BroadcastToOtherClients(NetworkManager manager, byte[] payload, ulong excludeClientId)
        {
            IReadOnlyList<ulong> clientIds = manager.ConnectedClientsIds;
            for (int i = 0; i < clientIds.Count; i++)
            {
                ulong clientId = clientIds[i];
                // Skips the original sender and the server's own client, which applies the packet
                // itself.
                if (clientId != excludeClientId && clientId != manager.LocalClientId)
                {
                    SendRaw(manager, clientId, payload);
                }
            }
        }

        private static void SendRaw(NetworkManager manager, ulong recipientClientId, byte[] payload)
        {
            // The temporary writer is sized to the payload and disposed after sending.
            // ReliableSequenced delivery keeps a start ahead of its exit and stop.
            using (FastBufferWriter writer = new FastBufferWriter(payload.Length, Allocator.Temp))
            {
                writer.WriteBytesSafe(payload);
                manager.CustomMessagingManager.SendNamedMessage(
                    MessageChannelName,
                    recipientClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private static void ApplyRemotePacket(InteractionSyncPacket packet)
        {
            PlayerControllerB target = FindPlayerByClientId(packet.TargetPlayerClientId);
            if (target == null)
            {
                return;
            }

            // Start runs a normal API start for the target player, and on success its handle
            // replaces any earlier one. A failed start stores nothing, so later exit or stop
            // packets for that player are ignored.
            if (packet.Command == InteractionSyncCommandKind.Start)
            {
                InteractionAnimationRequest request = new InteractionAnimationRequest
                {
                    Player = target,
                    PackId = packet.PackId,
                    InteractionId = packet.InteractionId,
                    ConflictPolicy = packet.ConflictPolicy,
                    Priority = packet.Priority,
                    SuspendWhenPreempted = packet.SuspendWhenPreempted
                };
                if (LCInteractionAnimationAPI.TryStartInteraction(request, out InteractionAnimationHandle handle, out _))
                {
                    RemoteHandlesByPlayer[packet.TargetPlayerClientId] = handle;
                }

                return;
            }

            // Exit and stop act only on a handle stored by an earlier Start on this peer.
            if (!RemoteHandlesByPlayer.TryGetValue(packet.TargetPlayerClientId, out InteractionAnimationHandle remoteHandle))
            {
                return;
            }

            if (packet.Command == InteractionSyncCommandKind.BeginExit)
            {
                // The handle stays stored after exit, so the stop that follows can still find it.
                LCInteractionAnimationAPI.TryBeginInteractionExit(remoteHandle, out _);
                return;
            }

            if (packet.Command == InteractionSyncCommandKind.Stop)
            {
                // The entry is removed before stopping, so a repeated stop packet finds nothing
                // and is ignored.
                RemoteHandlesByPlayer.Remove(packet.TargetPlayerClientId);
                LCInteractionAnimationAPI.TryStopInteraction(remoteHandle, packet.StopReason);
            }
        }

        /// <summary>
        /// Linear scan of the round's players by actualClientId. Returns null if there is no round
        /// or no player matches.
        /// </summary>
        private static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return null;
            }

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player != null && player.actualClientId == clientId)
                {
                    return player;
                }
            }

            return null;
        }
    }
}
