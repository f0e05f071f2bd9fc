/*
 * Gives callers an explicit Lock/Unlock pair over one CCriticalSection, so every Lock must be
 * matched by an Unlock.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.Utils
{
	/// <summary>
	/// Wraps a critical section that can be entered and left explicitly.
	/// </summary>
	internal class Sync : IDisposable
	{
        public Sync()
		{
		}

		#region fields
		/// <summary>
		/// Makes a second Dispose call do nothing.
		/// </summary>
		bool _disposed = false;
        private CCriticalSection _lock = new CCriticalSection();
		#endregion fields

        public void Lock()
        {
            _lock.Enter();
        }

        public void Unlock()
        {
            _lock.Leave();
        }

        #region Disposable
		~Sync()
		{
			Dispose(false);
		}

		/// <summary>
		/// The lock is disposed only when disposing is true, which happens through Dispose(); the
		/// finalizer passes false and leaves it alone.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!_disposed)
			{
				if (disposing)
				{
					_lock.Dispose();
				}
				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from running on an object that has already been disposed.
			GC.SuppressFinalize(this);
		}
        #endregion Disposable
	}
}
