/*
 * Draws the bottom hotbar of nine numbered slot buttons for the player's active bar. `_Ready` must
 * run first: it resolves the host and interaction controller and builds the container tree. Each
 * frame, `_Process` builds a signature string from the hotbar and inventory versions, the chapter,
 * the current build and selection, and per-slot affordability. Only when that signature changes
 * does it discard every button and recreate them. Presses pass the slot index to the interaction
 * controller.
 */
using System.Collections.Generic;
using System.Linq;
using Torteza.Game;
using Torteza.Sim.Core;
using Godot;

namespace Torteza.UI;

/// <summary>Barra inferior: 9 teclas (1-9) alternáveis entre barras (Shift+roda).</summary>
public partial class HotbarView : Control
{
    private const int SlotSize = 62;

    private readonly List<Button> _buttons = [];
    private SimulationHost _host = null!;
    private InteractionController _interaction = null!;
    private HBoxContainer _slots = null!;
    private Label _barLabel = null!;
    /// <summary>
    /// Holds the last rendered signature. A new signature always contains '|' separators, so it
    /// never equals this empty start value and the first frame always builds the slots.
    /// </summary>
    private string _signature = "";

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _interaction = GetNode<InteractionController>("%InteractionController");
        // The overlay fills the screen but ignores the mouse, so only the slot buttons take
        // clicks.
        SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
        MouseFilter = MouseFilterEnum.Ignore;

        var container = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End
        };
        // The offsets below make the container 640 px wide, centred at the bottom, 102 px tall and
        // 10 px above the screen edge. It grows upward.
        container.SetAnchorsPreset(LayoutPreset.CenterBottom, keepOffsets: false);
        container.OffsetLeft = -320f;
        container.OffsetRight = 320f;
        container.OffsetTop = -112f;
        container.OffsetBottom = -10f;
        container.GrowHorizontal = GrowDirection.Both;
        container.GrowVertical = GrowDirection.Begin;
        AddChild(container);

        _barLabel = UiKit.Label("", 12, 0.6f);
        _barLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _barLabel.MouseFilter = MouseFilterEnum.Ignore;
        container.AddChild(_barLabel);

        var panel = new PanelContainer
        {
            ThemeTypeVariation = UiTheme.Plate,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        container.AddChild(panel);

        _slots = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        _slots.AddThemeConstantOverride("separation", 5);
        panel.AddChild(_slots);
    }

    public override void _Process(double delta)
    {
        var world = _host.World;
        var hb = _host.Me.Hotbars;
        // Gives one character per slot: '1' for a known machine the player can afford, else '0',
        // e.g. "100000000". A change in affordability alone then forces a redraw.
        var buildable = string.Concat(hb.Bar(hb.Active).Select(id => id != null
            && world.Data.Machines.TryGetValue(id, out var m) && world.CanAffordToBuild(m.Cost, _host.Me) ? '1' : '0'));
        var signature = $"{hb.Version}|{_host.Me.Inventory.Version}|{world.Progression.CurrentChapterId}|{_interaction.BuildMachineId}|{_interaction.SelectedItemId}|{buildable}";
        if (signature == _signature) return; // custo em tempo real (inventário/capítulo/seleção)
        _signature = signature;

        // `QueueFree` defers deletion to the end of the frame. Clearing the list keeps it in step
        // with the new buttons.
        foreach (var old in _buttons) old.QueueFree();
        _buttons.Clear();
        for (var i = 0; i < Hotbars.SlotsPerBar; i++)
        {
            var id = hb.ActiveBar[i];
            // Copies the index so each handler captures its own slot, not the shared loop
            // variable.
            var slot = i;
            Button slotButton;
            if (id is null)
            {
                slotButton = UiKit.Slot(null, "Vazio: passe o mouse num ícone (Tab ou B) e aperte o número", "", SlotSize, $"{i + 1}", false);
                slotButton.SelfModulate = new Color(1, 1, 1, 0.5f);
            }
            else if (world.Data.Machines.TryGetValue(id, out var machine))
            {
                // A machine slot is drawn as unavailable when it is unaffordable or not yet
                // unlocked.
                var affordable = world.CanAffordToBuild(machine.Cost, _host.Me) && world.Progression.IsUnlocked(id);
                slotButton = UiKit.Slot(id, Texts.ItemName(world.Data, id) + "\nCusto: " + Texts.Stacks(world.Data, machine.Cost), "",
                    SlotSize, $"{i + 1}", !affordable);
                if (_interaction.BuildMachineId == id) Highlight(slotButton);
            }
            else
            {
                var owned = _host.Me.Inventory.Count(id);
                slotButton = UiKit.Slot(id, Texts.ItemName(world.Data, id), owned > 0 ? $"{owned}" : "0", SlotSize, $"{i + 1}", owned == 0);
                if (_interaction.SelectedItemId == id) Highlight(slotButton);
            }

            slotButton.Pressed += () => _interaction.ActivateHotbarSlot(slot);
            _slots.AddChild(slotButton);
            _buttons.Add(slotButton);
        }
        // The bar label shows only when more than one bar is unlocked. Active 0 of 3 reads "Barra
        // 1/3".
        _barLabel.Text = hb.Unlocked > 1 ? $"Barra {hb.Active + 1}/{hb.Unlocked} · Shift + roda troca" : "";
    }

    private static void Highlight(Button b) => b.ThemeTypeVariation = UiTheme.SlotSelected;
}
