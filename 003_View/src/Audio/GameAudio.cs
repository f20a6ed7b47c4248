/*
 * Runs the game's sound as one autoload node. On startup it creates any missing Music, Sfx,
 * Ambience and Ui buses, applies the volumes from GameSettings, and reapplies them whenever those
 * settings change. It also builds pools of flat and 3D voices for one-shot sounds, two music
 * voices that crossfade, and one stinger voice. Every request is counted in Requests and draws its
 * stream from SoundBank; when no stream is found the call does nothing. Music is driven by
 * SetMusicContext plus _Process. LoopLayer is a separate helper that owns two voices under a
 * parent and needs its Update called every frame.
 */
using System.Collections.Generic;
using Torteza.Game;
using Godot;

namespace Torteza.Audio;

/// <summary>
/// Barramento de som. Autoload único; tudo passa por <see cref="SoundBank"/>.
///
/// • Música: o sistema aceita o que existir no banco e fica em silêncio se nada existir —
///   não quebra nem toca placeholder.
/// </summary>
public partial class GameAudio : Node
{
    public const string MusicBus = "Music";
    public const string SfxBus = "Sfx";
    public const string AmbienceBus = "Ambience";
    public const string UiBus = "Ui";

    /// <summary>
    /// Counts every id passed to Play, PlayAt or PlayStinger, including ids SoundBank has no stream
    /// for, because Count runs before Pick.
    /// </summary>
    private readonly Dictionary<string, int> _requests = new();
    public Dictionary<string, int> Requests => _requests;

    private const int FlatVoices = 12;
    private const int SpatialVoices = 24;
    private const float MusicDb = -4f;
    private readonly List<AudioStreamPlayer> _flat = new();
    private readonly List<AudioStreamPlayer3D> _spatial = new();
    /// <summary>
    /// Two music voices; _musicActive indexes the one being played or faded in, and _Process fades
    /// the other one out.
    /// </summary>
    private readonly AudioStreamPlayer[] _music = new AudioStreamPlayer[2];
    private int _musicActive;
    private MusicContext _context;
    private readonly RandomNumberGenerator _rng = new();

    public static GameAudio? Instance { get; private set; }

    /// <summary>
    /// Set on entering the tree, before _Ready; _ExitTree clears it only if it still points to this
    /// node.
    /// </summary>
    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        Name = nameof(GameAudio);
        // Always, so music fades and gaps keep advancing while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        EnsureBuses();
        ApplyVolumes();
        GameSettings.AudioChanged += ApplyVolumes;

        for (var i = 0; i < FlatVoices; i++)
            _flat.Add(AddVoice(new AudioStreamPlayer { Bus = SfxBus }, $"Flat{i}"));
        for (var i = 0; i < SpatialVoices; i++)
            _spatial.Add(AddVoice(new AudioStreamPlayer3D { Bus = SfxBus,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance, UnitSize = 4f, MaxDistance = 32f }, $"Spatial{i}"));
        for (var i = 0; i < 2; i++)
            _music[i] = AddVoice(new AudioStreamPlayer { Bus = MusicBus, VolumeDb = -80f }, $"Music{i}");
        // _stinger is only assigned here, so PlayStinger needs _Ready to have run first.
        _stinger = AddVoice(new AudioStreamPlayer { Bus = MusicBus }, "Stinger");

        // Um som por clique de botão, em qualquer que seja a tela — nenhuma cena precisa conhecer
        // o áudio, e um botão novo já nasce com feedback.
        GetTree().NodeAdded += OnNodeAdded;

