using System.Collections.Generic;

namespace Janus.Comms
{
    interface HTTPResp
    {
        HTTPReq Request { get; }

        int StatusCode { get; }
        
        string StatusMessage { get; }
        
        Dictionary<string, string> Headers { get; }

        byte[] getBytes(); // Get the response body as a byte array

        string getBody(); // Get the response body as a string
    }
}
