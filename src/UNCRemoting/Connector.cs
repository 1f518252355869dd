using System;
using System.IO;
using SocksSSLConnector.ServiceIPC;
using Telrevex.Util;

namespace UNCRemoting
{
	public enum UNCAction
	{
		Connect,
		CheckDirectoryExists
	}

	/// <summary>
	/// Published by the helper service at tcp://localhost:20050/Connector. Each DoEvent leaves its
	/// outcome, a GeneralStatus, in Current.
	/// </summary>
	public class Connector : MarshalByRefObject
	{
		private object current;

		public object Current
		{
			get { return current; }
		}

		public void DoEvent(UNCAction action, string share)
		{
			bool success = Directory.Exists(share);
			if (action == UNCAction.Connect && !success)
				success = UNCAccessWithCredentials.Connect(share) && Directory.Exists(share);
			current = new GeneralStatus(success);
		}
	}
}
