/*
 * Gathers log files whose dates overlap a requested range from three folders: the Dalveria and web
 * service paths plus a fixed "log" folder. It packs them into an in-memory zip with one top-level
 * folder per source and returns the zip bytes with a LogSearchResult. GetFilesLog picks the files,
 * AddFileZip copies them into the archive and counts successes, and GetLogsUVIX compares that
 * count with the number found to choose the result.
 */
using FenriRio.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GetLogsUVIX
{
    public class UtilityGetLogs
    {
        private NLogLogger _logger;
        /// <summary>
        /// These defaults are relative to the process working directory. The two-argument
        /// constructor replaces them, but the "log" folder stays fixed.
        /// </summary>
        private string _folderPathDalveria = "..\\DALVERIA\\log";
        private string _folderPathWS = "..\\WebService\\log";
        private string _folderGatewayUSB = "log";

        public enum LogSearchResult
        {
            Undefined = 0,
            BadRequest = 1,
            Success = 2,
            SuccessWithErrors = 3,
            LogsNotFound = 4,
            InternalError = 5
        }
        public UtilityGetLogs(string pathLogWS, string pathLogsDalveria)
        {
            _logger = new NLogLogger("UtilityGetLogs");
            _folderPathDalveria = pathLogsDalveria;
            _folderPathWS = pathLogWS;
        }

        public UtilityGetLogs()
        {
            _logger = new NLogLogger("UtilityGetLogs");
        }

        /// <summary>
        /// Searches subfolders too and compares calendar dates only. A file is taken if it was
        /// created within start to end, or if it was created before start and written on or after
        /// start; &amp;&amp; binds tighter than ||, so these are the two cases. Example: for a
        /// range of day 3 to day 4, a file created on day 1 and last written on day 5 is included.
        /// A missing folder is logged and gives an empty list.
        /// </summary>
        IEnumerable<string> GetFilesLog(string folderPath, DateTime start, DateTime end)
        {
            List<string> logFiles = new List<string>();
            if (!Directory.Exists(folderPath))
            {
                _logger.Error("Cartella non trovata " + folderPath);
            }
            else
            {
                DirectoryInfo directory = new DirectoryInfo(folderPath);
                logFiles =
                    directory.EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(p => p.CreationTime.Date >= start.Date && p.CreationTime.Date <= end.Date || (p.CreationTime.Date < start.Date && p.LastWriteTime.Date >= start.Date))
                    .Select(p => p.FullName).ToList();
            }
            return logFiles;
        }

        public LogSearchResult GetLogsUVIX(DateTime start, DateTime end, out byte[] fileZip)
        {
            return GetLogsUVIX(_folderPathDalveria, _folderPathWS, start, end, out fileZip);
        }

        /// <summary>
        /// Each file is stored as nameFolder plus its path relative to the full path of
        /// baseFolderPath, with the +1 dropping the separator. With base "log", file log\a\b.txt
        /// becomes GATEWAYUSB\a\b.txt. FileShare.ReadWrite lets it read files another process still
        /// has open for writing. A file that fails is logged and not counted, and the remaining
        /// files are still added.
        /// </summary>
        public int AddFileZip(ZipArchive zipArchive, IEnumerable<string> files, string nameFolder, string baseFolderPath)
        {
            int filesAdded = 0;
            foreach (string file in files)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(file);

                    using (var sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream destinationStream = zipArchive.CreateEntry(Path.Combine(nameFolder, fileInfo.FullName.Remove(0, Path.GetFullPath(baseFolderPath).Length + 1))).Open())
                    {
                        sourceStream.CopyTo(destinationStream);
                        filesAdded++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("ECCEZIONE: " + ex?.ToString());
                }
            }
            return filesAdded;
        }

        /// <summary>
        /// start later than end gives BadRequest, and no files in any folder gives LogsNotFound
        /// with fileZip left null. Otherwise the zip is built, and Success, SuccessWithErrors or
        /// InternalError follows from how many files failed. Any exception gives InternalError. The
        /// start/end check uses full timestamps, while file selection uses dates only.
        /// </summary>
        public LogSearchResult GetLogsUVIX(string folderPathDalveria, string folderPathWS, DateTime start, DateTime end, out byte[] fileZip)
        {
            LogSearchResult res = LogSearchResult.Undefined;
            fileZip = null;
            try
            {
                _logger.Debug("GetLogsUVIX");

                if (start > end)
                {
                    _logger.Error("parametri non validi");
                    res = LogSearchResult.BadRequest;
                }
                else
                {
                    IEnumerable<string> logFilesDalveria = GetFilesLog(folderPathDalveria, start, end);
                    IEnumerable<string> logFilesWS = GetFilesLog(folderPathWS, start, end);

                    // The gateway folder is always the fixed "log" path, whichever overload is
                    // used.
                    IEnumerable<string> logFilesGatewayUSB = GetFilesLog(_folderGatewayUSB, start, end);

                    int filesZipped = 0,
                        filesNotZipped = 0;

                    if (logFilesDalveria.Any() || logFilesWS.Any() || logFilesGatewayUSB.Any())
                    {
                        _logger.Error($"sono stati trovati {logFilesDalveria.Count()} file per il dalveria");
                        _logger.Error($"sono stati trovati {logFilesWS.Count()} file per il WS");
                        _logger.Error($"sono stati trovati {logFilesGatewayUSB.Count()} file per il GatewayUSB");
                        using (MemoryStream compressedFileStream = new MemoryStream())
                        {
                            //Create an archive and store the stream in memory.
                            using (ZipArchive zipArchive = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, true))
                            {
                                int nFilesZipped = 0;

                                nFilesZipped += AddFileZip(zipArchive, logFilesDalveria, "DALVERIA", folderPathDalveria);
                                nFilesZipped += AddFileZip(zipArchive, logFilesWS, "WS", folderPathWS);
                                nFilesZipped += AddFileZip(zipArchive, logFilesGatewayUSB, "GATEWAYUSB", _folderGatewayUSB);

                                filesNotZipped = (logFilesDalveria.Count() + logFilesWS.Count() + logFilesGatewayUSB.Count()) - nFilesZipped;
                                filesZipped = nFilesZipped;
                            }
                            compressedFileStream.Seek(0, SeekOrigin.Begin);
                            fileZip = compressedFileStream.ToArray();
                            // Example: with 5 files found, 5 zipped gives Success, 0 zipped gives
                            // InternalError and 3 zipped gives SuccessWithErrors. fileZip is
                            // returned in all three cases.
                            if (filesNotZipped == 0)
                            {
                                _logger.Info("Operazione terminata con successo");
                                res = LogSearchResult.Success;
                            }
                            else if (filesNotZipped > 0 && filesZipped == 0)
                            {
                                _logger.Error("Operazione fallita");
                                res = LogSearchResult.InternalError;
                            }
                            else
                            {
                                _logger.Error("Operazione terminata con alcuni errori");
                                res = LogSearchResult.SuccessWithErrors;
                            }
                        }
                    }
                    else
                    {
                        _logger.Error($"Non sono stati trovati file!!");
                        res = LogSearchResult.LogsNotFound;
                    }
                }
            }
            catch (Exception ex)
            {
                res = LogSearchResult.InternalError;
                _logger.Error("ECCEZIONE: " + ex?.ToString());
            }
            return res;
        }
    }
}
