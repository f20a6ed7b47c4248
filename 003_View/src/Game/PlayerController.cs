/*
 * Each frame, this reads the movement keys, turns them into a direction relative to the camera on
 * the ground plane, and rounds that direction to a fixed grid. It then submits a move command to
 * the simulation host only when the command differs from the last one sent. While the host is
 * paused or blocks input, the keys are ignored, which yields a stop command.
 */
using Torteza.Sim.Core;
using Torteza.View;
using Godot;

namespace Torteza.Game;

public partial class PlayerController : Node
{
    private SimulationHost _host = null!;
    private IsoCameraRig _camera = null!;
    /// <summary>
    /// Starts as the idle command, so nothing is submitted until input first produces a different
    /// one.
    /// </summary>
    private MoveCommand _sent = new(0, 0, false);

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _camera = GetNode<IsoCameraRig>("%IsoCameraRig");
    }

    public override void _Process(double delta)
    {
        const double snap = 64.0;
        var input = Vector2.Zero;
        var sprint = false;
        if (!_host.Paused && !_host.InputBlocked)
        {
            sprint = Input.IsActionPressed("sprint");
            if (Input.IsActionPressed("move_up")) input.Y -= 1;
            if (Input.IsActionPressed("move_down")) input.Y += 1;
            if (Input.IsActionPressed("move_left")) input.X -= 1;
            if (Input.IsActionPressed("move_right")) input.X += 1;
        }

        var dir = Vector3.Zero;
        if (input != Vector2.Zero)
        {
            // Camera-relative.
            var (right, fwd) = _camera.GroundAxes();
            // Normalizing gives diagonal key pairs length 1 rather than about 1.41, so diagonals
            // are not faster.
            dir = (right * input.X + fwd * input.Y).Normalized();
        }

        // Rounding to steps of 1/64 (e.g. 0.7071 × 64 = 45.25 → 45 → 0.703125) stops tiny camera
        // changes from counting as a new command every frame.
        var cmd = new MoveCommand(
            Mathf.Round(dir.X * snap) / snap, Mathf.Round(dir.Z * snap) / snap,
            sprint && input != Vector2.Zero);
        if (cmd == _sent) return;
        _sent = cmd;
        _host.Submit(cmd);
    }
}
