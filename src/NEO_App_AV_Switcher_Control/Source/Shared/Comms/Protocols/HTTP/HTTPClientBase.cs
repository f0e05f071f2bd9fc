using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Crestron.SimplSharp;
using Tinderbox;
using Janus.Debug;
using System.Text;
using System.Text.RegularExpressions;

using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;

namespace Janus.Comms
{
    /// <summary>
    /// Base for HTTP transports. Subclasses supply only CreateRequest; this class adds the session
    /// cookie, a digest-authorised retry and error reporting on top of it.
    /// </summary>
    internal abstract class HTTPClientBase : ExtendedCommsInterface, HttpCommsInterface
    {
        /// <summary>
        /// The default debug instance for this class.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(HTTPClientBase).FullName);

#pragma warning restore 618

        #region CommsInterface Implementation

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        [Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
        public event HttpErrorEventHandler onHttpError;
        public event ReceivedFromHTTPEventHandler onReceivedFromServer;
        public event ErrorFromHTTPEventHandler onReceivedHttpError;

        #endregion CommsInterface Implementation

        /// <summary>
        /// Shared placeholder handed back as the response headers whenever the caller gets none.
        /// </summary>
        private static Dictionary<string, string> UNUSED_HEADERS = new Dictionary<string, string>();

        /// <summary>
        /// Legacy error signature. The status code is 0 when no response object came back and -1
        /// when an exception carried no response.
        /// </summary>
        public delegate void HttpErrorEventHandler(int statusCode, string content);

        /// <summary>
        /// Factory method to create an HTTPCommsRequest object to implement the given HTTP request
        /// </summary>
        /// <param name="request">The requested HTTP operation</param>
        /// <returns>The comms object that will handle the request.</returns>
        protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);

        /// <summary>
        /// Print a debug message. This is just a shortcut method that the request objects can use to output debug.
        /// </summary>
        /// <param name="str">The (already formatted) debug message.</param>
        internal void Debug(string str)
        {
            DBG.d(str);
        }

        /// <summary>
        /// Simple accessor to get the currently configured username for this session.
        /// </summary>
        protected string Username { get; private set; }

        /// <summary>
        /// Simple accessor to get the curretnly configured password for this session.
        /// </summary>
        protected string Password { get; private set; }

        /// <summary>
        /// Simple accessor to get the curretnly configured content type for this session.
        /// </summary>
        protected string ContentType { get; private set; }

        /// <summary>
        /// Flag to automatically check for "Digest" autorization requests and authorize them.
        /// </summary>
        public bool AutomaticallyProcessDigest { get; set; }
        /// <summary>
        /// Session ID
        /// </summary>
        protected string SessionId { get; set; }

        #region Method Implementations

        /// <summary>
        /// Initialize the client with the given username and password
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public void Initialise(string userName, string password)
        {
            Initialise(userName, password, null);
        }

        /// <summary>
        /// Intialize the client with an empty username and password, but with the given content type.
        /// </summary>
        /// <param name="contentType"></param>
        public void Initialise(string contentType)
        {
            Initialise(null, null, contentType);
        }

        /// <summary>
        /// Initialize the client with a username, password, and content type
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="contentType"></param>
        public void Initialise(string userName, string password, string contentType)
        {
            Username = userName;
            Password = password;
            ContentType = contentType;
            // Digest handling is switched back on by every Initialise call, so a caller that
            // turned it off must clear it again afterwards.
            AutomaticallyProcessDigest = true;
            // With no session id, requests carry no session_id cookie until a server response sets
            // one.
            SessionId = null;
        }

        /// <summary>
        /// Automatically responds to "Digest" authorization requests
        /// </summary>
        /// <param name="req"></param>
        /// <param name="realm"></param>
        /// <param name="nonce"></param>
        /// <param name="qop"></param>
        /// <returns></returns>
        protected Dictionary<string, string> GenerateDigestHeaders(HTTPReq req, string realm, string nonce, string qop)
        {
            // URI
            Uri uri = new Uri(req.Url);
            // The same path goes into HA2 and into the uri field of the header. The server hashes
            // that field, so the two must match.
            string path = uri.AbsolutePath;

            // MD5
            global::Crestron.SimplSharp.Cryptography.MD5 md5 = global::Crestron.SimplSharp.Cryptography.MD5.Create();

            // HA1 = username:realm:password
            byte[] ha1 = md5.ComputeHash(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));

