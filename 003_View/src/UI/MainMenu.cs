/*
 * Builds the whole main menu in code when the node becomes ready, then keeps parts of it live from
 * the per-frame callback. The backdrop is either a plain colour or a running copy of the game
 * scene turned into a screensaver. Over it sit a logo column and one plate holding four pages;
 * ShowPage keeps exactly one of those pages visible. Each frame the updater's state is polled into
 * a corner plate, the showcase world is refilled about every ten seconds, and the lockstep
 * client's state is mirrored onto the multiplayer page. Buttons hand off to GameSession to start,
 * load or join a game, and to SaveStore to list and delete saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torteza.Game;
using Torteza.Net;
using Torteza.Sim.Core;
using Torteza.Sim.Save;
using Torteza.View;
using Godot;

namespace Torteza.UI;

/// <summary>First screen: Novo jogo / Carregar jogo / Multijogador.</summary>
public partial class MainMenu : Control
{
    /// <summary>
    /// The four page containers. ShowPage toggles them together, and the Escape handler and
    /// _Process read their Visible flags to tell which page is open.
    /// </summary>
    private VBoxContainer _home = null!;
    private VBoxContainer _newGame = null!;
    private VBoxContainer _load = null!;
    private VBoxContainer _multiplayer = null!;
    private LineEdit _playerName = null!;
    private LineEdit _address = null!;
    private Label _netStatus = null!;
    private Button _joinButton = null!;
    private VBoxContainer _saveList = null!;
    private Button _loadButton = null!;
    private LineEdit _nameInput = null!;
    private LineEdit _seedInput = null!;
    private ConfirmationDialog _confirmDelete = null!;
    private AcceptDialog _error = null!;
    /// <summary>
    /// Save id picked in AskDelete and consumed by DeleteConfirmed. Null means no deletion is
    /// waiting for confirmation.
    /// </summary>
    private string? _pendingDeleteId;
    private SettingsWindow _settings = null!;
    private TextureRect _gear = null!;

    /// <summary>
    /// Instanced game scene used as the live backdrop. It stays null when a start-up action is
    /// pending, and the refill in _Process then finds no host.
    /// </summary>
    private Node? _showcase;
    /// <summary>
    /// Seconds accumulated since the last showcase refill. It is reset only when a SimulationHost
    /// is actually found.
    /// </summary>
    private double _refill;

    // Auto-update (Velopack)
    private PanelContainer _updatePlate = null!;
    private Label _updateText = null!;
    private Button _updateButton = null!;
    private ProgressBar _updateProgress = null!;

    public override void _Ready()
    {
        // Runs while the installer's own process is hooking itself; there is no menu.
        if (Updater.IsInstallerHook)
        {
            // Returning here builds no nodes and leaves every field unset. _Process checks the
            // same flag so it never touches them.
            return;
        }

        // The backdrop goes in first because Godot draws later children on top, so everything
        // added afterwards sits above the screensaver.
        SetAnchorsPreset(LayoutPreset.FullRect);
        BuildBackdrop();

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 18);
        // LeftWide stretches the column over the full height at the left edge. The offsets make it
        // 600 px wide starting 72 px in, with a 56 px top margin and a 40 px bottom margin.
        column.SetAnchorsPreset(LayoutPreset.LeftWide);
        column.OffsetLeft = 72;
        column.OffsetRight = 672;
        column.OffsetTop = 56;
        column.OffsetBottom = -40;
        AddChild(column);

        var brandRow = new HBoxContainer();
        brandRow.AddThemeConstantOverride("separation", 14);
        // The pivot sits at half of the 96×96 minimum size, so the rotation applied in _Process
        // spins the gear about its centre.
        _gear = new TextureRect
        {
            Texture = UiTheme.Texture("logo_gear"),
            CustomMinimumSize = new Vector2(96, 96),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            PivotOffset = new Vector2(48, 48),
        };
        brandRow.AddChild(_gear);
        var brandText = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        // A negative separation pulls the tagline up under the large title.
        brandText.AddThemeConstantOverride("separation", -8);
        var brand = UiKit.Title("Torteza", 92);
        brand.AddThemeConstantOverride("outline_size", 14);
        brandText.AddChild(brand);
        var tagline = UiKit.Label("Da semente à engrenagem", 22);
        tagline.AddThemeFontOverride("font", UiTheme.Bold);
        tagline.AddThemeColorOverride("font_color", UiTheme.Text);
        tagline.AddThemeColorOverride("font_outline_color", UiTheme.Ink with { A = 0.9f });
        tagline.AddThemeConstantOverride("outline_size", 6);
        brandText.AddChild(tagline);
        brandRow.AddChild(brandText);
        column.AddChild(brandRow);

        var plate = new PanelContainer { ThemeTypeVariation = UiTheme.Window, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        column.AddChild(plate);

        var pages = new VBoxContainer { CustomMinimumSize = new Vector2(500, 0) };
        pages.AddThemeConstantOverride("separation", 14);
        plate.AddChild(pages);

        var version = UiKit.Label($"Protótipo · capítulos 0–2 · v{Updater.Version}", 14);
        version.AddThemeColorOverride("font_color", UiTheme.Text with { A = 0.8f });
        version.AddThemeColorOverride("font_outline_color", UiTheme.Ink with { A = 0.9f });
        version.AddThemeConstantOverride("outline_size", 5);
        // The label is pinned to the bottom-right corner with an 18 px margin. Growing toward
        // Begin makes longer text extend left and up, so it stays on screen.
        version.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight, LayoutPresetMode.Minsize, 18);
        version.GrowHorizontal = Control.GrowDirection.Begin;
        version.GrowVertical = Control.GrowDirection.Begin;
        AddChild(version);

        // Added after the version label so it draws above it. Building the plate also starts the
        // update check.
        BuildUpdatePlate();

        // The pages must exist before ShowPage runs, because ShowPage reads _loadButton, which
        // BuildHome assigns.
        _home = BuildHome();
        _newGame = BuildNewGame();
        _load = BuildLoad();
        _multiplayer = BuildMultiplayer();
        pages.AddChild(_home);
        pages.AddChild(_newGame);
        pages.AddChild(_load);
        pages.AddChild(_multiplayer);

        _confirmDelete = new ConfirmationDialog { Title = "Excluir jogo", OkButtonText = "Excluir", CancelButtonText = "Cancelar" };
        _confirmDelete.Confirmed += DeleteConfirmed;
        AddChild(_confirmDelete);

        _error = new AcceptDialog { Title = "Erro" };
        AddChild(_error);

        _settings = new SettingsWindow();
        AddChild(_settings);

        // Showing the home page also sets whether "Carregar jogo" is enabled, based on how many
        // saves exist.
        ShowPage(_home);

        // Kicked off a running server → land straight on the multiplayer page with
        // the reason, instead of silently dropping to the menu.
        if (GameSession.Instance.NetworkMessage is { } networkNote)
        {
            // OpenMultiplayer clears the status label, so the network note has to be written after
            // it. The message is then cleared so it is shown only once.
            OpenMultiplayer();
            _netStatus.Text = networkNote;
            _netStatus.AddThemeColorOverride("font_color", UiTheme.Bad);
            GameSession.Instance.NetworkMessage = null;
        }
    }

    private void BuildUpdatePlate()
    {
        // Starts hidden. UpdatePlate reveals it only for the updater states it knows how to
        // describe.
        _updatePlate = new PanelContainer { ThemeTypeVariation = UiTheme.Plate, Visible = false };
        // Anchored top-right with a 24 px margin and growing leftward, so a wider plate stays
        // inside the window.
        _updatePlate.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight, LayoutPresetMode.Minsize, 24);
        _updatePlate.GrowHorizontal = Control.GrowDirection.Begin;
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
        box.AddThemeConstantOverride("separation", 8);
        _updatePlate.AddChild(box);
        box.AddChild(UiKit.Caption("Atualização", 13));
        _updateText = UiKit.Label("");
        _updateText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_updateText);
        // The 0–100 range matches the percentage that Updater.Progress reports in the download
        // text.
        _updateProgress = new ProgressBar { MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 10), Visible = false };
        box.AddChild(_updateProgress);
        _updateButton = UiKit.Button("Atualizar e reiniciar", Updater.DownloadAndRestart, primary: true);
        box.AddChild(_updateButton);
        AddChild(_updatePlate);

        // With a start-up action pending, no update check runs, just as the backdrop skips the
        // showcase.
        if (!GameSession.Instance.HasStartupAction)
        {
            Updater.Check();
        }
    }

    private void UpdatePlate()
    {
        // Called every frame from _Process, so all texts here are rebuilt from the updater's
        // current state each frame.
        Updater.State state = Updater.Current;
        // Failed shows the plate only when a new version had been found. A Failed state with no
        // NewVersion keeps it hidden.
        _updatePlate.Visible = state is Updater.State.Available or Updater.State.Downloading or Updater.State.Restarting
            || (state == Updater.State.Failed && Updater.NewVersion != null);
        if (!_updatePlate.Visible)
        {
            return;
        }

        // The default arm covers Failed, since the other visible states each have their own arm.
        _updateText.Text = state switch
        {
            Updater.State.Available => $"Nova versão {Updater.NewVersion} disponível!\nVocê está na {Updater.Version}.",
            Updater.State.Downloading => $"Baixando a versão {Updater.NewVersion}… {Updater.Progress}%",
            Updater.State.Restarting => "Pronto! Reiniciando o jogo…",
            _ => "Não deu para baixar a atualização. Tente de novo mais tarde.\n(" + Updater.Error + ")",
        };
        // The bar appears only during download and restart. In the Restarting state it is forced
        // full whatever Progress reads.
        _updateProgress.Visible = state is Updater.State.Downloading or Updater.State.Restarting;
        _updateProgress.Value = state == Updater.State.Restarting ? 100 : Updater.Progress;
        // Only the Available state offers the button. During download, restart or failure the
        // plate is informational only.
        _updateButton.Visible = state == Updater.State.Available;

        // Headless verification hook: `--update-now` starts the update by itself.
        if (state == Updater.State.Available && OS.GetCmdlineUserArgs().Contains("--update-now"))
        {
            Updater.DownloadAndRestart();
        }
    }

    public override void _Process(double delta)
    {
        if (Updater.IsInstallerHook)
        {
            return;
        }

        // At 0.25 rad per second the gear completes a turn in about 25 seconds (2π / 0.25 ≈ 25.1).
        if (_gear != null)
        {
            _gear.Rotation += (float)delta * 0.25f;
        }

        UpdatePlate();

        // With delta near 0.016 s, the threshold is passed after roughly 600 frames. With a plain
        // backdrop there is no host, so _refill keeps growing and this branch does nothing each
        // frame.
        _refill += delta;
        if (_refill > 10)
        {
            var host = _showcase?.GetNodeOrNull<SimulationHost>("%SimulationHost");
            if (host != null)
            {
                _refill = 0;
                ShowcaseWorld.Refill(host.World);
            }
        }

        // Everything below concerns only the multiplayer page.
        if (!_multiplayer.Visible)
        {
            return;
        }

        LockstepClient? client = GameSession.Instance.Client;
        // The join button stays disabled while a client exists, so a second join cannot be started
        // over a running one.
        _joinButton.Disabled = client != null;
        if (client == null)
        {
            return;
        }

        _netStatus.AddThemeColorOverride("font_color", UiTheme.Info);
        // Unlisted client states keep the current text, so a message written elsewhere, such as
        // the kick reason set in _Ready, stays visible.
        _netStatus.Text = client.State switch
        {
            LockstepClient.ClientState.Connecting => "Conectando…",
            LockstepClient.ClientState.Joining => "Conectado. Recebendo o mundo…",
            LockstepClient.ClientState.Playing => "Entrando no mundo…",
            _ => _netStatus.Text,
        };
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only the first press of Escape counts, not key repeats. It is ignored on the home page
        // or while settings are open, leaving the key to whatever else handles it.
        if (@event is InputEventKey { Pressed: true, Echo: false } key
            && key.PhysicalKeycode == Key.Escape
            && !_home.Visible && !_settings.Visible)
        {
            if (_multiplayer.Visible)
            {
                GameSession.Instance.LeaveNetwork(); // as its Voltar button: a join in progress stops
            }
            ShowPage(_home);
            // Marking the event handled stops Escape from reaching any other unhandled-input
            // listener.
            GetViewport().SetInputAsHandled();
        }
    }

    // -- background ---------------------------------------------------------

    private void BuildBackdrop()
    {
        if (GameSession.Instance.HasStartupAction)
        {
            // Headless start-up action: the world loads in the next scene, don't
            // generate a showcase in the background.
            var plain = new ColorRect { Color = new Color("1b140e") };
            plain.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(plain);
        }
        else
        {
            GameSession.Instance.PrepareShowcase();
            _showcase = GD.Load<PackedScene>(GameSession.GameScene).Instantiate();
            AddChild(_showcase);
            // The full game scene as a screensaver: no HUD, windows or input
            // controllers, the camera orbiting in autopilot.
            foreach (var path in new[] { "HudLayer", "WindowLayer", "PauseMenu" })
            {
                // Free deletes these nodes at once rather than at the end of the frame, so the
                // screensaver never shows HUD, windows or the pause menu.
                _showcase.GetNodeOrNull(path)?.Free();
            }
            foreach (var path in new[] { "PlayerController", "InteractionController" })
            {
                var controller = _showcase.GetNodeOrNull(path);
                if (controller != null)
                {
                    // The controllers stay in the tree but are disabled, so they receive no
                    // processing or input while the camera orbits.
                    controller.ProcessMode = ProcessModeEnum.Disabled;
                }
            }

            var rig = _showcase.GetNodeOrNull<IsoCameraRig>("%IsoCameraRig");
            if (rig != null)
            {
                rig.StartOrbit();
                // The focus is the mean of the buildings' footprint centres. For example,
                // footprints at (0,0) 4×2 and (10,10) 2×2 have centres (2,1) and (11,11), giving a
                // focus of (6.5, 0, 6).
                var list = _showcase.GetNode<SimulationHost>("%SimulationHost").World.Buildings.All.ToList();
                if (list.Count > 0)
                {
                    double sx = 0, sz = 0;
                    foreach (Building building in list)
                    {
                        sx += building.Origin.X + building.Width / 2.0;
                        sz += building.Origin.Z + building.Depth / 2.0;
                    }
                    rig.Focus = new Vector3((float)(sx / list.Count), 0, (float)(sz / list.Count));
                    // The rig is placed on the focus point so the orbit starts centred on the
                    // settlement.
                    rig.Position = rig.Focus.Value;
                }
            }
            if (_showcase.GetNodeOrNull<DayCycle>("%DayCycle") is {} cycle)
            {
                cycle.SetTime(0.64f);
            }
        }

        // A left-to-right gradient that is dark warm brown at 78% alpha at the left edge, 35% at
        // 45% of the width, and clear at the right edge. It sits behind the menu column so the
        // text reads over the 3D scene.
        var warmth = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Width = 256,
                Height = 4,
                Gradient = new Gradient
                {
                    Offsets = [0, 0.45f, 1],
                    Colors =
                    [
                        new Color(0.07f, 0.045f, 0.025f, 0.78f),
                        new Color(0.07f, 0.045f, 0.025f, 0.35f),
                        new Color(0, 0, 0, 0),
                    ],
                },
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        warmth.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(warmth);

        var vignette = new TextureRect
        {
            Texture = UiTheme.Texture("vignette"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        vignette.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(vignette);
    }

    // -- pages --------------------------------------------------------------

    private VBoxContainer BuildHome()
    {
        var box = Page();
        box.AddChild(UiKit.Button("Novo jogo", OpenNewGame, primary: true));
        // Kept in a field so ShowPage can disable it when there is nothing to load.
        _loadButton = UiKit.Button("Carregar jogo", OpenLoad);
        box.AddChild(_loadButton);
        box.AddChild(UiKit.Button("Multijogador", OpenMultiplayer));
        box.AddChild(UiKit.Button("Configurações", () => _settings.Open()));
        box.AddChild(UiKit.Button("Sair", () => GetTree().Quit()));
        return box;
    }

    private VBoxContainer BuildNewGame()
    {
        var box = Page();
        box.AddChild(UiKit.Title("Novo mundo", 32));

        box.AddChild(UiKit.Caption("Nome"));
        _nameInput = UiKit.Input("Nome do mundo");
        // Pressing Enter in either the name or the seed field creates the world, the same as the
        // button.
        _nameInput.TextSubmitted += _ => CreateWorld();
        box.AddChild(_nameInput);

        box.AddChild(UiKit.Caption("Seed"));
        var seedRow = new HBoxContainer();
        seedRow.AddThemeConstantOverride("separation", 8);
        _seedInput = UiKit.Input("vazio = aleatória (números ou qualquer texto)");
        _seedInput.TextSubmitted += _ => CreateWorld();
        seedRow.AddChild(_seedInput);
        // "Sortear" fills the seed field with a generated seed text that the player can still
        // edit.
        seedRow.AddChild(UiKit.Button("Sortear", () => _seedInput.Text = GameSession.RandomSeedText()));
        box.AddChild(seedRow);
        box.AddChild(UiKit.Label("A mesma seed sempre gera o mesmo continente.", 14, 0.6f));

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        buttons.AddChild(UiKit.Button("Voltar", () => ShowPage(_home), expand: true));
        buttons.AddChild(UiKit.Button("Criar mundo", CreateWorld, expand: true, primary: true));
        box.AddChild(buttons);
        return box;
    }

    private VBoxContainer BuildMultiplayer()
    {
        var box = Page();
        box.AddChild(UiKit.Title("Multijogador", 32));

        box.AddChild(UiKit.Caption("Seu nome"));
        _playerName = UiKit.Input("como os outros te veem");
        // The length limit stops typing at the protocol maximum; Join also passes the name through
        // Protocol.CleanName.
        _playerName.MaxLength = Protocol.MaxNameLength;
        box.AddChild(_playerName);

        box.AddChild(UiKit.Caption("Endereço do mundo"));
        _address = UiKit.Input($"ip ou ip:porta (porta padrão {Protocol.DefaultPort})");
        _address.TextSubmitted += _ => Join();
        box.AddChild(_address);

        box.AddChild(WrapLabel(UiKit.Label(
            "Quem hospeda abre o mundo em Pausa → Abrir para amigos e te passa o endereço. " +
            "Servidor dedicado numa VPS: o endereço da VPS. Seu personagem e inventário " +
            "ficam guardados no mundo de quem hospeda.", 14, 0.6f)));

        _netStatus = UiKit.Label("", 15);
        _netStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_netStatus);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        // Voltar leaves the network before returning home, so a join in progress stops.
        buttons.AddChild(UiKit.Button("Voltar", () => { GameSession.Instance.LeaveNetwork(); ShowPage(_home); }, expand: true));
        _joinButton = UiKit.Button("Entrar", Join, expand: true, primary: true);
        buttons.AddChild(_joinButton);
        box.AddChild(buttons);
        return box;
    }

    private void OpenMultiplayer()
    {
        // The fields are refilled from saved settings each time the page opens, and the status
        // line is cleared.
        _playerName.Text = GameSettings.PlayerName;
        _address.Text = GameSettings.LastAddress;
        _netStatus.Text = "";
        ShowPage(_multiplayer);
        _address.GrabFocus();
    }

    private void Join()
    {
        // A blank address stops here with a hint. Otherwise the cleaned name and the address are
        // saved before JoinServer, so they are remembered even if the join fails. Progress then
        // appears through _Process.
        string address = _address.Text.Trim();
        if (address.Length == 0)
        {
            _netStatus.Text = "Digite o endereço de quem hospeda.";
            return;
        }

        GameSettings.PlayerName = Protocol.CleanName(_playerName.Text);
        GameSettings.LastAddress = address;
        GameSettings.Save();
        GameSession.Instance.JoinServer(address);
    }

    private VBoxContainer BuildLoad()
    {
        var box = Page();
        box.AddChild(UiKit.Title("Jogos salvos", 32));

        // Gives the list a fixed 380 px height and disables horizontal scrolling, so rows fit the
        // plate's width.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 380), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _saveList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _saveList.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_saveList);
        box.AddChild(scroll);

        box.AddChild(UiKit.Button("Voltar", () => ShowPage(_home)));
        return box;
    }

    /// <summary>Word-wraps a label (the plate only grows so wide).</summary>
    private static Label WrapLabel(Label l)
    {
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // An autowrapping label has no width of its own to push against; the 480 px minimum keeps
        // it from collapsing into a narrow column.
        l.CustomMinimumSize = new Vector2(480, 0);
        return l;
    }

    private static VBoxContainer Page()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        return box;
    }

    private void ShowPage(Control page)
    {
        // A control that is none of the four pages hides all of them.
        _home.Visible = page == _home;
        _newGame.Visible = page == _newGame;
        _load.Visible = page == _load;
        _multiplayer.Visible = page == _multiplayer;
        if (page == _home)
        {
            // Re-evaluated every time home is shown, so the button follows deletions made on the
            // load page.
            _loadButton.Disabled = SaveStore.List().Count == 0;
        }
    }

    // -- actions ------------------------------------------------------------

    private void OpenNewGame()
    {
        // The default name counts existing saves: with two saves it proposes "Mundo 3". It is not
        // checked for uniqueness.
        _nameInput.Text = $"Mundo {SaveStore.List().Count + 1}";
        _seedInput.Text = "";
        ShowPage(_newGame);
        _nameInput.GrabFocus();
        _nameInput.SelectAll();
    }

    private void CreateWorld()
    {
        string name = _nameInput.Text.Trim();
        if (name.Length == 0)
        {
            // A blank name falls back to the same counted default. The seed text is passed through
            // untrimmed.
            name = $"Mundo {SaveStore.List().Count + 1}";
        }
        GameSession.Instance.StartNewGame(name, _seedInput.Text);
    }

    private void OpenLoad()
    {
        RefreshSaveList();
        ShowPage(_load);
    }

    private void RefreshSaveList()
    {
        foreach (Node child in _saveList.GetChildren())
        {
            // QueueFree deletes the old rows only at the end of the frame. New rows are appended
            // after them, so both briefly share the container.
            child.QueueFree();
        }

        var saves = SaveStore.List();
        if (saves.Count == 0)
        {
            _saveList.AddChild(UiKit.Label("Nenhum jogo salvo ainda.", 16, 0.6f));
            return;
        }

        foreach (SaveStore.Entry entry in saves)
        {
            var row = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var inner = new HBoxContainer();
            inner.AddThemeConstantOverride("separation", 8);
            row.AddChild(inner);

            var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            inner.AddChild(text);
            // The buttons' lambdas capture these locals, binding each row to its own save id and
            // name.
            string id = entry.Id;
            // Null Data marks a save that could not be read. Its row shows the id and the error
            // and has no "Jogar" button, but it can still be deleted.
            SaveData? save = entry.Data;
            if (save != null)
            {
                text.AddChild(UiKit.Label(save.Name, 18));
                text.AddChild(UiKit.Label($"seed {save.SeedText}  ·  {FormatPlaytime(save.Tick)} de jogo  ·  salvo {FormatDate(save.SavedUtc)}", 13, 0.6f));
                inner.AddChild(UiKit.Button("Jogar", () => GameSession.Instance.StartLoadedGame(id), primary: true));
            }
            else
            {
                text.AddChild(UiKit.Label(id + " (não foi possível ler)", 18));
                text.AddChild(UiKit.Label(entry.Error ?? "", 13, 0.6f));
            }

            // The delete prompt uses the save's name, or the raw id when the data could not be
            // read.
            string displayName = entry.Data?.Name ?? id;
            inner.AddChild(UiKit.Button("Excluir", () => AskDelete(id, displayName)));

            _saveList.AddChild(row);
        }
    }

    private void AskDelete(string id, string name)
    {
        _pendingDeleteId = id;
        _confirmDelete.DialogText = $"Excluir \"{name}\"?\nIsso não pode ser desfeito.";
        _confirmDelete.PopupCentered();
    }

    private void DeleteConfirmed()
    {
        // Without a pending id, confirming does nothing.
        if (_pendingDeleteId == null)
        {
            return;
        }
        try
        {
            // A failure is reported in the error dialog. Either way the pending id is cleared and
            // the list is rebuilt from disk.
            SaveStore.Delete(_pendingDeleteId);
        }
        catch (Exception e)
        {
            _error.DialogText = "Não foi possível excluir: " + e.Message;
            _error.PopupCentered();
        }
        _pendingDeleteId = null;
        RefreshSaveList();
    }

    private static string FormatPlaytime(long ticks)
    {
        // Ticks are converted to seconds by SimClock. For example, 5400 s gives "1h 30min" and 600
        // s gives "10min"; seconds are dropped, and under one hour only minutes are shown.
        TimeSpan span = TimeSpan.FromSeconds(SimClock.TicksToSeconds(ticks));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes:00}min" : $"{span.Minutes}min";
    }

    /// <summary>
    /// RoundtripKind keeps the UTC kind given by a trailing "Z", so ToLocalTime shifts the value
    /// into the player's time zone. Text that does not parse shows "?".
    /// </summary>
    private static string FormatDate(string isoUtc) =>
        DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utc)
            ? utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
            : "?";
}