        GD.Print($"[Áudio] {SoundBank.Count} sons em {SoundBank.Root}");
    }

    // Todo nó que entra na árvore passa por aqui — é onde os botões ganham o clique.
    private void OnNodeAdded(Node node)
    {
        // Only buttons added to the tree after this handler is connected are hooked; setting the
        // meta "no_click_sound" opts a button out.
        if (node is BaseButton button && !button.HasMeta("no_click_sound"))
            button.Pressed += () => Play("ui_click", UiBus, volumeDb: 0f, pitchJitter: 0.03f);
    }

    public override void _ExitTree()
    {
        GameSettings.AudioChanged -= ApplyVolumes;
        if (Instance == this) Instance = null;
    }

    private T AddVoice<T>(T node, string name) where T : Node
    {
        node.Name = name;
        AddChild(node);
        return node;
    }

    private static void EnsureBuses()
    {
        foreach (var bus in new[] { MusicBus, SfxBus, AmbienceBus, UiBus })
        {
            // A new bus is appended at the end, so its index is BusCount - 1; it is then named and
            // routed to Master.
            if (AudioServer.GetBusIndex(bus) >= 0)
                continue;
            AudioServer.AddBus();
            var index = AudioServer.BusCount - 1;
            AudioServer.SetBusName(index, bus);
            AudioServer.SetBusSend(index, "Master");
        }
    }

    private static void ApplyVolumes()
    {
        SetBus("Master", GameSettings.VolumeMaster);
        SetBus(MusicBus, GameSettings.VolumeMusic);
        SetBus(SfxBus, GameSettings.VolumeSfx);
        SetBus(AmbienceBus, GameSettings.VolumeAmbience);
        SetBus(UiBus, GameSettings.VolumeUi);
    }

    private static void SetBus(string bus, float linear)
    {
        var index = AudioServer.GetBusIndex(bus);
        if (index < 0)
            return;
        // At or below 0.001 the bus is muted, and the level is floored at 0.001 to avoid
        // LinearToDb(0); for example, 0.5 gives about -6 dB.
        AudioServer.SetBusMute(index, linear <= 0.001f);
        AudioServer.SetBusVolumeDb(index, Mathf.LinearToDb(Mathf.Max(linear, 0.001f)));
    }

    /// <summary>Toca um som sem posição (UI, ganho, recompensa).</summary>
    public void Play(string id, string bus = SfxBus, float volumeDb = 0f, float pitchJitter = 0.05f)
    {
        Count(id);
        var stream = SoundBank.Pick(id);
        if (stream == null)
            return;
        // Free returns an idle voice or steals a busy one, so Stop clears it before it is reused.
        var player = Free(_flat);
        player.Stop();
        player.Bus = bus;
        player.Stream = stream;
        player.VolumeDb = volumeDb;
        // With the default jitter of 0.05, PitchScale falls between 0.95 and 1.05.
        player.PitchScale = 1f + _rng.RandfRange(-pitchJitter, pitchJitter);
        player.Play();
    }

    /// <summary>Toca um som num ponto 3D (combate, obstáculo).</summary>
    public void PlayAt(string id, Vector3 position, float volumeDb = 0f, float pitchJitter = 0.06f)
    {
        Count(id);
        var stream = SoundBank.Pick(id);
        if (stream == null)
            return;
        var player = Free(_spatial);
        player.Stop();
        player.Stream = stream;
        player.GlobalPosition = position;
        player.VolumeDb = volumeDb;
        player.PitchScale = 1f + _rng.RandfRange(-pitchJitter, pitchJitter);
        player.Play();
    }

    /// <summary>
    /// GetValueOrDefault yields 0 for an unseen id, so the first request stores 1.
    /// </summary>
    private void Count(string id) => _requests[id] = _requests.GetValueOrDefault(id) + 1;

    /// <summary>
    /// Returns the first voice whose playing property is false; otherwise it returns the one with
    /// the largest playback position. It reads properties by name, which works for both player
    /// types. It reads voices[0], so the list must not be empty.
    /// </summary>
    private static T Free<T>(List<T> voices) where T : Node
    {
        foreach (var voice in voices)
            if (!(bool)voice.Get("playing"))
                return voice;
        // nenhuma livre: rouba a mais antiga (recusar o som novo é pior)
        var oldest = voices[0];
        var longest = -1.0;
        foreach (var voice in voices)
        {
            var position = (double)voice.Call("get_playback_position");
            if (position > longest)
            {
                longest = position;
                oldest = voice;
            }
        }
        return oldest;
    }

    // ---------------------------------------------------------------- música
    private double _gapLeft;
    private float _musicGain;
    // A música abaixa enquanto o stinger toca.
    private double _duckLeft;
    private AudioStreamPlayer _stinger = null!;

    public void SetMusicContext(MusicContext context)
    {
        if (context == _context)
            return;
        // True when leaving a real context rather than starting from None.
        var mid = _context != MusicContext.None;
        _context = context;
        // If the active voice is playing, the roles swap: the former active voice fades out in
        // _Process, and the voice that becomes active is stopped even if it was still fading out.
        // The new track waits a 2 s gap. If nothing is playing, the wait is 2 s after a real
        // context or 0.5 s after None.
        if (_music[_musicActive].Playing)
        {
            _musicActive = 1 - _musicActive;
            _music[_musicActive].Stop(); // a voz que ainda apagava não volta
            _gapLeft = 2.0; // atravessa, não corta
        }
        else
            _gapLeft = mid ? 2.0 : 0.5;
    }

    public void PlayStinger(string id)
    {
        Count(id);
        var stream = SoundBank.Pick(id);
        if (stream == null)
            return;
        _stinger.Stream = stream;
        _stinger.VolumeDb = MusicDb;
        _stinger.Play();
        // The duck lasts one stinger length; while it runs, _Process scales the music gain by
        // 0.25.
        _duckLeft = stream.GetLength();
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        _duckLeft = Mathf.Max(0.0, _duckLeft - delta);
        var cur = _music[_musicActive];
        var other = _music[1 - _musicActive];
        if (other.Playing)
        {
            // Fades at 15 dB per second, so from about -4 dB it takes roughly 3.7 s to reach -59
            // dB and stop.
            other.VolumeDb = Mathf.MoveToward(other.VolumeDb, -60f, 15f * dt);
            if (other.VolumeDb <= -59f)
                other.Stop();
        }

        // The context name is lowercased; for example, MusicContext.Menu looks up "music_menu".
        var wanted = _context == MusicContext.None ? null : $"music_{_context.ToString().ToLowerInvariant()}";
        if (!cur.Playing && wanted != null)
        {
            // The gap only counts down while the active voice is silent and a context is set; if
            // Pick returns null, the gap stays at or below zero and the lookup retries every
            // frame.
            _gapLeft -= delta;
            if (_gapLeft <= 0.0)
            {
                var stream = SoundBank.Pick(wanted);
                if (stream != null)
                {
                    cur.Stream = stream;
                    _musicGain = 0f;
                    cur.VolumeDb = -60f;
                    cur.Play();
                    GD.Print($"[Áudio] música: {stream.ResourcePath.GetFile()} ({_context})");
                    // This becomes the silence after the new track ends: 3 s for Menu, or 25–70 s
                    // otherwise.
                    _gapLeft = _context == MusicContext.Menu ? 3.0 : _rng.RandfRange(25.0f, 70.0f);
                }
            }
        }

        if (cur.Playing)
        {
            // Gain rises from 0 to 1 over 3 s. At full gain with the duck on, the level is -4 +
            // LinearToDb(0.25), about -16 dB.
            _musicGain = Mathf.MoveToward(_musicGain, 1f, dt / 3f);
            var duck = _duckLeft > 0 ? 0.25f : 1f;
            cur.VolumeDb = MusicDb + Mathf.LinearToDb(Mathf.Max(0.001f, _musicGain * duck));
        }
    }
}

