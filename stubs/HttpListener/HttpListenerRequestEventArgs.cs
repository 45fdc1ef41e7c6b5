// Stand-in for NETStandard.HttpListener's request/response types (package not served):
// only the members DALVERIA's HttpCommunication/TalrilixHttpCommunication call, handing on to .NET's HttpListenerContext.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace System.Net.Http
{
	public sealed class HttpListenerRequestEventArgs : EventArgs
	{
		public HttpListenerRequest Request { get; private set; }
		public HttpListenerResponse Response { get; private set; }

		internal HttpListenerRequestEventArgs(System.Net.HttpListenerContext context)
		{
			Request = new HttpListenerRequest(context.Request);
			Response = new HttpListenerResponse(context.Response);
		}
	}

	public sealed class HttpListenerRequest
	{
		private readonly System.Net.HttpListenerRequest _request;

		public Dictionary<string, string> Headers { get; private set; }

		internal HttpListenerRequest(System.Net.HttpListenerRequest request)
		{
			_request = request;
			Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string name in request.Headers.AllKeys)
				Headers[name] = request.Headers[name];
		}

		public string HttpMethod => _request.HttpMethod;
		public Uri Url => _request.Url;
		public IPEndPoint RemoteEndpoint => _request.RemoteEndPoint;
		public Stream InputStream => _request.InputStream;
	}

	public sealed class HttpListenerResponse
	{
		private readonly System.Net.HttpListenerResponse _response;

		internal HttpListenerResponse(System.Net.HttpListenerResponse response)
		{
			_response = response;
		}

		public WebHeaderCollection Headers => _response.Headers;

		public int StatusCode
		{
			get { return _response.StatusCode; }
			set { _response.StatusCode = value; }
		}

		public async Task WriteContentAsync(string content)
		{
			byte[] data = Encoding.UTF8.GetBytes(content);
			_response.ContentLength64 = data.Length;
			await _response.OutputStream.WriteAsync(data, 0, data.Length);
		}

		public void NotFound()
		{
			_response.StatusCode = 404;
		}

		public void InternalServerError()
		{
			_response.StatusCode = 500;
		}

		public void Close()
		{
			_response.Close();
		}
	}
}
