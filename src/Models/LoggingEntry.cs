/*
 * Bindable record of one log entry, holding the same severity, message, exception and time as
 * Logging's event arguments, but settable, with each setter raising change notification through
 * Set.
 */
using System;

namespace ReSI.Models
{
    public class LoggingEntry : NotifyModel
    {
        private DateTime _dateTime;

        private LoggingSeverity _severity;

        public LoggingSeverity Severity
        {
            get => _severity;
            set => Set(ref _severity, value);
        }

        private string _message;

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }
        private Exception _exception;

        public Exception Exception
        {
            get => _exception;
            set => Set(ref _exception, value);
        }

        public DateTime DateTime
        {
            get => _dateTime;
            set => Set(ref _dateTime, value);
        }
    }
}
