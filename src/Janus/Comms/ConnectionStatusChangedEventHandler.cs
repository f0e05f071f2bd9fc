/*
 * Callback signature reporting a connection's new state as a connected flag.
 */
namespace Janus.Comms
{
    delegate void ConnectionStatusChangedEventHandler(bool isConnected);
}