            // HA2 = method:uri
            byte[] ha2 = md5.ComputeHash(Encoding.UTF8.GetBytes(req.Method + ":" + path));

            // Other params
            string cnonce = GenerateRandomNonce();
            // A fresh cnonce is made on every call, so the nonce count always starts at its first
            // use.
            string nc = "00000001";

            // Make response based on RFC standards
            // Response = MD5(HA1:serverNonce:nonceCounter:clientNonce:qop:HA2), or MD5(HA1:serverNonce:HA2) without qop
            byte[] response = md5.ComputeHash(Encoding.UTF8.GetBytes(GetHexString(ha1) + ":" + nonce + (qop == null ? "" : ":" + nc + ":" + cnonce + ":" + qop) + ":" + GetHexString(ha2)));
            // Lowercase hex, so 16 MD5 bytes become a 32-character string as digest expects.
            string responseHexString = GetHexString(response);

            // Make a new copy of the headers
            Dictionary<string, string> copiedHeaders = new Dictionary<string, string>();
            // Headers are copied so the Authorization entry is not written into the dictionary the
            // request already holds.
            foreach (KeyValuePair<string, string> entry in req.Headers)
            {
                copiedHeaders.Add(entry.Key, entry.Value);
            }

            // Add the authorization header w/ response
            copiedHeaders["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + path + (qop == null ? "" : "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce) + "\",response=\"" + responseHexString + "\"";

            copiedHeaders["Xsess"] = "y";

            return copiedHeaders;
        }

