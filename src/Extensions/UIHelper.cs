using System.Windows;
using System.Windows.Media;

namespace ReSI.Extensions
{
    public static class UIHelper
    {
        /// <summary>
        /// The first element of type T below the parent in the visual tree, with the given name when
        /// one is given; null when there is none.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
                return null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found && (string.IsNullOrEmpty(childName) || (child is FrameworkElement element && element.Name == childName)))
                    return found;

                var below = FindChild<T>(child, childName);
                if (below != null)
                    return below;
            }

            return null;
        }
    }
}
