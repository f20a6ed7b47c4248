/*
 * Builds a modal settings overlay with tabs for video, graphics, audio and key bindings, and
 * writes each change straight into GameSettings. _Ready builds the whole tree once and hides it.
 * Open shows the overlay and rebuilds the key list. Close cancels any pending rebind, hides the
 * overlay and raises Closed. Rebinding works in two steps: clicking a key button records the
 * action and button, and the next fresh key press in _Input either stores the new binding or
 * cancels. Esc pressed with no rebind pending closes the window.
 */
using Torteza.Audio;
using Torteza.Game;
using Godot;

namespace Torteza.UI;

/// <summary>Settings as its own window (toolbar / Esc), not a player tab: own entry, own panel.</summary>
public partial class SettingsWindow : Control
{
    /// <summary>
    /// Assigned in _Ready; the null-forgiving default relies on _Ready running before anything
    /// reads it.
    /// </summary>
    TabContainer _tabs = null!;
    /// <summary>
    /// Created by ControlsTab and repopulated by RefreshControls, so Open must not be called before
    /// _Ready has built the tabs.
    /// </summary>
    VBoxContainer _controlsList = null!;

    /// <summary>
    /// Pending-rebind state: StartRebind sets this and _waitingButton together and CancelRebind
    /// clears both; while it is non-null, the next key press is captured as a binding.
    /// </summary>
    string? _waitingAction;
    Button? _waitingButton;

    /// <summary>
    /// Raised at the end of Close, whether the close came from the button or from Esc.
    /// </summary>
    public event System.Action? Closed;

    public override void _Ready()
    {
        Name = "Settings";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop makes the full-screen overlay consume mouse input, so clicks do not fall through to
        // whatever lies beneath while it is open.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;

        // Semi-transparent backdrop (60% alpha) covering the whole screen behind the centred
        // panel.
        var dim = new ColorRect { Color = new Color(0.06f, 0.04f, 0.02f, 0.60f) };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var centre = new CenterContainer();
        centre.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(centre);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(720, 580), ThemeTypeVariation = UiTheme.Window };
        centre.AddChild(panel);

