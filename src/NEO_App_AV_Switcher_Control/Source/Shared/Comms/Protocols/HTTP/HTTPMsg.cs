using System.Collections.Generic;

namespace Tinderbox
{
    /// <summary>
    /// A message for an HTTP client's SendData(object): the method (GET, POST or PUT), URL, body and headers.
    /// </summary>
    internal class HTTPMsg
    {
        public string Method { get; set; }

        public string Url { get; set; }

        public string Data { get; set; }

        public Dictionary<string, string> Headers { get; set; }
    }
}
