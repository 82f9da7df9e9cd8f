using Fido2Net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelveTec.Fido
{
    /// <summary>
    /// Runs Windows Hello on its own, or the U2F token and smartcard tasks together, where the
    /// first result delivered wins.
    /// </summary>
    internal class FidoAssertionTask
    {
        private FidoAssertionChallenge fidoAssertionChallenge;
        private Action<FidoAssertionResult> onHandleFidoAssertionResult;

        private AlvoNexU2FTokenAssertionTask alvoNexU2FTokenAssertionTask;
        private AlvoNexSmartcardAssertionTask alvoNexSmartcardAssertionTask;

        private int resultDelivered;
        private CancellationTokenSource timeoutCancellation;

        public FidoAssertionTask(FidoAssertionChallenge fidoAssertionChallenge, Func<List<FidoDeviceInfo>> onGetDeviceList, Func<int, string> onRequestPin , Action onNotifyProcessingCard, Action onNotifyWaitingForUserInteraction, Action<int> onNotifyWaitingForBuiltInUserVerificationInteraction, Action<FidoAssertionResult> onHandleFidoAssertionResult, AlvoNex.Util.Logger.Logger logger)
        {   
            this.fidoAssertionChallenge= fidoAssertionChallenge;
            this.onHandleFidoAssertionResult = onHandleFidoAssertionResult;

            // Both tasks report through FinishAlvoNexAssertionWithResult, which stops both before
            // handing the result on.
            alvoNexU2FTokenAssertionTask = new AlvoNexU2FTokenAssertionTask(fidoAssertionChallenge, new AlvoNexU2FTokenAssertionTask.Callbacks {
                OnGetDeviceList = onGetDeviceList,
                OnRequestPin = onRequestPin,
                OnNotifyWaitingForUserInteraction = onNotifyWaitingForUserInteraction,
                OnAssertionComplete = (fidoAssertionResult) => FinishAlvoNexAssertionWithResult(fidoAssertionResult)
            }, logger);

            alvoNexSmartcardAssertionTask = new AlvoNexSmartcardAssertionTask(fidoAssertionChallenge.CredentialId, fidoAssertionChallenge.ClientData, fidoAssertionChallenge.Rp, new AlvoNexSmartcardAssertionTask.Callbacks
            {
                OnNotifyAssertionStarted = onNotifyProcessingCard,
                OnNotifyAssertionEnded = onNotifyWaitingForUserInteraction,
                OnNotifyProcessingCard = onNotifyProcessingCard,
                OnRequestPin = onRequestPin,
                OnNotifyWaitingForUserInteraction = onNotifyWaitingForUserInteraction,
                OnNotifyWaitingForBuiltInUserVerificationInteraction = onNotifyWaitingForBuiltInUserVerificationInteraction,
                OnAssertionComplete = (fidoAssertionResult) => FinishAlvoNexAssertionWithResult(fidoAssertionResult)

            }, logger);
        }

        public void StartWindowsHelloAssertion()
        {
            WindowsHelloDeviceAssertionTask windowsHelloDeviceAssertionTask = new WindowsHelloDeviceAssertionTask(fidoAssertionChallenge);

            windowsHelloDeviceAssertionTask.Run(onHandleFidoAssertionResult);
        }

        public void StartAlvoNexAssertion()
        {
            resultDelivered = 0;
            timeoutCancellation = new CancellationTokenSource();
            alvoNexU2FTokenAssertionTask.Start();
            alvoNexSmartcardAssertionTask.Start();
            // Without a result within 60 seconds the run ends with ActionTimeout. The first result
            // of the run cancels this delay, so the handler is called once.
            Task.Delay(TimeSpan.FromSeconds(60), timeoutCancellation.Token).ContinueWith(_ => { FinishAlvoNexAssertionWithResult(new FidoAssertionResult(FidoAssertionResultStatus.Error, CtapStatus.ActionTimeout)); }, TaskContinuationOptions.OnlyOnRanToCompletion);            
        }

        public void StopAlvoNexAssertion()
        {
            // Reached from the first result of a run and from the window that stops it, so it can
            // run twice for one assertion.
            alvoNexSmartcardAssertionTask.Stop();
            alvoNexU2FTokenAssertionTask.Stop();            
        }

        private void FinishAlvoNexAssertionWithResult(FidoAssertionResult fidoAssertionResult)
        {
            // Only the first result of a run is passed on. Both tasks are stopped before it is,
            // whichever of them produced it.
            if (Interlocked.Exchange(ref resultDelivered, 1) == 1)
            {
                return;
            }
            timeoutCancellation.Cancel();
            StopAlvoNexAssertion();
            onHandleFidoAssertionResult(fidoAssertionResult);
        }
    }
}
