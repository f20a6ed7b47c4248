using System;
using System.Collections.Generic;
using System.Linq;
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Kinetics;
using Torteza.Sim.Machines;
using Torteza.Sim.WorldGen;
using Torteza.View;
using Godot;

namespace Torteza.Audio
{
    /// <summary>
    /// The positional layer. An ear follows the camera; day and night ambience follow the biome
    /// under it, water sounds when it's near, and up to six working machines nearest the ear get a
    /// looping voice each. Simulation events and the player's animation beats play one-shots.
    /// Which machines count as running is decided by <see cref="IsWorking"/>.
    /// </summary>
    public partial class WorldAudio : Node3D
    {
        private const int MachineSlots = 6;
        private const float MachineRadius = 14f;
        private const int WaterRadius = 6;    // tiles

        private SimulationHost _host;
        private AudioListener3D _listener;
        private readonly List<(LoopLayer Layer, int? BuildingId)> _machines = new();
        private LoopLayer _day, _night, _water;

        // Refreshed on a timer, not every frame.
        private bool _showcase;
        private double _scan;
        private Biome _biome = Biome.Plains;
        private float _waterNear;

        // Signals arrive mid-frame; act on them once.
        private bool _launched, _completed;

        private World World => _host.World;
        private static GameAudio Audio => GameAudio.Instance;

        public override void _Ready()
        {
            _host = GetNode<SimulationHost>("%SimulationHost");
            // PlayerView.Beat is static, so it must be unsubscribed in _ExitTree. Otherwise the
            // event keeps this node reachable after it leaves the tree.
            _host.EventRaised += OnSimEvent;
            PlayerView.Beat += OnBeat;

            _showcase = GameSession.Instance?.IsShowcase ?? false;

            _listener = new AudioListener3D { Name = "Ear" };
            AddChild(_listener);
            // This ear replaces the camera as the listener for all positional sound.
            _listener.MakeCurrent();

            // Day and night are crossfaded against each other, so one of them is always audible.
            _day = new LoopLayer(this, GameAudio.AmbienceBus, false, "AmbDay") { FadeSpeed = .4f };
            _night = new LoopLayer(this, GameAudio.AmbienceBus, false, "AmbNight") { FadeSpeed = .4f };
            _water = new LoopLayer(this, GameAudio.AmbienceBus, false, "AmbWater") { FadeSpeed = .6f, BaseDb = -3 };
            _water.SetSound("amb_water");

            for (int i = 0; i < MachineSlots; i++)
                _machines.Add((new LoopLayer(this, GameAudio.SfxBus, true, $"Machine{i}")
                                   { FadeSpeed = 2.5f, BaseDb = -6 }, null));

            // In the showcase the menu music stays, since the day/night switching below is
            // skipped.
            Audio?.SetMusicContext(_showcase ? MusicContext.Menu : MusicContext.Day);
        }

        public override void _ExitTree()
        {
            _host.EventRaised -= OnSimEvent;
            PlayerView.Beat -= OnBeat;
        }

        public override void _Process(double delta)
        {
            float dt = (float)delta;
            PlaceEar();

            // _scan starts at zero, so the first frame scans at once. After that the scan repeats
            // every quarter second.
            _scan -= delta;
            if (_scan <= 0)
            {
                _scan = .25;
                ScanSurroundings();
                AssignMachines();
            }

            // ---- ambience: the two clocks, plus water whenever it's near ----
            var night = DayCycle.Night;
            _day.SetSound(SoundBank.FirstExisting($"amb_day_{_biome.ToString().ToLowerInvariant()}", "amb_day"));
            _night.SetSound(SoundBank.FirstExisting($"amb_night_{_biome.ToString().ToLowerInvariant()}", "amb_night"));
            // The two targets always sum to 1, so the crossfade keeps overall ambience level.
            _day.Target = 1f - night;
            _night.Target = night;
            _water.Target = _waterNear;

            _day.Update(dt); _night.Update(dt); _water.Update(dt);
            foreach (var m in _machines) m.Layer.Update(dt);

            // ---- adaptive music: night music once it's mostly dark, day music once it's mostly light ----
            if (!_showcase)
            {
                // Between 0.4 and 0.6 the current context is kept. This band stops the music from
                // flipping back and forth around dusk and dawn.
                if (night > .6f) Audio?.SetMusicContext(MusicContext.Night);
                else if (night < .4f) Audio?.SetMusicContext(MusicContext.Day);
            }

            // The flags are set by OnSimEvent. If both arrive in the same frame, only the launch
            // stinger plays, then both flags are cleared.
            if (_launched) Audio?.PlayStinger("music_launch");
            else if (_completed) Audio?.Play("chapter_complete", GameAudio.UiBus);
            _launched = _completed = false;
        }

