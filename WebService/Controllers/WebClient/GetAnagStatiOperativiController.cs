/*
 * Serves a POST endpoint that lists the operating states defined for each device or slave type,
 * read from the setup database with no request body. A DbManagerSetup is connected and
 * SelAnagStatiOperativiQuery runs the SelAnagStatiOperativi query. Each row's type id, state id
 * and description are copied into a StatoOperativo and returned in stati. A connection failure, a
 * null result or an exception sets status 500 and returns null, and the manager is always
 * disconnected in finally once it has been created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using Microsoft.AspNetCore.Http.Features;
using WebService.Models.WebClient.GetAnagStatiOperativi;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;

namespace WebService.Controllers.WebClient
{
	/// <summary>
	/// Resolves to /api/web/GetAnagStatiOperativi, because the action template starts with '/'.
	/// </summary>
	[Route("/api/web/")] // API TALRILIX
    public class GetAnagStatiOperativiController : Controller
    {
		#region VARIABILI STATICHE
        private static NLogLogger _logger = new NLogLogger("WebGetAnagStatiOperativiControllerLogger");
		#endregion
		#region COSTRUTTORI
		public GetAnagStatiOperativiController()
		{
			string strRitorno = "GetAnagStatiOperativiController";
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
		public GetAnagStatiOperativiResp PostGetAnagStatiOperativi()
		{
			// WEB CLIENT: ricezione dati da interfaccia web per visualizzazione anagrafica stati operativi
			IEnumerable<SelAnagStatoOperativo> dbResult = null;
			// inizializzo il risultato restituito dal metodo
			GetAnagStatiOperativiResp jsonResp = new GetAnagStatiOperativiResp();
			// inizializzo oggetto DbManagerSetup per gestire connessioni al DB di Setup
			DbManagerSetup dbManSetup = null;
			string strLogging = "";
			try
			{
				strLogging = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
				_logger.Debug("PostGetAnagStatiOperativi" + strLogging);
				dbManSetup = new DbManagerSetup();
				// When Connect returns false no query runs, but dbManSetup is non-null, so
				// Disconnect is still called.
				if (dbManSetup.Connect())
				{
					dbResult = dbManSetup.SelAnagStatiOperativiQuery("SelAnagStatiOperativi");
					List<StatoOperativo> statiOperativiList = new List<StatoOperativo>();
					// Null signals a failed query. An empty sequence is a valid, empty catalogue
					// and is returned as an empty stati array with a warning.
					if (dbResult != null)
					{
						if (dbResult.Any())
						{
							foreach (SelAnagStatoOperativo riga in dbResult)
							{
								// Each row is logged at Trace level before it is mapped, so every
								// state sent to the client also appears in the trace log.
								strLogging = string.Format(" > STATO OPERATIVO: id_tipo_dispositivo_o_slave={0}, id_stato_operativo={1}, descrizione={2}", riga.id_tipo_dispositivo_o_slave, riga.id_stato_operativo, riga.descrizione);
								_logger.Trace("PostGetAnagStatiOperativi" + strLogging);
								StatoOperativo statoOperativo = new StatoOperativo();
								statoOperativo.id_tipo_dispositivo_o_slave = riga.id_tipo_dispositivo_o_slave;
								statoOperativo.id_stato_operativo = riga.id_stato_operativo;
								statoOperativo.descrizione = riga.descrizione;
								statiOperativiList.Add(statoOperativo);
							}
						}
						else
						{
							strLogging = string.Format(" > Nessuno STATO OPERATIVO trovato in anagrafica");
							_logger.Warn("PostGetAnagStatiOperativi" + strLogging);
						}
						// salvo i risultati
						jsonResp.stati = statiOperativiList.ToArray();
					}
					else
					{
						_logger.Error("PostGetAnagStatiOperativi > Errore in esecuzione query");
						HttpContext.Response.StatusCode = 500;
						jsonResp = null;
					}
				}
				else
				{
					_logger.Error("PostGetAnagStatiOperativi > Connessione a DB fallita");
					HttpContext.Response.StatusCode = 500;
					jsonResp = null;
				}
			}
			catch (Exception ex)
			{
				// Setting jsonResp to null here discards anything already built, so the client
				// never receives a partial list.
				_logger.Error("PostGetAnagStatiOperativi > ECCEZIONE: " + ex);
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
