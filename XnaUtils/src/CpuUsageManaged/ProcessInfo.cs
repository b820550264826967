/*
 * Plain data holder for one process's name, ID and processor usage figures.
 */
namespace CpuUsageManaged
{
    public class ProcessInfo
    {
        public string Name;
        public string CpuUsage;
        public int ID;
        public long OldCpuUsage;
        public string MyCpuUsage;
    }
};
