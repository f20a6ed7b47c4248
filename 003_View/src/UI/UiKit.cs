/*
 * Factory helpers that build Godot controls with the game's theme applied: each creates a node,
 * sets sizes, theme variations and font overrides from UiTheme, and returns it for the caller to
 * add to the scene tree. Panel is the exception, since it attaches its card to the given parent
 * itself and returns the inner box that content should go into. Slot stores the item id as
 * metadata under HotbarMeta and adds corner labels built by Corner.
 */
using System;
using Torteza.View;
using Godot;

namespace Torteza.UI
{
    /// <summary>Small widget helpers so the screens stay readable.</summary>
    public static class UiKit
    {
        /// <summary>Standard height for tappable controls.</summary>
        public const int ButtonHeight = 44;

        /// <summary>Hotbar metadata key for slots, so the full-screen inventory view can also start drags.</summary>
        public const string HotbarMeta = "hotbar_id";

        /// <param name="center">Shrinks the button to its text, centred in its row.</param>
        /// <param name="kit">The kit's own size (height and font); false leaves the theme's.</param>
        public static Button Button(string text, Action onPressed, bool expand = false, bool primary = false,
                                    bool center = false, bool kit = true)
        {
            var b = new Button { Text = text };
            if (kit)
            {
                // A zero minimum width enforces only the height, so the width still follows the
                // text or the layout.
                b.CustomMinimumSize = new Vector2(0, ButtonHeight);
                b.AddThemeFontSizeOverride("font_size", 18);
            }
            if (primary) b.ThemeTypeVariation = UiTheme.Primary;
            if (expand) b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // This runs after expand, so when both flags are set, ShrinkCenter wins.
            if (center) b.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            // The callback is connected before the button is returned, so callers don't need to
            // wire it themselves.
            b.Pressed += onPressed;
            return b;
        }

        public static Label Label(string text, int fontSize = 16, float alpha = 1f)
        {
            var l = new Label { Text = text };
            // Below full alpha the label switches to the muted colour, with alpha raised by 0.3
            // and capped at 1: 0.5 gives 0.8, 0.8 gives 1. At alpha 1 the theme's colour stays.
            if (alpha < 1f) l.AddThemeColorOverride("font_color", new Color(UiTheme.TextMuted, Mathf.Min(1f, alpha + 0.3f)));
            l.AddThemeFontSizeOverride("font_size", fontSize);
            return l;
        }

        public static Label Title(string text, int fontSize = 30)
        {
            var l = new Label { Text = text, ThemeTypeVariation = UiTheme.Heading };
            l.AddThemeFontSizeOverride("font_size", fontSize);
            return l;
        }

        /// <summary>Tiny blackboard section title.</summary>
        public static Label Caption(string text, int fontSize = 13)
        {
            // Captions are always upper-cased with invariant culture, whatever case the caller
            // passes.
            var l = new Label { Text = text.ToUpperInvariant(), ThemeTypeVariation = UiTheme.Caption };
            l.AddThemeFontSizeOverride("font_size", fontSize);
            return l;
        }

