/*
 * Runs a LockstepServer and a LockstepClient in one process over loopback, pumping both loops by
 * hand: the server steps or only polls, and the client polls and applies every frame it has. The
 * tests follow a client from connecting to Playing, through a move, a forced desync and a
 * disconnect. They also check the refusals for other data and for a key already online, and
 * exercise CommandCodec and the parsing of addresses and names.
 */
using System.Diagnostics;
using LiteNetLib.Utils;
using Torteza.Net;
using Torteza.Sim.Core;
using static Torteza.Tests.Play;

namespace Torteza.Tests;

/// <summary>Hosting and joining over loopback, the way GameSession does it.</summary>
public class NetTests
{
    /// <summary>
    /// Both ends hash the same shipped texts, so a client built with this value matches the host.
    /// </summary>
    static readonly string DataHash = Protocol.DataHash(Shipped.Texts());

    /// <summary>A host world with its player on a profile key, served on a free loopback port.</summary>
    static LockstepServer Host()
    {
        var world = NewWorld();
        world.Join("host-profile", "Ana");
        var server = new LockstepServer(world, DataHash);
        Assert.True(server.Start(0));
        return server;
    }

    /// <summary>Runs the host's and the client's loops until the condition holds; bounded in rounds and time. Without step the host only listens.</summary>
    static bool Pump(LockstepServer server, LockstepClient client, Func<bool> until, int rounds = 400, bool step = true)
    {
        var clock = Stopwatch.StartNew();
        // Stops at the round limit or after ten seconds, whichever comes first, then checks the
        // condition one last time.
        for (var i = 0; i < rounds && clock.Elapsed < TimeSpan.FromSeconds(10); i++)
        {
            if (until()) return true;
            if (step) server.Step();
            else server.Poll();
            client.Poll();
            // Loops while StepOne reports a frame applied, so the client catches up on everything
            // received this round.
            while (client.StepOne()) { }
            Thread.Sleep(5);
        }
        return until();
    }

    static LockstepClient Connect(LockstepServer server, string hash, string key)
    {
        var client = new LockstepClient(Shipped.Data, hash, key, "Bia");
        client.Connect($"127.0.0.1:{server.Port}");
        return client;
    }

    [Fact]
    public void ClientJoinsMovesStaysInStepAndLeaves()
    {
        using var server = Host();
        using var client = Connect(server, DataHash, "bia-profile");
        Assert.True(Pump(server, client, () => client.State == LockstepClient.ClientState.Playing));
        // The host's own player holds HostId, so a joining client gets a different id.
        Assert.NotEqual(PlayerState.HostId, client.PlayerId);
        var mine = server.World.PlayerById(client.PlayerId);
        Assert.Equal(("bia-profile", true), (mine.Key, mine.Online));

        var startX = mine.Body.X;
        client.Send(new MoveCommand(-1, 0, false));
        // Moves toward -X until the server's copy of the body has gone more than one tile.
        Assert.True(Pump(server, client, () => mine.Body.X < startX - 1));
        client.Send(new MoveCommand(0, 0, false));
        Pump(server, client, () => false, 20);
        // The client stops moving, then the server only listens so no new ticks appear while the
        // client reaches the same tick. Only then are the state hashes comparable.
        Assert.True(Pump(server, client, () => client.World!.Tick == server.World.Tick, step: false));
        Assert.Equal(StateHash.Of(server.World), StateHash.Of(client.World!));
        Assert.Equal(mine.Body.X, client.World!.PlayerById(client.PlayerId).Body.X);

        client.Disconnect();
        Assert.True(Pump(server, client, () => !mine.Online));
        Assert.Equal(0, server.ClientCount);
    }

    [Fact]
    public void AClientOutOfStepLeavesWithTheReason()
    {
        using var server = Host();
        using var client = Connect(server, DataHash, "bia-profile");
        Assert.True(Pump(server, client, () => client.State == LockstepClient.ClientState.Playing));
        // Stepping the client's world by hand puts it one tick ahead, so the server's next frame
        // no longer fits. The client closes with a reason starting "Frame ", and the server drops
        // it.
        client.World!.Step(); // a tick ahead of the server's frames
        Assert.True(Pump(server, client, () => client.State == LockstepClient.ClientState.Closed));
        Assert.StartsWith("Frame ", client.CloseReason);
        Assert.True(Pump(server, client, () => server.ClientCount == 0));
    }

    [Fact]
    public void OtherDataAndAKeyAlreadyOnlineAreRefused()
    {
        using var server = Host();
        // Hashing four empty arrays gives a different data hash, which is refused with the version
        // message.
        using var stale = Connect(server, Protocol.DataHash("[]", "[]", "[]", "[]"), "bia-profile");
        Assert.True(Pump(server, stale, () => stale.State == LockstepClient.ClientState.Closed));
        Assert.StartsWith("Versão do jogo diferente da do servidor", stale.CloseReason);

        // host-profile is already online as the host's own player, so this key is refused and no
        // player is added.
        using var twin = Connect(server, DataHash, "host-profile");
        Assert.True(Pump(server, twin, () => twin.State == LockstepClient.ClientState.Closed));
        Assert.Equal("Este perfil já está no mundo.", twin.CloseReason);
        Assert.Single(server.World.Players);
    }

    [Fact]
    public void CodecRoundTripsPlayerCommandsAndDropsTheRest()
    {
        var w = new NetDataWriter();
        CommandCodec.Write(w, new PlaceCommand("saw", new GridPos(3, -4), Direction.East));
        CommandCodec.Write(w, new JoinCommand("someone-key", "Eve"));
        w.Put("NoSuchCommand");
        w.Put("{}");
        var r = new NetDataReader(w);
        Assert.Equal(new PlaceCommand("saw", new GridPos(3, -4), Direction.East), CommandCodec.Read(r, allowSystem: false));
        // JoinCommand is a system command, so a reader with allowSystem false returns null for it.
        Assert.Null(CommandCodec.Read(r, allowSystem: false));
        // The unknown name written by hand is dropped even when system commands are allowed.
        Assert.Null(CommandCodec.Read(r, allowSystem: true));
        Assert.False(CommandCodec.IsPlayerCommand(new LeaveCommand(2)));
    }

    [Fact]
    public void AddressesAndNamesAreReadAsTheMenuTypesThem()
    {
        Assert.Equal(("127.0.0.1", Protocol.DefaultPort), LockstepClient.ParseAddress(" 127.0.0.1 "));
        Assert.Equal(("127.0.0.1", 24699), LockstepClient.ParseAddress("127.0.0.1:24699"));
        Assert.Equal(("::1", 24699), LockstepClient.ParseAddress("[::1]:24699"));
        // A bare IPv6 address keeps its colons and takes the default port; giving a port needs the
        // bracket form.
        Assert.Equal(("::1", Protocol.DefaultPort), LockstepClient.ParseAddress("::1"));
        Assert.Equal("Bia", Protocol.CleanName("  B\nia "));
        Assert.Equal("Lenhador", Protocol.CleanName(" \t "));
        // CleanName trims, drops the newline, falls back to Lenhador when nothing is left, and
        // cuts long names to MaxNameLength.
        Assert.Equal(Protocol.MaxNameLength, Protocol.CleanName(new string('x', 40)).Length);
    }
}
