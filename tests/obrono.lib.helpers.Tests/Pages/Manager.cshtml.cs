/*
 * Page model for the tests: fail=true makes it throw, and otherwise it records the account id and
 * passes any non-empty invalidate values to the base class's storefront cache invalidation.
 */
using obrono.lib.helpers.Helpers.Controllers;

namespace obrono.lib.helpers.Tests.Pages;

public class ManagerModel(IConfiguration configuration, ILogService<ManagerModel> logger)
    : KoManagerPageModel<ManagerModel>(configuration, logger)
{
    public string? Account { get; private set; }

    public async Task OnGetAsync(bool fail = false, string[]? invalidate = null)
    {
        if (fail)
            throw new InvalidOperationException("page failed");
        Account = GetAccountId();
        if (invalidate is { Length: > 0 })
            await InvalidateStoreFrontCacheAsync(invalidate);
    }
}
