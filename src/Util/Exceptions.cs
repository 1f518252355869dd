/*
 * Two message-only exception types; the tests expect them for a null application name and for
 * failed connections.
 */
using System;

namespace Telrevex.Util
{
	public class NullReferenceApplicationIDException : Exception
	{
		public NullReferenceApplicationIDException(string message) : base(message)
		{
		}
	}

	public class ConnectionFailureException : Exception
	{
		public ConnectionFailureException(string message) : base(message)
		{
		}
	}
}
