/*
 * Declares store-scoped access statistics, each method taking a store id and an hours window that
 * defaults to 6. Breakdowns come back as IEnumerable<object>, so callers get no compile-time shape
 * for their rows. Totals return int, and the overall average response time returns double.
 */
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.General;

public interface IAnalyticsService
{
    /// <summary>
    /// The window is a whole number of hours, so spans shorter than one hour cannot be requested.
    /// </summary>
    Task<IEnumerable<object>> GetAccessesByDayAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAverageResponseTimeByDayAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAccessesByHourAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAccessesByStoreAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAccessesByAreaControllerActionAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetHttpErrorsAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAccessesByBrowserAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetMobileVsDesktopAccessesAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetContentTypeDistributionAsync(long storeId, int hours = 6);
    Task<int> GetTotalAccessesAsync(long storeId, int hours = 6);
    Task<int> GetTotalHttpErrorsAsync(long storeId, int hours = 6);
    Task<double> GetAverageResponseTimeAsync(long storeId, int hours = 6);
    Task<int> GetTotalLoggedAccessesAsync(long storeId, int hours = 6);

    Task<IEnumerable<object>> GetAccessesByIPAsync(long storeId, int hours = 6);
    Task<IEnumerable<object>> GetAccessesByEnvironmentAsync(long storeId, int hours = 6);
    /// <summary>
    /// top defaults to 5 here and to 10 in GetUrlMostViewed, which also takes an optional term
    /// defaulting to null.
    /// </summary>
    Task<IEnumerable<object>> GetPostsMostViewed(long storeId, int hours = 6, int top = 5);
    Task<IEnumerable<object>> GetUrlMostViewed(long storeId, int hours = 6, int top = 10,string term = null);
}
