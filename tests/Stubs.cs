using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Telrevex.UNC_Authenticator;
using Telrevex.Util.Log;

/// <summary>
/// Starts the helper service stand-in on port 20050 for the tests, and gives each test a folder
/// under a temporary root, the UNC path of that folder, and a mapdrv.exe that records each call
/// before running the stand-in.
/// </summary>
public class Stubs : IDisposable
{
	public const string MND = @"software\Evritra\MND\";
	public readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	public readonly string Root = Path.Combine(Path.GetTempPath(), "unc-" + Guid.NewGuid().ToString("N"));
	public readonly List<string> Apps = new List<string> { "TMFDTEMPKEY" };
	private readonly Process service;

	public Stubs()
	{
		Directory.CreateDirectory(Root);
		ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Bin, "UNCService.exe"));
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		service = Process.Start(psi);
		service.StandardOutput.ReadLine();
	}

	public string Unc(string name)
	{
		return "\\" + Path.Combine(Root, name).Replace('/', '\\');
	}

	public string Folder(string name)
	{
		return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
	}

	/// <summary>
	/// An authenticator for a new application name whose mapdrv calls are written, one line each,
	/// to the file that Calls reads.
	/// </summary>
	public UNCAuthenticator Authenticator(string share, TestLog log, params string[] login)
	{
		string app = "app-" + Guid.NewGuid().ToString("N");
		Apps.Add(app);
		string install = Folder(app) + "/";
		File.WriteAllText(install + "mapdrv.exe", "#!/bin/sh\nprintf '[%s]' \"$@\" >> \"$0.calls\"\necho >> \"$0.calls\"\nexec mono '" + Path.Combine(Bin, "mapdrv.exe") + "' \"$@\"\n");
		Process.Start("chmod", "+x " + install + "mapdrv.exe").WaitForExit();
		UNCAuthenticator authenticator = login.Length == 0 ? new UNCAuthenticator(app, share) : new UNCAuthenticator(app, share, login[0], login[1]);
		authenticator.Logger = log;
		authenticator.InstallDirectory = install;
		return authenticator;
	}

	public string[] Calls(UNCAuthenticator authenticator)
	{
		string file = Path.Combine(Root, App(authenticator), "mapdrv.exe.calls");
		return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
	}

	public static string App(UNCAuthenticator authenticator)
	{
		return (string)typeof(UNCAuthenticator).GetField("appName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(authenticator);
	}

	public static RegistryKey Key(string name)
	{
		return Registry.LocalMachine.OpenSubKey(MND + name);
	}

	/// <summary>
	/// Runs connect on its own thread and answers each login dialog it opens; returns what it threw.
	/// </summary>
	public static Exception WithDialogs(Action connect, Action<Form, TextBox[]> answer)
	{
		Exception thrown = null;
		Thread thread = new Thread(() => { try { connect(); } catch (Exception ex) { thrown = ex; } });
		thread.Start();
		while (!thread.Join(200))
		{
			Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
			if (form != null)
				form.Invoke((MethodInvoker)(() => answer(form, Controls(form).OfType<TextBox>().ToArray())));
		}
		return thrown;
	}

	public static Control[] Controls(Control parent)
	{
		return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c))).ToArray();
	}

	public void Dispose()
	{
		service.Kill();
		foreach (string app in Apps)
			Registry.LocalMachine.DeleteSubKeyTree(MND + app, false);
		foreach (string login in Registry.CurrentUser.CreateSubKey("Network").GetSubKeyNames().Where(n => n.Contains(Path.GetFileName(Root))))
			Registry.CurrentUser.DeleteSubKeyTree(@"Network\" + login);
		Directory.Delete(Root, true);
	}
}

/// <summary>
/// The caller's logger: keeps the messages, and can run an action on the first one that contains
/// a text, such as making a share reachable once the library turns to the network.
/// </summary>
public class TestLog : ILogger
{
	public readonly List<string> Messages = new List<string>();
	private string trigger;
	private Action action;

	public TestLog On(string text, Action then)
	{
		trigger = text;
		action = then;
		return this;
	}

	public void Log(Level level, string message)
	{
		Messages.Add(message);
		if (trigger != null && message.Contains(trigger))
		{
			trigger = null;
			action();
		}
	}
}
