/*
 * Opens the same phonebook file as L2tpConnection, in the app folder or, when read-only, in the
 * temp folder, and exposes it for binding.
 */
using System.IO;
using DotRas;

namespace ReSI.ViewModels
{
    internal class L2tpPhonebookViewModel
    {
        public RasPhoneBook PhoneBook { get; set; }

        public L2tpPhonebookViewModel()
        {
            PhoneBook = new RasPhoneBook();

            string appdata = MainWindowViewModel.ReSIFolder();
            if (AppEnvironment.IsReadOnly())
                appdata = Path.GetTempPath();

            string pbk = Path.Combine(appdata, "ReSI-Phonebook");
            PhoneBook.Open(pbk);
        }
    }
}
