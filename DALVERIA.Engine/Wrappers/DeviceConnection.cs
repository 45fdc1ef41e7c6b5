using System.Net.Sockets;

namespace DALVERIA.Engine.Wrappers;

    /// <summary>
    /// Connection recorded in the ConnectionsMap for a device id
    /// </summary>
    public sealed class DeviceConnection
	{
		/// <summary>
		/// Connection from which the device sent its data
		/// </summary>
		public ConnectionWrapper Connection { get; private set; }

		/// <summary>
		/// Gets the tcp client of the connection, null if it is not a tcp connection
		/// </summary>
		public TcpClient TcpClient => (Connection as TcpConnection)?.TcpClient;


		/// <summary>
		/// Only this assembly creates instances. The connection is kept as passed, and TcpClient is
		/// null for any wrapper that is not a TcpConnection.
		/// </summary>
		internal DeviceConnection(ConnectionWrapper connection)
		{
			Connection = connection;
		}
	}
