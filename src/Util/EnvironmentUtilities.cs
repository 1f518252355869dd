using System.Collections.Generic;

namespace Telrevex.Util
{
	public static class EnvironmentUtilities
	{
		/// <summary>
		/// Shares that could not be connected, keyed by their upper-cased path.
		/// </summary>
		public static readonly Dictionary<string, string> FailedRepository = new Dictionary<string, string>();
	}
}
