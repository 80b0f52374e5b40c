using obrono.lib.helpers.Models.Request.ZenvaTia;

namespace obrono.lib.helpers.Models.Response.ZenvaTia;

/// <summary>
/// A row of zenvatia.account.
/// </summary>
public class AccountResponse : AccountRequest
{
}
