using TelveTec.Fido;

namespace TelveTec
{
    /// <summary>
    /// The security-key window of the offline page: the challenge comes from the stored policy and
    /// the assertion is verified here, by OfflineFidoAssertion.
    /// </summary>
    public class OfflineFidoAuthenticationWindow : FidoAuthenticationWindow
    {
        private readonly OfflineFidoAssertion offlineFidoAssertion;

        public OfflineFidoAuthenticationWindow(OfflineAuthenticationContext context) : base(context.IsRemote)
        {
            this.Result = Result.Unknown;
            this.offlineFidoAssertion = new OfflineFidoAssertion(context.Sid);
        }

        protected override FidoAssertionChallenge GenerateFidoAssertionChallenge()
        {
            return offlineFidoAssertion.CreateChallenge();
        }

        protected override void HandleFidoAssertionResult(FidoAssertionResult fidoAssertionResult)
        {
            this.Result = fidoAssertionResult.Status == FidoAssertionResultStatus.Success && offlineFidoAssertion.Verify(fidoAssertionResult)
                ? Result.Success
                : Result.Error;
            this.Dispatcher.Invoke(() => Close());
        }
    }
}
