using Torteza.Sim.Core;
using Torteza.Sim.Data;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Torteza.Net;

/// <summary>
/// Client side of the lockstep protocol. Pure: no game view, no threads, no
/// Godot. The game's _Process drives it: Poll, then StepOne for every frame
/// the local tick has fallen behind, then Send for what the player asked.
/// Frames arrive from the server in order and are stepped in that order, so
/// every machine runs the same batches.
/// </summary>
public sealed class LockstepClient : INetEventListener, IDisposable
{
    public enum ClientState { Connecting, Joining, Playing, Closed }

    private readonly NetManager _net;
    private readonly GameData _data;
    private readonly string _dataHash;
    private readonly string _key;
    private readonly string _name;
    private NetPeer? _server;
    // Frames received from the server, oldest first.
    private readonly Queue<(long Tick, (int, Command)[] Commands)> _frames = new();
    private readonly NetDataWriter _writer = new();

    public ClientState State { get; private set; } = ClientState.Closed;
    public string? CloseReason { get; private set; }
    public World? World { get; private set; }
    public int PlayerId { get; private set; }
    /// <summary>Frames still waiting.</summary>
    public int Buffered => _frames.Count;
    public int Ping => _server?.Ping ?? 0;
    public int Welcomes { get; private set; }

    /// <summary>Raised when a Welcome replaces the world.</summary>
    public event Action? WorldReplaced;
    public event Action? Closed;

    public LockstepClient(GameData data, string dataHash, string key, string name)
    {
        _data = data;
        _dataHash = dataHash;
        _key = key;
        _name = Protocol.CleanName(name);
        // A 15000 ms silence from the server drops the connection.
        _net = new NetManager(this) { AutoRecycle = true, DisconnectTimeout = 15000 };
    }

    /// <summary>address: "host" or "host:port"; IPv6 goes as "[::1]:24680".</summary>
    public void Connect(string address)
    {
        var (host, port) = ParseAddress(address);
        _net.Start();
        State = ClientState.Connecting;
        CloseReason = null;
        _server = _net.Connect(host, port, Protocol.ConnectionKey);
        if (_server == null) Close("Endereço inválido.");
    }

    /// <summary>Reads a host with an optional ":port", or an IPv6 literal with an optional "]:port". No port keeps the game's default.</summary>
    public static (string Host, int Port) ParseAddress(string address)
    {
        address = address.Trim();
        int port = Protocol.DefaultPort;
        if (address.StartsWith('['))
        {
            int close = address.IndexOf(']');
            // Without a closing bracket, the brackets are stripped and the default port is kept.
            string host = close > 0 ? address[1..close] : address.Trim('[', ']');
            if (close > 0 && close + 2 < address.Length && address[close + 1] == ':'
                && int.TryParse(address[(close + 2)..], out int p)) port = p;
            return (host, port);
        }
        int colon = address.LastIndexOf(':');
        // Only a single colon counts as a port. A bare IPv6 address without brackets is passed
        // whole with the default port.
        if (colon > 0 && address.IndexOf(':') == colon && int.TryParse(address[(colon + 1)..], out int given))
            return (address[..colon], given);
        return (address, port);
    }

    /// <summary>Call every frame while connected.</summary>
    public void Poll() => _net.PollEvents();

    public void Disconnect()
    {
        _net.Stop();
        Close(null);
    }

    public void Dispose() => _net.Stop();

