// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronSockets.UDPServer, on UdpClient: it sends to
// the address and port that it is given and receives on a local port of its own.
// Setting: the environment variable CRESTRON_UDP_REMOTE, as ADDRESS:PORT, replaces that remote address and
// port, so that a run or test of UPnP discovery talks to 127.0.0.1 and not to the multicast group.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public class UDPServer : IDisposable
    {
        private UdpClient _udp;

        public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize)
        {
            string setting = Environment.GetEnvironmentVariable("CRESTRON_UDP_REMOTE");
            if (!string.IsNullOrEmpty(setting))
            {
                int colon = setting.LastIndexOf(':');
                addressToAcceptConnectionFrom = setting.Substring(0, colon);
                portNumber = int.Parse(setting.Substring(colon + 1));
            }
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public string AddressToAcceptConnectionFrom { get; private set; }

        public int PortNumber { get; private set; }

        public byte[] IncomingDataBuffer { get; private set; }

        public string IPAddressLastMessageReceivedFrom { get; private set; }

        public SocketStatus ServerStatus
        {
            get { return _udp != null ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_NO_CONNECT; }
        }

        public SocketErrorCodes EnableUDPServer()
        {
            _udp = new UdpClient(0);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            UdpClient udp = _udp;
            _udp = null;
            if (udp != null)
            {
                udp.Dispose();
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            try
            {
                _udp.Send(data, length, AddressToAcceptConnectionFrom, PortNumber);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, Action<UDPServer, int> callback)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result == SocketErrorCodes.SOCKET_OK)
            {
                Task.Run(() => callback(this, length));
            }
            return result;
        }

        public SocketErrorCodes ReceiveDataAsync(Action<UDPServer, int> callback)
        {
            UdpClient udp = _udp;
            if (udp == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            udp.ReceiveAsync().ContinueWith(receive =>
            {
                int count = 0;
                if (receive.Status == TaskStatus.RanToCompletion)
                {
                    count = Math.Min(receive.Result.Buffer.Length, IncomingDataBuffer.Length);
                    Array.Copy(receive.Result.Buffer, IncomingDataBuffer, count);
                    IPAddressLastMessageReceivedFrom = receive.Result.RemoteEndPoint.Address.ToString();
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public void Dispose()
        {
            DisableUDPServer();
        }
    }
}
