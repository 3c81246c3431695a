using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    public class HistoryAndSearchTests
    {
        public HistoryAndSearchTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void The_history_saved_as_csv_holds_each_entry_once_with_who_where_why_and_times()
        {
            var entries = new ObservableCollection<HistoryEntry>
            {
                new HistoryEntry { Who = "Tester", Where = "Plant 10.0.0.8 (SSH)", Why = "check; \"pump\"", StartTime = new DateTime(2026, 3, 1, 8, 0, 0), EndTime = new DateTime(2026, 3, 1, 9, 30, 15) },
                new HistoryEntry { Who = "Other", Where = "Box (FBZ)", Why = "" }
            };
            var history = new HistoryViewModel { HistoryEntries = entries };
            var file = Path.Combine(TestEnvironment.NewFolder(), "history.csv");

            history.SaveSelectionToFile(file, entries.ToList());

            Assert.Equal(new[]
            {
                "Who;Where;Why;Start;End;Duration",
                "Tester;Plant 10.0.0.8 (SSH);\"check; \"\"pump\"\"\";2026-03-01 08:00:00;2026-03-01 09:30:15;01:30:15",
                "Other;Box (FBZ);;;;"
            }, File.ReadAllLines(file));

            history.RemoveSelection(entries.Take(1).ToList());
            Assert.Equal("Other", entries.Single().Who);
        }

        [Fact]
        public void The_site_search_matches_a_property_or_a_text_over_the_listed_and_nested_properties()
        {
            var config = new MainWindowViewModel();
            var tester = new Maintainer { ID = 1, Name = "Tester" };
            config.RendezvousConnections.Add(new RendezvousConnection { ID = 1, Name = "Plant North", CenterID = "7", Maintainer = tester });
            config.RendezvousConnections.Add(new RendezvousConnection { ID = 2, Name = "Plant South", CenterID = "8", Operator = new Operator { Name = "Night shift" } });

            string[] Found(string filter)
            {
                config.Filter = filter;
                return config.FilteredRendezvousConnections.Select(r => r.Name).ToArray();
            }

            Assert.Equal(2, Found("").Length);
            Assert.Equal(new[] { "Plant North" }, Found("CenterID=7"));
            Assert.Empty(Found("CenterID=70"));
            Assert.Empty(Found("NoSuchProperty=7"));
            Assert.Equal(new[] { "Plant South" }, Found("south"));
            Assert.Equal(new[] { "Plant North" }, Found("TESTER"));
            Assert.Equal(new[] { "Plant South" }, Found("night.*shift"));
            Assert.Equal(new[] { "Plant North" }, Found(@"Nort\S"));
            // An invalid pattern shows every site instead of failing.
            Assert.Equal(2, Found("[").Length);

            var connection = new SshConnection("10.0.0.8", 22);
            connection.Forwardings.Add(new SshForwarding { Name = "Panel" });
            Assert.True(FilterHelper.Filter(connection, new[] { "Address", "Forwardings/Name,CenterID" }, "panel"));
            Assert.False(FilterHelper.Filter(connection, new[] { "Address" }, "panel"));
        }
    }
}
