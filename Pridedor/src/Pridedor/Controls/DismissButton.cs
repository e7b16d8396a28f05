/*
 * Borderless button with a dismiss icon that closes its window on click unless a Command is set;
 * the icon's geometry comes from a resource and its size tracks IconSize.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Pridedor.Controls;

/// <summary>
/// Bezobramkowy przycisk z zunifikowaną ikoną dismiss, domyślnie zamyka okno (TopLevel).
/// Można nadpisać zachowanie przez Command.
/// </summary>
public class DismissButton : Button
{
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<DismissButton, double>(nameof(IconSize), 11.0);

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>
    /// Reuses the theme's Button styles for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public DismissButton()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(5);
        Padding = new Thickness(2);
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);

        var icon = new PathIcon();
        // Observing the resource updates the geometry whenever that resource changes.
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("dismiss_regular"));
        icon.Bind(WidthProperty, this.GetObservable(IconSizeProperty));
        icon.Bind(HeightProperty, this.GetObservable(IconSizeProperty));
        Content = icon;
    }

    /// <summary>
    /// Domyślne zachowanie: Close() TopLevel, gdy nie ustawiono Command.
    /// </summary>
    protected override void OnClick()
    {
        // Base call first so Click handlers and any Command run before closing.
        base.OnClick();
        // Closes only when the top level is a Window; any other top level is left open.
        if (Command is null && TopLevel.GetTopLevel(this) is Window window)
        {
            window.Close();
        }
    }
}
