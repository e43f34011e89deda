// A small working stand-in for the host's integration API: a balancer's default settings.
namespace DrivePool.Integration.Balancing
{
    public class DefaultSettings
    {
        public bool IsHighPriority { get; set; }
    }
}
