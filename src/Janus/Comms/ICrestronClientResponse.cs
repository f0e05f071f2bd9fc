/*
 * Wraps a received HTTP response: status code, first header, body as bytes or string, and headers
 * written into a caller-supplied dictionary.
 */
using System.Collections.Generic;

namespace Janus.Comms
{
    interface ICrestronClientResponse
    {
        int Code { get; }

        string FirstHeader { get; }

        byte[] ContentBytes { get; }

        string ContentString { get; }

        void GetHeaders(Dictionary<string, string> outHeaders);
    }
}
