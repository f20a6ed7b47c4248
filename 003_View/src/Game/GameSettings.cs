/*
 * Keeps the game's user preferences as static state, stores them in a Godot ConfigFile in the user
 * data directory, and pushes video and key-binding choices into the engine. Load reads saved
 * values over the defaults and clamps volume and density. It then applies controls and video, and
 * creates and saves a random player key when none is stored. Setting a property only changes
 * memory: Save writes everything, and Commit, CommitAudio, Rebind and ResetControls save before
 * raising Changed or AudioChanged. Bindings holds only overridden keys, so an action with no entry
 * uses its default key.
 */
namespace Torteza.Game;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public static class GameSettings
{
    const string Path = "user://settings.cfg";
    public enum WindowKind { Windowed, Fullscreen, Borderless }

    public static WindowKind Window { get; set; } = WindowKind.Windowed;
    public static Vector2I Resolution { get; set; } = new(1600, 900);
    public static readonly Vector2I[] Resolutions =
    {
        new(1280, 720), new(1366, 768), new(1600, 900), new(1920, 1080), new(2560, 1440), new(3840, 2160),
    };
    public static bool VSync { get; set; } = true;
    public static bool Outline { get; set; } = true;
    public static bool TiltShift { get; set; } = true;
    public static int DecorationDensity { get; set; } = 1;          // 0 baixa · 1 média · 2 alta
    /// <summary>
    /// Indexed by DecorationDensity, which Load clamps to 0..2 so that every loaded value has a
    /// name here.
    /// </summary>
    public static readonly string[] DensityNames = { "Baixa", "Média", "Alta" };
    public enum GridKind { BuildOnly, Always }
    public static GridKind Grid { get; set; } = GridKind.BuildOnly;
    public static float VolumeMaster { get; set; } = 0.8f;
    public static float VolumeMusic { get; set; } = 0.6f;
    public static float VolumeSfx { get; set; } = 0.8f;
    public static float VolumeAmbience { get; set; } = 0.7f;
    public static float VolumeUi { get; set; } = 0.6f;
    public static string PlayerName { get; set; } = "Lenhador";
    public static string PlayerKey { get; private set; } = "";
    public static bool ShowDebug { get; set; }

    /// <summary>
    /// Default is the rebindable key stored under controls; the Extra keys are always bound as well
    /// and are never saved or rebound.
    /// </summary>
    public sealed record ActionDef(string Id, string Label, Key Default, Key[] Extra);

    public static readonly ActionDef[] Actions =
    {
        new("move_up",     "Andar para cima",     Key.W, new[] { Key.Up }),
        new("move_down",   "Andar para baixo",    Key.S, new[] { Key.Down }),
        new("move_left",   "Andar para a esquerda", Key.A, new[] { Key.Left }),
        new("move_right",  "Andar para a direita",  Key.D, new[] { Key.Right }),
        new("sprint",      "Correr",              Key.Shift, Array.Empty<Key>()),
        new("open_build",  "Menu de construção",   Key.B, Array.Empty<Key>()),
        new("open_inventory", "Inventário",        Key.Tab, new[] { Key.I }),
        new("rotate_build", "Girar construção",    Key.R, Array.Empty<Key>()),
        new("camera_left", "Girar câmera (esquerda)", Key.Q, Array.Empty<Key>()),
        new("camera_right","Girar câmera (direita)",  Key.E, Array.Empty<Key>()),
        new("toggle_debug","Informações de debug",  Key.F3, Array.Empty<Key>()),
    };

    /// <summary>
    /// An empty dictionary means every action uses its Default key; ResetControls returns it to
    /// that state.
    /// </summary>
    static readonly Dictionary<string, Key> Bindings = new();

    /// Switches to a separate player identity derived from the given profile key.
    public static void UseDevProfile(string key, string? name)
    {
        // Changes the key only in memory until the next Save. A generated key is 32 hex digits
        // with no hyphens, so it can never equal a key with this prefix.
        PlayerKey = "dev-profile-" + key;
        if (name != null) PlayerName = name;
    }

