using Godot;

namespace Torteza.UI;

/// <summary>
/// The shared look of the game's screens: the palette, the fonts, the
/// nine-patch style boxes cut from the painted images, and the theme built
/// from them in code.
/// </summary>
public static class UiTheme
{
    // --- theme-type names, so nothing stringly-typed lives in the screens ---
    public const string Primary = "PrimaryButton";
    public const string SlotType = "SlotButton";
    public const string SlotSelected = "SlotSelectedButton";
    public const string Flat = "FlatButton";
    public const string Heading = "HeadingLabel";
    public const string Caption = "CaptionLabel";
    public const string Plate = "PlatePanel";
    public const string Window = "WindowPanel";

    // Palette.
    public static readonly Color Text = new("#f3e6c8");
    public static readonly Color TextMuted = new("#c2ae8c");
    public static readonly Color Gold = new("#f0c766");
    public static readonly Color Ink = new("#1c120b");

    public static readonly Color Good = new("#b4e08e");
    public static readonly Color Bad = new("#ff9f80");
    public static readonly Color Info = new("#a8d8f0");

    private const string UiDir = "res://assets/ui/";

    private static Theme? _theme;
    /// <summary>
    /// Each font is created on first use and then reused.
    /// </summary>
    private static FontVariation? _body, _bold, _title;

    // ---- fonts ----
    //
    // Nunito for body text and buttons, Fredoka for the headings. Weights
    // are variations of the same font file rather than separate files.
    public static Font Body => _body ??= Variation("res://assets/fonts/Nunito.ttf", 600);
    public static Font Bold => _bold ??= Variation("res://assets/fonts/Nunito.ttf", 800);
    public static Font Title => _title ??= Variation("res://assets/fonts/Fredoka.ttf", 600);

    // The engine's fallback font comes first, then the system symbol fonts,
    // so glyphs the game fonts lack still render.
    private static FontVariation Variation(string path, int weight)
    {
        var file = GD.Load<FontFile>(path);
        var font = new FontVariation { BaseFont = file };
        // With no file, the variation keeps a null base font and gets neither fallbacks nor a
        // weight.
        if (file is not null)
        {
            var symbols = new SystemFont
            {
                FontNames = ["Segoe UI Symbol", "Segoe UI", "DejaVu Sans", "Noto Sans Symbols2", "Noto Sans"],
            };
            // The fallbacks live on the loaded FontFile, so every variation of the same file
            // shares them; Body and Bold both set this list on Nunito.
            file.Fallbacks = [ThemeDB.FallbackFont, symbols];
            // The weight goes through the OpenType "wght" axis as a tag, so 600 and 800 are axis
            // values on the variable font, not separate faces.
            var wght = TextServerManager.GetPrimaryInterface().NameToTag("wght");
            font.VariationOpentype = new Godot.Collections.Dictionary { { wght, weight } };
        }
        return font;
    }

    /// <summary>
    /// A nine-patch panel: the corners are never stretched, only the edges
    /// and middle, so it scales to any size without the artwork wobbling.
    /// </summary>
    public static StyleBox Box(string name, int l, int t, int r, int b,
        int cl = -1, int ct = -1, int cr = -1, int cb = -1, bool tile = false)
    {
        // A missing image falls back to a flat dark plate.
        var texture = GD.Load<Texture2D>(UiDir + name + ".png");
        if (texture is null)
        {
            // This plain plate sets no content margins, so the margin arguments have no effect
            // when the image is missing.
            return new StyleBoxFlat { BgColor = new Color(0.18f, 0.13f, 0.1f, 1f) };
        }
        var box = new StyleBoxTexture
        {
            Texture = texture,
            TextureMarginLeft = l,
            TextureMarginTop = t,
            TextureMarginRight = r,
            TextureMarginBottom = b,
            ContentMarginLeft = cl < 0 ? l : cl,
            ContentMarginTop = ct < 0 ? t : ct,
            ContentMarginRight = cr < 0 ? r : cr,
            ContentMarginBottom = cb < 0 ? b : cb,
        };
        if (tile)
        {
            box.AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.TileFit;
            box.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.TileFit;
        }
        return box;
    }

