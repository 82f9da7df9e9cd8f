/*
 * Holds the success flag and response token parsed from the finish-authentication reply.
 */
namespace TelveTec
{
	public class FinishU2FAuthenticationResponse
	{
		public bool success { get; set; }
		public string responseToken { get; set; }
	}
}
