using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ReSI.Models;

namespace ReSI.CSV
{
    /// <summary>
    /// Writes the connection history as CSV: one line per entry, fields separated by ';' and quoted
    /// when they hold a separator, a quote or a line break.
    /// </summary>
    public static class HistoryCsv
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static void WriteHistoryEntries(List<HistoryEntry> entries, string fileName)
        {
            var lines = new List<string> { "Who;Where;Why;Start;End;Duration" };
            lines.AddRange(entries.Select(e => string.Join(";", new[]
            {
                e.Who,
                e.Where,
                e.Why,
                e.StartTime?.ToString(TimeFormat, CultureInfo.InvariantCulture),
                e.EndTime?.ToString(TimeFormat, CultureInfo.InvariantCulture),
                e.Duration.HasValue ? TimeSpan.FromSeconds(Math.Floor(e.Duration.Value.TotalSeconds)).ToString("c") : null
            }.Select(Quote))));
            File.WriteAllLines(fileName, lines, new UTF8Encoding(true));
        }

        private static string Quote(string field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            return field.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
