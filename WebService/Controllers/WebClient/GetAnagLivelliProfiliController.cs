/*
 * Serves a POST endpoint that returns profile levels from the setup database, filtered by the
 * id_livello_profilo sent in the JSON body. The request is checked first: a missing body or an
 * unset id gives status 406 and a null response without opening any connection. Otherwise a
 * DbManagerSetup runs SelAnagLivelliProfili with that id as its input parameter, maps each row
 * into a LivelloProfilo and returns them in livelli. A connection failure, a query failure or an
 * exception gives status 500 and a null body, and the manager is disconnected in finally once it
 * has been created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using Microsoft.AspNetCore.Http.Features;
using WebService.Models.WebClient.GetAnagLivelliProfili;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;
using FenriRio.DataAccess;
using System.Data;

namespace WebService.Controllers.WebClient
{
	/// <summary>
	/// Because the action template is absolute, the resulting URL is
	/// /api/web/GetAnagLivelliProfili.
	/// </summary>
	[Route("/api/web/")] // API TALRILIX
    public class GetAnagLivelliProfiliController : Controller
    {
		#region VARIABILI STATICHE
        private static NLogLogger _logger = new NLogLogger("WebGetAnagLivelliProfiliControllerLogger");
		#endregion
		#region COSTRUTTORI
		public GetAnagLivelliProfiliController()
		{
			string strRitorno = "GetAnagLivelliProfiliController";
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
		public GetAnagLivelliProfiliResp PostGetAnagLivelliProfili([FromBody] GetAnagLivelliProfiliReq jsonReq)
		{
			// WEB CLIENT: ricezione dati da interfaccia web per visualizzazione anagrafica livelli profili
			IEnumerable<SelAnagLivelloProfilo> dbResult = null;
			// inizializzo il risultato restituito dal metodo
			GetAnagLivelliProfiliResp jsonResp = new GetAnagLivelliProfiliResp();
			// inizializzo oggetto DbManagerSetup per gestire connessioni al DB di Setup
			DbManagerSetup dbManSetup = null;
			string strLogging = "";
			try
			{
				strLogging = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
				_logger.Debug("PostGetAnagLivelliProfili" + strLogging);
				// id_livello_profilo is nullable, and HasValue rejects a body that omits it. The
				// null check on jsonReq comes first, so the member access cannot throw.
				if ((jsonReq == null) || !jsonReq.id_livello_profilo.HasValue)
				{
					// errore in Json ricevuto
					strLogging = string.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagLivelliProfiliReq), jsonReq));
					_logger.Error("PostGetAnagLivelliProfili" + strLogging);
					HttpContext.Response.StatusCode = 406;
					jsonResp = null;
				}
				else
				{
					strLogging = string.Format(" > JSON GetAnagLivelliProfiliReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagLivelliProfiliReq), jsonReq));
					_logger.Info("PostGetAnagLivelliProfili" + strLogging);
					// Created only after validation, so a rejected request leaves dbManSetup null
					// and the finally block skips Disconnect.
					dbManSetup = new DbManagerSetup();
					if (dbManSetup.Connect())
					{
						// For a body with id_livello_profilo 3, the query receives one input
						// parameter, param_id = 3.
						Parameter[] parameters = new Parameter[]
						{
							new Parameter("param_id", jsonReq.id_livello_profilo, ParameterDirection.Input)
						};
						dbResult = dbManSetup.SelAnagLivelliProfili("SelAnagLivelliProfili", parameters);
						List<LivelloProfilo> livelliList = new List<LivelloProfilo>();
						if (dbResult != null)
						{
							// No rows is logged only as a warning. livelli is still set to an
							// empty array and the status stays unchanged.
							if (dbResult.Any())
							{
								foreach (SelAnagLivelloProfilo riga in dbResult)
								{
									strLogging = string.Format(" > LIVELLO PROFILO: id={0}, descrizione={1}", riga.id, riga.descrizione);
									_logger.Trace("PostGetAnagLivelliProfili" + strLogging);
									LivelloProfilo livello = new LivelloProfilo();
									livello.id = riga.id;
									livello.descrizione = riga.descrizione;
									livelliList.Add(livello);
								}
							}
							else
							{
								strLogging = string.Format(" > Nessun LIVELLO PROFILO trovato in anagrafica");
								_logger.Warn("PostGetAnagLivelliProfili" + strLogging);
							}
							// salvo i risultati
							jsonResp.livelli = livelliList.ToArray();
						}
						else
						{
							// Reached when the select returns null, which is handled separately
							// from an empty result.
							_logger.Error("PostGetAnagLivelliProfili > Errore in esecuzione query");
							HttpContext.Response.StatusCode = 500;
							jsonResp = null;
						}
					}
					else
					{
						_logger.Error("PostGetAnagLivelliProfili > Connessione a DB fallita");
						HttpContext.Response.StatusCode = 500;
						jsonResp = null;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("PostGetAnagLivelliProfili > ECCEZIONE: " + ex);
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
