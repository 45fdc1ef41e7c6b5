/*
 * Serves a POST endpoint that lists every device or slave subtype (id_tipo, id_sottotipo,
 * descrizione) from the setup database, and it takes no request body. The action connects a
 * DbManagerSetup, calls SelAnagSottotipiDispositiviOSlave with only the query name, maps each row
 * to a SottotipoDispSlave and returns them in sottotipi. A failure to connect, a null query result
 * or an exception gives status 500 and a null body, and the finally block disconnects any manager
 * it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using Microsoft.AspNetCore.Http.Features;
using WebService.Models.WebClient.GetAnagSottotipiDispositiviOSlave;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;

namespace WebService.Controllers.WebClient
{
	/// <summary>
	/// The endpoint path is /api/web/GetAnagSottotipiDispositiviOSlave, because the absolute action
	/// template replaces this prefix.
	/// </summary>
	[Route("/api/web/")] // API TALRILIX
    public class GetAnagSottotipiDispositiviOSlaveController : Controller
    {
		#region VARIABILI STATICHE
        private static NLogLogger _logger = new NLogLogger("WebGetAnagSottotipiDispositiviOSlaveControllerLogger");
		#endregion
		#region COSTRUTTORI
		public GetAnagSottotipiDispositiviOSlaveController()
		{
			string strRitorno = "GetAnagSottotipiDispositiviOSlaveController";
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
		public GetAnagSottotipiDispositiviOSlaveResp PostGetAnagSottotipiDispositiviOSlave()
		{
			// WEB CLIENT: ricezione dati da interfaccia web per visualizzazione anagrafica sottotipi dispositivi/slave
			IEnumerable<SelAnagSottotipoDispSlave> dbResult = null;
			// inizializzo il risultato restituito dal metodo
			GetAnagSottotipiDispositiviOSlaveResp jsonResp = new GetAnagSottotipiDispositiviOSlaveResp();
			// inizializzo oggetto DbManagerSetup per gestire connessioni al DB di Setup
			DbManagerSetup dbManSetup = null;
			string strLogging = "";
			try
			{
				// The ?. operator yields null when the connection feature is absent, and
				// string.Format then writes an empty address instead of throwing.
				strLogging = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
				_logger.Debug("PostGetAnagSottotipiDispositiviOSlave" + strLogging);
				dbManSetup = new DbManagerSetup();
				if (dbManSetup.Connect())
				{
					// The query name passed here, SelAnagSottotipiDispSlave, differs from the
					// method name, and no parameter array is passed.
					dbResult = dbManSetup.SelAnagSottotipiDispositiviOSlave("SelAnagSottotipiDispSlave");
					List<SottotipoDispSlave> sottotipiList = new List<SottotipoDispSlave>();
					if (dbResult != null)
					{
						// An empty result only logs a warning. sottotipi is still set to an empty
						// array and the call succeeds.
						if (dbResult.Any())
						{
							// Each row becomes a new SottotipoDispSlave, so the response keeps the
							// order in which the query returns the rows.
							foreach (SelAnagSottotipoDispSlave riga in dbResult)
							{
								strLogging = string.Format(" > SOTTOTIPO DISPOSITIVO/SLAVE: id_tipo={0}, id_sottotipo={1}, descrizione={2}", riga.id_tipo, riga.id_sottotipo, riga.descrizione);
								_logger.Trace("PostGetAnagSottotipiDispositiviOSlave" + strLogging);
								SottotipoDispSlave sottotipo = new SottotipoDispSlave();
								sottotipo.id_tipo = riga.id_tipo;
								sottotipo.id_sottotipo = riga.id_sottotipo;
								sottotipo.descrizione = riga.descrizione;
								sottotipiList.Add(sottotipo);
							}
						}
						else
						{
							strLogging = string.Format(" > Nessun SOTTOTIPO DISPOSITIVO/SLAVE trovato in anagrafica");
							_logger.Warn("PostGetAnagSottotipiDispositiviOSlave" + strLogging);
						}
						// salvo i risultati
						jsonResp.sottotipi = sottotipiList.ToArray();
					}
					else
					{
						_logger.Error("PostGetAnagSottotipiDispositiviOSlave > Errore in esecuzione query");
						HttpContext.Response.StatusCode = 500;
						jsonResp = null;
					}
				}
				else
				{
					_logger.Error("PostGetAnagSottotipiDispositiviOSlave > Connessione a DB fallita");
					HttpContext.Response.StatusCode = 500;
					jsonResp = null;
				}
			}
			catch (Exception ex)
			{
				// Exceptions from connecting, querying or enumerating the rows all end here with
				// 500, and any partial list is discarded.
				_logger.Error("PostGetAnagSottotipiDispositiviOSlave > ECCEZIONE: " + ex);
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
