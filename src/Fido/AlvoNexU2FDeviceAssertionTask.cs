/*
 * Runs one assertion against a single FIDO device on a thread-pool task. Start opens the device
 * with a 70-second timeout and first probes, without requiring user presence, whether the
 * credential is usable there. It then runs the real assertion with user presence, asking for a PIN
 * if the device has one. Whether the device is still open acts as shared state across the methods:
 * a result is reported only while it is open, and the device is closed before the callback runs.
 * After Stop, or after a silent close, nothing is reported.
 */
using Fido2Net;
using System;
using System.Threading.Tasks;

namespace TelveTec.Fido
{
    class AlvoNexU2FDeviceAssertionTask
    {
        private FidoDeviceInfo fidoDeviceInfo;

        private byte[] credentialId;

        private byte[] clientData;

        private string rp;

        private FidoDeviceManager fidoDeviceManager;

        // Set by Stop, so a device that Start opens only after Stop has run is closed again.
        private volatile bool stopped;

        /// <summary>
        /// The three delegates are stored by Start on the worker task, not in the constructor.
        /// </summary>
        private Func<int, string> onRequestPin;

        private Action onNotifyWaitingForUserInteraction;

        private Action<FidoAssertionResult> onAssertionComplete;

        /// <summary>
        /// Only copies the credential id, client data and rp out of the challenge; no device is
        /// opened until Start.
        /// </summary>
        public AlvoNexU2FDeviceAssertionTask(FidoDeviceInfo fidoDeviceInfo, FidoAssertionChallenge fidoAssertionChallenge)
        {
            this.fidoDeviceInfo = fidoDeviceInfo;
            this.credentialId = fidoAssertionChallenge.CredentialId;
            this.clientData = fidoAssertionChallenge.ClientData;
            this.rp = fidoAssertionChallenge.Rp;
        }

