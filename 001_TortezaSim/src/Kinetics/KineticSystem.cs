using System.Collections.Generic;
using System.Linq;
using Torteza.Sim.Core;
using Torteza.Sim.Data;

namespace Torteza.Sim.Kinetics;

/// <summary>
/// Eixos de distribuição (shafts, cogs, geradores, consumidores).
///
/// Conectividade: portas casam tile-a-tile quando as faces são opostas. Dois
/// consumidores nunca se acoplam. Eixos SNAP: o grafo deriva estritamente da
/// colocação, não de detecção de contato contínuo.
///
/// Cache pela versão do registro de construções - rebuild via union-find
/// (O(N)) em mudanças de topologia (place/remove, nunca por tick).
/// </summary>
public sealed class KineticSystem
{
    public const double ReferenceRpm = 16d;

    private readonly World _world;
    private readonly Dictionary<int, NetworkInfo> _networkOf = new();
    private List<NetworkInfo> _networks = new();
    /// <summary>
    /// -1 forces a rebuild on the first query, as long as the registry never reports -1.
    /// </summary>
    private int _version = -1;

    public KineticSystem(World world) => _world = world;

    public IReadOnlyList<NetworkInfo> Networks { get { Refresh(); return _networks; } }

    /// <summary>Rede de um membro — null se não gira. O gate das máquinas.</summary>
    public NetworkInfo NetworkOf(int buildingId)
    {
        Refresh();
        // Returns null only for ids outside the kinetic parts. A part with no connections still
        // gets its own one-member network.
        return _networkOf.GetValueOrDefault(buildingId);
    }

    /// <summary>
    /// Portas cinemáticas de um membro: cada uma é (tile da célula, direção que
    /// SAI do nó para o exterior).
    /// </summary>
    public static IEnumerable<(GridPos Tile, Direction Face)> Ports(Building b, MachineDef def)
    {
        switch (def.Kinetic)
        {
            case KineticRole.Shaft:   // linear: transmite no sentido axial
                // Facing either way along an axis yields the same two ports, so North and South
                // shafts connect alike.
                bool ns = b.Facing == Direction.North || b.Facing == Direction.South;
                Direction a = ns ? Direction.North : Direction.West;
                Direction c = ns ? Direction.South : Direction.East;
                yield return (b.Origin, a);
                yield return (b.Origin, c);
                break;
            case KineticRole.Cog:     // chanfradura: engrena nos 4 lados
                foreach (Direction d in System.Enum.GetValues<Direction>()) yield return (b.Origin, d);
                break;
            case KineticRole.Source:  // extremos da fonte, ao longo do lado mais comprido.
                // A square footprint counts as N-S.
                if (b.Depth >= b.Width)   // N-S: portas Norte (origem) e Sul
                {
                    yield return (b.Origin,                                Direction.North);
                    yield return (new GridPos(b.Origin.X, b.Origin.Z + b.Depth - 1), Direction.South);
                }
                else                      // E-W
                {
                    yield return (b.Origin,                              Direction.West);
                    yield return (new GridPos(b.Origin.X + b.Width - 1, b.Origin.Z), Direction.East);
                }
                break;
            case KineticRole.Consumer:   // qualquer tile da pegada voltado pra fora
                foreach (GridPos t in b.Tiles)
                    foreach (Direction d in System.Enum.GetValues<Direction>())
                    {
                        GridPos n = t.Neighbor(d);
                        // Only faces leading outside the footprint count, so a 2x2 consumer yields
                        // 8 ports, two per tile.
                        if (n.X < b.Origin.X || n.X >= b.Origin.X + b.Width ||
                            n.Z < b.Origin.Z || n.Z >= b.Origin.Z + b.Depth) yield return (t, d);
                    }
                break;
        }
    }

    private void Refresh()
    {
        // Rebuilds only when the building registry's version differs from the last one seen.
        int v = _world.Buildings.Version;
        if (v == _version) return;
        _version = v;
        Rebuild();
    }

    private void Rebuild()
    {
        var machines = _world.Data.Machines;
        var parts = _world.Buildings.All.Where(b => machines[b.MachineId].Kinetic != KineticRole.None)
                                        .ToList();

        // union-find dos membros
        var parent = parts.ToDictionary(b => b.Id, b => b.Id);
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

        foreach (Building b in parts)
        {
            MachineDef def = machines[b.MachineId];
            foreach (var (tile, face) in Ports(b, def))
            {
                Building other = _world.Buildings.At(tile.Neighbor(face));
                // Skips neighbours that are the same building or have no kinetic role.
                if (other == null || other.Id == b.Id || !parent.ContainsKey(other.Id)) continue;
                MachineDef od = machines[other.MachineId];
                if (def.Kinetic == KineticRole.Consumer && od.Kinetic == KineticRole.Consumer) continue;
                // o outro lado tem porta na face oposta?
                GridPos back = tile.Neighbor(face);
                // Contact alone does not join them: both sides need a port on the shared edge,
                // facing each other.
                if (!Ports(other, od).Contains((back, face.Opposite()))) continue;
                parent[Find(b.Id)] = Find(other.Id);
            }
        }

        _networkOf.Clear();
        var nets = new List<NetworkInfo>();
        int id = 1;
        // Ordering by the lowest member id makes network ids deterministic, but they are
        // renumbered from 1 on every rebuild.
        foreach (var grp in parts.GroupBy(b => Find(b.Id)).OrderBy(g => g.Min(b => b.Id)))
        {
            var ms = grp.Select(b => machines[b.MachineId]).ToList();
            double cap  = ms.Sum(d => d.Capacity);
            double load = ms.Sum(d => d.Load);
            // The fastest source sets the speed: sources at 16 and 32 give 32, and no source gives
            // 0. Capacity and load are summed over every member.
            double rpm  = ms.Where(d => d.Kinetic == KineticRole.Source)
                            .Select(d => d.Rpm).DefaultIfEmpty(0).Max();
            var n = new NetworkInfo(id++, cap, load, rpm, grp.Select(b => b.Id).OrderBy(x => x).ToList());
            nets.Add(n);
            foreach (int bid in n.Members) _networkOf[bid] = n;
        }
        _networks = nets;
    }
}
