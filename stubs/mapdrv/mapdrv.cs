// Stand-in for mapdrv.exe, the drive-mapping tool:
//   /store <name> /unc "<path>" /user "<u>" /pwd "<p>" /timeout <n> /s
//       keeps the settings as values UNC, User, Password, Timeout under HKLM software\Evritra\MND\<name>
//   /connect <name> ... /s    maps it: exit 0 when the key exists and its UNC folder is reachable here
//                             (\\server\share is the folder /server/share under MONO_IOMAP=all)
//   /disconnect <name>        drops the mapping: exit 0 when there was one
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class MapDrv
{
	const string Root = @"software\Evritra\MND\";
	static readonly string[] Switches = { "/store", "/connect", "/disconnect", "/unc", "/user", "/pwd", "/timeout", "/s" };

	static int Main(string[] args)
	{
		Dictionary<string, string> options = new Dictionary<string, string>();
		for (int i = 0; i < args.Length; i++)
		{
			bool hasValue = i + 1 < args.Length && Array.IndexOf(Switches, args[i + 1].ToLowerInvariant()) < 0;
			options[args[i].ToLowerInvariant()] = hasValue ? args[++i] : "";
		}
		string name;
		if (options.TryGetValue("/store", out name))
		{
			// Mono's launcher halves a run of backslashes in the command line, so "\\server"
			// arrives as "\server".
			string unc = options["/unc"];
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root + name))
			{
				key.SetValue("UNC", unc.StartsWith(@"\") && !unc.StartsWith(@"\\") ? "\\" + unc : unc);
				key.SetValue("User", options["/user"]);
				key.SetValue("Password", options["/pwd"]);
				key.SetValue("Timeout", options["/timeout"]);
			}
			return 0;
		}
		if (options.TryGetValue("/connect", out name))
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root + name, true))
			{
				string unc = key == null ? null : key.GetValue("UNC") as string;
				if (unc == null || !Directory.Exists(unc))
					return 2;
				key.SetValue("Connected", 1);
				return 0;
			}
		}
		if (options.TryGetValue("/disconnect", out name))
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root + name, true))
			{
				if (key == null || key.GetValue("Connected") == null)
					return 2;
				key.DeleteValue("Connected");
				return 0;
			}
		}
		Console.Error.WriteLine("usage: mapdrv /store|/connect|/disconnect <name> ...");
		return 1;
	}
}
