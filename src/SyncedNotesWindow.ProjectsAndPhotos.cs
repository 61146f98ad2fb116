/*
 * Builds the project and photo parts of the synced notes window: framed project sections that
 * accept dragged cards, photo cards with thumbnails that load lazily, and dialogs for adding a
 * project and editing a note. A card drag puts the note ids, joined by newlines, under
 * ProjectCardFormat. A section's Drop handler or the "Verplaats naar" menu hands those ids to
 * MoveCards, which queues the moves through IndexNotesSync, clears the selection, rereads
 * projects, renders and then refreshes. Shared window state includes selectedCards, shown,
 * projects, pinned, thumbnails and pendingThumbnails. Thumbnails are cached up to 96 entries, and
 * overlapping requests for the same id share one loading task.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using static IndexNotesSync;

internal sealed partial class SyncedNotesWindow : Window
{
    /// <summary>
    /// Builds one group of cards. A null project is the group without a project: its title sits in
    /// a plain text row and, outside high contrast, it has no visible box. A real project gets a
    /// drawn outline with the title and a trash button from ProjectTitleFrame. Cards dropped here
    /// move to this project, or to no project when project is null.
    /// </summary>
    private FrameworkElement Section(string title, string project, Panel cards)
    {
        StackPanel body = new StackPanel();
        DockPanel titleRow = new DockPanel();
        Button removeProject = null;
        // The trash button exists only for real projects while editing is allowed. It is not
        // placed here but handed to ProjectTitleFrame.
        if (project != null && IndexNotesSync.CanEdit)
        {
            Button remove = new Button { Content = "×", Width = 34, Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = "Project en notities naar prullenbak" };
            StyleIcon(remove, "\uE711", "Project en notities naar prullenbak", 13);
            // Set after StyleIcon, so 26 is the size that remains, not the 34 from the
            // initializer.
            remove.Width = remove.Height = 26;
            StyleDestructive(remove);
            removeProject = remove;
            remove.Click += async (sender, args) =>
            {
                // Asks for confirmation only when the Warn setting is on. Declining leaves the
                // project untouched.
                if (viewSettings.Warn && !ConfirmRemoval(this, "Project naar de prullenbak",
                    "‘" + title + "’ en de bijbehorende notities gaan naar de prullenbak.", "Verplaatsen"))
                {
                    return;
                }
                try
                {
                    // The trash move happens before the refresh. A failure in either step is
                    // reported through ShowError.
                    IndexNotesSync.MoveProjectToTrash(project);
                    await Refresh();
                }
                catch (Exception error) { ShowError(error); }
            };
        }
        if (project == null)
        {
            titleRow.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        }
        // Only the project-less group puts a title in this row, so project groups get no empty row
        // above their cards.
        if (titleRow.Children.Count > 0) body.Children.Add(titleRow);
        body.Children.Add(cards);
        Border frame = GroupFrame(body, project != null);
        // In high contrast the system brushes from GroupFrame are kept, so the group stays
        // visible.
        if (project == null && !SystemParameters.HighContrast)
        {
            frame.Background = Brushes.Transparent;
            frame.BorderBrush = Brushes.Transparent;
            frame.Padding = new Thickness(0, 5, 0, 0);
        }
        // Cards can be dropped only when editing is allowed.
        frame.AllowDrop = IndexNotesSync.CanEdit;
        // Keeps the normal border brush so the drag highlight can be undone. For project groups
        // the drawn outline is bound to this brush, so the highlight shows there.
        Brush outline = frame.BorderBrush;
        frame.DragOver += (sender, args) =>
        {
            // Only card drags are accepted. Any other data gets no drop effect and no highlight.
            bool move = args.Data.GetDataPresent(ProjectCardFormat);
            args.Effects = move ? DragDropEffects.Move : DragDropEffects.None;
            args.Handled = true;
            frame.BorderBrush = move ? ProjectTarget : outline;
        };
        frame.DragLeave += (sender, args) => { frame.BorderBrush = outline; };
        frame.Drop += async (sender, args) =>
        {
            frame.BorderBrush = outline;
            if (!args.Data.GetDataPresent(ProjectCardFormat)) return;
            args.Handled = true;
            // Splits on the same '\n' that EnableCardDrag uses to join ids. Missing data becomes a
            // single empty id.
            string[] notes = (args.Data.GetData(ProjectCardFormat) as string ?? "")
                .Split(new[] { '\n' });
            // Every dropped id must still be among the current records, otherwise the whole drop
            // is ignored. For example, a drag that outlives a refresh which removed one of its
            // notes moves nothing.
            HashSet<string> current = new HashSet<string>(records.Select(note => note.Note));
            if (notes.Length > 0 && notes.All(current.Contains)) await MoveCards(notes, project);
        };
        if (project != null) return ProjectTitleFrame(frame, title, removeProject);
        return frame;
    }

    /// <summary>
    /// Wraps the frame in a grid that also holds a canvas with a hand-drawn outline, the centered
    /// title and the optional close button. The frame's own border is set to zero thickness and the
    /// path takes its place. The path's stroke is bound to the frame's BorderBrush, so brush
    /// changes made during a drag recolor the outline.
    /// </summary>
    private static FrameworkElement ProjectTitleFrame(Border frame, string title, Button close)
    {
        frame.Margin = new Thickness(0, 13, 0, 0);
        frame.Padding = new Thickness(9, 10, 9, 2);
        frame.BorderThickness = new Thickness(0);
        System.Windows.Shapes.Path outline = new System.Windows.Shapes.Path { StrokeThickness = 1, IsHitTestVisible = false };
        outline.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("BorderBrush") { Source = frame });
        TextBlock text = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            ToolTip = title, TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        Grid result = new Grid { Margin = new Thickness(0, 2, 0, 12) };
        result.Children.Add(frame);
        Canvas line = new Canvas { IsHitTestVisible = false };
        line.Children.Add(outline);
        result.Children.Add(line);
        result.Children.Add(text);
        if (close != null)
        {
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            // The right margin keeps the button clear of the outline's right edge.
            close.Margin = new Thickness(0, 0, 19, 0);
            result.Children.Add(close);
        }
        // Redraws the outline on every resize. The top edge dips into a curved notch under the
        // title, 30 px deep, and then continues along the right side and the bottom.
        result.SizeChanged += (sender, args) =>
        {
            double width = result.ActualWidth;
            double height = frame.ActualHeight;
            // Skips drawing until the layout has real sizes.
            if (width <= 2 || height <= 2) return;
            double left = 0.5, right = width - 0.5, top = 0.5, bottom = height - 0.5;
            // Example: a width of 300 and a title 100 wide give right = 299.5 and gap = min(271,
            // 112) = 112. The notch then runs from x = 94 down to (150, 30.5) and back up at x =
            // 206. The 28 px cap keeps some straight edge on wide titles.
            double gap = Math.Min(right - left - 28, text.ActualWidth + 12);
            // Math.Max stops a negative half-gap when the group is narrower than 28 px.
            double mid = (left + right) / 2, half = Math.Max(0, gap / 2);
            outline.Data = new PathGeometry { Figures = { new PathFigure { StartPoint = new Point(left, top),
                IsClosed = false, Segments = { new LineSegment(new Point(mid - half, top), true),
                    new BezierSegment(new Point(mid - half, top + 15), new Point(mid - half, top + 30),
                        new Point(mid, top + 30), true),
                    new BezierSegment(new Point(mid + half, top + 30), new Point(mid + half, top + 15),
                        new Point(mid + half, top), true),
                    new LineSegment(new Point(right, top), true),
                    new LineSegment(new Point(right, bottom), true),
                    new LineSegment(new Point(left, bottom), true)
                }}}};
        };
        // Asks the grid for a new layout when the title's width changes.
        text.SizeChanged += (sender, args) => result.InvalidateMeasure();
        return result;
    }

    /// <summary>
    /// Chooses the group's colors. It starts from built-in light or dark defaults, replaces them
    /// with the Paper and Accent or Muted resource brushes when those exist, then forces its own
    /// opacity. High contrast ignores all of this and uses system brushes.
    /// </summary>
    private Border GroupFrame(Panel content, bool project)
    {
        Color fill = dark ? Color.FromRgb(39, 55, 62) : Colors.White;
        Color line = dark ? Color.FromRgb(157, 193, 186) : Color.FromRgb(68, 109, 103);
        if (this.Resources[PaperKey] is SolidColorBrush brushFill) fill = brushFill.Color;
        if (this.Resources[project ? AccentKey : MutedKey] is SolidColorBrush brushLine) line = brushLine.Color;
        // Color is a struct, so changing A alters only this copy and leaves the resource brushes
        // as they are. Project groups get 73/255 fill and 145/255 border, other groups 54 and 112.
        fill.A = project ? (byte)73 : (byte)54;
        line.A = project ? (byte)145 : (byte)112;
        return new Border { Child = content, CornerRadius = new CornerRadius(16),
            Padding = new Thickness(10, 8, 10, 7), Margin = new Thickness(0, 0, 0, 10),
            Background = SystemParameters.HighContrast ? SystemColors.WindowBrush
                : new SolidColorBrush(fill),
            BorderBrush = SystemParameters.HighContrast ? SystemColors.WindowTextBrush
                : new SolidColorBrush(line),
            BorderThickness = new Thickness(project ? 1 : .75) };
    }

    /// <summary>
    /// Does nothing while editing is not allowed. Ctrl+click toggles the card in the
    /// multi-selection and re-renders. A plain press records its point, and movement past the
    /// system drag distance starts a move drag.
    /// </summary>
    private void EnableCardDrag(FrameworkElement card, string note)
    {
        if (!IndexNotesSync.CanEdit) return;
        Point? pressed = null;
        // A card that is already selected is marked with a thick teal border each time it is
        // built.
        if (selectedCards.Contains(note) && card is Border marked)
        {
            marked.BorderBrush = Brushes.Teal;
            marked.BorderThickness = new Thickness(2);
        }
        card.PreviewMouseLeftButtonDown += (sender, args) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // HashSet.Add returns false for an id that is already present, so this line
                // toggles the selection.
                if (!selectedCards.Add(note)) selectedCards.Remove(note);
                args.Handled = true;
                // Resets shown before rendering, in the same way MoveCards does.
                shown = new string[0];
                Render();
                return;
            }
            pressed = args.GetPosition(card);
        };
        card.PreviewMouseLeftButtonUp += (sender, args) => { pressed = null; };
        card.PreviewMouseMove += (sender, args) =>
        {
            // pressed is cleared on button release and once a drag starts, so one press starts at
            // most one drag.
            if (pressed == null || args.LeftButton != MouseButtonState.Pressed) return;
            Vector move = args.GetPosition(card) - pressed.Value;
            if (Math.Abs(move.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(move.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressed = null;
            DataObject data = new DataObject();
            // Dragging a selected card carries the whole selection, while dragging an unselected
            // card carries only that card.
            data.SetData(ProjectCardFormat, selectedCards.Contains(note)
                ? string.Join("\n", selectedCards) : note);
            draggingCard = true;
            // DoDragDrop blocks until the drop ends. The finally clears draggingCard and
            // re-renders even if a drop handler throws.
            try { DragDrop.DoDragDrop(card, data, DragDropEffects.Move); }
            finally { draggingCard = false; Render(); }
        };
    }

    /// <summary>
    /// Adds a "Verplaats naar" submenu listing projects that have a Value, sorted by name
    /// case-insensitively in the current culture. The note's current project is listed but
    /// disabled. "Zonder project" appears only when the note belongs to a project.
    /// </summary>
    private void AddMoveMenu(ContextMenu menu, Record note)
    {
        List<ProjectEntry> choices = projects.Projects.Where(project => project.Value != null).ToList();
        if (!IndexNotesSync.CanEdit || choices.Count == 0) return;
        MenuItem parent = new MenuItem { Header = "Verplaats naar" };
        // The member's Value holds the project id, and it is compared with each project's Id
        // below.
        string current = projects.Members.FirstOrDefault(member => member.Id == note.Note)?.Value;
        foreach (ProjectEntry project in choices.OrderBy(ProjectName, StringComparer.CurrentCultureIgnoreCase))
        {
            MenuItem item = new MenuItem { Header = ProjectName(project), IsEnabled = current != project.Id };
            item.Click += async (sender, args) => await MoveCard(note.Note, project.Id);
            parent.Items.Add(item);
        }
        if (current != null)
        {
            MenuItem remove = new MenuItem { Header = "Zonder project" };
            remove.Click += async (sender, args) => await MoveCard(note.Note, null);
            parent.Items.Add(remove);
        }
        menu.Items.Add(parent);
    }

    /// <summary>
    /// A note that is part of the selection moves the whole selection. ToArray takes a copy because
    /// MoveCards clears selectedCards.
    /// </summary>
    private Task MoveCard(string note, string project)
    {
        return MoveCards(selectedCards.Contains(note) ? selectedCards.ToArray() : new[] { note }, project);
    }

    /// <summary>
    /// Renders from freshly read projects before awaiting Refresh, so the move shows at once. Any
    /// failure shows a single status message, and if the queueing itself throws the selection is
    /// kept.
    /// </summary>
    private async Task MoveCards(string[] notes, string project)
    {
        try
        {
            IndexNotesSync.QueueProjectMoves(notes, project);
            selectedCards.Clear();
            shown = new string[0];
            projects = IndexNotesSync.ReadProjects();
            Render();
            await Refresh();
        }
        catch (Exception) { status.Text = "Het wolkje kon niet worden verplaatst."; }
    }

    /// <summary>
    /// Asks for an optional title of up to 80 characters. Cancel or closing the dialog queues
    /// nothing, and the text is passed on as typed, even when empty.
    /// </summary>
    private async Task AddProject()
    {
        TextBox title = new TextBox { MaxLength = 80, MinHeight = 32, Padding = new Thickness(6),
            Margin = new Thickness(0, 5, 0, 12) };
        Window dialog = new Window { Owner = this, Title = "Nieuw project", Width = 370,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBlock label = new TextBlock { Text = "Titel (optioneel)" };
        System.Windows.Automation.AutomationProperties.SetLabeledBy(title, label);
        StackPanel root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(label);
        root.Children.Add(title);
        WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = new Button { Content = "Annuleren", IsCancel = true, Padding = new Thickness(12, 6, 12, 6) };
        Button create = new Button { Content = "Aanmaken", IsDefault = true, Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(8, 0, 0, 0) };
        // IsDefault lets Enter trigger this button, and setting DialogResult closes the dialog.
        create.Click += (sender, args) => dialog.DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(create);
        root.Children.Add(buttons);
        dialog.Content = root;
        dialog.Loaded += (sender, args) => title.Focus();
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The project is queued first, then the list is reread and rendered before the
            // refresh.
            IndexNotesSync.QueueProject(title.Text);
            projects = IndexNotesSync.ReadProjects();
            Render();
            await Refresh();
        }
        catch (Exception) { status.Text = "Het project kon niet worden aangemaakt."; }
    }

    /// <summary>
    /// Builds a photo card whose preview button opens the viewer. Its context menu offers pin,
    /// move, card and order actions in that order, and the card can be dragged.
    /// </summary>
    private UIElement PhotoCard(Record note, bool isPinned, bool inProject = false)
    {
        Border card = new Border { Background = CardColor(note.Note), CornerRadius = new CornerRadius(15),
            Padding = new Thickness(8), Margin = new Thickness(0, 0, 9, 9), MinWidth = 133 };
        StackPanel body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel root = new DockPanel();
        AddAndroidRemove(root, note);
        AddTodoPin(root, note, isPinned);
        root.Children.Add(body);
        card.Child = root;
        // Replaces the radius of 15 from the initializer with 18.
        card.CornerRadius = new CornerRadius(18);
        card.VerticalAlignment = VerticalAlignment.Top;
        Button open = new Button { Content = PhotoPreview(note.Note, 120, 71), Padding = new Thickness(0),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            ToolTip = note.Text };
        System.Windows.Automation.AutomationProperties.SetName(open,
            "Foto bekijken: " + note.Text);
        open.Click += async (sender, args) => await OpenPhoto(note, open);
        ContextMenu menu = new ContextMenu();
        MenuItem pin = new MenuItem { Header = isPinned ? "Losmaken" : "Vastzetten" };
        pin.Click += (sender, args) => TogglePin(note, isPinned);
        menu.Items.Add(pin);
        AddMoveMenu(menu, note);
        AddCardActions(menu, note);
        AddOrderActions(menu, note);
        open.Style = SoftButton;
        card.ContextMenu = menu;
        body.Children.Add(open);
        body.Children.Add(AndroidStamp(note, inProject));
        EnableCardDrag(card, note.Note);
        return card;
    }

    /// <summary>
    /// Returns a rounded, clipped preview box that shows the text "Foto" until a thumbnail is
    /// available. A cached thumbnail is used right away. Otherwise loading starts when the image is
    /// loaded into the tree.
    /// </summary>
    private FrameworkElement PhotoPreview(string id, double width, double height)
    {
        Image preview = new Image { Stretch = Stretch.UniformToFill };
        Grid result = new Grid { Width = width, Height = height, HorizontalAlignment = HorizontalAlignment.Left,
            Clip = new RectangleGeometry(new Rect(0, 0, width, height), 8, 8),
            Children = { preview } };
        TextBlock fallback = new TextBlock { Text = "Foto", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        result.Children.Add(fallback);
        BitmapSource cached;
        if (thumbnails.TryGetValue(id, out cached))
        {
            preview.Source = cached;
            fallback.Visibility = Visibility.Collapsed;
            return result;
        }
        preview.Loaded += async (sender, args) =>
        {
            BitmapSource loaded = await LoadThumbnail(id);
            // Skips the update when loading failed or the image has left the tree in the meantime.
            if (loaded == null || !preview.IsLoaded) return;
            preview.Source = loaded;
            fallback.Visibility = Visibility.Collapsed;
        };
        return result;
    }

    /// <summary>
    /// Checks the cache first, then any load already running for the id, so one photo is read only
    /// once at a time. Reads run on the thread pool behind the thumbnailWorkers semaphore, which
    /// limits how many run at once.
    /// </summary>
    private async Task<BitmapSource> LoadThumbnail(string id)
    {
        BitmapSource cached;
        if (thumbnails.TryGetValue(id, out cached)) return cached;
        Task<BitmapSource> pending;
        if (pendingThumbnails.TryGetValue(id, out pending)) return await pending;
        Task<BitmapSource> task = Task.Run(async () =>
        {
            await thumbnailWorkers.WaitAsync();
            // A read error becomes null. Failed results are not cached, so the next request tries
            // again.
            try { return NotesPhotoViewer.Read(id, true); }
            catch (Exception) { return null; }
            finally { thumbnailWorkers.Release(); }
        });
        pendingThumbnails[id] = task;
        try
        {
            BitmapSource loaded = await task;
            if (loaded != null)
            {
                // At 96 entries, drops the first key the dictionary enumerates before adding the
                // new one.
                if (thumbnails.Count >= 96) thumbnails.Remove(thumbnails.Keys.First());
                thumbnails[id] = loaded;
            }
            return loaded;
        }
        finally { pendingThumbnails.Remove(id); }
    }

    /// <summary>
    /// Disables the preview button while the full image loads, and enables it again in every case.
    /// The viewer can step through all image records in record order.
    /// </summary>
    private async Task OpenPhoto(Record note, Button source)
    {
        source.IsEnabled = false;
        try
        {
            BitmapSource image = await Task.Run(() => NotesPhotoViewer.Read(note.Note, false));
            // Opens nothing if the window has closed while the image was loading.
            if (this.IsLoaded)
            {
                List<Record> album = records.Where(item => item.Image).ToList();
                int index = album.FindIndex(item => item.Note == note.Note);
                NotesPhotoViewer.Open(this, note.Text, image,
                    album.Count > 1 ? step =>
                    {
                        int next = index + step;
                        if (next < 0 || next >= album.Count) return (null, null);
                        Record item = album[next];
                        BitmapSource picture = NotesPhotoViewer.Read(item.Note, false);
                        index = next;
                        return (item.Text, picture);
                    } : (Func<int, (string, BitmapSource)>)null,
                    () => TaskRepeatButton(index >= 0 ? album[index] : note));
            }
        }
        catch (Exception) { status.Text = "Deze foto kan niet veilig worden geopend."; }
        finally { source.IsEnabled = true; }
    }

    /// <summary>
    /// Saves a changed copy of the pin set before assigning it, so a failed save leaves pinned as
    /// it was. Unpinning also clears any recorded completion for the note, and completedTasks is
    /// read on first need.
    /// </summary>
    private void TogglePin(Record note, bool isPinned)
    {
        HashSet<string> next = new HashSet<string>(pinned);
        if (isPinned) next.Remove(note.Note);
        else next.Add(note.Note);
        try
        {
            IndexNotesSync.SavePins(next);
            pinned = next;
            if (isPinned)
            {
                if (completedTasks == null) completedTasks = IndexNotesSync.ReadCompletedTasks();
                if (completedTasks.ContainsKey(note.Note)) SaveTaskCompletion(note.Note, false, 0);
            }
            Render();
        }
        catch { status.Text = "Vastzetten kon niet worden opgeslagen."; }
    }

    /// <summary>
    /// Opens a resizable edit dialog with a repeat toggle above a multi-line editor. Save is
    /// disabled while the text is only whitespace.
    /// </summary>
    private async Task Edit(Record note)
    {
        Window dialog = new Window { Owner = this, Title = "Notitie bewerken", Width = 415,
            Height = 275, MinWidth = 320, MinHeight = 225,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        DockPanel root = new DockPanel { Margin = new Thickness(16) };
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button save = new Button { Content = "Opslaan", IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
        Button cancel = new Button { Content = "Annuleren", IsCancel = true, Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        DockPanel top = new DockPanel { Margin = new Thickness(0, 0, 0, 9), LastChildFill = false };
        Button repeat = TaskRepeatButton(note, null);
        DockPanel.SetDock(repeat, Dock.Left);
        top.Children.Add(repeat);
        TextBlock repeatLabel = new TextBlock { Text = "Herhalen",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        DockPanel.SetDock(repeatLabel, Dock.Left);
        top.Children.Add(repeatLabel);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        TextBox editor = new TextBox { Text = note.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 32000,
            Margin = new Thickness(0, 0, 0, 12) };
        System.Windows.Automation.AutomationProperties.SetName(editor, "Notitie");
        editor.TextChanged += (sender, args) => save.IsEnabled = !string.IsNullOrWhiteSpace(editor.Text);
        root.Children.Add(editor);
        dialog.Content = root;
        dialog.Loaded += (sender, args) => editor.Focus();
        save.Click += (sender, args) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true) return;
        // The comparison uses the trimmed text, so changing only the outer whitespace counts as no
        // change. The text that gets queued is the untrimmed editor text.
        string update = editor.Text.Trim();
        if (update == note.Text) return;
        try
        {
            IndexNotesSync.QueueEdit(note, editor.Text);
            status.Text = "Bewerking opgeslagen voor synchronisatie.";
            await Refresh();
        }
        catch { status.Text = "De bewerking kon niet worden opgeslagen."; }
    }
}