        // -------------------------------------------------------------- placement

        /// <summary>The ground under the camera's focus point.</summary>
        private void PlaceEar()
        {
            var cam = GetViewport().GetCamera3D();
            if (cam is null) return;

            var pos = cam.GlobalPosition;
            var forward = -cam.GlobalBasis.Z;
            // This intersects the view ray with the ground plane y = 0. With the camera at y = 20
            // and forward.Y = -0.5, the distance is 40, so the focus is 40 units along the view. A
            // near-horizontal view would put the focus very far away, so the camera position is
            // used instead.
            var focus = Mathf.Abs(forward.Y) > .01f
                ? pos + forward * (-pos.Y / forward.Y)
                : pos;

            var flat = new Vector3(forward.X, 0, forward.Z);
            // Looking straight down leaves no horizontal direction. Basis.LookingAt needs a
            // non-zero direction, so Vector3.Forward stands in.
            if (flat.LengthSquared() < 1e-4f) flat = Vector3.Forward;
            // The ear faces the flattened view direction and sits 1.5 above the focus point.
            _listener.GlobalTransform = new Transform3D(Basis.LookingAt(flat.Normalized(), Vector3.Up), focus + Vector3.Up * 1.5f);
        }

        private GridPos EarTile => GridMath.WorldToTile(_listener.GlobalPosition);

        private void ScanSurroundings()
        {
            var ear = EarTile;
            var map = World.Map;
            _biome = map.GetTile(ear).Biome;

            float best = float.MaxValue;
            // The 13 by 13 square around the ear is scanned. Corner tiles lie beyond WaterRadius
            // and clamp to zero below.
            for (int dz = -WaterRadius; dz <= WaterRadius; dz++)
                for (int dx = -WaterRadius; dx <= WaterRadius; dx++)
                {
                    var t = map.GetTile(new GridPos(ear.X + dx, ear.Z + dz));
                    if (t.Terrain is Terrain.River or Terrain.Water)
                        best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
                }
            // Loudness falls off linearly with the distance to the nearest water tile. At 3 tiles
            // it is 1 - 3/6 = 0.5, on the water itself it is 1, and past 6 tiles it is 0. With no
            // water in range the result is 0.
            _waterNear = best == float.MaxValue ? 0f : Mathf.Clamp(1f - best / WaterRadius, 0f, 1f);
        }

        /// <summary>
        /// What counts as running: a crafting station while an online player with queued jobs can
        /// reach one of its tiles, a producer while its network is powered, and a processor or farm
        /// while its status is <see cref="MachineStatus.Working"/>.
        /// </summary>
        public static bool IsWorking(World world, Building b, MachineDef def, NetworkInfo net)
        {
            if (def.Crafting)
                return world.Players.Any(p =>
                    p.Online && p.Crafting.Jobs.Count > 0
                    && b.Tiles.Any(p.Body.CanReach));
            // A missing network counts as unpowered.
            if (def.Kinetic == KineticRole.Source) return net is { Powered: true };
            if ((world.Machines.IsProcessor(b.MachineId) || def.Farm is not null)
                && world.Machines.Status(b) == MachineStatus.Working)
                return true;
            return false;
        }

        private static string SoundOf(MachineDef def) => "machine_" + def.FamilyId;