    /// <summary>
    /// Returns null when the image is missing, the same way Box detects it.
    /// </summary>
    public static Texture2D? Texture(string name) => GD.Load<Texture2D>(UiDir + name + ".png");

    public static StyleBox WindowBox() => Box("panel", 30, 30, 30, 30, 22, 20, 22, 22, tile: true);
    public static StyleBox PlateBox() => Box("plate", 14, 14, 14, 14, 12, 10, 12, 10);
    public static StyleBox SectionBox() => Box("section", 10, 10, 10, 10, 12, 10, 12, 12);
    public static StyleBox SlotBox(string name = "slot") => Box(name, 14, 14, 14, 14, 4, 4, 4, 4);
    private static StyleBox ButtonBox(string name, bool pressed = false) =>
        // The pressed state nudges the content down three pixels, which is
        // what stops a button drawing flat.
        Box(name, 10, 10, 10, 13, 16, pressed ? 9 : 6, 16, pressed ? 6 : 9);

    /// <summary>
    /// Register the theme and the fonts with the engine.
    /// </summary>
    /// <remarks>
    /// The built theme is merged into the engine's default theme, and the
    /// body font becomes both the default theme's font and
    /// <c>ThemeDB.FallbackFont</c>, so any control without a font of its own
    /// uses it.
    /// </remarks>
    public static void Install()
    {
        var theme = Build();
        var engine = ThemeDB.GetDefaultTheme();
        // Install rebuilds nothing on a second call, since Build hands back the cached theme.
        engine.MergeWith(theme);
        // And make it the font every Control falls back to.
        engine.DefaultFont = Body;
        // The 16 matches the size given to the built theme, so controls read the same size from
        // either source.
        engine.DefaultFontSize = 16;
        ThemeDB.FallbackFont = Body;
        ThemeDB.FallbackFontSize = 16;
    }