/// <summary>
/// Uma camada de loop com crossfade. Duas vozes alternadas: quando a corrente chega perto do fim,
/// a outra toca uma nova escolha do mesmo som e a atual apaga.
/// </summary>
public sealed class LoopLayer
{
    private readonly Node[] _players = new Node[2];
    /// <summary>
    /// _gain is each voice's crossfade weight, and _volume is the layer's overall level, which
    /// moves toward Target; a voice's output is their product.
    /// </summary>
    private readonly float[] _gain = new float[2];
    private int _active;
    private string? _id;
    private float _volume;

    /// <summary>
    /// Adds two children to parent, either flat players or 3D ones with inverse-distance
    /// attenuation.
    /// </summary>
    public LoopLayer(Node parent, string bus, bool positional, string name)
    {
        for (var i = 0; i < 2; i++)
        {
            Node player;
            if (!positional)
                player = new AudioStreamPlayer { Bus = bus };
            else
                player = new AudioStreamPlayer3D { Bus = bus,
                    AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance, UnitSize = 4f, MaxDistance = 30f };
            player.Name = $"{name}_{i}";
            parent.AddChild(player);
            _players[i] = player;
        }
    }

    /// <summary>Volume-alvo 0–1.</summary>
    public float Target { get; set; }
    public float BaseDb { get; set; }
    public float FadeSpeed { get; set; } = 1.5f;
    public string? Id => _id;
    public bool Audible => _volume > 0.001f;

