/*
 * Watches PC/SC card readers and reports each card insertion and removal, by reader name, to an
 * assertion task manager. Start first creates an empty map of per-reader card monitors and then
 * starts a system-scope device monitor. Its Initialized event opens a card monitor for every
 * reader already present, and StatusChanged closes monitors for detached readers and opens them
 * for attached ones. Stop detaches and disposes the device monitor first, so its handlers stop
 * adding entries, and only then cancels, disposes and clears the card monitors and stops the
 * manager.
 */
using System;
using System.Collections.Generic;
using static TelveTec.Fido.Smartcard.SmartcardAssertionTaskManager;
using static TelveTec.Fido.Smartcard.SmartcardFidoAssertion;

namespace TelveTec.Fido.Smartcard
{
    internal class SmartcardDeviceListenerTask
    {
        private SmartcardAssertionTaskManager smartcardAssertionTaskManager;
        /// <summary>
        /// Keyed by reader name and holding at most one monitor per reader; CreateCardMonitor
        /// throws instead of replacing an entry.
        /// </summary>
        private Dictionary<string, PCSC.Monitoring.ISCardMonitor> cardMonitors;
        private PCSC.Monitoring.IDeviceMonitor deviceMonitor;

        public SmartcardDeviceListenerTask(AssertionParams assertionParams, AssertionCallbacks assertionCallbacks)
        {
            this.smartcardAssertionTaskManager = new SmartcardAssertionTaskManager(assertionParams, assertionCallbacks);
        }

        /// <summary>
        /// The map must exist before the device monitor starts, because the Initialized handler
        /// writes into it as soon as the monitor reports.
        /// </summary>
        public void Start()
        {
            InitializeCardMonitors();
            StartDeviceMonitor();
        }

        /// <summary>
        /// Requires a prior Start, since both the device monitor and the map are assigned only
        /// there.
        /// </summary>
        public void Stop()
        {
            StopDeviceMonitor();
            CleanUpCardMonitors();
            smartcardAssertionTaskManager.Stop();
        }

        #region Device Monitor

        private void StartDeviceMonitor()
        {
            this.deviceMonitor = PCSC.Monitoring.DeviceMonitorFactory.Instance.Create(PCSC.SCardScope.System);
            this.deviceMonitor.Initialized += DeviceMonitor_Initialized;
            this.deviceMonitor.StatusChanged += DeviceMonitor_StatusChanged;
            this.deviceMonitor.MonitorException += DeviceMonitor_MonitorException;
            this.deviceMonitor.Start();
        }

        private void StopDeviceMonitor()
        {
            // Handlers are removed before Cancel, so events raised while the monitor winds down no
            // longer reach this class.
            this.deviceMonitor.MonitorException -= DeviceMonitor_MonitorException;
            this.deviceMonitor.StatusChanged -= DeviceMonitor_StatusChanged;
            this.deviceMonitor.Initialized -= DeviceMonitor_Initialized;
            this.deviceMonitor.Cancel();
            this.deviceMonitor.Dispose();
        }

        #endregion

        #region Card Monitors

        private void InitializeCardMonitors()
        {
            this.cardMonitors = new Dictionary<string, PCSC.Monitoring.ISCardMonitor>();
        }

        private void CreateCardMonitor(string readerName)
        {
            // A reader name that is already monitored raises InvalidOperationException, which
            // propagates out of the device monitor event handler that asked for it.
            if (this.cardMonitors.ContainsKey(readerName))
            {
                throw new InvalidOperationException("A card monitor already exists for the reader [" + readerName + "].");
            }

            var cardMonitor = PCSC.Monitoring.MonitorFactory.Instance.Create(PCSC.SCardScope.System);
            cardMonitor.CardInserted += CardMonitor_CardInserted;
            cardMonitor.CardRemoved += CardMonitor_CardRemoved;
            cardMonitor.MonitorException += CardMonitor_MonitorException;
            // Added before Start, so a monitor whose start fails is still released with the others.
            this.cardMonitors.Add(readerName, cardMonitor);
            cardMonitor.Start(readerName);
        }

        private void DestroyCardMonitor(string readerName)
        {
            // An unknown reader name leaves cardMonitor null, so detaching a reader that was never
            // monitored is a no-op.
            this.cardMonitors.TryGetValue(readerName, out var cardMonitor);
            if (cardMonitor == null)
            {
                return;
            }
            cardMonitor.MonitorException -= CardMonitor_MonitorException;
            cardMonitor.CardRemoved -= CardMonitor_CardRemoved;
            cardMonitor.CardInserted -= CardMonitor_CardInserted;
            cardMonitor.Cancel();
            cardMonitor.Dispose();
            this.cardMonitors.Remove(readerName);
        }

        private void CleanUpCardMonitors()
        {
            // Each monitor loses its handlers before it is cancelled and disposed, and the map is
            // then emptied so a later Start can refill it.
            lock (this.cardMonitors)
            {
                foreach (var entry in this.cardMonitors)
                {
                    var cardMonitor = entry.Value;
                    cardMonitor.MonitorException -= CardMonitor_MonitorException;
                    cardMonitor.CardRemoved -= CardMonitor_CardRemoved;
                    cardMonitor.CardInserted -= CardMonitor_CardInserted;
                    cardMonitor.Cancel();
                    cardMonitor.Dispose();
                }
                this.cardMonitors.Clear();
            }
        }

        #endregion

        #region Device Monitor Event Handlers

        private void DeviceMonitor_Initialized(object sender, PCSC.Monitoring.DeviceChangeEventArgs e)
        {
            foreach (var reader in e.AllReaders)
            {
                CreateCardMonitor(reader);
            }
        }

        private void DeviceMonitor_StatusChanged(object sender, PCSC.Monitoring.DeviceChangeEventArgs e)
        {
            // Detached readers are handled before attached ones, so a reader named in both lists
            // of one event ends with a new monitor instead of a duplicate-key exception.
            foreach (var reader in e.DetachedReaders)
            {
                DestroyCardMonitor(reader);
            }
            foreach (var reader in e.AttachedReaders)
            {
                CreateCardMonitor(reader);
            }
        }

        private void DeviceMonitor_MonitorException(object sender, PCSC.Monitoring.DeviceMonitorExceptionEventArgs e)
        {
        }

        #endregion

        #region Card Monitor Event Handlers

        private void CardMonitor_CardInserted(object sender, PCSC.Monitoring.CardStatusEventArgs e)
        {
            // Only the reader name is passed on; the manager decides what to do with a newly
            // inserted card.
            this.smartcardAssertionTaskManager.NotifyDeviceConnected(e.ReaderName);
        }

        private void CardMonitor_CardRemoved(object sender, PCSC.Monitoring.CardStatusEventArgs e)
        {
            this.smartcardAssertionTaskManager.NotifyDeviceDisconnected(e.ReaderName);
        }

        private void CardMonitor_MonitorException(object sender, PCSC.Exceptions.PCSCException exception)
        {

        }

        #endregion
    }
}
