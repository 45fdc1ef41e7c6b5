/*
 * Listens for HTTP on the given port on every local address and passes each request to the
 * subclass's ManageRequest. Any non-null result is queued together with the caller's endpoint, and
 * Receive drains that queue. Start runs the listener on a long-running task that polls the
 * cancellation token every 10 ms. Stop only cancels the token; the task then closes the listener.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using FenriRio.Core.Logging;
using DALVERIA.Engine.Wrappers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net;
using HttpListener = System.Net.Http.HttpListener;

namespace DALVERIA.Engine.Communication;

	/// <summary>
	/// Rappresenta un metodo di comunicazione basato sul protocollo HTTP
	/// </summary>
	public abstract class HttpCommunication : CommunicationBase
	{
        private HttpListener _listener;
		private CancellationTokenSource _cTokenSource;
		private ConcurrentQueue<InputData> _buffer;


		/// <summary>
		/// Usa il composite pattern per delegare l'implementazione custom alla libreria esterna
		/// </summary>
		protected abstract Task<object> ManageRequest(HttpListenerRequestEventArgs context);


		protected HttpCommunication(int port)
		{
			_listener = new HttpListener(IPAddress.Any, port);

			// Runs for every incoming request; the response is closed in finally even when
			// ManageRequest throws or returns null.
			_listener.Request += async(sender, context) =>
			{
				try
				{
					object result = await ManageRequest(context);
					// A null result means the request produced no input, so nothing is queued.
					if (result != null)
					{
						var connection = new HttpConnection(context.Request.RemoteEndpoint);
						var item = new InputData(connection, result);
						_buffer.Enqueue(item);
					}
				}
				catch (Exception ex)
				{
					_log.Error("HttpCommunication: request error " + ex.Message);
				}
				finally
				{
					context.Response.Close();
				}
			};

			// The handler uses _buffer, but requests only arrive after Start, so creating the
			// queue after registering the handler is in time.
			_cTokenSource = new CancellationTokenSource();
			_buffer = new ConcurrentQueue<InputData>();
		}


		protected async Task DefaultCORS(HttpListenerRequestEventArgs context)
		{
			// Only preflight OPTIONS requests are answered (204 with CORS headers); other methods
			// pass through untouched.
			if (context.Request.HttpMethod == "OPTIONS")
			{
				context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
				context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET");

				// Echoes the headers the browser asked for, otherwise allows any header.
				if (context.Request.Headers.ContainsKey("Access-Control-Request-Headers"))
					context.Response.Headers.Add("Access-Control-Allow-Headers", context.Request.Headers["Access-Control-Request-Headers"]);
				else
					context.Response.Headers.Add("Access-Control-Allow-Headers", "*");

                context.Response.StatusCode = 204;    // no content
                await context.Response.WriteContentAsync(string.Empty);
			}
		}


		#region abstract methods overriding

		public override void Start()
		{
			Task listenerTask = new Task(() =>
			{
				_listener.Start();

				_log.Info("--------------------------------------------------");
				_log.Info("HttpCommunication: Listener started");

				// aspetta finchè qualcuno non chiama la Cancel del token
				while (!_cTokenSource.IsCancellationRequested)
                {
					Thread.Sleep(10);
                }

                _log.Info("HttpCommunication: Listener shutting down");

				// The listener is closed here, on the listener task, not in Stop.
				if (_listener.IsListening)
					_listener.Close();
			}, _cTokenSource.Token, TaskCreationOptions.LongRunning);

			listenerTask.Start();
		}


		public override void Stop()
		{
			_cTokenSource.Cancel();
		}


		public override IEnumerable<InputData> Receive()
		{
			_log.Trace("HttpCommunication: Receive");

			InputData rcvd;
			// Yields only what is queued when enumerated; an empty queue ends the sequence at
			// once.
			while (_buffer.TryDequeue(out rcvd))
			{
				yield return rcvd;
			}
        }

        #endregion
    }
