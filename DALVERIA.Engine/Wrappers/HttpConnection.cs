/*
 * Identifies an HTTP client by its remote endpoint, so two wrappers with the same address and port
 * are equal and hash alike.
 */
using System;
using System.Net;


namespace DALVERIA.Engine.Wrappers;

    /// <summary>
    /// Wrapper for Http connections
    /// </summary>
    public sealed class HttpConnection : ConnectionWrapper
	{
        /// <summary>
        /// Get the remote endpoint for disconnection notification
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }


        internal HttpConnection(IPEndPoint remote)
		{
            RemoteEndPoint = remote;
		}


        public override bool Equals(object obj)
		{
            // Null and other wrapper types fail the pattern match, so they are never equal.
            if (obj is HttpConnection cli)
            {
                return cli.RemoteEndPoint.Equals(RemoteEndPoint);
            }

            return false;
		}


        public override int GetHashCode()
        {
            // Uses the same endpoint as Equals, keeping hashing consistent.
            return RemoteEndPoint.GetHashCode();
        }


        public override string ToString()
		{
            return string.Format("HttpConnection from {0}", RemoteEndPoint);
		}
    }
