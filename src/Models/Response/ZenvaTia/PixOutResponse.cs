/*
 * A property bag for one outgoing PIX row, with no behaviour. Unlike OrderResponse, it has no BRL
 * tax, rate or expiry fields, and its internal target account and transfer ids are nullable.
 */
using System;

namespace obrono.lib.helpers.Models.Response.ZenvaTia;

/// <summary>
/// An outgoing PIX payment, a row of zenvatia.pixout, keyed by ClientRequestId.
/// </summary>
public class PixOutResponse
{
    public string ClientRequestId { get; set; }
    public string SourceCurrency { get; set; }
    /// <summary>
    /// SourceAmount and TargetAmount are decimal, which keeps exact cents.
    /// </summary>
    public decimal SourceAmount { get; set; }
    public string TargetCurrency { get; set; }
    public decimal TargetAmount { get; set; }
    public string Emv { get; set; }
    public string Status { get; set; }
    public DateTime CreateTimestamp { get; set; }
    public DateTime UpdateTimestamp { get; set; }
    public string MerchantTaxId { get; set; }
    public string ErrorDescription { get; set; }
    public string ErrorCode { get; set; }
    public string E2eId { get; set; }
    public int? ProfileId { get; set; }
    public string InternalTransferQuoteId { get; set; }
    /// <summary>
    /// Nullable, so an unset id reads null rather than 0; check HasValue before using it.
    /// </summary>
    public int? InternalTargetAccountId { get; set; }
    public int? InternalTransferId { get; set; }
    public string PixProvider { get; set; }
    public string eFxProvider { get; set; }
    public string ClientId { get; set; }
    public string AccountId { get; set; }
}
