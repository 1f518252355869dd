// Stand-in for Windows' network login ("net use"), which UNCAccessWithCredentials calls:
//   net use "\\server\share" ["password" /user:"name" /persistent:yes|no]
// \\server\share is the folder /server/share here (MONO_IOMAP=all). The connection succeeds, exit
// code 0, only when that folder exists; a login given with it is kept under HKCU Network\<share>,
// with Remembered 1 or 0 as /persistent asked.
using System;
using System.IO;
using Microsoft.Win32;

static class Net
{
	static int Main(string[] args)
	{
		if (args.Length < 2 || args[0] != "use")
			return 1;
		// Mono's launcher halves a run of backslashes in the command line, so "\\server" arrives
		// as "\server".
		string share = args[1].StartsWith(@"\") && !args[1].StartsWith(@"\\") ? "\\" + args[1] : args[1];
		if (!Directory.Exists(share))
		{
			Console.Error.WriteLine("The network path was not found: " + share);
			return 2;
		}
		string user = null;
		bool remembered = false;
		foreach (string arg in args)
		{
			if (arg.StartsWith("/user:"))
				user = arg.Substring(6);
			else if (arg.StartsWith("/persistent:"))
				remembered = arg.Substring(12) == "yes";
		}
		if (user != null)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Network\" + share.Replace('\\', '$')))
			{
				key.SetValue("UserName", user);
				key.SetValue("Password", args[2]);
				key.SetValue("Remembered", remembered ? 1 : 0);
			}
		}
		return 0;
	}
}
