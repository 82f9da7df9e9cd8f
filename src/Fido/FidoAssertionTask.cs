using Fido2Net;
using System;
using System.Collections.Generic;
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
            alvoNexU2FTokenAssertionTask.Start();
            alvoNexSmartcardAssertionTask.Start();
            // This 60-second delay is never cancelled. After 60 s the handler receives
            // ActionTimeout even if a result was already delivered, so onHandleFidoAssertionResult
            // can be called more than once.
            Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(_ => { FinishAlvoNexAssertionWithResult(new FidoAssertionResult(FidoAssertionResultStatus.Error, CtapStatus.ActionTimeout)); });            
        }

        public void StopAlvoNexAssertion()
        {
            // Reached from every completion path and from the timeout, so it can run several times
            // for one assertion.
            alvoNexSmartcardAssertionTask.Stop();
            alvoNexU2FTokenAssertionTask.Stop();            
        }

        private void FinishAlvoNexAssertionWithResult(FidoAssertionResult fidoAssertionResult)
        {
            // Both tasks are stopped before the result is passed on, whichever of them produced
            // it.
            StopAlvoNexAssertion();
            onHandleFidoAssertionResult(fidoAssertionResult);
        }
    }
}
