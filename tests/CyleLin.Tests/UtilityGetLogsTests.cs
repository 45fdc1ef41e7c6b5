/*
 * Builds throwaway DALVERIA and web-service log folders under a temp root and asks UtilityGetLogs
 * for a zip of the files within a date range. Entries are expected under DALVERIA/ and WS/, with
 * subfolders kept. A range holding no files gives LogsNotFound and a null zip, and a start after
 * the end gives BadRequest. A file held by another stream with FileShare.None gives
 * SuccessWithErrors.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GetLogsUVIX;
using Xunit;
using static GetLogsUVIX.UtilityGetLogs;

namespace CyleLin.Tests
{
    public class UtilityGetLogsTests
    {
        // T8: the log picker's zip of the DALVERIA and web service logs between two dates
        [Fact]
        public void LogsBetweenTwoDatesAreZippedByFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "cylelin-logs-" + Guid.NewGuid().ToString("N"));
            string dalveria = Path.Combine(root, "DALVERIA", "log");
            string ws = Path.Combine(root, "WebService", "log");
            Directory.CreateDirectory(Path.Combine(dalveria, "old"));
            Directory.CreateDirectory(ws);
            File.WriteAllText(Path.Combine(dalveria, "engine.log"), "engine");
            File.WriteAllText(Path.Combine(dalveria, "old", "processor.log"), "processor");
            File.WriteAllText(Path.Combine(ws, "ws.log"), "ws");
            // The constructor takes the web-service folder first, then the DALVERIA folder.
            UtilityGetLogs utility = new UtilityGetLogs(ws, dalveria);
            try
            {
                // The files were just written, so their dates are today, inside the range from
                // yesterday to today.
                Assert.Equal(LogSearchResult.Success, utility.GetLogsUVIX(DateTime.Today.AddDays(-1), DateTime.Today, out byte[] zip));
                using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
                {
                    Assert.Equal(new[] { "DALVERIA/engine.log", "DALVERIA/old/processor.log", "WS/ws.log" },
                        archive.Entries.Select(entry => entry.FullName.Replace('\\', '/')).OrderBy(name => name));
                    using (StreamReader reader = new StreamReader(archive.GetEntry(archive.Entries.First(entry => entry.Name == "ws.log").FullName).Open()))
                        Assert.Equal("ws", reader.ReadToEnd());
                }

                // files made today are not in an earlier period
                Assert.Equal(LogSearchResult.LogsNotFound, utility.GetLogsUVIX(DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1), out zip));
                Assert.Null(zip);
                Assert.Equal(LogSearchResult.BadRequest, utility.GetLogsUVIX(DateTime.Today, DateTime.Today.AddDays(-1), out zip));
            }
            finally
            {
                // Deletes the root and every test folder even when an assert fails.
                Directory.Delete(root, true);
            }
        }

        // T8: a log file held exclusively by another program stays out of the zip, the others are in it
        [Fact]
        public void LogFileThatCannotBeReadGivesSuccessWithErrors()
        {
            string root = Path.Combine(Path.GetTempPath(), "cylelin-logs-" + Guid.NewGuid().ToString("N"));
            string dalveria = Path.Combine(root, "DALVERIA", "log");
            string ws = Path.Combine(root, "WebService", "log");
            Directory.CreateDirectory(dalveria);
            Directory.CreateDirectory(ws);
            File.WriteAllText(Path.Combine(dalveria, "engine.log"), "engine");
            File.WriteAllText(Path.Combine(ws, "ws.log"), "ws");
            try
            {
                using (new FileStream(Path.Combine(ws, "ws.log"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal(LogSearchResult.SuccessWithErrors, new UtilityGetLogs(ws, dalveria).GetLogsUVIX(DateTime.Today, DateTime.Today, out byte[] zip));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
