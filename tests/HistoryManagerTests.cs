/*
 * Exercises the history log kept in a temporary file. Rows are written with a doctor, patient,
 * operation, request and response, then found by doctor, day range and optional operation, and
 * removed by operation and age. xUnit builds a new instance for each test, so each test gets its
 * own file, which Dispose deletes.
 */
using System;
using System.IO;
using CalreMex;
using Xunit;

namespace Tests
{
    public class HistoryManagerTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();
        private readonly HistoryManager history;

        public HistoryManagerTests()
        {
            history = new HistoryManager(file);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void WriteFindDeleteVacuum()
        {
            history.Write("MED1", "PAZ1", "GetNre", "richiesta", "risposta");

            HistoryEntry entry = Assert.Single(history.Find("MED1", DateTime.Today, DateTime.Today, null));
            Assert.Equal("PAZ1", entry.CfPaziente);
            Assert.Equal("risposta", entry.Response);

            history.Delete("GetNre", -1);
            history.Vacuum();
            Assert.Empty(history.Find("MED1", DateTime.Today, DateTime.Today, null));
        }

        [Fact]
        public void Find_WidensTheDaysAndFiltersTheOperation()
        {
            history.Write("MED1", "PAZ1", "GetNre", "", "");
            history.Write("MED1", "PAZ2", "InviaPatsum", "", "");
            history.Write("MED2", "PAZ3", "GetNre", "", "");

            // The start falls later in the day than the end, yet both of today's MED1 rows come
            // back, so the range is taken in whole days; the MED2 row is left out by doctor.
            Assert.Equal(2, history.Find("MED1", DateTime.Today.AddHours(23), DateTime.Today, null).Count);
            Assert.Single(history.Find("MED1", DateTime.Today, DateTime.Today, "InviaPatsum"));
            Assert.Empty(history.Find("MED1", DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1), null));
        }

        [Fact]
        public void Delete_KeepsRowsNewerThanTheCutOff()
        {
            history.Write("MED1", "PAZ1", "GetNre", "", "");

            // A cut-off of 1 keeps the row just written, whereas the -1 in the first test removes
            // it.
            history.Delete("GetNre", 1);
            Assert.Single(history.Find("MED1", DateTime.Today, DateTime.Today, null));
        }
    }
}
