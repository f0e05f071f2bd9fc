/*
 * Callback signature that takes one debug string to be printed.
 */
namespace Janus.Comms
{
    delegate void PrintDebug(string str);
}
