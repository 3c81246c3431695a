/*
 * Gives SshConnection items their view template and leaves every other item to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

using ReSI.Models;
using ReSI.SSH;

namespace ReSI {
    // --------------------------------------------------------------------------
    class ConnectionTemplateSelector : DataTemplateSelector {
        // --------------------------------------------------------------------------
        // Generic methods
        // --------------------------------------------------------------------------
        public DataTemplate SshConnectionViewTemplate { get; set; }

        // --------------------------------------------------------------------------
        // Overridden methods
        // --------------------------------------------------------------------------
        #region overrides
        // --------------------------------------------------------------------------
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // Logs the runtime type of every item asked for, or NULL, before choosing.
            Logging.Debug("ConnectionTemplateSelector: {0}", item == null ? "NULL" : item.GetType().ToString());
            // The is test also accepts any subclass of SshConnection, so derived connection types
            // share this template.
            if (item is SshConnection) return SshConnectionViewTemplate;
            // Null items also end here, since is yields false for null.
            return base.SelectTemplate(item, container);
        }
        // --------------------------------------------------------------------------
        #endregion
    }
}
