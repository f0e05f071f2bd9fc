/*
 * HTTPS version of the shared HTTP client. CreateRequest hands every HTTPReq, together with the
 * session's credentials and the debug output method, to an HTTPCrestronRequest that uses this
 * instance's single CrestronClientHTTPS adapter. The three nested classes wrap Crestron's
 * HttpsClient, HttpsClientRequest and HttpsClientResponse behind the ICrestronClient interfaces,
 * so request code can run against them. The underlying HttpsClient is created once and reused; if
 * a dispatch throws, it is swapped for a fresh one carrying the same settings before the error is
 * passed on.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Tinderbox;
using Janus.Debug;

using Crestron.SimplSharp.Net.Https;

namespace Janus.Comms
{
    internal class HTTPSClient : HTTPClientBase
    {
        public HTTPSClient()
        {
            // One adapter per HTTPSClient, shared by every request this instance creates.
            _client = new CrestronClientHTTPS();
        }

#pragma warning restore 618

        #region field

        private ICrestronClient _client = null;

        #endregion field

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            // Username and Password come from Initialise and may be null, for example after
            // Initialise(contentType).
            return new HTTPCrestronRequest(Debug, Username, Password, _client, request);
        }

        protected class CrestronClientHTTPS : ICrestronClient
        {
            public CrestronClientHTTPS()
            {
                _client = new HttpsClient();
                // Both verification flags are set only here, and Dispatch copies them onto any
                // replacement client.
                _client.HostVerification = true;
                _client.PeerVerification = true;
            }

            private HttpsClient _client = null;

            /// <summary>
            /// The assignment is skipped only when both the new and the current name are null, so
            /// passing null still clears a name that was set; Password behaves the same way.
            /// </summary>
            public string UserName { set { if (value != null || _client.UserName != null) _client.UserName = value; } }

            public string Password { set { if (value != null || _client.Password != null) _client.Password = value; } }

            public string UserAgent { set { _client.UserAgent = value; } }

            public bool KeepAlive { set { _client.KeepAlive = value; } }

            public string Accept { set { _client.Accept = value; } }

            public int Timeout { set { _client.Timeout = value; } }

            public bool TimeoutEnabled { set { _client.TimeoutEnabled = value; } }

            public ICrestronClientRequest NewRequest() { return new CrestronClientRequestHTTPS(); }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                try
                {
                    // The cast assumes the request was made by NewRequest; any other
                    // ICrestronClientRequest type throws InvalidCastException and goes through the
                    // reset below.
                    return new CrestronClientResponseHTTPS(_client.Dispatch(((CrestronClientRequestHTTPS)request).Request));
                }
                catch (Exception e)
                {
                    // client might have corrupted... reset it
                    HttpsClient client = new HttpsClient();
                    // Credentials are copied only when non-null, so the new client keeps its own
                    // defaults otherwise.
                    if (_client.UserName != null)
                        client.UserName = _client.UserName;
                    if (_client.Password != null)
                        client.Password = _client.Password;
                    client.UserAgent = _client.UserAgent;
                    client.KeepAlive = _client.KeepAlive;
                    client.Accept = _client.Accept;
                    client.Timeout = _client.Timeout;
                    client.TimeoutEnabled = _client.TimeoutEnabled;
                    client.HostVerification = _client.HostVerification;
                    client.PeerVerification = _client.PeerVerification;
                    // The old client is disposed only after all its settings have been read, and
                    // the exception is then rethrown so the caller still sees the failure.
                    _client.Dispose();
                    _client = client;
                    throw e;
                }
            }
        }

        protected class CrestronClientRequestHTTPS : ICrestronClientRequest
        {
            public readonly HttpsClientRequest Request = new HttpsClientRequest();

            public global::Crestron.SimplSharp.Net.Http.UrlParser Url { get { return Request.Url; } set { Request.Url = value; } }

            public string RequestType
            {
                set
                {
                    // The comparison is exact, so any other value, such as "post", "DELETE" or
                    // null, is sent as GET.
                    if (value == "POST")
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Put;
                    else
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Get;
                }
            }

            public byte[] ContentBytes { set { Request.ContentBytes = value; } }

            public string ContentString { set { Request.ContentString = value; } }

            public string ContentType { set { Request.Header.ContentType = value; } }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }
        }

        protected class CrestronClientResponseHTTPS : ICrestronClientResponse
        {
            public CrestronClientResponseHTTPS(HttpsClientResponse response)
            {
                _response = response;
            }

            private HttpsClientResponse _response = null;

            public int Code { get { return _response.Code; } }

            public string FirstHeader { get { return _response.Header.FirstHeader; } }

            public byte[] ContentBytes { get { return _response.ContentBytes; } }

            public string ContentString { get { return _response.ContentString; } }

            /// <summary>
            /// Entries are written with the indexer, so a repeated key keeps its last value instead
            /// of throwing, and keys already in outHeaders stay unless overwritten.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                foreach (KeyValuePair<string, string> kvp in _response.Header)
                    outHeaders[kvp.Key] = kvp.Value;
            }
        }
    }
}
