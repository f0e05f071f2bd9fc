/*
 * Wraps an HTTP client with write-only settings; callers create a request with NewRequest, fill it
 * in, then pass it to Dispatch, which returns the response.
 */
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    interface ICrestronClient
    {
        string UserName { set; }

        string Password { set; }

        string UserAgent { set; }

        bool KeepAlive { set; }

        string Accept { set; }

        int Timeout { set; }

        bool TimeoutEnabled { set; }

        ICrestronClientRequest NewRequest();

        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }
}