    /// <summary>
    /// Only 3D voices take the position; flat voices ignore it.
    /// </summary>
    public Vector3 Position { set { foreach (var player in _players) if (player is Node3D node) node.GlobalPosition = value; } }

    /// <summary><paramref name="id"/> nulo apaga com fade.</summary>
    public void SetSound(string? id)
    {
        // Repeating the same id does nothing. A null id keeps the voices, and Update fades _volume
        // to 0 and then stops them. A new id starts on the inactive voice, so it crossfades from
        // the current one.
        if (id == _id)
            return;
        _id = id;
        if (id == null)
            return; // fica apagando pelo fade
        Start(1 - _active);
    }

    public void Update(float delta)
    {
        // The goal is 0 when there is no id or SoundBank lacks it, which makes the layer fade out.
        var goal = _id != null && SoundBank.Has(_id) ? Mathf.Clamp(Target, 0f, 1f) : 0f;
        _volume = Mathf.MoveToward(_volume, goal, FadeSpeed * delta);

        var cur = _players[_active];
        if (_volume > 0.001f && _id != null)
        {
            if (!Playing(cur))
                Start(_active);
            else
            {
                // a outra voz entra antes do fim da atual
                var left = Remaining(cur);
                // For example, a 4 s clip starts its successor when less than 0.6 s remains.
                if (left < CrossfadeFor(cur))
                    Start(1 - _active);
            }
        }

        for (var i = 0; i < 2; i++)
        {
            var wanted = i == _active ? 1f : 0f;
            // The rate is 1 / crossfade, so a gain crosses the full 0–1 range in one crossfade
            // time; the 0.1 s floor caps the rate at 10 per second.
            var fade = 1f / Mathf.Max(0.1f, CrossfadeFor(_players[i]));
            _gain[i] = Mathf.MoveToward(_gain[i], wanted, fade * delta);
            var player = _players[i];
            var volume = _gain[i] * _volume;
            // Voices this quiet are stopped, and their volume is not written.
            if (volume <= 0.0005f)
            {
                if (Playing(player))
                    player.Call("stop");
                continue;
            }
            player.Set("volume_db", BaseDb + Mathf.LinearToDb(volume));
        }
    }

    public void Stop()
    {
        _id = null; _volume = 0f;
        foreach (var player in _players)
            player.Call("stop");
    }

    private void Start(int index)
    {
        var stream = _id == null ? null : SoundBank.Pick(_id);
        if (stream == null)
            return;
        var player = _players[index];
        player.Set("stream", stream);
        player.Set("volume_db", -80f);
        player.Call("play");
        // Gain starts at 1 only when the active voice restarts while the other voice is silent;
        // otherwise it starts at 0 and fades in as the new active voice.
        _gain[index] = index == _active && !Playing(_players[1 - index]) ? 1f : 0f;
        _active = index;
    }

    private static bool Playing(Node p) => (bool)p.Get("playing");

    private static float Remaining(Node p)
    {
        var stream = (AudioStream?)p.Get("stream");
        if (stream == null)
            return 0f;
        // For example, a 10 s stream at position 9.2 leaves 0.8 s.
        return (float)(stream.GetLength() - (double)p.Call("get_playback_position"));
    }

    /// <summary>15% da duração do som, entre 0,08 e 2 s; 0,3 s sem som.</summary>
    private static float CrossfadeFor(Node p)
    {
        var length = ((AudioStream?)p.Get("stream"))?.GetLength() ?? 0.0;
        // For example, a 0.3 s clip gives 0.045, which is raised to 0.08; a 20 s clip gives 3,
        // which is capped at 2.
        return length <= 0 ? 0.3f : (float)Mathf.Clamp(length * 0.15, 0.08, 2.0);
    }
}
