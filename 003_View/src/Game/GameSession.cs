using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Save;
using Torteza.Sim.WorldGen;
using Torteza.UI;
using Godot;
using System;
using System.Globalization;
using System.Linq;

namespace Torteza.Game;

/// <summary>
/// The link between the menu (MainMenu.tscn) and the game (Game.tscn): which world to enter
/// and where to keep it. Autoload singleton — survives scene changes.
/// </summary>
public partial class GameSession : Node
{
    public const string MenuScene = "res://scenes/MainMenu.tscn";
    public const string GameScene = "res://scenes/Game.tscn";

    /// <summary>
    /// What to enter next. As relational records instead of loose nullable fields so that
    /// an impossible combination — "new game" together with "loading save X" — cannot be
    /// expressed at all, rather than being checked at runtime.
    /// </summary>
    private abstract record StartRequest;

    private sealed record NewGame(string Name, string SeedText, string? FixedId = null) : StartRequest;

    private sealed record LoadGame(string SaveId) : StartRequest;

    public string CurrentSaveId { get; private set; } = "";
    private SaveData _meta = new();
    private StartRequest? _pending;

    /// <summary>True when the autoload itself was handed a startup action (--seed / --load):
    /// menus yield to it instead of overriding it.</summary>
    public bool HasStartupAction { get; private set; }

    public static GameSession? Instance { get; private set; }

    /// <summary>Name/seed of the world in the slot (or of what was just started).</summary>
    public string CurrentName => _meta.Name;
    public string CurrentSeedText => _meta.SeedText;

    private bool _showcaseNext;

    /// <summary>Whether the current world is the <see cref="ShowcaseWorld"/> vitrine
    /// (a client may be holding a live one instead — then this is false).</summary>
    public bool IsShowcase { get; private set; }

    public void PrepareShowcase() => _showcaseNext = true;

    /// <summary>
    /// The first read loads all four data files and, as a side effect, sets DataHash.
    /// </summary>
    public GameData Data => _data ??= LoadGameData();
    private GameData? _data;
    public string DataHash { get; private set; } = "";

    /// <summary>Who "we" are in the world being played: 1 on a solo/hosted game, the
    /// server's answer on a client.</summary>
    public int LocalPlayerId { get; private set; } = PlayerState.HostId;

    public Torteza.Net.LockstepServer? Server { get; private set; }
    public Torteza.Net.LockstepClient? Client { get; private set; }
    public string? NetworkMessage { get; set; }
    public string HostingStatus { get; private set; } = "";
    private int _upnpPort;
    // The router worker and LeaveNetwork take turns on Server, the mapped port and the status.
    private readonly object _upnpLock = new();

    public override void _EnterTree()
    {
        Instance = this;
        // First thing in the autoload (never in the _Ready): the installer hook exits HERE,
        // before any scene, and only does so once per process — once Velopack has run its
        // hooks, re-running normal logic in the same process confuses it ("Could not find
        // the package in path…").
        Updater.Startup();
    }

