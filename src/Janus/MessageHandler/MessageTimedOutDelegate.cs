/*
 * Callback signature that receives the MessageItem which timed out.
 */
namespace Janus.MessageHandler
{
    delegate void MessageTimedOutDelegate(MessageItem msg);
}
