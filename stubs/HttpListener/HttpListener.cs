// Stand-in for NETStandard.HttpListener's System.Net.Http.HttpListener (package not served):
// only the members DALVERIA's HttpCommunication/TalrilixHttpCommunication call, handing on to .NET's System.Net.HttpListener.
using System;
using System.Threading.Tasks;

namespace System.Net.Http
{
	public sealed class HttpListener
	{
		private readonly System.Net.HttpListener _listener;

		public event EventHandler<HttpListenerRequestEventArgs> Request;

		public HttpListener(IPAddress address, int port)
		{
			string host = address.Equals(IPAddress.Any) ? "+" : address.ToString();
			_listener = new System.Net.HttpListener();
			_listener.Prefixes.Add(string.Format("http://{0}:{1}/", host, port));
		}

		public bool IsListening => _listener.IsListening;

		public void Start()
		{
			_listener.Start();
			Task.Run(async () =>
			{
				while (_listener.IsListening)
				{
					System.Net.HttpListenerContext context;
					try
					{
						context = await _listener.GetContextAsync();
					}
					catch (Exception) when (!_listener.IsListening)
					{
						break;
					}
					// .NET's listener has already answered (and closed) a request it refuses itself, e.g. 411 to a POST without Content-Length
					if (context.Response.StatusCode != 200)
						continue;
					Request?.Invoke(this, new HttpListenerRequestEventArgs(context));
				}
			});
		}

		public void Close()
		{
			_listener.Close();
		}
	}
}
