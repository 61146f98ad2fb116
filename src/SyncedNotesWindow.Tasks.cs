/*
 * Builds the task-facing parts of the notes window in WPF. It covers a password-protected backup
 * export and import flow, a modal list for trash or repeats, per-note repeat menus, an
 * upcoming-agenda list and a "Te doen" checklist with progress, plus a removal confirmation
 * dialog. The `completedTasks` dictionary is state shared by these methods. It is loaded lazily
 * from `IndexNotesSync` on first use, and each save replaces it as a whole. Handlers that change
 * persisted data then call `Render` or `Refresh` so the window rebuilds from the stored state. The
 * caller owns the `status` text and the `fixedCards` panel that the lists are appended to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

internal sealed partial class SyncedNotesWindow : Window
{
    /// <summary>
    /// Runs the whole backup flow: pick a file, ask for a password, then export or import on a
    /// worker thread. `exporting` selects every variant: the dialog type, texts, the password rule
    /// and the branch taken. Returning early at either dialog means nothing is written or read when
    /// the user cancels.
    /// </summary>
    async Task TransferArchive(Window owner, bool exporting)
    {
        Microsoft.Win32.FileDialog dialog;
        // The default file name is based on today's date. `AddExtension` with `DefaultExt` adds
        // the extension when the user types a bare name.
        if (exporting) { dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Notes-back-up (*.notesbackup)|*.notesbackup", AddExtension = true, FileName = "Notes-" + DateTime.Today.ToString("yyyy-MM-dd"), DefaultExt = ".notesbackup" }; }
        else { dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Notes-back-up (*.notesbackup)|*.notesbackup", CheckFileExists = true }; }

        // `ShowDialog` returns a nullable bool, and `GetValueOrDefault` treats a null result as a
        // cancel.
        if (!dialog.ShowDialog(owner).GetValueOrDefault()) return;

        var body = new StackPanel { Margin = new System.Windows.Thickness(20) };
        var password = new PasswordBox { MinHeight = 32, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
        var confirm = new PasswordBox { MinHeight = 32, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = exporting ? "Wachtwoord van minstens 12 tekens. Je hebt het nodig om het bestand te openen." : "Voer het back-upwachtwoord in. Notes voegt ontbrekende notities toe en herstelt de instellingen."
        };
        body.Children.Add(hint); body.Children.Add(password);
        // The confirmation box is only added to the panel when exporting, so on import it stays
        // empty and is never compared.
        if (exporting) body.Children.Add(confirm);
        var passwordDialog = new Window { Owner = owner, Title = exporting ? "Back-up exporteren" : "Back-up importeren", Width = 410, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = body };
        var go = new Button { Content = exporting ? "Exporteren" : "Importeren", IsDefault = true, Padding = new System.Windows.Thickness(8) };
        // Export needs at least 12 characters and an exact match with the confirmation box; import
        // accepts any non-empty password. For example, an 11-character export password only
        // replaces the hint text and keeps the dialog open. Setting `DialogResult` closes the
        // modal dialog with a true result.
        go.Click += delegate { if (password.Password.Length >= (exporting ? 12 : 1) && (!exporting || password.Password == confirm.Password)) { passwordDialog.DialogResult = true; } else { hint.Text = "Controleer het wachtwoord en de herhaling."; } };
        body.Children.Add(go);
        // Focus is set after `Loaded` because the password box cannot take focus before the window
        // is shown.
        passwordDialog.Loaded += delegate { password.Focus(); };
        if (!passwordDialog.ShowDialog().GetValueOrDefault()) return;
        // The password is copied into a string before both boxes are cleared, and that copy is
        // what the worker thread uses.
        var secret = password.Password; password.Clear(); confirm.Clear();
        try
        {
            // Export work runs via `Task.Run` so the UI thread stays responsive. The `return`
            // skips the import steps below, and the status is only set if the export did not
            // throw.
            if (exporting) { await Task.Run(delegate { IndexNotesSync.ExportArchive(dialog.FileName, secret); }); status.Text = "De versleutelde back-up is opgeslagen."; return; }
            var imported = await Task.Run(delegate { return IndexNotesSync.ImportArchive(dialog.FileName, secret); });
            // After an import, view settings are applied again before the owner window is closed
            // and the notes are refreshed. The status line then shows how many notes
            // `ImportArchive` reported as added.
            ApplyViewSettings();
            owner.Close(); await Refresh();
            status.Text = "Back-up geïmporteerd. " + imported + " notities toegevoegd.";
        }
        catch (Exception ex)
        {
            // Errors are sorted into three messages. A `CryptographicException` gets the fixed
            // wrong-password or integrity text, an `IOException` shows its own message, and
            // anything else gets a generic failure text.
            System.Windows.MessageBox.Show(owner, ex is System.Security.Cryptography.CryptographicException ? "Het wachtwoord of de integriteitscontrole van de back-up klopt niet." : (ex is IOException) ? ex.Message : "De back-up kon niet worden verwerkt.", "Notes", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }

    /// <summary>
    /// Opens a modal panel that lists either repeats (`scheduled` true) or trash, built by
    /// `RenderRemindersAndTrash`. `Refresh` is awaited after the dialog closes, and also after a
    /// failure, so the main view picks up any changes made inside.
    /// </summary>
    async Task ShowTrash(bool scheduled)
    {
        var title = scheduled ? "Herhalingen" : "Prullenbak";
        var content = new StackPanel { Margin = new System.Windows.Thickness(18, 6, 18, 8) };
        var dialog = PanelWindow(title, content);
        StyleNotesDrawer(dialog, title, null);
        void render()
        {
            RenderRemindersAndTrash(content, scheduled, dialog);
        }
        // Building the content and showing the dialog share one try block, so an exception from
        // either is reported through `ShowError` instead of escaping the async method.
        try { render(); dialog.ShowDialog(); } catch (Exception ex) { ShowError(ex); }
        await Refresh();
    }

    /// <summary>
    /// Adds a "Herhalen" submenu to a note card's context menu, filled by `PopulateRepeatMenu`
    /// without a change callback.
    /// </summary>
    void AddCardActions(ContextMenu menu, IndexNotesSync.Record note)
    {
        var repeatMenu = new MenuItem { Header = "⟳ Herhalen" };
        PopulateRepeatMenu(repeatMenu, note);
        menu.Items.Add(repeatMenu);
    }

    /// <summary>
    /// Adds one checkable item per entry in `RepeatLabels`; the item whose index equals the note's
    /// current repeat choice is checked. Index 0 is treated as no repeat by the click handler.
    /// </summary>
    void PopulateRepeatMenu(ItemsControl menu, IndexNotesSync.Record note, Action changed = null)
    {
        var selected = SelectedRepeat(note.Note);
        for (var choice = 0; choice < IndexNotesSync.RepeatLabels.Length; choice++)
        {
            // The loop variable is copied because a C# `for` variable is shared by all iterations.
            // Without the copy every handler would see the final value, `RepeatLabels.Length`.
            var menuChoice = choice;
            var item = new MenuItem { Header = IndexNotesSync.RepeatLabels[menuChoice], IsCheckable = true, IsChecked = menuChoice == selected };
            item.Click += delegate
            { try { IndexNotesSync.SetAgenda(note.Note, note.Text, menuChoice); if (menuChoice > 0 && pinned.Contains(note.Note)) TogglePin(note, true); else Render(); if (changed != null) changed(); } catch (Exception ex) { ShowError(ex); } };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Persists one completion flag using copy-on-write. A new ordinal-keyed dictionary is built
    /// and saved, and only then assigned to `completedTasks`. If `SaveCompletedTasks` throws, the
    /// cached state stays as it was, which lets callers roll back their checkbox. `stamp` is the
    /// stored value, 0 unless given.
    /// </summary>
    void SaveTaskCompletion(string id, bool complete, long stamp = 0)
    {
        if (completedTasks == null) completedTasks = IndexNotesSync.ReadCompletedTasks();
        var updated = new Dictionary<string, long>(completedTasks, StringComparer.Ordinal);
        if (complete) updated[id] = stamp; else updated.Remove(id);
        IndexNotesSync.SaveCompletedTasks(updated);
        completedTasks = updated;
    }

    /// <summary>
    /// Builds the round repeat icon button used in agenda rows, to-do rows and repeat cards. A
    /// fresh context menu is created on every click and opened under the button.
    /// </summary>
    System.Windows.Controls.Button TaskRepeatButton(IndexNotesSync.Record note, Action changed = null)
    {
        var button = new System.Windows.Controls.Button(); StyleIcon(button, "\uE8EE", "Herhaling instellen", 14);
        button.Width = button.Height = 30; button.Background = System.Windows.Media.Brushes.Transparent; button.VerticalAlignment = VerticalAlignment.Center;
        StyleIconButton(button);
        button.Click += delegate
        {
            var menu = new ContextMenu(); StyleMenu(menu);
            // The callback passed to the menu items calls `PopulateRepeatMenu` on this same menu
            // again and then runs the caller's `changed`.
            PopulateRepeatMenu(menu, note, delegate { PopulateRepeatMenu(menu, note); if (changed != null) changed(); });
            menu.PlacementTarget = button; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true;
        };
        return button;
    }

    /// <summary>
    /// Returns the repeat index for a note. A parseable, non-null agenda rule from the live value
    /// `agenda:&lt;id&gt;` wins, and a missing live value is parsed as "off". Otherwise the older
    /// stored repeat from `ReadRepeat` is used.
    /// </summary>
    int SelectedRepeat(string id)
    {
        IndexNotesSync.AgendaRule agenda;
        return IndexNotesSync.TryAgenda(IndexNotesSync.LiveValue("agenda:" + id) ?? "off", out agenda) && agenda != null ? agenda.Interval : IndexNotesSync.ReadRepeat(id);
    }

    /// <summary>
    /// Builds the completion key for one agenda rule as id, start and interval joined by colons. A
    /// dismissal therefore stops matching once the rule's start or interval changes.
    /// </summary>
    static string AgendaDismissKey(string id, IndexNotesSync.AgendaRule rule) { return id + ":" + rule.Start + ":" + rule.Interval; }

    /// <summary>
    /// Computes the next date to show for a rule. The search starts from today, or from the day
    /// after the last dismissed occurrence if that is later. It then asks `rule.Next` for the date.
    /// </summary>
    DateTime NextAgendaDate(string id, IndexNotesSync.AgendaRule rule)
    {
        if (completedTasks == null) completedTasks = IndexNotesSync.ReadCompletedTasks();
        var from = DateTime.Today;
        long dismissed;
        // The stored stamp only counts when it is positive and below the fixed upper bound; other
        // values leave the start at today. For example, stamp 100 gives `EpochDay` plus 101 days,
        // which is used only if it is after today.
        if (completedTasks.TryGetValue(AgendaDismissKey(id, rule), out dismissed) && dismissed > 0 && dismissed < 3649637)
        { var next = EpochDay.AddDays(dismissed + 1); if (next > from) from = next; }
        return rule.Next(from);
    }

    /// <summary>
    /// Builds a trash-style card for a note with an active repeat, showing its label and either the
    /// next date or, when `nextDate` is null, a prompt to choose the interval again.
    /// </summary>
    Border ActiveRepeatCard(IndexNotesSync.Record note, int choice, DateTime? nextDate, Action changed)
    {
        var layout = new StackPanel();
        layout.Children.Add(new TextBlock { Text = note.Text, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 5) });
        var details = nextDate.HasValue ? "Volgende datum " + nextDate.Value.ToString("d MMMM yyyy") : "Ingesteld met de vorige versie. Kies het interval opnieuw voor een vaste datum.";
        // `choice` indexes `RepeatLabels` directly, so it must lie within that array.
        layout.Children.Add(new TextBlock { Text = IndexNotesSync.RepeatLabels[choice] + Environment.NewLine + details, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)Resources[MutedKey] });
        var button = TaskRepeatButton(note, changed);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        layout.Children.Add(button);
        return TrashCard(layout);
    }

    /// <summary>
    /// Adds the "Binnenkort" section, with one row per upcoming (note, rule, date) tuple. Nothing
    /// is added if the sequence is empty.
    /// </summary>
    void RenderAgenda(IEnumerable<(IndexNotesSync.Record Note, IndexNotesSync.AgendaRule Rule, DateTime Date)> upcoming)
    {
        var rows = new StackPanel();
        foreach (var item in upcoming)
        {
            var row = new DockPanel { Margin = new System.Windows.Thickness(10, 0, 10, 0), MinHeight = 50 };
            // Agenda checkboxes always start unchecked; checking one dismisses that occurrence
            // rather than marking the note done.
            var check = TodoCheck(false); DockPanel.SetDock(check, Dock.Left); row.Children.Add(check);
            var repeat = TaskRepeatButton(item.Note); DockPanel.SetDock(repeat, Dock.Right); row.Children.Add(repeat);
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = item.Note.Text, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis }; labels.Children.Add(title);
            labels.Children.Add(new TextBlock { Text = item.Date.ToString("dddd d MMMM"), FontSize = 11, Foreground = (System.Windows.Media.Brush)Resources[MutedKey] });
            row.Children.Add(labels);
            // The title text labels the checkbox for screen readers, and the help text describes
            // the action.
            System.Windows.Automation.AutomationProperties.SetLabeledBy(check, title);
            System.Windows.Automation.AutomationProperties.SetHelpText(check, "Deze herhaling afvinken");
            check.Click += delegate
            {
                // Stores the occurrence's day offset from `EpochDay` under the rule's dismiss key,
                // which `NextAgendaDate` reads to skip past it. For example, a date 100 days after
                // `EpochDay` is saved as 100, and the next render searches from day 101.
                try { SaveTaskCompletion(AgendaDismissKey(item.Note.Note, item.Rule), true, (item.Date - EpochDay).Days); Render(); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException) { check.IsChecked = false; status.Text = "De taakstatus kon niet worden opgeslagen."; }
            };
            var divider = new Border { BorderThickness = new System.Windows.Thickness(0, 1, 0, 0), Child = row };
            divider.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, RuleKey);
            rows.Children.Add(divider);
        }
        // The header is only inserted once at least one row exists, at index 0 so it sits above
        // the rows.
        if (rows.Children.Count == 0) return;
        rows.Children.Insert(0, new TextBlock { Text = "Binnenkort", FontSize = 19, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(15, 10, 15, 10) });
        AddTaskSurface(rows);
    }

    void AddTodoPin(DockPanel layout, IndexNotesSync.Record note, bool selected)
    {
        var pin = new System.Windows.Controls.Button();
        StyleIcon(pin, selected ? "\uE77A" : "\uE718", selected ? "Losmaken uit Te doen" : "Vastzetten in Te doen", 12);
        pin.Width = pin.Height = 29; pin.Background = System.Windows.Media.Brushes.Transparent; pin.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, selected ? AccentKey : MutedKey); pin.VerticalAlignment = VerticalAlignment.Center;
        pin.Click += delegate { TogglePin(note, selected); };
        DockPanel.SetDock(pin, Dock.Right);
        layout.Children.Add(pin);
    }

    /// <summary>
    /// Builds the "Te doen" card. It has a header with a done count and progress bar, then one row
    /// per item with a checkbox, remove, pin and repeat controls, and an open button. Project names
    /// come from `membership` (note id to project id) and `projectsById`.
    /// </summary>
    void RenderTodo(List<IndexNotesSync.Record> items, Dictionary<string, string> membership, Dictionary<string, IndexNotesSync.ProjectEntry> projectsById)
    {
        // The empty case returns before anything is built, which also keeps the progress division
        // below from dividing by zero.
        if (items.Count == 0) { return; }
        if (completedTasks == null) completedTasks = IndexNotesSync.ReadCompletedTasks();
        var rows = new StackPanel();
        var header = new DockPanel { Margin = new System.Windows.Thickness(16, 12, 16, 10) };
        var progress = new TextBlock { FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        progress.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, AccentKey);
        var fill = new Border { Height = 3, CornerRadius = new System.Windows.CornerRadius(2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        fill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, AccentKey);
        var track = new Border { Width = 78, Height = 3, CornerRadius = new System.Windows.CornerRadius(2), Child = fill, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 5, 0, 0) };
        track.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RuleKey);
        var progressStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        progressStack.Children.Add(progress); progressStack.Children.Add(track);
        var badge = new Border { Child = progressStack, CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(9, 5, 9, 5), VerticalAlignment = VerticalAlignment.Center };
        badge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, ControlToneKey);
        DockPanel.SetDock(badge, Dock.Right); header.Children.Add(badge);
        header.Children.Add(new TextBlock { Text = "Te doen", FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 20, VerticalAlignment = VerticalAlignment.Center });
        rows.Children.Add(header);
        // Counts items whose note id is in `completedTasks` and sizes the bar to match the 78-unit
        // track. For example, 3 of 4 done gives "3 / 4 klaar" and a fill width of 58.5.
        Action refreshProgress = delegate
        {
            var done = 0;
            foreach (var entry in items)
                if (completedTasks.ContainsKey(entry.Note)) done++;
            progress.Text = done + " / " + items.Count + " klaar"; fill.Width = 78.0 * done / items.Count;
        };
        refreshProgress();
        foreach (var item in items)
        {
            // In this `DockPanel` the last child fills the remaining space, so the open button
            // must be added after the docked controls. Right-docked controls added earlier sit
            // further to the right.
            var row = new DockPanel { Margin = new System.Windows.Thickness(10, 0, 10, 0), MinHeight = 50, LastChildFill = true };
            var check = TodoCheck(completedTasks.ContainsKey(item.Note)); DockPanel.SetDock(check, Dock.Left); row.Children.Add(check);
            var remove = AddAndroidRemove(row, item); remove.Background = System.Windows.Media.Brushes.Transparent; remove.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, MutedKey);
            // Every row gets a pin in the pinned state (`selected` true), so clicking it passes
            // true to `TogglePin`.
            AddTodoPin(row, item, true);
            var repeat = TaskRepeatButton(item); DockPanel.SetDock(repeat, Dock.Right); row.Children.Add(repeat);
            System.Windows.Automation.AutomationProperties.SetHelpText(check, "Taak afvinken of heropenen");
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            TextBlock label = null;
            if (item.Image)
            {
                stack.Children.Add(PhotoPreview(item.Note, 132, 78));
                System.Windows.Automation.AutomationProperties.SetName(check, "Fototaak: " + item.Text);
            }
            else
            {
                // Line height is 1.28 times the font size, and `MaxHeight` caps the label at two
                // lines. For example, size 15 gives 19.2 per line and at most 38.4.
                double lineHeight = viewSettings.Size * 1.28;
            label = new TextBlock { Text = item.Text, FontFamily = new System.Windows.Media.FontFamily(fonts[viewSettings.Font]), FontSize = viewSettings.Size, LineHeight = lineHeight, LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = lineHeight * 2 };
                System.Windows.Automation.AutomationProperties.SetLabeledBy(check, label); stack.Children.Add(label);
            }
            var labelsLine = new DockPanel();
            var stamp = AndroidStamp(item, true); DockPanel.SetDock(stamp, Dock.Left); labelsLine.Children.Add(stamp);
            string projectId; IndexNotesSync.ProjectEntry membershipProject;
            // A project tag is shown only when the note has a membership entry and that project id
            // exists in `projectsById`.
            if (membership.TryGetValue(item.Note, out projectId) && projectsById.TryGetValue(projectId, out membershipProject))
            {
                var tag = new TextBlock { Text = ProjectName(membershipProject), FontSize = 11, Margin = new System.Windows.Thickness(9, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                tag.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, MutedKey);
                labelsLine.Children.Add(tag);
            }
            stack.Children.Add(labelsLine);
            var open = new System.Windows.Controls.Button { Style = SoftButton, Content = stack, Background = System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(3, 6, 4, 6), ToolTip = item.Text, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            if (item.Image) System.Windows.Automation.AutomationProperties.SetName(open, "Foto bekijken: " + item.Text);
            // Photo items open the photo viewer. Only text items have a `label`, which is handed
            // to inline editing; for photo items `label` stays null.
            open.Click += delegate { if (item.Image) ShowPhoto(item.Note, item.Text); else StartInlineEdit(item, label, item.Text); }; row.Children.Add(open);
            AddCardActions(CardMenu(open, row), item);
            check.Click += delegate
            {
                try
                {
                    // `IsChecked` has already flipped when `Click` runs, so it holds the new state
                    // to save.
                    bool complete = check.IsChecked.GetValueOrDefault();
                    SaveTaskCompletion(item.Note, complete);
                    // Completion plays `TaskCompleted` on the row and rerenders when it finishes;
                    // unchecking rerenders at once.
                    if (complete) TaskCompleted(row, labelsLine, delegate { Render(); });
                    else { Render(); }
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException)
                { check.IsChecked = !check.IsChecked.GetValueOrDefault(); status.Text = "De taakstatus kon niet worden opgeslagen."; }
            };
            // A divider is added before every row, including the first, so a rule also separates
            // the header from the first task.
            var divider = new Border { Height = 1, Margin = new System.Windows.Thickness(15, 0, 15, 0) };
            divider.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RuleKey);
            rows.Children.Add(divider); rows.Children.Add(row);
        }
        AddTaskSurface(rows);
    }
    /// <summary>
    /// Wraps a rows panel in the rounded themed surface and appends it to `fixedCards`. Sections
    /// therefore appear in the order their render methods are called.
    /// </summary>
    void AddTaskSurface(StackPanel rows)
    {
        var surface = new Border { Child = rows, CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(0, 0, 0, 4), Margin = new System.Windows.Thickness(0, 5, 0, 10) };
        surface.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, TaskSurfaceKey);
        surface.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, RuleKey);
        fixedCards.Children.Add(surface);
    }

    static CheckBox TodoCheck(bool complete)
    {
        if (todoCheckTemplate == null) todoCheckTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\">\n    <Grid Background=\"Transparent\">\n        <Border x:Name=\"Outline\" Width=\"20\" Height=\"20\" CornerRadius=\"6\" BorderThickness=\"1.2\"\n                BorderBrush=\"{TemplateBinding BorderBrush}\">\n            <Border x:Name=\"Checked\" CornerRadius=\"4.8\" Background=\"{TemplateBinding Background}\" Visibility=\"Collapsed\">\n                <Path Data=\"M 0,4 L 3,7 L 9,0\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"\n                      Stroke=\"{TemplateBinding Foreground}\" StrokeThickness=\"1.7\"\n                      StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\" StrokeLineJoin=\"Round\"/>\n            </Border>\n        </Border>\n    </Grid>\n    <ControlTemplate.Triggers>\n        <Trigger Property=\"IsChecked\" Value=\"True\">\n            <Setter TargetName=\"Checked\" Property=\"Visibility\" Value=\"Visible\"/>\n            <Setter TargetName=\"Outline\" Property=\"BorderBrush\" Value=\"{Binding Background, RelativeSource={RelativeSource TemplatedParent}}\"/>\n        </Trigger>\n        <Trigger Property=\"IsMouseOver\" Value=\"True\">\n            <Setter TargetName=\"Outline\" Property=\"BorderThickness\" Value=\"2\"/>\n        </Trigger>\n        <Trigger Property=\"IsKeyboardFocused\" Value=\"True\">\n            <Setter TargetName=\"Outline\" Property=\"BorderThickness\" Value=\"2\"/>\n        </Trigger>\n    </ControlTemplate.Triggers>\n</ControlTemplate>");
        var box = new CheckBox { Template = todoCheckTemplate, IsChecked = complete, Cursor = System.Windows.Input.Cursors.Hand, Width = 32, Height = 34, VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 4, 0) };
        box.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, AccentKey);
        box.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, MutedKey);
        // In high contrast the tick uses the system highlight text brush; otherwise it follows the
        // paper resource so it contrasts with the accent fill.
        if (System.Windows.SystemParameters.HighContrast) box.Foreground = System.Windows.SystemColors.HighlightTextBrush;
        else box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, PaperKey);
        return box;
    }

    /// <summary>
    /// Gives a button the destructive look, with separate dark and light tints and a stronger
    /// variant when `primary` is true. High contrast uses system colours and returns before the
    /// tints are applied.
    /// </summary>
    void StyleDestructive(System.Windows.Controls.Button button, bool primary = false)
    {
        button.Style = SoftButton;
        if (System.Windows.SystemParameters.HighContrast) { button.Background = primary ? System.Windows.SystemColors.HighlightBrush : System.Windows.SystemColors.WindowBrush; button.Foreground = primary ? System.Windows.SystemColors.HighlightTextBrush : System.Windows.SystemColors.WindowTextBrush; return; }
        button.Background = primary ? Tint(dark ? 0x9B4B51u : 0x923C4Du) : Tint(dark ? 0x3D3038u : 0xF4E5E7u);
        button.Foreground = primary ? System.Windows.Media.Brushes.White : Tint(dark ? 0xFAC3C7u : 0x803745u);
    }

    /// <summary>
    /// Shows a modal removal confirmation and returns true only when the action button is clicked.
    /// Cancel is both the default and the cancel button and gets focus on load, so Enter, Escape or
    /// closing the window all return false. `permanent` gives the action button the primary
    /// destructive style.
    /// </summary>
    bool ConfirmRemoval(Window owner, string title, string details, string action, bool permanent = false)
    {
        var panel = new StackPanel { Margin = new System.Windows.Thickness(23) };
        var dialog = new Window { Title = title, Owner = owner, Width = 396, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // Paper and ink are read from resources once, so the dialog does not follow a theme change
        // while it is open.
        dialog.Background = (System.Windows.Media.Brush)Resources[PaperKey];
        dialog.Foreground = (System.Windows.Media.Brush)Resources[InkKey];
        var icon = new TextBlock { Text = "\uE74D", FontFamily = NoteIcons, FontSize = 17, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = System.Windows.SystemParameters.HighContrast ? System.Windows.SystemColors.WindowTextBrush : Tint(dark ? 0xFAC3C7u : 0x803745u) };
        panel.Children.Add(new Border { Child = icon, Width = 40, Height = 40, CornerRadius = new System.Windows.CornerRadius(13), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = System.Windows.SystemParameters.HighContrast ? System.Windows.SystemColors.WindowBrush : Tint(dark ? 0x3D3038u : 0xF4E5E7u) });
        panel.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 11, 0, 6), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        var choices = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 17, 0, 0) };
        var cancel = new Button { Content = "Annuleren", IsDefault = true, IsCancel = true, Padding = new System.Windows.Thickness(12, 7, 12, 7) };
        StyleSettingsAction(cancel);
        var remove = new Button { Content = action, Margin = new System.Windows.Thickness(7, 5, 0, 0), Padding = new System.Windows.Thickness(12, 7, 12, 7) };
        StyleDestructive(remove, permanent);
        remove.Click += delegate { dialog.DialogResult = true; };
        choices.Children.Add(cancel); choices.Children.Add(remove); panel.Children.Add(choices);
        dialog.Loaded += delegate { cancel.Focus(); };
        return dialog.ShowDialog().GetValueOrDefault();
    }
}
