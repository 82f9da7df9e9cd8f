/*
 * Two U2F calls keyed by token id; finishing also takes a data string.
 */
namespace TelveTec
{
    public interface IAlvoNexApplicationIframeClient
    {
        CreateU2FAuthenticationResponse CreateU2FAuthentication(string u2fTokenId);
        FinishU2FAuthenticationResponse FinishU2FAuthentication(string u2fTokenId, string data);
    }
}
