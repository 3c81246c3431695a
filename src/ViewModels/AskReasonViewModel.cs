/*
 * Plain option holder for a reason prompt, with no change notification. Each Ask flag says whether
 * to ask for the matching value, and setting AskRecord, AskShare or AskAccess to true also turns
 * ShowOptions on.
 */
namespace ReSI.ViewModels
{
    class AskReasonViewModel
    {
        private bool _askRecord;
        private bool _askShare;
        private bool _askAccess;

        public string Title { get; set; }

        public string Reason { get; set; }
        public bool AskReason { get; set; }

        public bool Record { get; set; }
        public bool AskRecord
        {
            get { return _askRecord; }
            set
            {
                _askRecord = value;
                // ShowOptions is only ever switched on here; setting the Ask flag back to false
                // leaves it true.
                if (value) ShowOptions = true;
            }
        }

        public bool Share { get; set; }
        public bool AskShare
        {
            get { return _askShare; }
            set
            {
                _askShare = value;
                if (value) ShowOptions = true;
            }
        }

        public bool FullAccess { get; set; }
        public bool AskAccess
        {
            get { return _askAccess; }
            set
            {
                _askAccess = value;
                if (value) ShowOptions = true;
            }
        }

        public bool Remember { get; set; }
        public bool ShowOptions { get; set; }

        public bool Connecting { get; set; }

        public bool AskOneLineInput { get; set; }
        public string OneLineInput { get; set; }
    }
}
