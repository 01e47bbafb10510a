/*
 * Creates a thread with the given name and priority but does not start it; the caller must call
 * Start.
 */
using System.Threading;

namespace LanraTec.Common.Threading
{
    public static class ThreadHelper
    {
        public static Thread CreateThread(ThreadStart process, string name, ThreadPriority priority = ThreadPriority.Normal)
        {
            return new Thread(process)
            {
                Name = name,
                Priority = priority,
            };
        }
    }
}
