/*
 * Gets a node's parent, using the visual tree for Visual or Visual3D nodes and the logical tree
 * for everything else.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PellaVex.Helpers;

public static class VisualParents
{
    public static DependencyObject? Parent(DependencyObject node) =>
        node is Visual or Visual3D
            ? VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
