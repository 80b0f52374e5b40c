/*
 * Two queue kinds; default(QueueType) is Normal, value 0.
 */
namespace obrono.lib.helpers.Services.Repositories.General;

public enum QueueType
{
    Normal,
    InFlight
}