    /// <summary>
    /// Builds the theme in code, once; later calls return the same instance.
    /// </summary>
    public static Theme Build()
    {
        // The cached instance is shared; anything that edits the returned theme edits it for every
        // later caller too.
        if (_theme is not null)
        {
            return _theme;
        }
        // Reading Body here, and Title and Bold further down, creates all three fonts before
        // Install replaces ThemeDB.FallbackFont with Body, so their fallback chains start with the
        // engine's own font rather than Nunito.
        var theme = new Theme { DefaultFont = Body, DefaultFontSize = 16 };
        // "Label" is the global default - a soft dark shadow one pixel down;
        // HeadingLabel and CaptionLabel below set their own.
        theme.SetColor("font_color", "Label", Text);
        theme.SetColor("font_shadow_color", "Label", new Color(0, 0, 0, 0.35f));
        theme.SetConstant("shadow_offset_x", "Label", 0);
        theme.SetConstant("shadow_offset_y", "Label", 1);

        // A type variation falls back to Label for anything not set here, so shadow_offset_x stays
        // 0 while y becomes 3.
        theme.SetTypeVariation(Heading, "Label");
        theme.SetFont("font", Heading, Title);
        theme.SetColor("font_color", Heading, Gold);
        theme.SetColor("font_outline_color", Heading, Ink);
        theme.SetConstant("outline_size", Heading, 6);
        // A touch of drop shadow so the title floats cleanly on the panels.
        theme.SetColor("font_shadow_color", Heading, new Color(0, 0, 0, 0.45f));
        theme.SetConstant("shadow_offset_y", Heading, 3);

        theme.SetTypeVariation(Caption, "Label");
        theme.SetFont("font", Caption, Bold);
        // This keeps Gold's colour and only replaces its alpha with 0.75.
        theme.SetColor("font_color", Caption, new Color(Gold, 0.75f));

        foreach (var type in new[] { "Button", "OptionButton", "MenuButton" })
        {
            theme.SetStylebox("normal", type, ButtonBox("button"));
            theme.SetStylebox("hover", type, ButtonBox("button_hover"));
            theme.SetStylebox("pressed", type, ButtonBox("button_pressed", pressed: true));
            theme.SetStylebox("hover_pressed", type, ButtonBox("button_pressed", pressed: true));
            theme.SetStylebox("disabled", type, ButtonBox("button_disabled"));
            // An empty focus box means focused buttons draw no ring.
            theme.SetStylebox("focus", type, new StyleBoxEmpty());
            theme.SetFont("font", type, Bold);
            theme.SetFontSize("font_size", type, 17);
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_hover_color", type, Colors.White);
            theme.SetColor("font_pressed_color", type, Gold);
            theme.SetColor("font_hover_pressed_color", type, Gold);
            theme.SetColor("font_focus_color", type, Text);
            theme.SetColor("font_disabled_color", type, new Color(Text, 0.4f));
            theme.SetColor("font_outline_color", type, new Color(Ink, 0.8f));
            theme.SetConstant("outline_size", type, 3);
            theme.SetConstant("h_separation", type, 8);
        }
        theme.SetIcon("arrow", "OptionButton", Texture("arrow_down")!);

        // What the game uses for its one action on a screen, in dark ink.
        theme.SetTypeVariation(Primary, "Button");
        theme.SetStylebox("normal", Primary, ButtonBox("button_primary"));
        theme.SetStylebox("hover", Primary, ButtonBox("button_primary_hover"));
        theme.SetStylebox("pressed", Primary, ButtonBox("button_primary_pressed", pressed: true));
        theme.SetStylebox("hover_pressed", Primary, ButtonBox("button_primary_pressed", pressed: true));
        theme.SetColor("font_color", Primary, Ink);
        theme.SetColor("font_hover_color", Primary, Ink);
        theme.SetColor("font_pressed_color", Primary, Ink);
        theme.SetColor("font_hover_pressed_color", Primary, Ink);
        theme.SetColor("font_focus_color", Primary, Ink);
        theme.SetColor("font_outline_color", Primary, new Color(1f, 0.95f, 0.75f, 0.35f));
        theme.SetConstant("outline_size", Primary, 2);

        // Grid cell buttons.
        theme.SetTypeVariation(SlotType, "Button");
        theme.SetStylebox("normal", SlotType, SlotBox());
        theme.SetStylebox("hover", SlotType, SlotBox("slot_hover"));
        theme.SetStylebox("pressed", SlotType, SlotBox("slot_selected"));
        theme.SetStylebox("hover_pressed", SlotType, SlotBox("slot_selected"));
        // Disabled slots reuse the plain slot image.
        theme.SetStylebox("disabled", SlotType, SlotBox());
        theme.SetFontSize("font_size", SlotType, 14);
        // SlotSelected inherits from SlotType, so only normal and hover change; pressed, disabled
        // and the 14 px font size still come from SlotType.
        theme.SetTypeVariation(SlotSelected, SlotType); theme.SetStylebox("normal", SlotSelected, SlotBox("slot_selected"));
        theme.SetStylebox("hover", SlotSelected, SlotBox("slot_selected"));
        theme.SetTypeVariation(Flat, "Button");
        var flat = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.18f) };
        flat.ContentMarginLeft = flat.ContentMarginRight = 10;
        flat.ContentMarginTop = flat.ContentMarginBottom = 6;
        // Hover gets a thin gold edge.
        StyleBoxFlat hover = (StyleBoxFlat)flat.Duplicate();
        hover.BgColor = new Color(Gold, 0.14f);
        hover.BorderColor = new Color(Gold, 0.6f);
        SetBorder(hover, 1);
        // Pressed gets a stronger gold fill and a solid gold edge.
        StyleBoxFlat held = (StyleBoxFlat)hover.Duplicate();
        held.BgColor = new Color(Gold, 0.22f);
        held.BorderColor = Gold;
        SetBorder(held, 2);
        // Radii go on each box separately after the copies, so all three end at 6 whatever order
        // the duplicates were made in.
        SetRadius(flat, 6);
        SetRadius(hover, 6);
        SetRadius(held, 6);
        theme.SetStylebox("normal", Flat, flat);
        theme.SetStylebox("hover", Flat, hover);
        theme.SetStylebox("pressed", Flat, held);
        theme.SetStylebox("hover_pressed", Flat, held);
        theme.SetStylebox("disabled", Flat, flat);
        theme.SetFont("font", Flat, Body);
        theme.SetFontSize("font_size", Flat, 15);
        // No outline on the bare-text buttons.
        theme.SetConstant("outline_size", Flat, 0);

        // Panels. SectionBox frames a group; PlateBox and WindowBox are the
        // heavier frames.
        theme.SetStylebox("panel", "PanelContainer", SectionBox());
        // Plain Panel and PanelContainer share the section frame; Plate and Window replace it only
        // where named.
        theme.SetStylebox("panel", "Panel", SectionBox());
        theme.SetTypeVariation(Plate, "PanelContainer");
        theme.SetStylebox("panel", Plate, PlateBox());
        theme.SetTypeVariation(Window, "PanelContainer");
        theme.SetStylebox("panel", Window, WindowBox());

        // The selected tab pads 7 above and 6 below (13), the others 9 and 5 (14), so the selected
        // label sits 2 px higher.
        var tabSelected = Box("tab_selected", 10, 10, 10, 3, 18, 7, 18, 6);
        theme.SetStylebox("tab_selected", "TabContainer", tabSelected);
        theme.SetStylebox("tab_unselected", "TabContainer", Box("tab", 10, 10, 10, 3, 18, 9, 18, 5));
        theme.SetStylebox("tab_hovered", "TabContainer", Box("tab_hover", 10, 10, 10, 3, 18, 9, 18, 5));
        theme.SetStylebox("tab_focus", "TabContainer", new StyleBoxEmpty());
        theme.SetStylebox("panel", "TabContainer", Box("section", 10, 10, 10, 10, 14, 12, 14, 12));
        theme.SetFont("font", "TabContainer", Bold);
        theme.SetFontSize("font_size", "TabContainer", 16);
        theme.SetColor("font_selected_color", "TabContainer", Gold);
        theme.SetColor("font_unselected_color", "TabContainer", TextMuted);
        theme.SetColor("font_hovered_color", "TabContainer", Text);
        theme.SetConstant("side_margin", "TabContainer", 6);

        // Fields.
        theme.SetStylebox("normal", "LineEdit", Box("field", 14, 14, 14, 14, 12, 8, 12, 8));
        theme.SetStylebox("focus", "LineEdit", Box("field_focus", 14, 14, 14, 14, 12, 8, 12, 8));
        theme.SetStylebox("read_only", "LineEdit", Box("field", 14, 14, 14, 14, 12, 8, 12, 8));
        theme.SetColor("font_color", "LineEdit", Text);
        theme.SetColor("font_placeholder_color", "LineEdit", new Color(TextMuted, 0.55f));
        theme.SetColor("caret_color", "LineEdit", Gold);
        theme.SetColor("selection_color", "LineEdit", new Color(Gold, 0.35f));

        // Toggles: painted switch icons for CheckButton.
        theme.SetIcon("checked", "CheckButton", Texture("switch_on")!);
        theme.SetIcon("unchecked", "CheckButton", Texture("switch_off")!);
        theme.SetIcon("checked_disabled", "CheckButton", Texture("switch_on")!);
        theme.SetIcon("unchecked_disabled", "CheckButton", Texture("switch_off")!);
        // Painted check icons for CheckBox.
        theme.SetIcon("checked", "CheckBox", Texture("check_on")!);
        theme.SetIcon("unchecked", "CheckBox", Texture("check_off")!);
        foreach (var type in new[] { "CheckButton", "CheckBox" })
        {
            // No background in any state, with a little vertical padding.
            var insets = new StyleBoxEmpty();
            insets.ContentMarginTop = insets.ContentMarginBottom = 4;
            foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            {
                theme.SetStylebox(state, type, insets);
            }
            theme.SetFont("font", type, Body);
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_hover_color", type, Colors.White);
            theme.SetColor("font_pressed_color", type, Text);
            theme.SetColor("font_hover_pressed_color", type, Colors.White);
            theme.SetConstant("outline_size", type, 0);
        }

        // Zero content margins let the fill box span the whole bar.
        theme.SetStylebox("background", "ProgressBar", Box("bar_bg", 6, 5, 6, 5, 0, 0, 0, 0));
        theme.SetStylebox("fill", "ProgressBar", Box("bar_fill", 6, 5, 6, 5, 0, 0, 0, 0));
        theme.SetColor("font_color", "ProgressBar", Text);

        foreach (var type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, Box("scroll_bg", 6, 6, 6, 6, 6, 6, 6, 6));
            theme.SetStylebox("scroll_focus", type, Box("scroll_bg", 6, 6, 6, 6, 6, 6, 6, 6));
            // Passing -1 makes the grabber's content margins equal its 6 px texture margins.
            theme.SetStylebox("grabber", type, Box("scroll_grabber", 6, 6, 6, 6, -1, -1, -1, -1));
            theme.SetStylebox("grabber_highlight", type, Box("scroll_grabber_hover", 6, 6, 6, 6, -1, -1, -1, -1));
            theme.SetStylebox("grabber_pressed", type, Box("scroll_grabber_hover", 6, 6, 6, 6, -1, -1, -1, -1));
        }

        // HSeparator: one flat line in gold, kept light so it reads as a
        // divider against the panel, never as another frame.
        theme.SetStylebox("separator", "HSeparator",
            new StyleBoxLine { Color = new Color(Gold, 0.35f), Thickness = 2 });
        theme.SetConstant("separation", "HSeparator", 10);

        // Tooltips: a painted panel with dark text.
        theme.SetStylebox("panel", "TooltipPanel",
            Box("tooltip", 8, 8, 10, 11, 11, 7, 13, 10));
        theme.SetColor("font_color", "TooltipLabel", Ink);
        theme.SetFont("font", "TooltipLabel", Body);
        theme.SetFontSize("font_size", "TooltipLabel", 15);
        // No shadow behind the tooltip text.
        theme.SetColor("font_shadow_color", "TooltipLabel", Colors.Transparent);

        theme.SetStylebox("panel", "PopupMenu", PlateBox());
        StyleBoxFlat itemHover = new() { BgColor = new Color(Gold, 0.22f) };
        SetRadius(itemHover, 5);
        theme.SetStylebox("hover", "PopupMenu", itemHover);
        theme.SetColor("font_color", "PopupMenu", Text);
        theme.SetColor("font_hover_color", "PopupMenu", Colors.White);
        // Popup menus use the body font and the painted check icon for
        // checked radio items.
        theme.SetFont("font", "PopupMenu", Body);
        theme.SetFontSize("font_size", "PopupMenu", 16);
        theme.SetConstant("v_separation", "PopupMenu", 8);
        theme.SetIcon("radio_checked", "PopupMenu", Texture("check_on")!);
        // An empty 28×28 placeholder makes unchecked radio items reserve icon space.
        theme.SetIcon("radio_unchecked", "PopupMenu", new PlaceholderTexture2D { Size = new Vector2(28, 28) });

        // Window dialogs and the embedded window frame and title.
        theme.SetStylebox("panel", "AcceptDialog", WindowBox());
        theme.SetStylebox("embedded_border", "Window", WindowBox());
        theme.SetStylebox("embedded_unfocused_border", "Window", WindowBox());
        theme.SetFont("title_font", "Window", Title);
        theme.SetFontSize("title_font_size", "Window", 20);
        theme.SetColor("title_color", "Window", Gold);
        theme.SetConstant("title_height", "Window", 40);

        return _theme = theme;
    }

    /// <summary>
    /// The chained assignment sets all four corners to the same radius.
    /// </summary>
    private static void SetRadius(StyleBoxFlat s, int r) =>
        s.CornerRadiusTopLeft = s.CornerRadiusTopRight = s.CornerRadiusBottomLeft = s.CornerRadiusBottomRight = r;

    private static void SetBorder(StyleBoxFlat s, int w) =>
        s.BorderWidthLeft = s.BorderWidthTop = s.BorderWidthRight = s.BorderWidthBottom = w;
}
