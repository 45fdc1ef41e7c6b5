/*
 * Serves a POST endpoint that packs the log files from a configured folder, chosen by a start–end
 * date range, into a zip that is returned as a download. It validates the range, checks that the
 * folder exists, asks Utils.GetFilesDalveriaLog for the matching paths and copies each file into
 * an archive built in memory. Errors map to 400, to 404 with a short text reason, or to 500 with
 * the exception message.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using WebService.Models.WebClient.GetLogDalveria;
using WebService.Utilities;
using FenriRio.Core.Logging;
using System.IO.Compression;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetLogDalveriaController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetLogDalveriaControllerLogger");
        /// <summary>
        /// Static and shared by all instances; each construction overwrites it from configuration,
        /// using its current value as the default, so a missing key keeps whatever was there
        /// before, initially an empty string.
        /// </summary>
        private static string folderPath = "";
  
        public GetLogDalveriaController() //costruttore
        {
            string tag = "GetLogDalveriaController";
            // Runs on every request, because each request builds a new controller.
            folderPath = Configuration.Instance.GetValue<string>("DalveriaLogPath", folderPath);
            try
            {
                _logger.Trace($"{tag} > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error($"{tag} > ECCEZIONE: {e.ToString()}");
            }
        }

        [HttpPost("/api/web/[controller]")]
        public IActionResult PostGetLogDalveria([FromBody] GetLogDalveriaReq req)
        {
            string infoMessage = "";

            try
            {
                infoMessage = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);

                _logger.Debug(nameof(PostGetLogDalveria) +  infoMessage);
                
                // DateTime is a value type, so a start or end absent from the JSON stays
                // DateTime.MinValue and is rejected, as is a start later than the end; equal start
                // and end are allowed.
                if (req == null || req.start > req.end || req.end == DateTime.MinValue || req.start == DateTime.MinValue)
                {
                    _logger.Error(nameof(PostGetLogDalveria) + " Bad request");
                    return BadRequest();
                }

                // An empty or wrong folderPath makes Directory.Exists return false, giving 404
                // "Folder_Not_Found." rather than an exception.
                if (!Directory.Exists(folderPath))
                {
                    _logger.Error("Cartella non trovata");
                    return NotFound("Folder_Not_Found.");

                }

                // Choosing files by date happens entirely in Utils.GetFilesDalveriaLog; this
                // method only uses the paths it returns.
                var files = Utils.GetFilesDalveriaLog(folderPath, req.start, req.end);

                // No matching file is reported as 404 "NoFilesFound", distinct from a missing
                // folder.
                if (!files.Any())
                {
                    _logger.Error("Non sono stati trovati file per il download ");
                    return NotFound("NoFilesFound");
                }

                _logger.Error($"sono stati trovati {files.Count()} file");
                // The whole archive is built in memory, so memory use grows with the total size of
                // the selected logs.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // leaveOpen true keeps memoryStream usable after the archive is disposed;
                    // disposing it at the end of this block writes the archive's central
                    // directory, so the bytes must be read afterwards.
                    using (ZipArchive zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        foreach (var file in files)
                        {
                            // Entries are named by file name only, without the folder path.
                            var fi = new FileInfo(file); // Create entry in zip archive using file name
                            var entry = zip.CreateEntry(fi.Name);

                            using (Stream entryStream = entry.Open())
                            {
                                // FileShare.ReadWrite lets the method read log files that another
                                // process still holds open for writing.
                                using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    fileStream.CopyTo(entryStream);
                                }
                            }
                        }
                    }

                    // Imposta la posizione dello stream al principio
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    // Restituisci il file zip come FileContentResult
                    var result = File(memoryStream.ToArray(), "application/zip", "dalveria_logs.zip");
                    _logger.Info(nameof(PostGetLogDalveria) + " > Operazione terminata con successo");
                    return result;
                }

            }
            catch (Exception e)
            {
                _logger.Error(nameof(PostGetLogDalveria) + " > ECCEZIONE: " + e.ToString());
                // The client receives only the exception message, while the full stack trace goes
                // to the log.
                return StatusCode(500, $"An error occurred: {e.Message}");

            }
        }
    }
}
