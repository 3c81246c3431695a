/*
 * Carries the input and options of a credential prompt. It holds the entered text and a
 * SecureString password, whether saving is offered and chosen, and whether confirmation is
 * required. It also holds bindable close, cancel, error, hint, placeholder and empty-input flags.
 */
using System.Windows;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.ViewModels
{
    public class AskCredentialsViewModel : NotifyModel
    {
        private bool _enableClose;
        private bool _enableCancel;
        private string _errorText;
        private string _hintText;
        private string _placeholderText;
        private bool _cancel;
        private bool _allowEmpty;

        public string Text { get; set; }
        /// <summary>
        /// The password is held as a SecureString rather than an ordinary string.
        /// </summary>
        public System.Security.SecureString Password { get; set; }
        public bool AskForSave { get; set; }
        public bool SavePassword { get; set; }
        public bool RequireConfirmation { get; set; }

        public bool EnableClose
        {
            get { return _enableClose; }
            set { Set(ref _enableClose, value); }
        }

        public bool EnableCancel
        {
            get { return _enableCancel; }
            set { Set(ref _enableCancel, value); }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set { Set(ref _errorText, value); }
        }

        public string HintText
        {
            get { return _hintText; }
            set { Set(ref _hintText, value); }
        }

        public string PlaceholderText
        {
            get { return _placeholderText; }
            set { Set(ref _placeholderText, value); }
        }

        public bool Cancel
        {
            get { return _cancel; }
            set { Set(ref _cancel, value); }
        }

        public bool AllowEmpty
        {
            get { return _allowEmpty; }
            set { Set(ref _allowEmpty, value); }
        }

        /// <summary>
        /// The defaults give a prompt that can be closed but not cancelled and accepts empty input.
        /// It asks nothing about saving or confirmation and shows the localized Password resource
        /// as its placeholder.
        /// </summary>
        public AskCredentialsViewModel()
        {
            AskForSave = false;
            SavePassword = false;
            RequireConfirmation = false;
            EnableClose = true;
            EnableCancel = false;
            AllowEmpty = true;
            PlaceholderText = ReSI_Resources.Properties.Resources.Password;
        }
    }
}
