/*
 * Builds the window's Android-style chrome and note cards in code rather than XAML.
 * SetAndroidChrome fills the window's Resources with frozen brushes. Everything else attaches to
 * those brushes through dynamic resource references, so calling it again re-themes controls that
 * already exist. AddAndroidHeader and AndroidComposer set up shared fields such as search,
 * composer, liveLabel and liveDot and place them in panels. AndroidTextCard builds one card per
 * note and wires its click, context menu and drag to editing, pinning and ordering methods of the
 * window. Ordering changes are written back through IndexNotesSync and followed by a Render and a
 * Refresh.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

sealed partial class SyncedNotesWindow : Window
{
    /// <summary>
    /// Picks a stable per-note colour and returns it as a frozen diagonal gradient. In high
    /// contrast mode the system window brush is returned instead.
    /// </summary>
    Brush CardColor(string id)
    {
        // Masking off the sign bit keeps the hash non-negative, so the modulo lands in
        // 0..palette.Length-1. An id that does not parse as a Guid always gets index 0.
        Guid g; int i = Guid.TryParse(id, out g) ? (g.GetHashCode() & 0x7fffffff) % palette.Length : 0;
        if (SystemParameters.HighContrast) return SystemColors.WindowBrush;
        // Tones are packed as 0xRRGGBB and are split into bytes by shifting; the byte casts drop
        // the higher bits.
        uint tone = dark ? AndroidDarkCards[i] : palette[i];
        var tonal = System.Windows.Media.Color.FromRgb((byte)(tone >> 16), (byte)(tone >> 8), (byte)tone);
        System.Windows.Media.Color Mix(uint tint, double amount)
        {
            // Moves a channel toward the target's low byte by the given fraction. For example,
            // channel 128 toward 255 at 0.46 gives 128 + 127 × 0.46 = 186.42, which rounds to 186.
            byte Blend(byte channel, uint target) => (byte)Math.Round(channel + (int)((target & 0xff) - channel) * amount);
            return System.Windows.Media.Color.FromRgb(Blend(tonal.R, tint >> 16), Blend(tonal.G, tint >> 8), Blend(tonal.B, tint));
        }
        // The start colour is lifted toward a light tint and the end colour is pulled toward a
        // darker tint. Running the gradient from (0,0) to (1,1) lights the top-left corner and
        // shades the bottom-right.
        var brush = new LinearGradientBrush(
            Mix(dark ? 0x93A1ABu : 0xffffffu, dark ? 0.18 : 0.46),
            Mix(dark ? 0x161C24u : 0x647489u, dark ? 0.23 : 0.15),
            new Point(0, 0), new Point(1, 1));
        // Freezing makes the brush immutable, so one instance can be shared by many elements.
        brush.Freeze(); return brush;
    }
    /// <summary>
    /// Turns a packed 0xRRGGBB value into a frozen solid brush.
    /// </summary>
    static Brush Tint(uint value) { var b = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value)); b.Freeze(); return b; }

    /// <summary>
    /// Writes every theme brush into Resources. Dark mode ignores skin and uses row 8 of
    /// AndroidLighter. The high contrast block runs last so that it overrides the colour choices
    /// made before it.
    /// </summary>
    void SetAndroidChrome(int skin)
    {
        int variant = dark ? 8 : skin;
        var keys = new[] { PaperKey, InkKey, MutedKey, AccentKey, RuleKey };
        // Columns 0 to 4 of the chosen AndroidLighter row map in order to paper, ink, muted,
        // accent and rule.
        for (int i = 0; i < keys.Length; i++) Resources[keys[i]] = Tint(AndroidLighter[variant, i]);
        Resources[ActiveKey] = Tint(dark ? 0x86CF9Cu : 0x267C50u);
        // The control tone reuses column 4, the same colour as the rule brush.
        Resources[ControlToneKey] = Tint(AndroidLighter[variant, 4]);
        Resources[OnAccentKey] = dark ? Tint(0x142B24u) : Brushes.White;
        // The cast requires Background to be a SolidColorBrush at this point. The veil is built
        // from that colour before high contrast can replace Background.
        var window = ((SolidColorBrush)Background).Color;
        // The veil fades from the window colour to transparent, top to bottom. It starts at alpha
        // 0xb9 in dark mode or 0xcd in light mode, passes 0x8c at 70%, and reaches 0 at the
        // bottom.
        var veil = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(dark ? (byte)0xb9 : (byte)0xcd, window.R, window.G, window.B),
            System.Windows.Media.Color.FromArgb(0, window.R, window.G, window.B), new Point(0, 0), new Point(0, 1));
        veil.GradientStops.Insert(1, new GradientStop(System.Windows.Media.Color.FromArgb(0x8c, window.R, window.G, window.B), 0.70));
        veil.Freeze(); Resources[HeaderVeilKey] = veil;
        // The paper brush is frozen, so it is cloned before its opacity is changed to 0.88 for the
        // translucent task surface.
        var cardSurface = ((Brush)Resources[PaperKey]).Clone();
        cardSurface.Opacity = .88;
        cardSurface.Freeze();
        Resources[TaskSurfaceKey] = cardSurface;
        if (SystemParameters.HighContrast)
        {
            Background = SystemColors.WindowBrush;
            Resources[PaperKey] = SystemColors.WindowBrush;
            Resources[TaskSurfaceKey] = SystemColors.WindowBrush;
            Resources[InkKey] = Resources[MutedKey] = SystemColors.WindowTextBrush;
            Resources[AccentKey] = Resources[ActiveKey] = SystemColors.HighlightBrush; Resources[RuleKey] = SystemColors.WindowFrameBrush;
            Resources[ControlToneKey] = SystemColors.ControlBrush;
            Resources[OnAccentKey] = SystemColors.HighlightTextBrush;
        }
        // A resource reference rather than a value, so the window's text colour follows later
        // changes to InkKey.
        SetResourceReference(Control.ForegroundProperty, InkKey);
    }
    /// <summary>
    /// Builds a rounded button template whose Border takes its background, padding and border from
    /// the button itself. DynamicResourceExtension setters resolve against the element's resources
    /// at runtime, so buttons track theme changes.
    /// </summary>
    static Style MakeSoftButton()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(InkKey)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(PaperKey)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        style.Setters.Add(new Setter(TemplateProperty, template));
        // All three triggers set something on the same button. For the border brush, the focus
        // trigger comes after the hover trigger and wins when both apply, giving the accent
        // colour.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(RuleKey)));
        style.Triggers.Add(hover);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(AccentKey)));
        style.Triggers.Add(focus);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, .42));
        style.Triggers.Add(disabled);
        return style;
    }
    /// <summary>
    /// Gives a button the soft style and an icon-font glyph, sized 39 by 39 by default. Callers may
    /// resize it afterwards.
    /// </summary>
    static void StyleIcon(Button button, string glyph, string label, int size = 18)
    {
        button.Style = SoftButton;
        button.Content = glyph;
        button.FontFamily = NoteIcons;
        button.FontSize = size;
        button.Width = button.Height = 39;
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(3, 0, 0, 0);
        // Consistent screen-reader names while keeping the requested visual icons.
        button.ToolTip = label;
        AutomationProperties.SetName(button, label);
    }


    /// <summary>
    /// Builds the header row and the search row and docks both at the top of the screen. The search
    /// border is returned to the caller.
    /// </summary>
    Border AddAndroidHeader(DockPanel screen, Button refresh)
    {
        var header = new DockPanel { Margin = new Thickness(0, 1, 0, 9) };
        var actionStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Android action pill: a soft transparent surface with icon-only actions.
        var actionPill = new Border
        {
            Child = actionStack, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(17), Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        actionPill.SetResourceReference(Border.BackgroundProperty, TaskSurfaceKey);
        actionPill.SetResourceReference(Border.BorderBrushProperty, RuleKey);
        // The pill is docked right and added before the title, so the title stack fills whatever
        // width remains.
        DockPanel.SetDock(actionPill, Dock.Right);
        header.Children.Add(actionPill);
        StyleIcon(refresh, "\uE72C", "Nu synchroniseren"); actionStack.Children.Add(refresh);
        StyleIcon(newProject, "\uE8F4", "Nieuw project"); actionStack.Children.Add(newProject);
        StyleIcon(AddAction(actionStack, "Prullenbak", () => ShowTrash(false)), "\uE74D", "Prullenbak");
        StyleIcon(AddAction(actionStack, "Herhalingen", () => ShowTrash(true)), "\uE8EE", "Herhalingen");
        var settings = AddAction(actionStack, "Instellingen", ShowNotesSettings);
        StyleIcon(settings, "\uE713", "Instellingen");
        // Every child of actionStack is cast to Button here and shrunk to 34 by 34 with a
        // transparent background, overriding StyleIcon's 39 and its style background.
        foreach (Button action in actionStack.Children) { action.Width = action.Height = 34; action.Margin = new Thickness(1, 0, 1, 0); action.Background = Brushes.Transparent; }
        // This runs after the loop so that the settings button keeps the control tone instead of
        // the transparent background.
        settings.SetResourceReference(Control.BackgroundProperty, ControlToneKey);

        var titleStack = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            Text = AppTitle, FontSize = 29, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleStack.Children.Add(title);
        var statusStack = new DockPanel { Margin = new Thickness(11, 3, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        // liveLabel and liveDot are shared fields, so UpdateLiveLabel can recolour them later.
        liveLabel.SetResourceReference(TextBlock.ForegroundProperty, MutedKey);
        liveDot.Width = liveDot.Height = 6;
        liveLabel.FontSize = 11;
        liveLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        statusStack.Children.Add(liveDot);
        statusStack.Children.Add(liveLabel);
        titleStack.Children.Add(statusStack);
        header.Children.Add(titleStack);
        DockPanel.SetDock(header, Dock.Top);
        screen.Children.Add(header);

        var searchStack = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var searchIcon = new TextBlock
        {
            Text = "\uE721", FontFamily = NoteIcons, Margin = new Thickness(9, 0, 6, 0),
            FontSize = 17, VerticalAlignment = VerticalAlignment.Center
        };
        searchIcon.SetResourceReference(TextBlock.ForegroundProperty, MutedKey);
        searchStack.Children.Add(searchIcon);
        search.Background = Brushes.Transparent;
        search.BorderThickness = new Thickness(0);
        search.SetResourceReference(Control.ForegroundProperty, InkKey);
        search.SetResourceReference(TextBoxBase.CaretBrushProperty, AccentKey);
        var searchField = new Grid();
        searchField.Children.Add(search);
        // The hint sits over the text box in the same Grid cell. It is not hit-testable, so clicks
        // fall through to the box.
        var hint = new TextBlock
        {
            Text = "Zoek in notities", IsHitTestVisible = false,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, MutedKey);
        searchField.Children.Add(hint);
        // The hint hides as soon as there is any text, whitespace included.
        search.TextChanged += (_, _) => hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(search, "Zoek in notities");
        searchStack.Children.Add(searchField);
        var searchBorder = new Border
        {
            Child = searchStack, BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 1, 0, 1)
        };
        searchBorder.SetResourceReference(Border.BorderBrushProperty, RuleKey);
        DockPanel.SetDock(searchBorder, Dock.Top);
        screen.Children.Add(searchBorder);
        // Sets the initial status to the local state until a healthy sync is reported.
        UpdateLiveLabel(false);
        return searchBorder;
    }

    void UpdateLiveLabel(bool healthy)
    {
        // Shows "Synchronisatie actief" only when an account is configured and the caller reports
        // a healthy sync. Every other case shows "Lokaal".
        liveLabel.Text = NotesAccountSync.Configured && healthy ? "Synchronisatie actief" : "Lokaal";
        // The dot colour is chosen from the label text, so the two always agree.
        liveDot.SetResourceReference(Shape.FillProperty, liveLabel.Text == "Synchronisatie actief" ? ActiveKey : MutedKey);
    }

    /// <summary>
    /// Builds the rounded bottom composer: the shared composer text box with an overlay hint, a
    /// photo action and a send button.
    /// </summary>
    Border AndroidComposer()
    {
        var shell = new DockPanel { LastChildFill = true, MinHeight = 39 };
        var actionStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Docked right and added first, so the text field takes the rest of the row.
        DockPanel.SetDock(actionStack, Dock.Right);
        shell.Children.Add(actionStack);
        StyleIcon(AddAction(actionStack, "Foto toevoegen", () => Attach("photo")), "\uEB9F", "Foto toevoegen");
        var send = AddAction(actionStack, "Notitie toevoegen", SaveComposer);
        StyleIcon(send, "\uE724", "Notitie toevoegen");
        send.SetResourceReference(Control.ForegroundProperty, AccentKey);
        // Send starts hidden and is shown by the TextChanged handler below.
        send.Visibility = Visibility.Collapsed;
        composer.MinHeight = 0;
        composer.VerticalAlignment = VerticalAlignment.Center;
        composer.VerticalContentAlignment = VerticalAlignment.Center;
        composer.Background = Brushes.Transparent;
        composer.Padding = new Thickness(12, 7, 9, 7);
        composer.BorderThickness = new Thickness(0);
        composer.SetResourceReference(Control.ForegroundProperty, InkKey);
        composer.SetResourceReference(TextBoxBase.CaretBrushProperty, AccentKey);
        AutomationProperties.SetName(composer, "Schrijf een notitie");
        var inner = new Grid { Margin = new Thickness(0, 0, 5, 0), MinHeight = 42 };
        inner.Children.Add(composer);
        var hint = new TextBlock
        {
            Text = "Schrijf een notitie…", Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, MutedKey);
        inner.Children.Add(hint);
        composer.TextChanged += (_, _) =>
        {
            hint.Visibility = composer.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Unlike the hint, send stays hidden while the text is only whitespace. Text made only
            // of spaces hides the hint but shows no send button.
            send.Visibility = String.IsNullOrWhiteSpace(composer.Text) ? Visibility.Collapsed : Visibility.Visible;
        };
        var field = new Border { CornerRadius = new CornerRadius(14), Child = inner };
        field.SetResourceReference(Border.BackgroundProperty, ControlToneKey);
        shell.Children.Add(field);
        var panel = new Border
        {
            Child = shell, CornerRadius = new CornerRadius(23), Padding = new Thickness(8, 5, 7, 5),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(1, 0, 2, 14), VerticalAlignment = VerticalAlignment.Bottom
        };
        panel.SetResourceReference(Border.BackgroundProperty, PaperKey);
        panel.SetResourceReference(Border.BorderBrushProperty, RuleKey);
        // The panel border switches to the accent colour while keyboard focus is anywhere inside
        // the composer.
        composer.IsKeyboardFocusWithinChanged += (_, _) => panel.SetResourceReference(Border.BorderBrushProperty, composer.IsKeyboardFocusWithin ? AccentKey : RuleKey);
        return panel;
    }

    /// <summary>
    /// Builds one note card: a remove button and the to-do pin docked to the side, and a clickable
    /// text column that opens the editor. A context menu offers pin, move, card and order actions.
    /// inProject controls whether the stamp also shows the date.
    /// </summary>
    FrameworkElement AndroidTextCard(IndexNotesSync.Record note, bool inProject)
    {
        var row = new DockPanel();
        // The remove button is added first so that it docks at the right edge before the edit
        // button fills the rest.
        AddAndroidRemove(row, note);
        AddTodoPin(row, note, false);
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        // MaxHeight of 5.5 times the font size limits the preview to about five lines. At size 14
        // that is 77 units, and longer text is cut off with an ellipsis.
        var text = new TextBlock
        {
            Text = note.Text, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = viewSettings.Size * 5.5,
            FontFamily = new FontFamily(fonts[viewSettings.Font]),
            FontSize = viewSettings.Size
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, InkKey);
        column.Children.Add(text);
        column.Children.Add(AndroidStamp(note, inProject));
        // Standard notes open on click.
        var editButton = new Button
        {
            Style = SoftButton, Content = column, Background = Brushes.Transparent,
            Padding = new Thickness(1, 0, 1, 0)
        };
        AutomationProperties.SetName(editButton, "Notitie openen");
        editButton.Click += async (_, _) => await Edit(note);
        row.Children.Add(editButton);
        var card = new Border
        {
            Child = row, Background = CardColor(note.Note), CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Top, MaxWidth = 336,
            Padding = new Thickness(10, 7, 5, 7),
            Margin = new Thickness(0, 0, 8, 8)
        };

        var menu = new ContextMenu();
        // The header is fixed when the card is built. The click handler, however, reads the pinned
        // state at click time.
        var pin = new MenuItem { Header = pinned.Contains(note.Note) ? "Losmaken" : "Vastzetten" };
        pin.Click += (_, _) => TogglePin(note, pinned.Contains(note.Note));
        menu.Items.Add(pin);
        AddMoveMenu(menu, note);
        AddCardActions(menu, note);
        AddOrderActions(menu, note);
        card.ContextMenu = menu;
        // Drag is keyed by the note id, not by the record object.
        EnableCardDrag(card, note.Note);
        return card;
    }

    /// <summary>
    /// Adds a small trash button docked right. It is disabled when IndexNotesSync.CanEdit is false
    /// when the card is built.
    /// </summary>
    Button AddAndroidRemove(DockPanel layout, IndexNotesSync.Record note)
    {
        var button = new Button();
        StyleIcon(button, "\uE711", "Notitie naar prullenbak", 12);
        // Overrides StyleIcon's 39 by 39 size; the glyph was already set smaller at 12.
        button.Width = button.Height = 33;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.IsEnabled = IndexNotesSync.CanEdit;
        button.Click += async (_, _) => await RemoveNote(note);
        DockPanel.SetDock(button, Dock.Right);
        layout.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Builds the muted time stamp under a card's text.
    /// </summary>
    TextBlock AndroidStamp(IndexNotesSync.Record note, bool showDate)
    {
        var stamp = new TextBlock
        {
            Text = CreatedStamp(note, showDate), FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A zero Created value means there is no timestamp, so no full-date tooltip is added.
        if (note.Created != 0)
            stamp.ToolTip = DateTimeOffset.FromUnixTimeMilliseconds(note.Created).ToLocalTime().ToString("d MMMM yyyy") + " om " + CompactTime(note);
        stamp.SetResourceReference(TextBlock.ForegroundProperty, MutedKey);
        return stamp;
    }

    /// <summary>
    /// Returns only the compact time when the date is not wanted or the time is empty. Otherwise it
    /// appends the local creation date, dropping the year for notes from the current year.
    /// </summary>
    string CreatedStamp(IndexNotesSync.Record note, bool showDate)
    {
        var time = CompactTime(note);
        if (!showDate || time.Length == 0) return time;
        var created = DateTimeOffset.FromUnixTimeMilliseconds(note.Created).ToLocalTime();
        return time + "  ·  " + created.ToString(created.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy");
    }

    /// <summary>
    /// Adds "Eerder tonen" and "Later tonen" menu items that move the note one place in the synced
    /// order. These items are added only for an editable Android profile with at least two records.
    /// </summary>
    void AddOrderActions(ContextMenu menu, IndexNotesSync.Record note)
    {
        if (!IndexNotesSync.UsesAndroidProfile || !IndexNotesSync.CanEdit || records.Count < 2) return;
        foreach (var action in new[] { (-1, "Eerder tonen"), (1, "Later tonen") })
        {
            var item = new MenuItem { Header = action.Item2 };
            item.Click += async (_, _) =>
            {
                var order = IndexNotesSync.ReadAndroidOrder();
                // Rebuilds the current order from the stored positions. Records with no stored
                // position sort as -1, ahead of all others, and ties are broken newest first.
                var ids = records.OrderBy(record => order.TryGetValue(record.Note, out var position) ? position : -1)
                    .ThenByDescending(record => record.Created).Select(record => record.Note).ToList();
                // For ids [a, b, c] with note b and "Later tonen", index is 1 and next is 2.
                // Removing b gives [a, c], and inserting at 2 gives [a, c, b].
                int index = ids.IndexOf(note.Note), next = index + action.Item1;
                // Ignores the click if the note is missing or would move past either end.
                if (index < 0 || next < 0 || next >= ids.Count) return;
                ids.RemoveAt(index); ids.Insert(next, note.Note);
                // The whole order is saved as a comma-joined id list, then the view re-renders
                // locally before the refresh is awaited.
                IndexNotesSync.SetLive("order", String.Join(",", ids));
                Render(); await Refresh();
            };
            menu.Items.Add(item);
        }
    }
}
