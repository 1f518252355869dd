namespace Telrevex.Util.Log
{
	public enum Level
	{
		Fine,
		Info,
		Severe
	}

	/// <summary>
	/// Handed in by the calling program; the library writes all of its messages through it.
	/// </summary>
	public interface ILogger
	{
		void Log(Level level, string message);
	}
}
