/*
 * Base class that binds the subclass's abstract Handle methods into a SmartcardFidoAssertion
 * callback set and runs the assertion through a SmartcardDeviceListenerTask. The Handle methods
 * are invoked by that listener, not by this class. Start and Stop lock the same object and use the
 * listener field as the running marker. While a listener exists a repeated Start does nothing, and
 * Stop followed by Start creates a fresh listener.
 */
using AlvoNex.Util.Logger;

namespace TelveTec.Fido.Smartcard
{
    abstract class SmartcardAssertionTask
    {
        private byte[] credentialId;
        private byte[] clientData;
        private string rpid;
        /// <summary>
        /// Non-null exactly while the task is running; it is set in Start and cleared in Stop.
        /// </summary>
        private SmartcardDeviceListenerTask deviceListenerTask;

        protected abstract void HandleNotifyAssertionStarted();
        protected abstract void HandleNotifyAssertionEnded();
        protected abstract void HandleNotifyProcessingCard();
        protected abstract void HandleNotifyWaitingForCardReconnect();
        protected abstract void HandleNotifyWaitingForBuiltInUserVerificationInteraction();
        protected abstract void HandleNotifyRetryingBuiltInUserVerification(int retryCount);
        /// <summary>
        /// Returns the PIN for the given retry count.
        /// </summary>
        protected abstract string HandleRequestPin(int retryCount);
        protected abstract void HandleAssertionComplete(SmartcardFidoAssertion.AssertionResult result);

        private readonly object lockObj = new object();

        public SmartcardAssertionTask(byte[] credentialId, byte[] clientData, string rpid)
        {
            this.credentialId = credentialId;
            this.clientData = clientData;
            this.rpid = rpid;
        }

        /// <summary>
        /// Being private, this constructor forces subclasses to use the one that takes the
        /// credential id, client data and rpid.
        /// </summary>
        private SmartcardAssertionTask() { }

        public void Start()
        {
            lock (lockObj)
            {
                // A second Start while running is ignored. It does not restart the listener or
                // pick up new parameters.
                if (deviceListenerTask != null)
                    return;

                SmartcardFidoAssertion.AssertionParams assertionParams = new SmartcardFidoAssertion.AssertionParams
                {
                    CredentialId = credentialId,
                    ClientData = clientData,
                    Rpid = rpid
                };

                // The method groups bind to this instance's overrides, so the subclass
                // implementations receive every notification.
                SmartcardFidoAssertion.AssertionCallbacks assertionCallbacks = new SmartcardFidoAssertion.AssertionCallbacks
                {
                    OnNotifyAssertionStarted = HandleNotifyAssertionStarted,
                    OnNotifyAssertionEnded = HandleNotifyAssertionEnded,
                    OnNotifyProcessingCard = HandleNotifyProcessingCard,
                    OnNotifyWaitingForCardReconnect = HandleNotifyWaitingForCardReconnect,
                    OnNotifyWaitingForBuiltInUserVerificationInteraction = HandleNotifyWaitingForBuiltInUserVerificationInteraction,
                    OnNotifyRetryingBuiltInUserVerification = HandleNotifyRetryingBuiltInUserVerification,
                    OnRequestPin = HandleRequestPin,
                    OnAssertionComplete = HandleAssertionComplete
                };

                deviceListenerTask = new SmartcardDeviceListenerTask(assertionParams, assertionCallbacks);
                deviceListenerTask.Start();
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (deviceListenerTask == null)
                    return;

                deviceListenerTask.Stop();
                // Clearing the field lets a later Start create a new listener.
                deviceListenerTask = null;
            }
        }
    }
}
