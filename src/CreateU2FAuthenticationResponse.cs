/*
 * Maps the JSON returned when a U2F authentication starts: a request id, a username and nested
 * credential request options with the challenge, relying party id, allowed credentials, user
 * verification and extensions.
 */
using System.Collections.Generic;

namespace TelveTec
{
	public class CreateU2FAuthenticationResponse
	{
		public string requestId { get; set; }
		public string username { get; set; }
        public Request request { get; set; }
        public class Request
        {
			public PublicKeyCredentialRequestOptions publicKeyCredentialRequestOptions { get; set; }
			public string username { get; set; }
		}
		public class PublicKeyCredentialRequestOptions
		{
			public string challenge { get; set; }
			public string rpId { get; set; }
			public List<Credential> allowCredentials { get; set; }
			public class Credential
			{
				public string type { get; set; }
				public string id { get; set; }
			}
			public string userVerification { get; set; }
			/// <summary>
			/// Typed as object, so whatever JSON the extensions hold is kept without a fixed shape.
			/// </summary>
			public object extensions { get; set; }
			public class Extensions
			{
				public string appId { get; set; }
			}
		}
    }
}
