using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

static class NotesPhotoViewer
{
    /// <summary>
    /// Decodes a stored photo or its thumbnail. The frame is decoded at once and frozen, so it
    /// can be read on a worker thread and shown on the UI thread.
    /// </summary>
    internal static BitmapSource Read(string id, bool thumbnail)
    {
        var bytes = IndexNotesSync.ReadPhoto(id, thumbnail);
        try
        {
            using (var memory = new MemoryStream(bytes, false))
            {
                var frame = BitmapFrame.Create(memory, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze(); return frame;
            }
        }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }

    /// <summary>
    /// Shows one picture in a modal window on owner. With a step, the previous and next buttons
    /// and the arrow keys ask step for the neighbour; (null, null) keeps the current photo. The
    /// repeat button is made anew for each photo, so it always belongs to the one shown.
    /// </summary>
    internal static void Open(Window owner, string title, BitmapSource image, Func<int, (string, BitmapSource)> step, Func<Button> repeatButton)
    {
        var picture = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        AutomationProperties.SetName(picture, title);
        var bar = new DockPanel { Margin = new Thickness(12, 0, 12, 12), LastChildFill = false };
        var repeat = new ContentControl { Content = repeatButton(), VerticalAlignment = VerticalAlignment.Center };
        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        layout.Children.Add(bar); layout.Children.Add(picture);
        var dialog = new Window { Owner = owner, Title = title, Width = 760, Height = 600, MinWidth = 320, MinHeight = 260, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = layout };
        // The owner's theme brushes are copied, so the repeat button finds the resources it refers
        // to in this separate window.
        foreach (System.Collections.DictionaryEntry entry in owner.Resources) dialog.Resources[entry.Key] = entry.Value;
        void Move(int direction)
        {
            var (text, next) = step(direction);
            if (next == null) return;
            picture.Source = next; dialog.Title = text;
            AutomationProperties.SetName(picture, text);
            repeat.Content = repeatButton();
        }
        if (step != null)
        {
            foreach (var (direction, label, dock) in new[] { (-1, "Vorige foto", Dock.Left), (1, "Volgende foto", Dock.Right) })
            {
                var button = new Button { Content = direction < 0 ? "‹ Vorige" : "Volgende ›", ToolTip = label, Padding = new Thickness(12, 6, 12, 6) };
                AutomationProperties.SetName(button, label);
                button.Click += (_, _) => Move(direction);
                DockPanel.SetDock(button, dock);
                bar.Children.Add(button);
            }
            dialog.PreviewKeyDown += (_, key) =>
            {
                if (key.Key != Key.Left && key.Key != Key.Right) return;
                key.Handled = true;
                Move(key.Key == Key.Left ? -1 : 1);
            };
        }
        DockPanel.SetDock(repeat, Dock.Left);
        bar.Children.Add(repeat);
        dialog.ShowDialog();
    }
}
