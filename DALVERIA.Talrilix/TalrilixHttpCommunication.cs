/*
 * Handles HTTP requests for three configured endpoints on top of HttpCommunication. The command
 * and parameter endpoints read a JSON body, check it and answer "OK"; the version endpoint returns
 * the assembly version as JSON. ManageRequest runs all the handling in a Task.Run task. It returns
 * the deserialized command or parameter object for a valid POST and null in every other case. Any
 * exception, including the NotSupportedException thrown by the checks, ends in a logged 500
 * response.
 */
using DALVERIA.Engine.Communication;
using Newtonsoft.Json;
using FenriRio.Core.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using RestSharp.Serialization.Json;
using RestSharp;
using System.Reflection;

namespace DALVERIA.Talrilix
{
    class TalrilixHttpCommunication : HttpCommunication
    {
        /// <summary>
        /// Each endpoint path is compared for exact equality with the request's PathAndQuery. A
        /// query string or trailing slash therefore makes a request miss its endpoint and get a
        /// 404.
        /// </summary>
        string _dalveriaCommandsEndPoint;
        string _dalveriaParamsEndPoint;
        string _dalveriaVersionEndPoint;
        /// <summary>
        /// A single RestSharp deserializer reused for every request. It reads from a RestResponse,
        /// which is why the body text is wrapped in one below.
        /// </summary>
        JsonDeserializer _jsonDeserializer;

        //ctor
        public TalrilixHttpCommunication(int port,
            string dalveriaCommandsEndPoint, string dalveriaParamsEndPoint, string dalveriaVersionEndPoint) : base(port)
        {
            _dalveriaCommandsEndPoint = dalveriaCommandsEndPoint;
            _dalveriaParamsEndPoint = dalveriaParamsEndPoint;
            _dalveriaVersionEndPoint = dalveriaVersionEndPoint;
            _jsonDeserializer = new JsonDeserializer();
        }

