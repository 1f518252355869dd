using System;
using System.Diagnostics;
using Telrevex.UNC_Authenticator;

namespace Telrevex.Util
{
	/// <summary>
	/// Connects a share through the system's network login, the "net use" command.
	/// </summary>
	public static class UNCAccessWithCredentials
	{
		public static bool Connect(string share)
		{
			return NetUse(Quote(share));
		}

		/// <summary>
		/// Connects the share with this login; it is remembered across restarts only when save is true.
		/// </summary>
		public static void SaveCredential(string share, string userName, string password, bool save)
		{
			NetUse(Quote(share) + " " + Quote(password) + " /user:" + Quote(userName) + " /persistent:" + (save ? "yes" : "no"));
		}

		/// <summary>
		/// An empty value stays as "", so net use still finds each argument in its place.
		/// </summary>
		private static string Quote(string value)
		{
			return value.Length == 0 ? "\"\"" : UNCAuthenticator.QuoteArgument(value);
		}

		private static bool NetUse(string args)
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo("net.exe", "use " + args);
				psi.CreateNoWindow = true;
				psi.UseShellExecute = false;
				using (Process p = Process.Start(psi))
				{
					p.WaitForExit();
					return p.ExitCode == 0;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
