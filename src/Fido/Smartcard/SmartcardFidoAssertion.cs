/*
 * Runs a FIDO2 get-assertion against the card in one smartcard reader on a background thread, and
 * reports progress and outcome only through caller-supplied delegates. Start returns at once after
 * queuing PerformAssertion. PerformAssertion engages a per-reader lock, runs preflight, picks one
 * of three assertion paths from the options the card reports, and passes the result to
 * OnAssertionComplete. Its finally block then ends the assertion, releases the lock and reports
 * the task complete, in that order. A result is a success with auth data and signature, a CTAP
 * status byte, or a caught exception.
 */
using System;
using System.Threading.Tasks;

namespace TelveTec.Fido.Smartcard
{
    partial class SmartcardFidoAssertion
    {
        /// <summary>
        /// Inputs for one assertion. ClientData is raw; preflight hashes it with SHA-256 before
        /// sending it to the card.
        /// </summary>
        public class AssertionParams
        {
            public byte[] CredentialId { get; set; }
            public byte[] ClientData { get; set; }
            public string Rpid { get; set; }
        }

        /// <summary>
        /// Every delegate here is invoked on the background thread that Start queues, not on the
        /// caller's thread.
        /// </summary>
        public class AssertionCallbacks
        {
            public Action OnNotifyAssertionStarted { get; set; }
            public Action OnNotifyAssertionEnded { get; set; }
            public Action OnNotifyProcessingCard { get; set; }
            public Action OnNotifyWaitingForCardReconnect { get; set; }
            public Action OnNotifyWaitingForBuiltInUserVerificationInteraction { get; set; }
            public Action<int> OnNotifyRetryingBuiltInUserVerification { get; set; }
            public Func<int, string> OnRequestPin { get; set; }

            public Action<AssertionResult> OnAssertionComplete { get; set; }
        }

        /// <summary>
        /// Hooks keyed by reader name: the lock is engaged before any card access and released in
        /// PerformAssertion's finally block.
        /// </summary>
        public class DeviceListenerCallbacks
        {
            public Action<string> OnEngageAssertionLock { get; set; }
            public Action<string> OnReleaseAssertionLock { get; set; }
            public Func<string, object> OnNotifyWaitingForDevice { get; set; }
            public Action<string> OnNotifyTaskComplete { get; set; }
        }

        /// <summary>
        /// Set by Start before the background work is queued, so it can be read as soon as Start
        /// returns.
        /// </summary>
        public string ReaderName { get; private set; }

        
        /// <summary>
        /// The returned object carries no outcome and the queued Task is discarded, so callers
        /// cannot await the work; results arrive only through the callbacks.
        /// </summary>
        public static SmartcardFidoAssertion Start(string readerName, AssertionParams assertionParams, AssertionCallbacks assertionCallbacks, DeviceListenerCallbacks deviceListenerCallbacks)
        {
            var task = new SmartcardFidoAssertion();
            task.ReaderName = readerName;

            Task.Run(() => task.PerformAssertion(readerName, assertionParams, assertionCallbacks, deviceListenerCallbacks));

            return task;
        }

        private void PerformAssertion(string readerName, AssertionParams assertionParams, AssertionCallbacks assertionCallbacks, DeviceListenerCallbacks deviceListenerCallbacks)
        {
            SmartcardFidoDeviceInfo deviceInfo = null;
            try
            {
                deviceListenerCallbacks.OnEngageAssertionLock(readerName);

                assertionCallbacks.OnNotifyAssertionStarted();

                // Preflight opens and closes its own connection, and returns null when the card is
                // unsupported or cannot assert this credential. The return below then skips
                // OnAssertionComplete, but the finally block still runs.
                deviceInfo = SmartcardFidoAssertionPreflight.Run(readerName, assertionParams);
                if (deviceInfo == null)
                {
                    return;
                }

                AssertionResult result;
                // Built-in verification wins when a card reports both options; a card with neither
                // option is asserted with no PIN or verification step.
                if (deviceInfo.Opts.UserVerification)
                {
                    result = SmartcardFidoAssertionWithBuiltInVerification.Run(readerName, assertionParams, assertionCallbacks);
                }
                else if (deviceInfo.Opts.ClientPin)
                {
                    result = SmartcardFidoAssertionWithPin.Run(readerName, assertionParams, assertionCallbacks, deviceListenerCallbacks);
                }
                else
                {
                    result = SmartcardFidoAssertionWithoutPin.Run(readerName, assertionParams);
                }

                assertionCallbacks.OnAssertionComplete(result);
            }

            catch (Exception ex)
            {
                // Only the message is written out; the stack trace is not.
                Console.WriteLine($"Ignoring exception thrown: {ex.Message}");
                // Past preflight the card is this run's, so the caller is given the failure; before
                // it, as for a card that fails preflight, the run ends silently.
                if (deviceInfo != null)
                {
                    assertionCallbacks.OnAssertionComplete(AssertionExceptionResult.With(ex));
                }
            }
            finally
            {
                // Runs on every exit, including the early return after preflight; the end notice
                // comes before the lock release, and task-complete comes last.
                assertionCallbacks.OnNotifyAssertionEnded();

                deviceListenerCallbacks.OnReleaseAssertionLock(readerName);

                deviceListenerCallbacks.OnNotifyTaskComplete(readerName);
            }
        }

        public class AssertionSuccessResult : AssertionResult
        {
            public byte[] AuthData { get; private set; }
            public byte[] Signature { get; private set; }

            public static AssertionSuccessResult With(byte[] authData, byte[] signature)
            {
                return new AssertionSuccessResult { AuthData = authData, Signature = signature };
            }
        }

        public class AssertionErrorResult : AssertionResult
        {
            /// <summary>
            /// Status byte reported by the card when the assertion fails.
            /// </summary>
            public byte CtapStatusCode { get; private set; }

            public static AssertionErrorResult With(byte ctapStatusCode)
            {
                return new AssertionErrorResult { CtapStatusCode = ctapStatusCode };
            }
        }

        public class AssertionExceptionResult : AssertionResult
        {
            public Exception Exception { get; private set; }

            public static AssertionExceptionResult With(Exception exception)
            {
                return new AssertionExceptionResult { Exception = exception };
            }
        }

        public class AssertionException : Exception
        {
            public AssertionException(string message) : base(message) { }
            /// <summary>
            /// Keeps the inner exception's message as its own, so the message reads the same as the
            /// wrapped one.
            /// </summary>
            public AssertionException(Exception e) : base(e.Message, e) { }
        }

    }
}
