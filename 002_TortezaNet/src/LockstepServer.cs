using Torteza.Sim.Core;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Torteza.Net;

/// <summary>
/// The authority for one world. It owns the tick loop: each Step drains the
/// inbox into the next tick, advances, and broadcasts.
/// </summary>
public sealed class LockstepServer : INetEventListener, IDisposable
{
    public const int MaxPlayers = 16;
    private const int HashHistorySeconds = 60;

    private readonly NetManager _net;
    private readonly string _dataHash;
    private readonly Dictionary<int, Session> _sessions = new();
    private readonly List<(int PlayerId, Command Command)> _inbox = new();
    /// <summary>
    /// Keyed by tick, holding only HashInterval boundaries, so client reports can be checked
    /// against this server's state at the same tick.
    /// </summary>
    private readonly Dictionary<long, ulong> _hashes = new(); // HashInterval boundaries
    private readonly NetDataWriter _writer = new();

    public World World { get; }
    public int Port => _net.LocalPort;
    public bool IsRunning => _net.IsRunning;
    public int ClientCount => _sessions.Values.Count(s => s.Welcomed && !s.Gone);
    /// <summary>True when nothing is queued and nobody is connected or joining.</summary>
    public bool Idle => _inbox.Count == 0 && !_sessions.Values.Any(s => (s.Welcomed || s.JoinPending) && !s.Gone);
    /// <summary>How many times a client was sent the whole world again.</summary>
    public int Resyncs { get; private set; }
    public IEnumerable<(string Name, int Ping)> Clients =>
        _sessions.Values.Where(s => s.Welcomed && !s.Gone)
            .Select(s => (s.Name, s.Peer.Ping));

    public event Action<string>? Log;

    public LockstepServer(World world, string dataHash)
    {
        World = world;
        _dataHash = dataHash;
        _net = new NetManager(this) { AutoRecycle = true, DisconnectTimeout = 15000 };
    }

    public bool Start(int port) => _net.Start(port);
    public void Stop() => _net.Stop();
    public void Dispose() => _net.Stop();

    // --- main thread ---

    public void Poll() => _net.PollEvents();

    /// <summary>The host machine's player acts through the same inbox.</summary>
    public void SubmitLocal(Command command, int playerId) => _inbox.Add((playerId, command));

    public void SubmitSystem(Command command) => _inbox.Add((PlayerState.SystemId, command));

    /// <summary>
    /// One drain of the network and one world step, broadcast to every
    /// connected client as a frame.
    /// </summary>
    public void Step()
    {
        _net.PollEvents();
        // The inbox is snapshot and cleared before stepping. Commands added during this Step, such
        // as a LeaveCommand for a dropped joiner, therefore land in the next tick.
        var batch = _inbox.ToArray();
        _inbox.Clear();
        // Starts a new per-session command budget, counted by OnNetworkReceive until the next
        // Step.
        foreach (var s in _sessions.Values) s.CommandsThisTick = 0;
        foreach (var (pid, c) in batch) World.Submit(c, pid);
        World.Step();
        // One frame every tick, empty or not: a quiet tick still has to be stepped.
        _writer.Reset();
        _writer.Put((byte)Msg.Frame);
        // The frame carries the tick reached after stepping. Each client checks that its own step
        // lands on the same number.
        _writer.Put(World.Tick);
        _writer.Put(batch.Length);
        foreach (var (playerId, c) in batch)
        {
            _writer.Put(playerId);
            CommandCodec.Write(_writer, c);
        }
        // Only welcomed sessions get frames. A joiner gets this tick inside its Welcome snapshot,
        // sent below, so it does not need the frame too.
        foreach (var s in _sessions.Values)
            if (s.Welcomed && !s.Gone) s.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
        // A login that arrived this tick gets its seat now and the world it is
        // joining.
        foreach (var s in _sessions.Values.Where(s => s.JoinPending).ToList())
        {
            s.JoinPending = false;
            // The JoinCommand was applied in this Step, so the key now resolves to a seat. If it
            // does not, the session falls back to SystemId.
            s.PlayerId = World.PlayerByKey(s.Key)?.Id ?? PlayerState.SystemId;
            if (s.Gone)
            {
                // A joiner who left mid-join still got a seat in this tick, so a leave is queued
                // for the next one.
                if (s.PlayerId != PlayerState.SystemId) SubmitSystem(new LeaveCommand(s.PlayerId));
                _sessions.Remove(s.Peer.Id);
            }
            else
            {
                s.Welcomed = true;
                SendWelcome(s);
                Log?.Invoke($"{s.Name} entrou (jogador {s.PlayerId}, {s.Peer.Address}).");
            }
        }
        if (World.Tick % Protocol.HashInterval == 0)
        {
            _hashes[World.Tick] = StateHash.Of(World);
            // Drops the entry exactly one minute older, so about a minute of boundaries is kept
            // and older reports are ignored.
            _hashes.Remove(World.Tick - HashHistorySeconds * SimClock.TicksPerSecond); // keep a minute of history
        }
    }

    private void SendWelcome(Session s)
    {
        _writer.Reset();
        _writer.Put((byte)Msg.Welcome);
        _writer.Put(s.PlayerId);
        _writer.Put(World.Tick);
        _writer.Put(Protocol.PackSnapshot(World.Capture()));
        s.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
    }