        /// <summary>
        /// Pick the six working machines nearest the ear and give each a voice.
        /// Machines keep their voice between refreshes, so a layer's loop stays continuous.
        /// Belts, shafts and cogs are no sources.
        /// </summary>
        private void AssignMachines()
        {
            // The ear's height is dropped so the 1.5 lift doesn't add to the distance to footprint
            // centers.
            var ear = _listener.GlobalPosition; ear.Y = 0;

            // Nothing runs while the simulation is paused.
            var candidates = new List<(Building B, Vector3 At)>();
            if (!_host.Paused)
                foreach (var b in World.Buildings.All)
                {
                    var def = World.Data.Machines[b.MachineId];
                    // This is the same belt, shaft and cog test that picks "build_belt" when a
                    // machine is placed.
                    if (def.IsBelt || def.Kinetic is KineticRole.Shaft or KineticRole.Cog) continue;
                    if (!SoundBank.Has(SoundOf(def))) continue;
                    var at = GridMath.FootprintCenter(b.Origin, b.Width, b.Depth);
                    // The range check runs before IsWorking, which can walk every player and every
                    // footprint tile.
                    if (at.DistanceTo(ear) > MachineRadius) continue;
                    if (IsWorking(World, b, def, World.Kinetics.NetworkOf(b.Id)))
                        candidates.Add((b, at));
                }

            // Ties in distance break by Id, so equally near machines don't swap voices between
            // refreshes.
            candidates = candidates.OrderBy(c => c.At.DistanceSquaredTo(ear)).ThenBy(c => c.B.Id)
                .Take(MachineSlots).ToList();
            var keep = candidates.Select(c => c.B.Id).ToHashSet();

            // Let go of what's no longer audible — it fades out and frees its voice.
            for (int i = 0; i < _machines.Count; i++)
                if (_machines[i].BuildingId is int id && !keep.Contains(id))
                {
                    _machines[i].Layer.Target = 0f;
                    // The layer keeps fading toward silence; only the slot is marked free.
                    _machines[i] = (_machines[i].Layer, null);
                }

            foreach (var (b, at) in candidates)
            {
                // A machine keeps its own slot first. Otherwise it takes a free silent slot, and
                // only then a free slot that is still fading out, which cuts that tail short.
                int slot = _machines.FindIndex(m => m.BuildingId == b.Id);
                if (slot < 0) slot = _machines.FindIndex(m => m.BuildingId is null && !m.Layer.Audible);
                if (slot < 0) slot = _machines.FindIndex(m => m.BuildingId is null);   // free voices still fading out
                if (slot < 0) continue;

                var (layer, _) = _machines[slot];
                // The voice is lifted half a unit above the footprint center.
                layer.Position = at + Vector3.Up * .5f;
                layer.SetSound(SoundOf(World.Data.Machines[b.MachineId]));
                layer.Target = 1f;
                _machines[slot] = (layer, b.Id);
            }
        }

        // -------------------------------------------------------------- one-shots

        private void OnSimEvent(SimEvent e)
        {
            // The showcase plays no event one-shots.
            if (_showcase || Audio is null) return;
            // System events never count as the local player's.
            bool mine = e.PlayerId != PlayerState.SystemId && _host.IsMine(e);

            switch (e)
            {
                case MachinePlaced p:
                    var placed = World.Buildings.ById(p.BuildingId);
                    if (placed is null) break;
                    var def = World.Data.Machines[placed.MachineId];
                    // A placement whose def is null gets the regular build sound.
                    Audio.PlayAt(def is not null && (def.IsBelt || def.Kinetic is KineticRole.Shaft or KineticRole.Cog)
                                     ? "build_belt" : "build_place", CenterOf(placed));
                    break;
                case MachineUpgraded u:
                    var up = World.Buildings.ById(u.BuildingId);
                    if (up is not null) Audio.PlayAt("build_upgrade", CenterOf(up));
                    break;
                case MachineRemoved:
                    if (mine) Audio.Play("build_remove");
                    break;

                case Harvested h:
                    var what = HarvestSound(h.RecipeId);
                    if (what is not null) Audio.PlayAt(what, GridMath.TileCenter(h.Tile));
                    if (mine) Audio.Play("pickup", GameAudio.UiBus, -4f, .05f);
                    break;
                case Planted pl: Audio.PlayAt("plant", GridMath.TileCenter(pl.Tile)); break;
                case Fertilized f: Audio.PlayAt("fertilize", GridMath.TileCenter(f.Tile)); break;

                case CraftFinished:
                    if (mine) Audio.Play("craft_done", GameAudio.UiBus);
                    break;
                case ActionRejected:
                    if (mine) Audio.Play("ui_error", GameAudio.UiBus);
                    break;
                case ChapterReady:
                    Audio.Play("chapter_ready", GameAudio.UiBus);
                    break;
                case Launched:
                    _launched = true;
                    // The launch sound comes from the first delivery building. Without one it
                    // plays non-positionally.
                    var pad = World.Buildings.All.FirstOrDefault(b => World.Data.Machines[b.MachineId].Delivery);
                    if (pad is not null) Audio.PlayAt("rocket_launch", CenterOf(pad), 4f, 0f);
                    else Audio.Play("rocket_launch");
                    break;
                case ChapterCompleted:
                    _completed = true;
                    break;

                case PlayerJoined j:
                    if (j.Id != _host.LocalPlayerId) Audio.Play("player_join", GameAudio.UiBus);
                    break;
                case PlayerLeft l:
                    if (l.Id != _host.LocalPlayerId) Audio.Play("player_leave", GameAudio.UiBus);
                    break;
            }
        }

