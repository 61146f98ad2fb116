using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

sealed partial class SyncedNotesWindow : Window
{
    static void StyleMenu(ContextMenu menu)
    {
        // Resource references, so an open menu follows a theme switch like the rest of the window.
        menu.SetResourceReference(Control.BackgroundProperty, PaperKey);
        menu.SetResourceReference(Control.ForegroundProperty, InkKey);
        menu.SetResourceReference(Control.BorderBrushProperty, RuleKey);
    }

    static void StyleIconButton(Button button) { button.SetResourceReference(Control.ForegroundProperty, MutedKey); }

    /// <summary>
    /// The to-do row carries the menu, so a right click anywhere on the row, the open button
    /// included, shows it; the caller fills it.
    /// </summary>
    ContextMenu CardMenu(Button open, DockPanel row)
    {
        var menu = new ContextMenu();
        StyleMenu(menu);
        row.ContextMenu = menu;
        return menu;
    }

    /// <summary>
    /// Edits a to-do's text where its label stands: Enter saves, Escape or blank text keeps the
    /// note as it was.
    /// </summary>
    void StartInlineEdit(IndexNotesSync.Record note, TextBlock label, string text)
    {
        // A label already swapped out is being edited, so a second click starts nothing.
        if (!(label?.Parent is Panel parent)) return;
        var index = parent.Children.IndexOf(label);
        var editor = new TextBox { Text = text, MaxLength = 32000, FontFamily = label.FontFamily, FontSize = label.FontSize, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(2) };
        System.Windows.Automation.AutomationProperties.SetName(editor, "Taak bewerken");
        void close() { parent.Children.Remove(editor); parent.Children.Insert(index, label); }
        editor.PreviewKeyDown += async (_, key) =>
        {
            if (key.Key == Key.Escape) { key.Handled = true; close(); return; }
            if (key.Key != Key.Return) return;
            key.Handled = true;
            var update = editor.Text;
            close();
            if (string.IsNullOrWhiteSpace(update) || update.Trim() == text) return;
            try { IndexNotesSync.QueueEdit(note, update); }
            catch (Exception error) { ShowError(error); return; }
            await Refresh();
        };
        parent.Children.RemoveAt(index);
        parent.Children.Insert(index, editor);
        editor.Loaded += (_, _) => { editor.Focus(); editor.SelectAll(); };
    }

    void ShowPhoto(string id, string text)
    {
        var note = new IndexNotesSync.Record { Note = id, Text = text, Image = true };
        try { NotesPhotoViewer.Open(this, text, NotesPhotoViewer.Read(id, false), null, () => TaskRepeatButton(note)); }
        catch (Exception) { status.Text = "Deze foto kan niet veilig worden geopend."; }
    }

    /// <summary>
    /// Fades the completed row out briefly before done re-renders the list; without client-area
    /// animation done runs at once. The row takes no clicks while it fades.
    /// </summary>
    void TaskCompleted(DockPanel row, DockPanel labelsLine, Action done)
    {
        if (!SystemParameters.ClientAreaAnimation) { done(); return; }
        row.IsHitTestVisible = false;
        var fade = new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        fade.Completed += delegate { done(); };
        row.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
