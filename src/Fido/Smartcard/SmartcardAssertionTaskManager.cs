using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using static TelveTec.Fido.Smartcard.SmartcardFidoAssertion;

namespace TelveTec.Fido.Smartcard
{
    /// <summary>
    /// Turns reader connect and disconnect notifications into at most one smartcard assertion task.
    /// It debounces the events and hands out the locks that stop tasks running in parallel.
    /// </summary>
    internal class SmartcardAssertionTaskManager
    {       
        // Assertion events are handled asynchronously. Hence it's necessary to ensure that events are atomic.
        // We have packed them in a lock. We must access these assets through the provided lock
        private readonly ReaderLock assertionLock = new ReaderLock();
        private readonly ReaderLock deviceWaitLock = new ReaderLock();

        private SmartcardFidoAssertion.AssertionParams assertionParams;
        private SmartcardFidoAssertion.AssertionCallbacks assertionCallbacks;
        private SmartcardFidoAssertion assertionTask;
        // Keep track of connected devices since windows may raise multiple connect statuses for the same device
        private HashSet<string> connectedReaders;
        // Needs to debounce multiple device connected statuses for the same connection attempt
        private Timer timer;

        public SmartcardAssertionTaskManager(AssertionParams assertionParams, AssertionCallbacks assertionCallbacks)
        {
            this.assertionParams = assertionParams;
            this.assertionCallbacks = assertionCallbacks;
            assertionTask = null;
            connectedReaders = new HashSet<string>();

            timer = new Timer();
            // One-shot timer of 1500 ms that every notification restarts. Events at 0, 0.4 and 0.9
            // s are therefore handled once, at 2.4 s.
            timer.Interval = 1500;
            timer.Enabled = false;
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
        }

        public void NotifyDeviceConnected(string readerName)
        {
            lock(connectedReaders)
            {
                timer.Stop();
                timer.Start();
                // The set absorbs repeated connects for the same reader.
                connectedReaders.Add(readerName);
            }
        }

        public void NotifyDeviceDisconnected(string readerName)
        {
            lock(connectedReaders)
            {
                timer.Stop();
                timer.Start();
                // Disconnects also restart the timer, so the set is evaluated only after the burst
                // ends.
                connectedReaders.Remove(readerName);
            }
        }

        /// <summary>
        /// Stops the debounce timer, so a card event seen before the listener stopped starts no task.
        /// </summary>
        public void Stop()
        {
            lock (connectedReaders)
            {
                timer.Stop();
            }
        }

        private void HandleCardConnectedStatusChanged()
        {
            lock (connectedReaders)
            {
                if (connectedReaders.Count == 0)
                {
                    return;
                }

                // With several readers present, the one picked follows set enumeration order, not
                // necessarily arrival order.
                string readerName = connectedReaders.Last();
                // Only one task exists at a time. Readers other than its own are dropped by the
                // Clear below.
                if (assertionTask == null)
                {
                    // Start a new assertion task
                    assertionTask = SmartcardFidoAssertion.Start(readerName, assertionParams, assertionCallbacks, new SmartcardFidoAssertion.DeviceListenerCallbacks
                    {
                        OnEngageAssertionLock = (r) => HandleEngageAssertionLock(r),
                        OnReleaseAssertionLock = (r) => HandleReleaseAssertionLock(r),
                        OnNotifyWaitingForDevice = (r) => HandleAssertionTaskWaitingForDevice(r),
                        OnNotifyTaskComplete = (r) => HandleAssertionTaskComplete(r)
                    });
                }
                else if(assertionTask.ReaderName == readerName)
                {
                    // Notify existing assertion task that a card connected (if it's waiting for a device)
                    NotifyCardConnected(readerName);
                }

                // Cleared after each pass, so a reader is seen again only after a new connect
                // event.
                connectedReaders.Clear();
            }
        }

        private void HandleAssertionTaskComplete(string readerName)
        {
            lock (connectedReaders)
            {
                assertionTask = null;
            }
        }

        // We need to block parallel assertion calls, we've opted in to only allow one assertion at a time
        private void HandleEngageAssertionLock(string readerName) {
            // A second reader engaging while another holds the lock gets a ReaderLockException.
            lock (assertionLock) {
                if (assertionLock.ReaderName != null) {
                    throw new ReaderLockException("Assertion lock already engaged by reader [" + assertionLock.ReaderName + "]");
                }

                assertionLock.ReaderName = readerName;
            }
        }

        // Releases lock only for current task
        private void HandleReleaseAssertionLock(string readerName)
        {
            lock (assertionLock)
            {
                // Only the owning reader releases. A release from any other reader is ignored.
                if (assertionLock.ReaderName == readerName)
                {
                    assertionLock.ReaderName = null;
                }
            }
        }

        // Service the request. Handle one device at a time
        // We don't want more than one assertion task to be waiting at a time
        private object HandleAssertionTaskWaitingForDevice(string readerName) {
            // Only one task may wait at a time. The returned object is the one NotifyCardConnected
            // pulses, and clearing ReaderName there marks the wait as serviced.
            lock (deviceWaitLock) {
                if (deviceWaitLock.ReaderName != null) {
                    throw new ReaderLockException("Already waiting for card to connect to reader [" + deviceWaitLock.ReaderName + "]");
                }

                deviceWaitLock.ReaderName = readerName;
                return deviceWaitLock;
            }
        }

        // Notifies we have a connected smartcard (this allows the waiting thread to stop waiting)
        private void NotifyCardConnected(string readerName)
        {
            lock (deviceWaitLock)
            {
                if (deviceWaitLock.ReaderName == readerName)
                {
                    deviceWaitLock.ReaderName = null;
                    // Pulse wakes only a thread already in Monitor.Wait on this object. With no
                    // waiter, the pulse is lost.
                    System.Threading.Monitor.Pulse(deviceWaitLock);
                }
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread pool thread, hence the locking in the
            // handler.
            HandleCardConnectedStatusChanged();
        }

        // Class for wrapping reader names we own
        public class ReaderLock
        {
            public string ReaderName { get; set; }
        }
    
        // SmartcardAssertionTaskManager errors
        public class ReaderLockException : Exception
        {
            public ReaderLockException(string message) : base(message) { }
        }

    }
}
