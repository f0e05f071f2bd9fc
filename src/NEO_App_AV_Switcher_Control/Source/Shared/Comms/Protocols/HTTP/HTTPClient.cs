/*
 * Sends HTTP requests through the Crestron SimplSharp HttpClient. CreateRequest builds the request
 * object for each HTTPReq and hands it the credentials and this client's one wrapper. The nested
 * classes fit HttpClient, HttpClientRequest and HttpClientResponse to the ICrestronClient
 * interfaces: the setters pass values on to the Crestron objects, and Dispatch wraps each
 * response. When a dispatch throws, the wrapper puts in a fresh HttpClient with the same settings
 * and rethrows, so later requests go through the new client.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Tinderbox;
using Janus.Debug;

using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal class HTTPClient : HTTPClientBase
    {
        public HTTPClient()
        {
            // Each HTTPClient owns one wrapper, and the wrapper keeps its HttpClient across
            // requests until a failed Dispatch replaces it.
            _client = new CrestronClientHTTP();
        }

#pragma warning restore 618

        #region field

        private ICrestronClient _client = null;

        #endregion field

        /// <summary>
        /// Every request object gets the same wrapper, so all requests from this HTTPClient are
        /// dispatched through one HttpClient, along with the base's Username and Password.
        /// </summary>
        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            return new HTTPCrestronRequest(Debug, Username, Password, _client, request);
        }

        protected class CrestronClientHTTP : ICrestronClient
        {
            public CrestronClientHTTP()
            {
                _client = new HttpClient();
            }

            private HttpClient _client = null;

            /// <summary>
            /// Null is passed on only to clear a name that is already set; null over null is
            /// skipped. The Password setter below keeps the same rule.
            /// </summary>
            public string UserName { set { if (value != null || _client.UserName != null) _client.UserName = value; } }

            public string Password { set { if (value != null || _client.Password != null) _client.Password = value; } }

            public string UserAgent { set { _client.UserAgent = value; } }

            public bool KeepAlive { set { _client.KeepAlive = value; } }

            public string Accept { set { _client.Accept = value; } }

            public int Timeout { set { _client.Timeout = value; } }

            public bool TimeoutEnabled { set { _client.TimeoutEnabled = value; } }

            public ICrestronClientRequest NewRequest() { return new CrestronClientRequestHTTP(); }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                try
                {
                    // The cast needs a request made by NewRequest. Any other
                    // ICrestronClientRequest throws InvalidCastException, and the catch below
                    // treats that as a client failure too and replaces the client.
                    return new CrestronClientResponseHTTP(_client.Dispatch(((CrestronClientRequestHTTP)request).Request));
                }
                catch (Exception e)
                {
                    // client might have corrupted... reset it
                    HttpClient client = new HttpClient();
                    // Credentials are copied only when set, in line with the setters above, which
                    // never write null over null.
                    if (_client.UserName != null)
                        client.UserName = _client.UserName;
                    if (_client.Password != null)
                        client.Password = _client.Password;
                    client.UserAgent = _client.UserAgent;
                    client.KeepAlive = _client.KeepAlive;
                    client.Accept = _client.Accept;
                    client.Timeout = _client.Timeout;
                    client.TimeoutEnabled = _client.TimeoutEnabled;
                    // The old client is disposed only after all its settings have been read. The
                    // exception still reaches the caller, so this request fails and the next one
                    // uses the new client.
                    _client.Dispose();
                    _client = client;
                    throw e;
                }
            }
        }

        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {
            public readonly HttpClientRequest Request = new HttpClientRequest();

            public global::Crestron.SimplSharp.Net.Http.UrlParser Url { get { return Request.Url; } set { Request.Url = value; } }

            public string RequestType
            {
                set
                {
                    // Matching is exact: "POST" and "PUT" map to their verbs, and any other value,
                    // such as "post", "DELETE" or null, is sent as Get.
                    if (value == "POST")
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Put;
                    else
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Get;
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

        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {
            public CrestronClientResponseHTTP(HttpClientResponse response)
            {
                _response = response;
            }

            private HttpClientResponse _response = null;

            public int Code { get { return _response.Code; } }

            public string FirstHeader { get { return _response.Header.FirstHeader; } }

            public byte[] ContentBytes { get { return _response.ContentBytes; } }

            public string ContentString { get { return _response.ContentString; } }

            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                // Keys already in outHeaders are overwritten and entries with other keys are left,
                // so a reused dictionary still holds the earlier response's extra headers.
                foreach (KeyValuePair<string, string> kvp in _response.Header)
                    outHeaders[kvp.Key] = kvp.Value;
            }
        }
    }
}
