using System;

namespace SocksSSLConnector.ServiceIPC
{
	[Serializable]
	public class GeneralStatus
	{
		private readonly bool isSuccess;

		public GeneralStatus(bool isSuccess)
		{
			this.isSuccess = isSuccess;
		}

		public bool IsSuccess
		{
			get { return isSuccess; }
		}
	}

	/// <summary>
	/// Runs commands for the program's Windows service; the authenticator only keeps the one it is given.
	/// </summary>
	public interface IWindowsServiceCommandExecutor
	{
	}
}
