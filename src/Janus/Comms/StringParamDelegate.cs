/*
 * Callback signature that takes a single Crestron SimplSharpString as its argument.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{
    delegate void StringParamDelegate(SimplSharpString str);
}
