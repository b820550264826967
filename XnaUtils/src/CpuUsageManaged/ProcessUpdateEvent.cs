/*
 * Delegate type for handlers that take one ProcessInfo and return nothing.
 */
namespace CpuUsageManaged
{
	public delegate void ProcessUpdateEvent(ProcessInfo TempProcess);
}
