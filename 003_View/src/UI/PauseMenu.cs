/*
 * Builds a pause overlay in code on its own canvas layer; Escape opens and closes it, and opening
 * pauses the simulation host while closing resumes it. Its buttons call into the host and the game
 * session to save, open the world to others, show settings, or leave to the menu. While the
 * overlay is open, each frame rewrites the title, the button visibility and a co-op label. These
 * depend on whether the host is online or a client, and on whether the session holds a client or a
 * server. A second label shows short messages that a countdown in the per-frame update clears.
 */
using System.Linq;
using Torteza.Game;
using Torteza.Net;
using Godot;

namespace Torteza.UI;

/// <summary>Pause menu: the world stays visible behind a translucent scrim, with the
/// house window palette. When hosting or visiting another world it also shows the
/// co-op status.</summary>
public partial class PauseMenu : CanvasLayer
{
    private SimulationHost _host = null!;
    private Control _root = null!;
    private Label _status = null!;
    private double _statusTimer;
    private SettingsWindow _settings = null!;
    private Label _title = null!;
    private Button _saveButton = null!;
    private Button _hostButton = null!;
    private Button _leaveButton = null!;
    private Label _coop = null!;

    public override void _Ready()
    {
        // A canvas layer draws above layers with lower numbers, so the menu covers the normal game
        // UI.
        Layer = 10;
        _host = GetNode<SimulationHost>("%SimulationHost");

        // The root's Visible flag is the only open or closed state; input handling, the per-frame
        // update, Open and Close all read or set it.
        _root = new Control { Name = "Root", Visible = false };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // Translucent scrim so the world stays visible behind the menu.
        var scrim = new ColorRect { Color = new Color(0.06f, 0.04f, 0.02f, 0.60f) };
        scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(scrim);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(center);

        var panel = new PanelContainer { ThemeTypeVariation = UiTheme.Window };
        center.AddChild(panel);
        var content = new VBoxContainer { CustomMinimumSize = new Vector2(360, 0) };
        content.AddThemeConstantOverride("separation", 10);
        panel.AddChild(content);

        _title = UiKit.Title("Pausado", 40);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(_title);
        content.AddChild(UiKit.Ornament(300));
        content.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });

        content.AddChild(UiKit.Button("Continuar", Close, center: true));
        _saveButton = UiKit.Button("Salvar", () => { _host.Save(); ShowStatus("Jogo salvo."); });
        content.AddChild(_saveButton);
        _hostButton = UiKit.Button("Abrir para amigos", OpenToFriends);
        _hostButton.TooltipText = $"Outros jogadores entram no seu mundo pelo menu Multijogador (porta UDP {Protocol.DefaultPort}).";
        content.AddChild(_hostButton);
        // The lambda reads _settings when clicked, so it can be created later in this method.
        content.AddChild(UiKit.Button("Configurações", () => _settings.Open()));
        _leaveButton = UiKit.Button("Salvar e voltar ao menu", () =>
        {
            _host.Save();
            GameSession.Instance.ReturnToMenu();
        });
        content.AddChild(_leaveButton);

        _coop = new Label
        {
            Name = "CoopInfo",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(420, 0),
        };
        _coop.AddThemeColorOverride("font_color", UiTheme.Info);
        _coop.AddThemeFontSizeOverride("font_size", 14);
        content.AddChild(_coop);

        _status = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _status.AddThemeColorOverride("font_color", UiTheme.Good);
        content.AddChild(_status);

        _settings = new SettingsWindow();
        _root.AddChild(_settings);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Echo false ignores key repeat, so holding Escape toggles once instead of flickering.
        if (@event is InputEventKey { Pressed: true, Echo: false, PhysicalKeycode: Key.Escape })
        {
            if (_root.Visible) Close(); else Open();
            // Marks the key as consumed so other unhandled-input handlers do not also react to the
            // same Escape.
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        if (_root.Visible)
            RefreshCoop();        // ping + who is connected, live

        // A status message set by ShowStatus lasts 2.5 seconds, which is about 150 frames at 60
        // fps. The first frame that takes the timer to zero or below clears the text, and later
        // frames return here early.
        if (_statusTimer <= 0) return;
        _statusTimer -= delta;
        if (_statusTimer <= 0) _status.Text = "";
    }

    private void Open()
    {
        _root.Visible = true;
        _host.Paused = true;
        // Drops any leftover message; a timer that is still running later clears an already empty
        // label.
        _status.Text = "";
        RefreshCoop();
    }

    /// <summary>Opens the running world to friends and shows the result, or the error
    /// message when it could not be opened.</summary>
    private void OpenToFriends()
    {
        // A null result counts as success; any string returned is shown as the error.
        var err = GameSession.Instance.OpenToFriends(_host.World, Protocol.DefaultPort, true);
        ShowStatus(err ?? "Mundo aberto para amigos!");
        RefreshCoop();
    }

    private void RefreshCoop()
    {
        var session = GameSession.Instance;
        _title.Text = _host.IsOnline ? "Menu" : "Pausado";

        // A client hides Save and gets the "leave world" label, and any online state hides the
        // host button.
        _saveButton.Visible = !_host.IsClient;            // only the host owns the save
        _hostButton.Visible = !_host.IsOnline;
        _leaveButton.Text = _host.IsClient ? "Sair do mundo" : "Salvar e voltar ao menu";

        // The client is checked first, so if the session held both, the client text would be
        // shown.
        if (session.Client != null)
        {
            _coop.Text = $"No mundo de outra pessoa · ping {session.Client.Ping} ms\n" +
                         "O mundo continua rodando enquanto o menu está aberto.";
            return;
        }
        if (session.Server != null)
        {
            // Snapshots the clients once so the count and the joined names come from the same
            // list.
            var clients = session.Server.Clients.ToList();
            var who = clients.Count == 0 ? "ninguém conectado ainda"
                                         : string.Join(", ", clients.Select(c => $"{c.Name} ({c.Ping} ms)"));
            var ips = GameSession.LanAddresses();
            _coop.Text = $"Aberto para amigos na porta UDP {session.Server.Port} · {who}\n"
                + (ips.Count > 0
                    ? "Mesma rede: " + string.Join("  ou  ", ips.Select(address => $"{address}:{session.Server.Port}")) + "\n"
                    : "")
                + session.HostingStatus + "\n"
                + "O mundo continua rodando enquanto o menu está aberto.";
            return;
        }
        // Offline, the co-op label is emptied so no stale status stays visible.
        _coop.Text = "";
    }

    private void Close()
    {
        _root.Visible = false;
        // Unpauses unconditionally, even if something else had paused the host.
        _host.Paused = false;
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        // A new message restarts the full 2.5-second countdown.
        _statusTimer = 2.5;
    }
}
