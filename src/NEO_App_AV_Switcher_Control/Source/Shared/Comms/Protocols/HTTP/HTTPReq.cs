using System.Collections.Generic;

namespace Janus.Comms
{
    /// <summary>
    /// An HTTP request: its method, URL, headers and body.
    /// </summary>
    internal class HTTPReq
    {
        /// <param name="method">GET, POST or PUT</param>
        /// <param name="url">The full URL</param>
        /// <param name="headers">The request headers; null for none. The request keeps a copy.</param>
        public HTTPReq(string method, string url, Dictionary<string, string> headers)
        {
            Method = method;
            Url = url;
            Headers = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
        }

        public string Method { get; set; }

        public string Url { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// A copy of this request, with headers of its own.
        /// </summary>
        public HTTPReq Copy()
        {
            HTTPReq copy = new HTTPReq(Method, Url, Headers);
            copy.Body = Body;
            return copy;
        }
    }
}
