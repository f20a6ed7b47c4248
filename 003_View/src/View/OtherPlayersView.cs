using System.Collections.Generic;
using System.Linq;
using Godot;
using Torteza.Game;

namespace Torteza.View;

/// <summary>
/// Visible other players: one PlayerView per online player other than the local one, kept in sync with
/// the player roster.
/// </summary>
public partial class OtherPlayersView : Node3D
{
    private readonly Dictionary<int, PlayerView> _views = [];
    private SimulationHost _host;

    /// <summary>How many other players' bodies are up right now.</summary>
    public int Count => _views.Count;

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
    }

    public override void _Process(double delta)
    {
        var world = _host.World;
        // Rebuilt every frame from the roster, so it drops the local player and anyone offline.
        var online = world.Players.Where(p => p.Online && p.Id != _host.LocalPlayerId).Select(p => p.Id).ToHashSet();

        // Roster changes → spawn new bodies, retire offline ones.
        foreach (var id in _views.Keys.Where(id => !online.Contains(id)).ToList())
        {
            // Keys were copied with ToList first, because removing from a dictionary while
            // enumerating it throws.
            _views[id].QueueFree();
            _views.Remove(id);
        }

        // Enumerates the online set, not _views, so adding to _views here is allowed.
        foreach (var id in online.Where(id => !_views.ContainsKey(id)))
        {
            var view = new PlayerView { Name = $"Player_{id}" };
            // Init runs before AddChild so the host and id are set before the view enters the
            // tree.
            view.Init(_host, id);
            AddChild(view);
            _views[id] = view;
        }
    }
}
