// Connects the share given on the command line as a program using the library does:
//   mono Example.exe <share> [<user> <password>]
// With a login, no dialog is shown and the login is stored with mapdrv.
using System;
using Telrevex.UNC_Authenticator;
using Telrevex.Util.Log;

class ConsoleLogger : ILogger
{
	public void Log(Level level, string message)
	{
		Console.WriteLine(level + ": " + message);
	}
}

static class Example
{
	static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: Example.exe <share> [<user> <password>]");
			return 1;
		}
		try
		{
			// A program that has the login asks for no dialog.
			Telrevex.ConnectionSettings.ConnectionSettings.ShowDialog = args.Length < 3;
			UNCAuthenticator authenticator = args.Length > 2
				? new UNCAuthenticator("Example", args[0], args[1], args[2])
				: new UNCAuthenticator("Example", args[0]);
			authenticator.Logger = new ConsoleLogger();
			authenticator.InstallDirectory = AppDomain.CurrentDomain.BaseDirectory;
			authenticator.DialogTitle = "Shared folder";
			authenticator.DialogHeading = "Log in to " + args[0];
			authenticator.DialogUser = "User name";
			authenticator.DialogPassword = "Password";
			authenticator.DialogSavePassword = "Save password";
			authenticator.DialogOk = "OK";
			authenticator.DialogCancel = "Cancel";

			authenticator.Connect();
			Console.WriteLine("Connected; through the helper service: " + UNCAuthenticator.ConnectFromConnector
				+ ", through mapdrv: " + UNCAuthenticator.ConnectFromMapDrv);
			if (args.Length > 2)
				Console.WriteLine("StoreCredentials: " + authenticator.StoreCredentials(args[1], args[2]));
			Console.WriteLine("Disconnect: " + authenticator.Disconnect());
			authenticator.Shutdown();
			return 0;
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
			return 2;
		}
	}
}
