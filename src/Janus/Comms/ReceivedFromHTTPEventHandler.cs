/*
 * Callback signature delivering one HTTP response, which also exposes its originating request.
 */
namespace Janus.Comms
{
    delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
}
