/*
 * Contract for a byte-based connection: connect, disconnect, send byte arrays, and raise
 * received-data and connection-status events.
 */
namespace Janus.Comms
{
    interface CommsInterface
    {
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        void Connect();

        void Disconnect();

        bool IsConnected { get; }

        void SendData(byte[] data);
    }
}