        /// <summary>
        /// Returns at once. All work, including storing the callbacks, runs on a thread-pool task,
        /// so every callback is invoked from that thread rather than the caller's.
        /// </summary>
        public void Start(Func<int, string> onRequestPin, Action onNotifyWaitingForUserInteraction, Action<FidoAssertionResult> onAssertionComplete)
        {
            Task.Run(() =>
            {
                try
                {
                    this.onRequestPin = onRequestPin;
                    this.onNotifyWaitingForUserInteraction = onNotifyWaitingForUserInteraction;
                    this.onAssertionComplete = onAssertionComplete;

                    fidoDeviceManager = new FidoDeviceManager();
                    fidoDeviceManager.InitializeDevice(fidoDeviceInfo.Path, TimeSpan.FromSeconds(70));
                    // The device is closed without reporting anything if Stop has already run, or
                    // if the probe fails, including when the device did not open.
                    if (stopped || !CanAssert())
                    {
                        fidoDeviceManager.DestroyDevice();
                        return;
                    }

                    using (FidoAssertion fidoAssertion = new FidoAssertion())
                    {
                        fidoAssertion.AllowCredential(credentialId);
                        fidoAssertion.SetClientData(clientData);
                        fidoAssertion.Rp = rp;
                        // Unlike the probe in CanAssert, the real assertion requires user
                        // presence.
                        fidoAssertion.SetUserPresenceRequired(true);

                        if (fidoDeviceManager.HasPin())
                        {
                            AssertWithPin(fidoAssertion);
                        }
                        else
                        {
                            AssertWithoutPin(fidoAssertion);
                        }

                        // A closed device here means an error was already reported, or the device
                        // was closed silently or by Stop, so nothing more is sent.
                        if (!fidoDeviceManager.IsDeviceOpen)
                        {
                            return;
                        }

                        // Success needs exactly one assertion in the response; zero or several are
                        // reported as InternalError.
                        if (fidoAssertion.Count != 1)
                        {
                            NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, FidoStatus.InternalError));
                            return;
                        }

                        NotifyAssertionCompleteAndCloseDevice(FidoAssertionResult.CreateSuccessResult(fidoAssertion));
                    }
                }
                catch (Exception)
                {
                    // Any unexpected exception becomes InternalError, which is still reported only
                    // if the device is open.
                    NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, FidoStatus.InternalError));
                }
            });
        }

        /// <summary>
        /// The flag is set before the device is closed. A Start that has not yet reached its
        /// stopped check will then close its own device. The close runs on a separate task, and
        /// fidoDeviceManager may still be null if Start has not created it yet.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            Task.Run(() =>
            {
                fidoDeviceManager?.DestroyDevice();
            });
        }

        /// <summary>
        /// Probes with a silent assertion. Success, or a FidoException with UserPresenceRequired,
        /// means the device holds the credential. Any other error, or a closed device, returns
        /// false.
        /// </summary>
        private bool CanAssert()
        {
            if (!fidoDeviceManager.IsDeviceOpen)
            {
                return false;
            }

            using (FidoAssertion fidoAssertion = new FidoAssertion())
            {
                fidoAssertion.AllowCredential(credentialId);
                fidoAssertion.SetClientData(clientData);
                fidoAssertion.Rp = rp;
                fidoAssertion.SetUserPresenceRequired(false);

                try
                {
                    fidoDeviceManager.GetAssert(fidoAssertion);
                    return true;
                }
                catch (FidoException ex)
                {
                    return ex.Code == FidoStatus.UserPresenceRequired;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Allows up to five PIN attempts. Each PinInvalid raises pinRetryCount; after the fifth
        /// wrong PIN the count is 5, the loop ends and PinInvalid is reported. A null PIN ends at
        /// once with PinAuthInvalid.
        /// </summary>
        private void AssertWithPin(FidoAssertion fidoAssertion)
        {
            bool isAssertOk = false;
            int pinRetryCount = 0;

            do
            {
                if (!fidoDeviceManager.IsDeviceOpen)
                {
                    return;
                }

                // pinRetryCount is the number of wrong PINs so far, so the first prompt gets 0.
                string pin = onRequestPin(pinRetryCount);
                // The prompt may block for a long time. If the device was closed meanwhile, for
                // example by Stop, the method returns without reporting.
                if (!fidoDeviceManager.IsDeviceOpen)
                {
                    return;
                }

                if (pin == null)
                {
                    NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, CtapStatus.PinAuthInvalid));
                    return;
                }

                try
                {
                    // The caller is notified before GetAssert, because that call waits for the
                    // user to touch the device.
                    onNotifyWaitingForUserInteraction();
                    fidoDeviceManager.GetAssert(fidoAssertion, pin);
                    isAssertOk = true;
                }
                catch (FidoException ex)
                {
                    // There is no return here. The loop goes round again, and the closed-device
                    // check at its top then ends it, because reporting closed the device.
                    NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, ex.Code));
                }
                catch (CtapException ex)
                {
                    if (ex.Code == CtapStatus.PinInvalid)
                    {
                        isAssertOk = false;
                        pinRetryCount++;

                        // In a do-while, continue jumps to the condition, so the five-attempt
                        // limit is still enforced.
                        continue;
                    }
                    if (ex.Code == CtapStatus.NoCredentials)
                    {
                        // NoCredentials closes the device without reporting, so this device drops
                        // out with no result.
                        fidoDeviceManager.DestroyDevice();
                    }
                    else
                    {
                        NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, ex.Code));
                    }
                    return;
                }

            }
            while (!isAssertOk && pinRetryCount < 5);

            // Reached without success only when five wrong PINs have used up the attempts.
            if (!isAssertOk)
            {
                NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, CtapStatus.PinInvalid));
            }
        }

        /// <summary>
        /// Makes a single attempt with the same error mapping as AssertWithPin. On success the
        /// device stays open, so Start reports the result.
        /// </summary>
        private void AssertWithoutPin(FidoAssertion fidoAssertion)
        {
            if (!fidoDeviceManager.IsDeviceOpen)
            {
                return;
            }

            try
            {
                onNotifyWaitingForUserInteraction();

                fidoDeviceManager.GetAssert(fidoAssertion);
            }
            catch (FidoException ex)
            {
                NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, ex.Code));
            }
            catch (CtapException ex)
            {
                if (ex.Code == CtapStatus.NoCredentials)
                {
                    fidoDeviceManager.DestroyDevice();
                }
                else
                {
                    NotifyAssertionCompleteAndCloseDevice(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, ex.Code));
                }
            }
        }

        /// <summary>
        /// Acts as the reporting gate. It returns silently when the device is already closed, and
        /// it closes the device before invoking the callback.
        /// </summary>
        private void NotifyAssertionCompleteAndCloseDevice(FidoAssertionResult fidoAssertionResult)
        {
            if (!fidoDeviceManager.IsDeviceOpen)
            {
                return;
            }

            fidoDeviceManager.DestroyDevice();

            onAssertionComplete(fidoAssertionResult);
        }
    }
}
