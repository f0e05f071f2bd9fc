/*
 * Extends the byte-based connection contract for sockets: exposes the port and the remote and
 * local addresses, adds asynchronous sends and status, receive and transmit events, and connects
 * to a host and port, optionally with a buffer size.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{
    interface SocketClient : CommsInterface
    {
        int Port { get; }

        string RemoteAddress { get; }

        string LocalAddress { get; }

        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;

        event Socket.J_SocketRXEventHandler DataRX;

        event Socket.J_SocketTXEventHandler DataTX;

        void SendDataASync(byte[] theData);

        void ConnectTo(string host, int port, int bufferSize);

        void ConnectTo(string host, int port);
    }
}
