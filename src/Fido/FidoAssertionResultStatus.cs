/*
 * FIDO assertion outcomes, separating generic errors from FIDO and CTAP ones.
 */
namespace TelveTec.Fido
{
    public enum FidoAssertionResultStatus
    {
        Success,
        Error,
        ErrorFido,
        ErrorCtap
    };
}