    /// Last typed server address, pre-filled into the browser next time.
    public static string LastAddress { get; set; } = "";

    /// <summary>
    /// Throws from First when the action id is neither overridden nor listed in Actions.
    /// </summary>
    public static Key BindingOf(string action) =>
        Bindings.TryGetValue(action, out var k) ? k : Actions.First(a => a.Id == action).Default;

    /// <summary>
    /// Bindings are physical key positions, so the name shown follows the current layout, such as
    /// Key.W reading as Z on AZERTY. Headless runs skip the layout lookup and name the physical
    /// key.
    /// </summary>
    public static string KeyName(Key physical) =>
        physical == Key.None ? "—"
        : OS.GetKeycodeString(DisplayServer.GetName() == "headless"
            ? physical : DisplayServer.KeyboardGetKeycodeFromPhysical(physical));

    public static void Load()
    {
        var cfg = new ConfigFile();
        // If the file is missing or fails to load, every default stays and Bindings is left as it
        // was.
        if (cfg.Load(Path) == Error.Ok)
        {
            Window = (WindowKind)(int)cfg.GetValue("video", "window", (int)Window);
            Resolution = (Vector2I)cfg.GetValue("video", "resolution", Resolution);
            VSync = (bool)cfg.GetValue("video", "vsync", VSync);
            Outline = (bool)cfg.GetValue("graphics", "outline", Outline);
            TiltShift = (bool)cfg.GetValue("graphics", "tilt_shift", TiltShift);
            // Clamping keeps a hand-edited 5 from indexing past DensityNames, so it becomes 2.
            DecorationDensity = Math.Clamp((int)cfg.GetValue("graphics", "decoration", DecorationDensity), 0, 2);
            Grid = (GridKind)(int)cfg.GetValue("graphics", "grid", (int)Grid);
            ShowDebug = (bool)cfg.GetValue("graphics", "debug", ShowDebug);
            VolumeMaster = Volume(cfg, "master", VolumeMaster);
            VolumeMusic = Volume(cfg, "music", VolumeMusic);
            VolumeSfx = Volume(cfg, "sfx", VolumeSfx);
            VolumeAmbience = Volume(cfg, "ambience", VolumeAmbience);
            VolumeUi = Volume(cfg, "ui", VolumeUi);
            PlayerName = (string)cfg.GetValue("profile", "name", PlayerName);
            PlayerKey = (string)cfg.GetValue("profile", "key", PlayerKey);
            LastAddress = (string)cfg.GetValue("profile", "last_address", LastAddress);
            // Only actions with a saved controls entry become overrides. Keys are stored as long,
            // matching Save.
            foreach (var a in Actions)
                if (cfg.HasSectionKey("controls", a.Id))
                    Bindings[a.Id] = (Key)(long)cfg.GetValue("controls", a.Id);
        }
        ApplyControls();
        ApplyVideo();
        // Saving straight away keeps the generated identity from changing on the next launch.
        if (string.IsNullOrEmpty(PlayerKey)) { PlayerKey = Guid.NewGuid().ToString("N"); Save(); }
    }

