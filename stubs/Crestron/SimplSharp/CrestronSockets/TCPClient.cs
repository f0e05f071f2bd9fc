// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronSockets TCP clients (TCPClient,
// SecureTCPClient), which no registry serves: one implementation on System.Net.Sockets serves both;
// SecureTCPClient runs it through an SslStream that takes the server's certificate, as its callers
// set no certificate checks.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// This stub has five statuses. The SDK's SocketStatus has more, such as
    /// SOCKET_STATUS_LINK_LOST and SOCKET_STATUS_DNS_FAILED, and callers' default branches receive
    /// those there.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY,
    }

    /// <summary>
    /// This stub has three codes, while the SDK's SocketErrorCodes has many more; here SendData
    /// returns SOCKET_NOT_CONNECTED for any write failure.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING,
        SOCKET_NOT_CONNECTED,
    }

    public abstract class TCPClientBase<T> : IDisposable where T : TCPClientBase<T>
    {
        private readonly object _writeLock = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private bool _disposed;

        protected TCPClientBase(string addressToConnectTo, int port, int bufferSize)
        {
            AddressClientConnectedTo = addressToConnectTo;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public string AddressClientConnectedTo { get; private set; }

        public int PortNumber { get; private set; }

        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ClientStatus { get; private set; }

        protected abstract void RaiseSocketStatusChange(SocketStatus status);

        protected virtual Task<Stream> OpenStream(NetworkStream stream)
        {
            return Task.FromResult<Stream>(stream);
        }

        protected SocketErrorCodes ConnectAsync(Action<T> callback)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            DisconnectFromServer();
            ClientStatus = SocketStatus.SOCKET_STATUS_WAITING;
            Task.Run(async () =>
            {
                TcpClient tcp = new TcpClient();
                try
                {
                    await tcp.ConnectAsync(AddressClientConnectedTo, PortNumber);
                    _stream = await OpenStream(tcp.GetStream());
                    _tcp = tcp;
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                }
                catch (Exception)
                {
                    tcp.Dispose();
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                }
                callback((T)this);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        private void SetStatus(SocketStatus status)
        {
            ClientStatus = status;
            RaiseSocketStatusChange(status);
        }

        public SocketErrorCodes ReceiveDataAsync(Action<T, int> callback)
        {
            Stream stream = _stream;
            if (stream == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            stream.ReadAsync(IncomingDataBuffer, 0, IncomingDataBuffer.Length).ContinueWith(read =>
            {
                int count = read.Status == TaskStatus.RanToCompletion ? read.Result : 0;
                if (count == 0 && _stream == stream)
                {
                    // the peer closed the connection
                    DisconnectFromServer();
                    SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
                }
                callback((T)this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            try
            {
                lock (_writeLock)
                {
                    _stream.Write(data, 0, length);
                }
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, Action<T, int> callback)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result == SocketErrorCodes.SOCKET_OK)
            {
                Task.Run(() => callback((T)this, length));
            }
            return result;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Stream stream = _stream;
            TcpClient tcp = _tcp;
            _stream = null;
            _tcp = null;
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            if (stream != null)
            {
                stream.Dispose();
            }
            if (tcp != null)
            {
                tcp.Dispose();
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose()
        {
            _disposed = true;
            DisconnectFromServer();
        }
    }

    public delegate void TCPClientConnectCallback(TCPClient client);

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus status);

    public class TCPClient : TCPClientBase<TCPClient>
    {
        public TCPClient(string addressToConnectTo, int port, int bufferSize)
            : base(addressToConnectTo, port, bufferSize)
        {
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            return ConnectAsync(client => callback(client));
        }

        protected override void RaiseSocketStatusChange(SocketStatus status)
        {
            TCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(this, status);
            }
        }
    }

    public delegate void SecureTCPClientConnectCallback(SecureTCPClient client);

    public delegate void SecureTCPClientSocketStatusChangeEventHandler(SecureTCPClient client, SocketStatus status);

    public class SecureTCPClient : TCPClientBase<SecureTCPClient>
    {
        public SecureTCPClient(string addressToConnectTo, int port, int bufferSize)
            : base(addressToConnectTo, port, bufferSize)
        {
        }

        public event SecureTCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public SocketErrorCodes ConnectToServerAsync(SecureTCPClientConnectCallback callback)
        {
            return ConnectAsync(client => callback(client));
        }

        protected override void RaiseSocketStatusChange(SocketStatus status)
        {
            SecureTCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(this, status);
            }
        }

        protected override async Task<Stream> OpenStream(NetworkStream stream)
        {
            SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
            await ssl.AuthenticateAsClientAsync(AddressClientConnectedTo);
            return ssl;
        }
    }
}
