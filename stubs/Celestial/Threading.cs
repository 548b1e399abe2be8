// Stand-in for the maker's Celestial.Threading library, which no registry serves: only the
// members that ajaxLib calls, written from its callers.
using System;
using System.Threading;

namespace Celestial.Threading
{
    public static class CThreadFuncs
    {
        public static void LockAndExecute(object lock_obj, Action a)
        {
            lock (lock_obj)
            {
                a();
            }
        }

        public static void SleepAWhile()
        {
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// A piece of work and its state, to be run by CThreadPool.
    /// </summary>
    public class CCallBackItem
    {
        public CCallBackItem(WaitCallback cb, object state = null)
        {
            this.cb = cb;
            this.state = state;
        }

        internal WaitCallback cb { get; private set; }
        internal object state { get; private set; }
    }

    /// <summary>
    /// Runs queued work on the runtime's thread pool.
    /// </summary>
    public class CThreadPool
    {
        private static readonly CThreadPool _shared = new CThreadPool();

        public static CThreadPool GetSharedInstance()
        {
            return _shared;
        }

        public void Add(CCallBackItem item)
        {
            ThreadPool.QueueUserWorkItem(item.cb, item.state);
        }
    }
}
