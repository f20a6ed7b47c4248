using System;
using Torteza.Net;
using Torteza.Sim.Core;
using Godot;

namespace Torteza.Game;

/// <summary>
/// Sim loop dentro do Godot, agora também servidor/cliente de multiplayer.
///
/// Boot: cria o mundo pelo GameSession; o LockstepServer/Client vem da sessão — de 1 jogador ou
/// multiplayer é o mesmo caminho.
///
/// Loop: Godot tem o próprio timing, então o clock aqui fica em modo "me dê os ticks desse
/// frame" — _Process roda quantos ticks o delta acumulado pedir.
/// - Offline: Submit → World.Submit direto; cada tick roda World.Step().
/// - Cliente: Submit → rede; o cliente consome os ticks do buffer, mirando em buffer − 2.
/// - Host: Submit → LockstepServer.SubmitLocal; aqui no _Process ele faz Poll e Step.
/// </summary>
public partial class SimulationHost : Node
{
    /// <summary>Intervalo do autosave em segundos; 0 desliga.</summary>
    [Export] public double AutosaveSeconds = 300;

    private readonly SimClock _clock = new();
    private const int ClientBufferTarget = 2;
    private double _sinceSave;

    public World World { get; private set; } = null!;
    public int LocalPlayerId { get; private set; } = PlayerState.HostId;
    public PlayerState Me => World.PlayerById(LocalPlayerId) ?? World.Host;

    /// <summary>Sessão atual (mesma do boot), pra checar estado offline vs multiplayer.</summary>
    private static LockstepServer? Server => GameSession.Instance.Server;
    private static LockstepClient? Client => GameSession.Instance.Client;

    public bool IsClient => Client != null;
    public bool IsHosting => Server != null;
    public bool IsOnline => IsClient || IsHosting;

    /// <summary>O evento é global (jogador 0) ou do jogador local?</summary>
    public bool IsMine(SimEvent e) => e.PlayerId == PlayerState.SystemId || e.PlayerId == LocalPlayerId;

    /// <summary>Eventos da sim (recurso conquistado, vitória/derrota) no tick em que ocorrem.</summary>
    public event Action<SimEvent>? EventRaised;

    /// <summary>Pausa do menu de pausa. Em multiplayer o jogo nunca pausa (sim compartilhada).</summary>
    public bool Paused { get; set; }

    /// <summary>Trava de clicks da UI.</summary>
    public bool InputBlocked { get; set; }

    public float Alpha => (float)_clock.Alpha;

    public double Speed
    {
        get => _clock.Speed;
        set => _clock.Speed = value;
    }

    public override void _Ready()
    {
        World = GameSession.Instance.CreateWorld();
        LocalPlayerId = GameSession.Instance.LocalPlayerId;

        GD.Print($"[Torteza] Mundo pronto: seed {World.Seed}, spawn {World.Map.Spawn}, " +
                 $"jogador {LocalPlayerId}{(IsClient ? " (cliente)" : "")}. Sim a {SimClock.TicksPerSecond} TPS.");
    }

    /// <summary>Submit é a única saída da UI pro estado do jogo.</summary>
    public void Submit(Command command)
    {
        // A client takes precedence over a server, and a server over the offline path.
        if (Client is { } client) client.Send(command);
        else if (Server is { } server) server.SubmitLocal(command, LocalPlayerId);
        else World.Submit(command, LocalPlayerId);
    }

    public override void _Process(double delta)
    {
        // An offline pause returns before the clock accumulates, so paused time is never caught up
        // afterwards and the autosave timer stops too. Online, the shared sim keeps running no
        // matter what Paused says.
        if (Paused && !IsOnline) return;

        var target = _clock.Accumulate(delta);

        if (Client is { } c)
        {
            c.Poll();
            // When a reconnect snapshot has swapped the client's world, this frame steps nothing
            // and skips events and autosave.
            if (!ReferenceEquals(c.World, World)) return;   // snapshot de reconexão acabou de acontecer
            // Colchão de ticks sobre o buffer alvo: segurar 2 ticks no buffer absorve o jitter de
            // chegada. Teto de 30 ticks/frame.
            target += Math.Max(0, c.Buffered - ClientBufferTarget - target);
            // StepOne returning false stops the loop early once the buffer runs dry.
            for (var i = 0; i < Math.Min(target, 30); i++)
                if (!c.StepOne()) break;
        }
        else if (Server is { } s)
        {
            s.Poll();
            for (var i = 0; i < target; i++) s.Step();
        }
        else
        {
            for (var i = 0; i < target; i++) World.Step();
        }

        foreach (var evt in World.DrainEvents()) EventRaised?.Invoke(evt);

        _sinceSave += delta;
        if (AutosaveSeconds > 0 && _sinceSave >= AutosaveSeconds) Save();
    }

    /// <summary>Salva o jogo (slot atual). O cliente nunca escreve no disco.</summary>
    public void Save()
    {
        // The timer resets before the client check, so a client does not retry the save every
        // frame once the interval has passed.
        _sinceSave = 0;
        if (IsClient) return;
        GameSession.Instance.Save(World);
    }

    public override void _Notification(int what)
    {
        // World is checked because a close request can arrive before _Ready has created it.
        if (what == NotificationWMCloseRequest && World != null) Save();
    }
}
