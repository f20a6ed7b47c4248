/*
 * Turns a seed and tunable settings into tiles. The constructor gives each noise layer, plus the
 * tree and seaweed hashes, its own seed derived from the main seed. SampleBase reads the noise at
 * the block center and picks, by elevation then climate, a biome and terrain, carves rivers, and
 * may place a rock vein or tree. Sample then adds seaweed on water or river tiles, or a coal vein
 * on land, but only where the base tile has no feature.
 */
namespace Torteza.Sim.WorldGen;

public sealed record WorldGenSettings
{
    public double ElevationScale { get; init; } = 1.0 / 240.0;
    public double ClimateScale { get; init; } = 1.0 / 650.0;
    public double RiverScale { get; init; } = 1.0 / 340.0;
    public double DetailScale { get; init; } = 1.0 / 18.0;
    public double RockScale { get; init; } = 1.0 / 11.0;

    public double LakeLevel { get; init; } = -0.26;
    public double ShoreWidth { get; init; } = 0.02;
    public double MountainLevel { get; init; } = 0.27;
    public double SnowLevel { get; init; } = 0.38;
    public double RiverWidth { get; init; } = 0.012;

    public double HotThreshold { get; init; } = 0.12;
    public double ColdThreshold { get; init; } = -0.16;
    public double DryThreshold { get; init; } = -0.08;
    public double WetThreshold { get; init; } = 0.14;

    public double RockVeinThreshold { get; init; } = 0.5;
    public double MountainRockVeinThreshold { get; init; } = 0.30;
    public double CoalScale { get; init; } = 1.0 / 10.0;
    public double MountainCoalThreshold { get; init; } = 0.40;
    public double ForestCoalThreshold { get; init; } = 0.55;
    public double CoalThreshold { get; init; } = 0.60;
    public double LakeSeaweedDensity { get; init; } = 0.14;
    public double RiverSeaweedDensity { get; init; } = 0.10;

    /// <summary>
    /// The constructor falls back to this when given null settings. Properties are init-only, so
    /// tuned variants are built as new instances or with `with`.
    /// </summary>
    public static readonly WorldGenSettings Default = new();
}

/// <summary>Deterministic terrain sampler — a pure function of (seed, settings, x, z).</summary>
public sealed class TerrainGenerator
{
    private readonly WorldGenSettings _s;
    private readonly Noise2D _elevation, _temperature, _moisture, _river, _detail, _rock, _coal;
    private readonly ulong _treeSeed, _seaweedSeed;

    public TerrainGenerator(ulong seed, WorldGenSettings? settings = null)
    {
        Seed = seed;
        _s = settings ?? WorldGenSettings.Default;
        // Derivation indexes 1 through 9 are spread over the seven noise layers and the two hash
        // seeds, so no two of them share a seed.
        _elevation = new Noise2D(Hash.Derive(seed, 1));
        _temperature = new Noise2D(Hash.Derive(seed, 2));
        _moisture = new Noise2D(Hash.Derive(seed, 3));
        _river = new Noise2D(Hash.Derive(seed, 4));
        _detail = new Noise2D(Hash.Derive(seed, 5));
        _rock = new Noise2D(Hash.Derive(seed, 6));
        _treeSeed = Hash.Derive(seed, 7);
        _coal = new Noise2D(Hash.Derive(seed, 8));
        _seaweedSeed = Hash.Derive(seed, 9);
    }

    public ulong Seed { get; }

    /// <summary>Public sample: base terrain plus modifiers that preserve walkability.</summary>
    public Tile Sample(int x, int z)
    {
        var t = SampleBase(x, z);
        // A rock vein or tree from SampleBase always wins, so seaweed and coal only go on
        // featureless tiles.
        if (t.Feature != Feature.None) return t;

        // sampled at the block's center
        double px = x + 0.5, pz = z + 0.5;

        if (t.Terrain is Terrain.Water or Terrain.River)
        {
            // Detail noise scales seaweed density. The factor 0.6 + 2·fbm is clamped to [0, 1.6]:
            // fbm 0.1 gives 0.8, so lake seaweed appears where the hash is below 0.14 × 0.8 =
            // 0.112.
            double detail = Math.Clamp(0.6 + _detail.Fbm(px * _s.DetailScale, pz * _s.DetailScale, 2, 2, 0.5) * 2,
                0, 1.6);
            double density = t.Terrain == Terrain.River ? _s.RiverSeaweedDensity : _s.LakeSeaweedDensity;
            return Hash.Unit(_seaweedSeed, x, z) < density * detail ? t with { Feature = Feature.Seaweed } : t;
        }

        // A lower threshold means more veins. Mountains use 0.40, forest and taiga 0.55, and every
        // other land biome 0.60.
        double coalThreshold = t.Biome switch
        {
            Biome.Mountains => _s.MountainCoalThreshold,
            Biome.Forest or Biome.Taiga => _s.ForestCoalThreshold,
            _ => _s.CoalThreshold
        };
        return _coal.Fbm(px * _s.CoalScale, pz * _s.CoalScale, 2, 2, 0.5) > coalThreshold
            ? t with { Feature = Feature.CoalVein }
            : t;
    }

