/*
 * Carries an account with its client id, credentials, contact and tax data, status, IBAN and Wise
 * target account. WiseTargetAccountId is a non-nullable int, so an unset value reads as 0.
 */
using System;

namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class AccountRequest
{
    public string AccountId { get; set; }

    public string ClientId { get; set; }

    public string Name { get; set; }

    public string Username { get; set; }

    public string Email { get; set; }

    public string TaxId { get; set; }

    public string Password { get; set; }

    public string PhoneNumber { get; set; }

    public string Status { get; set; }

    public string Iban { get; set; }

    public int WiseTargetAccountId { get; set; }

    public DateTime CreatedTimestamp { get; set; }

    public DateTime UpdatedTimestamp { get; set; }

}