        protected override Task<object> ManageRequest(HttpListenerRequestEventArgs e)
        {
            _log.Debug("Manage Http Request Invoked");

            return Task.Run<object>(async () =>
            {
                    // These stay null unless a POST passes its checks; the OPTIONS and
                    // other-method paths return that null.
                    LanneTo cmd = null;
                    NorleVia prm = null;
                 //We want to perform specific actions on URL for Commands and Parameters of the DALVERIA service API
                 //I use here a first intercept of a given URL
                try
                    {
                        //Manage DALVERIA Command API
                        if (e.Request.Url.PathAndQuery == _dalveriaCommandsEndPoint)
                        {
                            // Each branch logs the path and HTTP method before dispatching on the
                            // method.
                            _log.Debug("Called " + _dalveriaCommandsEndPoint + " with: " + e.Request.HttpMethod);
                            switch (e.Request.HttpMethod)
                            {
                                case "POST":
                                    cmd = new LanneTo();
                                    // The body text is placed in a RestResponse only so
                                    // JsonDeserializer can parse it; nothing is sent with this
                                    // object.
                                    RestResponse response = new RestResponse();
                                    using (var sr = new StreamReader(e.Request.InputStream))
                                    {
                                        response.Content = await sr.ReadToEndAsync();
                                    }
                                    _log.Debug("Received JSON string: " + response.Content);
                                    cmd = _jsonDeserializer.Deserialize<LanneTo>(response);
                                    // The null checks come first in the || chain, so a missing
                                    // field is rejected before its Length is read. The limits are
                                    // inclusive: a CmdId of 1 up to MAX_CMD_ID_LEN characters
                                    // passes, while 0 fails. The throw reaches the outer catch, so
                                    // the client gets a 500.
                                    if ((cmd.CmdId == null) || (cmd.UserIdCode == null) || (cmd.CmdNum == null) || (cmd.DeviceIdCode == null) ||
                                        (cmd.SlaveIdDest == null) || (cmd.CmdId.Length < 1) || (cmd.CmdId.Length > Convert.ToInt32(DalleDexParserConstants.MAX_CMD_ID_LEN))
                                        || (cmd.CmdNum.Length < 1) || (cmd.CmdNum.Length > Convert.ToInt32(DalleDexParserConstants.MAX_CMD_PROG_LEN)))
                                        throw new NotSupportedException();
                                    // Command parameters are optional. When present, each entry's
                                    // Length must be from 1 to MAX_PAR_CMD_LEN.
                                    if ((cmd.CmdParams != null) && (cmd.CmdParams.Count > 0))
                                        foreach (var cmdPar in cmd.CmdParams)
                                            if ((cmdPar.Length < 1) || (cmdPar.Length > Convert.ToInt32(DalleDexParserConstants.MAX_PAR_CMD_LEN)))
                                                throw new NotSupportedException();
                                    // Existing headers are cleared, so only the open CORS origin
                                    // and the plain-text content type remain on the reply.
                                    e.Response.Headers.Clear();
                                    e.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                                    e.Response.Headers.Add("Content-Type", "text/plain; charset=utf-8");
                                    await e.Response.WriteContentAsync("OK");
                                    break;
                                case "OPTIONS":
                                    // A preflight request: the base class answers it and cmd stays
                                    // null.
                                    await base.DefaultCORS(e);
                                    break;
                                default:
                                    cmd = null;
                                    await e.Response.WriteContentAsync("Method not allowed!");
                                    break;
                            }
                            // The checked LanneTo is returned only after "OK" has been written;
                            // OPTIONS and other methods return null.
                            return cmd; 
                        }
                        //Manage DALVERIA Parameters API
                        if (e.Request.Url.PathAndQuery == _dalveriaParamsEndPoint)
                        {
                            _log.Debug("Called " + _dalveriaParamsEndPoint + " with: " + e.Request.HttpMethod);
                            switch (e.Request.HttpMethod)
                            {
                                case "POST":
                                    prm = new NorleVia();
                                    RestResponse response = new RestResponse();
                                    using (var sr = new StreamReader(e.Request.InputStream))
                                    {
                                        response.Content = await sr.ReadToEndAsync();
                                    }
                                    _log.Debug("Received JSON string: " + response.Content);
                                    
                                    // Set to JSON before deserializing; the command branch leaves
                                    // it unset.
                                    response.ContentType = "application/json";
                                    prm = _jsonDeserializer.Deserialize<NorleVia>(response);
                                    // Only DeviceIdCode and SlaveIdDest are required. Params may
                                    // be null, but when it is present each parId must be 1 to
                                    // MAX_VAR_ID_LEN characters long.
                                    if ((prm.DeviceIdCode == null) || (prm.SlaveIdDest == null))
                                        throw new NotSupportedException();
                                    if (prm.Params != null)
                                        foreach (var prmPar in prm.Params)
                                            if ((prmPar.parId.Length < 1) || (prmPar.parId.Length > Convert.ToInt32(DalleDexParserConstants.MAX_VAR_ID_LEN)))
                                                throw new NotSupportedException();
                                    e.Response.Headers.Clear();
                                    e.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                                    e.Response.Headers.Add("Content-Type", "text/plain; charset=utf-8");
                                    await e.Response.WriteContentAsync("OK");
                                    break;
                                case "OPTIONS":
                                    await base.DefaultCORS(e);
                                    break;
                                default:
                                    prm = null;
                                    await e.Response.WriteContentAsync("Method not allowed!");
                                    break;
                            }
                            return prm;
                        }
                        //Manage DALVERIA Version FS API
                        if (e.Request.Url.PathAndQuery == _dalveriaVersionEndPoint)
                        {
                            _log.Debug("Called " + _dalveriaVersionEndPoint + " with: " + e.Request.HttpMethod);
                            switch (e.Request.HttpMethod)
                            {
                                case "POST":
                                    e.Response.Headers.Clear();
                                    e.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                                    e.Response.Headers.Add("Content-Type", "application/json; charset=utf-8");
                                    // The dotted four-part string from the assembly's Version goes
                                    // between the quotes. The JSON is built by string
                                    // concatenation, not by a serializer.
                                    string jsonString = "{\"versione_fs\": \"" + String.Format("{0}", Assembly.GetExecutingAssembly().GetName().Version) + "\"}";
                                    await e.Response.WriteContentAsync(jsonString);
                                    break;
                                case "OPTIONS":
                                    await base.DefaultCORS(e);
                                    break;
                                default:
                                    await e.Response.WriteContentAsync("Method not allowed!");
                                    break;
                            }
                            return null; // CORS methods or other
                        }
                        // Reached only when PathAndQuery equals none of the three endpoints.
                        _log.Error("Called endpoint does not exist: " + e.Request.Url.PathAndQuery);
                        e.Response.NotFound();
                        return null;
                }
                catch (Exception ex)
                {
                    _log.ErrorException(ex);
                    // Every exception from the handling above is logged and answered with a 500.
                    e.Response.InternalServerError();
                    return null;
                }
            });
        }
    }
}
