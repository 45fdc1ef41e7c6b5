/*
 * Accepts TCP connections on a port and turns each chunk of bytes read from a client into an
 * InputData, queued until the engine polls for it. Start opens the listener and runs an accept
 * loop on the thread pool, and each accepted client gets its own read loop. Both loops share one
 * cancellation token, which Stop cancels. Receive empties the queue without blocking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FenriRio.Core.Logging;
using DALVERIA.Engine.Wrappers;

namespace DALVERIA.Engine.Communication;

	/// <summary>
	/// Rappresenta un metodo di comunicazione basato su socket TCP: accetta le connessioni dei
	/// dispositivi e ritorna i byte ricevuti da ciascuno
	/// </summary>
	public sealed class TcpCommunication : CommunicationBase
	{
		/// <summary>
		/// Bytes per read, so one device message may arrive split over several InputData items.
		/// </summary>
		private const int READ_BUFFER_SIZE = 4096;

		private int _port;
		private TcpListener _listener;
		private CancellationTokenSource _cTokenSource;
		private ConcurrentQueue<InputData> _buffer;


		public TcpCommunication(int port)
		{
			_port = port;
			_cTokenSource = new CancellationTokenSource();
			_buffer = new ConcurrentQueue<InputData>();
		}


		private async Task AcceptClients()
		{
			try
			{
				while (!_cTokenSource.IsCancellationRequested)
				{
					TcpClient client = await _listener.AcceptTcpClientAsync(_cTokenSource.Token);
					// Not awaited, so a slow client never holds up accepting the next one.
					_ = Task.Run(() => ReadClient(client));
				}
			}
			catch (Exception ex)
			{
				// Stop makes the pending accept throw, and that case is not reported as fatal.
				if (!_cTokenSource.IsCancellationRequested)
				{
					_log.Error("TcpCommunication: listener error " + ex.Message);
					FatalException = ex;
				}
			}
		}


		private async Task ReadClient(TcpClient client)
		{
			var connection = new TcpConnection(client);
			string name = connection.ToString();
			_log.Info("TcpCommunication: {0} connected", name);

			try
			{
				NetworkStream stream = client.GetStream();
				byte[] readBuffer = new byte[READ_BUFFER_SIZE];
				int read;
				while ((read = await stream.ReadAsync(readBuffer, 0, readBuffer.Length, _cTokenSource.Token)) > 0)
				{
					// The read buffer is reused by the next read, so each chunk is copied out: 10
					// bytes read give a 10-byte array.
					byte[] data = new byte[read];
					Array.Copy(readBuffer, data, read);
					_buffer.Enqueue(new InputData(connection, data));
				}
			}
			catch (Exception ex)
			{
				if (!_cTokenSource.IsCancellationRequested)
					_log.Warn("TcpCommunication: {0} read error {1}", name, ex.Message);
			}

			_log.Info("TcpCommunication: {0} disconnected", name);
			// Runs after a normal close, an error or a cancel, so device ids no longer map to this
			// closed client.
			ConnectionsMap.Instance.RemoveConnection(connection);
			client.Close();
		}


		#region abstract methods overriding

		public override void Start()
		{
			_listener = new TcpListener(IPAddress.Any, _port);
			_listener.Start();

			_log.Info("--------------------------------------------------");
			_log.Info("TcpCommunication: Listener started on port {0}", _port);

			Task.Run(AcceptClients);
		}


		public override void Stop()
		{
			_cTokenSource.Cancel();
			_listener?.Stop();

			_log.Info("TcpCommunication: Listener stopped");
		}


		public override IEnumerable<InputData> Receive()
		{
			_log.Trace("TcpCommunication: Receive");

			InputData rcvd;
			while (_buffer.TryDequeue(out rcvd))
			{
				yield return rcvd;
			}
		}

		#endregion
	}
