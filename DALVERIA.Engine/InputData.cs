using DALVERIA.Engine.Wrappers;

namespace DALVERIA.Engine;

    /// <summary>
    /// Dati di input in ingresso al motore di elaborazione che contiene il byte[] ricevuto - è
    /// generico per estendibilità in caso di altri tipi di informazioni personalizzate da includere
    /// nell'oggetto
    /// </summary>
    public class InputData
    {
        /// <summary>
        /// Canale di comunicazione da cui proviene il dato in ingresso (ad es. connessione al client)
        /// </summary>
        public ConnectionWrapper Connection { get; private set; }

        /// <summary>
        /// Dati in ingresso
        /// </summary>
        public object Data { get; private set; }


        /// <summary>
        /// Both values are stored as given, with no null check. Data stays untyped, so each
        /// receiver decides which concrete type it expects.
        /// </summary>
        public InputData(ConnectionWrapper connection, object data)
		{
            Connection = connection;
            Data = data;
		}
    }
