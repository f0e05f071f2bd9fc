namespace Janus.Comms
{
    /// <summary>
    /// The comms object that carries out one HTTP request.
    /// </summary>
    internal abstract class HTTPCommsRequest
    {
        protected HTTPCommsRequest(HTTPReq request)
        {
            Request = request;
        }

        /// <summary>
        /// The request that this object carries out.
        /// </summary>
        public HTTPReq Request { get; private set; }

        /// <summary>
        /// Send the request and wait for its response.
        /// </summary>
        /// <param name="timeout">The request timeout; 0 for the client's own.</param>
        /// <returns>The response, whatever its status code.</returns>
        public abstract HTTPCommsResponse send(int timeout);
    }
}
