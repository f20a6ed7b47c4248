/*
 * Drives the ghost controller by hand: the ghost is hidden until the first _Process, then shown at
 * the origin. After that, a placement must make its tile unbuildable, and one-frame rotate and
 * belt-lane actions are checked against the ghost mesh and build profile.
 */
namespace Torteza.View.Tests;

using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Godot;
using Microsoft.VisualStudio.TestTools.UnitTesting;

[TestClass]
public class GhostControllerTest
{
    [TestMethod]
    public void ShowsValidityAndConsumesActions()
    {
        var host = new SimulationHost();
        var ctrl = new GhostController();
        ctrl.AddChild(host);
        ctrl._Ready();
        var ghost = ctrl.GetNode<MeshInstance3D>("Ghost");
        Assert.IsFalse(ghost.Visible);

        ctrl._Process(0.1);
        Assert.AreEqual(Vector3.Zero, ghost.Position);
        Assert.IsTrue(ghost.Visible);
        Assert.IsTrue(host.World!.Grid.IsBuildable(0, 0));

        host.World.Buildings.Place("conveyor-frame", new GridPos(0, 0, 0), Direction.East, 0);
        ctrl._Process(0.1);
        Assert.IsFalse(host.World.Grid.IsBuildable(0, 0));

        // Each action is pressed for exactly one _Process call and released straight after.
        Input.ActionPress("rotate_cw");
        ctrl._Process(0.1);
        Input.ActionRelease("rotate_cw");
        var mesh = (BoxMesh)ghost.Mesh;
        Assert.AreEqual(1f, mesh.Size.Y);

        Input.ActionPress("belt_lane");
        ctrl._Process(0.1);
        Input.ActionRelease("belt_lane");
        Assert.IsFalse(host.BuildProfile.BeltLane);
    }
}
