// Stand-in for the Crestron SDK's Crestron.SimplSharp.Net.Https client: the Http stand-in's code with
// HTTPS's names; it checks the server's certificate when HostVerification or PeerVerification is true.
using System;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType
    {
        Get,
        Post,
        Put,
    }

    public class HttpsClientRequest : HttpClientRequest
    {
        public new RequestType RequestType
        {
            get { return (RequestType)base.RequestType; }
            set { base.RequestType = (Http.RequestType)value; }
        }
    }

    public class HttpsClientResponse : HttpClientResponse
    {
    }

    public class HttpsException : HttpException
    {
        public HttpsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class HttpsClient : HttpClient
    {
        public bool HostVerification { get; set; }

        public bool PeerVerification { get; set; }

        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            HttpsClientResponse response = new HttpsClientResponse();
            try
            {
                Send(request, response, HostVerification || PeerVerification);
            }
            catch (HttpException e)
            {
                throw new HttpsException(e.Message, e.InnerException);
            }
            return response;
        }
    }
}
