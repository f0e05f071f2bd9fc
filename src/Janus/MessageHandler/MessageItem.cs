namespace Janus.MessageHandler
{
    /// <summary>
    /// A message for the message handler's queue: the data to send, its tag, the time in ms to wait for an
    /// answer and how many more times to send it when none comes.
    /// </summary>
    internal class MessageItem
    {
        public MessageItem(string data, string tag, int timeout, int retries)
        {
            Data = data;
            Tag = tag;
            Timeout = timeout;
            Retries = retries;
        }

        public string Data { get; private set; }

        public string Tag { get; private set; }

        public int Timeout { get; private set; }

        public int Retries { get; set; }
    }
}