        var pad = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            pad.AddThemeConstantOverride("margin_" + side, 4);
        panel.AddChild(pad);

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 12);
        pad.AddChild(outer);

        outer.AddChild(UiKit.Title("Configurações"));

        _tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        outer.AddChild(_tabs);
        _tabs.AddChild(VideoTab());
        _tabs.AddChild(GraphicsTab());
        _tabs.AddChild(AudioTab());
        _tabs.AddChild(ControlsTab());

        // Passing Close here means the button and Esc go through the same path, including
        // cancelling a rebind and raising Closed.
        var close = UiKit.Button("Fechar", Close, kit: true);
        close.CustomMinimumSize = new Vector2(160, UiKit.ButtonHeight);
        close.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        outer.AddChild(close);
    }

    public void Open()
    {
        Visible = true;
        RefreshControls();
    }

    public void Close()
    {
        CancelRebind();
        Visible = false;
        Closed?.Invoke();
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh key presses while the window is visible are handled; releases, auto-repeat
        // echoes and non-key events are ignored, so holding a key neither rebinds twice nor closes
        // the window.
        if (!Visible || @event is not InputEventKey k || !k.Pressed || k.Echo) return;

        if (_waitingAction is { } waiting)
        {
            // Esc during a rebind only cancels and leaves the old binding in place. The physical
            // keycode is stored, so a binding follows the key's position rather than its printed
            // letter.
            if (k.PhysicalKeycode != Key.Escape)
                GameSettings.Rebind(waiting, k.PhysicalKeycode);
            CancelRebind();
            // Rebuilds the rows so the button shows the key now stored for the action instead of
            // the prompt text.
            RefreshControls();
        }
        else if (k.PhysicalKeycode == Key.Escape)
        {
            Close();
        }
        else return;

        // Reached only from the two branches above. Any other key falls out through the early
        // return and stays available to other nodes.
        GetViewport().SetInputAsHandled();
    }

    static VBoxContainer Tab(string name)
    {
        var tab = new VBoxContainer { Name = name };
        tab.AddThemeConstantOverride("separation", 12);
        return tab;
    }

    /// <summary>
    /// Puts the label on the left and the control at a fixed 260×36 on the right. Focus is
    /// disabled, so key presses are not taken by the focused widget and remain free for _Input and
    /// rebinding.
    /// </summary>
    static HBoxContainer Row(VBoxContainer tab, string label, Control control)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);
        var l = UiKit.Label(label, 16);
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(l);
        control.CustomMinimumSize = new Vector2(260, 36);
        control.FocusMode = FocusModeEnum.None;
        row.AddChild(control);
        tab.AddChild(row);
        return row;
    }

    /// <summary>
    /// The callback receives the chosen item's index, narrowed from Godot's long to int.
    /// </summary>
    static OptionButton Options(string[] items, int selected, System.Action<int> onChange)
    {
        var button = new OptionButton();
        foreach (var item in items) button.AddItem(item);
        button.Selected = selected;
        button.ItemSelected += i => onChange((int)i);
        return button;
    }

    static CheckButton Toggle(bool value, System.Action<bool> onChange)
    {
        var toggle = new CheckButton { ButtonPressed = value };
        toggle.Toggled += v => onChange(v);
        return toggle;
    }

    Control VideoTab()
    {
        var tab = Tab("Vídeo");

        Row(tab, "Modo da janela", Options(
            ["Janela", "Tela cheia", "Janela sem bordas"],
            (int)GameSettings.Window,
            i => { GameSettings.Window = (GameSettings.WindowKind)i; GameSettings.Commit(); }));

        var labels = System.Array.ConvertAll(GameSettings.Resolutions, r => $"{r.X} × {r.Y}");
        // IndexOf returns -1 when the saved resolution is not in the list; Max clamps that to 0,
        // so the first entry is shown as selected instead of failing.
        int current = System.Array.IndexOf(GameSettings.Resolutions, GameSettings.Resolution);
        Row(tab, "Resolução (modo janela)", Options(labels, System.Math.Max(current, 0),
            i => { GameSettings.Resolution = GameSettings.Resolutions[i]; GameSettings.Commit(); }));

        Row(tab, "V-Sync",
            Toggle(GameSettings.VSync, v => { GameSettings.VSync = v; GameSettings.Commit(); }));

        tab.AddChild(UiKit.Label("Tela cheia usa a resolução do monitor; a interface acompanha o tamanho da janela.", 13, 0.55f));
        return tab;
    }

    Control GraphicsTab()
    {
        var tab = Tab("Gráficos");

        Row(tab, "Contorno de ilustração",
            Toggle(GameSettings.Outline, v => { GameSettings.Outline = v; GameSettings.Commit(); }));
        Row(tab, "Efeito miniatura (desfoque nas bordas)",
            Toggle(GameSettings.TiltShift, v => { GameSettings.TiltShift = v; GameSettings.Commit(); }));
        // The selected index is stored directly as DecorationDensity, so DensityNames must be
        // ordered to match those values.
        Row(tab, "Decoração do chão", Options(GameSettings.DensityNames, GameSettings.DecorationDensity,
            i => { GameSettings.DecorationDensity = i; GameSettings.Commit(); }));
        Row(tab, "Grade do chão", Options(["Só construindo", "Sempre"], (int)GameSettings.Grid,
            i => { GameSettings.Grid = (GameSettings.GridKind)i; GameSettings.Commit(); }));
        Row(tab, "Informações de debug",
            Toggle(GameSettings.ShowDebug, v => { GameSettings.ShowDebug = v; GameSettings.Commit(); }));

        return tab;
    }

    /// <summary>
    /// Maps a 0–1 volume onto a 0–100 slider in whole steps; for example, 0.734 shows as 73. Each
    /// change writes v/100 back and previews the sound, while committing waits until the drag ends.
    /// </summary>
    static HSlider Volume(float value, System.Action<float> set)
    {
        var slider = new HSlider
        {
            MinValue = 0, MaxValue = 100, Step = 1,
            Value = Mathf.Round(value * 100f),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        slider.ValueChanged += v => { set((float)v / 100f); GameSettings.PreviewAudio(); };
        slider.DragEnded += _ => GameSettings.CommitAudio();
        return slider;
    }

    Control AudioTab()
    {
        var tab = Tab("Áudio");

        Row(tab, "Volume geral", Volume(GameSettings.VolumeMaster, v => GameSettings.VolumeMaster = v));
        Row(tab, "Música", Volume(GameSettings.VolumeMusic, v => GameSettings.VolumeMusic = v));
        Row(tab, "Efeitos (máquinas, passos, construção)", Volume(GameSettings.VolumeSfx, v => GameSettings.VolumeSfx = v));
        Row(tab, "Ambiente (natureza, água)", Volume(GameSettings.VolumeAmbience, v => GameSettings.VolumeAmbience = v));
        Row(tab, "Interface", Volume(GameSettings.VolumeUi, v => GameSettings.VolumeUi = v));

        // The sound count is read once, when the tab is built, and is not refreshed afterwards.
        tab.AddChild(UiKit.Label($"Sons encontrados: {SoundBank.Count}. Arquivos novos em assets/audio entram ao reabrir o jogo.", 13, 0.55f));
        return tab;
    }

    Control ControlsTab()
    {
        var tab = Tab("Controles");

        tab.AddChild(UiKit.Label("Clique numa ação e aperte a nova tecla (Esc cancela). Esc, 1–9 e o mouse são fixos.", 13, 0.6f));

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 300) };
        tab.AddChild(scroll);
        _controlsList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _controlsList.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_controlsList);

        // Resetting is followed by a rebuild so that every button shows the restored default key.
        var reset = UiKit.Button("Restaurar teclas padrão", () => { GameSettings.ResetControls(); RefreshControls(); }, kit: false);
        reset.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        tab.AddChild(reset);

        return tab;
    }

    void RefreshControls()
    {
        // QueueFree removes the old rows at the end of the frame, while the new rows are added
        // straight away.
        foreach (var child in _controlsList.GetChildren(false)) child.QueueFree();

        foreach (var action in GameSettings.Actions)
        {
            // Copied into a local that the Pressed handler below captures, so each button rebinds
            // its own action.
            string id = action.Id;
            var row = new HBoxContainer();
            var label = UiKit.Label(action.Label);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(label);

            var keyButton = new Button
            {
                Name = "Bind_" + id,
                Text = GameSettings.KeyName(GameSettings.BindingOf(id)),
                CustomMinimumSize = new Vector2(180, 34),
                FocusMode = FocusModeEnum.None,
                TooltipText = action.Extra.Length > 0
                    ? "Também: " + string.Join(", ", System.Array.ConvertAll(action.Extra, GameSettings.KeyName))
                    : "",
            };
            keyButton.Pressed += () => StartRebind(id, keyButton);
            row.AddChild(keyButton);

            _controlsList.AddChild(row);
        }
    }

    void StartRebind(string action, Button button)
    {
        CancelRebind();          // restore any other button that was mid-way through
        _waitingAction = action;
        _waitingButton = button;
        button.Text = "Aperte uma tecla…";
    }

    void CancelRebind()
    {
        // The button may belong to a row already freed by RefreshControls, for example after the
        // reset button, so it is checked before its label is restored.
        if (_waitingButton is { } button && _waitingAction is { } action && GodotObject.IsInstanceValid(button))
            button.Text = GameSettings.KeyName(GameSettings.BindingOf(action));
        _waitingAction = null;
        _waitingButton = null;
    }
}