        /// <summary>
        /// Returns a hex string from a byte array
        /// </summary>
        /// <param name="ba">Byte array</param>
        /// <returns></returns>
        protected string GetHexString(byte[] ba)
        {
            // Convert
            StringBuilder sb = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                // Two lowercase hex digits per byte, e.g. 0x0A becomes "0a".
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Generates a random client nonce
        /// </summary>
        /// <returns></returns>
        protected string GenerateRandomNonce()
        {
            var rand = new global::Crestron.SimplSharp.Cryptography.RNGCryptoServiceProvider();
            // 8 random bytes give a 16-character hex client nonce.
            byte[] bytes = new byte[8];
            rand.GetBytes(bytes);
            return GetHexString(bytes);
        }

        /// <summary>
        /// Whether a header carries credentials or session data that must not be logged.
        /// </summary>
        private static bool IsSecretHeader(string key)
        {
            // Header names are case-insensitive in HTTP, so matching ignores case. These values
            // are masked as *** in debug output.
            return string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Set-Cookie", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Send an HTTP request.  This is just a wrapper around the _sendRequest()
        /// method for backward compatibility.
        /// </summary>
        /// <param name="request">The HTTP request.</param>
        /// <param name="timeout">The request timeout.</param>
        public void SendRequest(HTTPReq request, int timeout)
        {
            // With callbacks on, the response goes to onReceivedFromServer, and the return value
            // and headers are discarded.
            _sendRequest(request, timeout, true, out UNUSED_HEADERS);
        }

        /// <summary>
        /// Send an HTTP request.
        /// </summary>
        /// <param name="request">The HTTP request.</param>
        /// <param name="timeout">The request timeout.</param>
        /// <param name="callbacks">True to enabled all CommsInterface callbacks,
        /// false to disable everything but error reporting</param>
        /// <returns>The body of the response, if callbacks was false, otherwise null.</returns>
        private string _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<string,string> responseHeaders)
        {
            string result = null;
            // On error, or when callbacks are on, callers get the placeholder instead of null.
            responseHeaders = UNUSED_HEADERS;

            try
            {
                // Cookie changes are made on req. Error callbacks below are given the caller's
                // original request.
                HTTPReq req = request.Copy();

                if (SessionId != null)
                {
                    if (!req.Headers.ContainsKey("Cookie"))
                    {
                        req.Headers.Add("Cookie", "session_id=" + SessionId);
                    }
                    else
                    {
                        string cookie = req.Headers["Cookie"];
                        // session_id is appended only if the cookie does not already name it at
                        // the start or after a ';'. Example: "a=1" becomes "a=1;session_id=X",
                        // while "session_id=Y" is left as it is.
                        if (cookie.IndexOf(";session_id=") < 0 && cookie.IndexOf("session_id=") != 0)
                        {
                            req.Headers["Cookie"] = (cookie + ";session_id=" + SessionId);
                        }
                    }
                }

                Debug("To Fetch: " + req.Url);

                if (req.Headers.Count > 0)
                {
                    Debug("Request headers:");
                    foreach (KeyValuePair<string, string> pair in req.Headers)
                    {
                        // Credential and cookie values are masked so the log never holds them.
                        Debug("Key=" + pair.Key + ", Value=" + (IsSecretHeader(pair.Key) ? "***" : pair.Value));
                    }
                }

                HTTPCommsRequest comms = CreateRequest(req);
                Debug("About to send: " + req.Url);
                HTTPCommsResponse response = comms.send(timeout);

                Debug("Response: " + response);

                // A null response is reported as code 0 with no content, distinct from the -1 used
                // for exceptions.
                if (response == null)
                {
                    if (onHttpError != null)
                        onHttpError(0, null);
                    if (onReceivedHttpError != null)
                        onReceivedHttpError(request, 0, null);
                    return null;
                }

                if (response.Headers.Count > 0)
                {
                    Debug("Response headers:");
                    foreach (KeyValuePair<string, string> pair in response.Headers)
                    {
                        Debug("Key=" + pair.Key + ", Value=" + (IsSecretHeader(pair.Key) ? "***" : pair.Value));
                    }
                }

                if (AutomaticallyProcessDigest)
                {
                    // Either the standard or the X-prefixed challenge header triggers one
                    // authorised retry.
                    if (response.Headers.ContainsKey("XWWW-Authenticate") || response.Headers.ContainsKey("WWW-Authenticate"))
                    {
                        // Skipped when the request already carried Authorization, so a rejected
                        // digest is not answered again.
                        if (!req.Headers.ContainsKey("Authorization"))
                        {
                            // Split the authentication header up
                            string authHeader;
                            if (response.Headers.ContainsKey("XWWW-Authenticate"))
                                authHeader = response.Headers["XWWW-Authenticate"];
                            else
                                authHeader = response.Headers["WWW-Authenticate"];
                            // The scheme prefix is stripped. The regex then takes each name=value
                            // pair, either quoted or up to the next comma, and quotes are removed.
                            // Example: realm="x", nonce="abc" gives realm→x and nonce→abc. A
                            // repeated name, or a missing realm or nonce, throws and is reported
                            // as -1 below.
                            authHeader = authHeader.Replace("Digest ", "");
                            MatchCollection authHeaderVariables = Regex.Matches(authHeader, "(\\w+)=(\"[^\"]*\"|[^,]*)");
                            Dictionary<string, string> authHeaderDict = authHeaderVariables.Cast<Match>().ToDictionary(pair => pair.Groups[1].Value, pair => pair.Groups[2].Value.Trim().Replace("\"", ""));
                            string qop;
                            authHeaderDict.TryGetValue("qop", out qop);

                            // Create the request
                            req = response.CommsRequest.Request;
                            // Any offered qop is answered as "auth". With no qop, the form without
                            // nc and cnonce is used.
                            req.Headers = GenerateDigestHeaders(req, authHeaderDict["realm"], authHeaderDict["nonce"], qop == null ? null : "auth");
                            comms = CreateRequest(req);
                            // From here on, the retry's response replaces the first one.
                            response = comms.send(timeout);
                        }
                    }
                }

                // Retrieve session id and save it
                if (response.Headers.ContainsKey("Set-Cookie"))
                {
                    // Each ';'-separated part becomes a name/value pair, with spaces removed from
                    // the value. A part without '=' maps to an empty string.
                    string sessionCookie = response.Headers["Set-Cookie"];
                    string[] cookieValues = sessionCookie.Split(';');
                    Dictionary<string, string> cookieDict = cookieValues.Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1].Replace(" ", "") : "");
                    if (cookieDict.ContainsKey("session_id"))
                    {
                        SessionId = cookieDict["session_id"];
                        Debug("Session cookie set");
                    }
                }

                // With callbacks off, the body and headers go back to the caller and
                // onReceivedFromServer is not raised.
                if (callbacks)
                {
                    if (onReceivedFromServer != null)
                        onReceivedFromServer(response);
                }
                else
                {
                    responseHeaders = response.Headers;
                    result = response.getBody();
                }
            }
            catch (HttpsException e)
            {
                // Exceptions without a response are reported as code -1. Those with a response
                // pass on its status and body.
                if (e.Response == null)
                {
                    reportHttpError(request, -1, null, e);
                }
                else
                {
                    reportHttpError(request, e.Response.Code, e.Response.ContentString, e);
                }
            }
            catch (HttpException e2)
            {
                if (e2.Response == null)
                {
                    reportHttpError(request, -1, null, e2);
                }
                else
                {
                    reportHttpError(request, e2.Response.Code, e2.Response.ContentString, e2);
                }
            }
            catch (Exception e3)
            {
                // Any other failure, including challenge or cookie parsing errors, is reported as
                // -1, and the method returns null.
                reportHttpError(request, -1, null, e3);
            }
            return result;
        }

        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> respHeaders;
            return GetRequest(url, headers, out respHeaders);
        }
        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string,string> respHeaders)
        {
            // Blocking GET. Returns the body, or null on failure once the error events have been
            // raised.
            return _sendRequest(new HTTPReq("GET", url, headers), 0, false, out respHeaders);
        }

        public string PostRequest(string url, string postData)
        {
            return PostPutRequest("POST", url, postData, null);
        }

        public string PostRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("POST", url, postData, headers);
        }

        public string PutRequest(string url, string postData)
        {
            return PostPutRequest("PUT", url, postData, null);
        }

        public string PutRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("PUT", url, postData, headers);
        }

        public string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers)
        {
            // headers may be null, since the two-argument overloads pass null.
            HTTPReq request = new HTTPReq(type, url, headers);
            request.Body = postData;
            Dictionary<string, string> respHeaders;
            return _sendRequest(request, 0, false, out respHeaders);
        }

        public void Connect()
        {
            // No real connection exists. Connect and Disconnect only raise the status event, and
            // IsConnected is always true.
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(true);
        }

        public void Disconnect()
        {
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(false);
        }

        public bool IsConnected
        {
            get
            {
                return true;
            }
        }

        public void SendData(byte[] data)
        {
            // The bytes are read as an ASCII URL and fetched with GET. A null or empty body raises
            // no event.
            string url = System.Text.Encoding.ASCII.GetString(data, 0, data.Length);
            string result = GetRequest(url, null);
            if (result != null && result.Length > 0 && onReceivedFromNetwork != null)
                onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(result));
        }

        public void SendData(object data)
        {
            // Anything that is not an HTTPMsg is ignored, as is any method other than POST, PUT or
            // GET. Method matching is case-sensitive.
            HTTPMsg msg = data as HTTPMsg;
            if (msg == null)
                return;

            switch (msg.Method)
            {
                case "POST":
                    {
                        string result = PostRequest(msg.Url, msg.Data, msg.Headers);
                        if (result != null && result.Length > 0 && onReceivedFromNetwork != null)
                            onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(result));
                    }
                    break;
                case "PUT": {
                        string result = PutRequest(msg.Url, msg.Data, msg.Headers);
                        if (result != null && result.Length > 0 && onReceivedFromNetwork != null)
                            onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(result));
                    }
                    break;
                case "GET": {
                        string result = GetRequest(msg.Url, msg.Headers);
                        if (result != null && result.Length > 0 && onReceivedFromNetwork != null)
                            onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(result));
                    }
                    break;
            }
        }

        #endregion Method Implementations

        private void reportHttpError(HTTPReq req, int code, string content, Exception e)
        {
            // A negative code means there was no server response, so the exception text is sent as
            // the content instead.
            if (code < 0)
            {
                content = e.ToString();
                Debug("HTTP Exception: Null response sent: " + content);
            }
            else
            {
                Debug("HTTP " + code + " Exception: " + e);
            }
            if (onHttpError != null)
                onHttpError(code, content);
            if (onReceivedHttpError != null)
                onReceivedHttpError(req, code, content);
            // Logs the caller's request, not the digest retry.
            Debug("...in response to: " + req.Method + " " + req.Url);
        }
    }
}
