using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ReSI.Models;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows;
using ReSI.CSV;

namespace ReSI.ViewModels
{
    internal class HistoryViewModel : NotifyModel
    {

        #region privates
        private string _filter;
        private DateTime? _selectedEndDateTime;
        private DateTime? _selectedStartDateTime;
        #endregion // privates


        #region properties
        /// <summary>
        /// Filtering works on this collection's default view, so the collection itself keeps every
        /// entry.
        /// </summary>
        public ObservableCollection<HistoryEntry> HistoryEntries { get; set; }


        public DateTime? SelectedStartDateTime
        {
            get => _selectedStartDateTime;
            set 
            { 
                Set(ref _selectedStartDateTime, value);
                // Every change to the start, end or text installs a fresh predicate, which makes
                // the view re-filter.
                FilterView();
            }
        }

        public DateTime? SelectedEndDateTime
        {
            get => _selectedEndDateTime;
            set 
            { 
                Set(ref _selectedEndDateTime, value);
                FilterView();
            }
        }
        public string Filter
        {
            get => _filter;
            set
            {
                Set(ref _filter, value);
                FilterView();
            }
        }

        #endregion // properties


        #region Methods

        internal void SaveToFile(string fileName)
        { 
          // Writes the items the view currently exposes, with the filter and any sorting applied,
          // not the whole collection.
          HistoryCsv.WriteHistoryEntries(CollectionViewSource.GetDefaultView(HistoryEntries).Cast<HistoryEntry>().ToList(), fileName);
        }

        internal void SaveSelectionToFile(string fileName, List<HistoryEntry> list)
        {
          // Writes exactly the given list, whatever the current filter.
          HistoryCsv.WriteHistoryEntries(list, fileName);
        }

        internal void RemoveSelection(List<HistoryEntry> list)
        {
            // Entries are removed by reference; items not in the collection are ignored.
            list.ForEach(entry => HistoryEntries.Remove(entry));
        }
        #endregion Methods


        #region helper
        /// <summary>
        /// The predicate checks its cases in order. An entry with neither time is judged only by
        /// text. With no dates and no text, everything is shown. Dates plus text require both tests
        /// to pass. Text alone uses only `ContainsString`, and dates alone use only
        /// `IsBetweenDates`.
        /// </summary>
        private void FilterView()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(HistoryEntries);
            view.Filter = (e) =>
            {
                try
                {
                    HistoryEntry entry = e as HistoryEntry;

                    // Items that are not `HistoryEntry` objects always pass.
                    if (entry == null)
                        return true;

                    // An entry with neither a start nor an end time ignores any selected date
                    // range; with a date range and the text "abc", it shows whenever its texts
                    // contain "abc".
                    if (!entry.StartTime.HasValue){ if (!entry.EndTime.HasValue) {return ContainsString(entry);} }

                    if(!SelectedStartDateTime.HasValue) { if (!SelectedEndDateTime.HasValue && string.IsNullOrEmpty(Filter)) { return true;} }

                    if ((SelectedStartDateTime.HasValue || SelectedEndDateTime.HasValue) && !string.IsNullOrEmpty(Filter)) { return IsBetweenDates(entry) && ContainsString(entry); }
                  
                    if(!SelectedStartDateTime.HasValue) { if (!SelectedEndDateTime.HasValue && !string.IsNullOrEmpty(Filter)) { return ContainsString(entry); } }

                    if ((SelectedStartDateTime.HasValue || SelectedEndDateTime.HasValue) && string.IsNullOrEmpty(Filter)) { return IsBetweenDates(entry); }
                    // Default shouldn't be reached
                    return false;
                }
                catch (Exception ex)
                {
                    // A throwing item is hidden, and a message box appears for each item that
                    // fails.
                    Models.Logging.Error(ex, showMessageBox: true);
                    return false;
                }

            };
        }
        // Helpermethods
        private bool ContainsString(HistoryEntry entry)
         {
             // An empty filter matches every entry.
             if (string.IsNullOrEmpty(Filter)) { return true; }
             // Matching is case-insensitive and looks for a substring; null or empty fields are
             // skipped, and the first field that matches wins.
             if (!string.IsNullOrEmpty(entry.Where) && entry.Where.ToLower().Contains(Filter.ToLower())) { return true; }
             if (!string.IsNullOrEmpty(entry.Who) && entry.Who.ToLower().Contains(Filter.ToLower())) { return true; }
             if (!string.IsNullOrEmpty(entry.Why) && entry.Why.ToLower().Contains(Filter.ToLower())) { return true; }
             // Times are compared using the current culture's default string format, so a filter
             // like "10:3" matches times shown that way, in any case like the texts.
             if (entry.Duration != null && entry.Duration.Value.ToString().Contains(Filter.ToLower())) { return true; }
             if (entry.StartTime != null && entry.StartTime.Value.ToString().ToLower().Contains(Filter.ToLower())) { return true; }
             if (entry.EndTime != null && entry.EndTime.Value.ToString().ToLower().Contains(Filter.ToLower())) { return true; }          
             return false;
         }

