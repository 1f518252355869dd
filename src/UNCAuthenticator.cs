/*
 * Gives an application access to a share folder, named as a UNC path or a drive path, by trying
 * direct access, an external mapping tool run as a child process, and a .NET Remoting connector
 * reached over a local TCP channel. Connect drives the flow. A path that starts with a double
 * backslash is tried directly, with stored or dialog-entered credentials. Other paths may have a
 * mapped drive resolved through WMI; DriveToUncFormat then sorts local folders from remote ones,
 * and matching registry entries may be mapped and copied. Static flags shared by every instance
 * record which route last succeeded.
 */
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Telrevex.Util;
using Telrevex.Util.Log;
using System.Threading;
using Telrevex.ConnectionSettings;
using UNCRemoting;
using SocksSSLConnector.ServiceIPC;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Globalization;
using System.Runtime.CompilerServices;


namespace Telrevex.UNC_Authenticator
{
	public class UNCAuthenticator
	{
        public static bool ConnectFromConnector
        {
            get { return UNCAuthenticator.connectFromConnector; }
            set { UNCAuthenticator.connectFromConnector = value; }
        }
        /// <summary>
        /// Shared by all instances; set true only when the remoting connector reports success, and
        /// cleared when the mapping tool or a local folder is used instead.
        /// </summary>
        private static bool connectFromConnector = false;

        public static Hashtable ConnectStatusTable
        {
            get
            {
                return UNCAuthenticator.connectStatusTable;
            }
        }
        /// <summary>
        /// Keys are share names, with any trailing forward slash removed, that the connector has
        /// connected; each name is added once, and its value is always true.
        /// </summary>
        private static Hashtable connectStatusTable = new Hashtable();

        public static bool ConnectFromMapDrv
        {
            get { return connectFromMapDrv; }
            set { UNCAuthenticator.connectFromMapDrv = value; }
        }

        private static bool connectFromMapDrv = false;

        public string ShareName
        {
            set
            {
                this.shareName = value;
            }
        }

        /// <summary>
        /// Registers the client channel only when no channel of that name exists, because
        /// registering a name twice throws. Activator.GetObject only builds a proxy, so an
        /// unreachable server shows up at the first call on it, not here. Any exception here yields
        /// null, which callers must handle.
        /// </summary>
        public static UNCRemoting.Connector UNCConnector
        {
            get
            {
                UNCRemoting.Connector connector = null;
                try
                {
                    if (connector == null)
                    {
                        IChannel channel = ChannelServices.GetChannel("tvsuuncchannel");
                        if (channel == null)
                            ChannelServices.RegisterChannel(new TcpClientChannel("tvsuuncchannel", null), false);
                        connector = (UNCRemoting.Connector)Activator.GetObject(typeof(UNCRemoting.Connector), "tcp://localhost:20050/Connector");
                    }
                }
                catch (Exception)
                {
                }
                return connector;
            }
        }

        /// <summary>
        /// Win32 error code that QueryServiceStatusEx reports when the buffer is too small for the
        /// requested data.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Info level that asks QueryServiceStatusEx to fill a SERVICE_STATUS_PROCESS structure.
        /// </summary>
        internal const int SC_STATUS_PROCESS_INFO = 0;

		/// <summary>
		/// Fields follow the native SERVICE_STATUS_PROCESS in order, each as a 32-bit value.
		/// Declaring it as a class lets Marshal.PtrToStructure fill an existing instance.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal sealed class SERVICE_STATUS_PROCESS
		{
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwServiceType;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwCurrentState;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwControlsAccepted;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwWin32ExitCode;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwServiceSpecificExitCode;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwCheckPoint;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwWaitHint;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwProcessId;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwServiceFlags;
		};

		/// <summary>
		/// Called twice by GetServiceProcessId: once with no buffer to learn the needed size, then
		/// with a buffer of that size.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern bool QueryServiceStatusEx(
			SafeHandle hService,
			int infoLevel,
			IntPtr lpBuffer,
			uint cbBufSize,
			out uint pcbBytesNeeded);

