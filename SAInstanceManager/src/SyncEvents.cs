/*
 * Holds the two wait handles Run waits on: an auto-reset new-item event at index 0 and a
 * manual-reset exit event at index 1.
 */
using System.Threading;

namespace SAInstanceManager
{
    public class SyncEvents
    {
        private EventWaitHandle mNewItemEvent;
        private EventWaitHandle mExitThreadEvent;
        private WaitHandle[] mEventsArray;

        public SyncEvents()
        {
            mNewItemEvent = new AutoResetEvent(false);
            mExitThreadEvent = new ManualResetEvent(false);

            // Run breaks only on index 1, so the order of this array must stay fixed.
            mEventsArray = new WaitHandle[2];
            mEventsArray[0] = mNewItemEvent;
            mEventsArray[1] = mExitThreadEvent;

        }

        public EventWaitHandle GetExitThreadEvent()
        {
            return mExitThreadEvent;
        }

        public EventWaitHandle GetNewItemEvent()
        {
            return mNewItemEvent;
        }

        public WaitHandle[] GetEventsArray()
        {
            return mEventsArray;
        }
    }
}
