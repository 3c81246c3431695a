/*
 * Describes one history record by who, where and why, with a start and end time from which its
 * length is derived.
 */
using System;

namespace ReSI.Models
{
    public class HistoryEntry : NotifyModel
    {
        private string _who;

        public string Who
        {
            get => _who;
            set => Set(ref _who, value);
        }

        private string _where;
        public string Where
        {
            get => _where;
            set => Set(ref _where, value);
        }

        private string _why;
        public string Why
        {
            get => _why;
            set => Set(ref _why, value);
        }

        /// <summary>
        /// Computed on each read: null until both times are set. 09:00 to 09:45 gives 45 minutes,
        /// and an end before the start gives a negative span.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                if (EndTime.HasValue && StartTime.HasValue)
                {
                    return EndTime.Value.Subtract(StartTime.Value);
                }
                return null;
            }
        }


        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }
}
