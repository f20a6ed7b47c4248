using System.Collections.Generic;
using Godot;
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.UI;

namespace Torteza.View;

/// <summary>
/// Juice: a floating "+N Item" 3D label over the player every time an item count goes up — resource
/// harvests, chops, pickups, trades, crafts. Mechanism-agnostic: it diffs the local Inventory version,
/// so every increment path shows up with no per-source hooks.
/// Rapid pickups of the same item merge into one popup; up to five stack upward and fade.
/// </summary>
public partial class PickupPopups : Node3D
{
    private const double Lifetime = 1.6;
    private const double MergeWindow = 0.7;
    private const float StartHeight = 1.05f; // just over the player's head
    private const float Rise = 0.45f;
    private const float LineHeight = 0.22f;
    private const int FontSize = 22;
    private const float IconPx = 30f;
    private const float Gap = 5f;

    private sealed class Popup
    {
        public required string Item;
        public required Node3D Root;
        public required Label3D Label;
        public required Sprite3D Icon;
        public int Count;
        public double Age;
    }

    private const int MaxPopups = 5;

    private SimulationHost _host;
    private readonly Dictionary<string, int> _last = [];
    private readonly List<Popup> _popups = [];
    private Inventory _inventory;
    /// <summary>
    /// The first Watch still takes the new-instance branch, because _inventory starts null.
    /// </summary>
    private int _version = -1;

    public void Init(SimulationHost host) => _host = host;

    /// <summary>Visible popups (tests assert the merge-on-rapid-pickup behaviour).</summary>
    public int Count => _popups.Count;

    public override void _Process(double delta)
    {
        Watch();
        Animate(delta);
    }

    private void Watch()
    {
        var inv = _host.Me.Inventory;
        // Reference comparison: swapping to a new Inventory object only re-baselines and shows
        // nothing.
        if (inv != _inventory)
        {
            // New inventory instance: snapshot silently — no phantom popups.
            _inventory = inv;
            Snapshot(inv);
            return;
        }
        // An unchanged Version means no diff this frame.
        if (inv.Version == _version) return;

        foreach (var (item, count) in inv.Items)
        {
            // Items absent from the snapshot count from 0. Decreases and removed items produce no
            // popup.
            var gained = count - _last.GetValueOrDefault(item);
            if (gained > 0) Show(item, gained);
        }
        Snapshot(inv);
    }

    private void Snapshot(Inventory inv)
    {
        _version = inv.Version;
        _last.Clear();
        foreach (var (key, count) in inv.Items) _last[key] = count;
    }

    private void Show(string item, int count)
    {
        foreach (var p in _popups)
            if (p.Item == item && p.Age <= MergeWindow)
            {
                p.Count += count;
                p.Age = 0;
                Layout(p);
                return;
            }

        // The oldest popup goes first, because the list is in creation order and merging never
        // reorders it.
        if (_popups.Count >= MaxPopups) Remove(_popups[0]);

        var root = new Node3D { Name = "Pickup" };
        var label = new Label3D
        {
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FixedSize = true,
            PixelSize = 0.0022f,
            FontSize = FontSize,
            OutlineSize = 8,
            Font = UiTheme.Bold,
            Modulate = new Color("fff3d6"),
            OutlineModulate = new Color(0.12f, 0.09f, 0.06f, 0.95f),
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderPriority = 21,
            OutlineRenderPriority = 20,
        };
        root.AddChild(label);
        Sprite3D icon = null;
        if (ModelLibrary.Icon(item) is { } tex) // item icon (ModelLibrary.Icon)
        {
            icon = new Sprite3D
            {
                Texture = tex,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                NoDepthTest = true,
                FixedSize = true,
                PixelSize = 0.066f / tex.GetHeight(),
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
                RenderPriority = 21,
            };
            root.AddChild(icon);
        }

        var popup = new Popup { Item = item, Root = root, Label = label, Icon = icon, Count = count };
        Layout(popup);
        AddChild(root);
        _popups.Add(popup);
    }

    private string Text(Popup p) => $"+{p.Count} {Texts.ItemName(_host.World.Data, p.Item)}";

    /// <summary>Centres the whole number+icon group over the anchor: sprite left of the label centre.</summary>
    private void Layout(Popup p)
    {
        p.Label.Text = Text(p);
        if (p.Icon == null) { p.Label.Offset = Vector2.Zero; return; }
        // Example: with textW = 100 the group is 135 wide and left is -67.5. The label centre sits
        // at 17.5 and the icon centre at -52.5.
        var textW = UiTheme.Bold.GetStringSize(p.Label.Text, HorizontalAlignment.Left, -1, FontSize).X;
        var left = -(IconPx + Gap + textW) / 2;
        p.Label.Offset = new Vector2(left + IconPx + Gap + textW / 2, 0);
        // Sprite3D offsets are in texture pixels, so layout units are scaled by texHeight /
        // IconPx.
        var px = p.Icon.Texture.GetHeight() / IconPx;
        p.Icon.Offset = new Vector2((left + IconPx / 2) * px, 0);
    }

    private void Animate(double delta)
    {
        // Runs backwards because Remove shrinks the list during the loop.
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var p = _popups[i];
            p.Age += delta;
            if (p.Age >= Lifetime) Remove(p);
        }

        for (int i = 0; i < _popups.Count; i++)
        {
            var p = _popups[i];
            float t = (float)(p.Age / Lifetime);
            // Older lines sit higher: each new pickup pushes the stack up.
            float stackOffset = (_popups.Count - 1 - i) * LineHeight;
            p.Root.Position = new Vector3(0, StartHeight + stackOffset + Rise * Mathf.Ease(t, 0.6f), 0);

            // Fades in over the first 12% of the lifetime (about 0.19 s), holds, then fades out
            // over the last 40%. At t = 0.8, alpha is 0.5.
            float alpha = t < 0.12f ? t / 0.12f : 1f - Mathf.Clamp((t - 0.6f) / 0.4f, 0f, 1f);
            p.Label.Modulate = p.Label.Modulate with { A = alpha };
            p.Label.OutlineModulate = p.Label.OutlineModulate with { A = alpha * 0.95f };
            if (p.Icon != null) p.Icon.Modulate = new Color(1, 1, 1, alpha);
        }
    }

    private void Remove(Popup p)
    {
        _popups.Remove(p);
        // The list entry goes now, so Count drops at once, while the node is freed at the end of
        // the frame.
        p.Root.QueueFree();
    }
}
