namespace TelveTec
{
	/// <summary>
	/// The offline inputs plus the request token of the transaction the online page signs in to;
	/// nothing here is validated.
	/// </summary>
	public class OnlineAuthenticationContext : OfflineAuthenticationContext
	{

		public string RequestToken { get; set; }
	}
}
