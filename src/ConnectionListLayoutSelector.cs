/*
 * Picks the list or icon template for a connection list from the string form of a LayoutStyle
 * value, falling back to the plain list template when the value is missing or cannot be parsed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ReSI.Models;
using ReSI.SSH;

namespace ReSI {
    // --------------------------------------------------------------------------
    class ConnectionListLayoutSelector : DataTemplateSelector {
        // --------------------------------------------------------------------------
        // Generic methods
        // --------------------------------------------------------------------------
        public DataTemplate ListTemplate { get; set; }
        /// <summary>
        /// Shared by IconList and IconListDetails.
        /// </summary>
        public DataTemplate IconListTemplate { get; set; }

        // --------------------------------------------------------------------------
        // Overridden methods
        // --------------------------------------------------------------------------
        #region overrides
        // --------------------------------------------------------------------------
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            Logging.Debug("ITEM: " + (item?.ToString()));
            if (item == null) return ListTemplate;
            // Parsing goes through ToString, so the item may be a LayoutStyle or a string naming a
            // member; a numeric string also parses, and a number outside the named members reaches
            // the default case.
            if (Enum.TryParse(item.ToString(), out LayoutStyle layout)) {
                switch (layout) {
                    case LayoutStyle.List:
                        return ListTemplate;
                    case LayoutStyle.IconList:
                    case LayoutStyle.IconListDetails:
                        return IconListTemplate;
                    default: break;
                }
            }
            else return ListTemplate;
            // Reached only when parsing succeeds but the value is no handled member, so such
            // values get the base selector's template rather than the list one.
            return base.SelectTemplate(item, container);
        }
        // --------------------------------------------------------------------------
        #endregion
    }
}
