/*
 * Runs a server and two clients in one process: three network managers, each with its own
 * three-player round. On switches the static StartOfRound and NetworkManager singletons to the
 * peer whose turn it is. Messages queue until Deliver processes a peer's pending ones and returns
 * how many it handled, so each test controls exactly when each peer sees a packet. Overlaid checks
 * whether a peer's copy of a player has a playable output.
 */
using System;
using System.Linq;
using NorlaTra.InteractionAnimationApi;
using NorlaTra.InteractionAnimationApi.Networking;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public sealed class NetworkSyncTests : IDisposable
{
    private readonly PluginHost host = new PluginHost();
    private readonly NetworkManager[] managers = new NetworkManager[3];
    private readonly StartOfRound[] rounds = new StartOfRound[3];

    public NetworkSyncTests()
    {
        LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("n")
            .AddOverlayClip("carry", HostScene.Clip("carry", 1f), o => o.Loop = true).Build());
        for (int i = 0; i < 3; i++)
        {
            managers[i] = new GameObject("Net" + i).AddComponent<NetworkManager>();
            if (i == 0) managers[i].StartServer(); else managers[i].StartClient(managers[0]);
            rounds[i] = HostScene.NewRound(3, i);
            On(i);
            // Registration runs once per peer, while that peer's singletons are current.
            Assert.True(LCInteractionNetworkSync.EnsureRegistered());
        }
    }

    public void Dispose()
    {
        host.Dispose();
        // Clearing the singleton keeps the last peer's manager from carrying into later tests.
        NetworkManager.Singleton = null;
    }

    private void On(int peer)
    {
        StartOfRound.Instance = rounds[peer];
        NetworkManager.Singleton = managers[peer];
    }

    private int Deliver(int peer)
    {
        On(peer);
        return managers[peer].DeliverPending();
    }

    private bool Overlaid(int peer, int player) => rounds[peer].allPlayerScripts[player].playerBodyAnimator.PlayableOutputs.Count > 0;

    private InteractionAnimationHandle StartFrom(int peer, int player)
    {
        On(peer);
        Assert.True(LCInteractionNetworkSync.TryStartSynced(new InteractionAnimationRequest
            { Player = rounds[peer].allPlayerScripts[player], PackId = "n", InteractionId = "carry" }, out var handle, out string reason), reason);
        return handle;
    }

    /// <summary>
    /// Builds a packet with a null interaction id, which the round trip gives back as an empty
    /// string.
    /// </summary>
    private static InteractionSyncPacket Packet(InteractionSyncCommandKind command) => new InteractionSyncPacket(
        command, 7UL, "pack", null, InteractionAnimationConflictPolicy.PreemptByPriority, (InteractionAnimationPriority)300, true, InteractionAnimationStopReason.Preempted);

    [Fact]
    public void Packet_round_trips_and_rejects_short_wrong_version_unknown_command_and_cut_bytes()
    {
        byte[] bytes = Packet(InteractionSyncCommandKind.BeginExit).Serialize();
        Assert.True(InteractionSyncPacket.TryDeserialize(bytes, out var back));
        Assert.Equal((InteractionSyncCommandKind.BeginExit, 7UL, "pack", ""), (back.Command, back.TargetPlayerClientId, back.PackId, back.InteractionId));
        Assert.Equal(InteractionAnimationConflictPolicy.PreemptByPriority, back.ConflictPolicy);
        Assert.Equal((InteractionAnimationPriority)300, back.Priority);
        Assert.True(back.SuspendWhenPreempted);
        Assert.Equal(InteractionAnimationStopReason.Preempted, back.StopReason);

        // A 13-byte prefix is too short and a packet missing its last byte is refused; byte 0
        // carries the version and byte 1 the command, so setting either to an unsupported value
        // also fails.
        Assert.False(InteractionSyncPacket.TryDeserialize(bytes.Take(13).ToArray(), out _));
        Assert.False(InteractionSyncPacket.TryDeserialize(bytes.Take(bytes.Length - 1).ToArray(), out _));
        byte[] wrongVersion = (byte[])bytes.Clone();
        wrongVersion[0] = 2;
        Assert.False(InteractionSyncPacket.TryDeserialize(wrongVersion, out _));
        byte[] unknownCommand = (byte[])bytes.Clone();
        unknownCommand[1] = 9;
        Assert.False(InteractionSyncPacket.TryDeserialize(unknownCommand, out _));
    }

    [Fact]
    public void Server_or_the_target_itself_may_send_and_the_server_drops_a_client_driving_another_player()
    {
        // The server, and a client acting on its own player, are allowed; a client acting on
        // another client's player is not.
        Assert.True(LCInteractionNetworkSync.IsSenderAuthorized(0, 3, NetworkManager.ServerClientId));
        Assert.True(LCInteractionNetworkSync.IsSenderAuthorized(3, 3, NetworkManager.ServerClientId));
        Assert.False(LCInteractionNetworkSync.IsSenderAuthorized(2, 3, NetworkManager.ServerClientId));

        StartFrom(1, 2);
        // The server receives the packet and drops it, so nothing is relayed to client 2 and only
        // client 1 shows the overlay it applied locally.
        Assert.Equal(1, Deliver(0));
        Assert.Equal(0, Deliver(2));
        HostScene.Frames(1);
        Assert.True(Overlaid(1, 2));
        Assert.False(Overlaid(0, 2));
    }

    [Fact]
    public void Client_start_exit_and_stop_are_applied_by_the_server_and_relayed_to_the_other_client()
    {
        // Every peer shares this process's static API, so client 2 takes its relayed packets after the server is done.
        var handle = StartFrom(1, 1);
        // The server applies the client's start as soon as it delivers it.
        Assert.Equal(1, Deliver(0));
        Assert.True(Overlaid(0, 1));
        On(1);
        Assert.True(LCInteractionNetworkSync.TryBeginExitSynced(handle, out _));
        On(1);
        Assert.True(LCInteractionNetworkSync.TryStopSynced(handle, InteractionAnimationStopReason.Requested));
        // The exit and stop reach the server as two packets and end its overlay; client 1 had
        // already ended its own and gets nothing back.
        Assert.Equal(2, Deliver(0));
        Assert.False(Overlaid(0, 1));
        Assert.False(Overlaid(1, 1));
        Assert.Equal(0, Deliver(1));

        On(2);
        // Delivering a single packet applies the relayed start before the exit and stop, showing
        // that client 2 receives all three in order.
        Assert.Equal(1, managers[2].DeliverPending(1));
        Assert.True(Overlaid(2, 1));
        Assert.Equal(2, Deliver(2));
        Assert.False(Overlaid(2, 1));
    }

    [Fact]
    public void Server_start_goes_to_every_client_but_not_back_to_itself()
    {
        StartFrom(0, 0);
        // The server applies its own start directly and receives no copy, while each client gets
        // one packet.
        Assert.Equal(0, Deliver(0));
        Assert.Equal(1, Deliver(1));
        Assert.Equal(1, Deliver(2));
        Assert.True(Overlaid(1, 0) && Overlaid(2, 0));
    }
}
