using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Wise;

/// <summary>
/// A recipient account kept at the provider.
/// </summary>
public class Account
{
    public int id { get; set; }
    public int profile { get; set; }
    public string accountHolderName { get; set; }
    public string currency { get; set; }
    public string type { get; set; }
}

/// <summary>
/// The recipient accounts list: its items are in content.
/// </summary>
public class Accounts
{
    public List<Account> content { get; set; }
}
