/*
 * Draws the modal panels that sit over the game: the inventory, the build menu, and one window per
 * kind of building (machines, farms, workbench, launch pad, storage, belt filters). Clicks in
 * these panels become commands submitted through SimulationHost. Show is the one entry point that
 * sets the open kind, the target building, input blocking and selection, and both building clicks
 * and hotkeys lead into it. Each frame, _Process builds a signature string from the versions of
 * everything a window displays and rebuilds the content only when that string changes, while
 * UpdateLive refreshes bars, status text and cost labels every frame. Rebuild nulls the cached
 * live controls before a builder recreates the ones it needs, and FitScrolls sizes the registered
 * scroll areas to the screen and restores their previous offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torteza.Audio;
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Kinetics;
using Torteza.Sim.Logistics;
using Torteza.Sim.Machines;
using Godot;

namespace Torteza.UI;

/// <summary>Painéis sobre o jogo: inventário, menu de construção e janelas das máquinas.</summary>
public partial class GameWindows : Control
{
    /// <summary>
    /// Which panel is open. None hides the dimmer and unblocks input. Machine, Workbench,
    /// LaunchPad, Storage and BeltFilter carry a building id, and _Process closes them when that
    /// building is gone or out of reach.
    /// </summary>
    public enum Kind
    {
        None,
        Inventory,
        Build,
        Machine,
        Workbench,
        LaunchPad,
        Storage,
        /// <summary>Filtros de cada lado da esteira ou saídas da encaixotadora.</summary>
        BeltFilter,
    }

    /// <summary>
    /// Assigned in _Ready from unique-name nodes, so no member that uses these may run before the
    /// node enters the tree.
    /// </summary>
    private SimulationHost _host = null!;
    private InteractionController _interaction = null!;
    /// <summary>
    /// Only Show writes this.
    /// </summary>
    public Kind Open { get; private set; }
    private ColorRect _dim = null!;
    private PanelContainer _panel = null!;
    private VBoxContainer _content = null!;
    /// <summary>
    /// Building the open window targets. It is null for Inventory and Build, and _Process resolves
    /// it again each frame because the building can be removed at any time.
    /// </summary>
    private int? _buildingId;
    /// <summary>
    /// The last rendered signature. Show empties it so the next _Process always rebuilds, even when
    /// the new window would produce the same string.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Live controls that the builders create and UpdateLive refreshes. Rebuild nulls them, so each
    /// one is non-null only if the current window made it.
    /// </summary>
    private ProgressBar _progress = null!;
    private Label _status = null!;
    private Label _queueLabel = null!;
    /// <summary>
    /// One entry per build-menu card: the machine, its slot button, and its cost labels paired with
    /// the stack each label shows. UpdateLive uses these to recolour affordability every frame
    /// without a rebuild.
    /// </summary>
    private readonly List<(MachineDef, Button, List<(Label Label, ItemStack Cost)>)> _buildCosts = new();

    private World World => _host.World;
    private PlayerState Me => _host.Me;
    private GameData Data => _host.World.Data;

    /// <summary>
    /// Builds the fixed shell once: a full-screen dimmer that closes the panel on any press, and a
    /// centered panel whose margin holds _content, which every window builder fills.
    /// </summary>
    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _interaction = GetNode<InteractionController>("%InteractionController");
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The root ignores the mouse so that, with no panel open, clicks fall through to the game.
        // Only the dimmer stops clicks.
        MouseFilter = MouseFilterEnum.Ignore;

        _dim = new ColorRect { Color = new Color(0.06f, 0.04f, 0.02f, 0.5f), Visible = false };
        _dim.MouseFilter = MouseFilterEnum.Stop;
        _dim.SetAnchorsPreset(LayoutPreset.FullRect);
        // A press of any mouse button on the dimmed area outside the panel closes the window.
        _dim.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true }) Close();
        };
        // The dimmer is added before the centering anchor, so the panel draws above it and gets
        // clicks first.
        AddChild(_dim);

        // The anchor ignores the mouse, so clicks outside the panel reach the dimmer underneath.
        var anchor = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        anchor.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(anchor);
        _panel = new PanelContainer { Visible = false, ThemeTypeVariation = UiTheme.Window };
        anchor.AddChild(_panel);
        var margin = new MarginContainer();
        foreach (var s in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + s, 4);
        _panel.AddChild(margin);
        _content = new VBoxContainer();
        _content.AddThemeConstantOverride("separation", 10);
        margin.AddChild(_content);

        // Unsubscribed in _ExitTree, so a freed window stops receiving building clicks.
        _interaction.BuildingClicked += OnBuildingClicked;
    }

    public override void _ExitTree() => _interaction.BuildingClicked -= OnBuildingClicked;

    /// <summary>
    /// Opens a panel, or closes with Kind.None, after cancelling any pending build placement. The
    /// sound plays only on a change between closed and open. Switching from Inventory straight to
    /// Build plays nothing.
    /// </summary>
    public void Show(Kind kind, int? buildingId = null)
    {
        _interaction.CancelBuild();
        if ((Open == Kind.None) != (kind == Kind.None))
            GameAudio.Instance?.Play(kind == Kind.None ? "ui_close" : "ui_open", GameAudio.UiBus);
        Open = kind;
        _buildingId = buildingId;
        _signature = "";
        // The dimmer and panel are shown exactly when some kind is open.
        _dim.Visible = _panel.Visible = kind != Kind.None;
        // World input stays blocked while any panel is open.
        _host.InputBlocked = kind != Kind.None;
        // Only building windows select their building. Every other kind clears the selection.
        _interaction.Select(kind is Kind.Machine or Kind.Workbench or Kind.LaunchPad or Kind.Storage or Kind.BeltFilter ? buildingId : null);
    }

    public void Close() => Show(Kind.None);

    /// <summary>
    /// Pressing the key for the panel that is already open closes it. Any other open panel is
    /// replaced.
    /// </summary>
    private void Toggle(Kind kind) => Show(Open == kind ? Kind.None : kind);

    /// <summary>
    /// Chooses the window from the machine definition's flags in a fixed priority: Crafting, then
    /// Delivery, Storage and Smart, else the generic machine window. A definition with several
    /// flags opens the first match.
    /// </summary>
    private void OnBuildingClicked(Building b)
    {
        var def = Data.Machines[b.MachineId];
        Show(def.Crafting ? Kind.Workbench : def.Delivery ? Kind.LaunchPad : def.Storage ? Kind.Storage
            : def.Smart ? Kind.BeltFilter : Kind.Machine, b.Id);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // While paused, this handler ignores every event.
        if (_host.Paused) return;
        if (@event is InputEventMouseButton { Pressed: true, ShiftPressed: true } wheel
            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            // Shift with the wheel cycles the hotbar. Wheel up submits -1 and wheel down submits
            // +1.
            _host.Submit(new HotbarCycleCommand(wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1));
            GetViewport().SetInputAsHandled();
            return;
        }
        // From here on, only fresh key presses count. Echo repeats from a held key are dropped.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        var tab = @event.IsActionPressed("open_inventory") ? Kind.Inventory
            : @event.IsActionPressed("open_build") ? Kind.Build
            : Kind.None;
        // Cases are tried in order. Escape closes only if something is open. A panel action
        // toggles its panel. A digit with no panel open activates hotbar slot digit minus one, so
        // Key3 gives slot 2. A digit with a panel open assigns the hovered item to that slot.
        // Anything else returns without marking the event handled.
        switch (key.PhysicalKeycode)
        {
            // Esc fecha os painéis abertos
            case Key.Escape when Open != Kind.None: Close(); break;
            case var _ when tab != Kind.None: Toggle(tab); break;
            case >= Key.Key1 and <= Key.Key9 when Open == Kind.None:
                _interaction.ActivateHotbarSlot((int)key.PhysicalKeycode - (int)Key.Key1);
                break;
            case >= Key.Key1 and <= Key.Key9:
                // The digit is consumed even when nothing with a hotbar id is under the mouse.
                if (HoveredHotbarId() is { } hid)
                    _host.Submit(new HotbarAssignCommand((int)key.PhysicalKeycode - (int)Key.Key1, hid));
                break;
            default:
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Item marcado como "hotbar_id" onde o mouse está (no painel de construir ou no inventário).</summary>
    private string? HoveredHotbarId()
    {
        // Walks from the hovered control up through its parents. This way a hover over an icon or
        // label inside a card still finds the id set on the card or button.
        for (Node? n = GetViewport().GuiGetHoveredControl(); n != null; n = n.GetParent())
            if (n.HasMeta(UiKit.HotbarMeta)) return n.GetMeta(UiKit.HotbarMeta).AsString();
        return null;
    }

    public override void _Process(double delta)
    {
        // Nothing is checked or refreshed while no panel is open.
        if (Open == Kind.None) return;
        Building? building = null;
        if (Open is Kind.Machine or Kind.Workbench or Kind.LaunchPad or Kind.Storage or Kind.BeltFilter)
        {
            building = _buildingId is { } id ? World.Buildings.ById(id) : null;
            // A building window closes when its building no longer exists or the player's body can
            // reach none of its tiles.
            if (building == null || !building.Tiles.Any(Me.Body.CanReach)) { Close(); return; }
        }
        var state = building == null ? null : World.Machines.StateOf(building.Id);
        // The belt filter choices are joined into the signature, so changing a filter rebuilds the
        // dropdowns.
        var sigOfFilters = building == null ? "" : string.Join(",", World.Belts.StateOf(building.Id)?.Filters ?? Array.Empty<string>());
        // Every value a window can display, except continuously moving progress, feeds this
        // string. When one changes, for example the inventory version after a craft, the whole
        // panel is rebuilt. Progress and burn values are not in it, because UpdateLive writes
        // those every frame.
        var sig = $"{Open}|{_buildingId}|{Me.Inventory.Version}|{state?.Version}|{state?.RecipeId}|{Me.Crafting.Jobs.Count}|{World.Progression.CurrentChapterId}|{Me.Hotbars.Version}|{World.Progression.Version}|{sigOfFilters}";
        if (sig != _signature) { _signature = sig; Rebuild(building); }
        UpdateLive(building, state);
    }

    /// <summary>
    /// Every ScrollContainer made by Scrolled for the current window, in creation order. Saved
    /// offsets are matched back to the scrolls by this index.
    /// </summary>
    private readonly List<ScrollContainer> _scrolls = new();
    /// <summary>
    /// Scroll offsets saved before rebuilding the same kind. They wait here until layout has real
    /// heights.
    /// </summary>
    private List<int>? _restoreScroll;
    /// <summary>
    /// The kind whose scrolls _scrolls holds. Offsets carry over only when the rebuilt window is
    /// this same kind.
    /// </summary>
    private Kind _scrollKind = Kind.None;
    /// <summary>Primeira medida após reconstruir: usa o layout real para dimensionar (sem depender da janela já estar aberta).</summary>
    private bool _scrollsLaidOut;

    private void Rebuild(Building? building)
    {
        foreach (var child in _content.GetChildren())
        {
            // Old children are removed at once as well as queued for freeing, so they do not count
            // in the new layout during this frame.
            _content.RemoveChild(child);
            child.QueueFree();
        }
        // These offsets are restored by index in FitScrolls, and only if the new window has the
        // same number of scrolls.
        _restoreScroll = Open == _scrollKind ? _scrolls.Select(s => s.ScrollVertical).ToList() : null;
        _scrollKind = Open;
        _scrolls.Clear();
        _scrollsLaidOut = false;
        // Nulled so UpdateLive cannot touch controls of the previous window. Each builder sets
        // only the ones it creates.
        _progress = null!;
        _burn = null!;
        _status = null!;
        _queueLabel = null!;
        _buildCosts.Clear();
        switch (Open)
        {
            case Kind.Inventory: BuildInventoryWindow(); break;
            case Kind.Build: BuildBuildMenu(); break;
            // A building kind with a null building builds nothing. _Process closes such windows
            // before calling Rebuild.
            case Kind.Machine when building != null: BuildMachineWindow(building); break;
            case Kind.Workbench when building != null: BuildWorkbenchWindow(); break;
            case Kind.LaunchPad when building != null: BuildLaunchPadWindow(building); break;
            case Kind.Storage when building != null: BuildStorageWindow(building); break;
            case Kind.BeltFilter when building != null: BuildBeltFilterWindow(building); break;
        }
        // Garante o dimensionamento agora e de novo depois do layout real
        FitScrolls();
    }

    /// <summary>
    /// Icon sizes in pixels passed to inventory slots, build cards and recipe rows.
    /// </summary>
    private const int SlotIcon = 58;
    private const int TileSlotIcon = 84; // menus de construção mostrando a máquina
    private const int RecipeIcon = 38;

    /// <summary>Toda grade dentro de janela com rolagem: ícones grandes de muitos itens estouram a tela, e a janela atrás trava os cliques</summary>
    private ScrollContainer Scrolled(Control inner)
    {
        // Scrolls vertically only. FollowFocus is off so focus changes do not move the view. The
        // container is registered in _scrolls, and its height comes from FitScrolls.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto, FollowFocus = false };
        inner.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(inner);
        _scrolls.Add(scroll);
        return scroll;
    }

    private void FitScrolls()
    {
        // Windows whose content has no scroll, such as the belt filter grid or an empty inventory
        // label, skip sizing.
        if (_scrolls.Count == 0) return;
        // Gives each scroll a minimum height equal to its content's height, capped at the room
        // left on screen.
        var vp = GetViewport().GetVisibleRect().Size.Y;
        var biggest = _scrolls.Max(s => s.CustomMinimumSize.Y);
        var panelOther = _panel.GetCombinedMinimumSize().Y - biggest;
        // The room is the viewport height, minus a 40 px margin, minus the panel's height without
        // its tallest scroll, with a floor of 160. For example, a 720 px viewport and a 900 px
        // panel whose tallest scroll is 600 px give 720 - 40 - 300 = 380.
        var room = Mathf.Max(160, vp - 40 - panelOther);
        foreach (var scroll in _scrolls)
        {
            if (scroll.GetChildCount() == 0 || scroll.GetChild(0) is not Control view) continue;
            var want = Mathf.Min(view.GetCombinedMinimumSize().Y, room);
            // Written only when the value differs, so a steady window does not get a new minimum
            // size every frame.
            if (!Mathf.IsEqualApprox(scroll.CustomMinimumSize.Y, want))
                scroll.CustomMinimumSize = new Vector2(0, want);
        }
        // Depois da primeira medida já existem as alturas certas: agora dá para restaurar o scroll
        if (_restoreScroll is { Count: var n } && n == _scrolls.Count && _scrollsLaidOut)
        {
            // The first call after Rebuild only sets sizes. Restoring waits for the next call,
            // which UpdateLive makes every frame, because by then the scrolls have their real
            // heights.
            for (int i = 0; i < n; i++) _scrolls[i].ScrollVertical = _restoreScroll[i];
            _restoreScroll = null;
        }
        _scrollsLaidOut = true;
    }

    private void UpdateLive(Building? building, MachineState? state)
    {
        // Sizing runs again every frame, so content that grows after layout is still capped to the
        // screen.
        FitScrolls();
        // Custos do menu: verde só se o jogador tem tudo
        foreach (var (def, button, parts) in _buildCosts)
        {
            // The card's button drops to 45% alpha whenever the full cost cannot be paid.
            button.SelfModulate = new Color(1, 1, 1, World.CanAffordToBuild(def.Cost, Me) ? 1f : 0.45f);
            foreach (var (label, cost) in parts)
            {
                // Counts come from AvailableToBuild, the same source the menu used when it was
                // built, so the numbers stay consistent.
                var has = World.AvailableToBuild(cost.Item, Me);
                label.Text = $"{Texts.ItemName(Data, cost.Item)} {has}/{cost.Count}";
                // The label is light green when the player has enough and orange-red when short.
                label.Modulate = has >= cost.Count ? new Color(0.8f, 1f, 0.8f) : new Color(1f, 0.6f, 0.5f);
            }
        }
        if (Open == Kind.Machine && building != null && state != null)
        {
            // The network is null for a machine not on a kinetic network. The status text then
            // shows no network part.
            var net = World.Kinetics.NetworkOf(building.Id);
            var status = World.Machines.Status(building);
            if (_status != null)
            {
                _status.Text = Texts.Status(status) + (net != null ? "   ·   " + Texts.Network(net) : "");
                _status.Modulate = status switch
                {
                    MachineStatus.Working => new Color(0.75f, 1f, 0.75f),
                    MachineStatus.Idle => Colors.White,
                    _ => new Color(1f, 0.72f, 0.55f),
                };
            }
            // The speed used for progress is the network's rpm. With no network, fuel burners use
            // ReferenceRpm and everything else uses 0, which shows an empty bar.
            var rpm = net?.Rpm ?? (Data.Machines[building.MachineId].BurnsFuel ? KineticSystem.ReferenceRpm : 0d);
            // Fazendas trabalham por tempo de crescimento: a barra mostra o progresso da fazenda
            var farm = Data.Machines[building.MachineId].Farm;
            // Farms use FarmProgress directly. Other machines divide progress ticks by the recipe
            // duration at the current rpm: progress 30 against a duration of 120 shows 0.25. No
            // recipe, or rpm 0, shows 0.
            if (_progress != null && farm != null)
                _progress.Value = World.Machines.FarmProgress(building);
            else if (_progress != null)
                _progress.Value = state.RecipeId is { } rid && rpm > 0
                    ? (double)state.Progress / MachineSystem.DurationAt(Data.Recipes[rid], rpm) : 0;
            // The ratio of BurnTicks to BurnTotal. It shows 0 when BurnTotal is 0, which also
            // avoids dividing by zero.
            if (_burn != null) _burn.Value = state.BurnTotal > 0 ? (double)state.BurnTicks / state.BurnTotal : 0;
        }
        // Both controls exist only in the workbench window.
        if (Open == Kind.Workbench && _progress != null && _queueLabel != null)
        {
            var queue = Me.Crafting.Jobs;
            if (queue.Count == 0)
            {
                _queueLabel.Text = "Clique numa receita para fabricar (Shift + clique: 5 de uma vez)";
                _progress.Value = 0;
            }
            else
            {
                var def = Data.Recipes[queue[0].RecipeId];
                _queueLabel.Text = "Fabricando " + Texts.Stacks(Data, def.Outputs) + (queue.Count > 1 ? $"  (+{queue.Count - 1} na fila)" : "");
                // Shows only the first queued job's progress, as ticks done over the recipe's
                // total ticks.
                _progress.Value = (double)queue[0].Progress / World.TicksOf(def);
            }
        }
    }

    /// <summary>
    /// Every builder calls this first, so the title row, the optional hint and the separator always
    /// head _content.
    /// </summary>
    private void Header(string title, string hint)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var label = UiKit.Title(title, 30);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);
        // Fechar com o mouse
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(40, 40), FocusMode = FocusModeEnum.None, TooltipText = "Fechar (Esc)" };
        close.AddThemeFontSizeOverride("font_size", 18);
        close.Pressed += Close;
        row.AddChild(close);
        _content.AddChild(row);
        // An empty hint adds no label.
        if (hint.Length > 0) _content.AddChild(UiKit.Label(hint, 14, 0.65f));
        _content.AddChild(new HSeparator());
    }

    /// <summary>
    /// Lists only items the player holds at least one of, in Data.Items order. A null onClick gives
    /// slots with no click action. With no highlight predicate, every item counts as accepted. An
    /// item the predicate rejects gets its slot's last flag set through !ok.
    /// </summary>
    private Control InventoryGrid(Action<string>? onClick, Func<string, bool>? highlight = null, int columns = 6)
    {
        var items = Data.Items.Values.Where(i => Me.Inventory.Count(i.Id) > 0).ToList();
        // With no items this returns a plain label, not a scroll, so no scroll is registered for
        // that window.
        if (items.Count == 0) return UiKit.Label("Inventário vazio. Segure o clique numa árvore para cortar.", 14, 0.6f);
        var grid = new GridContainer { Columns = columns };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        foreach (var item in items)
        {
            var id = item.Id;
            var ok = highlight?.Invoke(id) ?? true;
            var slot = UiKit.Slot(id, item.Name, $"{Me.Inventory.Count(id)}", SlotIcon, null, !ok);
            if (onClick != null) slot.Pressed += () => onClick(id);
            grid.AddChild(slot);
        }
        return Scrolled(grid);
    }

    private void BuildInventoryWindow()
    {
        Header("Inventário", "Passe o mouse num item e aperte 1–9 para pôr na hotbar.");
        // A wider grid with no click action. Items can only be hovered here and assigned to the
        // hotbar with 1–9.
        _content.AddChild(InventoryGrid(null, null, 8));
    }

    private void BuildBuildMenu()
    {
        Header("Construir", "Clique para construir · passe o mouse e aperte 1–9 para pôr na hotbar · o custo sai do inventário e dos depósitos a até 8 tiles\nVersão melhor (Mk2) construída por cima da antiga troca no lugar e devolve o custo da antiga");
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 10);
        // One card per buildable machine, four per row.
        foreach (var def in World.BuildableMachines())
        {
            var id = def.Id;
            var affordable = World.CanAffordToBuild(def.Cost, Me);
            var cell = new VBoxContainer { CustomMinimumSize = new Vector2(150, 0) };
            // The metadata sits on the whole card, so HoveredHotbarId finds the machine wherever
            // the mouse is on the card.
            cell.SetMeta(UiKit.HotbarMeta, id); // o card inteiro (ícone, nome e custo) põe na hotbar com 1–9
            var tip = Texts.MachineTooltip(Data, def);
            cell.TooltipText = tip;
            cell.MouseFilter = MouseFilterEnum.Pass;
            // The slot passes !affordable as its last flag. This is only the state at build time;
            // UpdateLive then drives the button's alpha.
            var slot = UiKit.Slot(id, tip, "", TileSlotIcon, null, !affordable);
            slot.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            // The order matters: Show calls CancelBuild, so BeginBuild has to come after Close or
            // the placement would be cancelled at once.
            slot.Pressed += () => { Close(); _interaction.BeginBuild(id); };
            cell.AddChild(slot);
            // The Mk suffix appears only when another definition shares this machine's family.
            var name = UiKit.Label(def.Name + (HasVersions(def) ? $"  · Mk{def.Tier}" : ""), 15, 1f);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            cell.AddChild(name);
            // Esteiras: a velocidade logo abaixo do nome, sem abrir a dica
            if (def.IsBelt)
            {
                var rate = UiKit.Label(Texts.BeltRate(def), 13, 0.7f);
                rate.HorizontalAlignment = HorizontalAlignment.Center;
                cell.AddChild(rate);
            }
            // Custo desta máquina
            var costLabels = new List<(Label, ItemStack)>();
            foreach (var cost in def.Cost)
            {
                var have = World.AvailableToBuild(cost.Item, Me);
                var amount = UiKit.Label($"{Texts.ItemName(Data, cost.Item)} {have}/{cost.Count}", 13, 1f);
                amount.HorizontalAlignment = HorizontalAlignment.Center;
                amount.Modulate = have >= cost.Count ? new Color(0.8f, 1f, 0.8f) : new Color(1f, 0.6f, 0.5f);
                cell.AddChild(amount);
                costLabels.Add((amount, cost));
            }
            // Saved so UpdateLive can recolour this card every frame.
            _buildCosts.Add((def, slot, costLabels));
            grid.AddChild(cell);
        }
        _content.AddChild(Scrolled(grid));
    }

    /// <summary>Janela da fazenda: entrada para plantar ou saída para retirar, com o progresso do trabalho</summary>
    private void BuildFarmWindow(Building building, FarmDef farm)
    {
        var state = World.Machines.StateOf(building.Id);
        var tile = building.Origin;
        // A plant farm shows its input and accepts clicks from the inventory. Other farm kinds
        // show only their output.
        var planter = farm.Kind == FarmKind.Plant;
        Header(Texts.ItemName(Data, building.MachineId), planter
            ? "Clique numa muda, alga ou adubo do inventário para colocar · clique na entrada para devolver"
            : "Clique na saída para retirar · a área de trabalho fica marcada no chão");
        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 18);
        _content.AddChild(content);

        if (planter)
            UiKit.Panel(content, "Seu inventário", 10).AddChild(InventoryGrid(
                id => _host.Submit(new InsertCommand(tile, id)),
                id => World.Machines.AcceptsInput(building, state, id), 5));

        var panel = UiKit.Panel(content, "Máquina", 10);
        panel.CustomMinimumSize = new Vector2(430, 0);
        _status = UiKit.Label("", 15, 1f);
        panel.AddChild(_status);
        var info = UiKit.Label(Texts.FarmDescription(farm), 13, 0.75f);
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.CustomMinimumSize = new Vector2(420, 0);
        panel.AddChild(info);

        panel.AddChild(UiKit.Label(planter ? "ENTRADA" : "SAÍDA", 12, 0.55f));
        var stock = new HBoxContainer();
        stock.AddThemeConstantOverride("separation", 8);
        // The stock row shows the input pool for planters and the output pool otherwise.
        var pool = planter ? state.Input : state.Output;
        if (pool.Count == 0)
            stock.AddChild(UiKit.Label(planter ? "Vazia: ponha mudas, alga ou adubo" : "Vazia", 13, 0.6f));
        foreach (var (item, count) in pool)
        {
            var id = item;
            var slot = UiKit.Slot(id, Texts.ItemName(Data, id) + " (clique para " + (planter ? "devolver" : "retirar") + ")",
                $"{count}/{MachineState.MaxStack}", SlotIcon);
            // Any slot submits the same TakeCommand for the whole side, not for the clicked item
            // alone. The flag selects input (true) or output.
            slot.Pressed += () => _host.Submit(new TakeCommand(tile, planter));
            stock.AddChild(slot);
        }
        panel.AddChild(stock);

        panel.AddChild(UiKit.Label(planter ? "PLANTANDO" : farm.Kind == FarmKind.Mine ? "MINERANDO" : "COLHENDO", 12, 0.55f));
        // UpdateLive fills this bar from FarmProgress, since farms open as Kind.Machine.
        _progress = new ProgressBar { ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(200, 10) };
        panel.AddChild(_progress);
    }

    /// <summary>
    /// Counts every machine definition on each call. It is true when at least two share this
    /// machine's FamilyId.
    /// </summary>
    private bool HasVersions(MachineDef m) => Data.Machines.Values.Count(x => x.FamilyId == m.FamilyId) > 1;

    private void BuildMachineWindow(Building building)
    {
        // Farms get their own layout and skip the recipe section.
        if (Data.Machines[building.MachineId].Farm is { } farm) { BuildFarmWindow(building, farm); return; }
        var state = World.Machines.StateOf(building.Id);
        var tile = building.Origin;
        Header(Texts.ItemName(Data, building.MachineId), "Clique num item do inventário para colocar · clique na saída para retirar");

        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 18);
        _content.AddChild(content);

        // Clicking an item inserts it into the machine. Items the machine would not accept are
        // marked through AcceptsInput.
        UiKit.Panel(content, "Seu inventário", 10).AddChild(InventoryGrid(
            id => _host.Submit(new InsertCommand(tile, id)),
            id => World.Machines.AcceptsInput(building, state, id), 5));

        var panel = UiKit.Panel(content, "Máquina", 10);
        panel.CustomMinimumSize = new Vector2(430, 0);
        _status = UiKit.Label("", 15, 1f);
        panel.AddChild(_status);

        panel.AddChild(UiKit.Caption("O que produzir"));
        var recipes = new VBoxContainer();
        recipes.AddThemeConstantOverride("separation", 4);
        // Each recipe row is a toggle. It is drawn pressed when it is the selected recipe.
        foreach (var recipe in World.Machines.RecipesFor(building.MachineId))
        {
            var id = recipe.Id;
            var selected = state.SelectedRecipeId == id;
            var row = new Button
            {
                Text = $"{Texts.Stacks(Data, recipe.Outputs)}\n← {Texts.Stacks(Data, recipe.Inputs)}   ({recipe.Seconds:0.#} s)",
                ToggleMode = true,
                ButtonPressed = selected,
                Alignment = HorizontalAlignment.Left,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, 50),
                Icon = Torteza.View.ModelLibrary.Icon(recipe.Outputs[0].Item),
                ExpandIcon = true,
                ThemeTypeVariation = UiTheme.Flat,
            };
            row.AddThemeConstantOverride("icon_max_width", RecipeIcon);
            row.AddThemeFontSizeOverride("font_size", 13);
            // selected is read when the row is built. Clicking the selected row submits null,
            // which clears the recipe, and any other row selects itself.
            row.Pressed += () => _host.Submit(new SetRecipeCommand(tile, selected ? null : id));
            recipes.AddChild(row);
        }
        panel.AddChild(recipes);

        // The input, arrow and output row appears only when a recipe is selected.
        if (state.SelectedRecipeId != null)
        {
            var recipe = Data.Recipes[state.SelectedRecipeId];
            var io = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            io.AddThemeConstantOverride("separation", 8);
            foreach (var ing in recipe.Inputs)
            {
                // A missing input counts as 0, and the slot's last flag is set for it.
                var has = state.Input.GetValueOrDefault(ing.Item);
                var slot = UiKit.Slot(ing.Item, "Entrada: " + Texts.ItemName(Data, ing.Item) + " (clique para devolver)",
                    $"{has}/{MachineState.MaxStack}", SlotIcon, null, has == 0);
                slot.Pressed += () => _host.Submit(new TakeCommand(tile, true));
                io.AddChild(slot);
            }
            var bar = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, CustomMinimumSize = new Vector2(90, 0) };
            bar.AddChild(UiKit.Label("  ➜", 22, 1f));
            _progress = new ProgressBar { ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(80, 10) };
            bar.AddChild(_progress);
            io.AddChild(bar);
            // The recipe's outputs come first, then any other item left in the output, without
            // duplicates, so leftovers from an earlier recipe can still be taken. Outputs plank
            // plus stored plank and sawdust give plank, sawdust.
            foreach (var itemId in recipe.Outputs.Select(o => o.Item).Concat(state.Output.Keys).Distinct())
            {
                var count = state.Output.GetValueOrDefault(itemId);
                var slot = UiKit.Slot(itemId, "Saída: " + Texts.ItemName(Data, itemId) + " (clique para retirar)",
                    $"{count}/{MachineState.MaxStack}", SlotIcon, null, count == 0);
                slot.Pressed += () => _host.Submit(new TakeCommand(tile, false));
                io.AddChild(slot);
            }
            panel.AddChild(io);
        }

        if (Data.Machines[building.MachineId].BurnsFuel)
        {
            panel.AddChild(UiKit.Label("COMBUSTÍVEL (tronco, tábua, casca, serragem, carvão)", 12, 0.55f));
            var fuels = new HBoxContainer();
            fuels.AddThemeConstantOverride("separation", 8);
            // An empty fuel store shows a prompt instead of slots.
            if (state.Fuel.Count == 0)
                fuels.AddChild(UiKit.Label("Vazio: clique num combustível do inventário", 13, 0.6f));
            foreach (var (itemId, count) in state.Fuel)
            {
                var id = itemId;
                var slot = UiKit.Slot(id, "Combustível: " + Texts.ItemName(Data, id) + " (clique para devolver)",
                    $"{count}/{MachineState.MaxStack}", SlotIcon);
                // Clicking any fuel slot submits the input-side take, the same command as the
                // input slots.
                slot.Pressed += () => _host.Submit(new TakeCommand(tile, true));
                fuels.AddChild(slot);
            }
            panel.AddChild(fuels);
            var burnRow = new HBoxContainer();
            burnRow.AddThemeConstantOverride("separation", 8);
            burnRow.AddChild(UiKit.Label("Chama", 13, 0.7f));
            _burn = new ProgressBar
            {
                Name = "Burn",
                ShowPercentage = false,
                MaxValue = 1,
                CustomMinimumSize = new Vector2(220, 10),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                Modulate = new Color(1f, 0.65f, 0.3f),
            };
            burnRow.AddChild(_burn);
            panel.AddChild(burnRow);
        }

        var take = UiKit.Button("Retirar produtos", () => _host.Submit(new TakeCommand(tile, false)));
        // Disabled while the output is empty.
        take.Disabled = state.Output.Count == 0;
        take.FocusMode = FocusModeEnum.None;
        panel.AddChild(take);
    }

    /// <summary>
    /// Created only for fuel-burning machines. Rebuild nulls it and UpdateLive checks it before
    /// writing.
    /// </summary>
    private ProgressBar _burn = null!;

    private void BuildLaunchPadWindow(Building building)
    {
        var tile = building.Origin;
        // The chapter is null once no chapter remains. The panel then reports the rocket complete
        // and offers no launch button.
        var chapter = World.Progression.CurrentChapter;
        Header("Plataforma de lançamento", "Entregue as peças que o foguete pede · esteiras apontando para a plataforma entregam sozinhas");

        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 18);
        _content.AddChild(content);
        UiKit.Panel(content, "Seu inventário", 10).AddChild(InventoryGrid(
            id => _host.Submit(new InsertCommand(tile, id)),
            id => World.Progression.StillNeeded(id) > 0, 5));

        var panel = UiKit.Panel(content, chapter == null ? "Peças para o foguete" : $"Peças para o foguete · capítulo {chapter.Id}", 10);
        panel.CustomMinimumSize = new Vector2(420, 0);
        // Only Deliver goals are listed here. Other goal kinds in the chapter are ignored.
        var goals = chapter?.Goals.Where(g => g.Kind == GoalKind.Deliver).ToList() ?? new List<ChapterGoal>();
        if (goals.Count == 0)
            panel.AddChild(UiKit.Label(chapter == null ? "O foguete está completo (por enquanto)." : "Nada para entregar neste capítulo.", 14, 0.6f));
        foreach (var goal in goals)
        {
            // Progress can exceed the goal. The label clamps it with Math.Min, and the bar's range
            // caps it at MaxValue.
            var have = World.Progression.GoalProgress(World, goal);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            // The slot's last flag is set once this goal is met.
            row.AddChild(UiKit.Slot(goal.Item, Texts.ItemName(Data, goal.Item), "", 52, null, have >= goal.Count));
            var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            col.Alignment = BoxContainer.AlignmentMode.Center;
            col.AddChild(UiKit.Label($"{Texts.ItemName(Data, goal.Item)}   {Math.Min(have, goal.Count)}/{goal.Count}" + (have >= goal.Count ? "  ✔" : ""), 15, 1f));
            var bar = new ProgressBar { ShowPercentage = false, MaxValue = goal.Count, Value = have, CustomMinimumSize = new Vector2(0, 10) };
            col.AddChild(bar);
            row.AddChild(col);
            panel.AddChild(row);
        }
        // Stages are chapters that have any Deliver goal. Finished ones are those with an Id below
        // the current chapter. With deliveries in chapters 1, 2 and 4 and current chapter 3, this
        // shows 2/3.
        var stages = Data.Chapters.Count(c => c.Goals.Any(g => g.Kind == GoalKind.Deliver));
        var made = Data.Chapters.Count(c => c.Id < World.Progression.CurrentChapterId && c.Goals.Any(g => g.Kind == GoalKind.Deliver));
        panel.AddChild(UiKit.Label($"Etapas do foguete prontas: {made}/{stages}", 13, 0.7f));
        if (goals.Count > 0)
        {
            // The launch button is disabled until ReadyToLaunch says every part is in.
            var ready = World.Progression.ReadyToLaunch(World);
            var launch = UiKit.Button(ready ? "Lançar!" : "Lançar (faltam peças)",
                () => _host.Submit(new LaunchCommand(tile)));
            launch.Disabled = !ready;
            launch.FocusMode = FocusModeEnum.None;
            launch.CustomMinimumSize = new Vector2(0, 52);
            launch.AddThemeFontSizeOverride("font_size", 22);
            panel.AddChild(launch);
        }
    }

    private void BuildStorageWindow(Building building)
    {
        // Stored items live in the state's Output pool. Every inventory item is clickable because
        // no highlight predicate is given.
        var state = World.Machines.StateOf(building.Id);
        var tile = building.Origin;
        Header("Depósito", "Clique num item do inventário para guardar · esteira apontando para ele guarda, virada para fora retira");

        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 18);
        _content.AddChild(content);
        UiKit.Panel(content, "Seu inventário", 10).AddChild(InventoryGrid(
            id => _host.Submit(new InsertCommand(tile, id)), null, 5));

        var panel = UiKit.Panel(content, "Guardado", 10);
        panel.CustomMinimumSize = new Vector2(360, 0);
        if (state.Output.Count == 0)
            panel.AddChild(UiKit.Label("Vazio.", 13, 0.6f));
        else
        {
            var inner = new GridContainer { Columns = 6 };
            inner.AddThemeConstantOverride("h_separation", 4);
            inner.AddThemeConstantOverride("v_separation", 4);
            foreach (var (item, count) in state.Output)
            {
                var id = item;
                var slot = UiKit.Slot(id, Texts.ItemName(Data, id) + " (clique para retirar tudo)", $"{count}", SlotIcon);
                // Every slot submits the same take-from-output command as the button below.
                slot.Pressed += () => _host.Submit(new TakeCommand(tile, false));
                inner.AddChild(slot);
            }
            panel.AddChild(inner);
        }
        var all = UiKit.Button("Retirar tudo", () => _host.Submit(new TakeCommand(tile, false)));
        all.Disabled = state.Output.Count == 0;
        all.FocusMode = FocusModeEnum.None;
        panel.AddChild(all);
    }

    /// <summary>Um filtro por lado: saídas da encaixotadora ou entradas permitidas do filtro de esteira</summary>
    private void BuildBeltFilterWindow(Building building)
    {
        var def = Data.Machines[building.MachineId];
        // A Splitter shows exits and also offers the Overflow choice. Any other kind shows
        // permitted entries.
        var exit = def.BeltKind == BeltKind.Splitter;
        var tile = building.Origin;
        Header(def.Name, exit
            ? "Escolha o que sai por cada lado (olhando para onde ele aponta). O item vai para a saída com o nome dele;\nsem nenhuma, para as de \"qualquer item\"; se essas estiverem cheias, para a de \"excesso\"."
            : "Escolha o que pode entrar por cada lado (olhando para onde ele aponta). Item barrado espera na esteira.");
        // With no belt state, all three sides default to Any.
        var filters = World.Belts.StateOf(building.Id)?.Filters ?? new[] { BeltFilter.Any, BeltFilter.Any, BeltFilter.Any };
        // Os três lados, na ordem em que os slots ficam no modelo (esquerda, frente, direita)
        var labels = exit
            ? new[] { "Saída da esquerda", "Saída da frente", "Saída da direita" }
            : new[] { "Entrada da esquerda", "Entrada de trás", "Entrada da direita" };
        // Options are Any and None, then Overflow for splitters, then every item that is not
        // itself a machine, sorted by name in the current culture.
        var options = new List<(string Id, string Text)> { (BeltFilter.Any, "Qualquer item"), (BeltFilter.None, "Nada") };
        if (exit) options.Add((BeltFilter.Overflow, "Excesso (o que as outras não levam)"));
        options.AddRange(Data.Items.Values.Where(i => !Data.Machines.ContainsKey(i.Id))
            .OrderBy(i => i.Name, StringComparer.CurrentCulture).Select(i => (i.Id, i.Name)));
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 10);
        for (int slot = 0; slot < BeltFilter.Slots; slot++)
        {
            var side = UiKit.Label(labels[slot], 16, 1f);
            side.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            grid.AddChild(side);
            var pick = new OptionButton { CustomMinimumSize = new Vector2(340, 44), FocusMode = FocusModeEnum.None, FitToLongestItem = false };
            pick.AddThemeConstantOverride("icon_max_width", 28);
            pick.GetPopup().AddThemeConstantOverride("icon_max_width", 28);
            foreach (var (itemId, text) in options)
            {
                // Cada item da lista mostra o ícone dele
                var icon = Torteza.View.ModelLibrary.Icon(itemId);
                // Options without an icon are added as plain text, so indices still match the
                // options list.
                if (icon != null) pick.AddIconItem(icon, text); else pick.AddItem(text);
            }
            // A filter id missing from the options gives -1 from FindIndex, which is clamped to 0,
            // the Any option.
            pick.Selected = Math.Max(0, options.FindIndex(o => o.Id == filters[slot]));
            // Copied because a for-loop variable is shared across iterations. Without the copy,
            // every closure would see the final value.
            var s = slot;
            // The popup index maps straight back into options, since items were added in that
            // order.
            pick.ItemSelected += index => _host.Submit(new SetBeltFilterCommand(tile, s, options[(int)index].Id));
            grid.AddChild(pick);
        }
        _content.AddChild(grid);
    }

    private void BuildWorkbenchWindow()
    {
        Header("Bancada", "Fabricação manual · os ingredientes saem do inventário na hora");
        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 18);
        _content.AddChild(content);

        UiKit.Panel(content, "Seu inventário", 10).AddChild(InventoryGrid(null, null, 5));
        var panel = UiKit.Panel(content, "Receitas", 10);
        panel.CustomMinimumSize = new Vector2(400, 0);
        var recipes = new GridContainer { Columns = 2 };
        recipes.AddThemeConstantOverride("h_separation", 6);
        recipes.AddThemeConstantOverride("v_separation", 6);
        // A button is disabled when the inventory lacks the recipe's inputs. Inventory changes
        // bump its version, which rebuilds the window and updates this.
        foreach (var recipe in World.CraftableRecipes())
        {
            var id = recipe.Id;
            var button = new Button
            {
                Text = Texts.Stacks(Data, recipe.Outputs) + "\n← " + Texts.Stacks(Data, recipe.Inputs),
                Alignment = HorizontalAlignment.Left,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(190, 52),
                Icon = Torteza.View.ModelLibrary.Icon(recipe.Outputs[0].Item),
                ExpandIcon = true,
                Disabled = !Me.Inventory.Has(recipe.Inputs),
                TooltipText = $"{recipe.Seconds:0.#} s",
                ThemeTypeVariation = UiTheme.Flat,
            };
            button.AddThemeConstantOverride("icon_max_width", 40);
            button.AddThemeFontSizeOverride("font_size", 13);
            // Hovering a recipe and pressing 1–9 puts its first output item on the hotbar.
            button.SetMeta(UiKit.HotbarMeta, recipe.Outputs[0].Item);
            button.Pressed += () =>
            {
                // Shift + clique: fabrica 5 de uma vez
                var n = Input.IsKeyPressed(Key.Shift) ? 5 : 1;
                // Shift submits five separate craft commands. Each one is checked by the
                // simulation on its own.
                for (var i = 0; i < n; i++) _host.Submit(new CraftCommand(id));
            };
            recipes.AddChild(button);
        }
        panel.AddChild(recipes);
        // UpdateLive writes the queue text and the first job's progress into these two controls.
        _queueLabel = UiKit.Label("", 13, 0.75f);
        panel.AddChild(_queueLabel);
        _progress = new ProgressBar { ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(0, 8) };
        panel.AddChild(_progress);
    }
}
