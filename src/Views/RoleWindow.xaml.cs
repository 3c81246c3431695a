/*
 * Code-behind for a dialog that edits a Role. The save handler checks the five bound text boxes
 * and marks each failing one with a WPF validation error. Only when none fails does it push the
 * checkbox and text values into the bound Role and close the window. The two lists filled in the
 * constructor decide which controls are checked and written, and their order sets the write order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ReSI.Extensions;
using ReSI.Models;
using Renci.SshNet;
using ReSI_Resources.Properties;

namespace ReSI.Views
{
    public partial class RoleWindow : OwnWindow
    {
        /// <summary>
        /// Text boxes that are validated and written on save. The switch in SaveButton_Click picks
        /// a rule by control name, so any box not named there is treated as mandatory.
        /// </summary>
        private readonly List<TextBox> _boxes;
        /// <summary>
        /// Toggle controls whose IsChecked bindings are written on a successful save; they are
        /// never validated.
        /// </summary>
        private readonly List<ToggleButton> _checkboxes;

        public RoleWindow()
        {
            InitializeComponent();
            // The lists are built after InitializeComponent because the named controls exist only
            // after that call.
            _boxes = new List<TextBox>
            {
                NameTextBox,
                LoginnameTextBox,
                PrivateKeyTextBox,
                OidcEndPointTextBox,
                OidcClientIdTextBox
            };
            _checkboxes = new List<ToggleButton>
            {
                UseLdapCheckBox,
                UseSmartCardCheckBox,
                StopOnSmartcardRemoveCheckBox
            };
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is validated or saved unless the window is bound to a Role.
            if (!(DataContext is Role))
                return;
            // ReSharper disable once IdentifierTypo
            var mandatorybound = false;
            // Any exception during validation or writing is logged, and the window stays open.
            try
            {
                // Every box is checked even after an earlier one fails, so all failing boxes are
                // marked in a single pass.
                foreach (var textBox in _boxes)
                {
                    var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    // A box without a Text binding ends the handler early, leaving the window open
                    // and nothing written.
                    if (bindingExpression == null)
                        return;
                    switch (textBox.Name)
                    {
                        case nameof(PrivateKeyTextBox):
                            // An empty key is accepted; a non-empty key must pass the private key
                            // check.
                            if (!string.IsNullOrEmpty(textBox.Text) && !PrivateKeyFile.PrivateKeyIsValid(textBox.Text))
                            {
                                var error = new ValidationError(new ExceptionValidationRule(), bindingExpression, ReSI_Resources.Properties.Resources.InvalidPrivateKey, null);
                                Validation.MarkInvalid(bindingExpression, error);
                                mandatorybound = true;
                                // Using continue skips ClearInvalid below, so the error mark stays
                                // visible.
                                continue;
                            }
                            break;
                        case nameof(OidcEndPointTextBox):
                            if (!string.IsNullOrEmpty(textBox.Text) && !Uri.TryCreate(textBox.Text, UriKind.Absolute, out _))
                            {
                                var error = new ValidationError(new ExceptionValidationRule(), bindingExpression, ReSI_Resources.Properties.Resources.InvalidUri, null);
                                Validation.MarkInvalid(bindingExpression, error);
                                mandatorybound = true;
                                continue;
                            }

                            break;
                        case nameof(OidcClientIdTextBox):
                            // The client id is mandatory only when an endpoint is entered: an
                            // endpoint set with an empty client id fails, and both empty pass.
                            if (string.IsNullOrEmpty(textBox.Text) && !string.IsNullOrEmpty(OidcEndPointTextBox.Text))
                            {
                                var error = new ValidationError(new ExceptionValidationRule(), bindingExpression, ReSI_Resources.Properties.Resources.Mandatory, null);
                                Validation.MarkInvalid(bindingExpression, error);
                                mandatorybound = true;
                                continue;
                            }

                            break;
                        default:
                            // The name and login name boxes fall here and must be non-empty.
                            if (string.IsNullOrEmpty(textBox.Text))
                            {
                                var error = new ValidationError(new ExceptionValidationRule(), bindingExpression, ReSI_Resources.Properties.Resources.Mandatory, null);
                                Validation.MarkInvalid(bindingExpression, error);
                                mandatorybound = true;
                                continue;
                            }

                            break;
                    }

                    // Only boxes that pass reach this line; it removes a mark left by an earlier
                    // failed save.
                    Validation.ClearInvalid(bindingExpression);
                }

                // ReSharper disable once InvertIf
                if (!mandatorybound)
                {
                    // Checkbox and text sources are written only when every box passed validation,
                    // so a failed save leaves the Role unchanged.
                    foreach (var bindingExpression in _checkboxes.Select(textBox => textBox.GetBindingExpression(ToggleButton.IsCheckedProperty)))
                    {
                        if (bindingExpression == null)
                            return;
                        // Checkbox sources are written before any text source.
                        bindingExpression.UpdateSource();
                    }

                    foreach (var bindingExpression in _boxes.Select(textBox => textBox.GetBindingExpression(TextBox.TextProperty)))
                    {
                        if (bindingExpression == null)
                            return;
                        bindingExpression.UpdateSource();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
                return;
            }

            // The window closes only after a successful write; a validation failure or a caught
            // exception leaves it open for correction.
            if (!mandatorybound)
                Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling UpdateSource on any binding.
            Close();
        }
    }
}
