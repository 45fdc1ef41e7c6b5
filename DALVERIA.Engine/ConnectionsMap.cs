using System.Collections.Generic;
using System.Linq;
using DALVERIA.Engine.Wrappers;

namespace DALVERIA.Engine;

    /// <summary>
    /// Mappa device id -> connessione da cui il dispositivo ha inviato l'ultimo messaggio,
    /// per poter inviare i comandi al dispositivo
    /// </summary>
    public sealed class ConnectionsMap
	{
		public static ConnectionsMap Instance { get; } = new ConnectionsMap();

		/// <summary>
		/// Each device id maps to the last connection it sent from, and one connection may hold
		/// several ids. Access only under _lock.
		/// </summary>
		private readonly Dictionary<string, DeviceConnection> _map = new Dictionary<string, DeviceConnection>();
		private readonly object _lock = new object();


		private ConnectionsMap()
		{
		}


		/// <summary>
		/// Registra la connessione per il device id
		/// </summary>
		public void AddConnection(string deviceId, ConnectionWrapper connection)
		{
			lock (_lock)
			{
				_map[deviceId] = new DeviceConnection(connection);
			}
		}


		/// <summary>
		/// Rimuove tutti i device id registrati per la connessione
		/// </summary>
		public void RemoveConnection(ConnectionWrapper connection)
		{
			lock (_lock)
			{
				// ToList snapshots the keys so entries can be removed in the loop. OnRemoveFromMap
				// runs once per removed id.
				foreach (string deviceId in _map.Where(kv => kv.Value.Connection.Equals(connection)).Select(kv => kv.Key).ToList())
				{
					_map.Remove(deviceId);
					connection.OnRemoveFromMap();
				}
			}
		}


		/// <summary>
		/// Ritorna la connessione di tipo T registrata per il device id, null se non c'è
		/// </summary>
		public DeviceConnection GetConnection<T>(string deviceId) where T : ConnectionWrapper
		{
			lock (_lock)
			{
				// An id registered with a connection of another type reads as absent.
				if (_map.TryGetValue(deviceId, out DeviceConnection connection) && connection.Connection is T)
					return connection;
			}

			return null;
		}
	}
