/*
 * Serves a POST endpoint that returns the setup-parameter definitions for one device or slave
 * type, named by id_tipo_dispositivo_o_slave in the JSON body. The body is validated first, giving
 * 406 and a null response when it or the id is missing. The action then opens a DbManagerSetup,
 * runs SelAnagParametriSetup with that id as its only input parameter, and copies the columns of
 * each row into a ParametroSetup returned in parametri. Connection or query failures and
 * exceptions set status 500 with a null body, and any manager that was created is disconnected in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using Microsoft.AspNetCore.Http.Features;
using WebService.Models.WebClient.GetAnagParametriSetup;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;
using FenriRio.DataAccess;
using System.Data;

namespace WebService.Controllers.WebClient
{
	/// <summary>
	/// The endpoint resolves to /api/web/GetAnagParametriSetup because the action template is
	/// absolute.
	/// </summary>
	[Route("/api/web/")] // API TALRILIX
    public class GetAnagParametriSetupController : Controller
    {
		#region VARIABILI STATICHE
        private static NLogLogger _logger = new NLogLogger("WebGetAnagParametriSetupControllerLogger");
		#endregion
		#region COSTRUTTORI
		public GetAnagParametriSetupController()
		{
			string strRitorno = "GetAnagParametriSetupController";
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
		public GetAnagParametriSetupResp PostGetAnagParametriSetup([FromBody] GetAnagParametriSetupReq jsonReq)
		{
			// WEB CLIENT: ricezione dati da interfaccia web per visualizzazione anagrafica parametri setup
			IEnumerable<SelAnagParametroSetup> dbResult = null;
			// inizializzo il risultato restituito dal metodo
			GetAnagParametriSetupResp jsonResp = new GetAnagParametriSetupResp();
			// inizializzo oggetto DbManagerSetup per gestire connessioni al DB di Setup
			DbManagerSetup dbManSetup = null;
			string strLogging = "";
			try
			{
				strLogging = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
				_logger.Debug("PostGetAnagParametriSetup" + strLogging);
				// The null check on the body comes before the member access. The id is compared
				// with null, so an absent value is rejected with 406 before any database work.
				if ((jsonReq == null) || (jsonReq.id_tipo_dispositivo_o_slave == null))
				{
					// errore in Json ricevuto
					strLogging = string.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagParametriSetupReq), jsonReq));
					_logger.Error("PostGetAnagParametriSetup" + strLogging);
					HttpContext.Response.StatusCode = 406;
					jsonResp = null;
				}
				else
				{
					strLogging = string.Format(" > JSON GetAnagParametriSetupReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagParametriSetupReq), jsonReq));
					_logger.Info("PostGetAnagParametriSetup" + strLogging);
					dbManSetup = new DbManagerSetup();
					if (dbManSetup.Connect())
					{
						// The parameter carries the requested id unchanged: for
						// id_tipo_dispositivo_o_slave 5, the procedure gets
						// param_id_tipo_dispositivo_o_slave = 5.
						Parameter[] parameters = new Parameter[]
						{
							new Parameter("param_id_tipo_dispositivo_o_slave", jsonReq.id_tipo_dispositivo_o_slave, ParameterDirection.Input)
						};
						dbResult = dbManSetup.SelAnagParametriSetup("SelAnagParametriSetup", parameters);
						List<ParametroSetup> parametriList = new List<ParametroSetup>();
						if (dbResult != null)
						{
							if (dbResult.Any())
							{
								foreach (SelAnagParametroSetup riga in dbResult)
								{
									// Writes one Trace line per row with fourteen fields, so a
									// large result set produces just as many log lines when
									// tracing is enabled.
									strLogging = string.Format(" > PARAMETRO SETUP: id_tipo_dispositivo_o_slave={0}, id_parametro_setup={1}, descrizione={2}, help={3}, unita_misura={4}, id_rappresentazione={5}, fattore_divisione={6}, numero_decimali={7}, livello_profilo={8}, ordine_visualizzazione={9}, val_min={10}, val_max={11}, campi_bitmask={12}, id_categoria={13}",
										riga.id_tipo_dispositivo_o_slave,
										riga.id_parametro_setup,
										riga.descrizione,
										riga.help,
										riga.unita_misura,
										riga.id_rappresentazione,
										riga.fattore_divisione,
										riga.numero_decimali,
										riga.livello_profilo,
										riga.ordine_visualizzazione,
										riga.val_min,
										riga.val_max,
										riga.campi_bitmask,
										riga.id_categoria);
									_logger.Trace("PostGetAnagParametriSetup" + strLogging);
									// Fields are copied one by one with no conversion, so values
									// such as fattore_divisione, numero_decimali, val_min and
									// val_max reach the client exactly as the query returned them.
									// A column added to the row type must also be copied here to
									// appear in the response.
									ParametroSetup parametro = new ParametroSetup();
									parametro.id_tipo_dispositivo_o_slave = riga.id_tipo_dispositivo_o_slave;
									parametro.id_parametro_setup = riga.id_parametro_setup;
									parametro.descrizione = riga.descrizione;
									parametro.help = riga.help;
									parametro.unita_misura = riga.unita_misura;
									parametro.id_rappresentazione = riga.id_rappresentazione;
									parametro.fattore_divisione = riga.fattore_divisione;
									parametro.numero_decimali = riga.numero_decimali;
									parametro.livello_profilo = riga.livello_profilo;
									parametro.ordine_visualizzazione = riga.ordine_visualizzazione;
									parametro.val_min = riga.val_min;
									parametro.val_max = riga.val_max;
									parametro.nascondi_min_max = riga.nascondi_min_max;
									parametro.campi_bitmask = riga.campi_bitmask;
									parametro.id_categoria = riga.id_categoria;
									parametriList.Add(parametro);
								}
							}
							else
							{
								// Unlike the other catalogue endpoints, this empty-result warning
								// includes the requested type id. The response still carries an
								// empty parametri array.
								strLogging = string.Format(" > Nessun PARAMETRO SETUP trovato (tipo dispositivo/slave:{0})", jsonReq.id_tipo_dispositivo_o_slave);
								_logger.Warn("PostGetAnagParametriSetup" + strLogging);
							}
							// salvo i risultati
							jsonResp.parametri = parametriList.ToArray();
						}
						else
						{
							// A null result means the query failed, and it is reported as 500
							// rather than as an empty list.
							_logger.Error("PostGetAnagParametriSetup > Errore in esecuzione query");
							HttpContext.Response.StatusCode = 500;
							jsonResp = null;
						}
					}
					else
					{
						_logger.Error("PostGetAnagParametriSetup > Connessione a DB fallita");
						HttpContext.Response.StatusCode = 500;
						jsonResp = null;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("PostGetAnagParametriSetup > ECCEZIONE: " + ex);
				HttpContext.Response.StatusCode = 500;
				jsonResp = null;
			}
			finally
			{
				// disconnetto sempre il DbManager
				if (dbManSetup != null)
				{
					// The finally block runs on every path, including the 406 case, but only acts
					// when the manager was created.
					dbManSetup.Disconnect();
				}
			}
			return jsonResp;
		}
		#endregion
	}
}
