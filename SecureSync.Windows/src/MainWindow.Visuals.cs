using System.Windows;
using System.Windows.Media;

namespace SecureSync.Windows;

internal sealed partial class MainWindow
{
    /// <summary>The first visual descendant of type T, depth first, or null.</summary>
    private static T? Descendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (VisualTreeHelper.GetChild(root, i) is var child && (child as T ?? Descendant<T>(child)) is { } found) return found;
        return null;
    }
}
