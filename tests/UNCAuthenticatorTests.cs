using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Telrevex.UNC_Authenticator;
using Telrevex.Util;
using Xunit;
using Settings = Telrevex.ConnectionSettings.ConnectionSettings;

public class UNCAuthenticatorTests : IClassFixture<Stubs>
{
	private readonly Stubs stubs;
	private readonly TestLog log = new TestLog();

	public UNCAuthenticatorTests(Stubs stubs)
	{
		this.stubs = stubs;
		Settings.ShowDialog = false;
	}

	/// <summary>
	/// True only when exactly one recorded key equals the path upper-cased, with slashes and
	/// backslashes treated alike: /tmp/unc-ab/missing matches \TMP\UNC-AB\MISSING.
	/// </summary>
	private bool Failed(string path)
	{
		return EnvironmentUtilities.FailedRepository.Keys.Count(k => k.Replace('/', '\\') == path.ToUpperInvariant().Replace('/', '\\')) == 1;
	}

	[Fact]
	public void CreateNeedsAnApplicationAndAShare()
	{
		// A null application name, or a null or empty share, is rejected at construction.
		Assert.Throws<NullReferenceApplicationIDException>(() => new UNCAuthenticator(null, @"\\srv\share"));
		Assert.Throws<ConnectionFailureException>(() => new UNCAuthenticator("app", null));
		Assert.Throws<ConnectionFailureException>(() => new UNCAuthenticator("app", "", "user", "pwd"));
	}

	[Fact]
	public void ReachableShareConnectsWithoutMapdrv()
	{
		// The folder exists before Connect, so no mapdrv call is expected.
		stubs.Folder("reachable");
		UNCAuthenticator authenticator = stubs.Authenticator(stubs.Unc("reachable"), log);
		authenticator.Connect();
		Assert.Empty(stubs.Calls(authenticator));
	}

