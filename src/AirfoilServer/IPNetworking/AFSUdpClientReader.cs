using System;
using System.Net;
using System.Net.Sockets;

namespace AirfoilServer.IPNetworking
{
    class AFSUdpClientReader
    {
        private UdpClient mUdpClient;
        private AFSSyncCloseSignaler mCloseSignaler;

        public AFSUdpClientReader(UdpClient client, AFSSyncCloseSignaler closeSignaler)
        {
            mUdpClient = client;
            mCloseSignaler = closeSignaler;
        }

        public byte[] ReceiveMessage(ref IPEndPoint remoteEP)
        {
            try
            {
                // The receive is started asynchronously so the close signaler can end the wait; a
                // close surfaces as an IOException or, for a closed socket, an ObjectDisposedException,
                // which are turned into AFSConnectionClosed.
                IAsyncResult asyncResult = mUdpClient.BeginReceive(AFSSyncCloseSignaler.NothingAsyncCb, null);
                mCloseSignaler.WaitOnAsyncResult(asyncResult);
                return mUdpClient.EndReceive(asyncResult, ref remoteEP);
            }
            catch (System.IO.IOException ex)
            {
                throw new AFSConnectionClosed();
            }
            catch (ObjectDisposedException ex)
            {
                throw new AFSConnectionClosed();
            }
        }

 
    }
}
