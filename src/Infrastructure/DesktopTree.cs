/*
 * Walks WPF element trees upward and downward to test containment and find elements by type.
 * Upward walks step through Parent one node at a time, choosing the content, visual or logical
 * parent for each node, so they cross between content elements and visuals.
 */
using System.Windows;
using System.Windows.Media;

namespace DorreRio.App.Infrastructure;

public static class DesktopTree
{
    /// <summary>Walks content, logical and visual parents without depending on a specific container type.</summary>
    public static DependencyObject? Parent(this DependencyObject? value) => value switch
    {
        FrameworkContentElement content => content.Parent,
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(value),
        _ => LogicalTreeHelper.GetParent(value),
    };

    /// <summary>
    /// Counts the element itself as within its ancestor, and returns false when value is null.
    /// </summary>
    public static bool IsWithin(this DependencyObject? value, DependencyObject ancestor)
    {
        while (value is not null)
        {
            if (ReferenceEquals(value, ancestor)) return true;
            value = Parent(value);
        }

        return false;
    }

    /// <summary>
    /// Returns value itself when it is already a T; otherwise returns the nearest parent of that
    /// type, or null.
    /// </summary>
    public static T? Ancestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T target) return target;
            value = Parent(value);
        }

        return null;
    }

    /// <summary>
    /// Lazy, depth-first enumeration over visual children only, yielding each parent before its
    /// children. Recursion depth follows the tree depth.
    /// </summary>
    public static IEnumerable<T> Descendants<T>(this DependencyObject? value) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(value); i++)
        {
            var child = VisualTreeHelper.GetChild(value, i);
            if (child is T match) yield return match;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }
}
