/*
 * A plain property bag for one charge order with no behaviour. Every string defaults to null and
 * every number to zero until a reader or caller fills it.
 */
using System;

namespace obrono.lib.helpers.Models.Response.ZenvaTia;

/// <summary>
/// A PIX charge order, a row of zenvatia."order", plus the QR image of its EMV, which is not stored.
/// </summary>
public class OrderResponse
{
    public string TxId { get; set; }
    public string SourceCurrency { get; set; }
    /// <summary>
    /// Money fields are decimal, so a BRL amount like 12.30 keeps its exact cents instead of a
    /// binary approximation.
    /// </summary>
    public decimal SourceAmount { get; set; }
    public string TargetCurrency { get; set; }
    public decimal TargetAmount { get; set; }
    public string Emv { get; set; }
    public string Status { get; set; }
    public DateTime CreateTimestamp { get; set; }
    public DateTime UpdateTimestamp { get; set; }
    public string MerchantTaxId { get; set; }
    public decimal EfxAmountBrl { get; set; }
    public decimal IofTaxAmountBrl { get; set; }
    public decimal EfxTaxAmountBrl { get; set; }
    public decimal LocalTaxAmountBrl { get; set; }
    public decimal LocalTaxAmount { get; set; }
    /// <summary>
    /// Holds a DateTime moment, not a count of seconds.
    /// </summary>
    public DateTime ExpiresIn { get; set; }
    public string ErrorDescription { get; set; }
    public string ErrorCode { get; set; }
    public string E2eId { get; set; }
    /// <summary>
    /// Nullable, so an unset profile or transfer reads null here. MerchantTargetAccountId is a
    /// plain int and reads 0 when unset, so 0 must be treated as missing there.
    /// </summary>
    public int? ProfileId { get; set; }
    public string MerchantTransferQuoteId { get; set; }
    public int MerchantTargetAccountId { get; set; }
    public int? MerchantTransferId { get; set; }
    public string InternalTransferQuoteId { get; set; }
    public string PixProvider { get; set; }
    public string eFxProvider { get; set; }
    public string ClientId { get; set; }
    public string AccountId { get; set; }
    public decimal OrderAmountTotalBrl { get; set; }
    public decimal EfxRateAmountBrl { get; set; }
    public string EmvBase64Image { get; set; }
}
