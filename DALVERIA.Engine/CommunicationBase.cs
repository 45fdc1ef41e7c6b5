/*
 * Base for input channels that are started, stopped and read through Receive, each logging under
 * "input".
 */
using System;
using System.Collections.Generic;
using FenriRio.Core.Logging;


namespace DALVERIA.Engine;

	public abstract class CommunicationBase
	{
        protected NLogLogger _log;

        public abstract void Start();

        public abstract void Stop();

        public abstract IEnumerable<InputData> Receive();

        public Exception FatalException { get; protected set; }


        protected CommunicationBase()
        {
            _log = new NLogLogger("input");
        }
    }
