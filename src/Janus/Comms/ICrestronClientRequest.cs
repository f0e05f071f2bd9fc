/*
 * Wraps an outgoing HTTP request whose URL, request type, body as bytes or string, content type
 * and headers are set before dispatch.
 */
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    interface ICrestronClientRequest
    {
        UrlParser Url { get; set; }

        string RequestType { set; }

        byte[] ContentBytes { set; }

        string ContentString { set; }

        string ContentType { set; }

        void SetHeaderValue(string key, string value);
    }
}