        /// <summary>Brass filigree divider under a title.</summary>
        public static TextureRect Ornament(float width = 240f)
        {
            // The divider ignores the mouse, so clicks reach the controls behind it.
            return new TextureRect
            {
                Texture = UiTheme.Texture("ornament"),
                CustomMinimumSize = new Vector2(width, 20),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
        }

        /// <summary>An inventory slot: icon, item count, and hotkey corners.
        /// Null id makes an empty slot.</summary>
        public static Button Slot(string? id, string tooltip, string countText = "", int size = 58,
            string? key = null, bool dim = false)
        {
            var b = new Button
            {
                ThemeTypeVariation = UiTheme.SlotType,
                CustomMinimumSize = new Vector2(size, size),
                FocusMode = Control.FocusModeEnum.None,
                ExpandIcon = true,
                IconAlignment = HorizontalAlignment.Center,
                VerticalIconAlignment = VerticalAlignment.Center,
                TooltipText = tooltip
            };
            // The icon is capped 14 px narrower than the slot, e.g. 44 px in a 58 px slot.
            b.AddThemeConstantOverride("icon_max_width", size - 14);
            if (id != null)
            {
                b.Icon = ModelLibrary.Icon(id);
                // The id is stored under HotbarMeta so drag code can read which item the slot
                // holds.
                b.SetMeta(HotbarMeta, id);
                // With no icon for the id, the slot shows the first up to three characters of the
                // tooltip, or "?" when the tooltip is empty.
                if (b.Icon == null) b.Text = tooltip.Length > 0 ? tooltip[..System.Math.Min(3, tooltip.Length)] : "?";
            }
            // SelfModulate fades only the button itself, so the count and key labels added below
            // keep full strength.
            if (dim) b.SelfModulate = new Color(1, 1, 1, 0.45f);
            // The count corner is added only for non-empty text, so passing "" leaves it out.
            if (countText.Length > 0) b.AddChild(Corner(countText, Control.LayoutPreset.BottomRight, 14));
            // The key label passes alpha 0.75, which Corner uses only to pick the gold colour.
            if (key != null) b.AddChild(Corner(key, Control.LayoutPreset.TopLeft, 12, 0.75f));
            return b;
        }

        /// <summary>Slot number/count label pinned to a corner, with outline so it reads over any icon colour.</summary>
        private static Label Corner(string text, Control.LayoutPreset preset, int fontSize, float alpha = 1f)
        {
            // The alpha parameter is not passed on to Label; here it only chooses between the gold
            // and normal text colours.
            var l = Label(text, fontSize);
            // Ignoring the mouse lets clicks and drags fall through to the slot button.
            l.MouseFilter = Control.MouseFilterEnum.Ignore;
            l.AddThemeFontOverride("font", UiTheme.Bold);
            l.AddThemeColorOverride("font_color", alpha < 1f ? new Color(UiTheme.Gold, 0.85f) : UiTheme.Text);
            l.AddThemeColorOverride("font_outline_color", new Color(UiTheme.Ink, 0.95f));
            l.AddThemeConstantOverride("outline_size", 5);
            // Anchors to the chosen corner with a 5 px margin, using the label's minimum size.
            l.SetAnchorsAndOffsetsPreset(preset, Control.LayoutPresetMode.Minsize, 5);
            // Bottom-right labels grow left and up, and top-left labels right and down, so longer
            // text stays inside the slot.
            l.GrowHorizontal = preset == Control.LayoutPreset.BottomRight ? Control.GrowDirection.Begin : Control.GrowDirection.End;
            l.GrowVertical = preset == Control.LayoutPreset.BottomRight ? Control.GrowDirection.Begin : Control.GrowDirection.End;
            return l;
        }

        /// <summary>Window panel (nail heads and all).</summary>
        public static StyleBox WindowStyle() => UiTheme.WindowBox();

        /// <summary>Softer section card.</summary>
        public static StyleBox SectionStyle() => UiTheme.SectionBox();

        /// <summary>Brass plaque behind HUD readouts.</summary>
        public static StyleBox PlateStyle() => UiTheme.PlateBox();

        /// <summary>A section card with a small title, for grouping stats.</summary>
        public static VBoxContainer Panel(Control parent, string? title = null, int margin = 10)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", SectionStyle());
            // The card is attached to parent here, so callers must not add the returned box to the
            // tree again.
            parent.AddChild(card);
            var pad = new MarginContainer();
            // The same margin is applied on all four sides.
            foreach (var side in new[] { "left", "right", "top", "bottom" }) pad.AddThemeConstantOverride("margin_" + side, margin);
            card.AddChild(pad);
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 6);
            pad.AddChild(box);
            // The optional title is a caption at size 12, placed first in the box.
            if (title != null) box.AddChild(Caption(title, 12));
            return box;
        }

        public static LineEdit Input(string placeholder, string text = "")
        {
            // A fixed 40 px minimum height and horizontal expand-fill let the field take up its
            // row's spare width.
            var e = new LineEdit { PlaceholderText = placeholder, Text = text, CustomMinimumSize = new Vector2(0, 40) };
            e.AddThemeFontSizeOverride("font_size", 18);
            e.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            return e;
        }
    }
}
