/*
 * Keeps one running copy per user session by holding a named mutex. TryAcquire creates and owns
 * the mutex only when no other process holds that name; the returned guard must live for the whole
 * run. Dispose releases it once.
 */
using System;
using System.Threading;

namespace DraviDex.Desktop
{
    public sealed class SingleInstanceGuard : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _owned;

        private SingleInstanceGuard(Mutex mutex)
        {
            _mutex = mutex;
            _owned = true;
        }

        public static bool TryAcquire(string name, out SingleInstanceGuard guard)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Mutex name is required.", "name");
            bool createdNew;
            // If the name already exists, ownership is not granted even though initiallyOwned is
            // true, so the handle is closed and false is returned.
            var mutex = new Mutex(true, name, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                guard = null;
                return false;
            }
            guard = new SingleInstanceGuard(mutex);
            return true;
        }

        public static string DefaultName
        {
            get
            {
                // Local namespace is scoped to the Windows user session and
                // does not require Administrator or a named-object privilege.
                return "Local\\DRAVIDEX-Win7-Lite-" + Environment.UserName;
            }
        }

        public void Dispose()
        {
            // The flag makes Dispose safe to call more than once.
            if (!_owned) return;
            _owned = false;
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* calling thread does not own the mutex */ }
            _mutex.Dispose();
        }
    }
}
