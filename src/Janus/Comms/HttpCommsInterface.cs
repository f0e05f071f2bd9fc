/*
 * Contract for an HTTP connection: requests go out with a timeout, while replies, HTTP errors and
 * connection-state changes come back through events.
 */
namespace Janus.Comms
{
    interface HttpCommsInterface
    {
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        event ReceivedFromHTTPEventHandler onReceivedFromServer;

        event ErrorFromHTTPEventHandler onReceivedHttpError;

        void Connect();

        void Disconnect();

        bool IsConnected { get; }

        void SendRequest(HTTPReq request, int timeout);
    }
}
