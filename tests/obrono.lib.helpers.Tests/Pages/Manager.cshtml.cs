using obrono.lib.helpers.Helpers.Controllers;

namespace obrono.lib.helpers.Tests.Pages;

public class ManagerModel(IConfiguration configuration, ILogService<ManagerModel> logger)
    : KoManagerPageModel<ManagerModel>(configuration, logger)
{
    public string? Account { get; private set; }

    public void OnGet(bool fail = false)
    {
        if (fail)
            throw new InvalidOperationException("page failed");
        Account = GetAccountId();
    }
}
