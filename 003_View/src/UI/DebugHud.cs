/*
 * Shows a debug label whose visibility follows the shared GameSettings.ShowDebug flag, and while
 * visible rebuilds its text every frame from the simulation world, the player's tile and the
 * current session.
 */
using Godot;

using Torteza.Sim.WorldGen;

using Torteza.Game;
using Torteza.View;

namespace Torteza.UI;

/// <summary>Painel de depuração (F3): mundo, posição, tipo de terreno, tick e FPS.</summary>
public partial class DebugHud : Label
{
    private SimulationHost _host = null!;

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        Visible = GameSettings.ShowDebug;
        GameSettings.Changed += OnSettingsChanged;
    }

    public override void _ExitTree()
    {
        // Unsubscribing from the static event on exit stops it from calling into this node after
        // it leaves the tree.
        GameSettings.Changed -= OnSettingsChanged;
    }

    private void OnSettingsChanged() => Visible = GameSettings.ShowDebug;

    public override void _UnhandledInput(InputEvent @event)
    {
        // Echo repeats are ignored, so holding the key toggles only once.
        if (@event is not InputEventKey key || key.Echo || !@event.IsActionPressed("toggle_debug"))
            return;
        // Writes the flipped state to the shared setting rather than to Visible directly, then
        // commits it.
        GameSettings.ShowDebug = !Visible;
        GameSettings.Commit();
    }

    public override void _Process(double delta)
    {
        // Returning early while hidden skips the tile lookup and text formatting on every frame.
        if (!Visible) return;
        var world = _host.World;
        var session = GameSession.Instance;
        var tile = world.Map.GetTile(_host.Me.Body.Tile);
        // The "0" format rounds the tick-derived seconds to a whole number.
        Text = $"{session.CurrentName}  ·  seed {session.CurrentSeedText}\n" +
               $"posição {_host.Me.Body.Tile}  ·  {TerrainPalette.Name(tile.Biome)} ({tile.Terrain})\n" +
               $"tick {world.Tick}  ({Torteza.Sim.Core.SimClock.TicksToSeconds(world.Tick):0} s)  ·  FPS {Engine.GetFramesPerSecond()}\n" +
               $"WASD andar · Shift correr · roda zoom · Q/E girar câmera · Esc menu · F3 painel";
    }
}
