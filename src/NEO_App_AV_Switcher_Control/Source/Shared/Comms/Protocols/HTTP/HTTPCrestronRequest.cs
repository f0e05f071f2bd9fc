/*
 * Sends one HTTPReq through a Crestron HTTP or HTTPS client and wraps the reply in an
 * HTTPCommsResponse. Each call to send copies the credentials and timeout onto the client. It then
 * builds a client request from the HTTPReq's URL, method, body and headers, and dispatches it.
 * Finally it copies the reply's headers into a new dictionary.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    /// <summary>
    /// Carries out an HTTP request through a Crestron HTTP or HTTPS client.
    /// </summary>
    internal class HTTPCrestronRequest : HTTPCommsRequest
    {
        private readonly PrintDebug _debug;
        private readonly string _username;
        private readonly string _password;
        private readonly ICrestronClient _client;

        public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request)
            : base(request)
        {
            _debug = debug;
            _username = username;
            _password = password;
            _client = client;
        }

        public override HTTPCommsResponse send(int timeout)
        {
            // These are set on every send, so this request's credentials and timeout replace
            // whatever the client held before.
            _client.UserName = _username;
            _client.Password = _password;
            _client.Timeout = timeout;
            // A timeout of 0 or below turns the client's timeout off rather than setting a zero
            // wait.
            _client.TimeoutEnabled = timeout > 0;

            ICrestronClientRequest request = _client.NewRequest();
            request.Url = new UrlParser(Request.Url);
            request.RequestType = Request.Method;
            // ContentString is left untouched when there is no body, as for a plain GET.
            if (Request.Body != null)
            {
                request.ContentString = Request.Body;
            }
            foreach (KeyValuePair<string, string> header in Request.Headers)
            {
                // Content-Type is matched in any letter case, so "content-type" also goes to the
                // ContentType property instead of being set as an ordinary header.
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = header.Value;
                }
                else
                {
                    request.SetHeaderValue(header.Key, header.Value);
                }
            }

            _debug("Dispatching: " + Request.Method + " " + Request.Url);
            ICrestronClientResponse response = _client.Dispatch(request);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            response.GetHeaders(headers);
            // The reply's first header line becomes the response's StatusMessage.
            return new HTTPCommsResponse(this, response.Code, response.FirstHeader, headers, response.ContentBytes);
        }
    }
}
