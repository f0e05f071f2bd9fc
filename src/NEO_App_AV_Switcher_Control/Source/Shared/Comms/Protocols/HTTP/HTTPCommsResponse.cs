/*
 * Holds the outcome of one HTTP request: its status code and message, headers and body bytes, plus
 * the comms object that sent it so that the request can be sent again. The body is never null, so
 * getBytes, getBody and ToString all work on an empty response.
 */
using System.Collections.Generic;
using System.Text;

namespace Janus.Comms
{
    /// <summary>
    /// The response to an HTTPCommsRequest.
    /// </summary>
    internal class HTTPCommsResponse : HTTPResp
    {
        private readonly byte[] _body;

        public HTTPCommsResponse(HTTPCommsRequest commsRequest, int statusCode, string statusMessage,
            Dictionary<string, string> headers, byte[] body)
        {
            CommsRequest = commsRequest;
            StatusCode = statusCode;
            StatusMessage = statusMessage;
            Headers = headers;
            // A null body is stored as an empty array, so ToString then shows "(0 bytes)" and
            // getBody returns an empty string.
            _body = body ?? new byte[0];
        }

        /// <summary>
        /// The comms object that made the request, so that it can be made again.
        /// </summary>
        public HTTPCommsRequest CommsRequest { get; private set; }

        public HTTPReq Request { get { return CommsRequest.Request; } }

        public int StatusCode { get; private set; }

        public string StatusMessage { get; private set; }

        public Dictionary<string, string> Headers { get; private set; }

        public byte[] getBytes()
        {
            return _body;
        }

        public string getBody()
        {
            // The body is decoded as UTF-8 whatever charset the Content-Type header names.
            return Encoding.UTF8.GetString(_body);
        }

        public override string ToString()
        {
            return StatusMessage + " (" + _body.Length + " bytes)";
        }
    }
}
