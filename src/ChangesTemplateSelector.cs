/*
 * Chooses a WPF data template for each entry of a change list, where every entry is a key/value
 * pair of a changed object and its SshChangeAction, and only the key decides the template. A
 * RendezvousConnection key is matched first. Otherwise an object[] key is read as a path starting
 * at a RendezvousConnection, and its second and optional third element pick the maintainer,
 * connection or forwarding template. A key that matches none of these falls through to the base
 * selector.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using ReSI.Models;
using ReSI.SSH;

namespace ReSI {
    // --------------------------------------------------------------------------
    class ChangesTemplateSelector : DataTemplateSelector {
        // --------------------------------------------------------------------------
        // Generic methods
        // --------------------------------------------------------------------------
        public DataTemplate SshConnectionItemTemplate { get; set; }

        public DataTemplate RendezvousConnectionItemTemplate { get; set; }
        public DataTemplate RendezvousConnectionMaintainerItemTemplate { get; set; }

        public DataTemplate SshForwardingItemTemplate { get; set; }

        // --------------------------------------------------------------------------
        // Overridden methods
        // --------------------------------------------------------------------------
        #region overrides
        // --------------------------------------------------------------------------
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // A null item goes straight to the base selector, before the cast below.
            if (item == null) return base.SelectTemplate(item, container);

            // Any non-null item must be a KeyValuePair<object, SshChangeAction>, and an item of
            // another type makes this unboxing cast throw.
            var changeitem = (System.Collections.Generic.KeyValuePair<object, SshChangeAction>)item;

            {
                var rendezvousConnection = changeitem.Key as RendezvousConnection;
                if (rendezvousConnection != null) return RendezvousConnectionItemTemplate;
            }

            // check if object is array
            {
                // Array keys are matched by element types, either RendezvousConnection with
                // Maintainer or RendezvousConnection with SshConnection. path[1] is read before the
                // length is checked, so arrays need at least two elements.
                var path = changeitem.Key as object[];
                if (path != null) {
                    int length = path.Count();
                    
                    {
                        var rendezvousConnection = path[0] as RendezvousConnection;
                        if (rendezvousConnection != null) {
                            {
                                var maintainer = path[1] as Maintainer;
                                if (maintainer != null) return RendezvousConnectionMaintainerItemTemplate;
                            }
                            {
                                var sshConnection = path[1] as SshConnection;
                                if (sshConnection != null) {
                                    // A two-element path [RendezvousConnection, SshConnection]
                                    // stands for the connection itself, while length 3 with an
                                    // SshForwarding third element stands for a forwarding under
                                    // that connection.
                                    if (length == 2) return SshConnectionItemTemplate;
                                    if (length == 3 && path[2] is SshForwarding) return SshForwardingItemTemplate;
                                    // Reached for an SshConnection path of any other length, or
                                    // one whose third element is not an SshForwarding; after
                                    // logging, control falls to the base selector.
                                    Logging.Debug("ChangesTemplateSelector: Strange object Array (Size: {0})", length);
                                }
                            }
                        }
                    }
                }
            }

            return base.SelectTemplate(item, container);
        }
        // --------------------------------------------------------------------------
        #endregion
    }
}
