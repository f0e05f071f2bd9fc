/*
 * Acquire calls Lock on a private Sync and returns itself, so disposing it calls Unlock.
 */
using System;

namespace Janus.Utils
{
	internal class Locker : IDisposable
	{
		private Sync _sync = new Sync();

        public Locker() {}

		public IDisposable Acquire()
		{
			_sync.Lock();
			return this;
		}

		public void Dispose()
		{
			_sync.Unlock();
		}
	}
}
