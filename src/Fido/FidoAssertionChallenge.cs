/*
 * Holds the credential ID, client data and relying party for one assertion request.
 */
namespace TelveTec.Fido
{
    public class FidoAssertionChallenge
    {
        public byte[] CredentialId { get; set; }
        public byte[] ClientData { get; set; }
        public string Rp { get; set; }
    }
}
