using Fido2Net;
using System;
using System.Threading.Tasks;

namespace TelveTec.Fido
{
    internal class WindowsHelloDeviceAssertionTask
    {
        private byte[] credentialId;
        private byte[] clientData;
        private string rp;

        public WindowsHelloDeviceAssertionTask(FidoAssertionChallenge fidoAssertionChallenge)
        {
            credentialId = fidoAssertionChallenge.CredentialId;
            clientData = fidoAssertionChallenge.ClientData;
            rp = fidoAssertionChallenge.Rp;
        }

        /// <summary>
        /// Returns at once; the callback is invoked later on a worker thread.
        /// </summary>
        public void Run(Action<FidoAssertionResult> onAssertionComplete)
        {
            Task.Run(() =>
            {
                try
                {
                    using (FidoAssertion fidoAssertion = new FidoAssertion())
                    using (FidoDevice windowsHelloDevice = new FidoDevice())
                    {
                        // The 60-second timeout matches the fallback in
                        // FidoAssertionTask.StartAlvoNexAssertion.
                        windowsHelloDevice.SetTimeout(TimeSpan.FromSeconds(60));
                        windowsHelloDevice.Open(@"windows://hello");

                        fidoAssertion.AllowCredential(credentialId);
                        fidoAssertion.SetClientData(clientData);
                        fidoAssertion.Rp = rp;
                        // User presence is required, so the assertion waits for the user to
                        // confirm on Windows Hello.
                        fidoAssertion.SetUserPresenceRequired(true);

                        windowsHelloDevice.GetAssert(fidoAssertion, null);
                        windowsHelloDevice.Close();

                        // CreateSuccessResult reads only entry 0. Any other count, including zero,
                        // throws a plain Exception that neither catch below handles, so the
                        // callback is then not called.
                        if (fidoAssertion.Count != 1)
                        {
                            throw new Exception(String.Format("{0} signatures required", fidoAssertion.Count));
                        }

                        onAssertionComplete(FidoAssertionResult.CreateSuccessResult(fidoAssertion));
                    }
                }
                catch (FidoException fe)
                {
                    // The FIDO error code goes into FidoStatus; the CTAP branch below stores its
                    // code in CtapStatus instead.
                    onAssertionComplete(new FidoAssertionResult(FidoAssertionResultStatus.ErrorFido, fe.Code));
                }
                catch(CtapException ce)
                {
                    onAssertionComplete(new FidoAssertionResult(FidoAssertionResultStatus.ErrorCtap, ce.Code));
                }
            });
        }
    }
}
