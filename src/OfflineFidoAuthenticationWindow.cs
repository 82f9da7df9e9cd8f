using TelveTec.Fido;
using System;

namespace TelveTec
{
    public class OfflineFidoAuthenticationWindow : FidoAuthenticationWindow
    {
        public OfflineFidoAuthenticationWindow(OfflineAuthenticationContext context) : base(context.IsRemote)
        {
        }

        protected override FidoAssertionChallenge GenerateFidoAssertionChallenge()
        {
            throw new NotImplementedException();
        }

        protected override void HandleFidoAssertionResult(FidoAssertionResult fidoAssertionResult)
        {
            throw new NotImplementedException();
        }
    }
}
