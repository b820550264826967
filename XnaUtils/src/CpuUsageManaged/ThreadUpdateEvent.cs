/*
 * Delegate type for handlers that take one ThreadInfo and return nothing.
 */
namespace CpuUsageManaged
{
	public delegate void ThreadUpdateEvent(ThreadInfo TempThread);
}
