/*
 * Callback signature that receives the AsyncTimer instance which fired it.
 */
namespace Janus.Timer
{
    delegate void TimerCallback(AsyncTimer firedBy);
}
