using System;
using System.Net.Sockets;

namespace DALVERIA.Engine.Wrappers;

    /// <summary>
    /// Wrapper for Tcp connections
    /// </summary>
    public sealed class TcpConnection : ConnectionWrapper
	{
		/// <summary>
		/// Gets the tcp client associated to this connection, in order to manage
		/// its I/O streams
		/// </summary>
		public TcpClient TcpClient { get; private set; }


		/// <summary>
		/// The client must be non-null because every member dereferences it.
		/// </summary>
		internal TcpConnection(TcpClient client)
		{
			TcpClient = client;
		}


		/// <summary>
		/// A client that is already disconnected is left as it is, not closed here.
		/// </summary>
		public override void OnRemoveFromMap()
		{
			if (TcpClient.Connected)
				TcpClient.Close();
        }


		public override bool Equals(object obj)
		{
			if (obj is TcpConnection cli)
			{
				// Equality follows the wrapped TcpClient, not the remote endpoint.
				return cli.TcpClient.Equals(TcpClient);
			}

			return false;
		}


		public override int GetHashCode()
		{
			return TcpClient.GetHashCode();
		}


		public override string ToString()
		{
			return string.Format("TcpConnection to {0}", TcpClient.Client.RemoteEndPoint);
		}
	}