		/// <summary>
		/// Returns the id of the process that hosts the service, or -1 when the size query fails
		/// for any reason other than a short buffer, or when the second query fails. A stopped
		/// service reports 0.
		/// </summary>
		public static int GetServiceProcessId(ServiceController sc)
		{
			if (sc == null)
				throw new ArgumentNullException("sc");

			IntPtr buf = IntPtr.Zero;
			try
			{
				uint bytesNeeded;
				QueryServiceStatusEx(sc.ServiceHandle, SC_STATUS_PROCESS_INFO, IntPtr.Zero, 0, out bytesNeeded);
				// The first call passes a zero-size buffer and is expected to fail with
				// ERROR_INSUFFICIENT_BUFFER; any other outcome skips straight to -1.
				if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
				{
					buf = Marshal.AllocHGlobal((int)bytesNeeded);
					if (QueryServiceStatusEx(sc.ServiceHandle, SC_STATUS_PROCESS_INFO, buf, bytesNeeded, out bytesNeeded))
					{
						SERVICE_STATUS_PROCESS ssp = new SERVICE_STATUS_PROCESS();
						Marshal.PtrToStructure(buf, ssp);
						return (int)ssp.dwProcessId;
					}
				}
			}
			finally
			{
				// Runs even when PtrToStructure throws, so the unmanaged buffer is not left
				// allocated.
				if (buf != IntPtr.Zero)
					Marshal.FreeHGlobal(buf);
			}

			return -1;
		}

		/// <summary>
		/// Ends the process that hosts winmgmt and waits for it to exit, then starts the stopped
		/// service again with a fresh controller. The first controller's cached state would still
		/// describe the service as it was before the process was ended.
		/// </summary>
		public static void RestartWMIService()
		{
			using (ServiceController sc = new ServiceController("winmgmt"))
			{
				int pid = GetServiceProcessId(sc);
				// An id of 0 (stopped) or -1 (unreadable) names no process to end, so the kill is
				// skipped.
				if (pid > 0)
				{
					Process process = Process.GetProcessById(pid);
					process.Kill();
					// Waits for the process to be gone so that the second controller reads the
					// state after the kill.
					process.WaitForExit();
				}
			}
			using (ServiceController sc = new ServiceController("winmgmt"))
			{
				// Start throws unless the service is stopped: it is still running when its
				// process id could not be read, or when the service manager has restarted it.
				if (sc.Status == ServiceControllerStatus.Stopped)
					sc.Start();
			}
		}

		/// <summary>
		/// Validates the arguments after storing them. The login dialog stays enabled, so Connect
		/// takes its retry path rather than storing credentials first.
		/// </summary>
		public UNCAuthenticator(String appName, String shareName)
		{
			this.appName = appName;
			this.shareName = shareName;
			if (this.appName == null)
			{
				throw new NullReferenceApplicationIDException("Application name can not be null");
			}
			if (this.shareName == null || this.shareName.Equals(""))
			{
				throw new ConnectionFailureException("Share name can not be null or empty");
			}
		}

		/// <summary>
		/// Supplying credentials turns the dialog off. Connect then stores these credentials
		/// through the mapping tool before it connects.
		/// </summary>
		public UNCAuthenticator(String appName, String shareName, String userName, String password)
		{
			this.appName = appName;
			this.shareName = shareName;
			this.userName = userName;
			this.password = password;
			this.showDialog = false;
			if (this.appName == null)
			{
				throw new NullReferenceApplicationIDException("Application name can not be null");
			}
			if (this.shareName == null || this.shareName.Equals(""))
			{
				throw new ConnectionFailureException("Share name can not be null or empty");
			}
		}

		/// <summary>
		/// When true, Connect resolves mapped drives to UNC paths through WMI and scans the
		/// registry for entries that name this share.
		/// </summary>
		public bool RunFromImport
		{
			get { return runFromImport; }
			set { this.runFromImport = value; }
		}

