/*
 * Declares a single asynchronous operation that takes a LogResult and returns a Task with no
 * result.
 */
using obrono.lib.helpers.Models.Log;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.General;

public interface IElasticSearchLogAnalyticsService
{
    Task CreateDocument(LogResult document);
}
