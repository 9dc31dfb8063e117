/*
 * Holds a named system mutex without blocking, so a second holder with the same name sees Acquired
 * as false. Dispose releases the mutex only when it was acquired.
 */
using System;
using System.Threading;

namespace SytaNorUpdate;

public sealed class SingleInstance : IDisposable
{
    private readonly Mutex? _mutex;
    public bool Acquired { get; }

    private SingleInstance(Mutex? mutex, bool acquired)
    {
        _mutex = mutex;
        Acquired = acquired;
    }

    public static SingleInstance Acquire(string name)
    {
        var mutex = new Mutex(false, name);
        try
        {
            var acquired = mutex.WaitOne(0);
            return new SingleInstance(mutex, acquired);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner exited without releasing it. The wait
            // still grants ownership, so this counts as acquired.
            return new SingleInstance(mutex, true);
        }
        catch
        {
            mutex.Dispose();
            return new SingleInstance(null, false);
        }
    }

    public void Dispose()
    {
        if (_mutex == null)
            return;
        try
        {
            if (Acquired)
                _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
        _mutex.Dispose();
    }
}
