using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using FenriRio.Core.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace WebService.Broker
{
	public class CamMESBrokerClient
	{
		static readonly FenriRio.Core.Logging.NLogLogger _logger = new FenriRio.Core.Logging.NLogLogger("CamMESBrokerClientLogger");

		IManagedMqttClientOptions _options;
		IManagedMqttClient _mqttClient;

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

			CreateClient(); //Creazione del client

			if (mode == ClientMode.Subscriber)
			{
				//Sottoscrizione ai topic richiesti
				SubscribeTopics(topics);
			}

			// Start a connection with the MQTT broker
			Task.Run(async () => await _mqttClient?.StartAsync(_options));
		}

		private void CreateClient()
		{
			_options = new ManagedMqttClientOptionsBuilder()
				.WithAutoReconnectDelay(TimeSpan.FromSeconds(5))
				.WithClientOptions(new MqttClientOptionsBuilder()
					.WithClientId(ClientId)
					.WithTcpServer(Address, Port)
					.Build())
				.Build();

			_mqttClient = new MqttFactory().CreateManagedMqttClient();
			_mqttClient.Connected += ClientConnected;
			_mqttClient.Disconnected += ClienDisconnected;
			_mqttClient.ApplicationMessageReceived += ClientApplicationMessageReceived;
			_mqttClient.ApplicationMessageProcessed += ClientApplicationMessageProcessed;
		}

		private void ClienDisconnected(object sender, MqttClientDisconnectedEventArgs e)
		{
			_logger.Debug("Client disconnected. ClientWasConnected:" + e.ClientWasConnected);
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
				.WithExactlyOnceQoS()
				.WithRetainFlag(true)
				.Build();

			try
			{
				//Invio del messaggio
				Task.Run(async () => await _mqttClient.PublishAsync(message));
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
				//Sottoscrizione a tutti i topic richiesti
				Task.Run(async () =>
				{
					//Sottoscrizione a tutti i topic
					foreach (string topicItem in topics)
						await _mqttClient?.SubscribeAsync(new TopicFilterBuilder().WithTopic(topicItem).Build());
				});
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
		private void ClientConnected(object sender, MqttClientConnectedEventArgs e)
		{
			_logger.Debug("Client connected. IsSessionPresent:" + e.IsSessionPresent);
		}

		private void ClientApplicationMessageReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
		{
			_logger.Debug("+ Topic = " + e.ApplicationMessage.Topic);
			_logger.Debug("+ Payload = " + Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
			_logger.Debug("+ QoS = " + e.ApplicationMessage.QualityOfServiceLevel);
			_logger.Debug("+ Retain = " + e.ApplicationMessage.Retain);
			_logger.Debug("-----");

			//Segnalo che idicato messaggio è stato ricevuto
			OnPayloadReceived?.Invoke(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload);
		}

		private void ClientApplicationMessageProcessed(object sender, ApplicationMessageProcessedEventArgs e)
		{
			_logger.Debug("+ Topic = " + e.ApplicationMessage.ApplicationMessage.Topic);
			_logger.Debug("+ Payload = " + Encoding.UTF8.GetString(e.ApplicationMessage.ApplicationMessage.Payload));
			_logger.Debug("+ QoS = " + e.ApplicationMessage.ApplicationMessage.QualityOfServiceLevel);
			_logger.Debug("+ Retain = " + e.ApplicationMessage.ApplicationMessage.Retain);
			_logger.Debug("-----");
		}
		#endregion
	}
}
