/*
 * Builds the settings drawer and the helpers behind it. ShowNotesSettings fills a StackPanel with
 * titled cards using SettingsGroup, Choice, AddWallpaperGallery and AddAction, and wraps the panel
 * in a plain window with PanelWindow. StyleNotesDrawer then re-parents that panel into a
 * borderless drawer aligned to the right edge of the main window, with a shortcut bar at the top
 * and the save button pinned at the bottom. Saving writes the chosen values through
 * IndexNotesSync, then calls ApplyViewSettings. ApplyViewSettings re-reads the stored settings and
 * recomputes the dark flag, brushes, wallpaper and icon that the other helpers read.
 */
using System;
using System.Linq;

internal sealed partial class SyncedNotesWindow : System.Windows.Window
{
        /// <summary>
        /// Expects dialog.Content to be a ScrollViewer whose Content is a StackPanel, which is the
        /// shape PanelWindow builds, and fails on the casts at the top of the layout section
        /// otherwise. Turns the window into a full-height drawer on the right edge of this window,
        /// copies the theme brushes into its resources, and rebuilds its content as a DockPanel of
        /// heading, optional save strip and scrolling page.
        /// </summary>
        private void StyleNotesDrawer(System.Windows.Window dialog, string title,
                                      System.Windows.Controls.Button save = null)
        {
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            dialog.WindowStyle = System.Windows.WindowStyle.None;
            dialog.ResizeMode = System.Windows.ResizeMode.NoResize;
            dialog.ShowInTaskbar = false;
            // The drawer is at most 500 wide, and narrower on small owners: a 400-wide owner gives
            // 360, an 800-wide owner gives 500.
            dialog.Width = Math.Min(500, ActualWidth * 0.9);
            dialog.Height = ActualHeight;
            // Left is chosen so the drawer's right edge lines up with the owner's right edge: with
            // Left 100, ActualWidth 800 and width 500, the drawer starts at 400.
            dialog.Left = Left + ActualWidth - dialog.Width; dialog.Top = Top;
            dialog.Background = dark ? Tint(0x182029) : Tint(0xEFF3F0);
            // High contrast overrides the tinted background so the system window colour is used.
            if (System.Windows.SystemParameters.HighContrast) dialog.Background = System.Windows.SystemColors.WindowBrush;
            dialog.Foreground = (System.Windows.Media.Brush)Resources[InkKey];
            // Copying these keys lets resource references inside the drawer, such as those set
            // with SetResourceReference, resolve against the owner's current brushes.
            foreach (var key in new[] { PaperKey, TaskSurfaceKey, InkKey, MutedKey, AccentKey, RuleKey,
                                        ControlToneKey, OnAccentKey })
                dialog.Resources[key] = Resources[key];
            var titlePanel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(20, 15, 16, 10) };
            // IsCancel makes Escape activate this button.
            var close = new System.Windows.Controls.Button { IsCancel = true };
            StyleIcon(close, "\uE711", title + " sluiten", 15);
            close.Background = System.Windows.Media.Brushes.Transparent;
            close.Foreground = (System.Windows.Media.Brush)Resources[InkKey];
            // The close button is docked right before the title is added, so the title TextBlock,
            // as the last child, takes the remaining width.
            System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
            titlePanel.Children.Add(close);
            titlePanel.Children.Add(new System.Windows.Controls.TextBlock
            { Text = title, FontSize = 30, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var scroll = (System.Windows.Controls.ScrollViewer)dialog.Content;
            var fields = (System.Windows.Controls.StackPanel)scroll.Content;
            // The StackPanel must be detached from the ScrollViewer first, because a WPF element
            // can have only one logical parent and NotesScrollView takes it over next.
            scroll.Content = null;
            var page = new NotesScrollView(fields);
            page.UseSlimScrollBar(MutedKey, AccentKey);
            var layout = new System.Windows.Controls.DockPanel { Background = dialog.Background };
            var heading = new System.Windows.Controls.StackPanel();
            heading.Children.Add(titlePanel);
            System.Windows.Controls.DockPanel.SetDock(heading, System.Windows.Controls.Dock.Top);
            layout.Children.Add(heading);
            // Only a drawer with a save button gets the section shortcuts and the bottom action
            // strip; without one it shows just the title and the scrolling page.
            if (save != null)
            {
                heading.Children.Add(SettingsShortcuts(fields, page));
                save.Style = SoftButton; save.Background = (System.Windows.Media.Brush)Resources[AccentKey];
                // A resource reference, rather than a copied brush, lets the text colour follow
                // later changes to OnAccentKey in the drawer's resources.
                save.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, OnAccentKey);
                save.Margin = new System.Windows.Thickness(0); save.Padding = new System.Windows.Thickness(16, 12, 16, 12);
                save.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                var actionStrip = new System.Windows.Controls.Border
                {
                    Child = save, Background = (System.Windows.Media.Brush)Resources[PaperKey],
                    BorderBrush = (System.Windows.Media.Brush)Resources[RuleKey],
                    BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
                    Padding = new System.Windows.Thickness(18, 10, 18, 12)
                };
                System.Windows.Controls.DockPanel.SetDock(actionStrip, System.Windows.Controls.Dock.Bottom);
                layout.Children.Add(actionStrip);
            }
            // The page is added after the docked heading and strip, so as the last DockPanel child
            // it fills the space left between them.
            layout.Children.Add(page);
            dialog.Content = layout;
            dialog.Loaded += (_, ignored) =>
            {
                // The slide-in runs only when the system allows client-area animations; otherwise
                // the drawer appears in place.
                if (!System.Windows.SystemParameters.ClientAreaAnimation) return;
                var slide = new System.Windows.Media.TranslateTransform(30, 0);
                layout.RenderTransform = slide;
                // The layout starts 30 pixels to the right and eases to 0 over 160 ms.
                slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(30, 0, System.TimeSpan.FromMilliseconds(160))
                    { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            };
        }
        /// <summary>
        /// Builds a one-row bar of buttons that jump to the cards of the settings page. It finds
        /// each card by the structure SettingsGroup creates: a Border whose StackPanel child has
        /// the heading TextBlock as its first TextBlock.
        /// </summary>
        private System.Windows.Controls.Border SettingsShortcuts(System.Windows.Controls.StackPanel fields,
                                                                NotesScrollView scroll)
        {
            var group = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
            // Headings with no matching card are skipped, so the bar can hold fewer than three
            // buttons. UniformGrid with one row gives the remaining buttons equal widths.
            foreach (string heading in new[] { "Weergave", "Notities", "Updates" })
            {
                var target = fields.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault(card =>
                {
                    var panel = card.Child as System.Windows.Controls.StackPanel;
                    return panel != null && panel.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault()?.Text == heading;
                });
                if (target == null) continue;
                var button = new System.Windows.Controls.Button
                {
                    Content = heading, Style = SoftButton, Background = System.Windows.Media.Brushes.Transparent,
                    Padding = new System.Windows.Thickness(3, 7, 3, 7), Margin = new System.Windows.Thickness(2, 0, 2, 0),
                    MinHeight = 34, FontWeight = System.Windows.FontWeights.SemiBold
                };
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, AccentKey);
                System.Windows.Automation.AutomationProperties.SetName(button, "Ga naar " + heading);
                // TranslatePoint gives the card's top relative to the visible viewport, and adding
                // the current offset turns it into an absolute offset. For example, offset 200 and
                // card top 340 give 535 after the 5-pixel gap, which leaves the card just below
                // the top edge.
                button.Click += (_, ignored) => scroll.ScrollToVerticalOffset(scroll.VerticalOffset +
                    target.TranslatePoint(new System.Windows.Point(), scroll).Y - 5);
                group.Children.Add(button);
            }
            var bar = new System.Windows.Controls.Border
            {
                Child = group, CornerRadius = new System.Windows.CornerRadius(14), BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(3), Margin = new System.Windows.Thickness(18, 0, 18, 8)
            };
            // Resource references keep the bar's colours tied to the drawer's copied theme keys.
            bar.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, PaperKey);
            bar.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, RuleKey);
            return bar;
        }
        /// <summary>
        /// Short time-of-day label for a note. Created is read as Unix milliseconds and converted
        /// to local time, and a zero value yields an empty string.
        /// </summary>
        private string CompactTime(IndexNotesSync.Record note)
        {
            if (note.Created == 0) return "";
            var reminder = System.DateTimeOffset.FromUnixTimeMilliseconds(note.Created).ToLocalTime();
            // With Clock12 on, a 14:05 timestamp reads "2:05 PM" in an English culture; otherwise
            // it reads "14:05".
            return reminder.ToString(viewSettings.Clock12 ? "h:mm tt" : "HH:mm");
        }
        /// <summary>
        /// Adds a titled card to parent and returns the card's inner StackPanel, so callers add
        /// their controls below the title. The title being the first TextBlock is what
        /// SettingsShortcuts matches on.
        /// </summary>
        private System.Windows.Controls.StackPanel SettingsGroup(System.Windows.Controls.StackPanel parent, string title)
        {
            var inner = new System.Windows.Controls.StackPanel();
            inner.Children.Add(new System.Windows.Controls.TextBlock
            { Text = title, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
            var card = new System.Windows.Controls.Border
            { Child = inner, CornerRadius = new System.Windows.CornerRadius(14), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(16, 14, 16, 15), Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            // Brushes are read once here, so the card keeps the colours current when it is built.
            card.Background = (System.Windows.Media.Brush)Resources[PaperKey]; card.BorderBrush = (System.Windows.Media.Brush)Resources[RuleKey];
            parent.Children.Add(card); return inner;
        }
        /// <summary>
        /// Builds a three-column tile gallery of wallpapers and returns its ListBox, whose
        /// SelectedIndex is the chosen wallpaper. Index 0 is the "no wallpaper" tile. When desktop
        /// wallpapers exist, category buttons and a show-all toggle decide which tiles are visible
        /// and which images are requested.
        /// </summary>
        private System.Windows.Controls.ListBox AddWallpaperGallery(System.Windows.Controls.StackPanel panel)
        {
            var names = NotesWallpapers.Names(); var factory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
            factory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, 3);
            var list = new System.Windows.Controls.ListBox
            {
                ItemsPanel = new System.Windows.Controls.ItemsPanelTemplate(factory),
                BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(-3, 4, -3, 3),
                ItemContainerStyle = WallpaperTileStyle()
            };
            // The ListBox template is reduced to a bare ItemsPresenter, which removes the default
            // border and internal scroll viewer so the gallery scrolls with the settings page.
            list.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ListBox))
            {
                VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter))
            };
            System.Windows.Automation.AutomationProperties.SetName(list, "Wallpapers");
            // Holds one Image per tile so Render can assign sources later. Slot 0 stays null
            // because the first tile shows a placeholder glyph instead.
            var pictures = new System.Windows.Controls.Image[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                var content = new System.Windows.Controls.StackPanel();
                var picture = new System.Windows.Controls.Border
                { Height = 70, CornerRadius = new System.Windows.CornerRadius(8), ClipToBounds = true };
                if (index == 0)
                {
                    picture.Background = (System.Windows.Media.Brush)Resources[RuleKey];
                    picture.Child = new System.Windows.Controls.TextBlock { Text = "◇", FontSize = 21, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                }
                else
                {
                    pictures[index] = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
                    picture.Child = pictures[index];
                }
                // A Border's CornerRadius does not clip its child, so the clip geometry is rebuilt
                // on every resize to round the image corners to match.
                picture.SizeChanged += (_, change) => picture.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(change.NewSize), 8, 8);
                content.Children.Add(picture);
                content.Children.Add(new System.Windows.Controls.TextBlock
                { Text = index == 0 ? "Geen wallpaper" : names[index], FontSize = 11, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(1, 4, 1, 0) });
                var item = new System.Windows.Controls.ListBoxItem { Content = content, ToolTip = names[index] };
                System.Windows.Automation.AutomationProperties.SetName(item, names[index]);
                list.Items.Add(item);
            }
            // The stored wallpaper index is clamped into the tile range: a negative value selects
            // 0, and a value past the end selects the last tile.
            list.SelectedIndex = Math.Max(0, Math.Min(IndexNotesSync.ReadDesktopWallpaper(viewSettings.Wallpaper), names.Length - 1));
            var category = WallpaperMenu.Category(list.SelectedIndex);
            var categories = new System.Windows.Controls.WrapPanel();
            if (NotesWallpapers.HasDesktop) panel.Children.Add(categories);
            panel.Children.Add(list);
            // showAll, category and more are captured by Render and the button handlers, so every
            // click sees and changes the same state.
            var showAll = false;
            System.Windows.Controls.Button more = null;
            // Shows tile 0 plus either every tile or those of the current category. It also hooks
            // a one-shot Loaded handler that scrolls the selected tile into view, and assigns
            // image sources, passing whether each tile is currently shown.
            void Render()
            {
                for (int index = 0; index < list.Items.Count; index++)
                {
                    ((System.Windows.Controls.ListBoxItem)list.Items[index]).Visibility =
                        index == 0 || showAll || WallpaperMenu.Category(index) == category
                        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (index == list.SelectedIndex)
                    {
                        var entry = list.Items[index];
                        System.Windows.RoutedEventHandler loaded = null;
                        loaded = (_, ignored) =>
                        {
                            for (int position = 0; position < list.ItemContainerGenerator.Items.Count; position++)
                                if (Equals(list.ItemContainerGenerator.Items[position], entry))
                                    ((System.Windows.Controls.ListBoxItem)list.ItemContainerGenerator.ContainerFromIndex(position)).BringIntoView();
                            // The handler removes itself so it runs only on the first load after
                            // each Render.
                            list.Loaded -= loaded;
                        };
                        list.Loaded += loaded;
                    }
                }
                for (int index = 0; index <= NotesWallpapers.SharedCount; index++) if (pictures[index] != null)
                    pictures[index].Source = NotesWallpapers.Read(index, showAll || WallpaperMenu.Category(index) == category);
                // more is still null while the category buttons are being created, so the label is
                // set only once it exists.
                if (more != null) more.Content = showAll ? "Suggesties" : "Alle wallpapers";
            }
            if (NotesWallpapers.HasDesktop)
            {
                var titles = new[] { "Basis", "Tropische stranden", "Sterrenstelsels" };
                for (int index = 0; index < titles.Length; index++)
                {
                    // The loop variable is copied so each category button's closure keeps its own
                    // index rather than the final value of index.
                    var choice = index;
                    var item = AddAction(categories, titles[index],
                        () => { category = choice; showAll = false; Render(); return System.Threading.Tasks.Task.CompletedTask; });
                    item.Tag = choice; StyleSettingsAction(item); item.Margin = new System.Windows.Thickness(0, 4, 5, 3);
                }
            }
            // The toggle's empty text is filled in by the Render call just below.
            more = AddAction(panel, "", () => { showAll = !showAll; Render(); return System.Threading.Tasks.Task.CompletedTask; });
            StyleSettingsAction(more);
            Render();
            return list;
        }
        /// <summary>
        /// Builds the ListBoxItem style for wallpaper tiles: a rounded Border named "Frame" around
        /// the content. The triggers address that Border by its template name.
        /// </summary>
        private System.Windows.Style WallpaperTileStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.ListBoxItem));
            style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(2)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(5)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            var frame = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Frame");
            frame.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(12));
            frame.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            frame.SetValue(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
            // Binding Padding to the templated parent lets the style's 5-pixel Padding, or a
            // per-item value, space the content inside the frame.
            frame.SetBinding(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            frame.AppendChild(new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)));
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ListBoxItem))
            { VisualTree = frame };
            void Trigger(System.Windows.DependencyProperty condition, System.Windows.DependencyProperty property,
                         System.Windows.Media.Brush brush)
            {
                var trigger = new System.Windows.Trigger { Property = condition, Value = true };
                trigger.Setters.Add(new System.Windows.Setter(property, brush, "Frame")); template.Triggers.Add(trigger);
            }
            // Both brushes are read once when the style is built, so tiles keep these colours
            // afterwards.
            var accent = (System.Windows.Media.Brush)Resources[AccentKey];
            var surface = (System.Windows.Media.Brush)Resources[RuleKey];
            Trigger(System.Windows.UIElement.IsMouseOverProperty, System.Windows.Controls.Border.BackgroundProperty, surface);
            // Keyboard focus and selection both draw the accent border, so a focused tile looks
            // the same as a selected one.
            Trigger(System.Windows.UIElement.IsKeyboardFocusWithinProperty, System.Windows.Controls.Border.BorderBrushProperty, accent);
            Trigger(System.Windows.Controls.ListBoxItem.IsSelectedProperty, System.Windows.Controls.Border.BorderBrushProperty, accent);
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.TemplateProperty, template));
            return style;
        }
        /// <summary>
        /// Applies the shared look for secondary actions: left-aligned, soft style, accent text on
        /// the paper colour, with brushes read once at call time.
        /// </summary>
        private void StyleSettingsAction(System.Windows.Controls.Button button)
        {
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            button.Margin = new System.Windows.Thickness(0, 5, 0, 0); button.Style = SoftButton;
            button.Foreground = (System.Windows.Media.Brush)Resources[AccentKey];
            button.Background = (System.Windows.Media.Brush)Resources[PaperKey];
            button.BorderBrush = (System.Windows.Media.Brush)Resources[RuleKey];
        }
        /// <summary>
        /// Reloads the stored settings and derives the theme from them. viewSettings must be
        /// assigned before the dark flag, colours, wallpaper and icon below, which all read it.
        /// </summary>
        private void ApplyViewSettings()
        {
            appliedSettings = IndexNotesSync.LiveValue("settings");
            viewSettings = IndexNotesSync.ReadViewSettings();
            // An unknown skin name gives IndexOf -1, which Max turns into 0, the first skin.
            var index = System.Math.Max(0, System.Array.IndexOf(skinNames, viewSettings.Skin));
            // Dark is on for mode 2, for mode 0 when the system reports dark apps, and always when
            // the last skin is chosen.
            dark = viewSettings.Mode == 2
                || (viewSettings.Mode == 0 && WindowsDark())
                || index == skinNames.Length - 1;
            // The colour is packed as 0xRRGGBB and split by shifting: 0x112233 gives red 0x11,
            // green 0x22 and blue 0x33, since the byte casts keep only the low eight bits.
            uint color = dark ? skinColors[skinColors.Length - 1] : skinColors[index];
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(color >> 16), (byte)(color >> 8), (byte)color));
            Foreground = dark ? System.Windows.Media.Brushes.WhiteSmoke
                              : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 55, 65));
            wallpaperLayer.Source = NotesWallpapers.Read(IndexNotesSync.ReadDesktopWallpaper(viewSettings.Wallpaper), false);
            // The wallpaper is drawn fainter on dark backgrounds than on light ones.
            wallpaperLayer.Opacity = dark ? .19 : .43;
            SetAndroidChrome(index);
            Icon = NotesInboxIcons.Get(viewSettings.Icon);
            // shown is reset to an empty array each time settings are applied.
            shown = new string[0];
        }
        private static bool WindowsDark()
        {
            // In high contrast, a window colour with a red channel below 90 counts as dark.
            if (System.Windows.SystemParameters.HighContrast)
                return System.Windows.SystemColors.WindowColor.R < 90;
            // Registry.GetValue returns null when the key is absent and the default 1 when the
            // value is missing, and both read as light. Only an integer 0 means dark.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) is int light && light == 0;
        }
        /// <summary>
        /// Full date-and-time label for a note, using the same Unix-millisecond conversion and
        /// Clock12 choice as CompactTime. A zero Created gives a fixed "unknown date" text.
        /// </summary>
        private string DisplayTime(IndexNotesSync.Record note)
        {
            if (note.Created == 0) return "Datum onbekend";
            var when = System.DateTimeOffset.FromUnixTimeMilliseconds(note.Created).ToLocalTime();
            return when.ToString(viewSettings.Clock12 ? "d MMM yyyy h:mm tt" : "d MMM yyyy HH:mm");
        }
        /// <summary>
        /// Wraps panel in a ScrollViewer inside an owned window. StyleNotesDrawer relies on exactly
        /// this ScrollViewer-around-StackPanel shape and later replaces the size and position set
        /// here.
        /// </summary>
        private System.Windows.Window PanelWindow(string title, System.Windows.Controls.StackPanel panel)
        {
            return new System.Windows.Window
            {
                Title = title, Owner = this, Width = 460, Height = 540,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Content = new System.Windows.Controls.ScrollViewer
                { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }
            };
        }
        /// <summary>
        /// Builds the settings drawer and shows it modally. The returned task completes only after
        /// the drawer closes.
        /// </summary>
        private async System.Threading.Tasks.Task ShowNotesSettings()
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18, 6, 18, 8) };
            var dialog = PanelWindow("NotesInbox-instellingen", panel);
            // ToString(4) prints all four version parts, for example 1.2.0.0.
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "NotesInbox " + typeof(SyncedNotesWindow).Assembly.GetName().Version.ToString(4), FontWeight = System.Windows.FontWeights.SemiBold });
            var appearance = SettingsGroup(panel, "Weergave");
            var mode = Choice(appearance, "Thema", new object[] { "Systeem", "Licht", "Donker" }, viewSettings.Mode);
            // An unknown skin name gives -1, which Choice clamps to the first option.
            var skin = Choice(appearance, "Kleurstijl", skinLabels, System.Array.IndexOf(skinNames, viewSettings.Skin));
            var icon = Choice(appearance, "App-icoon", NotesInboxIcons.Names.Select((iconName, iconIndex) =>
            {
                var item = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                item.Children.Add(new System.Windows.Controls.Image { Source = NotesInboxIcons.Get(iconIndex), Width = 24, Height = 24, Margin = new System.Windows.Thickness(0, 0, 7, 0) });
                item.Children.Add(new System.Windows.Controls.TextBlock { Text = iconName, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var entry = new System.Windows.Controls.ComboBoxItem { Content = item };
                System.Windows.Automation.AutomationProperties.SetName(entry, iconName);
                return entry;
            }).ToArray(), viewSettings.Icon);
            var wallpapers = SettingsGroup(panel, "Wallpapers");
            var wallpaper = AddWallpaperGallery(wallpapers);
            var credits = AddAction(wallpapers, "Bronvermelding", () =>
            {
                var text = new System.Windows.Controls.TextBox
                { Text = NotesWallpapers.Credits(), IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap,
                  VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Margin = new System.Windows.Thickness(14) };
                new System.Windows.Window { Title = "Bronvermelding achtergronden", Owner = dialog, Width = 620, Height = 500, Content = text, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner }.ShowDialog();
                return System.Threading.Tasks.Task.CompletedTask;
            });
            StyleSettingsAction(credits);
            var notes = SettingsGroup(panel, "Notities");
            // AutoGroup is read separately because it can be null, meaning no explicit choice; a
            // null value shows as checked.
            var savedGrouping = IndexNotesSync.ReadViewSettings().AutoGroup;
            var topics = new System.Windows.Controls.CheckBox { Content = "Automatisch groeperen op trefwoord", IsChecked = savedGrouping ?? true, Margin = new System.Windows.Thickness(0, 7, 0, 7) };
            notes.Children.Add(topics);
            var font = Choice(notes, "Lettertype", fonts, viewSettings.Font);
            // Offers sizes 12 through 32, 21 values, with index = size - 12: size 16 selects index
            // 4, and size 40 would give 28 and be clamped by Choice to 20, which saves as 32.
            var size = Choice(notes, "Tekstgrootte", System.Linq.Enumerable.Range(12, 21).Select(value => value.ToString()).ToArray(), viewSettings.Size - 12);
            var clock = new System.Windows.Controls.CheckBox { Content = "12-uurs klok", IsChecked = viewSettings.Clock12, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            var warn = new System.Windows.Controls.CheckBox { Content = "Waarschuw vóór verwijderen", IsChecked = viewSettings.Warn, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            notes.Children.Add(clock); notes.Children.Add(warn);
            notes.Children.Add(new System.Windows.Controls.TextBlock { Text = "Prullenbak bewaren (uren)", Margin = new System.Windows.Thickness(0, 8, 0, 4) });
            // MaxLength 8 keeps input at or below 99,999,999, which always fits in an int, so
            // parsing fails only on non-digits or empty text.
            var hours = new System.Windows.Controls.TextBox { Text = viewSettings.Hours.ToString(), MaxLength = 8, Width = 84, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new System.Windows.Thickness(6, 3, 6, 3) };
            System.Windows.Automation.AutomationProperties.SetName(hours, "Prullenbak bewaren (uren)");
            notes.Children.Add(hours);
            var languages = new[] { "nl", "en", "de", "fr", "es" };
            // A language code not in the list gives -1 and is shown as the first entry, so saving
            // without changing it stores "nl".
            var language = Choice(notes, "Taal voor AI", new object[] { "Nederlands", "Engels", "Duits", "Frans", "Spaans" }, System.Array.IndexOf(languages, viewSettings.Language));
            var save = AddAction(panel, "Instellingen opslaan", () =>
            {
                // Zero, negative or non-numeric hours keep the drawer open with a message, and
                // nothing is written.
                if (!int.TryParse(hours.Text, out int trashHours) || trashHours < 1)
                {
                    System.Windows.MessageBox.Show(dialog, "Vul minimaal één uur in.");
                    return System.Threading.Tasks.Task.CompletedTask;
                }
                var settings = viewSettings;
                settings.Mode = mode.SelectedIndex;
                settings.Skin = skinNames[skin.SelectedIndex];
                settings.Icon = icon.SelectedIndex;
                // The stored value stays untouched when the box matches the effective value. With
                // a saved null and the box still checked, true equals null ?? true, so null is
                // kept. Unchecking it stores false instead.
                bool toggledGrouping = topics.IsChecked == true; settings.AutoGroup = toggledGrouping == (savedGrouping ?? true) ? savedGrouping : toggledGrouping;
                // Only indexes up to SharedCount go into the view settings; every selected index
                // is still passed to SaveDesktopWallpaper below.
                if (wallpaper.SelectedIndex <= NotesWallpapers.SharedCount) settings.Wallpaper = wallpaper.SelectedIndex;
                settings.Font = font.SelectedIndex;
                settings.Size = size.SelectedIndex + 12; settings.Clock12 = clock.IsChecked == true;
                settings.Warn = warn.IsChecked == true; settings.Hours = trashHours; settings.Language = languages[language.SelectedIndex];
                // Order matters: both saves come first, ApplyViewSettings then reloads what was
                // stored, and the drawer closes before the main view re-renders. Any failure in
                // this chain shows the error and leaves the drawer open.
                try { IndexNotesSync.SaveViewSettings(settings); IndexNotesSync.SaveDesktopWallpaper(wallpaper.SelectedIndex); ApplyViewSettings(); dialog.Close(); Render(); }
                catch (System.Exception saveFailure) { ShowError(saveFailure); }
                return System.Threading.Tasks.Task.CompletedTask;
            });
            var transfer = SettingsGroup(panel, "Back-up en synchronisatie");
            var account = SettingsGroup(panel, "Account");
            StyleSettingsAction(AddAction(account, "NotesInbox-account beheren", () => ShowAccount(dialog, false)));
            StyleSettingsAction(AddAction(transfer, "Back-up exporteren", () => TransferArchive(dialog, true)));
            StyleSettingsAction(AddAction(transfer, "Back-up importeren", () => TransferArchive(dialog, false)));
            // Offered only when IndexNotesSync.CanReplay is true. The drawer closes after the
            // request whether or not it threw.
            if (IndexNotesSync.CanReplay) StyleSettingsAction(AddAction(transfer, "Volledige verzameling opnieuw synchroniseren", () =>
            {
                try { IndexNotesSync.RequestHistory(); status.Text = "De verzameling staat klaar voor versleutelde doorgifte."; }
                catch (System.Exception replayFailure) { ShowError(replayFailure); }
                dialog.Close();
                return System.Threading.Tasks.Task.CompletedTask;
            }));
            // The save button was added to panel by AddAction and must leave it before
            // StyleNotesDrawer puts it into the bottom strip, since an element can have only one
            // parent.
            panel.Children.Remove(save);
            StyleNotesDrawer(dialog, "Instellingen", save);
            dialog.ShowDialog();
            await System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// Adds a labelled ComboBox row to panel and returns the ComboBox for reading SelectedIndex
        /// later. The label is set as the accessible name through LabeledBy.
        /// </summary>
        private static System.Windows.Controls.ComboBox Choice(
            System.Windows.Controls.StackPanel panel, string title, object[] values, int selected)
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            var label = new System.Windows.Controls.TextBlock
            { Text = title, VerticalAlignment = System.Windows.VerticalAlignment.Center,
              TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            var control = new System.Windows.Controls.ComboBox
            { ItemsSource = values, SelectedIndex = System.Math.Max(0, System.Math.Min(selected, values.Length - 1)),
              MinHeight = 31, Width = 155, Padding = new System.Windows.Thickness(7, 4, 7, 4) };
            System.Windows.Automation.AutomationProperties.SetLabeledBy(control, label);
            System.Windows.Controls.DockPanel.SetDock(control, System.Windows.Controls.Dock.Right);
            // The ComboBox is docked right before the label is added, so the label fills the
            // remaining width and wraps when it is long.
            row.Children.Add(control); row.Children.Add(label);
            panel.Children.Add(row);
            return control;
        }
}
