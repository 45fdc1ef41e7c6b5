/*
 * Response carrying a database version string, a nullable timestamp and a description.
 */
using System;

namespace WebService.Models.WebClient.GetVersioneDb
{
    public class GetVersioneDbResp
    {
        public string versione_db { get; set; }
        public Nullable<DateTime> ts { get; set; }
        public string descrizione { get; set; }
    }
}
