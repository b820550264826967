/*
 * Mutable value holding a thread ID and its CPU usage as text, plus a previous numeric usage
 * reading.
 */
namespace CpuUsageManaged
{
	public struct ThreadInfo
	{
		public string ID;
		public string CpuUsage;
		public long OldCpuUsage;
	}
}