    public static void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("video", "window", (int)Window);
        cfg.SetValue("video", "resolution", Resolution);
        cfg.SetValue("video", "vsync", VSync);
        cfg.SetValue("graphics", "outline", Outline);
        cfg.SetValue("graphics", "tilt_shift", TiltShift);
        cfg.SetValue("graphics", "decoration", DecorationDensity);
        cfg.SetValue("graphics", "grid", (int)Grid);
        cfg.SetValue("graphics", "debug", ShowDebug);
        cfg.SetValue("audio", "master", VolumeMaster);
        cfg.SetValue("audio", "music", VolumeMusic);
        cfg.SetValue("audio", "sfx", VolumeSfx);
        cfg.SetValue("audio", "ambience", VolumeAmbience);
        cfg.SetValue("audio", "ui", VolumeUi);
        cfg.SetValue("profile", "name", PlayerName);
        cfg.SetValue("profile", "key", PlayerKey);
        cfg.SetValue("profile", "last_address", LastAddress);
        // Writes the effective key for every action, defaults included, so after the first save
        // each action loads as an override.
        foreach (var a in Actions) cfg.SetValue("controls", a.Id, (long)BindingOf(a.Id));
        cfg.Save(Path);
    }

    /// <summary>
    /// The clamp only applies on load, where a stored 1.5 reads back as 1.0; Save writes whatever
    /// value is held.
    /// </summary>
    static float Volume(ConfigFile cfg, string key, float fallback) =>
        Math.Clamp((float)cfg.GetValue("audio", key, fallback), 0f, 1f);

    /// Fires on every slider tick so values preview instantly.
    public static event Action? AudioChanged;

    public static void PreviewAudio() => AudioChanged?.Invoke();                 // no disk write

    /// <summary>
    /// Unlike Commit, this does not reapply video or raise Changed.
    /// </summary>
    public static void CommitAudio()
    {
        Save();
        AudioChanged?.Invoke();
    }

    public static event Action? Changed;

    /// Saves and applies video immediately, then notifies listeners.
    public static void Commit() { Save(); ApplyVideo(); Changed?.Invoke(); }

    /// <summary>
    /// Swaps on conflict. If move_up is W and sprint is Shift, rebinding sprint to W gives move_up
    /// Shift. The engine and the file are then updated through ApplyControls and Commit.
    /// </summary>
    public static void Rebind(string action, Key key)
    {
        var old = BindingOf(action);
        foreach (var a in Actions)
            if (a.Id != action && BindingOf(a.Id) == key) Bindings[a.Id] = old;
        Bindings[action] = key;
        ApplyControls();
        Commit();
    }

    public static void ResetControls()
    {
        // Removing all overrides makes BindingOf return each Default again.
        Bindings.Clear();
        ApplyControls();
        Commit();
    }

    /// <summary>
    /// Must run after any binding change, since InputMap only sees what is pushed here. Each
    /// action's events are erased and rebuilt as physical-key events.
    /// </summary>
    static void ApplyControls()
    {
        foreach (var a in Actions)
        {
            if (!InputMap.HasAction(a.Id)) InputMap.AddAction(a.Id);
            InputMap.ActionEraseEvents(a.Id);
            // Distinct stops a duplicate event when the bound key equals an extra, such as move_up
            // rebound to Up.
            foreach (var k in new[] { BindingOf(a.Id) }.Concat(a.Extra).Distinct())
                InputMap.ActionAddEvent(a.Id, new InputEventKey { PhysicalKeycode = k });
        }
    }

    static void ApplyVideo()
    {
        // No window exists without a display, so video settings are skipped in headless runs.
        if (DisplayServer.GetName() == "headless") return;
        DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled
            : DisplayServer.VSyncMode.Disabled);
        switch (Window)
        {
            case WindowKind.Fullscreen:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
                break;
            // Borderless uses Godot's non-exclusive Fullscreen mode, and Fullscreen uses the
            // exclusive one.
            case WindowKind.Borderless:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
                break;
            default:
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
                var screen = DisplayServer.ScreenGetSize();
                // Resolution only applies here and is capped to the screen, then centred. For
                // example, 1600x900 on a 1920x1080 screen sits offset by (160, 90), while
                // 2560x1440 shrinks to 1920x1080 at the screen origin.
                var size = new Vector2I(Math.Min(Resolution.X, screen.X), Math.Min(Resolution.Y, screen.Y));
                DisplayServer.WindowSetSize(size);
                DisplayServer.WindowSetPosition(DisplayServer.ScreenGetPosition() + (screen - size) / 2);
                break;
        }
    }
}