        /// <summary>
        /// Range test for the selected dates; bounds are inclusive, and some branches also accept a
        /// match on the calendar date alone. An entry whose start and end both lie outside the
        /// selected range is rejected.
        /// </summary>
        private bool IsBetweenDates(HistoryEntry entry)
        {
            // Starttime specified, Endtime not specified
            if (SelectedStartDateTime.HasValue && !SelectedEndDateTime.HasValue)
            {
                // With only a start selected, an entry passes if either of its times is at or
                // after it, or falls on the same day; a start of 10:00 on day D admits an entry at
                // 08:00 on D through the date rule below.
                if (entry.StartTime.HasValue && (entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks)) { return true; }
                if (entry.EndTime.HasValue && (entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks)) { return true;}
                if (entry.StartTime.HasValue && entry.StartTime.Value.Date == SelectedStartDateTime.Value.Date) { return true; }
                if (entry.EndTime.HasValue && entry.EndTime.Value.Date == SelectedStartDateTime.Value.Date) { return true; }
            }

            // Endtime specified, Starttime not specified
            if (!SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue)
            {
                // With only an end selected, the rule mirrors the one above: either time at or
                // before the end, or on the end's date, passes.
                if (entry.EndTime.HasValue && (entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)) { return true; }
                if (entry.StartTime.HasValue && (entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)) { return true; }
                if (entry.StartTime.HasValue && entry.StartTime.Value.Date == SelectedEndDateTime.Value.Date) { return true; }
                if (entry.EndTime.HasValue && entry.EndTime.Value.Date == SelectedEndDateTime.Value.Date) { return true; }
            }

            // Starttime and Endtime entry Starttime null Endtime filled
            if (SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue && !entry.StartTime.HasValue && entry.EndTime.HasValue && (entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks) && (entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks)) { return true; }
            
             // Starttime and Endtime entry Starttime filled Endtime null
            if (SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue && !entry.EndTime.HasValue && entry.StartTime.HasValue && (entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks) && (entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)) { return true; }

            // Starttime and Endtime entry Starttime filled Endtime filled
            if (SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue)
            {
                // Starttime and Endtime specified
                if (SelectedStartDateTime.Value.Date == SelectedEndDateTime.Value.Date)
                {
                    // When both bounds fall on the same day, any entry starting or ending on that
                    // day passes, whatever the clock times; a 09:00–10:00 range still shows a
                    // 15:00 entry from that date.
                    if ((entry.StartTime.HasValue && entry.StartTime.Value.Date == SelectedEndDateTime.Value.Date) || (entry.EndTime.HasValue && entry.EndTime.Value.Date == SelectedEndDateTime.Value.Date)) { return true; }
                }

            // Compare Starttime and Endtime ticks
                if (entry.StartTime.HasValue && (entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks) && (entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)) { return true; }
                // Otherwise an entry passes if either of its times lies inside the inclusive tick
                // range.
                if (entry.EndTime.HasValue && (entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks) && (entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)) { return true; }
            }
            return false;
        }
        #endregion // helper
    }
}
