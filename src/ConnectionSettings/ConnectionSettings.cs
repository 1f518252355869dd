namespace Telrevex.ConnectionSettings
{
	public class ConnectionSettings
	{
		/// <summary>
		/// Whether the login dialog may be shown; true unless the program turns it off.
		/// </summary>
		public static bool ShowDialog = true;
	}
}
