namespace Torteza.Sim.WorldGen;

/// <summary>Stateless integer hashing (SplitMix64): the one source of randomness in world generation.</summary>
public static class Hash
{
    /// <summary>
    /// Every world laid out from a seed depends on these constants and shifts. Changing them
    /// changes every world, and peers on different code would no longer agree.
    /// </summary>
    public static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>A sub-seed for one use of a seed, so each noise layer is independent.</summary>
    public static ulong Derive(ulong seed, ulong salt) => Mix(seed ^ Mix(salt));

    /// <summary>The hash of a grid cell under a seed.</summary>
    public static ulong Cell(ulong seed, int x, int z) => Mix(seed ^ Mix((uint)x | (ulong)(uint)z << 32));

    /// <summary>A uniform number in [0, 1) for a grid cell.</summary>
    public static double Unit(ulong seed, int x, int z) => (Cell(seed, x, z) >> 11) * (1.0 / (1UL << 53));
}

/// <summary>
/// 2D gradient noise, about -1..1, with fractal sums. Gradients come from a fixed table of
/// eight directions, so the result is the same on every machine (lockstep peers agree).
/// </summary>
public sealed class Noise2D
{
    private const double D = 0.70710678118654752;
    private static readonly (double X, double Z)[] Gradients =
        [(1, 0), (-1, 0), (0, 1), (0, -1), (D, D), (-D, D), (D, -D), (-D, -D)];

    private readonly ulong _seed;
    private readonly double _offsetX, _offsetZ; // keeps the lattice, where all octaves are zero, off the origin

    public Noise2D(ulong seed)
    {
        _seed = seed;
        // 24 hash bits divided by 16384 give an offset in [0, 1024), with a fractional part.
        _offsetX = (Hash.Mix(seed) >> 40) / 16384.0;
        _offsetZ = (Hash.Mix(~seed) >> 40) / 16384.0;
    }

    public double Sample(double x, double z)
    {
        x += _offsetX;
        z += _offsetZ;
        // Math.Floor, not a cast, so negative coordinates still pick the cell below.
        int x0 = (int)Math.Floor(x), z0 = (int)Math.Floor(z);
        double fx = x - x0, fz = z - z0;
        double u = Fade(fx), v = Fade(fz);
        double a = Lerp(Dot(x0, z0, fx, fz), Dot(x0 + 1, z0, fx - 1, fz), u);
        double b = Lerp(Dot(x0, z0 + 1, fx, fz - 1), Dot(x0 + 1, z0 + 1, fx - 1, fz - 1), u);
        // Scales the blended dot products back out toward about -1..1.
        return Lerp(a, b, v) * 1.4142135623730951;
    }

    /// <summary>Fractal sum of octaves, normalised back to about -1..1.</summary>
    public double Fbm(double x, double z, int octaves, double lacunarity, double gain)
    {
        double sum = 0, amplitude = 1, frequency = 1, total = 0;
        for (int i = 0; i < octaves; i++)
        {
            sum += amplitude * Sample(x * frequency, z * frequency);
            total += amplitude;
            amplitude *= gain;
            frequency *= lacunarity;
        }
        // Zero octaves, or amplitudes that sum to nothing, give 0 instead of dividing by zero.
        return total > 0 ? sum / total : 0;
    }

    private double Dot(int ix, int iz, double dx, double dz)
    {
        // The low three bits of the cell hash pick one of the eight gradients.
        var g = Gradients[Hash.Cell(_seed, ix, iz) & 7];
        return g.X * dx + g.Z * dz;
    }

    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}

/// <summary>Turns what the player typed into a world seed: a number is used as it is, any other text is hashed.</summary>
public static class WorldSeed
{
    public static ulong FromText(string text)
    {
        text = text.Trim();
        // Trimming first makes " 42 " and "42" the same seed.
        if (ulong.TryParse(text, out var seed)) return seed;
        ulong h = 14695981039346656037UL; // FNV-1a
        // This hashes each UTF-16 char, not bytes, so the same text gives the same seed
        // everywhere.
        foreach (char c in text) { h ^= c; h *= 1099511628211UL; }
        return h;
    }
}
