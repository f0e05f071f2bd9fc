// Stand-in for the Crestron SDK's Crestron.SimplSharp.Net.Http client (HttpClient, its requests, responses
// and headers), over System.Net.Http: Dispatch returns the response whatever its status code, and throws
// HttpException, with a null Response, when no response came. HttpsClient (Https.cs) runs on the same code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType
    {
        Get,
        Post,
        Put,
    }

    public class UrlParser
    {
        private readonly string _url;

        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class HttpHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public string ContentType { get; set; }

        public string FirstHeader { get; set; }

        public void SetHeaderValue(string key, string value)
        {
            _headers[key] = value;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HttpClientRequest
    {
        public HttpClientRequest()
        {
            Header = new HttpHeaders();
        }

        public UrlParser Url { get; set; }

        public RequestType RequestType { get; set; }

        public byte[] ContentBytes { get; set; }

        public string ContentString
        {
            set { ContentBytes = value == null ? null : Encoding.UTF8.GetBytes(value); }
        }

        public HttpHeaders Header { get; private set; }
    }

    public class HttpClientResponse
    {
        public HttpClientResponse()
        {
            Header = new HttpHeaders();
        }

        public int Code { get; set; }

        public HttpHeaders Header { get; private set; }

        public byte[] ContentBytes { get; set; }

        public string ContentString
        {
            get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); }
        }
    }

    public class HttpException : Exception
    {
        public HttpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public HttpClientResponse Response { get; set; }
    }

    public class HttpClient : IDisposable
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string UserAgent { get; set; }

        public bool KeepAlive { get; set; }

        public string Accept { get; set; }

        /// <summary>Seconds, used while TimeoutEnabled is set.</summary>
        public int Timeout { get; set; }

        public bool TimeoutEnabled { get; set; }

        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            HttpClientResponse response = new HttpClientResponse();
            Send(request, response, true);
            return response;
        }

        /// <summary>
        /// Sends the request and fills in the response; checks the server's certificate when verify is set.
        /// </summary>
        protected void Send(HttpClientRequest request, HttpClientResponse response, bool verify)
        {
            SocketsHttpHandler handler = new SocketsHttpHandler();
            handler.UseCookies = false;
            if (!verify)
            {
                handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(handler))
            using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString().ToUpperInvariant()), request.Url.ToString()))
            {
                if (TimeoutEnabled && Timeout > 0)
                {
                    client.Timeout = TimeSpan.FromSeconds(Timeout);
                }
                if (request.ContentBytes != null)
                {
                    message.Content = new ByteArrayContent(request.ContentBytes);
                    if (request.Header.ContentType != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Header.ContentType);
                    }
                }
                message.Headers.ConnectionClose = !KeepAlive;
                if (UserAgent != null)
                {
                    message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                }
                if (Accept != null)
                {
                    message.Headers.TryAddWithoutValidation("Accept", Accept);
                }
                if (UserName != null)
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
                }
                foreach (KeyValuePair<string, string> header in request.Header)
                {
                    message.Headers.Remove(header.Key);
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                HttpResponseMessage reply;
                try
                {
                    reply = client.Send(message);
                }
                catch (Exception e)
                {
                    throw new HttpException(e.Message, e);
                }
                using (reply)
                {
                    response.Code = (int)reply.StatusCode;
                    response.Header.FirstHeader = "HTTP/" + reply.Version + " " + response.Code + " " + reply.ReasonPhrase;
                    foreach (KeyValuePair<string, HeaderStringValues> header in reply.Headers.NonValidated.Concat(reply.Content.Headers.NonValidated))
                    {
                        response.Header.SetHeaderValue(header.Key, header.Value.ToString());
                    }
                    response.ContentBytes = reply.Content.ReadAsByteArrayAsync().Result;
                }
            }
        }

        /// <summary>Each Send makes and frees its own connection: nothing is held between requests.</summary>
        public void Dispose()
        {
        }
    }
}
