/*
 * Supplies the TCP transport step of the firmware transfer: each packet the base loop builds is
 * passed to the shared TCP server, addressed to one client endpoint.
 */
using FenriRio.Core.Logging;
using ServerSocketComm;
using System.Net;

namespace CyleLin.UpgradeFw
{
    public class UpgradeFwTransferTcp : UpgradeFwTransferTemplate
    {
        TcpServer _tcpServer;
        IPEndPoint _clientEndpoint;

        public UpgradeFwTransferTcp(TcpServer server, IPEndPoint clientEndpoint, NLogLogger logger):base(logger)
        {
            _tcpServer = server;
            _clientEndpoint = clientEndpoint;
        }
        protected override bool SendReceiveFwChunk(byte[] chunk, int remainingChunks)
        {
            // The boolean returned by the server is what the base class uses to decide between
            // retrying and aborting.
            return _tcpServer.SendReceiveFwChunk(chunk, _clientEndpoint, remainingChunks);
        }
    }
}
