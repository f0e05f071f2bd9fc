/*
 * Extends the byte-based connection contract with sending an arbitrary message object.
 */
namespace Janus.Comms
{
    interface ExtendedCommsInterface : CommsInterface
    {
        void SendData(object msg);
    }
}
