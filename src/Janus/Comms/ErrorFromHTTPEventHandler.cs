/*
 * Callback signature carrying an HTTP request with its status code and content.
 */
namespace Janus.Comms
{
    delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);
}
