using System;

namespace Janus.Timer
{
    /// <summary>
    /// A one-shot timer: calls Callback once, on a thread of the pool, when the time given to CreateTimer or
    /// Start has passed. A new call starts it over.
    /// </summary>
    internal class AsyncTimer : IDisposable
    {
        private readonly string _name;
        private System.Threading.Timer _timer;

        public AsyncTimer(string name)
        {
            _name = name;
            _timer = new System.Threading.Timer(_onTimer);
        }

        public TimerCallback Callback { get; set; }

        public void CreateTimer(int ms)
        {
            Start(ms);
        }

        public void Start(int ms)
        {
            System.Threading.Timer timer = _timer;
            if (timer != null)
            {
                timer.Change(ms, System.Threading.Timeout.Infinite);
            }
        }

        public void Stop()
        {
            Start(System.Threading.Timeout.Infinite);
        }

        public void Dispose()
        {
            System.Threading.Timer timer = _timer;
            _timer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        private void _onTimer(object state)
        {
            TimerCallback callback = Callback;
            if (callback != null)
            {
                callback(this);
            }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
