using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    /// <summary>
    /// The recording approval: the program's warning and the box's own disclaimer (a text and a
    /// document with its MIME type), and whether an approval is remembered.
    /// </summary>
    public class RecordingWarningViewModel : NotifyModel
    {
        private bool _remember;

        public RecordingWarningViewModel(SshConnection sshConnection)
        {
            SshConnection = sshConnection;
        }

        public SshConnection SshConnection { get; }

        public string Site => SshConnection.ParentConnection?.Name;

        public string Title { get; set; }

        public string Instruction { get; set; }

        public string CustomInstruction { get; set; }

        /// <summary>
        /// A document in Base64, opened from the dialog.
        /// </summary>
        public string CustomData { get; set; }

        public string CustomDataMime { get; set; }

        public bool ShowCustomInstruction { get; set; }

        public bool ShowCustomData { get; set; }

        public bool Remember
        {
            get => _remember;
            set => Set(ref _remember, value, root: true);
        }
    }
}
