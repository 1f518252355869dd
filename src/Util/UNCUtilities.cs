using System.Runtime.InteropServices;
using System.Text;

namespace Telrevex.Util
{
	public static class UNCUtilities
	{
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

		/// <summary>
		/// The UNC root that a drive letter such as "Z:" is mapped to, or "" when it is not mapped.
		/// </summary>
		public static string GetVolumeUNC(string drive)
		{
			StringBuilder remoteName = new StringBuilder(1024);
			int length = remoteName.Capacity;
			return WNetGetConnection(drive, remoteName, ref length) == 0 ? remoteName.ToString() : "";
		}
	}
}
