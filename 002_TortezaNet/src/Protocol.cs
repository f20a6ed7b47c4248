using System.Text.Json;
using System.Text.Json.Serialization;
using Torteza.Sim.Core;
using Torteza.Sim.Save;
using LiteNetLib.Utils;

namespace Torteza.Net;

/// <summary>
/// The wire protocol: one ReliableOrdered channel per peer, the sim's
/// commands serialized as JSON. The server steps the world and sends each
/// tick's commands as one frame; resync is sending the whole world again.
/// </summary>
public static class Protocol
{
    public const int Version = 3;
    public const int DefaultPort = 24680;
    public const string ConnectionKey = "torteza";
    public const int HashInterval = 20;
    public const int MaxCommandsPerTick = 64;
    public const int MaxNameLength = 24;

    /// <summary>An FNV-1a over the given texts, with a separator after each so two different splits of the same text cannot hash the same.</summary>
    public static string DataHash(params string[] texts)
    {
        ulong h = 14695981039346656037UL;
        foreach (string t in texts)
        {
            foreach (char c in t)
            {
                if (c == '\r') continue; // line endings must not change the hash
                // Each UTF-16 char is mixed in whole, not byte by byte.
                h = (h ^ c) * 1099511628211UL;
            }
            h = (h ^ 0xff) * 1099511628211UL;
        }
        // Always 16 hex digits, so peers can compare hashes as plain strings.
        return h.ToString("x16");
    }

    /// <summary>Names stay one line, bounded, and never empty.</summary>
    public static string CleanName(string name)
    {
        // Control characters are removed before the trim, so a name made only of them and spaces
        // ends up empty and takes the default.
        string clean = new(name.Where(c => !char.IsControl(c)).ToArray());
        clean = clean.Trim();
        if (clean.Length > MaxNameLength) clean = clean[..MaxNameLength];
        return clean.Length == 0 ? "Lenhador" : clean;
    }

    /// <summary>The full save JSON, gzipped.</summary>
    public static byte[] PackSnapshot(SaveData save)
    {
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(SaveSerializer.ToCompactJson(save));
        using var ms = new MemoryStream();
        // The inner using disposes the gzip stream before ToArray, which writes its final block;
        // reading ms any earlier gives a truncated stream.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest))
            gz.Write(raw);
        return ms.ToArray();
    }

    public static SaveData UnpackSnapshot(byte[] data)
    {
        using var gz = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        using var sr = new StreamReader(gz, System.Text.Encoding.UTF8);
        return SaveSerializer.FromJson(sr.ReadToEnd());
    }
}

/// <summary>
/// Which commands travel the wire, by type name. The set is closed: a new
/// command has to be listed here. The system commands come only from the
/// server; one sent by a client is dropped.
/// </summary>
public static class CommandCodec
{
    private static readonly Type[] PlayerCommands =
    {
        typeof(MoveCommand), typeof(HarvestCommand), typeof(CraftCommand), typeof(PlaceCommand),
        typeof(RemoveCommand), typeof(InsertCommand), typeof(TakeCommand), typeof(SetRecipeCommand), typeof(SetBeltFilterCommand),
        typeof(PlantCommand), typeof(FertilizeCommand), typeof(LaunchCommand), typeof(HotbarAssignCommand), typeof(HotbarCycleCommand),
    };
    private static readonly Type[] SystemCommands = { typeof(JoinCommand), typeof(LeaveCommand) };

    /// <summary>
    /// ToDictionary throws on a repeated key, so two command types sharing a Name stop this class
    /// from loading.
    /// </summary>
    private static readonly Dictionary<string, Type> ByName = PlayerCommands.Concat(SystemCommands).ToDictionary(t => t.Name, t => t);
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// The match is on the exact type, so a subclass of a listed command does not count as a player
    /// command.
    /// </summary>
    public static bool IsPlayerCommand(Command c) => PlayerCommands.Contains(c.GetType());

    public static void Write(NetDataWriter w, Command c)
    {
        w.Put(c.GetType().Name);
        w.Put(JsonSerializer.Serialize(c, c.GetType(), Options));
    }

    /// <summary>Null when the name is unknown, or a system command a client sent.</summary>
    public static Command? Read(NetDataReader r, bool allowSystem)
    {
        string name = r.GetString();
        // Both strings are read before any check, so a rejected command still leaves the reader at
        // the start of the next one.
        string json = r.GetString();
        if (!ByName.TryGetValue(name, out var type)) return null;
        if (!allowSystem && SystemCommands.Contains(type)) return null;
        try { return JsonSerializer.Deserialize(json, type, Options) as Command; }
        catch (JsonException) { return null; }
    }
}

public enum Msg : byte
{
    // client to server
    Hello = 1,     // version, data hash, profile key, name
    Commands = 2,  // count, then Write()'d player commands
    Hash = 3,      // tick, then a state hash
    // server to client
    Welcome = 10,  // player id, tick, then the gzipped save
    Frame = 11,    // tick, count, then (player id, command) pairs; a quiet tick still sends one
    Refused = 12,
}
