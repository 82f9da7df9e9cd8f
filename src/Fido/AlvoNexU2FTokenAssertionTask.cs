/*
 * Polls the device list every 500 ms with a WPF dispatcher timer. For each newly seen device path
 * it starts one device assertion task, and every task shares the same challenge and callbacks.
 * Tasks are keyed by path, so each device is tried once until Stop stops them all and clears the
 * dictionary. The lock serializes ticks with Start and Stop.
 */
using Fido2Net;
using AlvoNex.Util.Logger;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace TelveTec.Fido
{
    class AlvoNexU2FTokenAssertionTask
    {
        public class Callbacks
        {
            public Func<List<FidoDeviceInfo>> OnGetDeviceList { get; set; }
            public Func<int, string> OnRequestPin { get; set; }
            public Action OnNotifyWaitingForUserInteraction { get; set; }
            public Action<FidoAssertionResult> OnAssertionComplete { get; set; }
        }

        private Dictionary<string, AlvoNexU2FDeviceAssertionTask> alvoNexAssertionTasksDictionary;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so ticks
        /// run there.
        /// </summary>
        private DispatcherTimer deviceScanDispatcherTimer;

        private readonly object lockObj = new object();

        private FidoAssertionChallenge fidoAssertionChallenge;
        private Callbacks callbacks;
        private Logger logger;

        public AlvoNexU2FTokenAssertionTask(FidoAssertionChallenge fidoAssertionChallenge, Callbacks callbacks, Logger logger)
        {
            this.alvoNexAssertionTasksDictionary = new Dictionary<string, AlvoNexU2FDeviceAssertionTask>();

            this.deviceScanDispatcherTimer = new DispatcherTimer();
            this.deviceScanDispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            this.deviceScanDispatcherTimer.Tick += DeviceScanDispatcherTimer_Tick;

            this.fidoAssertionChallenge = fidoAssertionChallenge;
            this.callbacks = callbacks;
            this.logger = logger;
        }

        public void Start()
        {
            lock (lockObj)
            {
                deviceScanDispatcherTimer.Start();
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (deviceScanDispatcherTimer.IsEnabled)
                {
                    deviceScanDispatcherTimer.Stop();
                }

                foreach (KeyValuePair<string, AlvoNexU2FDeviceAssertionTask> entry in alvoNexAssertionTasksDictionary)
                {
                    entry.Value.Stop();
                }

                // Clearing after stopping means a later Start treats every device as new and
                // starts fresh tasks for them.
                alvoNexAssertionTasksDictionary.Clear();
            }
        }

        private void DeviceScanDispatcherTimer_Tick(object sender, EventArgs e)
        {
            lock (lockObj)
            {
                foreach (FidoDeviceInfo fidoDeviceInfo in callbacks.OnGetDeviceList())
                {
                    if (fidoDeviceInfo.Path.Equals("windows://hello"))
                        continue;

                    // A path already present is never restarted, even after its task has finished.
                    // Entries are removed only by Stop.
                    if (!alvoNexAssertionTasksDictionary.ContainsKey(fidoDeviceInfo.Path))
                    {
                        AlvoNexU2FDeviceAssertionTask task = new AlvoNexU2FDeviceAssertionTask(fidoDeviceInfo, fidoAssertionChallenge);
                        // Start returns at once, so device I/O does not block the tick while the
                        // lock is held.
                        task.Start(callbacks.OnRequestPin, callbacks.OnNotifyWaitingForUserInteraction, callbacks.OnAssertionComplete);
                        alvoNexAssertionTasksDictionary[fidoDeviceInfo.Path] = task;
                    }
                }
            }
        }
    }
}
