/*
 * Holds this window's static theme tables and resource keys, the code that builds the reminders
 * and trash list, and small helper classes that keep references to UI elements and react to their
 * events. The list is rebuilt from scratch on every call: entries from IndexNotesSync.ReadTrash
 * are split by Due, and in the scheduled view they are joined with agenda rules and per-note
 * repeat settings. Every button callback changes the store through IndexNotesSync and then calls
 * RenderRemindersAndTrash again, so what is shown is always read back from storage. The helper
 * classes hold no state of their own beyond their fields; their handlers recompute layout,
 * geometry, visibility or labels whenever size, selection or completion changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

internal sealed partial class SyncedNotesWindow : Window
{
    static readonly uint[] palette = { 0xDCEADF, 0xDCE8F0, 0xEFE8DA, 0xD9E9E7, 0xE5E7ED, 0xEEE8CF, 0xDDE7D4, 0xD7E5EE, 0xF0EBDD, 0xD7E8E2, 0xE2E6E9, 0xE8EAD9, 0xDCE7F0, 0xECE5D5, 0xD6E5E0, 0xE5EAD8, 0xD6E3ED, 0xE9EBEE, 0xEFE6D1, 0xDCEBE9, 0xD9E6D7, 0xE2E9F2, 0xEDEBDF, 0xD6E6E9, 0xE5E7DF, 0xD2E6DE, 0xDEE5ED, 0xF1EBDB, 0xDCE9D6, 0xD4E5ED, 0xEAE9D3, 0xD3E6E4, 0xE4E8F0, 0xE8E4DA, 0xE1EAD9, 0xD4E3E9, 0xECE7DA, 0xD8E8DD, 0xE7EBEC, 0xDCE9E3 };
    static readonly FontFamily NoteIcons = new FontFamily("Segoe MDL2 Assets");
    /// <summary>
    /// Has nine rows of five values each, the same count as skinNames, skinLabels and skinColors.
    /// </summary>
    static readonly uint[,] AndroidLighter = { { 0xFBFCFF, 0x23365E, 0x526486, 0x365292, 0xD6DFF1 }, { 0xF3FBF4, 0x19352A, 0x465F50, 0x18603C, 0xC6DDCD }, { 0xF5FBF7, 0x132E29, 0x3A5F57, 0x145C52, 0xCDE0D8 }, { 0xFFFAF1, 0x3C3022, 0x65563F, 0x6E492C, 0xE6D8BF }, { 0xF6FAF5, 0x162B26, 0x4A625A, 0x14624F, 0xD1DED6 }, { 0xFFFCF3, 0x42351F, 0x6D5D3C, 0x6F521E, 0xE8DBB8 }, { 0xFFF8F5, 0x402B23, 0x70584F, 0x863F2F, 0xEBD5CC }, { 0xF7FBFE, 0x203541, 0x4D626D, 0x315771, 0xD1DFE7 }, { 0x222C36, 0xEDF3F8, 0xB3C0CE, 0x9EDBC8, 0x3D4D5A } };
    /// <summary>
    /// Holds forty entries, the same count as palette.
    /// </summary>
    static readonly uint[] AndroidDarkCards = { 0x294136, 0x2B4052, 0x443D2E, 0x234044, 0x353B45, 0x45412C, 0x32422F, 0x273E4E, 0x484236, 0x254139, 0x343D44, 0x3B432F, 0x304153, 0x443C32, 0x2F413B, 0x384431, 0x2A3B4D, 0x3C424B, 0x483F2B, 0x2A4144, 0x2B4032, 0x344454, 0x444337, 0x263F48, 0x373E37, 0x233F37, 0x303B49, 0x484131, 0x2E422D, 0x283D4A, 0x41432C, 0x254242, 0x344250, 0x3E3C34, 0x334330, 0x283E46, 0x453F34, 0x2A4035, 0x384248, 0x2E433D };
    /// <summary>
    /// Keys are scoped to this window type, and brushes are applied with SetResourceReference, so
    /// replacing a resource under one of these keys updates every element that uses it.
    /// </summary>
    static readonly ComponentResourceKey PaperKey = new(typeof(SyncedNotesWindow), "Surface");
    static readonly ComponentResourceKey TaskSurfaceKey = new(typeof(SyncedNotesWindow), "TaskSurface");
    static readonly ComponentResourceKey InkKey = new(typeof(SyncedNotesWindow), "Ink");
    static readonly ComponentResourceKey MutedKey = new(typeof(SyncedNotesWindow), "Muted");
    static readonly ComponentResourceKey AccentKey = new(typeof(SyncedNotesWindow), "Accent");
    static readonly ComponentResourceKey RuleKey = new(typeof(SyncedNotesWindow), "Rule");
    static readonly ComponentResourceKey ActiveKey = new(typeof(SyncedNotesWindow), "Live");
    static readonly ComponentResourceKey ControlToneKey = new(typeof(SyncedNotesWindow), "ControlTone");
    static readonly ComponentResourceKey OnAccentKey = new(typeof(SyncedNotesWindow), "OnAccent");
    static readonly ComponentResourceKey HeaderVeilKey = new(typeof(SyncedNotesWindow), "HeaderVeil");
    /// <summary>
    /// Built once during static initialization and shared by every instance of the window.
    /// </summary>
    static readonly Style SoftButton = MakeSoftButton();
    static readonly string[] fonts = { "Segoe UI", "Arial", "Calibri", "Georgia", "Verdana", "Tahoma", "Cambria", "Consolas", "Trebuchet MS", "Times New Roman" };
    static readonly string[] skinNames = { "Light", "Matrix", "Island", "Beach", "Mint", "Sand", "Peach", "Slate", "Night" };
    static readonly string[] skinLabels = { "Licht", "Matrix", "Eiland", "Strand", "Munt", "Zand", "Perzik", "Leisteen", "Nacht" };
    static readonly uint[] skinColors = { 0xf2f5ff, 0xe7f2ea, 0xe1f1eb, 0xf6efe1, 0xe7efeb, 0xfaf4e4, 0xfcede4, 0xe8f0f4, 0x161c24 };
    /// <summary>
    /// Midnight on 1 January 1970, the start of Unix time, with an unspecified DateTimeKind.
    /// </summary>
    static readonly DateTime EpochDay = new(1970, 1, 1);
    static readonly Brush ProjectTarget = new SolidColorBrush(Color.FromRgb(42, 109, 96));

    /// <summary>
    /// Removes only entries with Due == 0; entries with Due &gt; 0 share the trash store but are
    /// listed as scheduled items, so they survive emptying.
    /// </summary>
    void EmptyTrash()
    {
        IndexNotesSync.PurgeTrashEntries(IndexNotesSync.ReadTrash().Where(entry => entry.Due == 0));
    }
    /// <summary>
    /// Asks for confirmation first, then runs EmptyTrash on the thread pool so storage work does
    /// not block the UI. After the await it redraws the trash view; this button only exists there,
    /// so scheduled is always false.
    /// </summary>
    private async Task PurgeTrashAsync(StackPanel content, Window dialog)
    {
        if (!ConfirmRemoval(dialog, "Prullenbak legen", "Alle notities in de prullenbak worden definitief verwijderd.", "Definitief verwijderen", true)) return;
        await Task.Run(EmptyTrash);
        RenderRemindersAndTrash(content, false, dialog);
    }
    /// <summary>
    /// Clears content and repopulates it; scheduled picks the view. The callbacks re-enter with the
    /// same arguments, so each change redraws the same view.
    /// </summary>
    void RenderRemindersAndTrash(StackPanel content, bool scheduled, Window dialog)
    {
        content.Children.Clear();
        // In the scheduled view items holds only entries with Due > 0, and in the trash view only
        // entries with Due == 0, so the later checks on item.Due match the view.
        var items = IndexNotesSync.ReadTrash().Where(entry => scheduled ? entry.Due > 0 : entry.Due == 0).ToList();
        // The purge-all button appears only when the trash view has something to purge.
        if (!scheduled && items.Count > 0)
        {
            var purge = AddAction(content, "Prullenbak legen", () => PurgeTrashAsync(content, dialog));
            StyleTrashAction(purge, false);
            purge.HorizontalAlignment = HorizontalAlignment.Right;
            purge.Margin = new Thickness(0, 0, 0, 9);
        }
        if (scheduled)
        {
            var rules = IndexNotesSync.ReadAgenda();
            // Assumes every record has a distinct Note value, because ToDictionary throws on a
            // duplicate key.
            var notes = records.ToDictionary(note => note.Note);
            // Agenda rules are sorted by their next date. A rule whose note is not among the
            // records gets a placeholder record built from the rule's own text, so its card can
            // still be shown.
            foreach (var entry in rules.OrderBy(item => NextAgendaDate(item.Key, item.Value)))
            {
                var record = notes.TryGetValue(entry.Key, out var note) ? note : new IndexNotesSync.Record { Note = entry.Key, Text = entry.Value.Text };
                content.Children.Add(ActiveRepeatCard(record, entry.Value.Interval, NextAgendaDate(entry.Key, entry.Value), () => RenderRemindersAndTrash(content, scheduled, dialog)));
            }
            // Notes already listed as scheduled trash entries or as agenda rules are skipped, so
            // no note gets a second card. The remaining notes get a card only if ReadRepeat
            // returns a positive value, and they have no next date.
            var archived = new HashSet<string>(items.Select(item => item.Note.Note));
            foreach (var note in records.Where(note => !archived.Contains(note.Note) && !rules.ContainsKey(note.Note)))
            {
                var repeat = IndexNotesSync.ReadRepeat(note.Note);
                if (repeat > 0) content.Children.Add(ActiveRepeatCard(note, repeat, null, () => RenderRemindersAndTrash(content, scheduled, dialog)));
            }
        }
        // The placeholder appears only when nothing was added at all; for example, a scheduled
        // view with no trash entries but two agenda rules already has two cards and shows no
        // placeholder.
        if (items.Count == 0 && content.Children.Count == 0)
        {
            var empty = new StackPanel();
            empty.Children.Add(new TextBlock { Text = scheduled ? "Geen geplande herhalingen." : "De prullenbak is leeg.", FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) });
            content.Children.Add(TrashCard(empty));
        }
        foreach (var item in items)
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = item.Note.Text, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) });
            // Times are milliseconds since the Unix epoch, shown in local time with the short "g"
            // pattern. A paused scheduled entry shows a pause label instead of its date.
            var status = item.Due > 0 ? (item.Paused > 0 ? "Gepauzeerd" : "Gepland op " + DateTimeOffset.FromUnixTimeMilliseconds(item.Due).ToLocalTime().ToString("g")) : "Verwijderd op " + DateTimeOffset.FromUnixTimeMilliseconds(item.Removed).ToLocalTime().ToString("g");
            body.Children.Add(new TextBlock { Text = status, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Resources[MutedKey] });
            var actions = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            body.Children.Add(actions);
            content.Children.Add(TrashCard(body));
            // Appears in the scheduled view only, because only that view holds entries with Due >
            // 0; the label reflects the current Paused value. Handlers return a completed Task
            // because AddAction takes an async-shaped callback.
            if (item.Due > 0) StyleSettingsAction(AddAction(actions, item.Paused > 0 ? "Hervatten" : "Pauzeren", () => { IndexNotesSync.SetRepeatPaused(item); RenderRemindersAndTrash(content, scheduled, dialog); return Task.CompletedTask; }));
            if (!scheduled)
            {
                StyleTrashAction(AddAction(actions, "Terugzetten", () => { IndexNotesSync.RestoreTrash(item); RenderRemindersAndTrash(content, scheduled, dialog); return Task.CompletedTask; }), true);
                var purgeItem = AddAction(actions, "Definitief verwijderen", () =>
                {
                    // Purges only when confirmed, but redraws in both cases.
                    if (ConfirmRemoval(dialog, "Permanent verwijderen", "Deze notitie wordt definitief uit de prullenbak verwijderd.", "Definitief verwijderen", true)) IndexNotesSync.PurgeTrash(item);
                    RenderRemindersAndTrash(content, scheduled, dialog); return Task.CompletedTask;
                });
                StyleTrashAction(purgeItem, false);
            }
        }
    }

    /// <summary>
    /// Keeps the references needed to lay the notes board out under a header veil and above the
    /// input box. It is recomputed on load and on every size change. Positions are mapped into
    /// writingArea coordinates. For example, with screenBottom 120 and an input 60 high with a
    /// bottom margin of 12, the veil is 128 high and the board margins are 123 on top and 81 at the
    /// bottom. In high contrast mode the scroll view starts below the header instead of sliding
    /// under it, and no top overlay height is reported.
    /// </summary>
    sealed class HeaderOverlayLayout
    {
        public Border searchRule;
        public Grid writingArea;
        public DockPanel screen;
        public Border headerVeil;
        public Border input;
        public NotesScrollView scroll;
        public StackPanel board;
        internal void Update()
        {
            var headerBottom = searchRule.TranslatePoint(new Point(0, searchRule.ActualHeight), writingArea).Y;
            var screenBottom = screen.TranslatePoint(new Point(0, screen.ActualHeight), writingArea).Y;
            headerVeil.Height = Math.Max(0, screenBottom + 8);
            double chrome = input.ActualHeight + input.Margin.Bottom;
            bool highContrast = SystemParameters.HighContrast;
            scroll.Margin = new Thickness(0, highContrast ? screenBottom : 0, 0, 0);
            board.Margin = new Thickness(0, highContrast ? 3 : screenBottom + 3, 0, chrome + 9);
            scroll.SetOverlayHeights(highContrast ? 0 : headerBottom, chrome);
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs args) { Update(); }
        internal void OnLoaded(object sender, RoutedEventArgs args) { Update(); }
    }

    /// <summary>
    /// Draws a rounded frame whose top edge runs at y = 13, leaving a gap centered on the text. The
    /// corner radius is at most 15 and at most half of (height − 13). Drawing is skipped when the
    /// frame is narrower than 40 or ActualHeight is 14 or less. Example: ActualWidth 301 and
    /// ActualHeight 101 give width 300, height 100 and radius 15; with text 100 wide, half is
    /// min(133.5, 60) = 60, so the gap runs from 90.5 to 210.5. The path starts at the gap's left
    /// end, goes around the frame counterclockwise and ends at the gap's right end.
    /// </summary>
    sealed class ResultOutline
    {
        public Grid result;
        public TextBlock text;
        public Button close;
        public System.Windows.Shapes.Path outline;
        internal void Draw()
        {
            double width = result.ActualWidth - 1, height = result.ActualHeight - 1, radius = Math.Min(15, (height - 13) / 2);
            if (width < 40 || radius <= 0) return;
            double center = result.ActualWidth / 2, half = Math.Min(center - radius - 2, text.ActualWidth / 2 + 10);
            var geometry = new StreamGeometry();
            using (var drawing = geometry.Open())
            {
                drawing.BeginFigure(new Point(center - half, 13), false, false);
                drawing.LineTo(new Point(1 + radius, 13), true, false);
                drawing.QuadraticBezierTo(new Point(1, 13), new Point(1, 13 + radius), true, false);
                drawing.LineTo(new Point(1, height - radius), true, false);
                drawing.QuadraticBezierTo(new Point(1, height), new Point(1 + radius, height), true, false);
                drawing.LineTo(new Point(width - radius, height), true, false);
                drawing.QuadraticBezierTo(new Point(width, height), new Point(width, height - radius), true, false);
                drawing.LineTo(new Point(width, 13 + radius), true, false);
                drawing.QuadraticBezierTo(new Point(width, 13), new Point(width - radius, 13), true, false);
                // When a close button exists, the top edge stops 15 from the right and a new
                // unstroked start point is set at width − 47, leaving a 32-pixel opening around
                // the button.
                if (close != null)
                {
                    drawing.LineTo(new Point(width - 15, 13), true, false);
                    drawing.BeginFigure(new Point(width - 47, 13), false, false);
                }
                drawing.LineTo(new Point(center + half, 13), true, false);
            }
            // Freezing makes the geometry immutable before it is assigned to the path.
            geometry.Freeze();
            outline.Data = geometry;
        }
        internal void OnTextHostSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Reserves 112 pixels, or 132 with a close button, for the frame corners and the
            // button, with a floor of 20.
            text.MaxWidth = Math.Max(20, args.NewSize.Width - (close == null ? 112 : 132));
            Draw();
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs args) { Draw(); }
    }

    /// <summary>
    /// Shows one category of the wallpaper list by collapsing the other items. Category 0 covers
    /// indexes 0 to SharedCount, category 1 covers SharedCount + 1 to FirstGalaxy − 1, and category
    /// 2 covers FirstGalaxy to the last name. Unless showAll is set, only the first six items of
    /// the range plus the selected item stay visible. Images are loaded lazily, the first time an
    /// item becomes visible.
    /// </summary>
    sealed class WallpaperFilter
    {
        public int category;
        public string[] names;
        public bool showAll;
        public ListBox list;
        public Image[] images;
        public Button more;
        public WrapPanel categories;
        internal void Apply()
        {
            int start = category == 2 ? NotesWallpapers.FirstGalaxy : category == 1 ? NotesWallpapers.SharedCount + 1 : 0, end = category == 2 ? names.Length - 1 : category == 1 ? NotesWallpapers.FirstGalaxy - 1 : NotesWallpapers.SharedCount;
            for (int index = 0; index < list.Items.Count; index++)
            {
                bool visible = start <= index && index <= end && (showAll || index < start + 6 || index == list.SelectedIndex);
                ((ListBoxItem)list.Items[index]).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible && images[index] != null && images[index].Source == null) images[index].Source = NotesWallpapers.Read(index, true);
            }
            // The count excludes index 0 through Math.Max(1, start); for example, with SharedCount
            // 20, category 0 offers 20 wallpapers, not 21.
            if (more != null) more.Content = showAll ? "Minder wallpapers tonen" : $"Alle {end - Math.Max(1, start) + 1} wallpapers bekijken";
            // Every child of categories must be a Button whose Tag is a boxed int, or the casts
            // throw.
            foreach (Button button in categories.Children)
            {
                bool active = (int)button.Tag == category;
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                AutomationProperties.SetItemStatus(button, active ? "Geselecteerd" : "");
            }
        }
        internal Task ToggleShowAll()
        {
            showAll = !showAll;
            Apply();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Switching category always collapses back to the short list.
        /// </summary>
        internal Task SelectCategory(int choice)
        {
            category = choice;
            showAll = false;
            Apply();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Ties a note's repeat button to the owner's repeat menu. Refresh treats 0 as no repeat and
    /// otherwise uses the value as an index into RepeatLabels.
    /// </summary>
    sealed class RepeatButtonState
    {
        public SyncedNotesWindow owner;
        public IndexNotesSync.Record note;
        public Button button;
        public Action changed;
        Action menuChanged;
        internal void Refresh()
        {
            int repeat = owner.SelectedRepeat(note.Note);
            var label = repeat == 0 ? "Herhaling instellen" : "Herhalen · " + IndexNotesSync.RepeatLabels[repeat];
            button.ToolTip = label;
            AutomationProperties.SetName(button, label);
            button.SetResourceReference(Control.ForegroundProperty, repeat == 0 ? MutedKey : AccentKey);
        }
        internal void OnClick(object sender, RoutedEventArgs args)
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            // A new menu is built on each click, but the callback delegate is created once and
            // cached, so every menu receives the same instance.
            owner.PopulateRepeatMenu(menu, note, menuChanged ?? (menuChanged = OnRepeatChanged));
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }
        /// <summary>
        /// Updates the button first, then lets the outer view react through changed.
        /// </summary>
        internal void OnRepeatChanged()
        {
            Refresh();
            changed?.Invoke();
        }
    }

    /// <summary>
    /// Fills a bar in proportion to completed tasks; for example, a track 200 wide with 3 of 8 done
    /// gives a fill width of 75.
    /// </summary>
    sealed class TaskProgress
    {
        public List<IndexNotesSync.Record> items;
        public SyncedNotesWindow owner;
        public TextBlock progress;
        public Border progressFill;
        public Border progressTrack;
        internal void Refresh()
        {
            int completed = items.Count(item => owner.completedTasks.ContainsKey(item.Note));
            progress.Text = $"{completed} van {items.Count} klaar";
            progressFill.Width = progressTrack.Width * completed / items.Count;
        }
    }

    /// <summary>
    /// Keeps one task row's checkbox, label and the shared progress display in step with the
    /// owner's completedTasks.
    /// </summary>
    sealed class TaskRow
    {
        public IndexNotesSync.Record note;
        public Button open;
        public TextBlock label;
        public CheckBox box;
        public TaskProgress progress;
        internal void RefreshLabel()
        {
            // Rows without a label skip the styling.
            if (label == null) return;
            bool completed = progress.owner.completedTasks.ContainsKey(note.Note);
            label.TextDecorations = completed ? TextDecorations.Strikethrough : null;
            label.SetResourceReference(TextBlock.ForegroundProperty, completed ? MutedKey : InkKey);
        }
        internal void OnCheckedChanged(object sender, RoutedEventArgs args)
        {
            // Only I/O, access and cryptographic failures are caught; the box is reset from
            // completedTasks and a status message is shown. Other exceptions propagate. The label
            // and progress refresh in both cases.
            try { progress.owner.SaveTaskCompletion(note.Note, box.IsChecked ?? false, 0L); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException)
            {
                box.IsChecked = progress.owner.completedTasks.ContainsKey(note.Note);
                progress.owner.status.Text = "De taakstatus kon niet worden opgeslagen.";
            }
            RefreshLabel();
            progress.Refresh();
        }
    }
}
