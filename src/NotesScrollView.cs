using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

/// <summary>
/// The vertical scroller of the board and the drawers. IsScrolling tells Render to wait until the
/// list has been still for a moment, so a rebuild never jumps under the pointer.
/// </summary>
sealed class NotesScrollView : ScrollViewer
{
    static ControlTemplate slimTemplate;
    readonly DispatcherTimer settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
    ResourceKey thumbKey, activeKey;
    Thickness overlay;
    ScrollBar bar;

    internal NotesScrollView(UIElement content)
    {
        Content = content;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Only a change of the offset counts as scrolling; a new extent after a render does not.
        ScrollChanged += (_, change) => { if (change.VerticalChange == 0) return; IsScrolling = true; settle.Stop(); settle.Start(); };
        settle.Tick += (_, _) => { settle.Stop(); IsScrolling = false; };
    }

    internal bool IsScrolling { get; private set; }

    /// <summary>
    /// Replaces the standard bar by a slim one over the right edge. The thumb takes normal, and
    /// active while it is hovered or dragged; both stay resource references, so a theme switch
    /// recolours it.
    /// </summary>
    internal void UseSlimScrollBar(ResourceKey normal, ResourceKey active)
    {
        thumbKey = normal; activeKey = active;
        // The thumb reads its two brushes from the bar's Foreground and BorderBrush, which
        // OnApplyTemplate binds to the keys.
        if (slimTemplate == null) slimTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ScrollViewer\">\n    <Grid Background=\"{TemplateBinding Background}\">\n        <ScrollContentPresenter x:Name=\"PART_ScrollContentPresenter\" Margin=\"{TemplateBinding Padding}\" CanContentScroll=\"{TemplateBinding CanContentScroll}\"/>\n        <ScrollBar x:Name=\"PART_VerticalScrollBar\" Orientation=\"Vertical\" Width=\"6\" HorizontalAlignment=\"Right\"\n                   Maximum=\"{TemplateBinding ScrollableHeight}\" ViewportSize=\"{TemplateBinding ViewportHeight}\"\n                   Value=\"{Binding VerticalOffset, Mode=OneWay, RelativeSource={RelativeSource TemplatedParent}}\"\n                   Visibility=\"{TemplateBinding ComputedVerticalScrollBarVisibility}\">\n            <ScrollBar.Template>\n                <ControlTemplate TargetType=\"ScrollBar\">\n                    <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\n                        <Track.Thumb>\n                            <Thumb>\n                                <Thumb.Template>\n                                    <ControlTemplate TargetType=\"Thumb\">\n                                        <Border x:Name=\"Grip\" CornerRadius=\"3\" Background=\"{Binding Foreground, RelativeSource={RelativeSource AncestorType=ScrollBar}}\"/>\n                                        <ControlTemplate.Triggers>\n                                            <Trigger Property=\"IsMouseOver\" Value=\"True\">\n                                                <Setter TargetName=\"Grip\" Property=\"Background\" Value=\"{Binding BorderBrush, RelativeSource={RelativeSource AncestorType=ScrollBar}}\"/>\n                                            </Trigger>\n                                            <Trigger Property=\"IsDragging\" Value=\"True\">\n                                                <Setter TargetName=\"Grip\" Property=\"Background\" Value=\"{Binding BorderBrush, RelativeSource={RelativeSource AncestorType=ScrollBar}}\"/>\n                                            </Trigger>\n                                        </ControlTemplate.Triggers>\n                                    </ControlTemplate>\n                                </Thumb.Template>\n                            </Thumb>\n                        </Track.Thumb>\n                    </Track>\n                </ControlTemplate>\n            </ScrollBar.Template>\n        </ScrollBar>\n    </Grid>\n</ControlTemplate>");
        Template = slimTemplate;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        bar = GetTemplateChild("PART_VerticalScrollBar") as ScrollBar;
        if (bar == null || thumbKey == null) return;
        bar.SetResourceReference(ForegroundProperty, thumbKey);
        bar.SetResourceReference(BorderBrushProperty, activeKey);
        bar.Margin = overlay;
    }

    /// <summary>
    /// Keeps the bar clear of the header above and the composer below the scrolled list.
    /// </summary>
    internal void SetOverlayHeights(double top, double bottom)
    {
        overlay = new Thickness(0, top, 0, bottom);
        if (bar != null) bar.Margin = overlay;
    }
}