		/// <summary>
		/// The destination key is created even when the source key is missing, which leaves it
		/// empty. A null or empty new name returns before anything is created.
		/// </summary>
		private void CopyKey(RegistryKey parentKey, String keyNameToCopy, String newKeyName)
		{
			if (newKeyName == null || newKeyName.Length == 0)
				return;

			//Create the new key with the new name
			RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);
			//Open the existing key for reading
			RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);
			if (sourceKey != null)
			{
				RecurseCopyKey(sourceKey, destinationKey);
				sourceKey.Close();
			}
			destinationKey.Close();
		}

		/// <summary>
		/// Copies every value, then recurses depth-first into each child key, closing each opened
		/// pair before moving to the next sibling.
		/// </summary>
		private void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
		{
			foreach (string valueName in sourceKey.GetValueNames())
			{
				object objValue = sourceKey.GetValue(valueName);
				destinationKey.SetValue(valueName, objValue);
			}
			foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
			{
				RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
				if (sourceSubKey != null)
				{
					RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
					RecurseCopyKey(sourceSubKey, destSubKey);
					sourceSubKey.Close();
					destSubKey.Close();
				}
			}
		}

		/// <summary>
		/// Appends the immediate child key names to subKeyList and checks each one. Because the
		/// list only grows, Connect clears it before each scan.
		/// </summary>
		private void GetSubKeys(RegistryKey parentKey)
		{
			this.subKeyList.AddRange(parentKey.GetSubKeyNames());

			for (int i = 0; i < this.subKeyList.Count; i++)
			{
				AddMatchingSubKey((string)this.subKeyList[i], this.shareName);
			}
		}

		/// <summary>
		/// Opens the entry read-only under the base key and adds it to possibleList once, at the
		/// first string value equal to the share name, ignoring case. Non-string values become null
		/// through the as-cast and are skipped. For example, a value "\\srv\data" matches the share
		/// "\\SRV\Data".
		/// </summary>
		private void AddMatchingSubKey(string subKey, string compare)
		{
			RegistryKey key = Registry.LocalMachine;
			key = key.OpenSubKey(registryString + subKey);
			if (key != null)
			{
				String[] names = key.GetValueNames();
				foreach (String name in names)
				{
					String value = key.GetValue(name) as string;
					if (value != null && value.ToUpper() == compare.ToUpper())
					{
						this.possibleList.Add(subKey);
						break;
					}
				}
				key.Close();
			}
		}


		/// <summary>
		/// Rewrites shareName from a path on a network drive (DriveType 4) to that drive's UNC
		/// path. Names shorter than two characters, and names already in UNC form, are left as they
		/// are. The WMI query runs at most twice: the first exception restarts the WMI service and
		/// retries, and a second exception is only logged.
		/// </summary>
		private void GetNetWorkSharePath()
		{
			if (this.shareName == null || this.shareName.Length < 2)
				return;
			if (this.shareName.StartsWith(DOUBLE_SLASH))
				return;
			// For a mapped path such as Z:\backup, driveLetter is "Z:" and remainingPath is
			// "\backup". The two are joined back onto the volume's UNC root.
			String driveLetter = this.shareName.Substring(0, 2);
			String remainingPath = this.shareName.Substring(2, this.shareName.Length - 2);
			remainingPath = remainingPath.Trim();
			String name = null;
			int driveType = -1;
			int retryResolve = 0;
			while (true)
			{
				try
				{
					ConnectionOptions options = new ConnectionOptions();
					ManagementScope scope = new ManagementScope("\\\\localhost", options);
					ObjectQuery query = new ObjectQuery("select Caption, DriveType from Win32_LogicalDisk");
					using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
					using (ManagementObjectCollection driveList = searcher.Get())
					{
						foreach (ManagementObject drive in driveList)
						{
							name = drive["Caption"].ToString();
							driveType = Int32.Parse(drive["DriveType"].ToString());
							this.logger.Log(Level.Fine, "Drive Name: "+name+", drive type: "+driveType);
							if (driveType == 4)
							{
								if (name.ToUpper() == driveLetter.ToUpper())
								{
									this.shareName = UNCUtilities.GetVolumeUNC(driveLetter);
									// With GetVolumeUNC("Z:") giving "\\srv\share", "\backup"
									// becomes "\\srv\share\backup". An empty remaining path takes
									// the else branch and yields "\\srv\share\".
									if (remainingPath.StartsWith("\\"))
										this.shareName += remainingPath;
									else
										this.shareName = this.shareName + "\\" + remainingPath;
									this.logger.Log(Level.Info, "The orginal mapped drive is: " + driveLetter + ", the new share path is: " + this.shareName);
									// Leaves only the foreach; the break at the end of the while
									// body ends the retry loop.
									break;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.Log(Level.Severe, "Can not resolve mapped drive to UNC path, Error -> " + ex.Message);
					if (retryResolve < 1)
					{
						retryResolve++;
						RestartWMIService();
						continue;
					}
				}
				break;
			}
		}

		/// <summary>
		/// These argument fragments are joined directly, so their leading and trailing spaces
		/// separate the tokens on the mapping tool's command line.
		/// </summary>
		const String CONNECT_ARG = "/connect ";
		const String STORE_ARG = "/store ";
		const String USER_ARG = " /user ";
		const String PASSWORD_ARG = " /pwd ";
		const String UNC_ARG = " /unc ";
		const String DISCONNECT_ARG = "/disconnect ";

		/// <summary>
		/// Shared by all instances; cleared after a retry loop in which the user unticked saving
		/// the password, which makes Shutdown overwrite the stored credentials with empty ones.
		/// </summary>
		private static bool savePassword = true;
		///<summary>
		///Silent mode
		///</summary>
		const String SILENT_MODE_ARG = " /s";

		const String TIMEOUT = " /timeout ";
		/// <summary>
		/// Passed verbatim after the timeout switch on every store and connect command.
		/// </summary>
		public static String timeOut = "30";

		const String DOUBLE_SLASH = "\\\\";

		/// <summary>
		/// Relative to HKEY_LOCAL_MACHINE; the trailing backslash lets a child key name be appended
		/// directly.
		/// </summary>
		private const String registryString = "software\\Evritra\\MND\\";

		/// <summary>
		/// Asks the remoting connector to connect the share. On success it records the share and
		/// marks the connector route; on failure it marks the mapping-tool route. A null connector
		/// throws NullReferenceException, which lands in the catch and yields false. The result is
		/// the static thisMachine, so it also governs later Disconnect calls.
		/// </summary>
		private bool ConnectWithUNCServer()
		{
			try
			{
				if (this.shareName.EndsWith("/"))
					this.shareName = this.shareName.Substring(0, this.shareName.Length - 1);

				UNCRemoting.Connector connector = UNCConnector;

                connector.DoEvent(UNCAction.Connect, this.shareName);
                // Current is read only after DoEvent. A value that is not a GeneralStatus throws
                // InvalidCastException, which the catch turns into false.
                GeneralStatus connectStatus = (GeneralStatus)connector.Current;

                if (connectStatus.IsSuccess)
                {
                    connectFromMapDrv = false;
                    connectFromConnector = true;


                    if (!connectStatusTable.Contains(this.shareName))
                        connectStatusTable.Add(this.shareName, true);

                    thisMachine = true;
                }
                else
                {
					connectFromMapDrv = true;
                    connectFromConnector = false;
                    thisMachine = false;
                }         
				
				this.logger.Log(Level.Info, "the share folder is in remote machine" + "\n\r" +
												"connectFromConnector = " + connectFromConnector.ToString() + "\n\r" +
												"connectFromMapDrv = " + connectFromMapDrv.ToString()); 
			}
			catch (Exception ex)
			{
				thisMachine = false;
				this.logger.Log(Level.Severe,"Create remoting channel is failed, error message: "+ex.Message);
			}
			return thisMachine;
		}

		/// <summary>
		/// Throws ConnectionFailureException when every route fails. Before most of these throws it
		/// records the share's folder in EnvironmentUtilities.FailedRepository, keyed by its
		/// upper-case path.
		/// </summary>
		public void Connect()
		{
			if (shareName == null || shareName.Equals(""))
			{
				logger.Log(Level.Severe, "Share name set to null or empty");
				throw new ConnectionFailureException("Share name can not be null or empty");
			}

            if (shareName.StartsWith(DOUBLE_SLASH)) 
            {
                #region Process already UNC access .
                int counter = 0;
                bool success = false;
                bool getCancelFlag = false;

                // Up to three rounds. Each round checks the folder or connects with stored
                // credentials. When dialogs are allowed, it then prompts the user and saves the
                // entered credentials for the next round.
                while (!success && counter++ < 3)
                {
                    if (IsDirectoryExists(shareName) || UNCAccessWithCredentials.Connect(shareName))
                    {
                        success = true;
                        break;
                    }

                    if (!ConnectionSettings.ConnectionSettings.ShowDialog)
                    {
                        break;
                    }

                    // The login dialog runs on its own single-threaded apartment thread, which
                    // Windows Forms requires. Join blocks until the dialog closes, so loginDialog
                    // is set before it is read.
                    Thread t = new Thread(new ThreadStart(this.LoadDialog));
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    t.Join();
                    if (loginDialog.UserCanceled)
                    {
                        getCancelFlag = true;
                        break;
                    }
                    // Both branches save the credentials; the last argument carries the user's
                    // choice to save the password.
                    if (loginDialog.SavePassword)
                    {
                        UNCAccessWithCredentials.SaveCredential(shareName, loginDialog.UserName, loginDialog.Password, true);
                    }
                    else
                    {
                        UNCAccessWithCredentials.SaveCredential(shareName, loginDialog.UserName, loginDialog.Password, false); 
                    }
                }

                if (getCancelFlag)
                {
                    // Appending a backslash and taking the directory name yields the upper-case
                    // path without a trailing separator. For example, "\\srv\data\in" becomes
                    // "\\SRV\DATA\IN".
                    String failPath = Path.GetDirectoryName(shareName.ToUpper(CultureInfo.InvariantCulture) + @"\");

                    if (!EnvironmentUtilities.FailedRepository.ContainsKey(failPath))
                    {
                        EnvironmentUtilities.FailedRepository.Add(failPath, failPath);
                    }
                    throw new ConnectionFailureException("Unable to access local repository");
                }

                // A final attempt whose return value is ignored; only the following directory
                // check decides success.
                if (!success)
                {
                    logger.Log(Level.Info, "Found bConnected is failed, try to connect with credential again");
                    UNCAccessWithCredentials.Connect(shareName);
                    if (IsDirectoryExists(shareName))
                    {
                        success = true;
                    }
                }

                // A UNC path that still fails falls through to the drive and registry handling
                // below.
                if (success)
                {
                    return;
                }
                #endregion
            }

			// A mapped drive is resolved to UNC only in import mode. DriveToUncFormat then sets
			// thisMachine true exactly when the path exists as a directory, and it throws for a
			// missing non-UNC path.
			if (runFromImport)
				GetNetWorkSharePath();			
			DriveToUncFormat();
            
			#region Process it if it is in same local machine
			if (thisMachine)
			{
				connectFromConnector = false;
				connectFromMapDrv = false;
				this.logger.Log(Level.Info, "the share folder is in local machine" + "\n\r" +
				    "connectFromConnector = " + connectFromConnector.ToString() + "\n\r" +
				    "connectFromMapDrv = " + connectFromMapDrv.ToString());
				
				//Needn't connect UNC Server!
				return;
			}
			#endregion

			// Starts non-zero so that the retry loop below runs at least once.
			int errorLevel = 1;
			int attempts = 0;


			int actualResult = 0;

			// GetSubKeys and AddMatchingSubKey only ever append to these lists, so they are cleared
			// before each scan.
			possibleList.Clear();
			subKeyList.Clear();

			RegistryKey parentKey = Registry.LocalMachine;
			// Opened writable because CopyKey creates child keys under it. When the key is absent
			// it is null, and no scan or copy happens.
			parentKey = parentKey.OpenSubKey(registryString, true);
			try
			{
				if (this.runFromImport)
				{
					if (parentKey != null)
					{
						GetSubKeys(parentKey);
					}

					// With no matching entry, or when no entry maps, the dialog path below is
					// used.
					if (possibleList.Count == 0)
					{
						showDialog = true;
					}
					int resultMap = 1;
					bool bMap = false;
					for (int i = 0; i < this.possibleList.Count; i++)
					{
						bMap = false;
						// Tries each matching entry with the mapping tool in silent mode. The
						// first exit code of 0 copies that entry's key under the application name
						// and ends the search.
						resultMap = this.ExecuteCommand(MAPDRV, CONNECT_ARG + this.possibleList[i].ToString() + SILENT_MODE_ARG);
						if (resultMap == 0)
						{
							if (parentKey != null)
								CopyKey(parentKey, this.possibleList[i].ToString(), appName);
							bMap = true;
							this.showDialog = false;
							break;
						}
					}

					if (!bMap)
						showDialog = true;
				}

				if (!showDialog)
				{
					// Outside import mode the connector is tried first, and its success ends
					// Connect.
					if (!runFromImport && ConnectWithUNCServer())
						return;

					int ret = 0;
					// Without both a user name and a password the stored settings are used as they
					// are. Otherwise the credentials are stored first, and that command's exit
					// code is not checked.
					if (this.userName == null || this.password == null ||
						this.userName.Equals("") || this.password.Equals(""))
					{
						//Connect without User/Pass
						ret = _Connect();
						if (ret != 0)
						{
							String failPath1 = Path.GetDirectoryName(shareName.ToUpper(CultureInfo.InvariantCulture) + @"\");

                            if (!EnvironmentUtilities.FailedRepository.ContainsKey(failPath1))
                            {
                                EnvironmentUtilities.FailedRepository.Add(failPath1, failPath1);
                            }

							throw new ConnectionFailureException("Unable to access local repository");
						}
					}
					else
					{
						StoreCredentials(this.userName, this.password);
						ret = _Connect();
						if (ret != 0)
						{
                            String failPath2 = Path.GetDirectoryName(shareName.ToUpper(CultureInfo.InvariantCulture) + @"\");

                            if (!EnvironmentUtilities.FailedRepository.ContainsKey(failPath2))
                            {
                                EnvironmentUtilities.FailedRepository.Add(failPath2, failPath2);
                            }

							throw new ConnectionFailureException("Unable to access local repository");
						}
					}
				}
				else
				{
					//Connection started
					for (attempts = 0; attempts <= maxAttempts && errorLevel != 0; attempts++)
					{
						errorLevel = this._Connect();
						actualResult = errorLevel;
						if (errorLevel == 0 && parentKey != null)
						{
							connectFromMapDrv = true;
							connectFromConnector = false;
							CopyKey(parentKey, appName, "TMFDTEMPKEY");
						}
						else if (ConnectWithUNCServer())
						{
					        return;
						}
					}

					// loginDialog is set only by the UNC retry loop above. An unticked save choice
					// there is kept for Shutdown.
					if (null != loginDialog && false == loginDialog.SavePassword)
					{
						savePassword = false;
					}

					// attempts exceeds maxAttempts only when the loop used every try. With
					// maxAttempts 2, three failures leave attempts at 3 and actualResult non-zero.
					if (attempts > maxAttempts && actualResult != 0)
					{
						logger.Log(Level.Severe, "Max Attemps reached");
                        String failPath3 = Path.GetDirectoryName(shareName.ToUpper(CultureInfo.InvariantCulture) + @"\");

                        if (!EnvironmentUtilities.FailedRepository.ContainsKey(failPath3))
                        {
                            EnvironmentUtilities.FailedRepository.Add(failPath3, failPath3);
                        }

						throw new ConnectionFailureException("Unable to access local repository");
					}
				}
			}
			finally
			{
				if (parentKey != null)
					parentKey.Close();
			}
		}

        /// <summary>
        /// Chooses the route by the current Windows user name. When it contains a fixed marker, the
        /// connector checks the folder, and success also marks the connector route in the static
        /// flags; a null connector gives false. Any other user is checked with Directory.Exists.
        /// </summary>
        private bool IsDirectoryExists(String shareName)
        {
            bool bResult = false;

            if (!String.IsNullOrEmpty(System.Environment.UserName) && System.Environment.UserName.Contains("evritra_tmp") )
            {
				UNCRemoting.Connector connector = UNCConnector;
				if (connector != null)
				{
					connector.DoEvent(UNCAction.CheckDirectoryExists, shareName);
					GeneralStatus dirConnectStatus = (GeneralStatus)connector.Current;
					bResult = dirConnectStatus.IsSuccess;

					if (bResult)
					{
						connectFromConnector = true;
						connectFromMapDrv = false; 
						thisMachine = true;
					}

					logger.Log(Level.Info, "check folder: " + shareName + " from connector is: " + bResult.ToString());
				}
            }
            else
            {
                bResult = Directory.Exists(shareName);
				logger.Log(Level.Info, "check folder: " + shareName + " directly is: " + bResult.ToString());
            }
            return bResult;
        }

		/// <summary>
		/// Sets isRemoteFolder, which decides whether _Connect runs the mapping tool. An existing
		/// directory counts as local: thisMachine becomes true and isRemoteFolder stays false.
		/// </summary>
		private void DriveToUncFormat()
		{
			isRemoteFolder = false;
			String serverName = "";

			if (Directory.Exists(this.shareName))
			{
				thisMachine = true;
				return;
			}

			//Local Directory doesn't exist!
			if (!this.shareName.StartsWith(DOUBLE_SLASH))
			{
				this.logger.Log(Level.Severe, "This local folder doesn't exist:" + this.shareName);

                String failPath11 = Path.GetDirectoryName(shareName.ToUpper(CultureInfo.InvariantCulture) + @"\");
                if (!EnvironmentUtilities.FailedRepository.ContainsKey(failPath11))
                {
                    EnvironmentUtilities.FailedRepository.Add(failPath11, failPath11);
                }

				throw new ConnectionFailureException("This local folder doesn't exist:" + this.shareName);
			}

			// A missing UNC path is treated as remote, so Connect goes on to the mapping tool or
			// the connector.
			if (this.shareName.StartsWith(DOUBLE_SLASH))
			{
				thisMachine = false;
				this.logger.Log(Level.Info, "Connecting to local repository at -> " + this.shareName);
				this.isRemoteFolder = true;
			}
			else
			{
				serverName = this.shareName.Substring(0, 2);
				this.logger.Log(Level.Info, "Extracting UNC if available for -> " + serverName);
                String sharepoint = UNCUtilities.GetVolumeUNC(serverName);
                
				if (sharepoint.Length != 0)
				{
					this.logger.Log(Level.Info, "Volume letter solved to -> " + sharepoint);
					this.shareName = sharepoint + this.shareName.Substring(2);
				    this.logger.Log(Level.Info, "Connecting to local repository at -> " + this.shareName);
				    this.isRemoteFolder = true;
				}
				else
				{
					serverName = String.Format("{0}$", this.shareName.Substring(0, 1));
					String uncStr = String.Format(@"{0}{1}\{2}", DOUBLE_SLASH, Environment.MachineName, serverName, this.shareName.Substring(2));
					this.isRemoteFolder = true;
				}

			}

		}


		/// <summary>
		/// Returns 0 without running the tool for a local drive path. Otherwise it returns the
		/// tool's exit code, or 1 when the tool could not be run.
		/// </summary>
		public int Disconnect()
		{
			if (thisMachine && !this.shareName.StartsWith(DOUBLE_SLASH))
				return 0;
			return this.ExecuteCommand(MAPDRV, DISCONNECT_ARG + this.appName);
		}

		/// <summary>
		/// The trailing backslash is removed before the share is wrapped in quotes, because under
		/// Windows argument parsing a backslash before the closing quote would escape it. The user
		/// name and password go through QuoteArgument; the share name is only wrapped in quotes.
		/// </summary>
		public int StoreCredentials(string username, string pssword)
		{
			String tempShareName = "";
			if (this.shareName.EndsWith("\\"))
			{
				tempShareName = this.shareName.Substring(0, this.shareName.Length - 1);
			}
			else
			{
				tempShareName = this.shareName;
			}
			String ShareDirName = @""""+tempShareName+@"""";
            return this.ExecuteCommand(MAPDRV, STORE_ARG + this.appName + UNC_ARG + ShareDirName + USER_ARG + QuoteArgument(username) + PASSWORD_ARG + QuoteArgument(pssword) + TIMEOUT + UNCAuthenticator.timeOut + UNCAuthenticator.SILENT_MODE_ARG);
		}

		/// <summary>
		/// Quotes one argument by the Windows rule: a run of backslashes is doubled, plus one more,
		/// before an embedded quote, and doubled at the end before the closing quote. For example,
		/// a"b\ becomes "a\"b\\". Null or empty input is returned as it is, unquoted.
		/// </summary>
		internal static string QuoteArgument(string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// A local folder needs no mapping, so it reports success without running the tool.
		/// </summary>
		private int _Connect()
		{
			int result = 0;
			if (isRemoteFolder)
			{
				result = this.ExecuteCommand(MAPDRV, CONNECT_ARG + this.appName + " /s /timeout " + timeOut + SILENT_MODE_ARG);
			}
			else
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Used at the end of a session: when the user declined to save the password in dialog
		/// mode, empty credentials replace the stored ones.
		/// </summary>
		public void Shutdown()
		{
			if (UNCAuthenticator.savePassword == false && showDialog)
			{
				this.StoreCredentials("", "");
			}
		}

		/// <summary>
		/// Runs the command without a window and waits with no time limit. It returns the exit
		/// code, or 1 when starting or waiting throws.
		/// </summary>
		private int ExecuteCommand(string cmd, string args)
		{
			int exitCode = 1;
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo();
				Process p = new Process();
				psi.FileName = cmd;
				psi.Arguments = args;
				psi.CreateNoWindow = true;
				psi.UseShellExecute = false;
				p.StartInfo = psi;
				p.Start();
				p.WaitForExit();
				exitCode = p.ExitCode;
				p.Close();
			}
			catch (Exception ex)
			{
				logger.Log(Level.Severe, String.Format("Error ocurred executing {0} command ", cmd));
				logger.Log(Level.Severe, ex.Message);
			}
			return exitCode;
		}

		#region Properties
		public IWindowsServiceCommandExecutor CommandExecutor
		{
			set
			{
				this.commandExecutor = value;
			}
		}

		/// <summary>
		/// Stores one less than the value, with a floor of 2. Connect's loop makes maxAttempts + 1
		/// tries, so MaxFail 5 gives 5 tries, and MaxFail 0 or 1 gives 3.
		/// </summary>
		public int MaxFail
		{
			set
			{
				if (value <= 1)
				{
					this.maxAttempts = 2;
				}
				else
				{
					this.maxAttempts = value - 1;
				}
			}
		}

		public string DialogTitle
		{
			set
			{
				this.dialogTitle = value;
			}
		}

		public string DialogHeading
		{
			set
			{
				this.dialogHeading = value;
			}
		}

		public string DialogUser
		{
			set
			{
				this.dialogUser = value;
			}
		}

		public string DialogPassword
		{
			set
			{
				this.dialogPassword = value;
			}
		}

		public string DialogSavePassword
		{
			set
			{
				this.dialogSavePassword = value;
			}
		}

		public string DialogOk
		{
			set
			{
				this.dialogOk = value;
			}
		}

		public string DialogCancel
		{
			set
			{
				this.dialogCancel = value;
			}
		}

		public ILogger Logger
		{
			get { return logger; }
			set { this.logger = value; }
		}


		#endregion

		private ILogger logger;

		private String appName;
		private String shareName;

		private IWindowsServiceCommandExecutor commandExecutor;

		private bool isRemoteFolder;

		private String userName;
		private String password;
		/// <summary>
		/// Bare executable name until InstallDirectory prefixes it.
		/// </summary>
		String MAPDRV = "mapdrv.exe";
		private bool runFromImport;
        /// <summary>
        /// Static, so it is shared by every instance and set by DriveToUncFormat, IsDirectoryExists
        /// and ConnectWithUNCServer. Disconnect reads it.
        /// </summary>
        private static bool thisMachine = false;
		private ArrayList subKeyList = new ArrayList();
		/// <summary>
		/// Registry entries whose values name the share; filled by AddMatchingSubKey and tried in
		/// order by Connect.
		/// </summary>
		private ArrayList possibleList = new ArrayList();


		System.Drawing.Icon icon;
		private String dialogTitle;
		private String dialogHeading;
		private String dialogUser;
		private String dialogPassword;
		private String dialogSavePassword;
		private String dialogOk;
		private String dialogCancel;


		private int maxAttempts = 2;
        /// <summary>
        /// True by default. The credential constructor turns it off, and import mode turns it back
        /// on when no entry maps.
        /// </summary>
        private bool showDialog = true;
        public bool ShowDialog
        {
            set
            {
                this.showDialog = value;
            }
        }
		/// <summary>
		/// Prepends the value as given, so it needs a trailing separator, and each further set
		/// prepends again.
		/// </summary>
		public string InstallDirectory
		{
			set
			{
				MAPDRV = value + MAPDRV;
			}
		}

		/// <summary>
		/// Written on the dialog thread by LoadDialog and read by Connect after Join.
		/// </summary>
		private LoginInfo loginDialog;

		private void LoadDialog()
		{
			loginDialog = LoginDialog.GetLoginInfo(dialogTitle, dialogHeading, dialogUser, dialogPassword, dialogSavePassword, dialogOk, dialogCancel);
		}
	}
}
