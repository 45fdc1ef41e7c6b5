using MQTTnet;
using MQTTnet.Protocol;
using FenriRio.Core.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace WebService.Broker
{
	/// <summary>
	/// Wraps an MQTTnet client. A background loop keeps the connection up and sends queued messages
	/// in order, and subscriptions are renewed on every connection.
	/// </summary>
	public class CamMESBrokerClient
	{
		static readonly FenriRio.Core.Logging.NLogLogger _logger = new FenriRio.Core.Logging.NLogLogger("CamMESBrokerClientLogger");

		MqttClientOptions _options;
		IMqttClient _mqttClient;
		List<string> _topics = new List<string>(); //Topic sottoscritti ad ogni connessione
		/// <summary>
		/// Unbounded queue. PublishMessage only adds to it; only MaintainConnection takes from it.
		/// </summary>
		BlockingCollection<MqttApplicationMessage> _pendingMessages = new BlockingCollection<MqttApplicationMessage>(); //Messaggi in attesa di invio (coda del client managed)

		public enum ClientMode { Publisher, Subscriber }

		public string ClientId { get; private set; } //Identificativo del client
		public string Address { get; private set; } //Indirizzo server qmqtt
		public int Port { get; private set; } //Porta del server mqtt

		//Handler per la ricezione di un messaggio dal topic
		public delegate void ReceivedPayload(string topic, byte[] payLoad);

		//Handler per la ricezione di un messaggio dal topic
		public event ReceivedPayload OnPayloadReceived;

		#region CONSTRUCTORS

		/// <summary>
		/// Creazione generica del qmqttclient di pubblicazione
		/// </summary>
		/// <param name="clientId"></param>
		/// <param name="address"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public static CamMESBrokerClient BuildPublisher(string clientId, string address = "127.0.0.1", int port = 1883)
		{
			return new CamMESBrokerClient(clientId, CamMESBrokerClient.ClientMode.Publisher, address, port);
		}

		/// <summary>
		/// Creazione generica del qmqttclient di sottoscrizione
		/// </summary>
		/// <param name="clientId"></param>
		/// <param name="topics"></param>
		/// <param name="address"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public static CamMESBrokerClient BuildSubscriber(string clientId, List<string> topics = null, string address = "127.0.0.1", int port = 1883)
		{
			return new CamMESBrokerClient(clientId,  CamMESBrokerClient.ClientMode.Subscriber, address, port, topics);
		}
		#endregion

		#region INTERFACE

		private CamMESBrokerClient(string clientId, ClientMode mode, string address, int port, List<string> topics = null)
		{
			ClientId = clientId;
			Address = address;
			Port = port;

			_logger.Info("CamMESBrokerClient (ClientId={0}, Address={1}, Port={2})", ClientId, Address, Port);

			// Handlers are attached before the loop first connects, so the first ConnectedAsync
			// already subscribes the topics.
			CreateClient(); //Creazione del client

			// Topics must be recorded before the loop starts. With topics null, AddRange throws,
			// SubscribeTopics returns false and no topic is recorded.
			if (mode == ClientMode.Subscriber)
			{
				//Sottoscrizione ai topic richiesti
				SubscribeTopics(topics);
			}

			// Start a connection with the MQTT broker
			Task.Factory.StartNew(MaintainConnection, TaskCreationOptions.LongRunning);
		}

		private void CreateClient()
		{
			_options = new MqttClientOptionsBuilder()
					.WithClientId(ClientId)
					.WithTcpServer(Address, Port)
					.Build();

			_mqttClient = new MqttClientFactory().CreateMqttClient();
			_mqttClient.ConnectedAsync += ClientConnected;
			_mqttClient.DisconnectedAsync += ClientDisconnected;
			_mqttClient.ApplicationMessageReceivedAsync += ClientApplicationMessageReceived;
		}

		//Mantiene la connessione al broker e invia in ordine i messaggi in coda, come faceva il client "managed" (non in MQTTnet 5)
		private void MaintainConnection()
		{
			// A message whose publish threw is kept here and retried after reconnecting, and no
			// new message is taken while it is pending. This preserves send order and keeps the
			// message from being dropped.
			MqttApplicationMessage message = null;

			while (true)
			{
				try
				{
					if (!_mqttClient.IsConnected)
						_mqttClient.ConnectAsync(_options).GetAwaiter().GetResult();

					// The wait is capped at 1000 ms, so an idle loop rechecks the connection at
					// least once a second.
					if (message != null || _pendingMessages.TryTake(out message, 1000))
					{
						_mqttClient.PublishAsync(message).GetAwaiter().GetResult();
						ClientApplicationMessageProcessed(message);
						message = null;
					}
				}
				catch (Exception ex)
				{
					_logger.Debug("Connessione o invio non riusciti: " + ex.Message);
					// Every connect or publish failure waits 5 s before retrying. The loop never
					// ends.
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5)); //AutoReconnectDelay del client managed
				}
			}
		}

		private Task ClientDisconnected(MqttClientDisconnectedEventArgs e)
		{
			_logger.Debug("Client disconnected. ClientWasConnected:" + e.ClientWasConnected);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Invio il messaggio al topic richiesto
		/// </summary>
		/// <param name="topic"></param>
		/// <param name="payload"></param>
		/// <returns></returns>
		public bool PublishMessage(string topic, string payload)
		{
			//Assumo che non ci siano errori
			bool result = true;

			//Prepara il messaggio da inviare
			var message = new MqttApplicationMessageBuilder()
				.WithTopic(topic)
				.WithPayload(payload)
				.WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
				.WithRetainFlag(true)
				.Build();

			// Add fails only if the collection has been completed or disposed. A true result means
			// the message was queued, not delivered.
			try
			{
				//Invio del messaggio (accodato: inviato appena connesso)
				_pendingMessages.Add(message);
			}
			catch (Exception)
			{
				result = false;
			}

			//Ritorno il risultato
			return result;
		}

		/// <summary>
		/// Effettua la sottoscrizione ai topic indicati
		/// </summary>
		/// <param name="topics"></param>
		/// <returns></returns>
		private bool SubscribeTopics(List<string> topics)
		{
			//Assumo che non ci siano errori
			bool result = true;

			try
			{
				//Sottoscrizione a tutti i topic richiesti, fatta ad ogni connessione (ClientConnected)
				_topics.AddRange(topics);
			}
			catch (Exception)
			{
				result = false;
			}

			//Ritorno il risultato
			return result;
		}
		#endregion

		#region EVENT HANDLER
		private async Task ClientConnected(MqttClientConnectedEventArgs e)
		{
			_logger.Debug("Client connected. IsSessionPresent:" + e.ConnectResult.IsSessionPresent);

			//Sottoscrizione a tutti i topic
			foreach (string topicItem in _topics)
				await _mqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topicItem).Build());
		}

		/// <summary>
		/// Payload is a ReadOnlySequence&lt;byte&gt;; ToArray gives handlers a plain byte array.
		/// </summary>
		private Task ClientApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs e)
		{
			_logger.Debug("+ Topic = " + e.ApplicationMessage.Topic);
			_logger.Debug("+ Payload = " + Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
			_logger.Debug("+ QoS = " + e.ApplicationMessage.QualityOfServiceLevel);
			_logger.Debug("+ Retain = " + e.ApplicationMessage.Retain);
			_logger.Debug("-----");

			//Segnalo che idicato messaggio è stato ricevuto
			OnPayloadReceived?.Invoke(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
			return Task.CompletedTask;
		}

		private void ClientApplicationMessageProcessed(MqttApplicationMessage message)
		{
			_logger.Debug("+ Topic = " + message.Topic);
			_logger.Debug("+ Payload = " + Encoding.UTF8.GetString(message.Payload));
			_logger.Debug("+ QoS = " + message.QualityOfServiceLevel);
			_logger.Debug("+ Retain = " + message.Retain);
			_logger.Debug("-----");
		}
		#endregion
	}
}