    private void Refuse(NetPeer peer, string reason)
    {
        var w = new NetDataWriter();
        w.Put(reason);
        Log?.Invoke($"Recusado {peer.Address}: {reason}");
        _net.DisconnectPeer(peer, w);
    }

    // --- INetEventListener ---

    public void OnConnectionRequest(ConnectionRequest request)
    {
        // Pending and not-yet-welcomed sessions count toward the 16-player limit too.
        if (_sessions.Count >= MaxPlayers) request.Reject();
        else request.AcceptIfKey(Protocol.ConnectionKey);
    }

    public void OnPeerConnected(NetPeer peer) => _sessions[peer.Id] = new Session(peer);

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (!_sessions.TryGetValue(peer.Id, out var s)) return;
        // Removing a pending session here would strand its JoinCommand. Step sees Gone and
        // finishes the leave instead.
        if (s.JoinPending) { s.Gone = true; return; } // Step finishes the leave into the same tick as the join
        _sessions.Remove(peer.Id);
        if (!s.Welcomed) return;
        SubmitSystem(new LeaveCommand(s.PlayerId));
        Log?.Invoke($"{s.Name} saiu ({info.Reason}).");
    }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        if (!_sessions.TryGetValue(peer.Id, out var s) || s.Gone || reader.AvailableBytes < 1) return;
        try
        {
            switch ((Msg)reader.GetByte())
            {
                case Msg.Hello:
                    // A second Hello on the same connection would join twice.
                    if (s.Welcomed || s.JoinPending) break;
                    OnHello(s, reader);
                    break;
                case Msg.Commands:
                    if (!s.Welcomed) break; // only the seat in the world submits
                    int count = reader.GetInt();
                    for (int i = 0; i < count; i++)
                    {
                        var command = CommandCodec.Read(reader, allowSystem: false);
                        // Every command is read even past the budget, so the reader stays aligned.
                        // Only non-null commands count, and the rest are dropped.
                        if (command != null && s.CommandsThisTick++ < Protocol.MaxCommandsPerTick)
                            _inbox.Add((s.PlayerId, command));
                    }
                    break;
                case Msg.Hash:
                    if (!s.Welcomed) break; // only the seat in the world reports a hash
                    long tick = reader.GetLong();
                    ulong theirs = reader.GetULong();
                    // Reports for ticks not held, whether too old or not reached yet, are ignored.
                    if (!_hashes.TryGetValue(tick, out ulong mine)) break;
                    // A mismatch resends the whole world at most once per 100 ticks per session.
                    if (mine != theirs && World.Tick - s.LastResyncTick > 100)
                    {
                        s.LastResyncTick = World.Tick;
                        Resyncs++;
                        Log?.Invoke($"{s.Name} dessincronizou no tick {tick}: mandando o mundo de novo.");
                        SendWelcome(s);
                    }
                    break;
            }
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            Refuse(peer, "Mensagem inválida.");
        }
    }

    private void OnHello(Session s, NetDataReader reader)
    {
        int version = reader.GetInt();
        string hash = reader.GetString();
        string key = reader.GetString();
        string name = Protocol.CleanName(reader.GetString());
        if (version != Protocol.Version)
            Refuse(s.Peer, version < Protocol.Version
                ? "Seu jogo está desatualizado: abra o jogo de novo para atualizar (ou baixe em game-downloads.example)."
                : "O servidor está desatualizado.");
        else if (hash != _dataHash)
            Refuse(s.Peer, "Versão do jogo diferente da do servidor: abra o jogo de novo para atualizar (ou baixe em game-downloads.example).");
        else if (key.Length is < 8 or > 64)
            Refuse(s.Peer, "Perfil inválido.");
        else if (_sessions.Values.Any(o => o != s && o.Key == key && !o.Gone) || World.PlayerByKey(key) is { Online: true })
            Refuse(s.Peer, "Este perfil já está no mundo.");
        else
        {
            s.Key = key;
            s.Name = name;
            s.JoinPending = true;
            // The seat is made by a system command inside a tick, so every peer creates it at the
            // same point.
            SubmitSystem(new JoinCommand(key, name));
        }
    }

    public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        => Log?.Invoke($"Erro de rede {endPoint}: {socketError}");

    public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
    public void OnMessageDelivered(NetPeer peer, object? userData) { }
    public void OnNtpResponse(NtpPacket packet) { }
    public void OnPeerAddressChanged(NetPeer peer, System.Net.IPEndPoint previousAddress) { }

    private sealed class Session
    {
        public NetPeer Peer { get; }
        public string Key = "";
        public string Name = "";
        public int PlayerId;
        public bool JoinPending; // waiting for this tick to settle before the seat is assigned
        public bool Welcomed;
        public bool Gone; // disconnected while still waiting; Step finishes it
        public int CommandsThisTick;
        /// <summary>
        /// Starts far in the past, so the first mismatch always resends at once.
        /// </summary>
        public long LastResyncTick = -1000000L; // the full world goes out at most once per 100 ticks
        public Session(NetPeer peer) { Peer = peer; }
    }
}
