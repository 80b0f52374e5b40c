/*
 * Controller base that reads per-request identity and context: store id and timezone go through
 * HttpContext extensions, while claims, client id, account id and roles go through extensions on
 * the current User principal. The User-based getters use a null-conditional call, so a null User
 * yields null instead of reaching the extension. Derived controllers such as KoApiActionResult
 * pass configuration and logger through the constructor.
 */
using obrono.lib.helpers.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Helpers.Controllers
{
    public class KoApiAuthenticatedMethods<T> : Controller
    {
        private readonly IConfiguration _configuration;
        private readonly ILogService<T> _logger;

        public KoApiAuthenticatedMethods(IConfiguration configuration, ILogService<T> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }
        protected long GetStoreId()
        {
            return HttpContext.GetStoreId();
        }

        protected Dictionary<string, string>? GetUserClaims()
        {
            return User?.GetUserClaims();
        }

        protected string? GetClaimValue(string claimType)
        {
            return User?.GetClaimValue(claimType);
        }

        protected string? GetClientId()
        {
            return User?.GetClientId();
        }

        protected string? GetAccountId()
        {
            return User?.GetAccountId();
        }

        protected List<string>? GetUserRoles()
        {
            return User?.GetUserRoles();
        }

        protected string? GetTimezoneId()
        {
            return HttpContext.GetTimezoneId();
        }

        protected string SetTimezoneId(string timezoneId)
        {
            return HttpContext.SetTimezoneId(timezoneId);
        }
    }
}
