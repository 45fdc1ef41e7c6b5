/*
 * Handles a POST with no input that returns the SelAnagUnitaMisura rows from the database, each
 * copied into an UnitaMisura inside a GetAnagUnitaMisuraResp. The flow is connect, select, map,
 * disconnect. Every failure path sets status 500 and returns null, while an empty table returns an
 * empty unita array.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

using FenriRio.Core.Logging;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAnagUnitaMisura;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetAnagUnitaMisuraController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetAnagUnitaMisuraControllerLogger");

        /// <summary>
        /// ASP.NET Core builds a new controller for each request, so this trace line appears once
        /// per call; the catch keeps a logging failure from aborting construction.
        /// </summary>
        public GetAnagUnitaMisuraController()
        {
                string msg = nameof(GetAnagUnitaMisuraController);
                try
                {
                _logger.Trace(String.Format("{0} > Costruttore", msg));
                
                }
                catch (Exception e)
                {
                _logger.Error(String.Format("{0} > ECCEZIONE: {1}", msg, e));
                
                }
            }


            // POST /api/web/GetAnagUnitaMisura
        [HttpPost("/api/web/[controller]")]
        public GetAnagUnitaMisuraResp PostGetAnagUnitaMisura()
        {
           

            System.Collections.Generic.IEnumerable<SelAnagUnitaMisura> anagUnitaMisura = null;
            GetAnagUnitaMisuraResp resp = new GetAnagUnitaMisuraResp();
            DbManagerSetup dbManager = null;
            string strMsg = "";

            try
            {
                // If the connection feature is missing, the null-conditional yields null and
                // String.Format writes an empty address instead of throwing.
                strMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetAnagUnitaMisura) + strMsg);

                dbManager = new DbManagerSetup();
                // Connect signals failure by returning false rather than throwing; that case goes
                // to the 500 branch below, and the finally block still calls Disconnect.
                if (dbManager.Connect())
                {
                    anagUnitaMisura = dbManager.SelAnagUnitaMisuraQuery("SelAnagUnitaMisura");

                    System.Collections.Generic.List<UnitaMisura> unita = new System.Collections.Generic.List<UnitaMisura>();

                    if (anagUnitaMisura != null)
                    {
                        if (anagUnitaMisura.Any())
                        {
                            foreach (var ad in anagUnitaMisura)
                            {
                                // Written at Trace level once per row, so N rows produce N log
                                // lines.
                                strMsg = String.Format(" > UNITA' MISURA: id={0}, nome={1}, sigla={2}, numero_decimali={3}",
                                    ad.id, ad.nome, ad.sigla, ad.numero_decimali);
                                _logger.Trace(nameof(PostGetAnagUnitaMisura) + strMsg);

                                UnitaMisura um = new UnitaMisura();
                                um.id = ad.id;
                                um.nome = ad.nome;
                                um.sigla = ad.sigla;
                                um.numero_decimali = ad.numero_decimali;
                                
                                unita.Add(um);
                            }
                        }
                        else
                        {
                            strMsg = String.Format(" > Nessuna UNITA' DI MISURA trovata in anagrafica");
                            _logger.Warn(nameof(PostGetAnagUnitaMisura) + strMsg);
                        }
                        // Set in both the populated and the empty case. For example, four rows
                        // give an array of length four in the order the query enumerated them.
                        resp.unita = unita.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetAnagUnitaMisura) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetAnagUnitaMisura) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    // A null return together with the explicit 500 is the error signal this action
                    // uses on every failure path.
                    resp = null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(nameof(PostGetAnagUnitaMisura) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                resp = null;
            }
            finally
            {
                if (dbManager != null)
                {
                    dbManager.Disconnect();
                }
            }

            return resp;
        }
    }
}
