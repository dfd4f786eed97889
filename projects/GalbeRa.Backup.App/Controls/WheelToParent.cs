using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeRa.Backup.App.Controls;

/// Transfère la roulette de la souris à l'élément parent de l'élément attaché — par exemple
/// un ScrollViewer imbriqué dans une fenêtre scrollable.
public static class WheelToParent
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(WheelToParent),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsEnabledProperty, value);
    }

    private static void OnIsEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not UIElement uiElement)
            return;

        // Removing the handler first means setting true twice never attaches it twice, and false
        // leaves it detached.
        uiElement.PreviewMouseWheel -= OnPreviewMouseWheel;
        if (e.NewValue is true)
            uiElement.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // A wheel event another handler already took is not forwarded.
        if (e.Handled)
            return;
        if (sender is not DependencyObject source)
            return;
        // If the visual parent is missing or not a UIElement, the child keeps the wheel.
        if (VisualTreeHelper.GetParent(source) is not UIElement parent)
            return;

        // Consomme la molette sur l'élément enfant (pour qu'elle ne défile pas l'enfant), puis
        // recrée l'événement pour le parent.
        e.Handled = true;
        // The forwarded event is a bubbling MouseWheel raised on the parent. It goes up from there
        // with the child as Source.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = source
        };
        parent.RaiseEvent(forwarded);
    }
}
