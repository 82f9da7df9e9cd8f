/*
 * Groups the logger, configuration, Sid, usage scenario and remote flag as settable values, with
 * no logic.
 */
namespace TelveTec
{
	public class OfflineAuthenticationContext
	{

		public AlvoNex.Util.Logger.Logger Logger { get; set; }

		public Configuration Configuration { get; set; }

		public string Sid { get; set; }

		public UsageScenario UsageScenario { get; set; }

		public bool IsRemote { get; set; }
	}
}
