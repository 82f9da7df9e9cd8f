/*
 * Adapts the abstract smartcard assertion task to a caller-supplied set of delegates. Each Handle
 * method that the base class wires into the smartcard assertion forwards to one delegate in
 * Callbacks, and the final result is turned into a FidoAssertionResult. Besides the delegates and
 * the logger, the only state kept is the latest built-in user verification retry count. It is
 * stored when a retry is announced and passed on with the next waiting notification.
 */
using Fido2Net;
using AlvoNex.Util.Logger;
using TelveTec.Fido.Smartcard;
using System;

namespace TelveTec.Fido
{
    class AlvoNexSmartcardAssertionTask : SmartcardAssertionTask
    {
        /// <summary>
        /// Every property is invoked without a null check, so all of them must be assigned before
        /// the base task is started.
        /// </summary>
        public class Callbacks
        {
            public Action OnNotifyAssertionStarted { get; set; }
            public Action OnNotifyAssertionEnded { get; set; }
            public Action OnNotifyProcessingCard { get; set; }
            public Func<int, string> OnRequestPin { get; set; }
            public Action OnNotifyWaitingForUserInteraction { get; set; }
            public Action<int> OnNotifyWaitingForBuiltInUserVerificationInteraction { get; set; }
            public Action<FidoAssertionResult> OnAssertionComplete { get; set; }
        }

        private Callbacks callbacks;

        private Logger logger;

        /// <summary>
        /// Starts at 0, so a waiting notification that comes before any retry reports 0.
        /// </summary>
        private int userVerificationRetryCount;

        public AlvoNexSmartcardAssertionTask(byte[] credentialId, byte[] clientData, string rpid, Callbacks callbacks, Logger logger) : base(credentialId, clientData, rpid)
        {
            this.callbacks = callbacks;
            this.logger = logger;
            this.userVerificationRetryCount = 0;
        }

        protected override string HandleRequestPin(int retryCount)
        {
            return callbacks.OnRequestPin(retryCount);
        }

        protected override void HandleNotifyAssertionStarted()
        {
            callbacks.OnNotifyAssertionStarted();
        }

        protected override void HandleNotifyAssertionEnded()
        {
            callbacks.OnNotifyAssertionEnded();
        }

        protected override void HandleNotifyProcessingCard()
        {
            callbacks.OnNotifyProcessingCard();
        }

        /// <summary>
        /// The reconnect wait goes through the generic user-interaction delegate, because Callbacks
        /// has no separate reconnect entry.
        /// </summary>
        protected override void HandleNotifyWaitingForCardReconnect()
        {
            callbacks.OnNotifyWaitingForUserInteraction();
        }

        protected override void HandleNotifyWaitingForBuiltInUserVerificationInteraction()
        {
            callbacks.OnNotifyWaitingForBuiltInUserVerificationInteraction(userVerificationRetryCount);
        }

        /// <summary>
        /// Only records the count and forwards nothing; the caller sees it with the next built-in
        /// verification waiting notification.
        /// </summary>
        protected override void HandleNotifyRetryingBuiltInUserVerification(int retryCount)
        {
            userVerificationRetryCount = retryCount;
        }

        /// <summary>
        /// Each branch calls OnAssertionComplete once. A null result fails every type test and
        /// falls into the last branch, as does any subtype not listed here.
        /// </summary>
        protected override void HandleAssertionComplete(SmartcardFidoAssertion.AssertionResult result)
        {
            if (result is SmartcardFidoAssertion.AssertionSuccessResult successResult)
            {
                callbacks.OnAssertionComplete(FidoAssertionResult.CreateSuccessResult(successResult.Signature, successResult.AuthData));
            }
            else if (result is SmartcardFidoAssertion.AssertionErrorResult errorResult)
            {
                // The raw code is cast to CtapStatus, so a number with no named member is still
                // passed through as its numeric value.
                callbacks.OnAssertionComplete(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, (CtapStatus)errorResult.CtapStatusCode));
            }
            else if (result is SmartcardFidoAssertion.AssertionExceptionResult exceptionResult)
            {
                logger.Log(string.Format("Exception result yielded:\n{0}", exceptionResult.Exception), SeverityLevel.Warning);
                callbacks.OnAssertionComplete(new FidoAssertionResult(FidoAssertionResultStatus.Error));
            }
            else
            {
                logger.Log(string.Format("Unexpected assertion result: {0}", result), SeverityLevel.Warning);
                callbacks.OnAssertionComplete(new FidoAssertionResult(FidoAssertionResultStatus.Error));
            }
            
        }
    }
}
