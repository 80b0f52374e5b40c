/*
 * Lifecycle states of a health-check service; their order fixes the underlying integer values.
 */
namespace obrono.lib.helpers.HealthCheck;

public enum HealthCheckServiceState
{
    Stopping,  // 0
    Stopped,   // 1
    Started    // 2
}
