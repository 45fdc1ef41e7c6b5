/*
 * Answers a POST request with the SelAssocCategoriaUnitaMisura rows, each reduced to an
 * id_categoria and id_unita_misura pair in a CategoriaUnitaMisura, and wrapped in a
 * GetAssocCategorieUnitaMisuraResp. The action connects through DbManagerSetup, runs the select,
 * copies the pairs, and disconnects in finally. Failures return 500 with a null body. No rows
 * returns an empty assoc array.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

using FenriRio.Core.Logging;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAssocCategorieUnitaMisura;
using WebService.Models.WebClient.AssocCategorieUnitaMisura;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Overridden by the action's absolute template, which with [controller] gives
    /// /api/web/GetAssocCategorieUnitaMisura.
    /// </summary>
    [Route("/api/web/")]
    public class GetAssocCategorieUnitaMisuraController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetAssocCategorieUnitaMisuraControllerLogger");

        public GetAssocCategorieUnitaMisuraController()
        {
                string msg = nameof(GetAssocCategorieUnitaMisuraController);
                try
                {
                _logger.Trace(String.Format("{0} > Costruttore", msg));
                
                }
                catch (Exception e)
                {
                _logger.Error(String.Format("{0} > ECCEZIONE: {1}", msg, e));
                
                }
            }


            // POST /api/web/GetAssocCategorieUnitaMisura
        [HttpPost("/api/web/[controller]")]
        public GetAssocCategorieUnitaMisuraResp PostGetAssocCategorieUnitaMisura()
        {
            

            System.Collections.Generic.IEnumerable<SelAssocCategoriaUnitaMisura> assocCUnitaMisura = null;
            GetAssocCategorieUnitaMisuraResp resp = new GetAssocCategorieUnitaMisuraResp();
            DbManagerSetup dbManager = null;
            string strMsg = "";

            try
            {
                // Logged before any database work, so the request is recorded even if the
                // connection then fails.
                strMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetAssocCategorieUnitaMisura) + strMsg);

                dbManager = new DbManagerSetup();
                if (dbManager.Connect())
                {
                    // Must follow a successful Connect, because it runs on that connection; the
                    // string argument is passed through as written.
                    assocCUnitaMisura = dbManager.SelAssocCategorieUnitaMisuraQuery("SelAssocCategorieUnitaMisura");

                    System.Collections.Generic.List<CategoriaUnitaMisura> assocC = new System.Collections.Generic.List<CategoriaUnitaMisura>();

                    // Null leads to the 500 branch, while an empty sequence only logs a warning
                    // and still returns an empty assoc array.
                    if (assocCUnitaMisura != null)
                    {
                        if (assocCUnitaMisura.Any())
                        {
                            foreach (var ad in assocCUnitaMisura)
                            {
                                strMsg = String.Format(" > CATEGORIE-UNITA' DI MISURA: id_categoria={0}, id_unita_misura={1}",
                                    ad.id_categoria, ad.id_unita_misura);
                                _logger.Trace(nameof(PostGetAssocCategorieUnitaMisura) + strMsg);

                                // Only the two id fields are copied. For example, the rows (1,3)
                                // and (1,4) give two entries sharing id_categoria 1, with no
                                // grouping or de-duplication.
                                CategoriaUnitaMisura cum = new CategoriaUnitaMisura();
                                cum.id_categoria = ad.id_categoria;
                                cum.id_unita_misura = ad.id_unita_misura;

                                assocC.Add(cum);
                            }
                        }
                        else
                        {
                            strMsg = String.Format(" > Nessuna CATEGORIA-UNITA' MISURA trovata in anagrafica");
                            _logger.Warn(nameof(PostGetAssocCategorieUnitaMisura) + strMsg);
                        }
                        // Assigned on both the populated and the empty path, so assoc is non-null
                        // whenever resp is returned.
                        resp.assoc = assocC.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetAssocCategorieUnitaMisura) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetAssocCategorieUnitaMisura) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    resp = null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(nameof(PostGetAssocCategorieUnitaMisura) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                // Any pairs collected before the exception are discarded, because resp is replaced
                // by null.
                resp = null;
            }
            finally
            {
                // Runs on success, on a false Connect and on an exception, closing the connection
                // whenever the manager was constructed.
                if (dbManager != null)
                {
                    dbManager.Disconnect();
                }
            }

            return resp;
        }
    }
}
