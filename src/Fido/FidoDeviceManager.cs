/*
 * Wraps one Fido2Net device so it is opened once, queried for assertions and PIN state, and torn
 * down once. IsDeviceOpen guards both ends. A second InitializeDevice call keeps the first device,
 * and DestroyDevice does its teardown at most once per open. GetAssert and HasPin use the device
 * field without any check, so they need a prior InitializeDevice.
 */
using System;

namespace TelveTec.Fido
{
    internal class FidoDeviceManager
    {
        private Fido2Net.FidoDevice fidoDevice;
        private readonly object lockObject = new object();
        public bool IsDeviceOpen { get; private set; }

        public void InitializeDevice(string path, TimeSpan timeout)
        {
            if (IsDeviceOpen)
            {
                return;
            }

            IsDeviceOpen = true;
            fidoDevice = new Fido2Net.FidoDevice();
            fidoDevice.Open(path);
            fidoDevice.SetTimeout(timeout);
        }

        /// <summary>
        /// This destroys the fido device calling cancel and close before disposing
        /// </summary>
        public void DestroyDevice()
        {
            lock (lockObject)
            {
                if (!IsDeviceOpen)
                {
                    return;
                }

                // The flag is cleared before teardown, so a second call returns early even if the
                // steps below fail.
                IsDeviceOpen = false;

                // Cancel Fido processes
                try
                {
                    // Each step has its own try, so a failure in cancel or close still lets the
                    // later steps run. All exceptions are discarded.
                    fidoDevice.Cancel();
                }
                catch (Exception) { }

                // Try closing the fido session
                try
                {
                    fidoDevice.Close();
                }
                catch (Exception) { }

                // Dispose
                try
                {
                    fidoDevice.Dispose();
                }
                catch (Exception) { }

                fidoDevice = null;
            }
        }

        public void GetAssert(Fido2Net.FidoAssertion fidoAssertion, string pin = null)
        {
            fidoDevice.GetAssert(fidoAssertion, pin);
        }

        public bool HasPin()
        {
            return fidoDevice.HasPin;
        }
    }
}
