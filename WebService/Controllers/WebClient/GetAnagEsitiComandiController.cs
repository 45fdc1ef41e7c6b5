/*
 * Serves a POST endpoint that returns the full list of command outcomes (cod and descrizione) read
 * from the setup database. The action opens a DbManagerSetup and runs the SelAnagEsitiComandi
 * query with no parameters. It copies each returned row into an EsitoComando and returns them in
 * GetAnagEsitiComandiResp.esiti. A connection failure, a query failure or an exception gives a
 * null body with HTTP status 500, and the finally block disconnects whenever a manager was
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using Microsoft.AspNetCore.Http.Features;
using WebService.Models.WebClient.GetAnagEsitiComandi;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;

namespace WebService.Controllers.WebClient
{
	/// <summary>
	/// The action's own template begins with '/', so ASP.NET Core does not prefix it with this
	/// class route. The endpoint is /api/web/GetAnagEsitiComandi, because the [controller] token
	/// becomes the class name without its Controller suffix.
	/// </summary>
	[Route("/api/web/")] // API TALRILIX
    public class GetAnagEsitiComandiController : Controller
    {
		#region VARIABILI STATICHE
        /// <summary>
        /// Static, so a single logger instance is shared by every controller instance and every
        /// request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetAnagEsitiComandiControllerLogger");
		#endregion
		#region COSTRUTTORI
		public GetAnagEsitiComandiController()
		{
			string strRitorno = "GetAnagEsitiComandiController";
			try
			{
				//COSTRUTTORE
				_logger.Trace(strRitorno + " > Costruttore");
			}
			catch (Exception ex)
			{
				_logger.Error(strRitorno + " > ECCEZIONE: " + ex);
			}
		}
		#endregion
		#region METODI
		[HttpPost("/api/web/[controller]")]
		public GetAnagEsitiComandiResp PostGetAnagEsitiComandi()
		{
			// WEB CLIENT: ricezione dati da interfaccia web per visualizzazione anagrafica esiti comandi
			IEnumerable<SelAnagEsitoComando> dbResult = null;
			// inizializzo il risultato restituito dal metodo
			GetAnagEsitiComandiResp jsonResp = new GetAnagEsitiComandiResp();
			// inizializzo oggetto DbManagerSetup per gestire connessioni al DB di Setup
			DbManagerSetup dbManSetup = null;
			string strLogging = "";
			try
			{
				strLogging = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
				_logger.Debug("PostGetAnagEsitiComandi" + strLogging);
				dbManSetup = new DbManagerSetup();
				// A false result leaves dbManSetup set, so the finally block still calls
				// Disconnect.
				if (dbManSetup.Connect())
				{
					dbResult = dbManSetup.SelAnagEsitiComandi("SelAnagEsitiComandi", null);
					List<EsitoComando> esiComandiList = new List<EsitoComando>();
					// A null result marks a failed query and gives status 500. An empty sequence
					// still counts as success and returns an empty esiti array.
					if (dbResult != null)
					{
						if (dbResult.Any())
						{
							foreach (SelAnagEsitoComando riga in dbResult)
							{
								strLogging = string.Format(" > ESITO COMANDO: cod={0}, descrizione={1}", riga.cod, riga.descrizione);
								_logger.Trace("PostGetAnagEsitiComandi" + strLogging);
								EsitoComando esitoComando = new EsitoComando();
								esitoComando.cod = riga.cod;
								esitoComando.descrizione = riga.descrizione;
								esiComandiList.Add(esitoComando);
							}
						}
						else
						{
							strLogging = string.Format(" > Nessun ESITO COMANDO trovato in anagrafica");
							_logger.Warn("PostGetAnagEsitiComandi" + strLogging);
						}
						// salvo i risultati
						jsonResp.esiti = esiComandiList.ToArray();
					}
					else
					{
						_logger.Error("PostGetAnagEsitiComandi > Errore in esecuzione query");
						HttpContext.Response.StatusCode = 500;
						jsonResp = null;
					}
				}
				else
				{
					_logger.Error("PostGetAnagEsitiComandi > Connessione a DB fallita");
					HttpContext.Response.StatusCode = 500;
					jsonResp = null;
				}
			}
			catch (Exception ex)
			{
				_logger.Error("PostGetAnagEsitiComandi > ECCEZIONE: " + ex);
				HttpContext.Response.StatusCode = 500;
				jsonResp = null;
			}
			finally
			{
				// disconnetto sempre il DbManager
				if (dbManSetup != null)
				{
					dbManSetup.Disconnect();
				}
			}
			return jsonResp;
		}
		#endregion
	}
}
