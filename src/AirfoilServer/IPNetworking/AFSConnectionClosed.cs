/*
 * Signals that a socket read ended because the connection closed; the UDP reader throws it instead
 * of the socket's own exception.
 */
using System;

namespace AirfoilServer.IPNetworking
{
    class AFSConnectionClosed : ApplicationException
    {
        public AFSConnectionClosed()
        {}
    }
}