        private static Vector3 CenterOf(Building b) => GridMath.FootprintCenter(b.Origin, b.Width, b.Depth);

        /// <summary>The sound of a harvest, by the feature it was taken from; none for the rest.</summary>
        private string HarvestSound(string recipeId)
        {
            if (!World.Data.Recipes.TryGetValue(recipeId, out var r)) return null;
            return r.Harvest switch
            {
                Feature.Tree or Feature.Plant => "harvest_tree",
                Feature.RockVein => "harvest_rock",
                Feature.CoalVein => SoundBank.FirstExisting("harvest_coal", "harvest_rock") ?? "harvest_coal",
                Feature.Seaweed => "harvest_seaweed",
                _ => null,
            };
        }

        /// <summary>
        /// Sounds of the player's body on the beats of its animation: steps where the body is,
        /// blows at the harvest target, hammering at the body.
        /// </summary>
        private void OnBeat(PlayerView view, string kind)
        {
            if (Audio is null || view.State is null) return;
            // Other players sound a little quieter than the local one.
            var pos = view.GlobalPosition;
            // Remote players are 4 dB quieter, and each beat kind applies its own offset on top of
            // that.
            float gainDb = view.State.Id == _host.LocalPlayerId ? 0f : -4f;

            switch (kind)
            {
                case PlayerView.BeatStep:
                    Audio.PlayAt(StepSound(view.State.Body.X, view.State.Body.Z), pos, gainDb - 6f, .1f);
                    break;
                case PlayerView.BeatChop when view.State.Body.HarvestTarget is { } t:
                    var what = World.Map.GetTile(t).Feature switch
                    {
                        Feature.Tree or Feature.Plant => "chop_wood",
                        Feature.RockVein or Feature.CoalVein => "chop_stone",
                        Feature.Seaweed => "chop_seaweed",
                        _ => null,
                    };
                    if (what is not null) Audio.PlayAt(what, GridMath.TileCenter(t), gainDb - 2f, .08f);
                    break;
                case PlayerView.BeatHammer:
                    Audio.PlayAt("build_hammer", pos, gainDb - 8f, .08f);
                    break;
            }
        }

        /// <summary>What you're standing on, under your feet.</summary>
        private string StepSound(double x, double z)
        {
            var map = World.Map;
            // Floor rather than a cast keeps negative coordinates on the correct tile: -0.5 maps
            // to -1, not 0.
            var tile = map.GetTile(new GridPos((int)Math.Floor(x), (int)Math.Floor(z)));
            var sound = tile.Terrain switch
            {
                Terrain.River or Terrain.Water => "step_water",
                Terrain.Sand => "step_sand",
                Terrain.Mud => "step_mud",
                Terrain.Rock => "step_stone",
                Terrain.Snow => "step_snow",
                _ => "step_grass",
            };
            // A missing terrain sound falls back to grass. If grass is missing too, the terrain
            // name is kept.
            return SoundBank.Has(sound)
                ? sound
                : SoundBank.FirstExisting("step_grass") ?? sound;
        }
    }
}