    public void Send(Command command)
    {
        // Commands are dropped silently before the Welcome, after closing, or when they are not
        // player commands.
        if (State != ClientState.Playing || _server == null || !CommandCodec.IsPlayerCommand(command)) return;
        _writer.Reset();
        _writer.Put((byte)Msg.Commands);
        // The message carries a count, and this always sends one command.
        _writer.Put(1);
        CommandCodec.Write(_writer, command);
        _server.Send(_writer, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Steps the next frame if one is here; false while it waits for the
    /// network, or when that frame put the world out of step and it left.
    /// </summary>
    public bool StepOne()
    {
        // Returns false before the first Welcome, or when no frame is queued yet.
        if (World == null || !_frames.TryDequeue(out var frame)) return false;
        foreach (var (playerId, command) in frame.Commands) World.Submit(command, playerId);
        World.Step();
        // The server stamps each frame with the tick it reached. Landing on any other tick means
        // this world has drifted, and it leaves rather than run on.
        if (World.Tick != frame.Tick)
        {
            CloseReason = $"Frame {frame.Tick} chegou no tick {World.Tick}.";
            // CloseReason is already set, and Close only fills it when it is empty, so this
            // message is what the player sees.
            Disconnect();
            return false;
        }
        // Only ticks on the HashInterval boundary are reported, matching the ticks the server
        // keeps hashes for.
        if (World.Tick % Protocol.HashInterval == 0 && _server != null)
        {
            _writer.Reset();
            _writer.Put((byte)Msg.Hash);
            _writer.Put(World.Tick);
            _writer.Put(StateHash.Of(World));
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
        }
        return true;
    }

    private void Close(string? reason)
    {
        // Once closed with a reason, later calls do nothing. A close without a reason can still be
        // followed by one that sets it, firing Closed again.
        if (State == ClientState.Closed && CloseReason != null) return;
        State = ClientState.Closed;
        CloseReason ??= reason;
        Closed?.Invoke();
    }

    // --- INetEventListener ---

    public void OnPeerConnected(NetPeer peer)
    {
        State = ClientState.Joining;
        var w = new NetDataWriter();
        w.Put((byte)Msg.Hello);
        w.Put(Protocol.Version);
        w.Put(_dataHash);
        w.Put(_key);
        w.Put(_name);
        peer.Send(w, DeliveryMethod.ReliableOrdered);
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        string? reason = null;
        var reader = info.AdditionalData;
        if (reader != null && reader.AvailableBytes > 0)
        {
            // A reason that fails to read is replaced with a generic refusal.
            try { reason = reader.GetString(); } catch (ArgumentException) { reason = "Recusado pelo servidor."; }
        }
        reason ??= info.Reason switch
        {
            DisconnectReason.ConnectionFailed => "Não foi possível conectar (servidor desligado, porta fechada ou endereço errado).",
            DisconnectReason.Timeout => "O servidor parou de responder.",
            DisconnectReason.ConnectionRejected => "O servidor recusou a conexão (cheio?).",
            DisconnectReason.RemoteConnectionClose => "O servidor fechou o mundo.",
            _ => $"Desconectado ({info.Reason}).",
        };
        Close(reason);
    }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        if (reader.AvailableBytes < 1) return;
        switch ((Msg)reader.GetByte())
        {
            case Msg.Welcome:
                PlayerId = reader.GetInt();
                // The tick is read only to move past it.
                reader.GetLong(); // the world's tick
                World = World.Restore(_data, Protocol.UnpackSnapshot(reader.GetRemainingBytes()));
                // Clears whatever events the new world has pending before any frame steps it.
                World.DrainEvents();
                // Queued frames were meant for the world just replaced, and stepping them here
                // would put the new one out of step.
                _frames.Clear();
                Welcomes++;
                State = ClientState.Playing;
                WorldReplaced?.Invoke();
                break;
            case Msg.Frame:
            {
                // Frames that arrive before the first Welcome have no world to apply to and are
                // dropped.
                if (World == null) break;
                long tick = reader.GetLong();
                int count = reader.GetInt();
                var commands = new (int, Command)[count];
                for (int i = 0; i < count; i++)
                {
                    int pid = reader.GetInt();
                    var command = CommandCodec.Read(reader, allowSystem: true);
                    if (command == null)
                    {
                        // An unknown command means the versions differ; leave rather than drift.
                        CloseReason = "Comando desconhecido do servidor (versões diferentes do jogo).";
                        Disconnect();
                        return;
                    }
                    commands[i] = (pid, command);
                }
                _frames.Enqueue((tick, commands));
                break;
            }
        }
    }

    /// <summary>
    /// The client never accepts incoming connections.
    /// </summary>
    public void OnConnectionRequest(ConnectionRequest request) => request.Reject();
    public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError) { }
    public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
    public void OnMessageDelivered(NetPeer peer, object? userData) { }
    public void OnNtpResponse(NtpPacket packet) { }
    public void OnPeerAddressChanged(NetPeer peer, System.Net.IPEndPoint previousAddress) { }
}
