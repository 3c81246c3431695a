namespace ReSI.Models
{
    /// <summary>
    /// A remembered recording approval. It holds only while the disclaimer's checksum is the same.
    /// </summary>
    public class RememberedFbz : NotifyModel
    {
        private int _rconId;
        private string _forwardingId;
        private bool _allowRecording;
        private string _checksum;

        public int RconId
        {
            get => _rconId;
            set => Set(ref _rconId, value);
        }

        public string ForwardingId
        {
            get => _forwardingId;
            set => Set(ref _forwardingId, value);
        }

        public bool AllowRecording
        {
            get => _allowRecording;
            set => Set(ref _allowRecording, value);
        }

        public string Checksum
        {
            get => _checksum;
            set => Set(ref _checksum, value);
        }
    }
}