	[Fact]
	public void DialogCancelRecordsTheShareAndOkConnectsWithTheLogin()
	{
		Settings.ShowDialog = true;
		UNCAuthenticator cancelled = stubs.Authenticator(stubs.Unc("Cancelled"), log);
		cancelled.DialogTitle = "Shared folder";
		string title = null;
		// Connect runs on another thread while this code answers the dialog; Cancel must throw and
		// record the share as failed.
		Exception thrown = Stubs.WithDialogs(cancelled.Connect, (form, boxes) =>
		{
			title = form.Text;
			((Button)form.CancelButton).PerformClick();
		});
		Assert.IsType<ConnectionFailureException>(thrown);
		Assert.Equal("Shared folder", title);
		Assert.True(Failed(stubs.Unc("Cancelled")));

		string share = stubs.Unc("login");
		thrown = Stubs.WithDialogs(stubs.Authenticator(share, log).Connect, (form, boxes) =>
		{
			boxes[0].Text = "bob";
			// A quote and a trailing backslash test that the quoting passed to net use brings the
			// password back unchanged.
			boxes[1].Text = @"se""cret\";
			// The folder is created only now, so the share is unreachable until the login is
			// given.
			stubs.Folder("login");
			((Button)form.AcceptButton).PerformClick();
		});
		Assert.Null(thrown);
		RegistryKey login = Registry.CurrentUser.OpenSubKey(@"Network\" + share.Replace('\\', '$'));
		Assert.Equal("bob", login.GetValue("UserName"));
		Assert.Equal(@"se""cret\", login.GetValue("Password"));
		Assert.Equal(0, login.GetValue("Remembered"));
	}

	[Fact]
	public void LocalFolderNeedsNoMappingAndAMissingOneFails()
	{
		// Both flags start true, so the assertion shows that Connect on a local folder cleared
		// them.
		UNCAuthenticator.ConnectFromConnector = UNCAuthenticator.ConnectFromMapDrv = true;
		stubs.Authenticator(stubs.Folder("local"), log).Connect();
		Assert.False(UNCAuthenticator.ConnectFromConnector || UNCAuthenticator.ConnectFromMapDrv);

		string missing = Path.Combine(stubs.Root, "missing");
		Assert.Throws<ConnectionFailureException>(() => stubs.Authenticator(missing, log).Connect());
		Assert.True(Failed(missing));
	}

	[Fact]
	public void HelperServiceConnectsARemoteShare()
	{
		string share = stubs.Unc("service");
		// The folder appears only when the library logs its local repository connect, so the
		// helper service, not mapdrv, is expected to reach it.
		UNCAuthenticator authenticator = stubs.Authenticator(share, log.On("Connecting to local repository", () => stubs.Folder("service")), "bob", "secret");
		authenticator.Connect();
		Assert.True(UNCAuthenticator.ConnectFromConnector);
		Assert.True(UNCAuthenticator.ConnectStatusTable.Contains(share));
		Assert.Empty(stubs.Calls(authenticator));
	}

	[Fact]
	public void FailedShareIsRecordedUpperCasedOnce()
	{
		// Both paths upper-case to the same key, which Failed requires to appear exactly once.
		Assert.Throws<ConnectionFailureException>(() => stubs.Authenticator(stubs.Unc(@"Srv\Share"), log, "bob", "secret").Connect());
		UNCAuthenticator again = stubs.Authenticator(stubs.Unc(@"srv\share"), log, "bob", "secret");
		Assert.Throws<ConnectionFailureException>(() => again.Connect());
		Assert.Equal(2, stubs.Calls(again).Length);
		Assert.True(Failed(stubs.Unc(@"srv\share")));
	}

	[Fact]
	public void DialogModeConnectsThroughMapdrvAndDisconnects()
	{
		UNCAuthenticator authenticator = stubs.Authenticator(stubs.Unc("mapped"), log.On("Connecting to local repository", () => stubs.Folder("mapped")));
		authenticator.StoreCredentials("bob", "secret");
		authenticator.Connect();
		Assert.True(UNCAuthenticator.ConnectFromMapDrv);
		// TMFDTEMPKEY is listed in Stubs.Apps, so Dispose removes it.
		Assert.Equal(stubs.Unc("mapped"), Stubs.Key("TMFDTEMPKEY").GetValue("UNC"));
		Assert.Equal(0, authenticator.Disconnect());
	}

	[Theory]
	[InlineData(1, 3)]
	[InlineData(5, 5)]
	public void MaxFailBoundsTheMapdrvTries(int maxFail, int tries)
	{
		// The never folder is not created, so every try fails: MaxFail 1 expects three calls and
		// MaxFail 5 expects five.
		UNCAuthenticator authenticator = stubs.Authenticator(stubs.Unc("never"), log);
		authenticator.MaxFail = maxFail;
		Assert.Throws<ConnectionFailureException>(() => authenticator.Connect());
		Assert.Equal(tries, stubs.Calls(authenticator).Length);
		Assert.Contains("Max Attemps reached", log.Messages);
	}

	[Fact]
	public void ImportCopiesTheFirstEntryThatMapsTheShareInAnyCase()
	{
		string share = stubs.Unc("imp");
		stubs.Folder("IMP");
		// Both keys join Stubs.Apps for cleanup; broken names the share but points at a missing
		// folder, while other points at the share's folder in upper case.
		string broken = "imp-" + Guid.NewGuid().ToString("N"), other = "imp-" + Guid.NewGuid().ToString("N");
		stubs.Apps.AddRange(new[] { broken, other });
		// Closing a key writes it out, where mapdrv, another process, reads it.
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Stubs.MND + broken))
		{
			key.SetValue("Share", share);
			key.SetValue("UNC", stubs.Unc("gone"));
		}
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Stubs.MND + other))
			key.SetValue("UNC", stubs.Unc("IMP"));

		UNCAuthenticator authenticator = stubs.Authenticator(share, log);
		authenticator.RunFromImport = true;
		authenticator.Connect();
		// Other's name is expected in the connect call, and its UNC is expected under this
		// authenticator's own key.
		Assert.Contains("[/connect][" + other + "][/s]", stubs.Calls(authenticator));
		Assert.Equal(stubs.Unc("IMP"), Stubs.Key(Stubs.App(authenticator)).GetValue("UNC"));
	}

	[Fact]
	public void StoreCredentialsQuotesTheLoginAndDropsTheTrailingBackslash()
	{
		// The stored UNC is expected without the trailing backslash, the login unchanged, and
		// Timeout as the text mapdrv received.
		UNCAuthenticator authenticator = stubs.Authenticator(stubs.Unc(@"store\"), log);
		Assert.Equal(0, authenticator.StoreCredentials(@"dom\user", @"p\""w\"));
		RegistryKey key = Stubs.Key(Stubs.App(authenticator));
		Assert.Equal(stubs.Unc("store"), key.GetValue("UNC"));
		Assert.Equal(@"dom\user", key.GetValue("User"));
		Assert.Equal(@"p\""w\", key.GetValue("Password"));
		Assert.Equal("30", key.GetValue("Timeout"));
	}

	[Fact]
	public void DisconnectReturnsMapdrvsExitCodeAndNothingForALocalFolder()
	{
		// A local folder disconnects with 0 and no mapdrv call; the remote share that was never
		// connected gets exit code 2 from a single /disconnect call.
		UNCAuthenticator local = stubs.Authenticator(stubs.Folder("disconnect"), log);
		local.Connect();
		Assert.Equal(0, local.Disconnect());
		Assert.Empty(stubs.Calls(local));

		UNCAuthenticator remote = stubs.Authenticator(stubs.Unc("unmapped"), log);
		Assert.Equal(2, remote.Disconnect());
		Assert.Equal(new[] { "[/disconnect][" + Stubs.App(remote) + "]" }, stubs.Calls(remote));
	}

	[Fact]
	public void ShutdownBlanksTheLoginOnlyAfterTheDialogWithoutSavePassword()
	{
		UNCAuthenticator silent = stubs.Authenticator(stubs.Unc("shut"), log, "bob", "secret");
		silent.Shutdown();
		Assert.Empty(stubs.Calls(silent));

		Settings.ShowDialog = true;
		foreach (bool save in new[] { true, false })
		{
			UNCAuthenticator authenticator = stubs.Authenticator(stubs.Unc("shut"), log);
			// The shut folder is not created, so whatever Connect throws is ignored.
			Stubs.WithDialogs(authenticator.Connect, (form, boxes) =>
			{
				boxes[0].Text = "bob";
				Stubs.Controls(form).OfType<CheckBox>().Single().Checked = save;
				((Button)form.AcceptButton).PerformClick();
			});
			// Counting first isolates the calls Shutdown makes: none with Save password checked,
			// and one without, which blanks User.
			int before = stubs.Calls(authenticator).Length;
			authenticator.Shutdown();
			Assert.Equal(save ? before : before + 1, stubs.Calls(authenticator).Length);
			if (!save)
				Assert.Equal("", Stubs.Key(Stubs.App(authenticator)).GetValue("User"));
		}
	}

	[Fact]
	public void EvritraTmpUserChecksTheFolderThroughTheHelperService()
	{
		// Mono splits the command line by shell rules, which halve a run of backslashes.
		ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(stubs.Bin, "Example.exe"), "\"" + stubs.Unc("tmpuser").Replace(@"\", @"\\") + "\"");
		stubs.Folder("tmpuser");
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		// USER is changed only for the child process; Example's ConsoleLogger prints the library's
		// log lines, which the first assertion reads.
		psi.EnvironmentVariables["USER"] = "evritra_tmp";
		Process example = Process.Start(psi);
		string output = example.StandardOutput.ReadToEnd();
		example.WaitForExit();
		Assert.Contains("from connector is: True", output);
		Assert.Contains("through the helper service: True", output);
	}
}
