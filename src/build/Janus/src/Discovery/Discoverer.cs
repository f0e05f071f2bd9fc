/*
 * Base for discovering devices of type T: subclasses start and stop the search and call
 * RaiseDiscovery once for each device found. RaiseDiscovery hands that device to any OnDiscovery
 * subscribers.
 */
namespace Janus.Discovery
{
    internal abstract class Discoverer<T>
    {
        public delegate void DiscoveryEventHandler(T device);

        /// <summary>
        /// Raised for each device that discovery finds.
        /// </summary>
        public event DiscoveryEventHandler OnDiscovery;

        public abstract void StartDiscovery();

        public abstract void StopDiscovery();

        protected void RaiseDiscovery(T device)
        {
            DiscoveryEventHandler handler = OnDiscovery;
            if (handler != null)
            {
                handler(device);
            }
        }
    }
}
