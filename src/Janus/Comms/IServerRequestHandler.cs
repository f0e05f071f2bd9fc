/*
 * Contract for an object that processes a server response given as a string.
 */
namespace Janus.Comms
{
    interface IServerRequestHandler
    {
        void HandleResponse(string response);
    }
}