    public override void _Ready()
    {
        // The tree quits before settings, theme or audio are loaded.
        if (Updater.IsInstallerHook) { GetTree().Quit(0); return; }

        GameSettings.Load();

        // The visual language (theme + colour variations) goes global here, once, so the
        // menu, the game and the boards all look the same.
        UiTheme.Install();

        // Also an autoload: music and button clicks sound in every scene.
        AddChild(new Torteza.Audio.GameAudio());

        // `--seed N` skips the menu and goes straight to an auto-named game in that
        // world; `--load <id>` goes straight to a save. Makes it easy to reproduce.
        var args = OS.GetCmdlineUserArgs();

        // `--profile id` and `--name Name`: an independent savegame for dev testing.
        int profileAt = Array.IndexOf(args, "--profile");
        int nameAt = Array.IndexOf(args, "--name");
        // The profile is applied during _Ready, before any of the deferred startup actions below
        // run.
        if (profileAt >= 0 && profileAt + 1 < args.Length)
            GameSettings.UseDevProfile(args[profileAt + 1], nameAt >= 0 && nameAt + 1 < args.Length ? args[nameAt + 1] : null);
        // The loop stops one short of the end, so every flag has a value, and a flag given last
        // with no value is ignored. The value is declared inside the loop, so each deferred lambda
        // keeps its own.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            var value = args[i + 1];
            if (args[i] == "--seed")
            {
                HasStartupAction = true;
                _pending = new NewGame($"Dev (seed {value})", value, "dev-" + value);
                // Deferred, so the scene change runs only after _Ready has returned.
                Callable.From(() => GetTree().ChangeSceneToFile(GameScene)).CallDeferred();
            }
            else if (args[i] == "--load")
            {
                HasStartupAction = true;
                Callable.From(() => StartLoadedGame(value)).CallDeferred();
            }
            else if (args[i] == "--join")
            {
                HasStartupAction = true;
                Callable.From(() => JoinServer(value)).CallDeferred();
            }
            // --screenshot path: after loading, saves the window's image as a PNG.
            else if (args[i] == "--screenshot")
            {
                SaveScreenshotLater(value);
            }
        }
    }

    private async void SaveScreenshotLater(string path)
    {
        // A late shot so the visuals are mid-motion rather than captured the instant the
        // scene appears.
        await ToSignal(GetTree().CreateTimer(8.0, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // Waiting for FramePostDraw means the viewport texture holds a fully drawn frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(path);
    }

    // ----- API for the menu and the game ----------------------------------------

    public static string RandomSeedText() => Random.Shared.NextInt64(1, 10_000_000_000L)
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>Starts a NEW game (empty seed = random) and enters it.</summary>
    public void StartNewGame(string name, string seedText)
    {
        if (string.IsNullOrWhiteSpace(seedText))
            seedText = RandomSeedText();
        _pending = new NewGame(name.Trim(), seedText.Trim());
        GetTree().ChangeSceneToFile(GameScene);
    }

    /// <summary>Prepares the entry into the game WITHOUT changing the scene — for the
    /// smoke tests (the game scene is opened already populated).</summary>
    public void PrepareDevGame(string name, string seedText, string saveId)
        => _pending = new NewGame(name, seedText, saveId);

    /// <summary>Loads a saved game from its slot/save id.</summary>
    public void StartLoadedGame(string saveId)
    {
        _pending = new LoadGame(saveId);
        GetTree().ChangeSceneToFile(GameScene);
    }

    /// <summary>Back to the menu.</summary>
    public void ReturnToMenu()
    {
        LeaveNetwork();
        GetTree().ChangeSceneToFile(MenuScene);
    }

    /// <summary>
    /// CurrentScene can be null during a scene change, and that counts as not in game.
    /// </summary>
    private bool InGame => GetTree().CurrentScene?.SceneFilePath == GameScene;

    // ----- network lifecycle ---------------------------------------------------

    public override void _Process(double delta)
    {
        // In the menu nothing else ticks the client's socket — without this, a client sat
        // "Joining…" forever because the only Poll() calls were in the game's _PhysicsProcess.
        if (Client != null && !InGame)
            Client.Poll();
    }

    /// <summary>Connects to a host over LAN and waits for the world; then enters the game.</summary>
    public void JoinServer(string address)
    {
        LeaveNetwork();
        NetworkMessage = null;
        // C# evaluates arguments left to right, so reading Data first triggers the load that fills
        // DataHash before DataHash itself is read.
        var client = new Torteza.Net.LockstepClient(Data, DataHash, GameSettings.PlayerKey, GameSettings.PlayerName);
        // Fires on the worker thread: only queue a main-thread call, like the server's events.
        client.WorldReplaced += () => Callable.From(OnClientWorld).CallDeferred();
        // The closure keeps this particular client, so OnClientClosed can tell a stale connection
        // from the current one.
        client.Closed += () => Callable.From(() => OnClientClosed(client)).CallDeferred();
        Client = client;
        client.Connect(address);
    }

    private void OnClientWorld()
    {
        if (Client == null) return;
        if (InGame)
        {
            // The host stopped/adopted mid-game: restart onto the fresh world.
            GetTree().ReloadCurrentScene();
            return;
        }
        GetTree().ChangeSceneToFile(GameScene);
    }

    private void OnClientClosed(Torteza.Net.LockstepClient client)
    {
        if (Client != client) return; // already replaced by a new connection
        NetworkMessage = client.CloseReason ?? "Conexão encerrada.";
        GD.Print($"[Torteza/coop] {NetworkMessage}");
        client.Dispose();
        Client = null;
        if (InGame)
            GetTree().ChangeSceneToFile(MenuScene);
    }

    /// <summary>
    /// Publishes the world you are playing alone, so people nearby can join it.
    /// </summary>
    public string? OpenToFriends(World world, int port = Torteza.Net.Protocol.DefaultPort, bool tryUpnp = true)
    {
        // Null means hosting is running, whether just started or already running before. A string
        // is an error message for the UI.
        if (Server != null) return null;
        _ = Data; // fixes DataHash
        // DataHash is only set as a side effect of the first Data load, so the discard above must
        // run before this line, or the server would be handed an empty hash.
        var server = new Torteza.Net.LockstepServer(world, DataHash);
        if (!server.Start(port))
            return $"Não consegui abrir a porta UDP {port} (outro programa usando?).";
        server.Log += line => GD.Print($"[Torteza/coop] {line}");
        Server = server;
        HostingStatus = tryUpnp ? "Procurando o roteador (UPnP)…" : "";
        if (tryUpnp)
            System.Threading.Tasks.Task.Run(() => OpenRouterPort(server, port));
        return null;
    }

    /// <summary>This machine's LAN addresses (192.168.x/10.x/172.16-31.x), for the host banner.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> LanAddresses()
        => Godot.IP.GetLocalAddresses()
            .Where(a => a.StartsWith("192.168.") || a.StartsWith("10.") || (a.StartsWith("172.") &&
                       int.TryParse(a.Split('.')[1], out int o) && o is >= 16 and <= 31))
            .Distinct().ToList();

    /// <summary>Asks the router (UPnP) for a UDP mapping to us, so friends can come by internet.
    /// Best effort: many home networks disable UPnP. Once hosting stopped, it reports nothing and undoes its mapping.</summary>
    private void OpenRouterPort(Torteza.Net.LockstepServer server, int port)
    {
        try
        {
            var u = new Godot.Upnp();
            if (u.Discover(2000, 2, "InternetGatewayDevice") != (int)Godot.Upnp.UpnpResult.Success
                || u.GetGateway() is not { } gateway
                || !gateway.IsValidGateway())
            {
                Report(server, $"Roteador sem UPnP: para amigos de fora, abra a porta UDP {port} no roteador.");
                return;
            }
            // A lease duration of 0 asks the router for a mapping with no expiry.
            int add = u.AddPortMapping(port, port, "Torteza", "UDP", 0);
            string ext = u.QueryExternalAddress();
            if (add == (int)Godot.Upnp.UpnpResult.Success)
            {
                if (!Report(server, $"Porta aberta no roteador. Endereço para amigos de fora: {ext}:{port}", port))
                    u.DeletePortMapping(port, "UDP"); // hosting stopped while the router answered
            }
            else
                Report(server, $"O roteador recusou abrir a porta (UPnP). Abra a porta UDP {port} nele à mão.");
        }
        catch (Exception e) { Report(server, $"UPnP falhou ({e.Message}). Abra a porta UDP {port} no roteador."); }
    }

    /// <summary>The router's answer for the status line, with the port it mapped (0: none);
    /// false, changing nothing, once that hosting has stopped.</summary>
    private bool Report(Torteza.Net.LockstepServer server, string status, int mappedPort = 0)
    {
        lock (_upnpLock)
        {
            // A different or null Server means this worker's hosting session ended while the
            // router was answering.
            if (Server != server) return false;
            _upnpPort = mappedPort;
            HostingStatus = status;
            return true;
        }
    }

    public void LeaveNetwork()
    {
        // Stop first, then clear Server and take the mapped port under the same lock as Report.
        // From then on any late Report returns false and the worker deletes its own mapping, so
        // each mapping is removed by exactly one side.
        var server = Server;
        if (server is not null)
        {
            server.Stop();
            int port;
            lock (_upnpLock)
            {
                Server = null;
                port = _upnpPort;
                _upnpPort = 0;
            }
            // Zero means Report never recorded a mapping, so there is nothing to ask the router to
            // remove.
            if (port != 0)
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var u = new Godot.Upnp();
                        if (u.Discover(2000, 2, "InternetGatewayDevice") == (int)Godot.Upnp.UpnpResult.Success)
                            u.DeletePortMapping(port, "UDP");
                    }
                    catch (Exception) { }
                });
        }
        HostingStatus = "";

        var client = Client;
        if (client is not null)
        {
            // Cleared before Disconnect, so any Closed callback still queued for this client finds
            // Client changed and returns without disposing it again.
            Client = null;
            client.Disconnect();
            client.Dispose();
        }
    }

    public override void _ExitTree() => LeaveNetwork();

    // ----- world entry ----------------------------------------------------------

    public World CreateWorld()
    {
        // Assigned before the branch, so every non-showcase entry resets IsShowcase to false. The
        // flag is consumed once.
        IsShowcase = _showcaseNext;
        if (_showcaseNext)
        {
            _showcaseNext = false;
            CurrentSaveId = "";
            _meta = new SaveData { Name = "Vitrine" };
            var showcase = ShowcaseWorld.Create(Data);
            LocalPlayerId = PlayerState.HostId;
            return showcase;
        }
        // The pending request is consumed here even when the live client world below takes over,
        // so it is discarded rather than kept for a later entry.
        var request = _pending ?? new NewGame("Teste (F6)", RandomSeedText(), "dev-f6"); // game scene opened directly
        _pending = null;

        // Joined to a host: the world the server sent takes over instead of a save file.
        if (Client is { State: Torteza.Net.LockstepClient.ClientState.Playing } client
            && client.World is { } live)
        {
            CurrentSaveId = "";
            _meta = new SaveData { Name = "Mundo online" };
            LocalPlayerId = client.PlayerId;
            return live;
        }

        switch (request)
        {
            case LoadGame(var saveId):
            {
                var save = SaveStore.Read(saveId);
                CurrentSaveId = saveId;
                _meta = save;
                return EnterAsLocalPlayer(World.Restore(Data, save));
            }
            case NewGame(var name, var seedText, var fixedId):
            {
                var now = Now();
                // A --seed start always maps the same seed to the same save id, for example seed
                // 42 to "dev-42".
                CurrentSaveId = fixedId ?? SaveStore.NewId();
                _meta = new SaveData { Name = string.IsNullOrWhiteSpace(name) ? "Mundo sem nome" : name,
                                       SeedText = seedText, CreatedUtc = now };
                var world = EnterAsLocalPlayer(new World(Data, WorldSeed.FromText(seedText)));
                // This runs after CurrentSaveId is set and after the local player joined, so the
                // first save is not skipped and already contains that player.
                Save(world); // writes the first save right away
                return world;
            }
            // Unreachable: the two records above are the only requests.
            default:
                throw new InvalidOperationException($"Pedido desconhecido: {request}");
        }
    }

    /// <summary>
    /// The single-player world belongs to ONE local player: any stale roster in the world
    /// is disconnected before the local player joins.
    /// </summary>
    private World EnterAsLocalPlayer(World world)
    {
        world.DisconnectAll();
        // The local id always comes from Join, never from a stored value.
        LocalPlayerId = world.Join(GameSettings.PlayerKey, GameSettings.PlayerName).Id;
        world.DrainEvents(); // the join is already applied by Join, not by the next step's events
        return world;
    }

    /// <summary>Saves the current world to its slot.</summary>
    public void Save(World world)
    {
        // The showcase and online branches of CreateWorld set an empty save id, so those worlds
        // are never written to disk.
        if (string.IsNullOrEmpty(CurrentSaveId)) return; // game scene opened without going through the menu
        // Only the metadata is overwritten on the captured state. CreatedUtc carries over from the
        // first save and SavedUtc is refreshed each time.
        var data = world.Capture() with { Name = _meta.Name, SeedText = _meta.SeedText,
                                          CreatedUtc = _meta.CreatedUtc, SavedUtc = Now() };
        SaveStore.Write(CurrentSaveId, data);
        GD.Print($"[Torteza] Jogo salvo: {data.Name} ({CurrentSaveId})");
    }

    private static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    private static GameData LoadGameData()
    {
        var texts = new[] { ReadData("items.json"), ReadData("machines.json"), ReadData("recipes.json"), ReadData("chapters.json") };
        // The array order matches GameData.Load's parameters, and the hash covers these same four
        // texts, so editing any data file changes DataHash.
        var data = GameData.Load(texts[0], texts[1], texts[2], texts[3]);
        // Cached so the same strings are not re-hashed.
        Instance!.DataHash = Torteza.Net.Protocol.DataHash(texts);
        GD.Print($"[Torteza] Dados carregados: {data.Items.Count} itens, {data.Machines.Count} máquinas, {data.Recipes.Count} receitas, {data.Chapters.Count} capítulos.");
        return data;
    }

    private static string ReadData(string file)
    {
        // FileAccess.GetFileAsString reads res:// both in the editor and in the export.
        var path = "res://data/" + file;
        var text = FileAccess.GetFileAsString(path);
        // An empty file is rejected the same way as a missing one.
        if (string.IsNullOrEmpty(text)) throw new System.IO.FileNotFoundException($"Não foi possível ler {path} ({FileAccess.GetOpenError()})");
        return text;
    }
}
