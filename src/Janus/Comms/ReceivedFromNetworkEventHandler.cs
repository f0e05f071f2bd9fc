/*
 * Callback signature delivering a block of bytes received from the network.
 */
namespace Janus.Comms
{
    delegate void ReceivedFromNetworkEventHandler(byte[] data);
}
