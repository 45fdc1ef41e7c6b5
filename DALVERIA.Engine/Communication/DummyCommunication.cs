using System.Collections.Generic;
using FenriRio.Core.Logging;
using DALVERIA.Engine.Wrappers;


namespace DALVERIA.Engine.Communication;

	/// <summary>
	/// Implementa un modo di comunicazione dummy per testare la struttura di gestione dei processori - ogni
	/// 5 secondi ritorna un array di byte contenente il valore DUMMY_BYTES
	/// </summary>
	public sealed class DummyCommunication : CommunicationBase
	{
        /// <summary>
        /// Every InputData shares this one array, so writing into it changes what later calls
        /// yield.
        /// </summary>
        private static byte[] DUMMY_BYTES = new byte[] { 1 };


        public DummyCommunication()
		{

		}


        /// <summary>
        /// This is an iterator, so nothing runs, the log call included, until the result is
        /// enumerated; each pass yields exactly one item.
        /// </summary>
        public override IEnumerable<InputData> Receive()
        {
            _log.Debug("DummyCommunication: Receive");

            yield return new InputData(DummyConnection.Instance, DUMMY_BYTES);
        }


        public override void Start()
        {
            _log.Debug("DummyCommunication: Start");
        }


        public override void Stop()
        {
            _log.Debug("DummyCommunication: Stop");
        }
    }