    public Tile SampleBase(int x, int z)
    {
        double px = x + 0.5, pz = z + 0.5; // block center
        double elevation = _elevation.Fbm(px * _s.ElevationScale, pz * _s.ElevationScale, 5, 2, 0.5);
        double temperature = _temperature.Fbm(px * _s.ClimateScale, pz * _s.ClimateScale, 3, 2, 0.5);
        double moisture = _moisture.Fbm(px * _s.ClimateScale, pz * _s.ClimateScale, 3, 2, 0.5);
        double detail = _detail.Fbm(px * _s.DetailScale, pz * _s.DetailScale, 2, 2, 0.5);

        Biome biome;
        Terrain terrain;

        // Elevation bands are tested in order. Below LakeLevel is lake, above MountainLevel is
        // mountains (snow above SnowLevel), and the band between them is assigned by climate.
        if (elevation < _s.LakeLevel)
        {
            biome = Biome.Lake;
            terrain = Terrain.Water;
        }
        else if (elevation > _s.MountainLevel)
        {
            biome = Biome.Mountains;
            terrain = elevation > _s.SnowLevel ? Terrain.Snow : Terrain.Rock;
        }
        else
        {
            biome = Climate(temperature, moisture, elevation);
            terrain = biome switch
            {
                Biome.Desert => Terrain.Sand,
                Biome.Swamp => detail > 0.28 ? Terrain.Water : Terrain.Mud,
                _ => Terrain.Grass
            };
            // A thin band just above lake level becomes beach sand. With the defaults, elevation
            // -0.25 lies below -0.26 + 0.02 = -0.24. Swamps keep their water or mud.
            if (elevation < _s.LakeLevel + _s.ShoreWidth && biome != Biome.Swamp)
                terrain = Terrain.Sand;
        }

        // rivers carve through anything that is not a lake or the high rock
        if (biome is not Biome.Lake and not Biome.Mountains)
        {
            // A block becomes river where the river noise is within RiverWidth of zero, which
            // traces narrow channels. The biome is left unchanged, so a river tile can still
            // report Forest.
            double river = _river.Fbm(px * _s.RiverScale, pz * _s.RiverScale, 3, 2, 0.5);
            if (Math.Abs(river) < _s.RiverWidth)
                terrain = Terrain.River;
        }

        var feature = Feature.None;
        // Water and river tiles get no rock vein or tree. Rock veins take precedence over trees,
        // and mountains use the lower 0.30 vein threshold, so they get more veins.
        if (terrain is not (Terrain.Water or Terrain.River))
        {
            double rockThreshold = biome == Biome.Mountains ? _s.MountainRockVeinThreshold : _s.RockVeinThreshold;
            if (_rock.Fbm(px * _s.RockScale, pz * _s.RockScale, 2, 2, 0.5) > rockThreshold)
            {
                feature = Feature.RockVein;
            }
            else if (Hash.Unit(_treeSeed, x, z) < TreeDensity(biome) * Math.Clamp(0.55 + detail * 2.2, 0, 1.6))
            {
                // Tree chance is TreeDensity times a detail factor of 0.55 + 2.2·fbm, clamped to
                // [0, 1.6]. A forest block with fbm 0.1 gets 0.40 × 0.77 = 0.308.
                feature = Feature.Tree;
            }
        }

        return new Tile(terrain, biome, feature);
    }

    private Biome Climate(double t, double m, double e)
    {
        // The first matching rule wins. Swamp needs wet, low-lying (below 0.05) ground that is not
        // cold. Remaining cold blocks become taiga, and the rest split at moisture -0.02 into
        // forest or plains.
        if (t > _s.HotThreshold && m < _s.DryThreshold) return Biome.Desert;
        if (m > _s.WetThreshold && e < 0.05 && t > _s.ColdThreshold) return Biome.Swamp;
        if (t < _s.ColdThreshold) return Biome.Taiga;
        return m > -0.02 ? Biome.Forest : Biome.Plains;
    }

    /// <summary>
    /// Lake and any unlisted biome get zero. Lake tiles are water, so they never reach the tree
    /// test.
    /// </summary>
    private static double TreeDensity(Biome b) => b switch
    {
        Biome.Forest => 0.40,
        Biome.Taiga => 0.28,
        Biome.Swamp => 0.14,
        Biome.Plains => 0.05,
        Biome.Mountains => 0.03,
        Biome.Desert => 0.006,
        _ => 0
    };
}
